using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ProjectData = Microsoft.VisualBasic.CompilerServices.ProjectData;
using Operators  = Microsoft.VisualBasic.CompilerServices.Operators;
using Conversions= Microsoft.VisualBasic.CompilerServices.Conversions;

namespace NorriZo
{
    [StandardModule]
    internal sealed class UserDataProperties
    {
        /// <summary>
        /// The explicit =6 and =12 skip numbers, so NameUserPrincipal comes out as 8, the value
        /// GetUserNameEx receives in GetUserData.
        /// </summary>
        private enum EXTENDED_NAME_FORMAT
        {
            NameUnknown, NameFullyQualifiedDN, NameSamCompatible, NameDisplay,
            NameUniqueId=6, NameCanonical, NameUserPrincipal, NameCanonicalEx,
            NameServicePrincipal, NameDnsDomain=12
        }

        private struct SID_AND_ATTRIBUTES { public IntPtr Sid; public uint Attributes; }

        private const uint TOKEN_QUERY=8U;
        /// <summary>
        /// Numbering starts at 1, so TokenUser, the only member used, is 1 when passed to
        /// GetTokenInformation.
        /// </summary>
        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser=1,TokenGroups,TokenPrivileges,TokenOwner,TokenPrimaryGroup,
            TokenDefaultDacl,TokenSource,TokenType,TokenImpersonationLevel,TokenStatistics,
            TokenRestrictedSids,TokenSessionId,TokenGroupsAndPrivileges,TokenSessionReference,
            TokenSandBoxInert,TokenAuditPolicy,TokenOrigin,TokenElevationType,TokenLinkedToken,
            TokenElevation,TokenHasRestrictions,TokenAccessInformation,TokenVirtualizationAllowed,
            TokenVirtualizationEnabled,TokenIntegrityLevel,TokenUIAccess,TokenMandatoryPolicy,TokenLogonSid
        }

        /// <summary>
        /// Its layout mirrors the start of the buffer GetTokenInformation fills for TokenUser. The
        /// Sid pointer inside it points into that same buffer.
        /// </summary>
        private struct TOKEN_USER { public SID_AND_ATTRIBUTES User; }

        [DllImport("secur32.dll",EntryPoint ="GetUserNameEx",CharSet =CharSet.Auto)]
        private static extern int GetUserNameEx(int nameFormat,StringBuilder userName,ref int userNameSize);

