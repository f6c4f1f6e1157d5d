namespace ZenraRen
{
    internal partial class Bluetooth2FA
    {
        private System.ComponentModel.IContainer components;

        [System.Diagnostics.DebuggerNonUserCode]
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

        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Bluetooth2FA));
            btdevices = new System.Windows.Forms.ListBox();
            DoEnum = new System.Windows.Forms.Button();
            Label1 = new System.Windows.Forms.Label();
            devicename = new System.Windows.Forms.TextBox();
            pair = new System.Windows.Forms.Button();
            PairingPin = new System.Windows.Forms.TextBox();
            Connect = new System.Windows.Forms.Button();
            Label9 = new System.Windows.Forms.Label();
            ActionBox = new System.Windows.Forms.ComboBox();
            Label3 = new System.Windows.Forms.Label();
            domain = new System.Windows.Forms.TextBox();
            Label2 = new System.Windows.Forms.Label();
            username = new System.Windows.Forms.TextBox();
            GroupBox1 = new System.Windows.Forms.GroupBox();
            pin1 = new System.Windows.Forms.TextBox();
            Label6 = new System.Windows.Forms.Label();
            pass1 = new System.Windows.Forms.TextBox();
            Label4 = new System.Windows.Forms.Label();
            pass2 = new System.Windows.Forms.TextBox();
            Label5 = new System.Windows.Forms.Label();
            pin2 = new System.Windows.Forms.TextBox();
            Label7 = new System.Windows.Forms.Label();
            validatecredentials = new System.Windows.Forms.Button();
            presencemode = new System.Windows.Forms.CheckBox();
            btdevices.SelectedIndexChanged += btdevices_SelectedIndexChanged;
            btdevices.MouseMove += btdevices_MouseMove;
            btdevices.MouseLeave += btdevices_MouseLeave;
            DoEnum.Click += DoEnum_Click;
            pair.Click += pair_Click;
            PairingPin.TextChanged += PairingPin_TextChanged;
            Connect.Click += Connect_Click;
            validatecredentials.Click += validatecredentials_Click;
            presencemode.CheckedChanged += presencemode_CheckedChanged;
            GroupBox1.SuspendLayout();
            SuspendLayout();
            //
            // btdevices
            //
            btdevices.FormattingEnabled = true;
            btdevices.ItemHeight = 29;
            btdevices.Location = new System.Drawing.Point(20, 20);
            btdevices.Name = "btdevices";
            btdevices.Size = new System.Drawing.Size(230, 515);
            btdevices.TabIndex = 0;
            btdevices.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            //
            // DoEnum
            //
            DoEnum.Location = new System.Drawing.Point(20, 555);
            DoEnum.Name = "DoEnum";
            DoEnum.Size = new System.Drawing.Size(230, 60);
            DoEnum.TabIndex = 1;
            DoEnum.Text = "Scan for devices";
            DoEnum.UseVisualStyleBackColor = true;
            //
            // Label1
            //
            Label1.AutoSize = true;
            Label1.Location = new System.Drawing.Point(275, 23);
            Label1.Name = "Label1";
            Label1.Size = new System.Drawing.Size(164, 29);
            Label1.TabIndex = 3;
            Label1.Text = "Device Name:";
            //
            // devicename
            //
            devicename.Location = new System.Drawing.Point(505, 20);
            devicename.Name = "devicename";
            devicename.ReadOnly = true;
            devicename.Size = new System.Drawing.Size(235, 35);
            devicename.TabIndex = 2;
            //
            // pair
            //
            pair.Enabled = false;
            pair.Location = new System.Drawing.Point(275, 66);
            pair.Name = "pair";
            pair.Size = new System.Drawing.Size(150, 35);
            pair.TabIndex = 6;
            pair.Text = "Pair";
            pair.UseVisualStyleBackColor = true;
            //
            // PairingPin
            //
            PairingPin.Enabled = false;
            PairingPin.Location = new System.Drawing.Point(505, 66);
            PairingPin.Name = "PairingPin";
            PairingPin.Size = new System.Drawing.Size(235, 35);
            PairingPin.TabIndex = 3;
            PairingPin.UseSystemPasswordChar = true;
            //
            // Connect
            //
            Connect.Enabled = false;
            Connect.Location = new System.Drawing.Point(505, 555);
            Connect.Name = "Connect";
            Connect.Size = new System.Drawing.Size(235, 60);
            Connect.TabIndex = 13;
            Connect.Text = "Link Bluetooth";
            Connect.UseVisualStyleBackColor = true;
            //
            // Label9
            //
            Label9.AutoSize = true;
            Label9.Location = new System.Drawing.Point(275, 460);
            Label9.Name = "Label9";
            Label9.Size = new System.Drawing.Size(85, 29);
            Label9.TabIndex = 44;
            Label9.Text = "Action:";
            //
            // ActionBox
            //
            ActionBox.FormattingEnabled = true;
            ActionBox.ItemHeight = 29;
            ActionBox.Location = new System.Drawing.Point(505, 457);
            ActionBox.Name = "ActionBox";
            ActionBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            ActionBox.Size = new System.Drawing.Size(235, 37);
            ActionBox.TabIndex = 9;
            //
            // Label3
            //
            Label3.AutoSize = true;
            Label3.Location = new System.Drawing.Point(275, 175);
            Label3.Name = "Label3";
            Label3.Size = new System.Drawing.Size(199, 29);
            Label3.TabIndex = 39;
            Label3.Text = "Optional Domain:";
            //
            // domain
            //
            domain.Location = new System.Drawing.Point(505, 172);
            domain.Name = "domain";
            domain.Size = new System.Drawing.Size(235, 35);
            domain.TabIndex = 5;
            //
            // Label2
            //
            Label2.AutoSize = true;
            Label2.Location = new System.Drawing.Point(275, 129);
            Label2.Name = "Label2";
            Label2.Size = new System.Drawing.Size(130, 29);
            Label2.TabIndex = 38;
            Label2.Text = "Username:";
            //
            // username
            //
            username.Location = new System.Drawing.Point(505, 126);
            username.Name = "username";
            username.Size = new System.Drawing.Size(235, 35);
            username.TabIndex = 4;
            //
            // GroupBox1
            //
            GroupBox1.Controls.Add(pin2);
            GroupBox1.Controls.Add(Label7);
            GroupBox1.Controls.Add(pass2);
            GroupBox1.Controls.Add(Label5);
            GroupBox1.Controls.Add(pin1);
            GroupBox1.Controls.Add(Label6);
            GroupBox1.Controls.Add(pass1);
            GroupBox1.Controls.Add(Label4);
            GroupBox1.Location = new System.Drawing.Point(270, 224);
            GroupBox1.Name = "GroupBox1";
            GroupBox1.Size = new System.Drawing.Size(470, 212);
            GroupBox1.TabIndex = 6;
            GroupBox1.TabStop = false;
            GroupBox1.Text = "Optional";
            //
            // pin1
            //
            pin1.Location = new System.Drawing.Point(235, 121);
            pin1.Name = "pin1";
            pin1.PasswordChar = '*';
            pin1.Size = new System.Drawing.Size(220, 35);
            pin1.TabIndex = 9;
            //
            // Label6
            //
            Label6.AutoSize = true;
            Label6.Location = new System.Drawing.Point(12, 124);
            Label6.Name = "Label6";
            Label6.Size = new System.Drawing.Size(59, 29);
            Label6.TabIndex = 52;
            Label6.Text = "PIN:";
            //
            // pass1
            //
            pass1.Location = new System.Drawing.Point(235, 37);
            pass1.Name = "pass1";
            pass1.PasswordChar = '*';
            pass1.Size = new System.Drawing.Size(220, 35);
            pass1.TabIndex = 7;
            //
            // Label4
            //
            Label4.AutoSize = true;
            Label4.Location = new System.Drawing.Point(12, 40);
            Label4.Name = "Label4";
            Label4.Size = new System.Drawing.Size(126, 29);
            Label4.TabIndex = 51;
            Label4.Text = "Password:";
            //
            // pass2
            //
            pass2.Location = new System.Drawing.Point(235, 79);
            pass2.Name = "pass2";
            pass2.PasswordChar = '*';
            pass2.Size = new System.Drawing.Size(220, 35);
            pass2.TabIndex = 8;
            //
            // Label5
            //
            Label5.AutoSize = true;
            Label5.Location = new System.Drawing.Point(12, 82);
            Label5.Name = "Label5";
            Label5.Size = new System.Drawing.Size(216, 29);
            Label5.TabIndex = 53;
            Label5.Text = "Confirm Password:";
            //
            // pin2
            //
            pin2.Location = new System.Drawing.Point(235, 163);
            pin2.Name = "pin2";
            pin2.PasswordChar = '*';
            pin2.Size = new System.Drawing.Size(220, 35);
            pin2.TabIndex = 10;
            //
            // Label7
            //
            Label7.AutoSize = true;
            Label7.Location = new System.Drawing.Point(12, 166);
            Label7.Name = "Label7";
            Label7.Size = new System.Drawing.Size(155, 29);
            Label7.TabIndex = 54;
            Label7.Text = "Confirm PIN:";
            //
            // validatecredentials
            //
            validatecredentials.Location = new System.Drawing.Point(275, 555);
            validatecredentials.Name = "validatecredentials";
            validatecredentials.Size = new System.Drawing.Size(220, 60);
            validatecredentials.TabIndex = 12;
            validatecredentials.Text = "Validate";
            validatecredentials.UseVisualStyleBackColor = true;
            AutoScaleDimensions = new System.Drawing.SizeF(14F, 29F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            //
            // presencemode
            //
            presencemode.AutoSize = true;
            presencemode.Checked = true;
            presencemode.CheckState = System.Windows.Forms.CheckState.Checked;
            presencemode.Location = new System.Drawing.Point(275, 508);
            presencemode.Name = "presencemode";
            presencemode.Size = new System.Drawing.Size(390, 33);
            presencemode.TabIndex = 11;
            presencemode.Text = "Presence only (no pairing needed)";
            presencemode.UseVisualStyleBackColor = true;
            //
            // Bluetooth2FA
            //
            ClientSize = new System.Drawing.Size(760, 635);
            Controls.Add(presencemode);
            Controls.Add(validatecredentials);
            Controls.Add(GroupBox1);
            Controls.Add(Label9);
            Controls.Add(ActionBox);
            Controls.Add(Label3);
            Controls.Add(domain);
            Controls.Add(Label2);
            Controls.Add(username);
            Controls.Add(Connect);
            Controls.Add(PairingPin);
            Controls.Add(pair);
            Controls.Add(devicename);
            Controls.Add(Label1);
            Controls.Add(DoEnum);
            Controls.Add(btdevices);
            Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Bluetooth2FA";
            Text = "Bluetooth 2FA";
            TopMost = true;
            GroupBox1.ResumeLayout(false);
            GroupBox1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        internal System.Windows.Forms.ListBox btdevices;
        internal System.Windows.Forms.Button DoEnum;
        internal System.Windows.Forms.Label Label1;
        internal System.Windows.Forms.TextBox devicename;
        internal System.Windows.Forms.Button pair;
        internal System.Windows.Forms.TextBox PairingPin;
        internal System.Windows.Forms.Button Connect;
        internal System.Windows.Forms.Label Label9;
        internal System.Windows.Forms.ComboBox ActionBox;
        internal System.Windows.Forms.Label Label3;
        internal System.Windows.Forms.TextBox domain;
        internal System.Windows.Forms.Label Label2;
        internal System.Windows.Forms.TextBox username;
        internal System.Windows.Forms.GroupBox GroupBox1;
        internal System.Windows.Forms.TextBox pin1;
        internal System.Windows.Forms.Label Label6;
        internal System.Windows.Forms.TextBox pass1;
        internal System.Windows.Forms.Label Label4;
        internal System.Windows.Forms.TextBox pass2;
        internal System.Windows.Forms.Label Label5;
        internal System.Windows.Forms.TextBox pin2;
        internal System.Windows.Forms.Label Label7;
        internal System.Windows.Forms.Button validatecredentials;
        internal System.Windows.Forms.CheckBox presencemode;
    }
}
