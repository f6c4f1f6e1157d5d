/*
 * Works out who the current Windows user is (user name, domain, SID and user principal name) and
 * records mappings between these identities as registry string values under HKCU, HKU and HKLM,
 * through the PlainHelper registry accessors. GetUserData and GetCurrentUserSID gather the
 * identity, EvalUserData writes the mappings for the running user, and GetUPNFromSID looks up a
 * UPN for any SID from the IdentityStore cache or from mappings written earlier. Every public
 * method catches its own exceptions and passes them to UdLogError. UdLogError writes a line only
 * when a registry debug flag is "1"; the flag is read once and cached in udDebug, and the log file
 * path is cached in AppDomain data.
 */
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
		/// <summary>
		/// Passed to GetUserNameEx as an int; only NameUserPrincipal is used here.
		/// </summary>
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

		/// <summary>
		/// Sequential layout matches the native structure so Marshal.PtrToStructure can read it;
		/// Sid points inside the token information buffer, so it is valid only while that buffer is
		/// allocated.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct SID_AND_ATTRIBUTES
		{
			public IntPtr Sid;
			public uint Attributes;
		}

		/// <summary>
		/// Passed to GetTokenInformation; GetCurrentUserSID uses only TokenUser.
		/// </summary>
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

		/// <summary>
		/// Returns nonzero on success; userNameSize is the buffer size in characters on input and
		/// is updated by the call.
		/// </summary>
		[DllImport("secur32.dll", CharSet = CharSet.Auto)]
		private static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref int userNameSize);

		/// <summary>
		/// The query access right, which is all GetCurrentUserSID needs to read the token's user.
		/// </summary>
		private const uint TOKEN_QUERY = 8u;

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, ref IntPtr TokenHandle);

		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength, ref uint ReturnLength);

		/// <summary>
		/// The string returned through strSID is allocated by the system and must be released with
		/// LocalFree, as GetCurrentUserSID does.
		/// </summary>
		[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool ConvertSidToStringSid(IntPtr pSID, ref IntPtr strSID);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr LocalFree(IntPtr hMem);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);

		/// <summary>
		/// Tri-state cache: -1 means the registry has not been read yet, 0 means off and 1 means
		/// on. Once set it stays for the life of the process, so later registry changes are not
		/// seen.
		/// </summary>
		private static int udDebug = -1;

		private static bool UdIsDebugging()
		{
			if (udDebug == -1)
			{
				string value = "";
				// The 64-bit view is checked first, then the 32-bit view, so a definite value in
				// the 64-bit view wins.
				RegistryView[] views = new RegistryView[2]
				{
					RegistryView.Registry64,
					RegistryView.Registry32
				};
				for (int i = 0; i < views.Length; i = checked(i + 1))
				{
					RegistryView view = views[i];
					try
					{
						RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
						try
						{
							RegistryKey subKey = baseKey.OpenSubKey("Software\\Selravio\\pdf");
							try
							{
								if (subKey != null)
								{
									value = Conversions.ToString(subKey.GetValue("debug") ?? "").Trim();
								}
							}
							finally
							{
								if (subKey != null)
								{
									subKey.Dispose();
								}
							}
						}
						finally
						{
							if (baseKey != null)
							{
								baseKey.Dispose();
							}
						}
					}
					catch (Exception ex)
					{
						// Registry access errors, including a missing hive view, are swallowed and
						// the search moves on to the next view.
						ProjectData.SetProjectError(ex);
						ProjectData.ClearProjectError();
					}
					// Stops at the first view holding exactly "0" or "1" after trimming. Any other
					// value, including a missing key, falls through, and the last value read
					// carries over; for example "yes" in the 64-bit view and nothing in the 32-bit
					// view leaves "yes", which counts as off.
					if (Operators.CompareString(value, "0", TextCompare: false) == 0 || Operators.CompareString(value, "1", TextCompare: false) == 0)
					{
						break;
					}
				}
				int debug;
				// Only an exact "1" enables logging, so " 1 " works because it was trimmed, but
				// "true" does not.
				if (Operators.CompareString(value, "1", TextCompare: false) != 0)
				{
					debug = 0;
				}
				else
				{
					debug = 1;
				}
				udDebug = debug;
			}
			return udDebug == 1;
		}

		private static string UdLogPath()
		{
			// Kept in AppDomain data so every log line from this AppDomain goes to the same file.
			string path = AppDomain.CurrentDomain.GetData("MiteTia.aLog.path") as string;
			if (string.IsNullOrEmpty(path))
			{
				string dir = $"{Environment.GetFolderPath(Environment.SpecialFolder.Windows)}\\Logs\\MiteTiaProvider";
				try
				{
					// A failure here is ignored; if the folder does not exist, the later file open
					// fails and UdLogError swallows that error.
					Directory.CreateDirectory(dir);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
				// Tick-based name, so each AppDomain gets its own file, created on its first
				// logged error.
				path = $"{dir}\\aLog-{DateTime.Now.Ticks}.txt";
				AppDomain.CurrentDomain.SetData("MiteTia.aLog.path", path);
			}
			return path;
		}

		/// <summary>
		/// Serialises appends from threads in this process; other processes are kept apart only by
		/// the file share mode.
		/// </summary>
		private static readonly object udLock = new object();

		private static void UdLogError(Exception ex, string where = null)
		{
			try
			{
				// Returns before any work when logging is off, so a disabled logger costs only the
				// cached flag check.
				if (ex == null || !UdIsDebugging())
				{
					return;
				}
				// Stays -1 in the log line if the process lookup fails.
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
							process.Dispose();
						}
					}
				}
				catch (Exception ex2)
				{
					ProjectData.SetProjectError(ex2);
					ProjectData.ClearProjectError();
				}
				// Produces a line such as "... INFO P4120 S1 T9 [UserDataProperties.GetUserData]
				// AD error System.ComponentModel.Win32Exception (HResult=0x80004005): ...", with
				// HResult shown as eight hex digits.
				string msg = $"{DateTimeOffset.UtcNow:u} INFO P{pid} S{session} T{Thread.CurrentThread.ManagedThreadId} [{where}] AD error {ex.GetType().FullName} (HResult=0x{ex.HResult:X8}): {ex.Message}";
				if (ex.InnerException != null)
				{
					msg += $" | Inner: {ex.InnerException.GetType().Name} (0x{ex.InnerException.HResult:X8}) {ex.InnerException.Message}";
				}
				object obj = udLock;
				// Expanded form of a lock on udLock; lockTaken makes sure Monitor.Exit runs only
				// if Enter succeeded.
				ObjectFlowControl.CheckForSyncLockOnValueType(obj);
				bool lockTaken = false;
				try
				{
					Monitor.Enter(obj, ref lockTaken);
					// Opening in Append mode with only AppendData rights puts every write at the
					// end of the file; the share flags let other processes write to or delete the
					// file at the same time.
					using (FileStream fileStream = new FileStream(UdLogPath(), FileMode.Append, FileSystemRights.AppendData, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.None))
					{
						// UTF-8 without a byte-order mark, so each appended line does not add a
						// BOM in the middle of the file.
						byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(msg + Environment.NewLine);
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
				// Errors from logging itself are dropped so that logging never throws into its
				// callers.
				ProjectData.SetProjectError(ex3);
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Tries three sources in order: the IdentityStore cache UserName value, then
		/// HKU\&lt;SID&gt;\Software\MiteTia\User\&lt;SID&gt;, then the same key under HKLM. A value
		/// counts as a UPN only if it contains "@". A blank SID is replaced with the current user's
		/// SID and written back through the ref parameter. Returns "" when nothing is found.
		/// </summary>
		public static string GetUPNFromSID([Optional] [DefaultParameterValue("")] ref string SID)
		{
			string upn = "";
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
				UdLogError(ex, "UserDataProperties.GetUPNFromSID");
				// Clearing SID after a failure skips the lookup block below, so the method returns
				// "".
				SID = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				if (SID != null && Operators.CompareString(SID, "", TextCompare: false) != 0)
				{
					// For example, with SID S-1-5-21-1-2-3-1001 this reads
					// ...\Cache\S-1-5-21-1-2-3-1001\IdentityCache\S-1-5-21-1-2-3-1001\UserName.
					string cachedName = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\UserName", false, false);
					if (cachedName == null)
					{
						cachedName = "";
					}
					// A cached UPN is copied into the MiteTia keys, so later lookups can find it
					// through the fallbacks below even without the IdentityStore entry.
					if (cachedName.Contains("@"))
					{
						upn = cachedName;
						try
						{
							PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + SID, true, false, upn);
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
							UdLogError(ex, "UserDataProperties.GetUPNFromSID");
							ProjectData.ClearProjectError();
						}
						try
						{
							PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false, upn);
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
							UdLogError(ex, "UserDataProperties.GetUPNFromSID");
							ProjectData.ClearProjectError();
						}
						// The provider and SAM names together form a "provider\sam" key; mappings
						// in both directions are written only when both names are non-blank.
						string samName = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\SAMName", false, false);
						if (samName != null && Operators.CompareString(samName.Trim(), "", TextCompare: false) != 0)
						{
							string providerName = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\ProviderName", false, false);
							if (providerName != null && Operators.CompareString(providerName.Trim(), "", TextCompare: false) != 0)
							{
								// Each write has its own try block, so one failing write does not
								// stop the ones after it.
								try
								{
									PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + providerName + "\\" + samName, true, false, upn);
								}
								catch (Exception ex)
								{
									ProjectData.SetProjectError(ex);
									UdLogError(ex, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
								try
								{
									PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + upn, true, false, providerName + "\\" + samName);
								}
								catch (Exception ex)
								{
									ProjectData.SetProjectError(ex);
									UdLogError(ex, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
								try
								{
									PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + providerName + "\\" + samName, true, false, upn);
								}
								catch (Exception ex)
								{
									ProjectData.SetProjectError(ex);
									UdLogError(ex, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
								try
								{
									PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + upn, true, false, providerName + "\\" + samName);
								}
								catch (Exception ex)
								{
									ProjectData.SetProjectError(ex);
									UdLogError(ex, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
							}
						}
					}
					if (cachedName == null)
					{
						cachedName = "";
					}
					// The fallbacks are read only when the IdentityStore value had no "@".
					if (!cachedName.Contains("@"))
					{
						// This reads the value written at the first HKU write above during an
						// earlier call.
						cachedName = PlainHelper.get_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + SID, true, false);
						if (cachedName == null)
						{
							cachedName = "";
						}
						if (!cachedName.Contains("@"))
						{
							cachedName = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false);
							if (cachedName == null)
							{
								cachedName = "";
							}
						}
						// A fallback value is used only if it also contains "@"; otherwise upn
						// stays "".
						if (cachedName.Contains("@"))
						{
							upn = cachedName;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				UdLogError(ex, "UserDataProperties.GetUPNFromSID");
				ProjectData.ClearProjectError();
			}
			if (upn == null)
			{
				upn = "";
			}
			return upn;
		}

		public static void EvalUserData()
		{
			try
			{
				string userName = "";
				string domainName = "";
				string upn = "";
				string sid = "";
				try
				{
					GetUserData(ref userName, ref domainName, ref upn, ref sid);
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					UdLogError(ex, "UserDataProperties.EvalUserData");
					ProjectData.ClearProjectError();
				}
				// Requires a UPN containing "@" and a non-empty domain and user name; the
				// non-short-circuit & is harmless because every operand has already been checked
				// for null.
				if (upn != null && userName != null && domainName != null && Operators.CompareString(upn, "", TextCompare: false) != 0 && upn.Contains("@") && Operators.CompareString(domainName, "", TextCompare: false) != 0 & Operators.CompareString(userName, "", TextCompare: false) != 0)
				{
					try
					{
						PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + domainName + "\\" + userName, true, false, upn);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + upn, true, false, domainName + "\\" + userName);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						// The SID mapping is skipped when the SID could not be read; the other
						// mappings are still written.
						if (sid != null && Operators.CompareString(sid, "", TextCompare: false) != 0)
						{
							PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + sid, true, false, upn);
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					// The HKLM copies follow the HKCU ones, and each is tried on its own.
					try
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + domainName + "\\" + userName, true, false, upn);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + upn, true, false, domainName + "\\" + userName);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						if (sid != null && Operators.CompareString(sid, "", TextCompare: false) != 0)
						{
							PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + sid, true, false, upn);
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				UdLogError(ex, "UserDataProperties.EvalUserData");
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Fills each output on its own; a failure in one step is logged and leaves that output as
		/// "" without affecting the others.
		/// </summary>
		public static void GetUserData(ref string Username, ref string DomainName, ref string UPN, [Optional] [DefaultParameterValue("")] ref string SID)
		{
			// 1024 characters is the most the UPN call may write; bufferSize passes this capacity
			// in and is updated by the call.
			StringBuilder nameBuffer = new StringBuilder(1024);
			int bufferSize = nameBuffer.Capacity;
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
				UdLogError(ex, "UserDataProperties.GetUserData");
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
				UdLogError(ex, "UserDataProperties.GetUserData");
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
				UdLogError(ex, "UserDataProperties.GetUserData");
				SID = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				// A zero return, such as when the name does not fit in the buffer or no UPN can be
				// found, gives an empty UPN instead of an error.
				if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameUserPrincipal, nameBuffer, ref bufferSize) != 0)
				{
					UPN = nameBuffer.ToString();
				}
				else
				{
					UPN = "";
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				UdLogError(ex, "UserDataProperties.GetUserData");
				UPN = "";
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Returns the process token user's SID in string form, such as "S-1-5-21-...", or null if
		/// any native call fails; callers turn null into "".
		/// </summary>
		private static string GetCurrentUserSID()
		{
			IntPtr tokenHandle = IntPtr.Zero;
			string result;
			if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, ref tokenHandle))
			{
				result = null;
			}
			else
			{
				uint length = 0u;
				// The first call passes no buffer only to learn the required size in length; its
				// failure return is expected and ignored.
				GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, length, ref length);
				// The checked cast throws OverflowException if the reported size exceeds
				// int.MaxValue.
				IntPtr tokenInfo = Marshal.AllocHGlobal(checked((int)length));
				if (!GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, tokenInfo, length, ref length))
				{
					Marshal.FreeHGlobal(tokenInfo);
					result = null;
				}
				else
				{
					// The SID must be converted before tokenInfo is freed because
					// tokenUser.User.Sid points into that buffer.
					TOKEN_USER tokenUser = (TOKEN_USER)Marshal.PtrToStructure(tokenInfo, typeof(TOKEN_USER));
					IntPtr sidString = IntPtr.Zero;
					if (!ConvertSidToStringSid(tokenUser.User.Sid, ref sidString))
					{
						Marshal.FreeHGlobal(tokenInfo);
						result = null;
					}
					else
					{
						string sidText = Marshal.PtrToStringAuto(sidString);
						// The text has already been copied into a managed string, so the native
						// buffer can be freed.
						LocalFree(sidString);
						Marshal.FreeHGlobal(tokenInfo);
						result = sidText;
					}
				}
				// Reached on every path after OpenProcessToken succeeds, so the token handle is
				// closed whether or not the SID was read.
				CloseHandle(tokenHandle);
			}
			return result;
		}

		/// <summary>
		/// Puts the current user name and domain into the given text boxes; a blank value or a null
		/// box leaves that box unchanged, and userdomain may be left out.
		/// </summary>
		public static void checkLocaluserdom(ref TextBox userbox, [Optional] [DefaultParameterValue(null)] ref TextBox userdomain)
		{
			string userName = "";
			string domainName = "";
			try
			{
				userName = Environment.UserName;
				if (userName == null)
				{
					userName = "";
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				UdLogError(ex, "UserDataProperties.checkLocaluserdom");
				userName = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				domainName = Environment.UserDomainName;
				if (domainName == null)
				{
					domainName = "";
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				UdLogError(ex, "UserDataProperties.checkLocaluserdom");
				domainName = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				// The user name and domain are read and applied separately, so a failure with one
				// still lets the other box be filled.
				if (Operators.CompareString(userName, "", TextCompare: false) != 0 && userbox != null)
				{
					userbox.Text = userName;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				UdLogError(ex, "UserDataProperties.checkLocaluserdom");
				ProjectData.ClearProjectError();
			}
			try
			{
				if (Operators.CompareString(domainName, "", TextCompare: false) != 0 && userdomain != null)
				{
					userdomain.Text = domainName;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				UdLogError(ex, "UserDataProperties.checkLocaluserdom");
				ProjectData.ClearProjectError();
			}
		}
	}
}