        [DllImport("advapi32.dll",SetLastError =true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle,uint DesiredAccess,ref IntPtr TokenHandle);

        [DllImport("advapi32.dll",SetLastError =true,CharSet =CharSet.Auto)]
        private static extern bool GetTokenInformation(IntPtr TokenHandle,
                                                       TOKEN_INFORMATION_CLASS TokenInformationClass,
                                                       IntPtr TokenInformation,uint TokenInformationLength,
                                                       ref uint ReturnLength);

        [DllImport("advapi32.dll",SetLastError =true,CharSet =CharSet.Auto)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID,ref IntPtr strSID);

        [DllImport("kernel32.dll",CharSet =CharSet.Auto)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll",SetLastError =true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private static int    udDebug= -1;                 // 1=log 0=silent -1=read
        /// <summary>
        /// This lock serialises appends from UdLogError. It is separate from MiteTiaHelper.signal
        /// even though both write to the same path.
        /// </summary>
        private static readonly object udLock= new object();

        /// <summary>
        /// The registry is read only on the first call; after that the cached 1 or 0 answers
        /// directly. No lock guards this, so concurrent first calls may each read the key.
        /// </summary>
        private static bool UdIsDebugging()
        {
            if (udDebug== -1)
            {
                string value= "";
                // The 64-bit view is checked first. If it holds neither "0" nor "1", the 32-bit
                // view is tried.
                RegistryView[] views= { RegistryView.Registry64, RegistryView.Registry32 };
                for (int i= 0; i < views.Length; i++)
                {
                    RegistryView view= views[i];
                    try
                    {
                        using (RegistryKey basekey= RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        using (RegistryKey subKey     = basekey.OpenSubKey(@"Software\Selravio\pdf"))
                        {
                            if (subKey!= null) value= Conversions.ToString(subKey.GetValue("debug")??"").Trim();
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex); ProjectData.ClearProjectError();
                    }
                    // Only an exact "0" or "1" stops the search. Any other text, such as "yes" or
                    // " 2", lets the next view override it.
                    if (string.Equals(value,"0",StringComparison.Ordinal) || string.Equals(value,"1",StringComparison.Ordinal)) break;
                }
                // Anything except exactly "1", including a missing key, caches 0, so logging stays
                // off.
                udDebug= string.Equals(value,"1",StringComparison.Ordinal) ? 1 : 0;
            }
            return udDebug== 1;
        }

        private static string UdLogPath()
        {
            // This uses the same AppDomain slot and naming as MiteTiaHelper.GetFilePath, so both
            // classes append to one file. Whichever class resolves first fixes the name.
            string path= AppDomain.CurrentDomain.GetData("MiteTia.aLog.path") as string;
            if (string.IsNullOrEmpty(path))
            {
                string dir= string.Format(@"{0}\Logs\MiteTiaProvider", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                // CreateDirectory does nothing if the folder exists; any other failure is ignored
                // and the open below is left to fail.
                try { Directory.CreateDirectory(dir); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                path= string.Format(@"{0}\aLog-{1}.txt", dir, DateTime.Now.Ticks);
                AppDomain.CurrentDomain.SetData("MiteTia.aLog.path", path);
            }
            return path;
        }

        /// <summary>
        /// The whole body sits inside a catch-all, so a logging failure never reaches the caller's
        /// own exception handling.
        /// </summary>
        private static void UdLogError(Exception ex, string @where=null)
        {
            try
            {
                // This returns before any work when logging is off, so the process lookup and
                // string formatting cost nothing in that case.
                if (ex== null || !UdIsDebugging()) return;

                // The -1 defaults remain in the line if the process lookup throws.
                int pid= -1, session= -1;
                try { using (Process process= Process.GetCurrentProcess()) { pid= process.Id; session= process.SessionId; } }
                catch (Exception ex2) { ProjectData.SetProjectError(ex2); ProjectData.ClearProjectError(); }

                // The X8 format prints HResult as its 32-bit two's-complement hex; for example,
                // -2147024891 becomes 0x80070005.
                string line= string.Format("{0:u} INFO P{1} S{2} T{3} [{4}] AD error {5} (HResult=0x{6:X8}): {7}",
                    DateTimeOffset.UtcNow, pid, session, Thread.CurrentThread.ManagedThreadId, @where,
                    ex.GetType().FullName, ex.HResult, ex.Message);
                if (ex.InnerException!= null)
                    line+= string.Format(" | Inner: {0} (0x{1:X8}) {2}", ex.InnerException.GetType().Name, ex.InnerException.HResult, ex.InnerException.Message);

                lock (udLock)
                {
                    using (FileStream fs= new FileStream(UdLogPath(), FileMode.Append, FileSystemRights.AppendData, FileShare.ReadWrite|FileShare.Delete, 4096, FileOptions.None))
                    {
                        byte[] buf= new UTF8Encoding(false).GetBytes(line+ Environment.NewLine);
                        fs.Write(buf,0,buf.Length);
                    }
                }
            }
            catch (Exception ex3){ ProjectData.SetProjectError(ex3); ProjectData.ClearProjectError(); }
        }

        /// <summary>
        /// The SID is passed by reference. A null or blank SID is replaced with the current user's
        /// SID, and the caller sees that value. The result is an empty string when no UPN
        /// containing "@" is found, never null.
        /// </summary>
        public static string GetUPNFromSID([Optional, DefaultParameterValue("")] ref string SID)
        {
            string upn= "";
            // The trimmed SID is only used for the blank test. A non-blank SID with surrounding
            // spaces is used untrimmed in the registry paths below.
            try { if (SID== null) SID= ""; if (Operators.CompareString(SID.Trim(), "", false)== 0) SID= GetCurrentUserSID(); }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                UdLogError(ex, "UserDataProperties.GetUPNFromSID");
                // Clearing SID after a failed lookup makes the next block skip all registry work
                // and return "".
                SID= ""; ProjectData.ClearProjectError();
            }
            try
            {
                if (SID!= null && Operators.CompareString(SID, "", false)!= 0)
                {
                    // The IdentityStore cache keys the entry by SID twice, once for the cache and
                    // once for the identity inside it.
                    string cachedName= PlainHelper.get_RegistryRW_STR(
                        "HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\UserName", false, false);
                    if (cachedName== null) cachedName= "";
                    // A value with "@" is taken as a UPN and mirrored under both HKU and HKLM, so
                    // the fallback below can find it later even without the cache entry.
                    if (cachedName.Contains("@"))
                    {
                        upn= cachedName;

                        // Each write has its own try, so one failing hive does not stop the others
                        // or the return of upn.
                        try   { PlainHelper.set_RegistryRW_STR("HKU\\"  + SID + "\\Software\\MiteTia\\User\\" + SID, true, false, upn); }
                        catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUPNFromSID"); ProjectData.ClearProjectError(); }

                        try   { PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false, upn); }
                        catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUPNFromSID"); ProjectData.ClearProjectError(); }

                        // Provider and SAM name are read only after a UPN was found. The pair maps
                        // in both directions between "provider\sam" and the UPN.
                        string samName= PlainHelper.get_RegistryRW_STR(
                            "HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\SAMName", false, false);
                        if (samName!= null && Operators.CompareString(samName.Trim(), "", false)!= 0)
                        {
                            string providerName= PlainHelper.get_RegistryRW_STR(
                                "HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\ProviderName", false, false);
                            if (providerName!= null && Operators.CompareString(providerName.Trim(), "", false)!= 0)
                            {
                                try   { PlainHelper.set_RegistryRW_STR("HKU\\"  + SID + "\\Software\\MiteTia\\User\\" + providerName + "\\" + samName, true, false, upn); }
                                catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUPNFromSID"); ProjectData.ClearProjectError(); }

                                // This is the reverse mapping: the key named by the UPN holds
                                // "provider\sam".
                                try   { PlainHelper.set_RegistryRW_STR("HKU\\"  + SID + "\\Software\\MiteTia\\User\\" + upn, true, false, providerName + "\\" + samName); }
                                catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUPNFromSID"); ProjectData.ClearProjectError(); }

                                try   { PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + providerName + "\\" + samName, true, false, upn); }
                                catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUPNFromSID"); ProjectData.ClearProjectError(); }

                                try   { PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + upn, true, false, providerName + "\\" + samName); }
                                catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUPNFromSID"); ProjectData.ClearProjectError(); }
                            }
                        }
                    }

                    if (cachedName== null) cachedName= "";
                    // When the cache gave no UPN, values stored by earlier calls are tried: first
                    // the user's own HKU hive, then HKLM.
                    if (!cachedName.Contains("@"))
                    {
                        cachedName= PlainHelper.get_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + SID, true, false);
                        if (cachedName== null) cachedName= "";
                        if (!cachedName.Contains("@"))
                        {
                            cachedName= PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false);
                            if (cachedName== null) cachedName= "";
                        }
                        // A stored value without "@" is ignored, so upn stays "".
                        if (cachedName.Contains("@")) upn= cachedName;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                UdLogError(ex, "UserDataProperties.GetUPNFromSID");
                ProjectData.ClearProjectError();
            }
            if (upn== null) upn= "";
            return upn;
        }

        /// <summary>
        /// Writes mappings only when the UPN contains "@" and both user name and domain are
        /// non-empty. Each write is tried separately, so HKCU entries survive a failed HKLM write
        /// and the reverse.
        /// </summary>
        public static void EvalUserData()
        {
            try
            {
                string userName= "";
                string domainName= "";
                string upn= "";
                string sid= "";
                // GetUserData catches its own failures and leaves "" in each field, so this catch
                // only sees unexpected errors.
                try { GetUserData(ref userName, ref domainName, ref upn, ref sid); }
                catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.EvalUserData"); ProjectData.ClearProjectError(); }

                // The single & evaluates both comparisons, which gives the same result as && here
                // because both operands are plain bools with no side effects.
                if (upn != null && userName != null && domainName != null &&
                    Operators.CompareString(upn, "", false)!= 0 && upn.Contains("@") &&
                    Operators.CompareString(domainName, "", false)!= 0 &
                    Operators.CompareString(userName, "", false)!= 0)
                {
                    try   { PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + domainName + "\\" + userName, true, false, upn); }
                    catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.EvalUserData"); ProjectData.ClearProjectError(); }

                    try   { PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + upn, true, false, domainName + "\\" + userName); }
                    catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.EvalUserData"); ProjectData.ClearProjectError(); }

                    // The SID-keyed entry is written only when a SID was found, since an empty SID
                    // would make the key the User folder itself.
                    try   { if (sid != null && Operators.CompareString(sid, "", false)!= 0) PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + sid, true, false, upn); }
                    catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.EvalUserData"); ProjectData.ClearProjectError(); }

                    try   { PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + domainName + "\\" + userName, true, false, upn); }
                    catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.EvalUserData"); ProjectData.ClearProjectError(); }

