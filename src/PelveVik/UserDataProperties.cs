using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;

namespace PelveVik
{
	[StandardModule]
	internal sealed class UserDataProperties
	{
		private enum EXTENDED_NAME_FORMAT
		{
			NameUnknown = 0,
			NameFullyQualifiedDN = 1,
			NameSamCompatible = 2,
			NameDisplay = 3,
			NameUniqueId = 6,
			NameCanonical = 7,
			NameUserPrincipal = 8,
			NameCanonicalEx = 9,
			NameServicePrincipal = 10,
			NameDnsDomain = 12
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SID_AND_ATTRIBUTES
		{
			public IntPtr Sid;
			public uint Attributes;
		}

		private enum TOKEN_INFORMATION_CLASS
		{
			TokenUser = 1,
			TokenGroups = 2,
			TokenPrivileges = 3,
			TokenOwner = 4,
			TokenPrimaryGroup = 5,
			TokenDefaultDacl = 6,
			TokenSource = 7,
			TokenType = 8,
			TokenImpersonationLevel = 9,
			TokenStatistics = 10,
			TokenRestrictedSids = 11,
			TokenSessionId = 12,
			TokenGroupsAndPrivileges = 13,
			TokenSessionReference = 14,
			TokenSandBoxInert = 15,
			TokenAuditPolicy = 16,
			TokenOrigin = 17,
			TokenElevationType = 18,
			TokenLinkedToken = 19,
			TokenElevation = 20,
			TokenHasRestrictions = 21,
			TokenAccessInformation = 22,
			TokenVirtualizationAllowed = 23,
			TokenVirtualizationEnabled = 24,
			TokenIntegrityLevel = 25,
			TokenUIAccess = 26,
			TokenMandatoryPolicy = 27,
			TokenLogonSid = 28
		}

		private struct TOKEN_USER
		{
			public SID_AND_ATTRIBUTES User;
		}

		[DllImport("secur32.dll", CharSet = CharSet.Auto)]
		private static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref int userNameSize);

