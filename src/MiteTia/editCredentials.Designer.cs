using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace NorriZo
{
    [DesignerGenerated()]
    internal partial class EncryptCredentials : Form
    {
        public EncryptCredentials()
        {
            Load += EncryptCredentials_Load;
            Closing += EncryptCredentials_Closing;
            Closed += EncryptCredentials_Closed;
            FormClosing += EncryptCredentials_FormClosing;
            FormClosed += EncryptCredentials_FormClosed;

            certhelper = new certificates();
            Certs = null;
            CertHashes = new System.Collections.Generic.Dictionary<string, string>();
            SelectedCert = null;
            SelectedUniqueContainerName = "";
            SelectedRSA_Provider = null;
            LastToken = "";
            FillListLock = false;
            trans = null;

            InitializeComponent();
        }

        // Das Formular überschreibt den Löschvorgang, um die Komponentenliste zu bereinigen.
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

        // Hinweis: Die folgende Prozedur ist für den Windows Form-Designer erforderlich.
        // Das Bearbeiten ist mit dem Windows Form-Designer möglich.  
        // Das Bearbeiten mit dem Code-Editor ist nicht möglich.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(EncryptCredentials));
            this.store = new System.Windows.Forms.Button();
            this.validatecredentials = new System.Windows.Forms.Button();
            this.pass2 = new System.Windows.Forms.TextBox();
            this.pass1 = new System.Windows.Forms.TextBox();
            this.Label5 = new System.Windows.Forms.Label();
            this.Label4 = new System.Windows.Forms.Label();
            this.Label3 = new System.Windows.Forms.Label();
            this.domain = new System.Windows.Forms.TextBox();
            this.Label2 = new System.Windows.Forms.Label();
            this.username = new System.Windows.Forms.TextBox();
            this.certlist = new System.Windows.Forms.ListBox();
            this.hardwaretoken = new System.Windows.Forms.CheckBox();
            this.timevalid = new System.Windows.Forms.CheckBox();
            this.Label1 = new System.Windows.Forms.Label();
            this.secret1 = new System.Windows.Forms.TextBox();
            this.Label6 = new System.Windows.Forms.Label();
            this.secret2 = new System.Windows.Forms.TextBox();
            this.machinestore = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // store
            // 
            this.store.Enabled = false;
            this.store.Location = new System.Drawing.Point(445, 452);
            this.store.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.store.Name = "store";
            this.store.Size = new System.Drawing.Size(463, 50);
            this.store.TabIndex = 11;
            this.store.Text = "Link Certificate";
            this.store.UseVisualStyleBackColor = true;
            // 
            // validatecredentials
            // 
            this.validatecredentials.Enabled = false;
            this.validatecredentials.Location = new System.Drawing.Point(12, 452);
            this.validatecredentials.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.validatecredentials.Name = "validatecredentials";
            this.validatecredentials.Size = new System.Drawing.Size(403, 50);
            this.validatecredentials.TabIndex = 12;
            this.validatecredentials.Text = "Validate";
            this.validatecredentials.UseVisualStyleBackColor = true;
            // 
            // pass2
            // 
            this.pass2.Location = new System.Drawing.Point(720, 347);
            this.pass2.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.pass2.Name = "pass2";
            this.pass2.Size = new System.Drawing.Size(188, 35);
            this.pass2.TabIndex = 8;
            this.pass2.UseSystemPasswordChar = true;
            // 
            // pass1
            // 
            this.pass1.Location = new System.Drawing.Point(205, 347);
            this.pass1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.pass1.Name = "pass1";
            this.pass1.Size = new System.Drawing.Size(210, 35);
            this.pass1.TabIndex = 7;
            this.pass1.UseSystemPasswordChar = true;
            // 
            // Label5
            // 
            this.Label5.AutoSize = true;
            this.Label5.Location = new System.Drawing.Point(445, 350);
            this.Label5.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label5.Name = "Label5";
            this.Label5.Size = new System.Drawing.Size(216, 29);
            this.Label5.TabIndex = 40;
            this.Label5.Text = "Confirm Password:";
            // 
            // Label4
            // 
            this.Label4.AutoSize = true;
            this.Label4.Location = new System.Drawing.Point(12, 350);
            this.Label4.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label4.Name = "Label4";
            this.Label4.Size = new System.Drawing.Size(126, 29);
            this.Label4.TabIndex = 38;
            this.Label4.Text = "Password:";
            // 
            // Label3
            // 
            this.Label3.AutoSize = true;
            this.Label3.Location = new System.Drawing.Point(445, 303);
            this.Label3.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(199, 29);
            this.Label3.TabIndex = 36;
            this.Label3.Text = "Optional Domain:";
            // 
            // domain
            // 
            this.domain.Location = new System.Drawing.Point(720, 300);
            this.domain.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.domain.Name = "domain";
            this.domain.Size = new System.Drawing.Size(188, 35);
            this.domain.TabIndex = 6;
            // 
            // Label2
            // 
            this.Label2.AutoSize = true;
            this.Label2.Location = new System.Drawing.Point(12, 303);
            this.Label2.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(130, 29);
            this.Label2.TabIndex = 33;
            this.Label2.Text = "Username:";
            // 
            // username
            // 
            this.username.Location = new System.Drawing.Point(205, 300);
            this.username.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.username.Name = "username";
            this.username.Size = new System.Drawing.Size(210, 35);
            this.username.TabIndex = 5;
            // 
            // certlist
            // 
            this.certlist.FormattingEnabled = true;
            this.certlist.HorizontalScrollbar = true;
            this.certlist.ItemHeight = 29;
            this.certlist.Location = new System.Drawing.Point(12, 12);
            this.certlist.Name = "certlist";
            this.certlist.Size = new System.Drawing.Size(896, 265);
            this.certlist.TabIndex = 4;
            // 
            // hardwaretoken
            // 
            this.hardwaretoken.AutoSize = true;
            this.hardwaretoken.Location = new System.Drawing.Point(12, 25);
            this.hardwaretoken.Name = "hardwaretoken";
            this.hardwaretoken.Size = new System.Drawing.Size(260, 33);
            this.hardwaretoken.TabIndex = 1;
            this.hardwaretoken.Text = "Only hardware token";
            this.hardwaretoken.UseVisualStyleBackColor = true;
            this.hardwaretoken.Visible = false;
            // 
            // timevalid
            // 
            this.timevalid.AutoSize = true;
            this.timevalid.Checked = true;
            this.timevalid.CheckState = System.Windows.Forms.CheckState.Checked;
            this.timevalid.Location = new System.Drawing.Point(203, 25);
            this.timevalid.Name = "timevalid";
            this.timevalid.Size = new System.Drawing.Size(201, 33);
            this.timevalid.TabIndex = 2;
            this.timevalid.Text = "Time valid only";
            this.timevalid.UseVisualStyleBackColor = true;
            this.timevalid.Visible = false;
            // 
            // Label1
            // 
            this.Label1.AutoSize = true;
            this.Label1.Location = new System.Drawing.Point(12, 397);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(181, 29);
            this.Label1.TabIndex = 46;
            this.Label1.Text = "optional Secret:";
            // 
            // secret1
            // 
            this.secret1.Location = new System.Drawing.Point(205, 394);
            this.secret1.Name = "secret1";
            this.secret1.Size = new System.Drawing.Size(210, 35);
            this.secret1.TabIndex = 9;
            this.secret1.UseSystemPasswordChar = true;
            // 
            // Label6
            // 
            this.Label6.AutoSize = true;
            this.Label6.Location = new System.Drawing.Point(445, 397);
            this.Label6.Name = "Label6";
            this.Label6.Size = new System.Drawing.Size(265, 29);
            this.Label6.TabIndex = 48;
            this.Label6.Text = "Repeat optional Secret:";
            // 
            // secret2
            // 
            this.secret2.Location = new System.Drawing.Point(720, 394);
            this.secret2.Name = "secret2";
            this.secret2.Size = new System.Drawing.Size(188, 35);
            this.secret2.TabIndex = 10;
            this.secret2.UseSystemPasswordChar = true;
            // 
            // machinestore
            // 
            this.machinestore.AutoSize = true;
            this.machinestore.Location = new System.Drawing.Point(393, 25);
            this.machinestore.Name = "machinestore";
            this.machinestore.Size = new System.Drawing.Size(314, 33);
            this.machinestore.TabIndex = 3;
            this.machinestore.Text = "Show local machine store";
            this.machinestore.UseVisualStyleBackColor = true;
            this.machinestore.Visible = false;
            // 
            // EncryptCredentials
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(14F, 29F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(920, 520);
            this.Controls.Add(this.certlist);
            this.Controls.Add(this.machinestore);
            this.Controls.Add(this.secret2);
            this.Controls.Add(this.Label6);
            this.Controls.Add(this.secret1);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.timevalid);
            this.Controls.Add(this.hardwaretoken);
            this.Controls.Add(this.store);
            this.Controls.Add(this.validatecredentials);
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
            this.Name = "EncryptCredentials";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "X509 Certificate Token";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        internal virtual Button store
        {
            get
            {
                return _store;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = store_Click;
                if (_store is not null)
                {
                    _store.Click -= handler;
                }

                _store = value;
                if (_store is not null)
                {
                    _store.Click += handler;
                }
            }
        }

        internal virtual Button validatecredentials
        {
            get
            {
                return _validatecredentials;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = validatecredentials_Click;
                if (_validatecredentials is not null)
                {
                    _validatecredentials.Click -= handler;
                }

                _validatecredentials = value;
                if (_validatecredentials is not null)
                {
                    _validatecredentials.Click += handler;
                }
            }
        }

        internal virtual TextBox pass2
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

        internal virtual TextBox pass1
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

        internal virtual TextBox username
        {
            get
            {
                return _username;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _username = value;
            }
        }

        internal virtual ListBox certlist
        {
            get
            {
                return _certlist;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = certlist_SelectedValueChanged;
                if (_certlist is not null)
                {
                    _certlist.SelectedValueChanged -= handler;
                }

                _certlist = value;
                if (_certlist is not null)
                {
                    _certlist.SelectedValueChanged += handler;
                }
            }
        }

        internal virtual CheckBox hardwaretoken
        {
            get
            {
                return _hardwaretoken;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = hardwaretoken_CheckedChanged;
                if (_hardwaretoken is not null)
                {
                    _hardwaretoken.CheckedChanged -= handler;
                }

                _hardwaretoken = value;
                if (_hardwaretoken is not null)
                {
                    _hardwaretoken.CheckedChanged += handler;
                }
            }
        }

        internal virtual CheckBox timevalid
        {
            get
            {
                return _timevalid;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = timevalid_CheckedChanged;
                if (_timevalid is not null)
                {
                    _timevalid.CheckedChanged -= handler;
                }

                _timevalid = value;
                if (_timevalid is not null)
                {
                    _timevalid.CheckedChanged += handler;
                }
            }
        }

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

        internal virtual TextBox secret1
        {
            get
            {
                return _secret1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _secret1 = value;
            }
        }

        internal virtual Label Label6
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

        internal virtual TextBox secret2
        {
            get
            {
                return _secret2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _secret2 = value;
            }
        }

        internal virtual CheckBox machinestore
        {
            get
            {
                return _machinestore;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = machinestore_CheckedChanged;
                if (_machinestore is not null)
                {
                    _machinestore.CheckedChanged -= handler;
                }

                _machinestore = value;
                if (_machinestore is not null)
                {
                    _machinestore.CheckedChanged += handler;
                }
            }
        }

        private certificates certhelper
        {
            get
            {
                return _certhelper;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _certhelper = value;
            }
        }

        public static bool CertificateDialogIsOpen
        {
            get
            {
                bool isOpen = false;
                try
                {
                    string registryValue = PlainHelper.get_RegistryRW_STR(@"HKCU\Software\MiteTia\CertificateDialogIsOpen");
                    if (registryValue is not null && StringType.StrCmp(registryValue.Trim(), "1", false) == 0)
                    {
                        isOpen = true;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                if (isOpen == false)
                {
                    // enforcement setting in machine registry?
                    try
                    {
                        string registryValue = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\CertificateDialogIsOpen");
                        if (registryValue is not null && StringType.StrCmp(registryValue.Trim(), "1", false) == 0)
                        {
                            isOpen = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }
                return isOpen;
            }

            set
            {
                if (value)
                {
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKCU\Software\MiteTia\CertificateDialogIsOpen", false, true, "1");
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CertificateDialogIsOpen", false, true, "1");
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }
                else
                {
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKCU\Software\MiteTia\CertificateDialogIsOpen", false, true, "0");
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CertificateDialogIsOpen", false, true, "0");
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }
            }
        }

        private void translate(ref string InputString)
        {
            // sub to translate text on controls
            if (InputString is not null && StringType.StrCmp(InputString.Trim(), "", false) != 0)
            {
                try
                {
                    if (trans==null)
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
                    trans.Translate(ref InputString);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
        }

        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text is not null && StringType.StrCmp(control.Text, "", false) != 0)
                {
                    string text = control.Text;
                    translate(ref text);
                    control.Text = text;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            foreach (Control c in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(c);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
        }

        public void checkLocaluserdom(ref TextBox userbox, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] ref TextBox userdomain)
        {
            string userName = "";
            string domainName = "";
            try
            {
                userName = Environment.UserName;
                if (userName is null)
                {
                    userName = "";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                userName = "";
                ProjectData.ClearProjectError();
            }
            try
            {
                domainName = Environment.UserDomainName;
                if (domainName is null)
                {
                    domainName = "";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                domainName = "";
                ProjectData.ClearProjectError();
            }
            try
            {
                if (StringType.StrCmp(userName, "", false) != 0 && userbox is not null)
                {
                    userbox.Text = userName;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (StringType.StrCmp(domainName, "", false) != 0 && userdomain is not null)
                {
                    userdomain.Text = domainName;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void EncryptCredentials_Load(object sender, EventArgs e)
        {
            machinestore.Checked = true;
            timevalid.Checked = false;
            hardwaretoken.Checked = false;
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
                // check if encryption certificate is existing
                string certName = "MiteTia_Encryption";
                byte[] certhash = null;
                var cert = certificates.Get_EncCertificate(certName, ref certhash);
                if (cert is null)
                {
                    string title = "Problem";
                    translate(ref title);
                    string message = @"Something went wrong. Please call this tool once with elevated rights to create required encryption certificate";
                    translate(ref message);
                    Interaction.MsgBox(message, Constants.vbCritical, title);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                TextBox userbox = username;
                TextBox domainbox = domain;
                checkLocaluserdom(ref userbox, ref domainbox);
                domain = domainbox;
                username = userbox;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                store.Enabled = false;
                validatecredentials.Enabled = false;
                CertificateDialogIsOpen = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                timevalid.Checked = false;
                hardwaretoken.Checked = false;
                FillList(timevalid.Checked, hardwaretoken.Checked, true);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void FillList(bool TimeValidOnly = true, bool HardWareOnly = false, bool ShowMachineStore = false)
        {
            if (FillListLock == false)
            {
                FillListLock = true;
                try
                {
                    certlist.Items.Clear();
                    CertHashes.Clear();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                try
                {
                    Certs = certhelper.EnumerateEncCerts(TimeValidOnly, HardWareOnly, ShowMachineStore);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                try
                {
                    if (Certs is not null && Certs.Count>0)
                    {
                        int i = 0;
                        foreach(X509Certificate2 c in Certs)
                        {
                            i = checked(i + 1);
                            string certstring = "";
                            string email = c.GetNameInfo(X509NameType.SimpleName, false);
                            string upn = c.GetNameInfo(X509NameType.SimpleName, true);
                            string thumbprint = c.Thumbprint;
                            string serial = c.SerialNumber;
                            DateTime notAfter = c.NotAfter;
                            string expires = notAfter.ToShortDateString();
                            certstring = Conversions.ToString(i) + ") " + email + ", " + upn + ", " + serial + ", " + expires;
                            certlist.Items.Add(certstring);
                            CertHashes.Add(certstring, thumbprint);
                            certstring = "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                FillListLock = false;
            }
        }

        private void certlist_SelectedValueChanged(object sender, EventArgs e)
        {
            try
            {
                SelectedUniqueContainerName = "";
                LastToken = "";
                SelectedCert = null;
                SelectedRSA_Provider = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                certlist.Enabled = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                store.Enabled = false;
                validatecredentials.Enabled = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                string selectedItem = Conversions.ToString(NewLateBinding.LateGet(sender, null, "selecteditem", new object[0], null, null, null));
                string thumbprint = "";
                if (StringType.StrCmp(selectedItem, "", false) != 0)
                {
                    if (CertHashes.ContainsKey(selectedItem))
                    {
                        thumbprint = CertHashes[selectedItem];
                        if (thumbprint is not null)
                        {
                            if (StringType.StrCmp(thumbprint, "", false) != 0)
                            {
                                string role = "";
                                System.Security.Cryptography.RSACryptoServiceProvider rsaprovider = null;
                                string containername = "";
                                SelectedCert = certificates.CertByHash(ref thumbprint, ref role, ref rsaprovider, ref containername);
                                if (SelectedCert is not null)
                                {
                                    SelectedRSA_Provider = null;
                                    SelectedUniqueContainerName = UniqeContainerName(ref SelectedCert, ref SelectedRSA_Provider);
                                    if (SelectedUniqueContainerName is not null && StringType.StrCmp(SelectedUniqueContainerName, "", false) != 0)
                                    {
                                        string token = MiteTiaHelper.LoadToken(SelectedUniqueContainerName);
                                        if (token is not null && StringType.StrCmp(token, "", false) != 0)
                                        {
                                            LastToken = token;
                                        }
                                        store.Enabled = true;
                                        validatecredentials.Enabled = true;
                                    }
                                }
                            }
                            else
                            {
                                SelectedCert = null;
                                SelectedUniqueContainerName = "";
                            }
                        }
                        else
                        {
                            SelectedCert = null;
                            SelectedUniqueContainerName = "";
                        }
                    }
                    else
                    {
                        SelectedCert = null;
                        SelectedUniqueContainerName = "";
                    }
                }
                else
                {
                    SelectedCert = null;
                    SelectedUniqueContainerName = "";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                try
                {
                    SelectedCert = null;
                    SelectedUniqueContainerName = "";
                }
                catch (Exception innerEx)
                {
                    ProjectData.SetProjectError(innerEx);
                    ProjectData.ClearProjectError();
                }
                ProjectData.ClearProjectError();
            }
            try
            {
                certlist.Enabled = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private string UniqeContainerName(ref X509Certificate2 cert, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] ref System.Security.Cryptography.RSACryptoServiceProvider RSA_Provider)
        {
            string containerName = "";
            try
            {
                if (cert is not null)
                {
                    containerName = certificates.UniqueContainerName(ref cert, ref RSA_Provider);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return containerName;
        }

        private bool SetPIN(ref X509Certificate2 cert, string PIN)
        {
            bool pinSet = false;
            try
            {
                System.Security.Cryptography.RSACryptoServiceProvider rsaProvider = null;
                string uniqueName = "";
                pinSet = NativeCrypto.SetPinForPrivateKey(ref cert, PIN ,ref rsaProvider, ref uniqueName);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return pinSet;
        }
        private void hardwaretoken_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void timevalid_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void machinestore_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void EncryptCredentials_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                CertificateDialogIsOpen = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void EncryptCredentials_Closed(object sender, EventArgs e)
        {
            try
            {
                CertificateDialogIsOpen = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void EncryptCredentials_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                CertificateDialogIsOpen = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void EncryptCredentials_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                CertificateDialogIsOpen = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private System.ComponentModel.IContainer components;

        [AccessedThroughProperty("store")]
        private Button _store;
        [AccessedThroughProperty("validatecredentials")]
        private Button _validatecredentials;
        [AccessedThroughProperty("pass2")]
        private TextBox _pass2;
        [AccessedThroughProperty("pass1")]
        private TextBox _pass1;
        [AccessedThroughProperty("Label5")]
        private Label _Label5;
        [AccessedThroughProperty("Label4")]
        private Label _Label4;
        [AccessedThroughProperty("Label3")]
        private Label _Label3;
        [AccessedThroughProperty("domain")]
        private TextBox _domain;
        [AccessedThroughProperty("Label2")]
        private Label _Label2;
        [AccessedThroughProperty("username")]
        private TextBox _username;
        [AccessedThroughProperty("certlist")]
        private ListBox _certlist;
        [AccessedThroughProperty("hardwaretoken")]
        private CheckBox _hardwaretoken;
        [AccessedThroughProperty("timevalid")]
        private CheckBox _timevalid;
        [AccessedThroughProperty("Label1")]
        private Label _Label1;
        [AccessedThroughProperty("secret1")]
        private TextBox _secret1;
        [AccessedThroughProperty("Label6")]
        private Label _Label6;
        [AccessedThroughProperty("secret2")]
        private TextBox _secret2;
        [AccessedThroughProperty("machinestore")]
        private CheckBox _machinestore;
        [AccessedThroughProperty("certhelper")]
        private certificates _certhelper;

        private X509Certificate2Collection Certs;
        private Dictionary<string, string> CertHashes;
        private X509Certificate2 SelectedCert;
        private string SelectedUniqueContainerName;
        private System.Security.Cryptography.RSACryptoServiceProvider SelectedRSA_Provider;
        private string LastToken;
        private bool FillListLock;
        private translatorlibrary.translator trans;
    }
}
