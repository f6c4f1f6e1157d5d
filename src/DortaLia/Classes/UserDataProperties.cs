/*
 * Resolves the current Windows user's account name, domain, SID and user principal name (UPN), and
 * records name-to-UPN mappings under the application's User registry keys in HKCU, HKU and HKLM.
 * GetUserData collects the identity from the environment, from the process token through
 * GetCurrentUserSID, and from GetUserNameEx; EvalUserData stores that result. GetUPNFromSID looks
 * a SID up in the IdentityStore cache, copies any UPN it finds into the mapping keys, and
 * otherwise falls back to mappings stored earlier. Every failure is swallowed; when the registry
 * debug flag is 1, UdLogError appends one line per exception to a log file whose path is computed
 * once per AppDomain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal static class UserDataProperties
    {
        /// <summary>
        /// Only NameUserPrincipal is used; the member is cast to int for the native call, so its
        /// number must match the secur32 enumeration.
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
        /// Field order and types mirror the native layout so Marshal.PtrToStructure can read the
        /// token buffer; Sid points into that same buffer and is valid only while it is allocated.
        /// </summary>
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;

            public uint Attributes;
        }

        /// <summary>
        /// Header of the buffer that GetTokenInformation fills for TokenUser; the SID bytes that
        /// User.Sid points to follow it in the same allocation.
        /// </summary>
        private struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        /// <summary>
        /// Numbers must match the native enumeration because the value is passed straight to
        /// advapi32; only TokenUser is requested here.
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

        /// <summary>
        /// Returns nonzero on success; userNameSize goes in as the buffer capacity in characters
        /// and comes back as the length written or needed.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto)]
        private static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref int userNameSize);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, ref IntPtr TokenHandle);

        /// <summary>
        /// Query access is all GetTokenInformation needs to read the token's user.
        /// </summary>
        private const uint TOKEN_QUERY = 0x8;

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength, ref uint ReturnLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID, ref IntPtr strSID);

        /// <summary>
        /// Releases the string that ConvertSidToStringSid allocates; it must not be freed with
        /// FreeHGlobal.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        
        /// <summary>
        /// Cached debug state: -1 not read yet, 0 off, 1 on. It is read once per process, so a
        /// registry change after the first check is not seen until restart.
        /// </summary>
        private static int udDebug = -1;
        /// <summary>
        /// Serializes appends so lines written by threads of this process do not interleave.
        /// </summary>
        private static readonly object udLock = new object();

        // Determine if debug mode is enabled by checking HKLM\Software\Selravio\pdf: debug=1
        private static bool UdIsDebugging()
        {
            if (udDebug == -1)
            {

                string value = "";
                // The 64-bit view is tried first. The loop moves to the 32-bit view only when the
                // first view gave neither "0" nor "1"; for example, a missing key leaves value ""
                // and the 32-bit view is then read.
                var views = new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 };
                foreach (var view in views)
                {
                    try
                    {
                        using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                        using (var subKey = baseKey.OpenSubKey("Software\\Selravio\\pdf"))
                        {
                            if (subKey != null)
                            {
                                // A missing value becomes "" before conversion, and trimming makes
                                // " 1 " count as enabled.
                                value = Conversions.ToString(subKey.GetValue("debug") ?? "").Trim();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    // A definite answer stops the search, so the 32-bit view never overrides a 0
                    // or 1 found in the 64-bit view.
                    if (value == "0" || value == "1")
                        break;
                }
                // Unknown/missing value => treat as disabled
                udDebug = (value == "1") ? 1 : 0;
            }
            return udDebug == 1;
        }


        // Build shared log path:
        private static string UdLogPath()
        {
            // Respect app-wide setting if host already computed it (AppDomain data key)
            string path = AppDomain.CurrentDomain.GetData("MiteTia.aLog.path") as string;
            // The first call builds the path and stores it in AppDomain data, so every later entry
            // from this AppDomain goes to one file.
            if (string.IsNullOrEmpty(path))
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\Logs\\MiteTiaProvider";
                // A failure here is ignored; the later FileStream open then throws, and UdLogError
                // swallows that.
                try { Directory.CreateDirectory(dir); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                // Ticks give each AppDomain its own file name, for example
                // aLog-638000000000000000.txt.
                path = dir + "\\aLog-" + DateTime.Now.Ticks + ".txt";
                AppDomain.CurrentDomain.SetData("MiteTia.aLog.path", path); // cache for reuse
            }
            return path;
        }


        private static void UdLogError(Exception ex, string where = null)
        {
            try
            {
                // When debugging is off, this returns after only the cached flag check.
                if (ex == null || !UdIsDebugging()) return;

                // Capture process/session ids for correlation
                int pid = -1, session = -1;
                // pid and session stay -1 when the process lookup fails, so the log line is still
                // written.
                try
                {
                    using (var process = Process.GetCurrentProcess())
                    { pid = process.Id; session = process.SessionId; }
                }
                catch (Exception e2)
                {
                    ProjectData.SetProjectError(e2);
                    ProjectData.ClearProjectError();
                }


                // The u format yields a UTC stamp such as "2024-01-02 03:04:05Z", and X8 prints
                // HResult -2147024891 as 80070005.
                string msg = $"{DateTimeOffset.UtcNow:u} INFO P{pid} S{session} T{Thread.CurrentThread.ManagedThreadId} " +
                             $"[{where}] AD error {ex.GetType().FullName} (HResult=0x{ex.HResult:X8}): {ex.Message}";
                if (ex.InnerException != null)
                    msg += $" | Inner: {ex.InnerException.GetType().Name} (0x{ex.InnerException.HResult:X8}) {ex.InnerException.Message}";
  
                // Append safely into the shared log file
                lock (udLock)
                {
                    // Opening with AppendData rights and FileMode.Append only adds to the end; the
                    // share flags let other handles read, write or delete the file while it is
                    // open.
                    using (var fs = new FileStream(UdLogPath(), FileMode.Append, System.Security.AccessControl.FileSystemRights.AppendData,
                                                   FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.None))
                    {
                        // No byte-order mark is emitted, so appending to an existing file never
                        // inserts one mid-file.
                        var bytes = new UTF8Encoding(false).GetBytes(msg + Environment.NewLine);
                        fs.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception e)
            {
                ProjectData.SetProjectError(e);
                ProjectData.ClearProjectError();
            }
        }


		/// <summary>
		/// A null or blank SID is replaced by the current user's SID and written back through ref.
		/// Returns "" when no UPN is found. The IdentityStore cache is tried first; only when it
		/// yields no '@' value are the stored per-user and then machine-wide mappings read.
		/// </summary>
		public static string GetUPNFromSID([Optional, DefaultParameterValue("")] ref string SID)
		{
			string upn = "";

			try
			{
                if (SID == null)
                    SID = "";
				// If resolving the SID throws, SID is set to "" and the lookup below is skipped,
				// so the result is "".
				if (SID.Trim() == "")
					SID = GetCurrentUserSID();
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
                UdLogError(ex, "UserDataProperties.GetUPNFromSID");

                SID = "";
				ProjectData.ClearProjectError();
			}

			try
			{
				if (SID != null && SID != "")
				{
					// A cached name counts as a UPN only if it contains '@'; any other value leads
					// to the fallback lookups below.
					string cachedName = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Microsoft\IdentityStore\Cache\" + SID + @"\IdentityCache\" + SID + @"\UserName", false, false);
                    if (cachedName == null)
                        cachedName = "";
					if (cachedName.Contains("@"))
					{
						upn = cachedName;
						try
						{
							// Stores SID to UPN in the user's hive and machine-wide; these are the
							// keys the fallback lookups read later.
							PlainHelper.set_RegistryRW_STR(@"HKU\" + SID + @"\Software\MiteTia\User\" + SID, true, false, upn);
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
                            UdLogError(ex, "UserDataProperties.GetUPNFromSID");
							ProjectData.ClearProjectError();
						}
						try
						{
							PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\User\" + SID, true, false, upn);
						}
						catch (Exception ex)
						{
							ProjectData.SetProjectError(ex);
                            UdLogError(ex, "UserDataProperties.GetUPNFromSID");
							ProjectData.ClearProjectError();
						}
						string samName = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Microsoft\IdentityStore\Cache\" + SID + @"\IdentityCache\" + SID + @"\SAMName", false, false);
						if (samName != null && samName.Trim() != "")
						{
							string providerName = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Microsoft\IdentityStore\Cache\" + SID + @"\IdentityCache\" + SID + @"\ProviderName", false, false);
							if (providerName != null && providerName.Trim() != "")
							{
								// Each write has its own try so one failing hive does not stop the
								// rest.
								try
								{
									PlainHelper.set_RegistryRW_STR(@"HKU\" + SID + @"\Software\MiteTia\User\" + providerName + @"\" + samName, true, false, upn);
								}
								catch (Exception ex)
								{
									ProjectData.SetProjectError(ex);
                                    UdLogError(ex, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
								try
								{
									PlainHelper.set_RegistryRW_STR(@"HKU\" + SID + @"\Software\MiteTia\User\" + upn, true, false, providerName + @"\" + samName);
								}
								catch (Exception ex)
								{
									ProjectData.SetProjectError(ex);
                                    UdLogError(ex, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
								try
								{
									PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\User\" + providerName + @"\" + samName, true, false, upn);
								}
								catch (Exception ex)
								{
									ProjectData.SetProjectError(ex);
                                    UdLogError(ex, "UserDataProperties.GetUPNFromSID");
									ProjectData.ClearProjectError();
								}
								try
								{
									PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\User\" + upn, true, false, providerName + @"\" + samName);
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
                        cachedName = "";
					// The fallback runs only when the cache gave no UPN, so a cached UPN is never
					// replaced by a stored mapping.
					if (!cachedName.Contains("@"))
					{
						// The per-user mapping is read first and the machine-wide one only if it
						// lacks '@'; either is accepted only when it contains '@'.
						cachedName = PlainHelper.get_RegistryRW_STR(@"HKU\" + SID + @"\Software\MiteTia\User\" + SID, true, false);
                        if (cachedName == null)
                            cachedName = "";
						if (!cachedName.Contains("@"))
						{
							cachedName = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\User\" + SID, true, false);
                            if (cachedName == null)
                                cachedName = "";
						}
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
            // Guarantees callers never receive null.
            if (upn == null)
                upn = "";
			return upn;
		}


		/// <summary>
		/// Writes mappings only when the UPN contains '@' and both user and domain names are
		/// non-empty. A local account whose GetUserNameEx call fails gets UPN "", so nothing is
		/// written. The SID keys are skipped when the SID is empty.
		/// </summary>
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
				if (upn != null && userName != null && domainName != null && upn != "" && upn.Contains("@") && domainName != "" && userName != "")
				{
					try
					{
						// Each write is isolated in its own try, so a denied HKLM write does not
						// prevent the HKCU entries.
						PlainHelper.set_RegistryRW_STR(@"HKCU\Software\MiteTia\User\" + domainName + @"\" + userName, true, false, upn);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						PlainHelper.set_RegistryRW_STR(@"HKCU\Software\MiteTia\User\" + upn, true, false, domainName + @"\" + userName);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						if (sid != null && sid != "")
						{
							PlainHelper.set_RegistryRW_STR(@"HKCU\Software\MiteTia\User\" + sid, true, false, upn);
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\User\" + domainName + @"\" + userName, true, false, upn);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\User\" + upn, true, false, domainName + @"\" + userName);
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						UdLogError(ex, "UserDataProperties.EvalUserData");
						ProjectData.ClearProjectError();
					}
					try
					{
						if (sid != null && sid != "")
						{
							PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\User\" + sid, true, false, upn);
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
		/// Each output is resolved on its own, and any failure yields "", so every output is
		/// non-null on return. SID is always overwritten, whatever the caller passed in.
		/// </summary>
		public static void GetUserData(ref string Username, ref string DomainName, ref string UPN, [Optional, DefaultParameterValue("")] ref string SID)
		{
			// Holds 1024 characters; a longer UPN makes GetUserNameEx fail, and UPN is then "".
			StringBuilder nameBuffer = new StringBuilder(1024);
			int bufferSize = nameBuffer.Capacity;

			try
			{
				Username = System.Environment.UserName;
                if (Username == null)
                    Username = "";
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
				DomainName = System.Environment.UserDomainName;
                if (DomainName == null)
                    DomainName = "";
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
                    SID = "";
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
				// Get UPN if available:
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
		/// Returns the current process user's SID in string form, or null when the token cannot be
		/// opened, read or converted. GetTokenInformation is called twice: the first call passes no
		/// buffer only to learn the size, and the second fills a buffer of that size.
		/// </summary>
		private static string GetCurrentUserSID()
		{
			IntPtr tokenHandle = IntPtr.Zero;
			if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, ref tokenHandle))
			{
				return null;
			}
			uint tokenSize = 0;
			GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, tokenSize, ref tokenSize);
			// checked makes a size above int.MaxValue throw OverflowException instead of wrapping
			// to a negative allocation size.
			IntPtr tokenInfo = Marshal.AllocHGlobal(checked((int)tokenSize));
			if (!GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, tokenInfo, tokenSize, ref tokenSize))
			{
				Marshal.FreeHGlobal(tokenInfo);
				CloseHandle(tokenHandle);
				return null;
			}
			// tokenUser.User.Sid points inside tokenInfo, so the buffer must stay allocated until
			// ConvertSidToStringSid has finished.
			TOKEN_USER tokenUser = Marshal.PtrToStructure<TOKEN_USER>(tokenInfo);
			IntPtr sidString = IntPtr.Zero;
			if (!ConvertSidToStringSid(tokenUser.User.Sid, ref sidString))
			{
				Marshal.FreeHGlobal(tokenInfo);
				CloseHandle(tokenHandle);
				return null;
			}
			// PtrToStringAuto matches the CharSet.Auto import, so both use the same character
			// width; the result looks like "S-1-5-21-…".
			string result = Marshal.PtrToStringAuto(sidString);
			// The managed copy is made before the native string and token buffer are freed and the
			// handle is closed.
			LocalFree(sidString);
			Marshal.FreeHGlobal(tokenInfo);
			CloseHandle(tokenHandle);
			return result;
		}

        /// <summary>
        /// Fills the text boxes with the environment's user and domain names. An empty name, or a
        /// null box, leaves that box unchanged; userdomain is optional and defaults to null. Both
        /// boxes are passed by ref but are never reassigned.
        /// </summary>
        public static void checkLocaluserdom(ref System.Windows.Forms.TextBox userbox, [Optional, DefaultParameterValue(null)] ref System.Windows.Forms.TextBox userdomain)
		{
			string username = "";
			string domainname = "";

			try
			{
				username = System.Environment.UserName;
                if (username == null)
                    username = "";
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
                UdLogError(ex, "UserDataProperties.checkLocaluserdom");
                username = "";
				ProjectData.ClearProjectError();
			}

			try
			{
				domainname = System.Environment.UserDomainName;
                if (domainname == null)
                    domainname = "";
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
                UdLogError(ex, "UserDataProperties.checkLocaluserdom");
                domainname = "";
				ProjectData.ClearProjectError();
			}

			try
			{
					// An empty user name keeps whatever text the box already holds.
					if (username != null && username != "" && userbox != null)
				{
					userbox.Text = username;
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
				// The domain box is set only when it was supplied and the domain name is
				// non-empty.
				if (domainname != null && domainname != "" && userdomain != null)
				{
					userdomain.Text = domainname;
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
