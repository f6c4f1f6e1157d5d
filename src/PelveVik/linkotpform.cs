/*
 * Runs a Windows Forms dialog that checks a user's password, then takes or generates a TOTP key,
 * shows it as a QR code, and saves the settings either through TokenSerialManager or as an
 * encrypted file on disk. On load, the control texts go through the translator, the username and
 * domain boxes are offered to UserDataProperties, and the encryption certificate is fetched. The
 * digit, algorithm and store-in-AD controls are also set up then. Typing in the username or domain
 * box rebuilds CurrentUser and clears any key, QR image and collected data, so a key stays tied to
 * the user shown. store_Click gathers the fields into the shared userdata dictionary, and
 * EncryptAndStoreData encrypts it with the secret, then again with a random key wrapped by the
 * certificate's RSA public key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using OtpNet;
using translatorlibrary;
using DortaLia;

namespace PelveVik
{
    [DesignerGenerated]
    internal class linkotpform : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox _pin2;
        private System.Windows.Forms.TextBox _pin1;
        private System.Windows.Forms.Label _Label7;
        private System.Windows.Forms.Label _Label6;
        private System.Windows.Forms.Button _store;
        private System.Windows.Forms.TextBox _pass2;
        private System.Windows.Forms.TextBox _pass1;
        private System.Windows.Forms.Label _Label5;
        private System.Windows.Forms.Label _Label4;
        private System.Windows.Forms.Label _Label3;
        private System.Windows.Forms.TextBox _domain;
        private System.Windows.Forms.Label _Label2;
        private System.Windows.Forms.TextBox _username;
        private System.Windows.Forms.TextBox _totp_key;
        private System.Windows.Forms.Label _Label1;
        private System.Windows.Forms.PictureBox _qrpic;
        private System.Windows.Forms.PictureBox _PictureBox1;
        private System.Windows.Forms.TextBox _TextBox1;
        private System.Windows.Forms.Label _Label8;
        private System.Windows.Forms.ComboBox _digits;
        private System.Windows.Forms.Label _Label9;
        private System.Windows.Forms.ComboBox _algo;
        private System.Windows.Forms.TextBox _TextBox2;
        private System.Windows.Forms.CheckBox _storeinAD;
        /// <summary>
        /// Certificate fetched in linkotpform_Load. Its RSA public key wraps the random file key,
        /// and while it is null EncryptAndStoreData writes nothing and returns false.
        /// </summary>
        private X509Certificate2 EncCert;
        private MiteTia_totp _TOTP;
        private string CurrentUser;
        /// <summary>
        /// Settings collected for the current user under the keys password, domain, digits, algo,
        /// user, totpkey and opin. It stays null until resetdata or store_Click first assigns it;
        /// while null, totp_key_TextChanged throws inside its try after setting the image and skips
        /// recording the key.
        /// </summary>
        private Dictionary<string, string> userdata;
        /// <summary>
        /// Key currently shown. An empty value makes store_Click generate a fresh one with
        /// MiteTia_totp.GenerateKeyB32.
        /// </summary>
        private string totpkey;
        /// <summary>
        /// Secret chosen in store_Click: the trimmed repeat-secret text, or a fixed fallback when
        /// both secret boxes are blank. EncryptAndStoreData reads the secret back from userdata,
        /// not from this field.
        /// </summary>
        private string opin;
        /// <summary>
        /// Folder path kept by GetOTPFolder after a successful lookup; an empty string means the
        /// lookup is tried again.
        /// </summary>
        private string otpFolderCache;
        /// <summary>
        /// Translator created in linkotpform_Load or lazily by translate. If construction fails it
        /// stays null, and translations then leave the text as it was.
        /// </summary>
        private translator trans;

        public linkotpform()
        {
            // Load is subscribed before InitializeComponent. InitializeComponent then assigns each
            // control through its property, and the property setters hook up the click and
            // text-changed handlers.
            base.Load += this.linkotpform_Load;
            EncCert = null;
            TOTP = new MiteTia_totp();
            CurrentUser = "";
            totpkey = "";
            opin = "";
            otpFolderCache = "";
            trans = null;
            InitializeComponent();
        }
        /// <summary>
        /// Releases the designer component container only on an explicit dispose. The finally block
        /// makes sure the base Form dispose still runs if that throws.
        /// </summary>
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        /// <summary>
        /// Designer-built layout that creates each control and assigns it through its property, so
        /// the setters for store, domain, username, totp_key and PictureBox1 attach their handlers
        /// here. The digits list holds "2" to "10", and algo holds SHA1, SHA256 and SHA512 in that
        /// order. store_Click and totp_key_TextChanged map algo index 0, 1 and 2 to those hash
        /// modes.
        /// </summary>
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(linkotpform));
            this.pin2 = new System.Windows.Forms.TextBox();
            this.pin1 = new System.Windows.Forms.TextBox();
            this.Label7 = new System.Windows.Forms.Label();
            this.Label6 = new System.Windows.Forms.Label();
            this.store = new System.Windows.Forms.Button();
            this.pass2 = new System.Windows.Forms.TextBox();
            this.pass1 = new System.Windows.Forms.TextBox();
            this.Label5 = new System.Windows.Forms.Label();
            this.Label4 = new System.Windows.Forms.Label();
            this.Label3 = new System.Windows.Forms.Label();
            this.domain = new System.Windows.Forms.TextBox();
            this.Label2 = new System.Windows.Forms.Label();
            this.username = new System.Windows.Forms.TextBox();
            this.totp_key = new System.Windows.Forms.TextBox();
            this.Label1 = new System.Windows.Forms.Label();
            this.qrpic = new System.Windows.Forms.PictureBox();
            this.PictureBox1 = new System.Windows.Forms.PictureBox();
            this.TextBox1 = new System.Windows.Forms.TextBox();
            this.Label8 = new System.Windows.Forms.Label();
            this.digits = new System.Windows.Forms.ComboBox();
            this.Label9 = new System.Windows.Forms.Label();
            this.algo = new System.Windows.Forms.ComboBox();
            this.TextBox2 = new System.Windows.Forms.TextBox();
            this.storeinAD = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.qrpic)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pin2
            // 
            this.pin2.Location = new System.Drawing.Point(645, 104);
            this.pin2.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.pin2.Name = "pin2";
            this.pin2.PasswordChar = '*';
            this.pin2.Size = new System.Drawing.Size(220, 30);
            this.pin2.TabIndex = 5;
            // 
            // pin1
            // 
            this.pin1.Location = new System.Drawing.Point(190, 104);
            this.pin1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.pin1.Name = "pin1";
            this.pin1.PasswordChar = '*';
            this.pin1.Size = new System.Drawing.Size(200, 30);
            this.pin1.TabIndex = 4;
            // 
            // Label7
            // 
            this.Label7.AutoSize = true;
            this.Label7.Location = new System.Drawing.Point(420, 107);
            this.Label7.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label7.Name = "Label7";
            this.Label7.Size = new System.Drawing.Size(215, 25);
            this.Label7.TabIndex = 43;
            this.Label7.Text = "Repeat optional Secret:";
            // 
            // Label6
            // 
            this.Label6.AutoSize = true;
            this.Label6.Location = new System.Drawing.Point(20, 107);
            this.Label6.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label6.Name = "Label6";
            this.Label6.Size = new System.Drawing.Size(153, 25);
            this.Label6.TabIndex = 41;
            this.Label6.Text = "Optional Secret:";
            // 
            // store
            // 
            this.store.Location = new System.Drawing.Point(420, 285);
            this.store.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.store.Name = "store";
            this.store.Size = new System.Drawing.Size(445, 55);
            this.store.TabIndex = 8;
            this.store.Text = "Link TOTP";
            this.store.UseVisualStyleBackColor = true;
            // 
            // pass2
            // 
            this.pass2.Location = new System.Drawing.Point(645, 62);
            this.pass2.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.pass2.Name = "pass2";
            this.pass2.PasswordChar = '*';
            this.pass2.Size = new System.Drawing.Size(220, 30);
            this.pass2.TabIndex = 3;
            // 
            // pass1
            // 
            this.pass1.Location = new System.Drawing.Point(190, 62);
            this.pass1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.pass1.Name = "pass1";
            this.pass1.PasswordChar = '*';
            this.pass1.Size = new System.Drawing.Size(200, 30);
            this.pass1.TabIndex = 2;
            // 
            // Label5
            // 
            this.Label5.AutoSize = true;
            this.Label5.Location = new System.Drawing.Point(420, 65);
            this.Label5.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label5.Name = "Label5";
            this.Label5.Size = new System.Drawing.Size(177, 25);
            this.Label5.TabIndex = 40;
            this.Label5.Text = "Confirm Password:";
            // 
            // Label4
            // 
            this.Label4.AutoSize = true;
            this.Label4.Location = new System.Drawing.Point(20, 65);
            this.Label4.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label4.Name = "Label4";
            this.Label4.Size = new System.Drawing.Size(104, 25);
            this.Label4.TabIndex = 38;
            this.Label4.Text = "Password:";
            // 
            // Label3
            // 
            this.Label3.AutoSize = true;
            this.Label3.Location = new System.Drawing.Point(420, 23);
            this.Label3.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(163, 25);
            this.Label3.TabIndex = 36;
            this.Label3.Text = "Optional Domain:";
            // 
            // domain
            // 
            this.domain.Location = new System.Drawing.Point(645, 20);
            this.domain.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.domain.Name = "domain";
            this.domain.Size = new System.Drawing.Size(220, 30);
            this.domain.TabIndex = 1;
            // 
            // Label2
            // 
            this.Label2.AutoSize = true;
            this.Label2.Location = new System.Drawing.Point(20, 23);
            this.Label2.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(108, 25);
            this.Label2.TabIndex = 33;
            this.Label2.Text = "Username:";
            // 
            // username
            // 
            this.username.Location = new System.Drawing.Point(190, 20);
            this.username.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.username.Name = "username";
            this.username.Size = new System.Drawing.Size(200, 30);
            this.username.TabIndex = 0;
            // 
            // totp_key
            // 
            this.totp_key.Location = new System.Drawing.Point(190, 188);
            this.totp_key.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.totp_key.Name = "totp_key";
            this.totp_key.Size = new System.Drawing.Size(675, 30);
            this.totp_key.TabIndex = 9;
            // 
            // Label1
            // 
            this.Label1.AutoSize = true;
            this.Label1.Location = new System.Drawing.Point(20, 191);
            this.Label1.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(113, 25);
            this.Label1.TabIndex = 45;
            this.Label1.Text = "TOTP Key:";
            // 
            // qrpic
            // 
            this.qrpic.BackColor = System.Drawing.SystemColors.Control;
            this.qrpic.Location = new System.Drawing.Point(20, 245);
            this.qrpic.Name = "qrpic";
            this.qrpic.Size = new System.Drawing.Size(340, 340);
            this.qrpic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.qrpic.TabIndex = 46;
            this.qrpic.TabStop = false;
            // 
            // PictureBox1
            // 
            this.PictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.PictureBox1.ErrorImage = null;
            this.PictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("PictureBox1.Image")));
            this.PictureBox1.InitialImage = null;
            this.PictureBox1.Location = new System.Drawing.Point(420, 490);
            this.PictureBox1.Name = "PictureBox1";
            this.PictureBox1.Size = new System.Drawing.Size(445, 150);
            this.PictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.PictureBox1.TabIndex = 51;
            this.PictureBox1.TabStop = false;
            // 
            // TextBox1
            // 
            this.TextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.TextBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TextBox1.Location = new System.Drawing.Point(420, 355);
            this.TextBox1.Multiline = true;
            this.TextBox1.Name = "TextBox1";
            this.TextBox1.ReadOnly = true;
            this.TextBox1.Size = new System.Drawing.Size(445, 122);
            this.TextBox1.TabIndex = 52;
            this.TextBox1.Text = resources.GetString("TextBox1.Text");
            // 
            // Label8
            // 
            this.Label8.AutoSize = true;
            this.Label8.Location = new System.Drawing.Point(20, 149);
            this.Label8.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label8.Name = "Label8";
            this.Label8.Size = new System.Drawing.Size(126, 25);
            this.Label8.TabIndex = 53;
            this.Label8.Text = "TOTP Digits:";
            // 
            // digits
            // 
            this.digits.FormattingEnabled = true;
            this.digits.Items.AddRange(new object[] {
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "10"});
            this.digits.Location = new System.Drawing.Point(190, 146);
            this.digits.Name = "digits";
            this.digits.Size = new System.Drawing.Size(80, 33);
            this.digits.TabIndex = 6;
            // 
            // Label9
            // 
            this.Label9.AutoSize = true;
            this.Label9.Location = new System.Drawing.Point(420, 149);
            this.Label9.Name = "Label9";
            this.Label9.Size = new System.Drawing.Size(160, 25);
            this.Label9.TabIndex = 55;
            this.Label9.Text = "TOTP Algorithm:";
            // 
            // algo
            // 
            this.algo.FormattingEnabled = true;
            this.algo.Items.AddRange(new object[] {
            "SHA1",
            "SHA256",
            "SHA512"});
            this.algo.Location = new System.Drawing.Point(645, 146);
            this.algo.Name = "algo";
            this.algo.Size = new System.Drawing.Size(220, 33);
            this.algo.TabIndex = 7;
            // 
            // TextBox2
            // 
            this.TextBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.TextBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TextBox2.Location = new System.Drawing.Point(20, 655);
            this.TextBox2.Multiline = true;
            this.TextBox2.Name = "TextBox2";
            this.TextBox2.ReadOnly = true;
            this.TextBox2.Size = new System.Drawing.Size(845, 50);
            this.TextBox2.TabIndex = 57;
            this.TextBox2.Text = "Not all free authenticator apps support variable digits or algorithms. Some generat" +
    "e only 6-digit codes using SHA1. Consider using our \"MiteTia Authenticator App\" fro" +
    "m Google Play.";
            // 
            // storeinAD
            // 
            this.storeinAD.AutoSize = true;
            this.storeinAD.Enabled = false;
            this.storeinAD.Location = new System.Drawing.Point(420, 245);
            this.storeinAD.Name = "storeinAD";
            this.storeinAD.Size = new System.Drawing.Size(180, 29);
            this.storeinAD.TabIndex = 90;
            this.storeinAD.Text = "Store Data in AD";
            this.storeinAD.UseVisualStyleBackColor = true;
            // 
            // linkotpform
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(885, 720);
            this.Controls.Add(this.storeinAD);
            this.Controls.Add(this.TextBox2);
            this.Controls.Add(this.algo);
            this.Controls.Add(this.Label9);
            this.Controls.Add(this.digits);
            this.Controls.Add(this.Label8);
            this.Controls.Add(this.TextBox1);
            this.Controls.Add(this.PictureBox1);
            this.Controls.Add(this.qrpic);
            this.Controls.Add(this.totp_key);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.pin2);
            this.Controls.Add(this.pin1);
            this.Controls.Add(this.Label7);
            this.Controls.Add(this.Label6);
            this.Controls.Add(this.store);
            this.Controls.Add(this.pass2);
            this.Controls.Add(this.pass1);
            this.Controls.Add(this.Label5);
            this.Controls.Add(this.Label4);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.domain);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.username);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "linkotpform";
            this.Text = "Link TOTP to User";
            ((System.ComponentModel.ISupportInitialize)(this.qrpic)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Each control property has a Synchronized setter, so the assignment runs under a lock on
        /// this form instance. The plain properties only swap the backing field.
        /// </summary>
        internal virtual System.Windows.Forms.TextBox pin2
        {
            get
            {
                return _pin2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pin2 = value;
            }
        }

        internal virtual System.Windows.Forms.TextBox pin1
        {
            get
            {
                return _pin1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pin1 = value;
            }
        }

        internal virtual System.Windows.Forms.Label Label7
        {
            get
            {
                return _Label7;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label7 = value;
            }
        }

        internal virtual System.Windows.Forms.Label Label6
        {
            get
            {
                return _Label6;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label6 = value;
            }
        }

        /// <summary>
        /// The setter moves the Click subscription from the old button to the new one, so
        /// reassigning never leaves store_Click attached twice or attached to a discarded control.
        /// </summary>
        internal virtual System.Windows.Forms.Button store
        {
            get
            {
                return _store;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // A new delegate for the same target and method compares equal to the one added
                // earlier, so -= finds and removes it.
                EventHandler handler = new EventHandler(this.store_Click);
                if (_store != null)
                {
                    _store.Click -= handler;
                }

                _store = value;
                if (_store != null)
                {
                    _store.Click += handler;
                }
            }
        }

        internal virtual System.Windows.Forms.TextBox pass2
        {
            get
            {
                return _pass2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pass2 = value;
            }
        }

        internal virtual System.Windows.Forms.TextBox pass1
        {
            get
            {
                return _pass1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pass1 = value;
            }
        }

        internal virtual System.Windows.Forms.Label Label5
        {
            get
            {
                return _Label5;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label5 = value;
            }
        }

        internal virtual System.Windows.Forms.Label Label4
        {
            get
            {
                return _Label4;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label4 = value;
            }
        }

        internal virtual System.Windows.Forms.Label Label3
        {
            get
            {
                return _Label3;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label3 = value;
            }
        }

        /// <summary>
        /// Moves domain_TextChanged along with the box. linkotpform_Load assigns this property
        /// again after checkLocaluserdom; when the same box comes back, the handler is detached and
        /// reattached once, not doubled.
        /// </summary>
        internal virtual System.Windows.Forms.TextBox domain
        {
            get
            {
                return _domain;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(this.domain_TextChanged);
                if (_domain != null)
                {
                    _domain.TextChanged -= handler;
                }

                _domain = value;
                if (_domain != null)
                {
                    _domain.TextChanged += handler;
                }
            }
        }

        internal virtual System.Windows.Forms.Label Label2
        {
            get
            {
                return _Label2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label2 = value;
            }
        }

        /// <summary>
        /// Same wiring as domain, for username_TextChanged. Both handlers must stay attached for
        /// CurrentUser to follow the boxes.
        /// </summary>
        internal virtual System.Windows.Forms.TextBox username
        {
            get
            {
                return _username;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(this.username_TextChanged);
                if (_username != null)
                {
                    _username.TextChanged -= handler;
                }

                _username = value;
                if (_username != null)
                {
                    _username.TextChanged += handler;
                }
            }
        }

        /// <summary>
        /// Keeps totp_key_TextChanged attached to the key box. store_Click and resetdata both write
        /// to this box, which fires that handler while they run.
        /// </summary>
        internal virtual System.Windows.Forms.TextBox totp_key
        {
            get
            {
                return _totp_key;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(this.totp_key_TextChanged);
                if (_totp_key != null)
                {
                    _totp_key.TextChanged -= handler;
                }

                _totp_key = value;
                if (_totp_key != null)
                {
                    _totp_key.TextChanged += handler;
                }
            }
        }

        internal virtual System.Windows.Forms.Label Label1
        {
            get
            {
                return _Label1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label1 = value;
            }
        }

        internal virtual System.Windows.Forms.PictureBox qrpic
        {
            get
            {
                return _qrpic;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _qrpic = value;
            }
        }

        internal virtual System.Windows.Forms.PictureBox PictureBox1
        {
            get
            {
                return _PictureBox1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Hooks PictureBox1_Click, so clicking the picture starts the app store address.
                EventHandler handler = new EventHandler(this.PictureBox1_Click);
                if (_PictureBox1 != null)
                {
                    _PictureBox1.Click -= handler;
                }

                _PictureBox1 = value;
                if (_PictureBox1 != null)
                {
                    _PictureBox1.Click += handler;
                }
            }
        }

        internal virtual System.Windows.Forms.TextBox TextBox1
        {
            get
            {
                return _TextBox1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _TextBox1 = value;
            }
        }

        internal virtual System.Windows.Forms.Label Label8
        {
            get
            {
                return _Label8;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label8 = value;
            }
        }

        internal virtual System.Windows.Forms.ComboBox digits
        {
            get
            {
                return _digits;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _digits = value;
            }
        }

        internal virtual System.Windows.Forms.Label Label9
        {
            get
            {
                return _Label9;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label9 = value;
            }
        }

        internal virtual System.Windows.Forms.ComboBox algo
        {
            get
            {
                return _algo;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _algo = value;
            }
        }

        internal virtual System.Windows.Forms.TextBox TextBox2
        {
            get
            {
                return _TextBox2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _TextBox2 = value;
            }
        }

        /// <summary>
        /// Starts disabled in the designer; linkotpform_Load enables it only when
        /// TokenSerialManager.IsDomainMember returns true.
        /// </summary>
        internal virtual System.Windows.Forms.CheckBox storeinAD
        {
            get
            {
                return _storeinAD;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _storeinAD = value;
            }
        }

        private MiteTia_totp TOTP
        {
            get
            {
                return _TOTP;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _TOTP = value;
            }
        }

        /// <summary>
        /// Checks the form, builds userdata and the QR code, then stores the data through
        /// TokenSerialManager or EncryptAndStoreData, depending on storeinAD. Each failure shows a
        /// message box and returns. A null or empty CurrentUser, meaning nothing has been typed in
        /// the user or domain box yet, makes the click do nothing at all.
        /// </summary>
        private void store_Click(object sender, EventArgs e)
        {
            bool valid;
            if (CurrentUser != null)
            {
                if (!Operators.ConditionalCompareObjectEqual(CurrentUser, "", false))
                {
                    // The password boxes are compared untrimmed, but the trimmed text is what goes
                    // to AuthHelper.ValidateUser and into userdata.
                    if (!Operators.ConditionalCompareObjectEqual(pass1.Text, "", false))
                    {
                        if (Operators.ConditionalCompareObjectEqual(pass1.Text, pass2.Text, false))
                        {
                            valid = false;
                            // Any exception from AuthHelper.ValidateUser counts as "could not
                            // validate" and ends the click. A false result falls through to the
                            // "Password wrong" branch instead.
                            try
                            {
                                valid = AuthHelper.ValidateUser(username.Text.Trim(), pass1.Text.Trim(), domain.Text.Trim());
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                ProjectData.ClearProjectError();
                                Interaction.MsgBox("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
                                return;
                            }
                            if (valid)
                            {
                                userdata = new Dictionary<string, string>();
                                // Defaults are 6 digits and SHA1, used when algo has no matching
                                // selection or the digits text cannot be parsed. The machine name
                                // feeds the QR issuer.
                                int digs = 6;
                                OtpHashMode hashMode = OtpHashMode.Sha1;
                                string host = Environment.MachineName;
                                // A selected index of -1, as when text is typed into algo rather
                                // than picked, matches none of these checks and keeps SHA1.
                                if (algo.SelectedIndex == 0)
                                {
                                    hashMode = OtpHashMode.Sha1;
                                }
                                if (algo.SelectedIndex == 1)
                                {
                                    hashMode = OtpHashMode.Sha256;
                                }
                                if (algo.SelectedIndex == 2)
                                {
                                    hashMode = OtpHashMode.Sha512;
                                }
                                try
                                {
                                    // digits.Text is trimmed through late binding and converted.
                                    // "8" gives 8, while text such as "abc" throws, and the catch
                                    // leaves digs at 6.
                                    if (digits.SelectedText != null)
                                    {
                                        digs = Conversions.ToInteger(NewLateBinding.LateGet(digits.Text, null, "Trim", new Object[]{}, null, null, null));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    ProjectData.ClearProjectError();
                                }

                                // The secret boxes are compared untrimmed. If they match but are
                                // blank, opin takes the fixed fallback, so opin is never empty
                                // past this point and the opin key is always written below.
                                if (Operators.ConditionalCompareObjectEqual(pin1.Text, pin2.Text, false))
                                {
                                    if (!Operators.ConditionalCompareObjectEqual(pin2.Text.Trim(), "", false))
                                    {
                                        opin = pin2.Text.Trim();
                                    }
                                    else
                                    {
                                        opin = "23084711";
                                    }
                                }
                                else
                                {
                                    Interaction.MsgBox("Secrets do not match", MsgBoxStyle.Information, "Information");
                                    return;
                                }
                                // A blank or "." domain is replaced by the machine name. That
                                // assignment fires domain_TextChanged, which rebuilds CurrentUser
                                // and calls resetdata, clearing userdata, totpkey, the key box and
                                // the QR image. A key typed earlier is therefore dropped here, and
                                // the check below generates a new one.
                                if ((Operators.ConditionalCompareObjectEqual(domain.Text.Trim(), "", false) | Operators.ConditionalCompareObjectEqual(domain.Text.Trim(), ".", false)))
                                {
                                    domain.Text = Environment.MachineName;
                                    CurrentUser = domain.Text.Trim().ToLower() + "\\" + username.Text.Trim().ToLower();
                                }
                                if (totpkey == null)
                                {
                                    totpkey = "";
                                }
                                // Only an empty key is replaced; a key already typed or shown for
                                // this user, with the domain box filled, is kept.
                                if (Operators.ConditionalCompareObjectEqual(totpkey, "", false))
                                {
                                    totpkey = MiteTia_totp.GenerateKeyB32();
                                }
                                // Writing the key box fires totp_key_TextChanged when the text
                                // changes. That handler draws a QR code with the "MiteTia
                                // Smartlogin" issuer and adds totpkey to userdata, and the
                                // QRBitmap call below then replaces that image with one using the
                                // "Host" issuer.
                                totp_key.Text = totpkey;
                                // Only the second size lasts, leaving the picture box 314 by 314
                                // pixels; with StretchImage the bitmap is scaled to that size.
                                qrpic.Size = new Size(234, 234);
                                qrpic.Size = new Size(314, 314);
                                // Values below 2 fall back to 6. The digits list starts at 2, but
                                // typed text is not limited to the listed items.
                                if (digs < 2)
                                {
                                    digs = 6;
                                }
                                string issuer = "Host " + host;
                                qrpic.Image = MiteTia_totp.QRBitmap(ref totpkey, ref CurrentUser, ref issuer, hashMode, digs, 30, true);
                                // Each key is removed before Add because Dictionary.Add throws on
                                // a duplicate, and totp_key_TextChanged may already have added
                                // totpkey.
                                if (userdata.ContainsKey("password"))
                                {
                                    userdata.Remove("password");
                                }
                                userdata.Add("password", pass1.Text.Trim());
                                if (userdata.ContainsKey("domain"))
                                {
                                    userdata.Remove("domain");
                                }
                                userdata.Add("domain", domain.Text.Trim());
                                if (userdata.ContainsKey("digits"))
                                {
                                    userdata.Remove("digits");
                                }
                                userdata.Add("digits", Conversions.ToString(digs));
                                if (userdata.ContainsKey("algo"))
                                {
                                    userdata.Remove("algo");
                                }
                                // The algorithm is stored as the integer value of the OtpHashMode
                                // enum, not as its name.
                                userdata.Add("algo", Conversions.ToString((int)hashMode));
                                if (userdata.ContainsKey("user"))
                                {
                                    userdata.Remove("user");
                                }
                                userdata.Add("user", username.Text.Trim());
                                if (userdata.ContainsKey("totpkey"))
                                {
                                    userdata.Remove("totpkey");
                                }
                                userdata.Add("totpkey", totpkey);
                                if (!Operators.ConditionalCompareObjectEqual(opin, "", false))
                                {
                                    if (userdata.ContainsKey("opin"))
                                    {
                                        userdata.Remove("opin");
                                    }
                                    userdata.Add("opin", opin);
                                }
                                // The AD path serializes userdata to JSON and hands it to
                                // TokenSerialManager.StoreTOTPForUser with the user, domain and
                                // password. Only a false result is reported. The other path writes
                                // the local encrypted file for CurrentUser and reports only a
                                // failure.
                                if (storeinAD.Checked)
                                {
                                    string jsonstr = JsonConvert.SerializeObject(userdata);
                                    if (TokenSerialManager.StoreTOTPForUser(username.Text.Trim(), jsonstr, username.Text.Trim(), domain.Text.Trim(), pass1.Text.Trim()) == false)
                                    {
                                        Interaction.MsgBox("Could not store in AD", MsgBoxStyle.Critical, "Problem");
                                        return;
                                    }
                                }
                                else
                                {
                                    if (EncryptAndStoreData(CurrentUser) == false)
                                    {
                                        Interaction.MsgBox("Could not store locally", MsgBoxStyle.Critical, "Problem");
                                    }
                                    return;
                                }
                            }
                            else
                            {
                                Interaction.MsgBox("Password wrong", MsgBoxStyle.Critical, "Problem");
                                return;
                            }
                        }
                        else
                        {
                            Interaction.MsgBox("Passwords do not match", MsgBoxStyle.Information, "Information");
                            return;
                        }
                    }
                    else
                    {
                        Interaction.MsgBox("You need to specify your password", MsgBoxStyle.Information, "Information");
                    }              
                }
            }
        }
        /// <summary>
        /// Replaces InputString in place with its translation. Null or blank input is left alone,
        /// and any failure to create the translator or to translate leaves the string unchanged
        /// without a message.
        /// </summary>
        private void translate(ref string InputString)
        {
            if ((InputString != null))
            {
                if (!Operators.ConditionalCompareObjectEqual(InputString.Trim(), "", false))
                {
                    try
                    {
                        // Creates the translator on first use when linkotpform_Load did not manage
                        // to.
                        if (trans == null)
                        {
                            trans = new translator();
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // If the translator is still null this throws, and the catch leaves the
                        // text untouched.
                        trans.Translate(ref InputString);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }
            }
        }
        /// <summary>
        /// Walks the control tree depth-first, from the given control through all nested children,
        /// translating each non-empty Text in place. An exception on one control or subtree is
        /// swallowed, so the rest of the tree is still processed.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            string text = "";

            try
            {
                // Only a non-empty text goes through translate and is written back, so blank boxes
                // such as username and domain do not fire their TextChanged handlers here.
                if ((!string.IsNullOrEmpty(control.Text) & (control.Text != null) && !Operators.ConditionalCompareObjectEqual(control.Text, "", false)))
                {
                    text = control.Text;
                    translate(ref text);
                    control.Text = text;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            IEnumerator enumerator = null;
            try
            {
                enumerator = control.Controls.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var childControl = (Control)enumerator.Current;
                    try
                    {
                        EnumerateTranslatableComponents(childControl);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }
            }
            finally
            {
                // Disposes the enumerator when it supports IDisposable, as a foreach loop would.
                if (enumerator is IDisposable)
                {
                    (enumerator as IDisposable).Dispose();
                }
            }
        }

        /// <summary>
        /// Runs when the form loads. Each step has its own try, so a failure in one step, such as a
        /// missing translator or certificate, does not stop the steps after it.
        /// </summary>
        private void linkotpform_Load(object sender, EventArgs e)
        {
            try
            {
                // Creates the translator up front and translates every control's text, including
                // the form title and the read-only note boxes.
                trans = new translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // The boxes go through locals because C# cannot pass properties by ref. Whatever
                // comes back is stored through the setters, so the TextChanged handlers follow the
                // returned boxes.
                TextBox userBox = username;
                TextBox domainBox = domain;
                UserDataProperties.checkLocaluserdom(ref userBox, ref domainBox);
                domain = domainBox;
                username = userBox;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                byte[] certSecret = null;
                // Fetches the certificate named "MiteTia_TOTP". When none comes back, a translated
                // message asks for one elevated run, and EncCert stays null, so local storage will
                // fail later.
                EncCert = MiteTia_totp.GetEncCertificate("MiteTia_TOTP", ref certSecret, false);
                if (EncCert == null)
                {
                    string title = "Problem";
                    translate(ref title);
                    string message = "Something went wrong. Please call this tool once with elevated rights to create required encryption certificate";
                    translate(ref message);
                    Interaction.MsgBox(message, MsgBoxStyle.Critical, title);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Index 4 in the digits list is "6"; setting SelectedItem then selects the same
                // entry by value.
                digits.SelectedIndex = 4;
                digits.SelectedItem = "6";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Index 0 is SHA1, matching store_Click's default.
                algo.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Only domain members can tick the AD option; on other machines it is forced off,
                // so store_Click takes the local-file path.
                if (!TokenSerialManager.IsDomainMember())
                {
                    storeinAD.Checked = false;
                    storeinAD.Enabled = false;
                }
                else
                {
                    storeinAD.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Rebuilds CurrentUser from trimmed, lower-cased text: domain " Lab " and user "Admin"
        /// give "lab\admin", and a blank domain gives just "admin". resetdata then drops the key,
        /// QR image and data tied to the previous user.
        /// </summary>
        private void username_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (Operators.ConditionalCompareObjectEqual(domain.Text.Trim(), "", false))
                {
                    CurrentUser = username.Text.Trim().ToLower();
                }
                else
                {
                    CurrentUser = domain.Text.Trim().ToLower() + "\\" + username.Text.Trim().ToLower();
                }
                resetdata();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Uses the same rule as username_TextChanged, so a change in either box keeps CurrentUser
        /// and the cleared data in step.
        /// </summary>
        private void domain_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (Operators.ConditionalCompareObjectEqual(domain.Text.Trim(), "", false))
                {
                    CurrentUser = username.Text.Trim().ToLower();
                }
                else
                {
                    CurrentUser = domain.Text.Trim().ToLower() + "\\" + username.Text.Trim().ToLower();
                }
                resetdata();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Writes userdata to the user's file in two encryption layers and returns true only when
        /// the final token file exists. Any exception is swallowed and yields false.
        /// </summary>
        private bool EncryptAndStoreData(string useUser = "")
        {
            bool stored = false;
            try
            {
                string ourpin = "";
                // A null or blank argument falls back to CurrentUser.
                if (useUser == null)
                {
                    useUser = CurrentUser;
                }
                if (Operators.ConditionalCompareObjectEqual(useUser.Trim(), "", false))
                {
                    useUser = CurrentUser;
                }
                string userFile = GetUserFile(useUser);
                // Requires a path that contains a backslash and a non-empty userdata; otherwise
                // nothing is written and false is returned.
                if (!(userFile == null) && userFile.Contains("\\") && userdata != null && userdata.Count > 0)
                {
                    try
                    {
                        // A missing "opin" key throws KeyNotFoundException, which is caught as an
                        // empty secret. The empty secret then takes the same fixed fallback that
                        // store_Click uses.
                        ourpin = userdata["opin"];
                        if (ourpin == null)
                        {
                            ourpin = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ourpin = "";
                        ProjectData.ClearProjectError();
                    }
                    if (ourpin == null)
                    {
                        ourpin = "23084711";
                    }
                    if (Operators.ConditionalCompareObjectEqual(ourpin, "", false))
                    {
                        ourpin = "23084711";
                    }
                    string json = JsonConvert.SerializeObject(userdata, Newtonsoft.Json.Formatting.None);
                    if (!(json == null) && !Operators.ConditionalCompareObjectEqual(json, "", false))
                    {
                        // The first layer AES-encrypts the JSON with the secret upper-cased and
                        // trimmed, so "abc " and "ABC" give the same result key.
                        string encryptedJson = PlainHelper.AES_Encrypt(json, ourpin.ToUpper().Trim(), false);
                        if (EncCert != null)
                        {
                            // The file is first replaced by this single-layer text. If a later
                            // step fails, the file keeps that text and the method returns false.
                            if (File.Exists(userFile))
                            {
                                File.Delete(userFile);
                            }
                            if (!File.Exists(userFile))
                            {
                                File.WriteAllText(userFile, encryptedJson);
                            }

                            // The second layer encrypts the first-layer text with a new key from
                            // PlainHelper.GUIDstr. That key's UTF-8 bytes are then encrypted with
                            // the certificate's RSA public key using PKCS#1 v1.5 padding, so
                            // unwrapping it needs the matching private key.
                            string newKey = PlainHelper.GUIDstr;
                            string encryptedData = PlainHelper.AES_Encrypt(encryptedJson, newKey, false);
                            if (encryptedData != null)
                            {
                                // The cast throws if the certificate's key is not RSA, and the
                                // outer catch then returns false.
                                RSA rsa = (System.Security.Cryptography.RSA)EncCert.PublicKey.Key;
                                byte[] keyBytes = Encoding.UTF8.GetBytes(newKey);
                                byte[] encryptedKey = rsa.Encrypt(keyBytes, RSAEncryptionPadding.Pkcs1);
                                
                                // The wrapped key is accepted only when it is longer than 10
                                // bytes.
                                if(encryptedKey != null && encryptedKey.Length > 10)
                                { 
                                
                                    // The token holds the doubly encrypted data, the wrapped key
                                    // in Base64, and the certificate's thumbprint and serial
                                    // number, which identify the certificate needed to unwrap it.
                                    Dictionary<string, string> token = new Dictionary<string, string>();
                                    token.Add("encdata", encryptedData);
                                    token.Add("key", Convert.ToBase64String(encryptedKey));
                                    token.Add("hash", EncCert.Thumbprint);
                                    token.Add("serial", EncCert.SerialNumber);
                                                        
                                    string tokenJson = JsonConvert.SerializeObject(token);
                                    if (tokenJson == null)
                                    {
                                        tokenJson = "";
                                    }
                                    if (!Operators.ConditionalCompareObjectEqual(tokenJson, "", false))
                                    {
                                        // Delete-then-write replaces the first-layer file, and
                                        // stored becomes true only when the file exists
                                        // afterwards.
                                        if (File.Exists(userFile))
                                        {
                                            File.Delete(userFile);
                                        }
                                        if (!File.Exists(userFile))
                                        {
                                            File.WriteAllText(userFile, tokenJson);
                                        }
                                        if (File.Exists(userFile))
                                        {
                                            stored = true;
                                        }
                                    }
                                    
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return stored;
        }
        /// <summary>
        /// Delegates to MiteTia_totp.LoadAndDecryptData for the resolved user and the given secret,
        /// and returns an empty dictionary instead of throwing. The opin parameter hides the field
        /// of the same name.
        /// </summary>
        private Dictionary<string, string> LoadAndDecryptData(string useUser = "", string opin = "")
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            if (useUser == null)
            {
                useUser = CurrentUser;
            }
            if (Operators.ConditionalCompareObjectEqual(useUser.Trim(), "", false))
            {
                useUser = CurrentUser;
            }
            try
            {
                data = MiteTia_totp.LoadAndDecryptData(useUser, opin, "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                data = new Dictionary<string, string>();
                ProjectData.ClearProjectError();
            }
            return data;
        }
        /// <summary>
        /// Returns the path from MiteTia_totp.GetUserFile, but only when GetOTPFolder yields a path
        /// containing a backslash. Otherwise, or on any exception, it returns an empty string,
        /// which EncryptAndStoreData rejects.
        /// </summary>
        private string GetUserFile(string useUser = "")
        {
            string userFile = "";
            if (useUser == null)
            {
                useUser = CurrentUser;
            }
            if (Operators.ConditionalCompareObjectEqual(useUser.Trim(), "", false))
            {
                useUser = CurrentUser;
            }
            try 
            { 
                string folder = GetOTPFolder();
                if (folder.Contains("\\"))
                {
                    if (!folder.EndsWith("\\"))
                    {
                        folder = folder + "\\";
                    }
                    userFile = MiteTia_totp.GetUserFile(useUser, "");
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return userFile;
        }
        /// <summary>
        /// Keeps the first successful lookup in otpFolderCache. A failed lookup returns the empty
        /// cached value, and the next call tries again.
        /// </summary>
        private string GetOTPFolder()
        {
            string folder = otpFolderCache;
            if (Operators.ConditionalCompareObjectEqual(folder, "", false))
            {
                try
                {
                    folder = MiteTia_totp.GetOTPFolder();
                    otpFolderCache = folder;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            return folder;
        }

        /// <summary>
        /// Clears everything tied to a user. Clearing totp_key.Text fires totp_key_TextChanged,
        /// which skips blank text.
        /// </summary>
        private void resetdata()
        {
            try 
            { 
                userdata = new Dictionary<string, string>();
                totpkey = "";
                totp_key.Text = "";
                qrpic.Image = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Redraws the QR code for a non-blank key once CurrentUser is set, using the same algo and
        /// digits rules as store_Click. It records the trimmed key in totpkey and userdata only
        /// when QRBitmap returns an image.
        /// </summary>
        private void totp_key_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if ((totp_key.Text != null & ((CurrentUser != null) && !Operators.ConditionalCompareObjectEqual(totp_key.Text.Trim(), "", false)) & !Operators.ConditionalCompareObjectEqual(CurrentUser, "", false)))
                {
                    Bitmap qrCode = null;
                    int digs = 6;
                    OtpHashMode hashMode = OtpHashMode.Sha1;
                    if (algo.SelectedIndex == 0)
                    {
                        hashMode = OtpHashMode.Sha1;
                    }
                    if (algo.SelectedIndex == 1)
                    {
                        hashMode = OtpHashMode.Sha256;
                    }
                    if (algo.SelectedIndex == 2)
                    {
                        hashMode = OtpHashMode.Sha512;
                    }
                    try
                    {
                        if (digits.SelectedText != null)
                        {
                            digs = Conversions.ToInteger(NewLateBinding.LateGet(digits.Text, null, "Trim", new object[0], null, null, null));
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    if (digs < 2)
                    {
                        digs = 6;
                    }
                    string keyText = totp_key.Text.Trim();
                    // This issuer differs from the "Host" issuer used in store_Click, whose
                    // QRBitmap call replaces the image drawn here when a store follows.
                    string issuer = "MiteTia Smartlogin";
                    qrCode = MiteTia_totp.QRBitmap(ref keyText, ref CurrentUser, ref issuer, hashMode, digs, 30, true);
                    if (qrCode != null)
                    {
                        qrpic.Image = qrCode;
                        totpkey = totp_key.Text.Trim();
                        if (userdata.ContainsKey("totpkey"))
                        {
                            userdata.Remove("totpkey");
                        }
                        userdata.Add("totpkey", totpkey);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Starts the app store address through Process.Start; a failure to start it is ignored.
        /// </summary>
        private void PictureBox1_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start("https://play.google.com/store/apps/details?id=com.mitetia.authenticator");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }
    }
}
