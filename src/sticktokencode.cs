using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DortaLia
{
	[StandardModule]
	internal sealed class ProcessLauncher
	{
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern uint WTSGetActiveConsoleSessionId();

		public static void LaunchTimeCPL()
		{
			try
			{
				PrivilegeEnabler.EnablePrivilege("SeSecurityPrivilege");
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				GrantTimePrivilege.GrantSystemSetTimePrivilege();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				LaunchProcessInActiveSession("control.exe", "timedate.cpl");
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
		}

		private static bool LaunchProcessInActiveSession(string exe, string args)
		{
			bool launched;
			try
			{
				WTSGetActiveConsoleSessionId();
				string commandLine = string.IsNullOrEmpty(args) ? exe : exe + " " + args;
				string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
				ManagementClass processClass = new ManagementClass("Win32_Process");
				ManagementBaseObject inParams = processClass.GetMethodParameters("Create");
				inParams["CommandLine"] = commandLine;
				ManagementClass startupClass = new ManagementClass("Win32_ProcessStartup");
				ManagementObject startupInfo = startupClass.CreateInstance();
				startupInfo["ShowWindow"] = 1;
				startupInfo["WinstationDesktop"] = "winsta0\\default";
				inParams["ProcessStartupInformation"] = startupInfo;
				inParams["CurrentDirectory"] = systemFolder;
				ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);
				if (Convert.ToUInt32(outParams["ReturnValue"]) == 0u)
				{
					Convert.ToUInt32(outParams["ProcessId"]);
					launched = true;
				}
				else
				{
					launched = false;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				launched = false;
				ProjectData.ClearProjectError();
			}
			return launched;
		}
	}

	internal partial class sticktoken
	{
		private void translate(ref string InputString)
		{
			if (InputString != null && Operators.CompareString(InputString.Trim(), "", false) != 0)
			{
				try
				{
					if (this.trans == null)
					{
						this.trans = new translatorlibrary.translator();
					}
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
				try
				{
					this.trans.Translate(ref InputString);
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
				if (!string.IsNullOrEmpty(control.Text) && control.Text != null && Operators.CompareString(control.Text, "", false) != 0)
				{
					string text = control.Text;
					this.translate(ref text);
					control.Text = text;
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
					this.EnumerateTranslatableComponents(child);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
			}
		}

		private void sticktoken_Load(object sender, EventArgs e)
		{
			string[] noDrives = new string[0];
			try
			{
				TextBox userBox = this.username;
				TextBox domainBox = this.domain;
				UserDataProperties.checkLocaluserdom(ref userBox, ref domainBox);
				this.domain = domainBox;
				this.username = userBox;
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				this.trans = new translatorlibrary.translator();
				this.EnumerateTranslatableComponents(this);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				this.usb_drives = PlainHelper.USBDrives();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this.usb_drives == null)
				{
					this.usb_drives = PlainHelper.FixedDrives();
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this.usb_drives == null)
				{
					this.usb_drives = noDrives;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this.usb_drives.Length == 0)
				{
					this.usb_drives = PlainHelper.FixedDrives();
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				if (this.usb_drives == null)
				{
					this.usb_drives = noDrives;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				string text = "";
				text = "Nothing";
				this.trans.Translate(ref text);
				this.ActionBox.Items.Add(text);
				text = "Disconnect Session";
				this.trans.Translate(ref text);
				this.ActionBox.Items.Add(text);
				text = "Logoff Session";
				this.trans.Translate(ref text);
				this.ActionBox.Items.Add(text);
				this.ActionBox.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
			try
			{
				this.drivebox.DataSource = this.usb_drives;
				if (this.usb_drives.Length == 1)
				{
					this.drivebox.SelectedIndex = 0;
				}
				else
				{
					this.drivebox.SelectedIndex = checked((int)this.CurrentDriveIndex);
				}
				this.ReadToken();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				ProjectData.ClearProjectError();
			}
		}
	}
}
