/*
 * Lets an administrator browse and edit encrypted credential files, one per card serial, kept in a
 * MiteTiaSerialCredentials folder under the provider's data folder. On load the form lists the
 * *.b64 files. Picking a token reads and decrypts its file into userlist, a dictionary of
 * StickUser entries, and picking a user copies that entry into currentuser and the edit fields.
 * Saving, deleting a user or deleting a token changes userlist and then rewrites or removes the
 * file; a rewrite goes through StoreToken2File, which encrypts the JSON, sets file permissions and
 * mirrors the file to a remote folder when one is configured. Every step swallows its exceptions
 * through the VB ProjectData calls, so a failure quietly leaves the form as it stood at that
 * point.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using DortaLia.stickcredentials;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace DortaLia
{
    /// <summary>
    /// WinForms dialog whose state lives in the fields below and in its controls. Event handlers
    /// are not wired in InitializeComponent but in the control property setters, which run when
    /// InitializeComponent assigns each control.
    /// </summary>
    [DesignerGenerated]
    internal class NFCAdmin : Form
    {
        private IContainer components;
        /// <summary>
        /// Folder that holds the token files. Once set up on load it ends in a backslash, so serial
        /// + ".b64" can be appended directly. Empty means no data folder was found, and the token
        /// list then stays empty.
        /// </summary>
        private string TokenPath;
        /// <summary>
        /// Result of the last EnumTokens scan. Selecting a token works from the list box text and
        /// rebuilds the file path from TokenPath, so this array is only used to fill the list.
        /// </summary>
        private FileInfo[] Tokens;
        /// <summary>
        /// Suffix added to the serial (and to serial plus PIN) to build encryption keys, and
        /// appended to the password before it is encrypted. It is taken from TokenEdit.KeyHeader at
        /// construction.
        /// </summary>
        private string paddingstring;
        private Dictionary<string, StickUser> userlist;
        /// <summary>
        /// Entry from userlist that the edit fields currently show. update_token and
        /// ActionBox_SelectedIndexChanged write into it.
        /// </summary>
        private StickUser currentuser;
        /// <summary>
        /// Null until NFCAdmin_Load creates it, or until translate creates it on first use.
        /// </summary>
        private translatorlibrary.translator trans;
        /// <summary>
        /// Token list index to select again after a reload. It starts at 0, so the first token is
        /// selected on load if one exists.
        /// </summary>
        int LastSelectedToken;

        public NFCAdmin()
        {
            // Load runs later, when the controls built by InitializeComponent exist and the form
            // is about to be shown.
            this.Load += new EventHandler(this.NFCAdmin_Load);
            TokenPath = "";
            Tokens = new FileInfo[0];
            paddingstring = WelsaTia.TokenEdit.KeyHeader;
            userlist = new Dictionary<string, StickUser>();
            currentuser = default;
            trans = null;
            LastSelectedToken = 0;
            // The property setters run inside this call and attach handlers that read the fields
            // above, so the fields are initialized first.
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                // `is object` is a null test. The container is released only on a managed dispose.
                if (disposing && this.components is object)
                {
                    this.components.Dispose();
                }
            }
            finally
            {
                // Runs even when disposing the container throws.
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Creates and places the controls. Each assignment through a control property runs its
        /// setter, which hooks up the SelectedIndexChanged, TextChanged or Click handler. The
        /// serial, user name and domain boxes start disabled. All three buttons start disabled
        /// until a selection or user name enables them. Password and PIN boxes mask their input.
        /// The form is fixed-size and stays on top of other windows.
        /// </summary>
        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NFCAdmin));
            this.tokenlist = new System.Windows.Forms.ListBox();
            this.userlistbox = new System.Windows.Forms.ListBox();
            this.Label1 = new System.Windows.Forms.Label();
            this.cardserial = new System.Windows.Forms.TextBox();
            this.Label2 = new System.Windows.Forms.Label();
            this.uname = new System.Windows.Forms.TextBox();
            this.Label3 = new System.Windows.Forms.Label();
            this.domain = new System.Windows.Forms.TextBox();
            this.Label9 = new System.Windows.Forms.Label();
            this.ActionBox = new System.Windows.Forms.ComboBox();
            this.cardpin1 = new System.Windows.Forms.Label();
            this.PIN2 = new System.Windows.Forms.Label();
            this.spin1 = new System.Windows.Forms.TextBox();
            this.spin2 = new System.Windows.Forms.TextBox();
            this.Label4 = new System.Windows.Forms.Label();
            this.Label5 = new System.Windows.Forms.Label();
            this.spass1 = new System.Windows.Forms.TextBox();
            this.spass2 = new System.Windows.Forms.TextBox();
            this.updatetoken = new System.Windows.Forms.Button();
            this.deletetoken = new System.Windows.Forms.Button();
            this.deleteuser = new System.Windows.Forms.Button();
            this.usebt = new System.Windows.Forms.CheckBox();
            this.bttrigger = new System.Windows.Forms.CheckBox();
            this.Label10 = new System.Windows.Forms.Label();
            this.comment = new System.Windows.Forms.TextBox();
            this.tokenheader = new System.Windows.Forms.Label();
            this.userheader = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // tokenlist
            // 
            this.tokenlist.FormattingEnabled = true;
            this.tokenlist.ItemHeight = 29;
            this.tokenlist.Location = new System.Drawing.Point(20, 55);
            this.tokenlist.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.tokenlist.Name = "tokenlist";
            this.tokenlist.Size = new System.Drawing.Size(195, 439);
            this.tokenlist.TabIndex = 0;
            // 
            // userlistbox
            // 
            this.userlistbox.FormattingEnabled = true;
            this.userlistbox.ItemHeight = 29;
            this.userlistbox.Location = new System.Drawing.Point(230, 55);
            this.userlistbox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.userlistbox.Name = "userlistbox";
            this.userlistbox.Size = new System.Drawing.Size(195, 439);
            this.userlistbox.TabIndex = 1;
            // 
            // Label1
            // 
            this.Label1.AutoSize = true;
            this.Label1.Location = new System.Drawing.Point(450, 58);
            this.Label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(140, 29);
            this.Label1.TabIndex = 2;
            this.Label1.Text = "Card Serial:";
            // 
            // cardserial
            // 
            this.cardserial.Enabled = false;
            this.cardserial.Location = new System.Drawing.Point(685, 55);
            this.cardserial.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.cardserial.Name = "cardserial";
            this.cardserial.Size = new System.Drawing.Size(230, 35);
            this.cardserial.TabIndex = 2;
            // 
            // Label2
            // 
            this.Label2.AutoSize = true;
            this.Label2.Location = new System.Drawing.Point(450, 104);
            this.Label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(130, 29);
            this.Label2.TabIndex = 4;
            this.Label2.Text = "Username:";
            // 
            // uname
            // 
            this.uname.Enabled = false;
            this.uname.Location = new System.Drawing.Point(685, 101);
            this.uname.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.uname.Name = "uname";
            this.uname.Size = new System.Drawing.Size(230, 35);
            this.uname.TabIndex = 3;
            // 
            // Label3
            // 
            this.Label3.AutoSize = true;
            this.Label3.Location = new System.Drawing.Point(450, 150);
            this.Label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(199, 29);
            this.Label3.TabIndex = 6;
            this.Label3.Text = "Optional Domain:";
            // 
            // domain
            // 
            this.domain.Enabled = false;
            this.domain.Location = new System.Drawing.Point(685, 147);
            this.domain.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.domain.Name = "domain";
            this.domain.Size = new System.Drawing.Size(230, 35);
            this.domain.TabIndex = 4;
            // 
            // Label9
            // 
            this.Label9.AutoSize = true;
            this.Label9.Location = new System.Drawing.Point(450, 210);
            this.Label9.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.Label9.Name = "Label9";
            this.Label9.Size = new System.Drawing.Size(85, 29);
            this.Label9.TabIndex = 32;
            this.Label9.Text = "Action:";
            // 
            // ActionBox
            // 
            this.ActionBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ActionBox.FormattingEnabled = true;
            this.ActionBox.Location = new System.Drawing.Point(685, 207);
            this.ActionBox.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ActionBox.Name = "ActionBox";
            this.ActionBox.Size = new System.Drawing.Size(230, 37);
            this.ActionBox.TabIndex = 5;
            // 
            // cardpin1
            // 
            this.cardpin1.AutoSize = true;
            this.cardpin1.Location = new System.Drawing.Point(450, 362);
            this.cardpin1.Name = "cardpin1";
            this.cardpin1.Size = new System.Drawing.Size(133, 29);
            this.cardpin1.TabIndex = 33;
            this.cardpin1.Text = "Logon PIN:";
            // 
            // PIN2
            // 
            this.PIN2.AutoSize = true;
            this.PIN2.Location = new System.Drawing.Point(450, 408);
            this.PIN2.Name = "PIN2";
            this.PIN2.Size = new System.Drawing.Size(223, 29);
            this.PIN2.TabIndex = 34;
            this.PIN2.Text = "Confirm Logon PIN:";
            // 
            // spin1
            // 
            this.spin1.Location = new System.Drawing.Point(685, 359);
            this.spin1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.spin1.Name = "spin1";
            this.spin1.Size = new System.Drawing.Size(230, 35);
            this.spin1.TabIndex = 8;
            this.spin1.UseSystemPasswordChar = true;
            // 
            // spin2
            // 
            this.spin2.Location = new System.Drawing.Point(685, 405);
            this.spin2.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.spin2.Name = "spin2";
            this.spin2.Size = new System.Drawing.Size(230, 35);
            this.spin2.TabIndex = 9;
            this.spin2.UseSystemPasswordChar = true;
            // 
            // Label4
            // 
            this.Label4.AutoSize = true;
            this.Label4.Location = new System.Drawing.Point(450, 270);
            this.Label4.Name = "Label4";
            this.Label4.Size = new System.Drawing.Size(126, 29);
            this.Label4.TabIndex = 37;
            this.Label4.Text = "Password:";
            // 
            // Label5
            // 
            this.Label5.AutoSize = true;
            this.Label5.Location = new System.Drawing.Point(450, 316);
            this.Label5.Name = "Label5";
            this.Label5.Size = new System.Drawing.Size(216, 29);
            this.Label5.TabIndex = 38;
            this.Label5.Text = "Confirm Password:";
            // 
            // spass1
            // 
            this.spass1.Location = new System.Drawing.Point(685, 267);
            this.spass1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.spass1.Name = "spass1";
            this.spass1.Size = new System.Drawing.Size(230, 35);
            this.spass1.TabIndex = 6;
            this.spass1.UseSystemPasswordChar = true;
            // 
            // spass2
            // 
            this.spass2.Location = new System.Drawing.Point(685, 313);
            this.spass2.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.spass2.Name = "spass2";
            this.spass2.Size = new System.Drawing.Size(230, 35);
            this.spass2.TabIndex = 7;
            this.spass2.UseSystemPasswordChar = true;
            // 
            // updatetoken
            // 
            this.updatetoken.Enabled = false;
            this.updatetoken.Location = new System.Drawing.Point(450, 612);
            this.updatetoken.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.updatetoken.Name = "updatetoken";
            this.updatetoken.Size = new System.Drawing.Size(465, 50);
            this.updatetoken.TabIndex = 15;
            this.updatetoken.Text = "Update Token";
            this.updatetoken.UseVisualStyleBackColor = true;
            // 
            // deletetoken
            // 
            this.deletetoken.Enabled = false;
            this.deletetoken.Location = new System.Drawing.Point(20, 612);
            this.deletetoken.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.deletetoken.Name = "deletetoken";
            this.deletetoken.Size = new System.Drawing.Size(195, 50);
            this.deletetoken.TabIndex = 13;
            this.deletetoken.Text = "Delete Token";
            this.deletetoken.UseVisualStyleBackColor = true;
            // 
            // deleteuser
            // 
            this.deleteuser.Enabled = false;
            this.deleteuser.Location = new System.Drawing.Point(230, 612);
            this.deleteuser.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.deleteuser.Name = "deleteuser";
            this.deleteuser.Size = new System.Drawing.Size(195, 50);
            this.deleteuser.TabIndex = 14;
            this.deleteuser.Text = "Delete User";
            this.deleteuser.UseVisualStyleBackColor = true;
            // 
            // usebt
            // 
            this.usebt.AutoSize = true;
            this.usebt.Location = new System.Drawing.Point(20, 520);
            this.usebt.Name = "usebt";
            this.usebt.Size = new System.Drawing.Size(464, 33);
            this.usebt.TabIndex = 11;
            this.usebt.Text = "Use configured Bluetooth as extra factor";
            this.usebt.UseVisualStyleBackColor = true;
            // 
            // bttrigger
            // 
            this.bttrigger.AutoSize = true;
            this.bttrigger.Location = new System.Drawing.Point(20, 558);
            this.bttrigger.Name = "bttrigger";
            this.bttrigger.Size = new System.Drawing.Size(379, 33);
            this.bttrigger.TabIndex = 12;
            this.bttrigger.Text = "Use Bluetooth as Action Trigger";
            this.bttrigger.UseVisualStyleBackColor = true;
            // 
            // Label10
            // 
            this.Label10.AutoSize = true;
            this.Label10.Location = new System.Drawing.Point(450, 468);
            this.Label10.Name = "Label10";
            this.Label10.Size = new System.Drawing.Size(123, 29);
            this.Label10.TabIndex = 103;
            this.Label10.Text = "Comment:";
            // 
            // comment
            // 
            this.comment.Location = new System.Drawing.Point(685, 465);
            this.comment.Name = "comment";
            this.comment.Size = new System.Drawing.Size(230, 35);
            this.comment.TabIndex = 10;
            // 
            // tokenheader
            // 
            this.tokenheader.AutoSize = true;
            this.tokenheader.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tokenheader.Location = new System.Drawing.Point(16, 18);
            this.tokenheader.Name = "tokenheader";
            this.tokenheader.TabIndex = 104;
            this.tokenheader.Text = "Tokens";
            // 
            // userheader
            // 
            this.userheader.AutoSize = true;
            this.userheader.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.userheader.Location = new System.Drawing.Point(226, 18);
            this.userheader.Name = "userheader";
            this.userheader.TabIndex = 105;
            this.userheader.Text = "Users";
            // 
            // NFCAdmin
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(14F, 29F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(935, 682);
            this.Controls.Add(this.tokenheader);
            this.Controls.Add(this.userheader);
            this.Controls.Add(this.Label10);
            this.Controls.Add(this.comment);
            this.Controls.Add(this.usebt);
            this.Controls.Add(this.bttrigger);
            this.Controls.Add(this.deleteuser);
            this.Controls.Add(this.deletetoken);
            this.Controls.Add(this.updatetoken);
            this.Controls.Add(this.spass2);
            this.Controls.Add(this.spass1);
            this.Controls.Add(this.Label5);
            this.Controls.Add(this.Label4);
            this.Controls.Add(this.spin2);
            this.Controls.Add(this.spin1);
            this.Controls.Add(this.PIN2);
            this.Controls.Add(this.cardpin1);
            this.Controls.Add(this.Label9);
            this.Controls.Add(this.ActionBox);
            this.Controls.Add(this.domain);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.uname);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.cardserial);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.userlistbox);
            this.Controls.Add(this.tokenlist);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NFCAdmin";
            this.Padding = new System.Windows.Forms.Padding(20);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "NFC Admin";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// When the list box is replaced, the setter moves the SelectedIndexChanged handler from
        /// the old instance to the new one. A freshly built delegate for the same target and method
        /// compares equal, so -= removes the earlier subscription. Synchronized locks on the form
        /// instance for the duration of the swap.
        /// </summary>
        internal virtual ListBox tokenlist
        {
            get
            {
                return _tokenlist;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // A new delegate is built on every set; it still matches the one added earlier
                // because delegate equality compares target and method.
                EventHandler handler = new EventHandler(tokenlist_SelectedIndexChanged);
                if (_tokenlist is object)
                    _tokenlist.SelectedIndexChanged -= handler;
                _tokenlist = value;
                if (_tokenlist is object)
                    _tokenlist.SelectedIndexChanged += handler;
            }
        }

        private ListBox _tokenlist;

        /// <summary>
        /// Same handler swap as tokenlist, here for user selection.
        /// </summary>
        internal virtual ListBox userlistbox
        {
            get
            {
                return _userlistbox;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(userlistbox_SelectedIndexChanged);
                if (_userlistbox is object)
                    _userlistbox.SelectedIndexChanged -= handler;
                _userlistbox = value;
                if (_userlistbox is object)
                    _userlistbox.SelectedIndexChanged += handler;
            }
        }

        private ListBox _userlistbox;

        internal virtual Label Label1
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

        private Label _Label1;

        internal virtual TextBox cardserial
        {
            get
            {
                return _cardserial;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _cardserial = value;
            }
        }

        private TextBox _cardserial;

        internal virtual Label Label2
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

        private Label _Label2;

        /// <summary>
        /// TextChanged re-evaluates whether Update Token is enabled.
        /// </summary>
        internal virtual TextBox uname
        {
            get
            {
                return _uname;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(uname_TextChanged);
                if (_uname is object)
                    _uname.TextChanged -= handler;
                _uname = value;
                if (_uname is object)
                    _uname.TextChanged += handler;
            }
        }

        private TextBox _uname;

        internal virtual Label Label3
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

        private Label _Label3;

        internal virtual TextBox domain
        {
            get
            {
                return _domain;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _domain = value;
            }
        }

        private TextBox _domain;

        internal virtual Label Label9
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

        private Label _Label9;

        /// <summary>
        /// A change of selection here can save the token at once; see
        /// ActionBox_SelectedIndexChanged.
        /// </summary>
        internal virtual ComboBox ActionBox
        {
            get
            {
                return _ActionBox;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(ActionBox_SelectedIndexChanged);
                if (_ActionBox is object)
                    _ActionBox.SelectedIndexChanged -= handler;
                _ActionBox = value;
                if (_ActionBox is object)
                    _ActionBox.SelectedIndexChanged += handler;
            }
        }

        private ComboBox _ActionBox;

        internal virtual Label cardpin1
        {
            get
            {
                return _cardpin1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _cardpin1 = value;
            }
        }

        private Label _cardpin1;

        internal virtual Label PIN2
        {
            get
            {
                return _PIN2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _PIN2 = value;
            }
        }

        private Label _PIN2;

        /// <summary>
        /// The PIN and password boxes all route TextChanged to CheckUpdateToken.
        /// </summary>
        internal virtual TextBox spin1
        {
            get
            {
                return _spin1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(spin1_TextChanged);
                if (_spin1 is object)
                    _spin1.TextChanged -= handler;
                _spin1 = value;
                if (_spin1 is object)
                    _spin1.TextChanged += handler;
            }
        }

        private TextBox _spin1;

        internal virtual TextBox spin2
        {
            get
            {
                return _spin2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(spin2_TextChanged);
                if (_spin2 is object)
                    _spin2.TextChanged -= handler;
                _spin2 = value;
                if (_spin2 is object)
                    _spin2.TextChanged += handler;
            }
        }

        private TextBox _spin2;

        internal virtual Label Label4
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

        private Label _Label4;

        internal virtual Label Label5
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

        private Label _Label5;

        internal virtual TextBox spass1
        {
            get
            {
                return _spass1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(spass1_TextChanged);
                if (_spass1 is object)
                    _spass1.TextChanged -= handler;
                _spass1 = value;
                if (_spass1 is object)
                    _spass1.TextChanged += handler;
            }
        }

        private TextBox _spass1;

        internal virtual TextBox spass2
        {
            get
            {
                return _spass2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(spass2_TextChanged);
                if (_spass2 is object)
                    _spass2.TextChanged -= handler;
                _spass2 = value;
                if (_spass2 is object)
                    _spass2.TextChanged += handler;
            }
        }

        private TextBox _spass2;

        /// <summary>
        /// Click runs updatetoken_Click, which saves the selected user.
        /// </summary>
        internal virtual Button updatetoken
        {
            get
            {
                return _updatetoken;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(updatetoken_Click);
                if (_updatetoken is object)
                    _updatetoken.Click -= handler;
                _updatetoken = value;
                if (_updatetoken is object)
                    _updatetoken.Click += handler;
            }
        }

        private Button _updatetoken;

        /// <summary>
        /// Click deletes the selected token file.
        /// </summary>
        internal virtual Button deletetoken
        {
            get
            {
                return _deletetoken;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(deletetoken_Click);
                if (_deletetoken is object)
                    _deletetoken.Click -= handler;
                _deletetoken = value;
                if (_deletetoken is object)
                    _deletetoken.Click += handler;
            }
        }

        private Button _deletetoken;

        /// <summary>
        /// Click removes the selected user from the token.
        /// </summary>
        internal virtual Button deleteuser
        {
            get
            {
                return _deleteuser;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = new EventHandler(deleteuser_Click);
                if (_deleteuser is object)
                    _deleteuser.Click -= handler;
                _deleteuser = value;
                if (_deleteuser is object)
                    _deleteuser.Click += handler;
            }
        }

        private Button _deleteuser;

        internal virtual CheckBox usebt
        {
            get
            {
                return _usebt;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _usebt = value;
            }
        }

        private CheckBox _usebt;

        internal virtual CheckBox bttrigger
        {
            get
            {
                return _bttrigger;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _bttrigger = value;
            }
        }

        private CheckBox _bttrigger;

        internal virtual Label Label10
        {
            get
            {
                return _Label10;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label10 = value;
            }
        }

        private Label _Label10;

        internal virtual TextBox comment
        {
            get
            {
                return _comment;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _comment = value;
            }
        }

        private TextBox _comment;

        internal virtual Label tokenheader
        {
            get
            {
                return _tokenheader;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _tokenheader = value;
            }
        }

        private Label _tokenheader;

        internal virtual Label userheader
        {
            get
            {
                return _userheader;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _userheader = value;
            }
        }

        private Label _userheader;

        /// <summary>
        /// Passes non-blank text through the translator in place via ref; null or blank input is
        /// left untouched. The translator is created on first use. If creation or translation
        /// throws, the string keeps its original text, so callers always get usable text back.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString is object && Operators.CompareString(InputString.Trim(), "", false) != 0)
            {
                try
                {
                    if (trans is null)
                    {
                        trans = new translatorlibrary.translator();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // If creation failed above, trans is still null. This call then throws, and
                    // the catch leaves InputString unchanged.
                    trans.Translate(ref InputString);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth first: it translates a control's own Text, then recurses
        /// into each child. Each child is wrapped in its own try, so one failing control does not
        /// stop its siblings from being translated. NFCAdmin_Load calls it on the form itself,
        /// which covers every label, button and check box.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text is object && Operators.CompareString(control.Text, "", false) != 0)
                {
                    string componentText = control.Text;
                    translate(ref componentText);
                    control.Text = componentText;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            foreach (Control child in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(child);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Order matters here. The translator must exist before the ActionBox items are translated,
        /// and the token folder must be resolved before EnumTokens. Each stage has its own try, so
        /// a failure in one stage, such as the Bluetooth check, does not skip the rest.
        /// </summary>
        private void NFCAdmin_Load(object sender, EventArgs e)
        {
            try
            {
                // Both Bluetooth check boxes are enabled only when the provider reports Bluetooth
                // in use. If building the provider throws, they keep their designer state, which
                // is enabled.
                var myProvider = new provider(false);
                if (myProvider.UseBluetooth)
                {
                    usebt.Enabled = true;
                    bttrigger.Enabled = true;
                }
                else
                {
                    usebt.Enabled = false;
                    bttrigger.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            try
            {
                trans = new translatorlibrary.translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            try
            {
                // Empties both lists and the edit fields before anything is loaded.
                ClearAll();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            try
            {
                // Example: a data folder of C:\Data becomes C:\Data\MiteTiaSerialCredentials\, and
                // the folder is created if it is absent. A null or empty data folder leaves
                // TokenPath empty and no tokens are listed.
                TokenPath = provider.MiteTiaDataFolder;
                if (TokenPath is null)
                {
                    TokenPath = "";
                }

                if (Operators.CompareString(TokenPath, "", false) != 0)
                {
                    if (Operators.CompareString(TokenPath, "", false) != 0 && !TokenPath.EndsWith(@"\"))
                    {
                        TokenPath += @"\";
                    }

                    TokenPath += "MiteTiaSerialCredentials";
                    if (!Directory.Exists(TokenPath))
                    {
                        Directory.CreateDirectory(TokenPath);
                    }

                    // The separator is added after the folder exists, so later code can append
                    // file names directly.
                    if (Operators.CompareString(TokenPath, "", false) != 0 && !TokenPath.EndsWith(@"\"))
                    {
                        TokenPath += @"\";
                    }
                }

                try
                {
                    // The index of each item is the stored Action value: 0 Nothing, 1 Disconnect
                    // Session, 2 Logoff Session. Reordering these items changes the meaning of
                    // Action in every saved token.
                    string transString = "";
                    transString = "Nothing";
                    trans.Translate(ref transString);
                    ActionBox.Items.Add(transString);
                    transString = "Disconnect Session";
                    trans.Translate(ref transString);
                    ActionBox.Items.Add(transString);
                    transString = "Logoff Session";
                    trans.Translate(ref transString);
                    ActionBox.Items.Add(transString);
                    // This raises ActionBox_SelectedIndexChanged, which does nothing because the
                    // user name box is still empty.
                    ActionBox.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }

                if (Operators.CompareString(TokenPath, "", false) != 0)
                {
                    EnumTokens();
                }

                try
                {
                    // Selecting the remembered index raises tokenlist_SelectedIndexChanged, which
                    // loads that token. With no tokens, index 0 is out of range and the exception
                    // is swallowed.
                    tokenlist.SelectedIndex = LastSelectedToken;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Empties the token list, disables the three buttons and then clears the edit fields.
        /// </summary>
        private void ClearAll()
        {
            try
            {
                tokenlist.Items.Clear();
                deleteuser.Enabled = false;
                deletetoken.Enabled = false;
                updatetoken.Enabled = false;
                ClearUserData();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// uname is cleared before ActionBox is reset. The ActionBox_SelectedIndexChanged that the
        /// reset raises therefore sees an empty user name and does not save. The comment box and
        /// both Bluetooth check boxes are left as they are; userlistbox_SelectedIndexChanged sets
        /// them when a user is shown.
        /// </summary>
        private void ClearUserData()
        {
            try
            {
                deleteuser.Enabled = false;
                cardserial.Text = "";
                uname.Text = "";
                domain.Text = "";
                spin1.Text = "";
                spin2.Text = "";
                spass1.Text = "";
                spass2.Text = "";
                ActionBox.SelectedIndex = 0;
                updatetoken.Enabled = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Rebuilds the token list from the *.b64 files in TokenPath, one entry per file, showing
        /// the file name without its extension. A missing folder or an empty TokenPath leaves the
        /// list empty.
        /// </summary>
        private void EnumTokens()
        {
            try
            {
                ClearAll();
                if (Operators.CompareString(TokenPath, "", false) != 0 && Directory.Exists(TokenPath))
                {
                    Tokens = new DirectoryInfo(TokenPath).GetFiles("*.b64");
                    if (Tokens is object && Tokens.Count() > 0)
                    {
                        foreach (var tokenFile in Tokens)
                        {
                            string shortName = tokenFile.Name;
                            string extension = tokenFile.Extension;
                            // Strips the extension by length. Example: "04A1B2.b64" (10
                            // characters) minus ".b64" (4) leaves "04A1B2", the serial later used
                            // for the file name and the key.
                            shortName = Strings.Left(shortName, Strings.Len(shortName) - Strings.Len(extension));
                            tokenlist.Items.Add(shortName);
                        }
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
        /// Deletes the selected token's file, drops the users held in memory, reloads the list and
        /// selects the entry above the deleted one. Both delete buttons are disabled first. The
        /// reselection re-enables Delete Token through tokenlist_SelectedIndexChanged when a file
        /// is found.
        /// </summary>
        private void deletetoken_Click(object sender, EventArgs e)
        {
            try
            {
                deletetoken.Enabled = false;
                deleteuser.Enabled = false;
                // With nothing selected, SelectedIndex is -1 and indexing throws. The outer catch
                // swallows it, and the buttons stay disabled.
                string serialselected = Conversions.ToString(tokenlist.Items[tokenlist.SelectedIndex]);
                if (serialselected is object && Operators.CompareString(serialselected, "", false) != 0)
                {
                    LastSelectedToken = tokenlist.SelectedIndex;
                    // Keeps the path join correct in case TokenPath lost its trailing separator.
                    if (!TokenPath.EndsWith(@"\"))
                    {
                        TokenPath += @"\";
                    }

                    if (File.Exists(TokenPath + serialselected + ".b64"))
                    {
                        File.Delete(TokenPath + serialselected + ".b64");
                        try
                        {
                            // Clears the file array, userlist and currentuser, so nothing from the
                            // deleted token can be saved back by a later action.
                            Array.Resize(ref Tokens, 0);
                            userlist = new Dictionary<string, StickUser>();
                            currentuser = default;
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }

                        ClearAll();
                        if (Operators.CompareString(TokenPath, "", false) != 0)
                        {
                            EnumTokens();
                        }

                        try
                        {
                            // Example: deleting the token at index 3 selects index 2. Deleting
                            // index 0 selects the new index 0. If the list is now empty, that
                            // selection is out of range and is swallowed.
                            if (LastSelectedToken > 0)
                            {
                                LastSelectedToken -= 1;
                            }

                            tokenlist.SelectedIndex = LastSelectedToken;
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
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
        /// Loads the selected token file. It reads the Base64 text, decrypts it with the key built
        /// from the serial plus paddingstring, and deserializes the JSON into userlist, whose keys
        /// fill the user list. Delete Token is enabled as soon as the file exists, even if
        /// decryption or parsing fails afterwards.
        /// </summary>
        private void tokenlist_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Resets the user side first, so a failed load leaves empty fields and disabled
                // Update and Delete User buttons.
                userlistbox.Items.Clear();
                ClearUserData();
                deleteuser.Enabled = false;
                deletetoken.Enabled = false;
                updatetoken.Enabled = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            try
            {
                string serialselected = Conversions.ToString(tokenlist.Items[tokenlist.SelectedIndex]);
                if (serialselected is object && Operators.CompareString(serialselected, "", false) != 0)
                {
                    if (!TokenPath.EndsWith(@"\"))
                    {
                        TokenPath += @"\";
                    }

                    if (File.Exists(TokenPath + serialselected + ".b64"))
                    {
                        deletetoken.Enabled = true;
                        string b64text = File.ReadAllText(TokenPath + serialselected + ".b64");
                        if (b64text is object && Operators.CompareString(b64text, "", false) != 0)
                        {
                            string tokenText = "";
                            // Example: list entry "ab12" gives the key "AB12" + paddingstring.
                            // StoreToken2File and update_token build the same key when encrypting,
                            // so the case of the serial does not change the key.
                            tokenText = PlainHelper.AES_Decrypt(b64text, serialselected.ToUpper().Trim() + paddingstring, false);
                            if (tokenText is object && Operators.CompareString(tokenText, "", false) != 0)
                            {
                                // ReadOnly is lifted only for the assignment and then restored.
                                cardserial.ReadOnly = false;
                                cardserial.Text = serialselected;
                                cardserial.ReadOnly = true;
                                // userlist is replaced only when decryption returns non-empty
                                // text.
                                userlist = JsonConvert.DeserializeObject<Dictionary<string, StickUser>>(tokenText);
                                if (userlist is object && userlist.Count > 0)
                                {
                                    foreach (var item in userlist)
                                        userlistbox.Items.Add(item.Key);
                                }
                            }
                        }
                    }
                    else
                    {
                        deletetoken.Enabled = false;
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
        /// Removes the selected user from userlist. If users remain, the token file is rewritten
        /// with them; if none remain, the whole token is deleted through deletetoken_Click. Both
        /// list boxes need a selection, otherwise indexing with -1 throws and nothing changes. The
        /// name must also be a key of userlist.
        /// </summary>
        private void deleteuser_Click(object sender, EventArgs e)
        {
            try
            {
                deleteuser.Enabled = false;
                int tokenIndex = tokenlist.SelectedIndex;
                int userIndex = userlistbox.SelectedIndex;
                string username = Conversions.ToString(userlistbox.Items[userIndex]);
                string serialselected = Conversions.ToString(tokenlist.Items[tokenIndex]);
                if (username is object & serialselected is object && Operators.CompareString(username, "", false) != 0 & Operators.CompareString(serialselected, "", false) != 0 && userlist.ContainsKey(username))
                {
                    userlist.Remove(username);
                    // Clearing the fields here also disables Update Token, so the removed user
                    // cannot be saved back from stale field contents.
                    ClearUserData();
                    if (userlist.Count > 0)
                    {
                        // The file is written before the list is rebuilt, so the saved JSON holds
                        // exactly the entries the list is about to show.
                        StoreToken2File(serialselected);
                        userlistbox.Items.Clear();
                        if (userlist is object && userlist.Count > 0)
                        {
                            foreach (var item in userlist)
                                userlistbox.Items.Add(item.Key);
                        }

                        // Example: removing the user at index 2 selects index 1. Removing index 0
                        // selects the new first entry.
                        if (userIndex > 0)
                        {
                            userlistbox.SelectedIndex = userIndex - 1;
                        }
                        else
                        {
                            userlistbox.SelectedIndex = 0;
                        }
                    }
                    else
                    {
                        // With no users left, the token file is deleted rather than rewritten. The
                        // token list then reloads.
                        deletetoken_Click(sender, e);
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
        /// Serializes the whole userlist to JSON and encrypts it with the key serial (upper-cased,
        /// trimmed) plus paddingstring. It then replaces TokenPath + serial + ".b64" and hands the
        /// file to HardenFile for permissions and the remote copy. Nothing is written when
        /// serialization or encryption returns an empty string, so the existing file stays as it
        /// was in that case.
        /// </summary>
        private void StoreToken2File(string serialselected)
        {
            try
            {
                if (serialselected is object && Operators.CompareString(serialselected, "", false) != 0)
                {
                    if (!TokenPath.EndsWith(@"\"))
                    {
                        TokenPath += @"\";
                    }

                    string b64file = TokenPath + serialselected + ".b64";
                    string txttoken = "";
                    txttoken = JsonConvert.SerializeObject(userlist);
                    if (txttoken is object && Operators.CompareString(txttoken, "", false) != 0)
                    {
                        string b64text = "";
                        b64text = PlainHelper.AES_Encrypt(txttoken, serialselected.ToUpper().Trim() + paddingstring, false);
                        if (b64text is object && Operators.CompareString(b64text, "", false) != 0)
                        {
                            // The old file is deleted before the new one is written. If the write
                            // throws, no file is left, and the catch skips hardening.
                            if (File.Exists(b64file))
                            {
                                File.Delete(b64file);
                            }

                            if (!File.Exists(b64file))
                            {
                                File.WriteAllText(b64file, b64text);
                            }

                            if (File.Exists(b64file))
                            {
                                HardenFile(b64file);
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
        }

        /// <summary>
        /// Applies the provider's file hardening, then grants access to every user in userlist by
        /// user name and domain. It therefore has to run while userlist still holds this token's
        /// users. The path must contain a backslash and exist. The remote copy below is attempted
        /// even when hardening or a permission grant threw.
        /// </summary>
        private void HardenFile(string tokenFile)
        {
            if (tokenFile is object && tokenFile.Contains(@"\") && File.Exists(tokenFile))
            {
                try
                {
                    provider.HardenFile(tokenFile);
                    if (userlist is object && userlist.Count > 0)
                        foreach (var user in userlist)
                            provider.AddUserPermission(tokenFile, user.Value.Username, user.Value.Domainname);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }

                CopyFile2Remote(tokenFile);
            }
        }

        /// <summary>
        /// Mirrors a token file into MiteTiaSerialCredentials under the remote data folder read
        /// from the registry, provided that folder exists. A missing remote file is simply copied.
        /// An existing one is overwritten only when its last write time is earlier than the local
        /// file's. Example: remote written 10:00, local 10:05, Compare returns less than 0, and the
        /// file is copied.
        /// </summary>
        private void CopyFile2Remote(string tokenFile)
        {
            try
            {
                var remoteDataFolder = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\RemoteDataFolder", true, false);
                if (remoteDataFolder is null)
                {
                    remoteDataFolder = "";
                }
                // A value without a backslash is not treated as a folder, so an empty or unset
                // registry value skips mirroring entirely.
                if (remoteDataFolder.Contains(@"\") && Directory.Exists(remoteDataFolder))
                {
                    if (!remoteDataFolder.Trim().EndsWith(@"\"))
                    {
                        remoteDataFolder = remoteDataFolder.Trim() + @"\";
                    }

                    remoteDataFolder += @"MiteTiaSerialCredentials\";
                    try
                    {
                        if (!Directory.Exists(remoteDataFolder))
                        {
                            Directory.CreateDirectory(remoteDataFolder);
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }

                    if (Directory.Exists(remoteDataFolder))
                    {
                        if (!remoteDataFolder.Trim().EndsWith(@"\"))
                        {
                            remoteDataFolder = remoteDataFolder.Trim() + @"\";
                        }

                        var localtokenfile = new FileInfo(tokenFile);
                        string Tokenname = localtokenfile.Name;
                        string remoteTokenpath = remoteDataFolder + Tokenname;
                        if (!File.Exists(remoteTokenpath))
                        {
                            File.Copy(tokenFile, remoteTokenpath, true);
                        }
                        else
                        {
                            var remotetokenfile = new FileInfo(remoteTokenpath);
                            if (remotetokenfile.Exists && localtokenfile.Exists)
                            {
                                if (DateTime.Compare(remotetokenfile.LastWriteTime, localtokenfile.LastWriteTime) < 0)
                                {
                                    File.Copy(tokenFile, remoteTokenpath, true);
                                    try
                                    {
                                        // Read/write for domain computers is added in this branch,
                                        // after an older remote copy has been overwritten.
                                        FileAclHelper.AddReadWriteForDomainComputers(remoteTokenpath);
                                    }
                                    catch (Exception ex)
                                    {
                                        ProjectData.SetProjectError(ex);
                                        ProjectData.ClearProjectError();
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
        }

        /// <summary>
        /// Writes the edit fields into the selected user's entry and saves the token. Username and
        /// domain always come from the text boxes. The stored Token is re-encrypted only when a new
        /// password and PIN are both given and each matches its confirmation; otherwise the
        /// existing Token is kept.
        /// </summary>
        private void update_token(string serialselected, string Userselected)
        {
            try
            {
                string password = spass1.Text.Trim();
                string passwordConfirm = spass2.Text.Trim();
                string pin = spin1.Text.Trim();
                string pinConfirm = spin2.Text.Trim();
                string UserName;
                string combinedtext = "";
                bool keepStoredToken;
                if (password is null)
                {
                    password = "";
                }

                if (passwordConfirm is null)
                {
                    passwordConfirm = "";
                }

                if (pin is null)
                {
                    pin = "";
                }

                if (pinConfirm is null)
                {
                    pinConfirm = "";
                }

                // Example: password "x" confirmed as "x" and PIN "1234" confirmed as "1234" sets
                // keepStoredToken to false. An empty PIN or any mismatch keeps the stored token,
                // while the other fields are still saved. The `&` operators evaluate every
                // comparison.
                if (Operators.CompareString(password, "", false) != 0 & Operators.CompareString(password, passwordConfirm, false) == 0 & Operators.CompareString(pin, "", false) != 0 & Operators.CompareString(pin, pinConfirm, false) == 0)
                {
                    keepStoredToken = false;
                }
                else
                {
                    keepStoredToken = true;
                }

                // Nothing changes when the selected name is not a key of userlist.
                if (userlist.ContainsKey(Userselected))
                {
                    currentuser = userlist[Userselected];
                    currentuser.Username = uname.Text.Trim();
                    currentuser.Domainname = domain.Text.Trim();
                    if (!keepStoredToken)
                    {
                        // The password plus paddingstring is encrypted under a key made of serial,
                        // PIN and paddingstring, so the same PIN is needed to rebuild that key.
                        // Example: serial "ab12" and PIN "1234" give "AB12" + "1234" +
                        // paddingstring.
                        currentuser.Token = PlainHelper.AES_Encrypt(password + paddingstring, serialselected.ToUpper().Trim() + pin.Trim() + paddingstring, false);
                    }

                    // Example: SelectedIndex 2 stores "2". Index 0, or -1 when nothing is
                    // selected, stores "0".
                    string strAction = Conversions.ToString(ActionBox.SelectedIndex);
                    if (Operators.CompareString(strAction, "1", false) == 0 | Operators.CompareString(strAction, "2", false) == 0)
                    {
                        currentuser.Action = strAction;
                    }
                    else
                    {
                        currentuser.Action = "0";
                    }

                    if (usebt.Checked)
                    {
                        currentuser.BluetoothFactor = "1";
                    }
                    else
                    {
                        currentuser.BluetoothFactor = "0";
                    }

                    if (bttrigger.Checked)
                    {
                        currentuser.BluetoothTrigger = "1";
                    }
                    else
                    {
                        currentuser.BluetoothTrigger = "0";
                    }

                    currentuser.Comment = comment.Text;
                    // An empty domain is saved as ".". Example: user "Alice" with no domain gets
                    // the key ".\alice". The key is lower-cased, while Username keeps its typed
                    // case.
                    if (Operators.CompareString(currentuser.Domainname.ToLower().Trim(), "", false) == 0)
                    {
                        currentuser.Domainname = ".";
                    }

                    UserName = currentuser.Domainname.ToLower().Trim() + @"\" + currentuser.Username.ToLower().Trim();
                    if (UserName is null)
                    {
                        UserName = "";
                    }

                    if (Operators.CompareString(UserName.Trim(), "", false) != 0)
                    {
                        // Removing first makes the Add below replace any entry with the same key.
                        // An entry under Userselected stays when the new key differs from it.
                        if (userlist.ContainsKey(UserName))
                        {
                            userlist.Remove(UserName);
                        }

                        if (!userlist.ContainsKey(UserName))
                        {
                            userlist.Add(UserName, currentuser);
                            combinedtext = JsonConvert.SerializeObject(userlist);
                            if (combinedtext is object && Operators.CompareString(combinedtext, "", false) != 0)
                            {
                                string b64text = "";
                                // This result is only checked for emptiness. StoreToken2File
                                // serializes and encrypts userlist again itself.
                                b64text = PlainHelper.AES_Encrypt(combinedtext, serialselected.ToUpper().Trim() + paddingstring, false);
                                if (b64text is object && Operators.CompareString(b64text, "", false) != 0)
                                {
                                    // The upper-cased serial is passed, so the file is written
                                    // under the upper-case name.
                                    StoreToken2File(serialselected.ToUpper().Trim());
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
        }

        /// <summary>
        /// Saves the selected user using the serial shown in the cardserial box. A missing
        /// selection in either list throws on indexing, and nothing is saved.
        /// </summary>
        private void updatetoken_Click(object sender, EventArgs e)
        {
            try
            {
                int tokenIndex = tokenlist.SelectedIndex;
                int userIndex = userlistbox.SelectedIndex;
                string Userselected = Conversions.ToString(userlistbox.Items[userIndex]);
                string serialselected = Conversions.ToString(tokenlist.Items[tokenIndex]);
                update_token(cardserial.Text, Userselected);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Fills the edit fields from the selected user and normalizes that entry in memory. Null
        /// or empty BluetoothFactor, BluetoothTrigger and Action become "0", and any Action other
        /// than "1" or "2" becomes "0". Delete User is enabled when Username is not null, but the
        /// fields are filled only when it is non-empty. The password and PIN boxes stay empty, so
        /// saving without retyping them keeps the stored token.
        /// </summary>
        private void userlistbox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                deleteuser.Enabled = false;
                ClearUserData();
                // With no user selected, the index is -1 and indexing throws. The catch leaves the
                // fields cleared.
                string username = Conversions.ToString(userlistbox.Items[userlistbox.SelectedIndex]);
                if (username is object && Operators.CompareString(username, "", false) != 0 && userlist.ContainsKey(username))
                {
                    currentuser = userlist[username];
                    comment.Text = currentuser.Comment ?? "";
                    if (currentuser.Username is object)
                    {
                        deleteuser.Enabled = true;
                        if (Operators.CompareString(currentuser.Username, "", false) != 0)
                        {
                            cardserial.ReadOnly = false;
                            cardserial.Text = Conversions.ToString(tokenlist.Items[tokenlist.SelectedIndex]);
                            cardserial.ReadOnly = true;
                            if (currentuser.Username is null)
                            {
                                currentuser.Username = "";
                            }

                            if (Operators.CompareString(currentuser.Username, "", false) != 0)
                            {
                                // Setting uname raises TextChanged, which enables Update Token
                                // through CheckUpdateToken.
                                uname.Text = currentuser.Username;
                            }
                            else
                            {
                                uname.Text = "";
                            }

                            if (currentuser.Domainname is null)
                            {
                                currentuser.Domainname = "";
                            }

                            if (Operators.CompareString(currentuser.Domainname, "", false) != 0)
                            {
                                domain.Text = currentuser.Domainname;
                            }
                            else
                            {
                                domain.Text = "";
                            }

                            if (currentuser.BluetoothFactor is null)
                            {
                                currentuser.BluetoothFactor = "0";
                            }

                            if (Operators.CompareString(currentuser.BluetoothFactor, "", false) == 0)
                            {
                                currentuser.BluetoothFactor = "0";
                            }

                            if (currentuser.BluetoothTrigger is null)
                            {
                                currentuser.BluetoothTrigger = "0";
                            }

                            if (Operators.CompareString(currentuser.BluetoothTrigger, "", false) == 0)
                            {
                                currentuser.BluetoothTrigger = "0";
                            }

                            // Only the exact value "1" checks a box; "0" and any other text leave
                            // it unchecked.
                            if (Operators.CompareString(currentuser.BluetoothFactor, "1", false) == 0)
                            {
                                usebt.Checked = true;
                            }
                            else
                            {
                                usebt.Checked = false;
                            }

                            if (Operators.CompareString(currentuser.BluetoothTrigger, "1", false) == 0)
                            {
                                bttrigger.Checked = true;
                            }
                            else
                            {
                                bttrigger.Checked = false;
                            }

                            if (currentuser.Action is null)
                            {
                                currentuser.Action = "0";
                            }

                            if (Operators.CompareString(currentuser.Action, "", false) == 0)
                            {
                                currentuser.Action = "0";
                            }

                            // currentuser.Action is set before ActionBox changes, so the
                            // SelectedIndexChanged this raises finds the index equal to Action and
                            // does not save.
                            if (Operators.CompareString(currentuser.Action, "1", false) == 0 | Operators.CompareString(currentuser.Action, "2", false) == 0)
                            {
                                switch (currentuser.Action ?? "")
                                {
                                    case "1":
                                        {
                                            ActionBox.SelectedIndex = 1;
                                            break;
                                        }

                                    case "2":
                                        {
                                            ActionBox.SelectedIndex = 2;
                                            break;
                                        }
                                }
                            }
                            else
                            {
                                currentuser.Action = "0";
                                ActionBox.SelectedIndex = 0;
                            }

                            if (currentuser.Comment is object)
                            {
                                if (Operators.CompareString(currentuser.Comment, "", false) != 0)
                                {
                                    comment.Text = currentuser.Comment;
                                }
                                else
                                {
                                    comment.Text = "";
                                }
                            }
                            else
                            {
                                comment.Text = "";
                            }
                        }
                    }
                    else
                    {
                        deleteuser.Enabled = false;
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
        /// Strips surrounding spaces from the PIN boxes and enables Update Token whenever a user
        /// name is present. Passwords and PINs are compared later, in update_token. Assigning
        /// trimmed text raises TextChanged again, which re-enters this method once and then finds
        /// nothing left to trim.
        /// </summary>
        private void CheckUpdateToken()
        {
            try
            {
                if (Operators.CompareString(spin1.Text, spin1.Text.Trim(), false) != 0)
                {
                    spin1.Text = spin1.Text.Trim();
                }

                if (Operators.CompareString(spin2.Text, spin2.Text.Trim(), false) != 0)
                {
                    spin2.Text = spin2.Text.Trim();
                }

                if (Operators.CompareString(uname.Text.Trim(), "", false) != 0)
                {
                    updatetoken.Enabled = true;
                }
                else
                {
                    updatetoken.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Each password and PIN box handler re-runs CheckUpdateToken.
        /// </summary>
        private void spin1_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void spass1_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void spass2_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void spin2_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Typing or clearing a user name switches Update Token on or off.
        /// </summary>
        private void uname_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Saves at once when the user picks a different action for a loaded user. The save needs
        /// Update Token enabled, a serial and a user name present, and the new index different from
        /// currentuser.Action. Example: stored Action "0" and the user picks Logoff Session at
        /// index 2; "2" differs from "0", so updatetoken_Click saves. Picking the stored index
        /// again does nothing.
        /// </summary>
        private void ActionBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (updatetoken.Enabled && Operators.CompareString(cardserial.Text.Trim(), "", false) != 0 && Operators.CompareString(uname.Text.Trim(), "", false) != 0 && Operators.CompareString(ActionBox.SelectedIndex.ToString(), currentuser.Action, false) != 0)
                {
                    string strAction = "";
                    try
                    {
                        strAction = ActionBox.SelectedIndex.ToString();
                        // Recording the new value at once means a repeated event for the same
                        // index does not save again.
                        currentuser.Action = strAction;
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }

                    // update_token reads the action from ActionBox itself and takes the other
                    // fields from the form as they stand.
                    updatetoken_Click(sender, e);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }
    }
}
