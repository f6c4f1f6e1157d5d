using Microsoft.VisualBasic.CompilerServices;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace DortaLia
{
	[DesignerGenerated]
	internal partial class sticktoken : Form
	{
		private IContainer components;

		[AccessedThroughProperty("drivebox")]
		private ComboBox _drivebox;

		[AccessedThroughProperty("Label1")]
		private Label _Label1;

		[AccessedThroughProperty("username")]
		private TextBox _username;

		[AccessedThroughProperty("Label2")]
		private Label _Label2;

		[AccessedThroughProperty("domain")]
		private TextBox _domain;

		[AccessedThroughProperty("Label3")]
		private Label _Label3;

		[AccessedThroughProperty("Label4")]
		private Label _Label4;

		[AccessedThroughProperty("Label5")]
		private Label _Label5;

		[AccessedThroughProperty("pass1")]
		private TextBox _pass1;

		[AccessedThroughProperty("pass2")]
		private TextBox _pass2;

		[AccessedThroughProperty("validatecredentials")]
		private Button _validatecredentials;

		[AccessedThroughProperty("store")]
		private Button _store;

		[AccessedThroughProperty("Label6")]
		private Label _Label6;

		[AccessedThroughProperty("Label7")]
		private Label _Label7;

		[AccessedThroughProperty("pin1")]
		private TextBox _pin1;

		[AccessedThroughProperty("pin2")]
		private TextBox _pin2;

		[AccessedThroughProperty("ActionBox")]
		private ComboBox _ActionBox;

		[AccessedThroughProperty("Label8")]
		private Label _Label8;

		private string[] usb_drives;

		private long CurrentDriveIndex;

		private string TokenPath;

		private Dictionary<string, stickcredentials.StickUser> CredentialList;

		private translatorlibrary.translator trans;

		internal virtual ComboBox drivebox
		{
			get
			{
				return this._drivebox;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler handler = new EventHandler(this.drivebox_SelectedIndexChanged);
				if (this._drivebox != null)
				{
					this._drivebox.SelectedIndexChanged -= handler;
				}
				this._drivebox = value;
				if (this._drivebox != null)
				{
					this._drivebox.SelectedIndexChanged += handler;
				}
			}
		}

		internal virtual Label Label1
		{
			get
			{
				return this._Label1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label1 = value;
			}
		}

		internal virtual TextBox username
		{
			get
			{
				return this._username;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._username = value;
			}
		}

		internal virtual Label Label2
		{
			get
			{
				return this._Label2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label2 = value;
			}
		}

		internal virtual TextBox domain
		{
			get
			{
				return this._domain;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._domain = value;
			}
		}

		internal virtual Label Label3
		{
			get
			{
				return this._Label3;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label3 = value;
			}
		}

		internal virtual Label Label4
		{
			get
			{
				return this._Label4;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label4 = value;
			}
		}

		internal virtual Label Label5
		{
			get
			{
				return this._Label5;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label5 = value;
			}
		}

		internal virtual TextBox pass1
		{
			get
			{
				return this._pass1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._pass1 = value;
			}
		}

		internal virtual TextBox pass2
		{
			get
			{
				return this._pass2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._pass2 = value;
			}
		}

		internal virtual Button validatecredentials
		{
			get
			{
				return this._validatecredentials;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler handler = new EventHandler(this.validatecredentials_Click);
				if (this._validatecredentials != null)
				{
					this._validatecredentials.Click -= handler;
				}
				this._validatecredentials = value;
				if (this._validatecredentials != null)
				{
					this._validatecredentials.Click += handler;
				}
			}
		}

		internal virtual Button store
		{
			get
			{
				return this._store;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				EventHandler handler = new EventHandler(this.store_Click);
				if (this._store != null)
				{
					this._store.Click -= handler;
				}
				this._store = value;
				if (this._store != null)
				{
					this._store.Click += handler;
				}
			}
		}

		internal virtual Label Label6
		{
			get
			{
				return this._Label6;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label6 = value;
			}
		}

		internal virtual Label Label7
		{
			get
			{
				return this._Label7;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label7 = value;
			}
		}

		internal virtual TextBox pin1
		{
			get
			{
				return this._pin1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				KeyPressEventHandler handler = new KeyPressEventHandler(this.pin1_KeyPress);
				if (this._pin1 != null)
				{
					this._pin1.KeyPress -= handler;
				}
				this._pin1 = value;
				if (this._pin1 != null)
				{
					this._pin1.KeyPress += handler;
				}
			}
		}

		internal virtual TextBox pin2
		{
			get
			{
				return this._pin2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				KeyPressEventHandler handler = new KeyPressEventHandler(this.pin2_KeyPress);
				if (this._pin2 != null)
				{
					this._pin2.KeyPress -= handler;
				}
				this._pin2 = value;
				if (this._pin2 != null)
				{
					this._pin2.KeyPress += handler;
				}
			}
		}

		internal virtual ComboBox ActionBox
		{
			get
			{
				return this._ActionBox;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._ActionBox = value;
			}
		}

		internal virtual Label Label8
		{
			get
			{
				return this._Label8;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label8 = value;
			}
		}

		public sticktoken()
		{
			base.Load += new EventHandler(this.sticktoken_Load);
			this.usb_drives = new string[0];
			this.CurrentDriveIndex = 0L;
			this.TokenPath = "";
			this.CredentialList = new Dictionary<string, stickcredentials.StickUser>();
			this.trans = null;
			this.InitializeComponent();
		}

		[DebuggerNonUserCode]
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing && this.components != null)
				{
					this.components.Dispose();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		[DebuggerStepThrough]
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(sticktoken));
			this.drivebox = new ComboBox();
			this.Label1 = new Label();
			this.username = new TextBox();
			this.Label2 = new Label();
			this.domain = new TextBox();
			this.Label3 = new Label();
			this.Label4 = new Label();
			this.Label5 = new Label();
			this.pass1 = new TextBox();
			this.pass2 = new TextBox();
			this.validatecredentials = new Button();
			this.store = new Button();
			this.Label6 = new Label();
			this.Label7 = new Label();
			this.pin1 = new TextBox();
			this.pin2 = new TextBox();
			this.ActionBox = new ComboBox();
			this.Label8 = new Label();
			this.SuspendLayout();
			this.drivebox.FormattingEnabled = true;
			this.drivebox.Location = new System.Drawing.Point(190, 20);
			this.drivebox.Name = "drivebox";
			this.drivebox.Size = new System.Drawing.Size(120, 37);
			this.drivebox.TabIndex = 0;
			this.Label1.AutoSize = true;
			this.Label1.Location = new System.Drawing.Point(20, 23);
			this.Label1.Name = "Label1";
			this.Label1.Size = new System.Drawing.Size(142, 29);
			this.Label1.TabIndex = 1;
			this.Label1.Text = "USB Drives:";
			this.username.Location = new System.Drawing.Point(190, 68);
			this.username.Name = "username";
			this.username.Size = new System.Drawing.Size(250, 35);
			this.username.TabIndex = 1;
			this.Label2.AutoSize = true;
			this.Label2.Location = new System.Drawing.Point(20, 71);
			this.Label2.Name = "Label2";
			this.Label2.Size = new System.Drawing.Size(130, 29);
			this.Label2.TabIndex = 3;
			this.Label2.Text = "Username:";
			this.domain.Location = new System.Drawing.Point(700, 68);
			this.domain.Name = "domain";
			this.domain.Size = new System.Drawing.Size(250, 35);
			this.domain.TabIndex = 2;
			this.Label3.AutoSize = true;
			this.Label3.Location = new System.Drawing.Point(470, 71);
			this.Label3.Name = "Label3";
			this.Label3.Size = new System.Drawing.Size(199, 29);
			this.Label3.TabIndex = 5;
			this.Label3.Text = "Optional Domain:";
			this.Label4.AutoSize = true;
			this.Label4.Location = new System.Drawing.Point(20, 119);
			this.Label4.Name = "Label4";
			this.Label4.Size = new System.Drawing.Size(126, 29);
			this.Label4.TabIndex = 6;
			this.Label4.Text = "Password:";
			this.Label5.AutoSize = true;
			this.Label5.Location = new System.Drawing.Point(470, 119);
			this.Label5.Name = "Label5";
			this.Label5.Size = new System.Drawing.Size(216, 29);
			this.Label5.TabIndex = 7;
			this.Label5.Text = "Confirm Password:";
			this.pass1.Location = new System.Drawing.Point(190, 116);
			this.pass1.Name = "pass1";
			this.pass1.PasswordChar = '*';
			this.pass1.Size = new System.Drawing.Size(250, 35);
			this.pass1.TabIndex = 3;
			this.pass2.Location = new System.Drawing.Point(700, 116);
			this.pass2.Name = "pass2";
			this.pass2.PasswordChar = '*';
			this.pass2.Size = new System.Drawing.Size(250, 35);
			this.pass2.TabIndex = 4;
			this.validatecredentials.Location = new System.Drawing.Point(190, 275);
			this.validatecredentials.Name = "validatecredentials";
			this.validatecredentials.Size = new System.Drawing.Size(250, 60);
			this.validatecredentials.TabIndex = 9;
			this.validatecredentials.Text = "Validate";
			this.validatecredentials.UseVisualStyleBackColor = true;
			this.store.Location = new System.Drawing.Point(700, 275);
			this.store.Name = "store";
			this.store.Size = new System.Drawing.Size(250, 60);
			this.store.TabIndex = 8;
			this.store.Text = "Store";
			this.store.UseVisualStyleBackColor = true;
			this.Label6.AutoSize = true;
			this.Label6.Location = new System.Drawing.Point(20, 167);
			this.Label6.Name = "Label6";
			this.Label6.Size = new System.Drawing.Size(133, 29);
			this.Label6.TabIndex = 8;
			this.Label6.Text = "Logon PIN:";
			this.Label7.AutoSize = true;
			this.Label7.Location = new System.Drawing.Point(470, 167);
			this.Label7.Name = "Label7";
			this.Label7.Size = new System.Drawing.Size(217, 29);
			this.Label7.TabIndex = 9;
			this.Label7.Text = "Repeat Logon PIN:";
			this.pin1.Location = new System.Drawing.Point(190, 164);
			this.pin1.Name = "pin1";
			this.pin1.PasswordChar = '*';
			this.pin1.Size = new System.Drawing.Size(250, 35);
			this.pin1.TabIndex = 5;
			this.pin2.Location = new System.Drawing.Point(700, 164);
			this.pin2.Name = "pin2";
			this.pin2.PasswordChar = '*';
			this.pin2.Size = new System.Drawing.Size(250, 35);
			this.pin2.TabIndex = 6;
			this.ActionBox.FormattingEnabled = true;
			this.ActionBox.Location = new System.Drawing.Point(190, 212);
			this.ActionBox.Name = "ActionBox";
			this.ActionBox.Size = new System.Drawing.Size(760, 37);
			this.ActionBox.TabIndex = 7;
			this.Label8.AutoSize = true;
			this.Label8.Location = new System.Drawing.Point(20, 215);
			this.Label8.Name = "Label8";
			this.Label8.Size = new System.Drawing.Size(85, 29);
			this.Label8.TabIndex = 11;
			this.Label8.Text = "Action:";
			base.AutoScaleDimensions = new System.Drawing.SizeF(14f, 29f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(970, 355);
			base.Controls.Add(this.Label8);
			base.Controls.Add(this.ActionBox);
			base.Controls.Add(this.pin2);
			base.Controls.Add(this.pin1);
			base.Controls.Add(this.Label7);
			base.Controls.Add(this.Label6);
			base.Controls.Add(this.store);
			base.Controls.Add(this.validatecredentials);
			base.Controls.Add(this.pass2);
			base.Controls.Add(this.pass1);
			base.Controls.Add(this.Label5);
			base.Controls.Add(this.Label4);
			base.Controls.Add(this.Label3);
			base.Controls.Add(this.domain);
			base.Controls.Add(this.Label2);
			base.Controls.Add(this.username);
			base.Controls.Add(this.Label1);
			base.Controls.Add(this.drivebox);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			base.FormBorderStyle = FormBorderStyle.FixedSingle;
			base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			base.Margin = new Padding(5, 4, 5, 4);
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "sticktoken";
			base.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "MiteTia USB Memory Token";
			base.TopMost = true;
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}