                    try   { PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + upn, true, false, domainName + "\\" + userName); }
                    catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.EvalUserData"); ProjectData.ClearProjectError(); }

                    try   { if (sid != null && Operators.CompareString(sid, "", false)!= 0) PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + sid, true, false, upn); }
                    catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.EvalUserData"); ProjectData.ClearProjectError(); }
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
        /// Each value is fetched in its own try block, and any failure leaves "" instead of null.
        /// Callers therefore get four non-null strings.
        /// </summary>
        public static void GetUserData(ref string Username, ref string DomainName, ref string UPN, [Optional, DefaultParameterValue("")] ref string SID)
        {
            // bufferSize passes the buffer capacity to GetUserNameEx as a count of characters; a
            // name longer than 1024 makes the call fail and UPN becomes "".
            StringBuilder nameBuffer= new StringBuilder(1024);
            int bufferSize= nameBuffer.Capacity;

            try { Username= Environment.UserName; if (Username== null) Username= ""; }
            catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUserData"); Username= ""; ProjectData.ClearProjectError(); }

            try { DomainName= Environment.UserDomainName; if (DomainName== null) DomainName= ""; }
            catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUserData"); DomainName= ""; ProjectData.ClearProjectError(); }

            try { SID= GetCurrentUserSID(); if (SID== null) SID= ""; }
            catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUserData"); SID= ""; ProjectData.ClearProjectError(); }

            // A non-zero return means success. A zero return, for example for an account without a
            // principal name, yields "".
            try   { if (GetUserNameEx((int)EXTENDED_NAME_FORMAT.NameUserPrincipal, nameBuffer, ref bufferSize)!= 0) UPN= nameBuffer.ToString(); else UPN= ""; }
            catch (Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.GetUserData"); UPN= ""; ProjectData.ClearProjectError(); }
        }

        /// <summary>
        /// Returns the string form of the process token's user SID, or null when any Win32 step
        /// fails. The token handle is closed on every path that opened it.
        /// </summary>
        private static string GetCurrentUserSID()
        {
            IntPtr tokenHandle= IntPtr.Zero; string result;

            // GetCurrentProcess returns a pseudo-handle that needs no closing; only the token
            // handle is closed below.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, ref tokenHandle)) { result= null; }
            else
            {
                uint length= 0U;
                // The first call passes a zero-length buffer only to learn the needed size in
                // length; its failure result is expected and ignored.
                GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, length, ref length);
                // checked throws OverflowException if the reported size does not fit an int,
                // instead of allocating a wrapped size.
                IntPtr tokenInfo= Marshal.AllocHGlobal(checked((int)length));
                if (!GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, tokenInfo, length, ref length))
                {
                    Marshal.FreeHGlobal(tokenInfo); result= null;
                }
                else
                {
                    // The buffer must stay allocated until ConvertSidToStringSid has run, because
                    // tokenUser.User.Sid points into it.
                    TOKEN_USER tokenUser= Marshal.PtrToStructure<TOKEN_USER>(tokenInfo);
                    IntPtr sidString= IntPtr.Zero;

                    // On success the function allocates sidString itself; it is released with
                    // LocalFree once the text has been copied.
                    if (!ConvertSidToStringSid(tokenUser.User.Sid, ref sidString))
                    {
                        Marshal.FreeHGlobal(tokenInfo); result= null;
                    }
                    else
                    {
                        // PtrToStringAuto matches the CharSet.Auto import, so the string is read
                        // with the same character width the function wrote.
                        string sidText= Marshal.PtrToStringAuto(sidString);
                        LocalFree(sidString);
                        Marshal.FreeHGlobal(tokenInfo);
                        result= sidText;
                    }
                }
                CloseHandle(tokenHandle);
            }
            return result;
        }

        /// <summary>
        /// Fills the boxes with the current user and domain names. An empty name or a null box
        /// leaves that box's existing text untouched. The boxes are passed by reference but never
        /// reassigned.
        /// </summary>
        public static void checkLocaluserdom(ref TextBox userbox, [Optional, DefaultParameterValue(null)] ref TextBox userdomain)
        {
            string userName="";
            string domainName="";

            try { userName= Environment.UserName; if (userName== null) userName= ""; }
            catch(Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.checkLocaluserdom"); userName= ""; ProjectData.ClearProjectError(); }

            try { domainName= Environment.UserDomainName; if (domainName== null) domainName= ""; }
            catch(Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.checkLocaluserdom"); domainName= ""; ProjectData.ClearProjectError(); }

            try { if (Operators.CompareString(userName, "", false)!= 0 && userbox!= null) userbox.Text= userName; }
            catch(Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.checkLocaluserdom"); ProjectData.ClearProjectError(); }

            try { if (Operators.CompareString(domainName, "", false)!= 0 && userdomain!= null) userdomain.Text= domainName; }
            catch(Exception ex) { ProjectData.SetProjectError(ex); UdLogError(ex, "UserDataProperties.checkLocaluserdom"); ProjectData.ClearProjectError(); }
        }
    }
}
