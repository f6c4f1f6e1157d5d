using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DortaLia;



namespace PelveVik
{

    internal class TokenSerialManager
    {

        private const string ATTRIBUTE_NAME = "altSecurityIdentities";
        private const string PREFIX = "mitetia_";
        private const string encPREFIX = "selravio_";
        private const string totpPREFIX = "worker_";

        private const string UserDataKey = "<USER_DATA_ENCRYPTION_KEY>";
        private const string TotpSalt1 = "<TOTP_SALT_1>";
        private const string TotpSalt2 = "<TOTP_SALT_2>";
        private const string TotpSalt3 = "<TOTP_SALT_3>";

        #region Imports

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOMAIN_CONTROLLER_INFO
        {
            public string DomainControllerName;
            public string DomainControllerAddress;
            public int DomainControllerAddressType;
            public Guid DomainGuid;
            public string DomainName;
            public string DnsForestName;
            public int Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }

        [DllImport("Netapi32.dll", EntryPoint = "NetGetJoinInformation", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string lpServer, ref IntPtr lpNameBuffer, ref int bufferType);

        [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("Netapi32.dll", EntryPoint = "DsGetDcNameW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid, string siteName, int flags, ref IntPtr domainControllerInfo);

        private const int DS_FORCE_REDISCOVERY = 0x1;
        private const int DS_DIRECTORY_SERVICE_REQUIRED = 0x10;
        private const int DS_RETURN_DNS_NAME = 0x40000000;

        private const int NetSetupDomainName = 3;

        private const int DcReachableCacheSeconds = 300;
        private const int DcUnreachableCacheSeconds = 30;
        private const int DcCheckWaitMilliseconds = 3000;
        private const int DcConnectTimeoutMilliseconds = 1500;

        private static readonly object dcCheckLock = new object();

        private static bool dcReachable = false;
        private static DateTime dcCheckedUtc = DateTime.MinValue;
        private static Task<bool> dcCheckTask = null;

        #endregion

        #region Useful Stuff

        public static string DomainName()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return DomainName_Core();
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.DomainName");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.DomainName");
            }
        }