		private const uint TOKEN_QUERY = 8u;

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, ref IntPtr TokenHandle);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength, ref uint ReturnLength);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool ConvertSidToStringSid(IntPtr pSID, ref IntPtr strSID);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr LocalFree(IntPtr hMem);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);

		private static int udDebug = -1;

		private static bool UdIsDebugging()
		{
			if (udDebug == -1)
			{
				string value = "";
				RegistryView[] array = new RegistryView[2]
				{
					RegistryView.Registry64,
					RegistryView.Registry32
				};
				for (int i = 0; i < array.Length; i = checked(i + 1))
				{
					RegistryView view = array[i];
					try
					{
						RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
						try
						{
							RegistryKey key2 = key.OpenSubKey("Software\\Selravio\\pdf");
							try
							{
								if (key2 != null)
								{
									value = Conversions.ToString(key2.GetValue("debug") ?? "").Trim();
								}
							}
							finally
							{
								if (key2 != null)
								{
									((IDisposable)key2).Dispose();
								}
							}
						}
						finally
						{
							if (key != null)
							{
								((IDisposable)key).Dispose();
							}
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						ProjectData.ClearProjectError();
					}
					if (Operators.CompareString(value, "0", TextCompare: false) == 0 || Operators.CompareString(value, "1", TextCompare: false) == 0)
					{
						break;
					}
				}
				int num;
				if (Operators.CompareString(value, "1", TextCompare: false) != 0)
				{
					num = 0;
				}
				else
				{
					num = 1;
				}
				udDebug = num;
			}
			return udDebug == 1;
		}

		private static string UdLogPath()
		{
			string text = AppDomain.CurrentDomain.GetData("MiteTia.aLog.path") as string;
			if (string.IsNullOrEmpty(text))
			{
				string text2 = $"{Environment.GetFolderPath(Environment.SpecialFolder.Windows)}\\Logs\\MiteTiaProvider";
				try
				{
					Directory.CreateDirectory(text2);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
				text = $"{text2}\\aLog-{DateTime.Now.Ticks}.txt";
				AppDomain.CurrentDomain.SetData("MiteTia.aLog.path", text);
			}
			return text;
		}

		private static readonly object udLock = RuntimeHelpers.GetObjectValue(new object());

		private static void UdLogError(Exception ex, string where = null)
		{
			try
			{
				if (ex == null || !UdIsDebugging())
				{
					return;
				}
				int pid = -1;
				int session = -1;
				try
				{
					Process process = Process.GetCurrentProcess();
					try
					{
						pid = process.Id;
						session = process.SessionId;
					}
					finally
					{
						if (process != null)
						{
							((IDisposable)process).Dispose();
						}
					}
				}
				catch (Exception ex2)
				{
					ProjectData.SetProjectError(ex2);
					ProjectData.ClearProjectError();
				}
				string text = $"{DateTimeOffset.UtcNow:u} INFO P{pid} S{session} T{Thread.CurrentThread.ManagedThreadId} [{where}] AD error {ex.GetType().FullName} (HResult=0x{ex.HResult:X8}): {ex.Message}";
				if (ex.InnerException != null)
				{
					text += $" | Inner: {ex.InnerException.GetType().Name} (0x{ex.InnerException.HResult:X8}) {ex.InnerException.Message}";
				}
				object obj = udLock;
				ObjectFlowControl.CheckForSyncLockOnValueType(obj);
				bool lockTaken = false;
				try
				{
					Monitor.Enter(obj, ref lockTaken);
					using (FileStream fileStream = new FileStream(UdLogPath(), FileMode.Append, FileSystemRights.AppendData, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.None))
					{
						byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text + Environment.NewLine);
						fileStream.Write(bytes, 0, bytes.Length);
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(obj);
					}
				}
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				ProjectData.ClearProjectError();
			}
		}

		public static string GetUPNFromSID([Optional] [DefaultParameterValue("")] ref string SID)
		{
			string text = "";
			try
			{
				if (SID == null)
				{
					SID = "";
				}
				if (Operators.CompareString(SID.Trim(), "", TextCompare: false) == 0)
				{
					SID = GetCurrentUserSID();
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				UdLogError(ex2, "UserDataProperties.GetUPNFromSID");
				SID = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				if (SID != null && Operators.CompareString(SID, "", TextCompare: false) != 0)
				{
					string text2 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\UserName", false, false);
					if (text2 == null)
					{
						text2 = "";
					}
					if (text2.Contains("@"))
					{
						text = text2;
						try
						{
							PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + SID, true, false, text);
						}
						catch (Exception ex2)
						{
							ProjectData.SetProjectError(ex2);
							Exception ex3 = ex2;
							UdLogError(ex3, "UserDataProperties.GetUPNFromSID");
							ProjectData.ClearProjectError();
						}
						try
						{
							PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false, text);
						}
						catch (Exception ex2)
						{
							ProjectData.SetProjectError(ex2);
							Exception ex3 = ex2;
							UdLogError(ex3, "UserDataProperties.GetUPNFromSID");
							ProjectData.ClearProjectError();
						}
						string text3 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\SAMName", false, false);
						if (text3 != null && Operators.CompareString(text3.Trim(), "", TextCompare: false) != 0)
						{
							string text4 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\ProviderName", false, false);
							if (text4 != null && Operators.CompareString(text4.Trim(), "", TextCompare: false) != 0)
							{
								try
								{
									PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + text4 + "\\" + text3, true, false, text);
								}
								catch (Exception ex2)
								{
									ProjectData.SetProjectError(ex2);
									Exception ex3 = ex2;
									UdLogError(ex3, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
								try
								{
									PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + text, true, false, text4 + "\\" + text3);
								}
								catch (Exception ex2)
								{
									ProjectData.SetProjectError(ex2);
									Exception ex3 = ex2;
									UdLogError(ex3, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
								try
								{
									PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + text4 + "\\" + text3, true, false, text);
								}
								catch (Exception ex2)
								{
									ProjectData.SetProjectError(ex2);
									Exception ex3 = ex2;
									UdLogError(ex3, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
								try
								{
									PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + text, true, false, text4 + "\\" + text3);
								}
								catch (Exception ex2)
								{
									ProjectData.SetProjectError(ex2);
									Exception ex3 = ex2;
									UdLogError(ex3, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
							}
						}
					}
					if (text2 == null)
					{
						text2 = "";
					}
					if (!text2.Contains("@"))
					{
						text2 = PlainHelper.get_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + SID, true, false);
						if (text2 == null)
						{
							text2 = "";
						}
						if (!text2.Contains("@"))
						{
							text2 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false);
							if (text2 == null)
							{
								text2 = "";
							}
						}
						if (text2.Contains("@"))
						{
							text = text2;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				UdLogError(ex2, "UserDataProperties.GetUPNFromSID");
				ProjectData.ClearProjectError();
			}
			if (text == null)
			{
				text = "";
			}
			return text;
		}

		public static void EvalUserData()
		{
			try
			{
				string Username = "";
				string DomainName = "";
				string UPN = "";
				string SID = "";
				try
				{
					GetUserData(ref Username, ref DomainName, ref UPN, ref SID);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					Exception ex2 = ex;
					UdLogError(ex2, "UserDataProperties.EvalUserData");
					ProjectData.ClearProjectError();
				}
				if (UPN != null && Username != null && DomainName != null && Operators.CompareString(UPN, "", TextCompare: false) != 0 && UPN.Contains("@") && Operators.CompareString(DomainName, "", TextCompare: false) != 0 & Operators.CompareString(Username, "", TextCompare: false) != 0)
				{
					try
					{
						PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + DomainName + "\\" + Username, true, false, UPN);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex3 = ex;
						UdLogError(ex3, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + UPN, true, false, DomainName + "\\" + Username);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex3 = ex;
						UdLogError(ex3, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						if (SID != null && Operators.CompareString(SID, "", TextCompare: false) != 0)
						{
							PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + SID, true, false, UPN);
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex4 = ex;
						UdLogError(ex4, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + DomainName + "\\" + Username, true, false, UPN);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex5 = ex;
						UdLogError(ex5, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + UPN, true, false, DomainName + "\\" + Username);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex6 = ex;
						UdLogError(ex6, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						if (SID != null && Operators.CompareString(SID, "", TextCompare: false) != 0)
						{
							PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false, UPN);
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						Exception ex7 = ex;
						UdLogError(ex7, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex8 = ex;
				UdLogError(ex8, "UserDataProperties.EvalUserData");
				ProjectData.ClearProjectError();
			}
		}

		public static void GetUserData(ref string Username, ref string DomainName, ref string UPN, [Optional] [DefaultParameterValue("")] ref string SID)
		{
			StringBuilder stringBuilder = new StringBuilder(1024);
			int capacity = stringBuilder.Capacity;
			try
			{
				Username = Environment.UserName;
				if (Username == null)
				{
					Username = "";
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				UdLogError(ex2, "UserDataProperties.GetUserData");
				Username = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				DomainName = Environment.UserDomainName;
				if (DomainName == null)
				{
					DomainName = "";
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex3 = ex;
				UdLogError(ex3, "UserDataProperties.GetUserData");
				DomainName = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				SID = GetCurrentUserSID();
				if (SID == null)
				{
					SID = "";
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex4 = ex;
				UdLogError(ex4, "UserDataProperties.GetUserData");
				SID = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				if (GetUserNameEx(8, stringBuilder, ref capacity) != 0)
				{
					UPN = stringBuilder.ToString();
				}
				else
				{
					UPN = "";
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex5 = ex;
				UdLogError(ex5, "UserDataProperties.GetUserData");
				UPN = "";
				ProjectData.ClearProjectError();
			}
		}

		private static string GetCurrentUserSID()
		{
			IntPtr TokenHandle = IntPtr.Zero;
			string result;
			if (!OpenProcessToken(GetCurrentProcess(), 8u, ref TokenHandle))
			{
				result = null;
			}
			else
			{
				uint ReturnLength = 0u;
				GetTokenInformation(TokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, ReturnLength, ref ReturnLength);
				IntPtr intPtr = Marshal.AllocHGlobal(checked((int)ReturnLength));
				if (!GetTokenInformation(TokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, intPtr, ReturnLength, ref ReturnLength))
				{
					Marshal.FreeHGlobal(intPtr);
					result = null;
				}
				else
				{
					TOKEN_USER structure = (TOKEN_USER)Marshal.PtrToStructure(intPtr, typeof(TOKEN_USER));
					IntPtr strSID = IntPtr.Zero;
					if (!ConvertSidToStringSid(structure.User.Sid, ref strSID))
					{
						Marshal.FreeHGlobal(intPtr);
						result = null;
					}
					else
					{
						string result2 = Marshal.PtrToStringAuto(strSID);
						LocalFree(strSID);
						Marshal.FreeHGlobal(intPtr);
						result = result2;
					}
				}
				CloseHandle(TokenHandle);
			}
			return result;
		}

		public static void checkLocaluserdom(ref TextBox userbox, [Optional] [DefaultParameterValue(null)] ref TextBox userdomain)
		{
			string text = "";
			string text2 = "";
			try
			{
				text = Environment.UserName;
				if (text == null)
				{
					text = "";
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				UdLogError(ex2, "UserDataProperties.checkLocaluserdom");
				text = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				text2 = Environment.UserDomainName;
				if (text2 == null)
				{
					text2 = "";
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex3 = ex;
				UdLogError(ex3, "UserDataProperties.checkLocaluserdom");
				text2 = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				if (Operators.CompareString(text, "", TextCompare: false) != 0 && userbox != null)
				{
					userbox.Text = text;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex4 = ex;
				UdLogError(ex4, "UserDataProperties.checkLocaluserdom");
				ProjectData.ClearProjectError();
			}
			try
			{
				if (Operators.CompareString(text2, "", TextCompare: false) != 0 && userdomain != null)
				{
					userdomain.Text = text2;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex5 = ex;
				UdLogError(ex5, "UserDataProperties.checkLocaluserdom");
				ProjectData.ClearProjectError();
			}
		}
	}
}
