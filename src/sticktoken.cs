using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelsaTia;

namespace DortaLia
{
	// The USB memory token is a card token kept on the stick: <drive>\MiteTiaSerialCredentials\USBSTICK.b64, the JSON
	// dictionary of StickUser (keyed domain\user) that Module1.CreateSoftToken writes for a card, with the token type's
	// name in place of the card serial (file key SERIAL+KeyHeader, each password under SERIAL+PIN+KeyHeader).
	internal partial class sticktoken
	{
		private static readonly string StickSerial = stickcredentials.Token_Type.USBStick.ToString().ToUpper();

		private void drivebox_SelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				this.CurrentDriveIndex = this.drivebox.SelectedIndex;
				this.ReadToken();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
		}

		// Reads the token on the chosen drive into CredentialList and shows its user: the one in the boxes when the token
		// holds them, else the token's first user. Without a token the boxes stay as they are.
		private void ReadToken()
		{
			this.CredentialList = new Dictionary<string, stickcredentials.StickUser>();
			this.TokenPath = "";
			this.pass1.Text = "";
			this.pass2.Text = "";
			this.pin1.Text = "";
			this.pin2.Text = "";
			string drive = Conversions.ToString(this.drivebox.SelectedItem);
			if (string.IsNullOrEmpty(drive))
			{
				return;
			}
			string driveFolder = drive.TrimEnd('\\', '/') + "\\";
			this.TokenPath = TokenEdit.TokenFolder(driveFolder);
			TokenEdit.LoadTokenFile(StickSerial, ref this.CredentialList, driveFolder);
			if (this.CredentialList.Count == 0)
			{
				return;
			}
			stickcredentials.StickUser user;
			if (!this.CredentialList.TryGetValue(UserKey(this.username.Text.Trim(), this.domain.Text.Trim()), out user))
			{
				user = this.CredentialList.Values.First();
				this.username.Text = user.Username;
				this.domain.Text = user.Domainname;
			}
			this.ActionBox.SelectedIndex = user.Action == "1" || user.Action == "2" ? int.Parse(user.Action) : 0;
		}

		private void validatecredentials_Click(object sender, EventArgs e)
		{
			string uname;
			string udom;
			if (!this.CredentialsEntered(out uname, out udom))
			{
				return;
			}
			bool valid = false;
			try
			{
				this.UseWaitCursor = true;
				valid = AuthHelper.ValidateUser(uname, this.pass1.Text.Trim(), udom);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			this.UseWaitCursor = false;
			if (valid)
			{
				this.Say("Validated credentials OK", MsgBoxStyle.Information, "Success");
			}
			else
			{
				this.Say("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
			}
		}

		// Adds the user to the chosen drive's token, or replaces their password, PIN and action there.
		private void store_Click(object sender, EventArgs e)
		{
			string uname;
			string udom;
			if (!this.CredentialsEntered(out uname, out udom))
			{
				return;
			}
			string pin = this.pin1.Text.Trim();
			if (pin == "")
			{
				this.Say("Please enter the logon PIN.", MsgBoxStyle.Critical, "Problem");
				return;
			}
			if (pin != this.pin2.Text.Trim())
			{
				this.Say("The PINs do not match.", MsgBoxStyle.Critical, "Problem");
				return;
			}
			if (this.TokenPath == "")
			{
				this.Say("Please choose a USB drive.", MsgBoxStyle.Critical, "Problem");
				return;
			}
			bool valid = false;
			try
			{
				valid = AuthHelper.ValidateUser(uname, this.pass1.Text.Trim(), udom);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			if (!valid)
			{
				this.Say("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
				return;
			}
			try
			{
				if (udom == "")
				{
					udom = ".";
				}
				string key = UserKey(uname, udom);
				stickcredentials.StickUser user;
				this.CredentialList.TryGetValue(key, out user);
				user.Token = PlainHelper.AES_Encrypt(this.pass1.Text.Trim() + TokenEdit.KeyHeader, StickSerial + pin + TokenEdit.KeyHeader, false);
				user.TokenType = stickcredentials.Token_Type.USBStick;
				user.Domainname = udom;
				user.Username = uname;
				user.Action = this.ActionBox.SelectedIndex == 1 || this.ActionBox.SelectedIndex == 2 ? this.ActionBox.SelectedIndex.ToString() : "0";
				user.Comment = user.Comment ?? "";
				user.BluetoothFactor = user.BluetoothFactor ?? "";
				user.BluetoothTrigger = user.BluetoothTrigger ?? "";
				this.CredentialList[key] = user;
				string encrypted = PlainHelper.AES_Encrypt(JsonConvert.SerializeObject(this.CredentialList), StickSerial + TokenEdit.KeyHeader, false);
				Directory.CreateDirectory(this.TokenPath);
				File.WriteAllText(this.TokenPath + StickSerial + ".b64", encrypted);
				this.pass1.Text = "";
				this.pass2.Text = "";
				this.pin1.Text = "";
				this.pin2.Text = "";
				this.Say("The token was stored on the USB drive.", MsgBoxStyle.Information, "Success");
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				this.Say("Could not store the token: " + ex.Message, MsgBoxStyle.Critical, "Problem");
				ProjectData.ClearProjectError();
			}
		}

		private void pin1_KeyPress(object sender, KeyPressEventArgs e)
		{
			e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
		}

		private void pin2_KeyPress(object sender, KeyPressEventArgs e)
		{
			e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
		}

		// The user and domain from the boxes (a "domain\user" name wins), and the password entered twice alike.
		private bool CredentialsEntered(out string uname, out string udom)
		{
			uname = this.username.Text.Trim();
			udom = this.domain.Text.Trim();
			if (uname.Contains("\\"))
			{
				udom = uname.Split('\\')[0].Trim();
				uname = uname.Split('\\')[1].Trim();
			}
			if (uname == "")
			{
				this.Say("Username not set", MsgBoxStyle.Critical, "Problem");
				return false;
			}
			if (this.pass1.Text.Trim() == "")
			{
				this.Say("Please enter the password.", MsgBoxStyle.Critical, "Problem");
				return false;
			}
			if (this.pass1.Text.Trim() != this.pass2.Text.Trim())
			{
				this.Say("The passwords do not match.", MsgBoxStyle.Critical, "Problem");
				return false;
			}
			return true;
		}

		private static string UserKey(string uname, string udom)
		{
			return (udom == "" ? "." : udom).ToLower() + "\\" + uname.ToLower();
		}

		private void Say(string text, MsgBoxStyle style, string title)
		{
			this.translate(ref text);
			this.translate(ref title);
			Interaction.MsgBox(text, style, title);
		}
	}
}