        private static string DomainName_Core()
        {
            string name = "";
            if (IsDomainMemberOnline())
            {
                try
                {
                    Domain domain = Domain.GetComputerDomain();
                    if (domain != null)
                    {
                        name = domain.Name.Trim().ToLower();
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.DomainName");
                    name = "";
                }
            }
            if (name == null)
            {
                name = "";
            }
            return name.ToLower();
        }

        public static void StartEnsureDomainComputersCanReadAltSecurityIdentities(string samAccountName)
        {
            if (samAccountName == null)
            {
                samAccountName = "";
            }
            if (samAccountName.Trim() != "" & IsDomainMemberOnline())
            {
                try
                {
                    string cacheKey = "StartEnsureDomainComputersCanReadAltSecurityIdentities" + samAccountName;
                    string cached = "";
                    try
                    {
                        cached = Conversions.ToString(cacher.get_Second_Cacher(cacheKey, 60L));
                        if (cached == null)
                        {
                            cached = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.StartEnsureDomainComputersCanReadAltSecurityIdentities");
                        cached = "";
                    }
                    if (cached.Trim() != "1")
                    {
                        Task.Run(() =>
                        {
                            try
                            {
                                cacher.set_Second_Cacher(cacheKey, 60L, "1");
                                AdPermissionHelper.EnsureDomainComputersCanReadAltSecurityIdentitiesBySamAccountName(samAccountName);
                            }
                            catch (Exception ex)
                            {
                                TOTPHelper.LogAdError(ex, "TokenSerialManager.StartEnsureDomainComputersCanReadAltSecurityIdentities");
                            }
                        });
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static bool IsDomainMember()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return IsDomainMember_Core();
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMember");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.IsDomainMember");
            }
        }

        private static bool IsDomainMember_Core()
        {
            bool isMember = false;
            string cached = "";
            bool fromCache = false;
            try
            {
                cached = Conversions.ToString(cacher.get_Second_Cacher("IsDomainMember", 60L));
                if (cached == null)
                {
                    cached = "";
                }
                if (cached == "1")
                {
                    isMember = true;
                    fromCache = true;
                }
                else if (cached == "0")
                {
                    isMember = false;
                    fromCache = true;
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMember");
                fromCache = false;
            }
            if (!fromCache)
            {
                isMember = IsDomainMemberorg();
                try
                {
                    if (isMember)
                    {
                        cacher.set_Second_Cacher("IsDomainMember", 60L, "1");
                    }
                    else
                    {
                        cacher.set_Second_Cacher("IsDomainMember", 60L, "0");
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMember");
                }
            }
            return isMember;
        }

        private static bool IsDomainMemberorg()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return IsDomainMemberorg_Core();
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMemberorg");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.IsDomainMemberorg");
            }
        }

        private static bool IsDomainJoinedLocal(ref bool joined)
        {
            IntPtr nameBuffer = IntPtr.Zero;
            int joinStatus = 0;
            try
            {
                if (NetGetJoinInformation(null, ref nameBuffer, ref joinStatus) == 0)
                {
                    joined = joinStatus == NetSetupDomainName;
                    return true;
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainJoinedLocal");
            }
            finally
            {
                try
                {
                    if (nameBuffer != IntPtr.Zero)
                    {
                        NetApiBufferFree(nameBuffer);
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        private static bool IsDomainMemberorg_Core()
        {
            bool joined = false;
            if (IsDomainJoinedLocal(ref joined))
            {
                return joined;
            }
            try
            {
                return Domain.GetComputerDomain() != null;
            }
            catch (ActiveDirectoryObjectNotFoundException ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMemberorg");
                return false;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMemberorg");
                return false;
            }
        }

        public static bool IsDomainMemberOnline()
        {
            if (!IsDomainMember())
            {
                return false;
            }
            return IsDomainControllerReachable();
        }

        public static bool IsDomainControllerReachable()
        {
            try
            {
                Task<bool> checkTask;
                lock (dcCheckLock)
                {
                    if (dcCheckedUtc != DateTime.MinValue)
                    {
                        double age = (DateTime.UtcNow - dcCheckedUtc).TotalSeconds;
                        if (age >= 0d && age < (dcReachable ? DcReachableCacheSeconds : DcUnreachableCacheSeconds))
                        {
                            return dcReachable;
                        }
                    }
                    if (dcCheckTask == null)
                    {
                        dcCheckTask = Task.Run<bool>(() => CheckAndStoreDcReachable());
                    }
                    if (dcCheckedUtc != DateTime.MinValue && !dcReachable)
                    {
                        return false;
                    }
                    checkTask = dcCheckTask;
                }
                if (checkTask.Wait(DcCheckWaitMilliseconds))
                {
                    return checkTask.Result;
                }
                lock (dcCheckLock)
                {
                    TOTPHelper.WriteLog("DC check still running after " + DcCheckWaitMilliseconds.ToString() + " ms - using last known answer: " + (dcCheckedUtc == DateTime.MinValue ? "not reachable (never checked)" : dcReachable.ToString()), "TokenSerialManager.IsDomainControllerReachable");
                    return dcCheckedUtc != DateTime.MinValue && dcReachable;
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainControllerReachable");
                return false;
            }
        }

        public static void StartDomainControllerCheck()
        {
            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        if (IsDomainMember())
                        {
                            IsDomainControllerReachable();
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        private static bool CheckAndStoreDcReachable()
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool reachable = false;
            string detail = "";
            try
            {
                reachable = DcAnswers(false, ref detail);
                if (!reachable)
                {
                    string rediscoveryDetail = "";
                    reachable = DcAnswers(true, ref rediscoveryDetail);
                    detail = detail + " | rediscovery: " + rediscoveryDetail;
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.CheckAndStoreDcReachable");
                reachable = false;
            }
            finally
            {
                lock (dcCheckLock)
                {
                    dcReachable = reachable;
                    dcCheckedUtc = DateTime.UtcNow;
                    dcCheckTask = null;
                }
            }
            TOTPHelper.WriteLog("DC reachable = " + reachable.ToString() + " (" + sw.ElapsedMilliseconds.ToString() + " ms) " + detail, "TokenSerialManager.CheckAndStoreDcReachable");
            return reachable;
        }

        private static bool DcAnswers(bool forceRediscovery, ref string detail)
        {
            IntPtr infoPtr = IntPtr.Zero;
            try
            {
                int flags = DS_RETURN_DNS_NAME | DS_DIRECTORY_SERVICE_REQUIRED;
                if (forceRediscovery)
                {
                    flags |= DS_FORCE_REDISCOVERY;
                }
                int result = DsGetDcName(null, null, IntPtr.Zero, null, flags, ref infoPtr);
                if (result != 0 || infoPtr == IntPtr.Zero)
                {
                    detail = "DsGetDcName error " + result.ToString();
                    return false;
                }
                DOMAIN_CONTROLLER_INFO info = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(infoPtr, typeof(DOMAIN_CONTROLLER_INFO));
                string dcName = (info.DomainControllerName ?? "").TrimStart('\\').Trim();
                if (dcName == "")
                {
                    detail = "DsGetDcName returned no DC name";
                    return false;
                }
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult connect = client.BeginConnect(dcName, 389, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(DcConnectTimeoutMilliseconds))
                    {
                        detail = "DC " + dcName + " does not answer on port 389 within " + DcConnectTimeoutMilliseconds.ToString() + " ms";
                        return false;
                    }
                    try
                    {
                        client.EndConnect(connect);
                    }
                    catch (Exception ex)
                    {
                        detail = "DC " + dcName + " refused port 389: " + ex.Message;
                        return false;
                    }
                    detail = "DC " + dcName + " answers on port 389";
                    return true;
                }
            }
            catch (Exception ex)
            {
                detail = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            finally
            {
                if (infoPtr != IntPtr.Zero)
                {
                    try
                    {
                        NetApiBufferFree(infoPtr);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public static int ImportDirectory(string DirectoryPath, bool DeleteAfterImport = true, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            int imported = 0;
            if (RunAsDomain == null)
            {
                RunAsDomain = "";
            }
            if (RunAspassword == null)
            {
                RunAspassword = "";
            }
            if (RunAsUsername == null)
            {
                RunAsUsername = "";
            }
            if (DirectoryPath != null && DirectoryPath.Contains("\\") && Directory.Exists(DirectoryPath))
            {
                string[] files = Directory.GetFiles(DirectoryPath, "*.user");
                if (files != null && files.Length > 0)
                {
                    string actionSuffix = "";
                    try
                    {
                        actionSuffix = getLoggoffAction();
                        if (actionSuffix == null)
                        {
                            actionSuffix = "";
                        }
                        if (actionSuffix.Trim() == "1" | actionSuffix.Trim() == "2")
                        {
                            actionSuffix = "_" + actionSuffix;
                        }
                        else
                        {
                            actionSuffix = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                        actionSuffix = "";
                    }
                    foreach (string file in files)
                    {
                        string content = "";
                        try
                        {
                            content = File.ReadAllText(file);
                            if (content != null && content.Trim() != "")
                            {
                                string[] serials = new string[0];
                                string user = Path.GetFileNameWithoutExtension(file);
                                bool isNewUser = false;
                                string existing = "";
                                try
                                {
                                    existing = ReadSerialForUser(user);
                                    if (existing == null)
                                    {
                                        existing = "";
                                    }
                                    if (existing.Trim() != "" && existing.ToLower().Contains("newuser"))
                                    {
                                        isNewUser = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                                }
                                if (isNewUser)
                                {
                                    if (content.Contains(","))
                                    {
                                        serials = content.Split(',');
                                    }
                                    else
                                    {
                                        Array.Resize(ref serials, 1);
                                        serials[0] = content.Trim();
                                    }
                                    if (serials != null && serials.Length > 0)
                                    {
                                        bool allStored = true;
                                        foreach (string item in serials)
                                        {
                                            string serial = item.Trim();
                                            try
                                            {
                                                if (!StoreSerialForUser(user, serial + actionSuffix, RunAsUsername, RunAsDomain, RunAspassword))
                                                {
                                                    allStored = false;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                                                allStored = false;
                                            }
                                        }
                                        if (allStored)
                                        {
                                            imported++;
                                            if (DeleteAfterImport)
                                            {
                                                try
                                                {
                                                    File.Delete(file);
                                                }
                                                catch (Exception ex)
                                                {
                                                    TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                        }
                    }
                }
            }
            return imported;
        }

        private static string getLoggoffAction()
        {
            string highest = "0";
            string cardTokenAction = "0";
            string cpAction = "0";
            try
            {
                cardTokenAction = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", true, false);
                if (cardTokenAction == null)
                {
                    cardTokenAction = "";
                }
                if (cardTokenAction.Trim() == "")
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", true, false, "0");
                }
                if (cardTokenAction.Trim() != "0" & cardTokenAction.Trim() != "1" & cardTokenAction.Trim() != "2")
                {
                    cardTokenAction = "0";
                }
            }
            catch (Exception)
            {
                cardTokenAction = "0";
            }
            try
            {
                cpAction = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false);
                if (cpAction == null)
                {
                    cpAction = "";
                }
                if (cpAction.Trim() == "")
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false, "0");
                }
                if (cpAction.Trim() != "0" & cpAction.Trim() != "1" & cpAction.Trim() != "2")
                {
                    cpAction = "0";
                }
            }
            catch (Exception)
            {
                cpAction = "0";
            }
            try
            {
                if (Conversions.ToInteger(cardTokenAction) > Conversions.ToInteger(highest))
                {
                    highest = cardTokenAction;
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.getLoggoffAction");
            }
            try
            {
                if (Conversions.ToInteger(cpAction) > Conversions.ToInteger(highest))
                {
                    highest = cpAction;
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.getLoggoffAction");
            }
            return highest;
        }

        public static bool StoreSerialForUser(string samAccountName, string serial, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool stored = false;
            try
            {
                if (RunAsUsername == null)
                {
                    RunAsUsername = "";
                }
                if (RunAsDomain == null)
                {
                    RunAsDomain = "";
                }
                if (RunAspassword == null)
                {
                    RunAspassword = "";
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreSerialForUser");
            }
            try
            {
                if (serial == null)
                {
                    serial = "";
                }
                serial = serial.Trim();
                try
                {
                    StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreSerialForUser");
                }
                if (serial != "")
                {
                    if (serial.ToLower() == "clear" | serial.ToLower() == "delete")
                    {
                        clearall(samAccountName);
                    }
                    else
                    {
                        foreach (string part in serial.Split(','))
                        {
                            string item = part ?? "";
                            item = item.Trim();
                            bool ok = false;
                            if (RunAspassword.Trim() != "" & RunAsUsername.Trim() != "" & RunAsDomain.Trim() != "")
                            {
                                ok = StoreSerialForUser_AsOtherUser(samAccountName, item, RunAsUsername, RunAsDomain, RunAspassword);
                                if (!ok)
                                {
                                    ok = Store_SerialForUser(samAccountName, item);
                                }
                            }
                            else
                            {
                                ok = Store_SerialForUser(samAccountName, item);
                            }
                            if (ok)
                            {
                                stored = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreSerialForUser");
            }
            try
            {
                if (stored)
                {
                    string current = ReadSerialForUser(samAccountName);
                    if (current == null)
                    {
                        current = "";
                        stored = false;
                    }
                    if (current.Trim() == "")
                    {
                        stored = false;
                    }
                    if (stored)
                    {
                        string expected = serial.Replace(PREFIX, "");
                        if (expected.Contains("_"))
                        {
                            expected = expected.Split('_')[0];
                        }
                        stored = current.Contains(expected);
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreSerialForUser");
                stored = false;
            }
            return stored;
        }

        private static byte[] Utf8BytesOrEmpty(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new byte[0];
            }
            return Encoding.UTF8.GetBytes(value);
        }

        public static string Utf8StringOrEmpty(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return "";
            }
            return Encoding.UTF8.GetString(bytes);
        }

        public static string ToBase64OrEmpty(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }
            return Convert.ToBase64String(bytes);
        }

        public static byte[] FromBase64OrEmpty(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64))
            {
                return new byte[0];
            }
            return Convert.FromBase64String(base64);
        }

        public static string EncryptUserData(string Data, string LogonName, string usersecret = "")
        {
            byte[] plain = Utf8BytesOrEmpty(Data);
            string useDomainDpapi = "0";
            try
            {
                useDomainDpapi = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\UseDomainDPAPI", true, false);
                if (useDomainDpapi == null)
                {
                    useDomainDpapi = "";
                }
                if (useDomainDpapi != "1" & useDomainDpapi != "0")
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\UseDomainDPAPI", true, true, "0");
                    useDomainDpapi = "0";
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.EncryptUserData");
                useDomainDpapi = "0";
            }
            if (usersecret.Trim() != "")
            {
                plain = PlainHelper.AES_EncryptBA(plain, usersecret);
            }
            byte[] encrypted = new byte[0];
            try
            {
                encrypted = PlainHelper.AES_EncryptBA(plain, UserDataKey);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.EncryptUserData");
                encrypted = plain;
            }
            byte[] result = new byte[0];
            if (useDomainDpapi == "1")
            {
                try
                {
                    result = DpapiNgDomain.ProtectForUserAndDomainComputers(LogonName, encrypted);
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.EncryptUserData");
                    result = encrypted;
                }
            }
            else
            {
                result = encrypted;
            }
            return ToBase64OrEmpty(result);
        }

        public static string DecryptUserData(string Data, string usersecret = "", bool SkipDPAPI = false)
        {
            byte[] raw = FromBase64OrEmpty(Data);
            byte[] unprotected = new byte[0];
            if (SkipDPAPI)
            {
                unprotected = raw;
            }
            else
            {
                try
                {
                    unprotected = DpapiNgDomain.Unprotect(raw);
                    if (unprotected == null)
                    {
                        unprotected = raw;
                    }
                    else if (unprotected.Length < 2)
                    {
                        unprotected = raw;
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.DecryptUserData");
                    unprotected = raw;
                }
            }
            byte[] decrypted = new byte[0];
            try
            {
                decrypted = PlainHelper.AES_DecryptBA(unprotected, UserDataKey);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.DecryptUserData");
                decrypted = unprotected;
            }
            byte[] result = new byte[0];
            if (usersecret.Trim() != "")
            {
                try
                {
                    result = PlainHelper.AES_DecryptBA(decrypted, usersecret);
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.DecryptUserData");
                    result = new byte[0];
                }
            }
            else
            {
                result = decrypted;
            }
            return Utf8StringOrEmpty(result);
        }

        public static bool StoreDataForUser(string samAccountName, string data, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool stored = false;
            string originalData = data;
            try
            {
                if (RunAsUsername == null)
                {
                    RunAsUsername = "";
                }
                if (RunAsDomain == null)
                {
                    RunAsDomain = "";
                }
                if (RunAspassword == null)
                {
                    RunAspassword = "";
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
            }
            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
            }
            try
            {
                if (data == null)
                {
                    data = "";
                }
                data = data.Trim();
                if (data != "")
                {
                    try
                    {
                        StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
                    }
                    if (data.ToLower() == "clear" | data.ToLower() == "delete")
                    {
                        clearDataall(samAccountName);
                    }
                    else
                    {
                        data = EncryptUserData(data, samAccountName, samAccountName.ToLower().Trim());
                        bool ok = false;
                        if (RunAspassword.Trim() != "" & RunAsUsername.Trim() != "" & RunAsDomain.Trim() != "")
                        {
                            ok = StoreDataForUser_AsOtherUser(samAccountName, data, RunAsUsername, RunAsDomain, RunAspassword);
                            if (!ok)
                            {
                                ok = Store_DataForUser(samAccountName, data);
                            }
                        }
                        else
                        {
                            ok = Store_DataForUser(samAccountName, data);
                        }
                        if (ok)
                        {
                            stored = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
            }
            try
            {
                if (stored)
                {
                    string current = ReadDataForUser(samAccountName);
                    if (current == null)
                    {
                        current = "";
                        stored = false;
                    }
                    if (current.Trim() == "")
                    {
                        stored = false;
                    }
                    if (stored)
                    {
                        string expected = originalData;
                        stored = current.Contains(expected);
                        if (!stored)
                        {
                            expected = expected.Replace(encPREFIX, "");
                            stored = current.Contains(expected);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
                stored = false;
            }
            return stored;
        }

        private static string GetTOTPUserSecret(string samAccountName)
        {
            string secret = GetSHA256Hash(samAccountName.ToLower().Trim() + TotpSalt1);
            secret = GetSHA256Hash(secret + TotpSalt2);
            secret = GetSHA256Hash(secret + TotpSalt3);
            return secret;
        }

        public static bool StoreTOTPForUser(string samAccountName, string data, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool stored = false;
            string originalData = data;
            string userSecret = "";
            try
            {
                if (RunAsUsername == null)
                {
                    RunAsUsername = "";
                }
                if (RunAsDomain == null)
                {
                    RunAsDomain = "";
                }
                if (RunAspassword == null)
                {
                    RunAspassword = "";
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
            }
            try
            {
                userSecret = GetTOTPUserSecret(samAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
            }
            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
            }
            try
            {
                if (data == null)
                {
                    data = "";
                }
                data = data.Trim();
                if (data != "")
                {
                    try
                    {
                        StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
                    }
                    if (data.ToLower() == "clear" | data.ToLower() == "delete")
                    {
                        clearDataall(samAccountName, totpPREFIX);
                    }
                    else
                    {
                        data = EncryptUserData(data, samAccountName, userSecret);
                        bool ok = false;
                        if (RunAspassword.Trim() != "" & RunAsUsername.Trim() != "" & RunAsDomain.Trim() != "")
                        {
                            ok = StoreTOTPForUser_AsOtherUser(samAccountName, data, RunAsUsername, RunAsDomain, RunAspassword);
                            if (!ok)
                            {
                                ok = Store_TOTPForUser(samAccountName, data);
                            }
                        }
                        else
                        {
                            ok = Store_TOTPForUser(samAccountName, data);
                        }
                        if (ok)
                        {
                            stored = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
            }
            try
            {
                if (stored)
                {
                    string current = ReadTOTPForUser(samAccountName);
                    if (current == null)
                    {
                        current = "";
                        stored = false;
                    }
                    if (current.Trim() == "")
                    {
                        stored = false;
                    }
                    if (stored)
                    {
                        string expected = originalData;
                        stored = current.Contains(expected);
                        if (!stored)
                        {
                            expected = expected.Replace(totpPREFIX, "");
                            stored = current.Contains(expected);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
                stored = false;
            }
            return stored;
        }

        private static string StripDomain(string samAccountName)
        {
            if (samAccountName.Contains("\\"))
            {
                samAccountName = samAccountName.Split('\\')[1];
            }
            if (samAccountName.Contains("@"))
            {
                samAccountName = samAccountName.Split('@')[0];
            }
            return samAccountName;
        }

        public static void clearall(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                clearall_Core(samAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.clearall");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.clearall");
            }
        }

        private static void clearall_Core(string samAccountName)
        {
            try
            {
                if (IsDomainMemberOnline())
                {
                    samAccountName = StripDomain(samAccountName);
                    DirectoryEntry entry = GetUserEntry(samAccountName);
                    if (entry != null)
                    {
                        PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                        List<object> toRemove = new List<object>();
                        try
                        {
                            foreach (object value in values)
                            {
                                if (value.ToString().StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    toRemove.Add(value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TOTPHelper.LogAdError(ex, "TokenSerialManager.clearall");
                        }
                        try
                        {
                            if (toRemove != null && toRemove.Count > 0)
                            {
                                foreach (object value in toRemove)
                                {
                                    values.Remove(value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TOTPHelper.LogAdError(ex, "TokenSerialManager.clearall");
                        }
                        entry.CommitChanges();
                        entry.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.clearall");
            }
        }

        public static void RemoveSerialNumber(string samAccountName, string SerialNumber)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                RemoveSerialNumber_Core(samAccountName, SerialNumber);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.RemoveSerialNumber");
            }
        }

        private static void RemoveSerialNumber_Core(string samAccountName, string SerialNumber)
        {
            try
            {
                if (IsDomainMemberOnline())
                {
                    samAccountName = StripDomain(samAccountName);
                    DirectoryEntry entry = GetUserEntry(samAccountName);
                    if (entry != null)
                    {
                        PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                        List<object> toRemove = new List<object>();
                        try
                        {
                            foreach (object value in values)
                            {
                                if (value.ToString().StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    string stored = value.ToString();
                                    try
                                    {
                                        stored = stored.Replace(PREFIX, "").Trim();
                                    }
                                    catch (Exception ex)
                                    {
                                        TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
                                    }
                                    if (stored != "" && stored.Trim().ToLower().StartsWith(SerialNumber.Trim().ToLower()))
                                    {
                                        toRemove.Add(value);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
                        }
                        try
                        {
                            if (toRemove != null && toRemove.Count > 0)
                            {
                                foreach (object value in toRemove)
                                {
                                    values.Remove(value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
                        }
                        entry.CommitChanges();
                        entry.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
            }
        }

        public static void clearDataall(string samAccountName, string prefix = encPREFIX)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                clearDataall_Core(samAccountName, prefix);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.clearDataall");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.clearDataall");
            }
        }

        private static void clearDataall_Core(string samAccountName, string prefix)
        {
            try
            {
                if (IsDomainMemberOnline())
                {
                    samAccountName = StripDomain(samAccountName);
                    DirectoryEntry entry = GetUserEntry(samAccountName);
                    if (entry != null)
                    {
                        PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                        List<object> toRemove = new List<object>();
                        try
                        {
                            foreach (object value in values)
                            {
                                if (value.ToString().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                {
                                    toRemove.Add(value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TOTPHelper.LogAdError(ex, "TokenSerialManager.clearDataall");
                        }
                        try
                        {
                            if (toRemove != null && toRemove.Count > 0)
                            {
                                foreach (object value in toRemove)
                                {
                                    values.Remove(value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TOTPHelper.LogAdError(ex, "TokenSerialManager.clearDataall");
                        }
                        entry.CommitChanges();
                        entry.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.clearDataall");
            }
        }

        private static bool StoreSerialForUser_AsOtherUser(string samAccountName, string serial, string runAsUser, string runAsDomain, string runAsPassword)
        {
            try
            {
                return ImpersonationHelper.RunAsUser<bool>(runAsUser, runAsDomain, runAsPassword, () => Store_SerialForUser(samAccountName, serial));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool StoreDataForUser_AsOtherUser(string samAccountName, string data, string runAsUser, string runAsDomain, string runAsPassword)
        {
            try
            {
                return ImpersonationHelper.RunAsUser<bool>(runAsUser, runAsDomain, runAsPassword, () => Store_DataForUser(samAccountName, data));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool StoreTOTPForUser_AsOtherUser(string samAccountName, string data, string runAsUser, string runAsDomain, string runAsPassword)
        {
            try
            {
                return ImpersonationHelper.RunAsUser<bool>(runAsUser, runAsDomain, runAsPassword, () => Store_TOTPForUser(samAccountName, data));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool Store_SerialForUser(string samAccountName, string serial)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return Store_SerialForUser_Core(samAccountName, serial);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_SerialForUser");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.Store_SerialForUser");
            }
        }

        private static bool Store_SerialForUser_Core(string samAccountName, string serial)
        {
            try
            {
                if (!IsDomainMemberOnline())
                {
                    return false;
                }
                if (serial == null)
                {
                    serial = "";
                }
                if (serial.Trim() == "")
                {
                    return false;
                }
                serial = serial.Trim();
                samAccountName = StripDomain(samAccountName);
                DirectoryEntry entry = GetUserEntry(samAccountName);
                if (entry == null)
                {
                    return false;
                }
                PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                List<object> toRemove = new List<object>();
                string baseSerial = serial;
                if (baseSerial.Contains("_"))
                {
                    baseSerial = baseSerial.Split('_')[0];
                }
                try
                {
                    foreach (object value in values)
                    {
                        if (value.ToString().StartsWith(PREFIX + baseSerial, StringComparison.OrdinalIgnoreCase))
                        {
                            toRemove.Add(value);
                        }
                        else if (value.ToString().StartsWith("mitetia_nocard", StringComparison.OrdinalIgnoreCase))
                        {
                            toRemove.Add(value);
                        }
                        else if (value.ToString().StartsWith("mitetia_newuser", StringComparison.OrdinalIgnoreCase))
                        {
                            toRemove.Add(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_SerialForUser");
                }
                try
                {
                    if (toRemove != null && toRemove.Count > 0)
                    {
                        foreach (object value in toRemove)
                        {
                            values.Remove(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_SerialForUser");
                }
                values.Add(PREFIX + serial);
                entry.CommitChanges();
                entry.Close();
                return true;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_SerialForUser");
                return false;
            }
        }

        private static bool Store_DataForUser(string samAccountName, string data)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return Store_DataForUser_Core(samAccountName, data);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.Store_DataForUser");
            }
        }

        private static bool Store_DataForUser_Core(string samAccountName, string data)
        {
            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
            }
            try
            {
                if (!IsDomainMemberOnline())
                {
                    return false;
                }
                if (data == null)
                {
                    data = "";
                }
                if (data.Trim() == "")
                {
                    return false;
                }
                data = data.Trim();
                samAccountName = StripDomain(samAccountName);
                DirectoryEntry entry = GetUserEntry(samAccountName);
                if (entry == null)
                {
                    return false;
                }
                PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                List<object> toRemove = new List<object>();
                try
                {
                    foreach (object value in values)
                    {
                        if (value.ToString().StartsWith(encPREFIX, StringComparison.OrdinalIgnoreCase))
                        {
                            toRemove.Add(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
                }
                try
                {
                    if (toRemove != null && toRemove.Count > 0)
                    {
                        foreach (object value in toRemove)
                        {
                            values.Remove(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
                }
                values.Add(encPREFIX + data);
                entry.CommitChanges();
                entry.Close();
                return true;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
                return false;
            }
        }

        private static bool Store_TOTPForUser(string samAccountName, string data)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return Store_TOTPForUser_Core(samAccountName, data);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.Store_TOTPForUser");
            }
        }

        private static bool Store_TOTPForUser_Core(string samAccountName, string data)
        {
            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
            }
            try
            {
                if (!IsDomainMemberOnline())
                {
                    return false;
                }
                if (data == null)
                {
                    data = "";
                }
                if (data.Trim() == "")
                {
                    return false;
                }
                data = data.Trim();
                samAccountName = StripDomain(samAccountName);
                DirectoryEntry entry = GetUserEntry(samAccountName);
                if (entry == null)
                {
                    return false;
                }
                PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                List<object> toRemove = new List<object>();
                try
                {
                    foreach (object value in values)
                    {
                        if (value.ToString().StartsWith(totpPREFIX, StringComparison.OrdinalIgnoreCase))
                        {
                            toRemove.Add(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
                }
                try
                {
                    if (toRemove != null && toRemove.Count > 0)
                    {
                        foreach (object value in toRemove)
                        {
                            values.Remove(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
                }
                values.Add(totpPREFIX + data);
                entry.CommitChanges();
                entry.Close();
                return true;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
                return false;
            }
        }

        public static string FindBaseMatch(string csvList, string serial, ref string actionString)
        {
            string[] entries = csvList.Split(',');
            try
            {
                foreach (string entry in entries)
                {
                    string baseSerial = entry;
                    string action = "0";
                    actionString = "0";
                    if (entry.Contains("_"))
                    {
                        string[] parts = entry.Split('_');
                        baseSerial = parts[0];
                        action = parts[1];
                    }
                    if (string.Equals(baseSerial, serial, StringComparison.OrdinalIgnoreCase))
                    {
                        actionString = action;
                        return baseSerial;
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.FindBaseMatch");
            }
            actionString = "0";
            return "";
        }

        public static string ReadSerialForUser(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return ReadSerialForUser_Core(samAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadSerialForUser");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadSerialForUser");
            }
        }

        private static string ReadSerialForUser_Core(string samAccountName)
        {
            try
            {
                string serials = "";
                if (IsDomainMemberOnline())
                {
                    if (samAccountName == null)
                    {
                        samAccountName = "";
                    }
                    if (samAccountName.Trim() != "")
                    {
                        samAccountName = StripDomain(samAccountName.Trim());
                        DirectoryEntry entry = GetUserEntry(samAccountName);
                        if (entry == null)
                        {
                            return null;
                        }
                        PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                        foreach (object value in values)
                        {
                            string stored = value.ToString();
                            if (stored.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                if (serials.Trim() == "")
                                {
                                    serials = stored.Substring(PREFIX.Length);
                                }
                                else
                                {
                                    serials = serials + "," + stored.Substring(PREFIX.Length);
                                }
                            }
                        }
                        entry.Close();
                    }
                }
                if (serials == null)
                {
                    serials = "";
                }
                return serials;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadSerialForUser");
                return "";
            }
        }

        public static string ReadDataForUser(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return ReadDataForUser_Core(samAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadDataForUser");
            }
        }

        private static string ReadDataForUser_Core(string samAccountName)
        {
            try
            {
                string data = "";
                bool fromCache = false;
                if (IsDomainMemberOnline())
                {
                    if (samAccountName == null)
                    {
                        samAccountName = "";
                    }
                    if (samAccountName.Trim() != "")
                    {
                        samAccountName = StripDomain(samAccountName.Trim());
                        DirectoryEntry entry = GetUserEntry(samAccountName);
                        if (entry == null)
                        {
                            return null;
                        }
                        PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                        foreach (object value in values)
                        {
                            string stored = value.ToString();
                            if (stored.StartsWith(encPREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                if (data.Trim() == "")
                                {
                                    data = stored.Substring(encPREFIX.Length);
                                }
                                else
                                {
                                    data = data + "," + stored.Substring(encPREFIX.Length);
                                }
                            }
                        }
                        entry.Close();
                    }
                }
                if (data == null)
                {
                    data = "";
                }
                if (data != "")
                {
                    string encrypted = data;
                    try
                    {
                        data = DecryptUserData(encrypted, samAccountName.ToLower().Trim(), false);
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                        data = "";
                    }
                    try
                    {
                        if (data == null)
                        {
                            data = "";
                        }
                        if (data == "")
                        {
                            data = DecryptUserData(encrypted, samAccountName.ToLower().Trim(), true);
                        }
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                        data = "";
                    }
                    try
                    {
                        if (data == null)
                        {
                            data = "";
                        }
                        if (data.Trim() == "")
                        {
                            string cached = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false);
                            if (cached != null && cached.Trim() != "")
                            {
                                byte[] protectedBytes = FromBase64OrEmpty(cached);
                                if (protectedBytes != null && protectedBytes.Length > 0)
                                {
                                    byte[] plainBytes = DpapiNgLocalSystemOnly.UnprotectForLocalSystem(protectedBytes);
                                    if (plainBytes != null && plainBytes.Length > 0)
                                    {
                                        string cachedData = Encoding.UTF8.GetString(plainBytes);
                                        if (cachedData != null && cachedData.Contains("{") && cachedData.Contains("}"))
                                        {
                                            data = cachedData;
                                            fromCache = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                    }
                }
                try
                {
                    if (!fromCache && data != null && data.Trim() != "" && data.Contains("{") && data.Contains("}"))
                    {
                        byte[] plainBytes = Encoding.UTF8.GetBytes(data);
                        if (plainBytes != null && plainBytes.Length > 0)
                        {
                            byte[] protectedBytes = DpapiNgLocalSystemOnly.ProtectForLocalSystem(plainBytes);
                            if (protectedBytes != null && protectedBytes.Length > 0)
                            {
                                string encoded = ToBase64OrEmpty(protectedBytes);
                                if (encoded != null && encoded.Trim() != "")
                                {
                                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false, encoded);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                }
                return data;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                return "";
            }
        }

        public static string GetSHA256Hash(string input)
        {
            if (input == null)
            {
                input = "";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
            byte[] hash = sha.ComputeHash(bytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static string ReadTOTPForUser(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return ReadTOTPForUser_Core(samAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadTOTPForUser");
            }
        }

        private static string ReadTOTPForUser_Core(string samAccountName)
        {
            try
            {
                string data = "";
                bool fromCache = false;
                if (IsDomainMemberOnline())
                {
                    if (samAccountName == null)
                    {
                        samAccountName = "";
                    }
                    if (samAccountName.Trim() != "")
                    {
                        samAccountName = StripDomain(samAccountName.Trim());
                        DirectoryEntry entry = GetUserEntry(samAccountName);
                        if (entry == null)
                        {
                            return null;
                        }
                        PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                        foreach (object value in values)
                        {
                            string stored = value.ToString();
                            if (stored.StartsWith(totpPREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                if (data.Trim() == "")
                                {
                                    data = stored.Substring(totpPREFIX.Length);
                                }
                                else
                                {
                                    data = data + "," + stored.Substring(totpPREFIX.Length);
                                }
                            }
                        }
                        entry.Close();
                    }
                }
                if (data == null)
                {
                    data = "";
                }
                if (data != "")
                {
                    string encrypted = data;
                    string userSecret = "";
                    try
                    {
                        userSecret = GetTOTPUserSecret(samAccountName);
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                    }
                    try
                    {
                        data = DecryptUserData(encrypted, userSecret, false);
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                        data = "";
                    }
                    try
                    {
                        if (data == null)
                        {
                            data = "";
                        }
                        if (data == "")
                        {
                            data = DecryptUserData(encrypted, samAccountName.ToLower().Trim(), true);
                        }
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                        data = "";
                    }
                    try
                    {
                        if (data == null)
                        {
                            data = "";
                        }
                        if (data.Trim() == "")
                        {
                            string cached = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false);
                            if (cached != null && cached.Trim() != "")
                            {
                                byte[] protectedBytes = FromBase64OrEmpty(cached);
                                if (protectedBytes != null && protectedBytes.Length > 0)
                                {
                                    byte[] plainBytes = DpapiNgLocalSystemOnly.UnprotectForLocalSystem(protectedBytes);
                                    if (plainBytes != null && plainBytes.Length > 0)
                                    {
                                        string cachedData = Encoding.UTF8.GetString(plainBytes);
                                        if (cachedData != null && cachedData.Contains("{") && cachedData.Contains("}"))
                                        {
                                            data = cachedData;
                                            fromCache = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                    }
                }
                try
                {
                    if (!fromCache && data != null && data.Trim() != "" && data.Contains("{") && data.Contains("}"))
                    {
                        byte[] plainBytes = Encoding.UTF8.GetBytes(data);
                        if (plainBytes != null && plainBytes.Length > 0)
                        {
                            byte[] protectedBytes = DpapiNgLocalSystemOnly.ProtectForLocalSystem(plainBytes);
                            if (protectedBytes != null && protectedBytes.Length > 0)
                            {
                                string encoded = ToBase64OrEmpty(protectedBytes);
                                if (encoded != null && encoded.Trim() != "")
                                {
                                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false, encoded);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                }
                return data;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                return "";
            }
        }

        public static bool HasUserThisSerial(string samAccountName, string serial)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return HasUserThisSerial_Core(samAccountName, serial);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.HasUserThisSerial");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.HasUserThisSerial");
            }
        }

        private static bool HasUserThisSerial_Core(string samAccountName, string serial)
        {
            try
            {
                bool found = false;
                if (IsDomainMemberOnline())
                {
                    if (serial == null)
                    {
                        serial = "";
                    }
                    serial = serial.Trim();
                    if (serial != "")
                    {
                        if (samAccountName == null)
                        {
                            samAccountName = "";
                        }
                        if (samAccountName.Trim() != "")
                        {
                            samAccountName = StripDomain(samAccountName.Trim());
                            DirectoryEntry entry = GetUserEntry(samAccountName);
                            if (entry == null)
                            {
                                return false;
                            }
                            PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                            foreach (object value in values)
                            {
                                string stored = value.ToString();
                                string baseSerial = serial;
                                if (baseSerial.Contains("_"))
                                {
                                    baseSerial = baseSerial.Split('_')[0];
                                }
                                if (stored.StartsWith(PREFIX + baseSerial, StringComparison.OrdinalIgnoreCase))
                                {
                                    found = true;
                                    break;
                                }
                            }
                            entry.Close();
                        }
                    }
                }
                return found;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.HasUserThisSerial");
                return false;
            }
        }

        public static string ReadSerialForUserWithoutAction(string samAccountName, ref string ActionString)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return ReadSerialForUserWithoutAction_Core(samAccountName, ref ActionString);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadSerialForUserWithoutAction");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadSerialForUserWithoutAction");
            }
        }

        private static string ReadSerialForUserWithoutAction_Core(string samAccountName, ref string ActionString)
        {
            try
            {
                string serial = "";
                if (IsDomainMemberOnline())
                {
                    samAccountName = StripDomain(samAccountName);
                    DirectoryEntry entry = GetUserEntry(samAccountName);
                    if (entry == null)
                    {
                        return null;
                    }
                    PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                    foreach (object value in values)
                    {
                        string stored = value.ToString();
                        if (stored.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                        {
                            serial = stored.Substring(PREFIX.Length);
                        }
                    }
                    entry.Close();
                }
                ActionString = "0";
                if (serial == null)
                {
                    serial = "";
                }
                if (serial.Contains("_"))
                {
                    ActionString = serial.Split('_')[1];
                    serial = serial.Split('_')[0];
                }
                return serial;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadSerialForUserWithoutAction");
                return "";
            }
        }

        public static List<string> FindUsersBySerial(string serial)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return FindUsersBySerial_Core(serial);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.FindUsersBySerial");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.FindUsersBySerial");
            }
        }

        private static List<string> FindUsersBySerial_Core(string serial)
        {
            List<string> users = new List<string>();
            try
            {
                if (IsDomainMemberOnline())
                {
                    using DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                    string namingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                    using DirectoryEntry root = new DirectoryEntry("LDAP://" + namingContext);
                    using DirectorySearcher searcher = new DirectorySearcher(root);
                    searcher.Filter = string.Format("(&(objectClass=user)({0}={1}{2}*))", ATTRIBUTE_NAME, PREFIX, AdLdapFilterEscaping.LdapEscape(serial));
                    searcher.PropertiesToLoad.Add("sAMAccountName");
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            if (result.Properties.Contains("sAMAccountName"))
                            {
                                users.Add(result.Properties["sAMAccountName"][0].ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.FindUsersBySerial");
            }
            return users;
        }

        public static bool DidAction(string User)
        {
            bool didAction = false;
            string userKey = "";
            string userName = User;
            string domain = "";
            string serial = "";
            string action = "";
            if (User == null)
            {
                User = "";
            }
            try
            {
                domain = Environment.UserDomainName;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.DidAction");
            }
            try
            {
                User = StripDomain(User);
                userName = User;
                if (domain.Trim() == "" | domain.Trim() == ".")
                {
                    userKey = userName;
                }
                else
                {
                    userKey = userName + "@" + domain;
                }
                try
                {
                    serial = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + userKey + "\\serial", true, false);
                    if (serial == null)
                    {
                        serial = "";
                    }
                    if (serial.Trim() != "")
                    {
                        action = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + userKey + "\\Action", true, false);
                        if (action == null)
                        {
                            action = "";
                        }
                        if (action.Trim() != "")
                        {
                            didAction = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.DidAction");
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.DidAction");
            }
            return didAction;
        }

        public static void DoAction(string User, string Serial, string action)
        {
            if (action == null)
            {
                action = "0";
            }
            if (action.Trim() == "")
            {
                action = "0";
            }
            if (User == null)
            {
                User = "";
            }
            try
            {
                User = StripDomain(User);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
            }
            string cpAction = "";
            string cardTokenAction = "";
            try
            {
                cpAction = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false);
                if (cpAction == null)
                {
                    cpAction = "0";
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                cpAction = "0";
            }
            try
            {
                cardTokenAction = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", true, false);
                if (cardTokenAction == null)
                {
                    cardTokenAction = "0";
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                cardTokenAction = "0";
            }
            try
            {
                action = GetHighestNumericString(cpAction, cardTokenAction, action);
                if (action == null)
                {
                    action = "0";
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                action = "0";
            }
            if (action != "" && (action == "0" | action == "1" | action == "2"))
            {
                try
                {
                    string userKey = "";
                    string userName = User;
                    string domain = Environment.UserDomainName;
                    string timestamp = PlainHelper.Get_Seconds(DateAndTime.Now).ToString();
                    if (domain.Trim() == "" | domain.Trim() == ".")
                    {
                        userKey = userName;
                    }
                    else
                    {
                        userKey = userName + "@" + domain;
                    }
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + userKey + "\\serial", true, false, Serial.Trim());
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + userKey + "\\Action", true, false, action);
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + userKey + "\\ts", true, false, timestamp);
                    try
                    {
                        cleaner.CleanAllExceptNFC(ref userKey);
                    }
                    catch (Exception ex)
                    {
                        TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                    }
                }
                catch (Exception ex)
                {
                    TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                }
            }
        }

        private static string GetHighestNumericString(string cpAction, string cardTokenAction, string action)
        {
            int parsed = 0;
            int first = int.TryParse(cpAction, out parsed) ? Convert.ToInt32(cpAction) : 0;
            int second = int.TryParse(cardTokenAction, out parsed) ? Convert.ToInt32(cardTokenAction) : 0;
            int third = int.TryParse(action, out parsed) ? Convert.ToInt32(action) : 0;
            return Math.Max(first, Math.Max(second, third)).ToString();
        }

        public static string FindUniqueUser(string serialNumber)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return FindUniqueUser_Core(serialNumber);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.FindUniqueUser");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.FindUniqueUser");
            }
        }

        private static string FindUniqueUser_Core(string serialNumber)
        {
            try
            {
                string user = "";
                if (IsDomainMemberOnline())
                {
                    using DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                    string namingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                    using DirectoryEntry root = new DirectoryEntry("LDAP://" + namingContext);
                    using DirectorySearcher searcher = new DirectorySearcher(root);
                    searcher.Filter = string.Format("(&(objectClass=user)({0}={1}{2}*))", ATTRIBUTE_NAME, PREFIX, AdLdapFilterEscaping.LdapEscape(serialNumber));
                    searcher.PropertiesToLoad.Add("sAMAccountName");
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        if (results.Count == 1)
                        {
                            SearchResult result = results[0];
                            if (result.Properties.Contains("sAMAccountName"))
                            {
                                user = result.Properties["sAMAccountName"][0].ToString();
                            }
                        }
                    }
                }
                return user;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.FindUniqueUser");
                return "";
            }
        }

        private static DirectoryEntry GetUserEntry(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return GetUserEntry_Core(samAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.GetUserEntry");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.GetUserEntry");
            }
        }

        private static DirectoryEntry GetUserEntry_Core(string samAccountName)
        {
            DirectoryEntry userEntry = null;
            try
            {
                if (IsDomainMemberOnline())
                {
                    samAccountName = StripDomain(samAccountName);
                    using DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                    string namingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                    using DirectoryEntry root = new DirectoryEntry("LDAP://" + namingContext);
                    using DirectorySearcher searcher = new DirectorySearcher(root)
                    {
                        Filter = string.Format("(sAMAccountName={0})", AdLdapFilterEscaping.LdapEscape(samAccountName)),
                        SearchScope = SearchScope.Subtree,
                        PropertiesToLoad = { "distinguishedName" }
                    };
                    SearchResult result = searcher.FindOne();
                    if (result != null)
                    {
                        string dn = result.Properties["distinguishedName"][0].ToString();
                        userEntry = new DirectoryEntry("LDAP://" + dn);
                    }
                }
                return userEntry;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.GetUserEntry");
                return null;
            }
        }

        public static DirectoryEntry ReadUserEntry(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return ReadUserEntry_Core(samAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadUserEntry");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadUserEntry");
            }
        }

        private static DirectoryEntry ReadUserEntry_Core(string samAccountName)
        {
            try
            {
                if (samAccountName == null)
                {
                    samAccountName = "";
                }
                samAccountName = samAccountName.Trim();
                if (samAccountName != "")
                {
                    samAccountName = StripDomain(samAccountName);
                    using DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                    string namingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                    using DirectoryEntry root = new DirectoryEntry("LDAP://" + namingContext);
                    using DirectorySearcher searcher = new DirectorySearcher(root)
                    {
                        Filter = string.Format("(sAMAccountName={0})", AdLdapFilterEscaping.LdapEscape(samAccountName)),
                        SearchScope = SearchScope.Subtree,
                        PropertiesToLoad = { "distinguishedName" }
                    };
                    SearchResult result = searcher.FindOne();
                    if (result != null)
                    {
                        string dn = result.Properties["distinguishedName"][0].ToString();
                        return new DirectoryEntry("LDAP://" + dn);
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadUserEntry");
                return null;
            }
            return null;
        }

        public static bool CanWriteUserAttribute(string testSamAccountName = "")
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return CanWriteUserAttribute_Core(testSamAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.CanWriteUserAttribute");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "TokenSerialManager.CanWriteUserAttribute");
            }
        }

        private static bool CanWriteUserAttribute_Core(string testSamAccountName = "")
        {
            try
            {
                if (testSamAccountName == null)
                {
                    testSamAccountName = "";
                }
                testSamAccountName = testSamAccountName.Trim();
                if (testSamAccountName == "")
                {
                    testSamAccountName = Environment.UserName;
                }
                testSamAccountName = StripDomain(testSamAccountName);
                DirectoryEntry entry = ReadUserEntry(testSamAccountName);
                if (entry == null)
                {
                    return false;
                }
                PropertyValueCollection values = entry.Properties[ATTRIBUTE_NAME];
                values.Add("mitetia_TEST_PERMISSION");
                entry.CommitChanges();
                values.Remove("mitetia_TEST_PERMISSION");
                entry.CommitChanges();
                entry.Close();
                return true;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "TokenSerialManager.CanWriteUserAttribute");
                return false;
            }
        }

        #endregion
    }
}
