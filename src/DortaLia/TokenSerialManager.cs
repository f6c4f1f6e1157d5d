using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal class TokenSerialManager
    {
        private const string ATTRIBUTE_NAME = "altSecurityIdentities";
        private const string PREFIX = "mitetia_";
        private const string encPREFIX = "selravio_";
        private const string totpPREFIX = "worker_";

        private const int DcReachableCacheSeconds = 300;
        private const int DcUnreachableCacheSeconds = 30;
        private const int DcCheckWaitMilliseconds = 3000;
        private const int DcConnectTimeoutMilliseconds = 1500;

        private const int DS_FORCE_REDISCOVERY = 1;
        private const int DS_DIRECTORY_SERVICE_REQUIRED = 16;
        private const int DS_RETURN_DNS_NAME = 1073741824;

        private const int NetSetupDomainName = 3;

        [DllImport("Netapi32.dll", EntryPoint = "NetGetJoinInformation", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string lpServer, ref IntPtr lpNameBuffer, ref int bufferType);

        [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        [DllImport("Netapi32.dll", EntryPoint = "DsGetDcNameW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid, string siteName, int flags, ref IntPtr domainControllerInfo);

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

        private static readonly object dcCheckLock = new object();
        private static bool dcReachable = false;
        private static DateTime dcCheckedUtc = DateTime.MinValue;
        private static Task<bool> dcCheckTask = null;

        public static string DomainName()
        {
            Stopwatch sw = Stopwatch.StartNew();
            string result;
            try
            {
                result = TokenSerialManager.DomainName_Core();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DomainName");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.DomainName");
            }
            return result;
        }

        private static string DomainName_Core()
        {
            string name = "";
            if (TokenSerialManager.IsDomainMemberOnline())
            {
                try
                {
                    Domain computerDomain = Domain.GetComputerDomain();
                    if (computerDomain != null)
                    {
                        name = computerDomain.Name.Trim().ToLower();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DomainName");
                    name = "";
                    ProjectData.ClearProjectError();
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
            if (string.Compare(samAccountName.Trim(), "", false) != 0 & TokenSerialManager.IsDomainMemberOnline())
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
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StartEnsureDomainComputersCanReadAltSecurityIdentities");
                        cached = "";
                        ProjectData.ClearProjectError();
                    }
                    if (string.Compare(cached.Trim(), "1", false) != 0)
                    {
                        Task.Run(delegate ()
                        {
                            try
                            {
                                cacher.set_Second_Cacher(cacheKey, 60L, "1");
                                AdPermissionHelper.EnsureDomainComputersCanReadAltSecurityIdentitiesBySamAccountName(samAccountName);
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StartEnsureDomainComputersCanReadAltSecurityIdentities");
                                ProjectData.ClearProjectError();
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
        }

        public static bool IsDomainMember()
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool result;
            try
            {
                result = TokenSerialManager.IsDomainMember_Core();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMember");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.IsDomainMember");
            }
            return result;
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
                if (string.Compare(cached, "1", false) == 0)
                {
                    isMember = true;
                    fromCache = true;
                }
                else if (string.Compare(cached, "0", false) == 0)
                {
                    isMember = false;
                    fromCache = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMember");
                fromCache = false;
                ProjectData.ClearProjectError();
            }
            if (!fromCache)
            {
                isMember = TokenSerialManager.IsDomainMemberorg();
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
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMember");
                    ProjectData.ClearProjectError();
                }
            }
            return isMember;
        }

        private static bool IsDomainMemberorg()
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool result;
            try
            {
                result = TokenSerialManager.IsDomainMemberorg_Core();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMemberorg");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.IsDomainMemberorg");
            }
            return result;
        }

        private static bool IsDomainJoinedLocal(ref bool joined)
        {
            IntPtr nameBuffer = IntPtr.Zero;
            int joinStatus = 0;
            try
            {
                if (TokenSerialManager.NetGetJoinInformation(null, ref nameBuffer, ref joinStatus) == 0)
                {
                    joined = (joinStatus == NetSetupDomainName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainJoinedLocal");
                ProjectData.ClearProjectError();
            }
            finally
            {
                try
                {
                    if (nameBuffer != IntPtr.Zero)
                    {
                        TokenSerialManager.NetApiBufferFree(nameBuffer);
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            return false;
        }

        private static bool IsDomainMemberorg_Core()
        {
            bool joined = false;
            bool result;
            if (TokenSerialManager.IsDomainJoinedLocal(ref joined))
            {
                result = joined;
            }
            else
            {
                try
                {
                    if (Domain.GetComputerDomain() == null)
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                }
                catch (ActiveDirectoryObjectNotFoundException ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMemberorg");
                    result = false;
                    ProjectData.ClearProjectError();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainMemberorg");
                    result = false;
                    ProjectData.ClearProjectError();
                }
            }
            return result;
        }

        public static bool IsDomainMemberOnline()
        {
            bool result;
            if (!TokenSerialManager.IsDomainMember())
            {
                result = false;
            }
            else
            {
                result = TokenSerialManager.IsDomainControllerReachable();
            }
            return result;
        }

        public static bool IsDomainControllerReachable()
        {
            try
            {
                ObjectFlowControl.CheckForSyncLockOnValueType(dcCheckLock);
                bool lockTaken = false;
                Task<bool> checkTask;
                try
                {
                    Monitor.Enter(dcCheckLock, ref lockTaken);
                    if (DateTime.Compare(dcCheckedUtc, DateTime.MinValue) != 0)
                    {
                        TimeSpan age = DateTime.UtcNow - dcCheckedUtc;
                        double seconds = age.TotalSeconds;
                        if (seconds >= 0.0 && seconds < (dcReachable ? DcReachableCacheSeconds : DcUnreachableCacheSeconds))
                        {
                            return dcReachable;
                        }
                    }
                    if (dcCheckTask == null)
                    {
                        dcCheckTask = Task.Run<bool>(delegate ()
                        {
                            return TokenSerialManager.CheckAndStoreDcReachable();
                        });
                    }
                    if (DateTime.Compare(dcCheckedUtc, DateTime.MinValue) != 0 && !dcReachable)
                    {
                        return false;
                    }
                    checkTask = dcCheckTask;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(dcCheckLock);
                    }
                }
                if (checkTask.Wait(DcCheckWaitMilliseconds))
                {
                    return checkTask.Result;
                }
                ObjectFlowControl.CheckForSyncLockOnValueType(dcCheckLock);
                bool lastAnswerLockTaken = false;
                try
                {
                    Monitor.Enter(dcCheckLock, ref lastAnswerLockTaken);
                    PelveVik.TOTPHelper.WriteLog("DC check still running after " + Conversions.ToString(DcCheckWaitMilliseconds) + " ms - using last known answer: " + ((DateTime.Compare(dcCheckedUtc, DateTime.MinValue) == 0) ? "not reachable (never checked)" : dcReachable.ToString()), "TokenSerialManager.IsDomainControllerReachable");
                    return (DateTime.Compare(dcCheckedUtc, DateTime.MinValue) != 0 && dcReachable);
                }
                finally
                {
                    if (lastAnswerLockTaken)
                    {
                        Monitor.Exit(dcCheckLock);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.IsDomainControllerReachable");
                ProjectData.ClearProjectError();
                return false;
            }
        }

        public static void StartDomainControllerCheck()
        {
            try
            {
                Task.Run(delegate ()
                {
                    try
                    {
                        if (TokenSerialManager.IsDomainMember())
                        {
                            TokenSerialManager.IsDomainControllerReachable();
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                });
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private static bool CheckAndStoreDcReachable()
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool reachable = false;
            string detail = "";
            try
            {
                reachable = TokenSerialManager.DcAnswers(false, ref detail);
                if (!reachable)
                {
                    string rediscoveryDetail = "";
                    reachable = TokenSerialManager.DcAnswers(true, ref rediscoveryDetail);
                    detail = detail + " | rediscovery: " + rediscoveryDetail;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.CheckAndStoreDcReachable");
                reachable = false;
                ProjectData.ClearProjectError();
            }
            finally
            {
                ObjectFlowControl.CheckForSyncLockOnValueType(dcCheckLock);
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(dcCheckLock, ref lockTaken);
                    dcReachable = reachable;
                    dcCheckedUtc = DateTime.UtcNow;
                    dcCheckTask = null;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(dcCheckLock);
                    }
                }
            }
            PelveVik.TOTPHelper.WriteLog("DC reachable = " + reachable.ToString() + " (" + Conversions.ToString(sw.ElapsedMilliseconds) + " ms) " + detail, "TokenSerialManager.CheckAndStoreDcReachable");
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
                int result = TokenSerialManager.DsGetDcName(null, null, IntPtr.Zero, null, flags, ref infoPtr);
                if (result != 0 || infoPtr == IntPtr.Zero)
                {
                    detail = "DsGetDcName error " + result.ToString();
                    return false;
                }
                object info = Marshal.PtrToStructure(infoPtr, typeof(TokenSerialManager.DOMAIN_CONTROLLER_INFO));
                TokenSerialManager.DOMAIN_CONTROLLER_INFO dcInfo = (info == null) ? default(TokenSerialManager.DOMAIN_CONTROLLER_INFO) : (TokenSerialManager.DOMAIN_CONTROLLER_INFO)info;
                string dcName = (dcInfo.DomainControllerName ?? "").TrimStart(new char[]
        {
            '\\'
        }).Trim();
                if (string.Compare(dcName, "", false) == 0)
                {
                    detail = "DsGetDcName returned no DC name";
                    return false;
                }
                using (TcpClient tcpClient = new TcpClient())
                {
                    IAsyncResult asyncResult = tcpClient.BeginConnect(dcName, 389, null, null);
                    if (asyncResult.AsyncWaitHandle.WaitOne(DcConnectTimeoutMilliseconds))
                    {
                        bool connected = false;
                        try
                        {
                            tcpClient.EndConnect(asyncResult);
                            connected = true;
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            detail = "DC " + dcName + " refused port 389: " + ex.Message;
                            ProjectData.ClearProjectError();
                        }
                        if (connected)
                        {
                            detail = "DC " + dcName + " answers on port 389";
                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        detail = "DC " + dcName + " does not answer on port 389 within " + Conversions.ToString(DcConnectTimeoutMilliseconds) + " ms";
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                detail = ex.GetType().Name + ": " + ex.Message;
                ProjectData.ClearProjectError();
                return false;
            }
            finally
            {
                if (infoPtr != IntPtr.Zero)
                {
                    try
                    {
                        TokenSerialManager.NetApiBufferFree(infoPtr);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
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
                if (files != null && Enumerable.Count(files) > 0)
                {
                    string actionSuffix = "";
                    try
                    {
                        actionSuffix = TokenSerialManager.getLoggoffAction();
                        if (actionSuffix == null)
                        {
                            actionSuffix = "";
                        }
                        if (string.Compare(actionSuffix.Trim(), "1", false) == 0 | string.Compare(actionSuffix.Trim(), "2", false) == 0)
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
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                        actionSuffix = "";
                        ProjectData.ClearProjectError();
                    }
                    foreach (string file in files)
                    {
                        string content = "";
                        try
                        {
                            content = File.ReadAllText(file);
                            if (content != null && string.Compare(content.Trim(), "", false) != 0)
                            {
                                string[] serials = new string[0];
                                string user = Path.GetFileNameWithoutExtension(file);
                                bool isNewUser = false;
                                string existing = "";
                                try
                                {
                                    existing = TokenSerialManager.ReadSerialForUser(user);
                                    if (existing == null)
                                    {
                                        existing = "";
                                    }
                                    if (string.Compare(existing.Trim(), "", false) != 0 && existing.ToLower().Contains("newuser"))
                                    {
                                        isNewUser = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                                    ProjectData.ClearProjectError();
                                }
                                if (isNewUser)
                                {
                                    if (content.Contains(","))
                                    {
                                        serials = content.Split(new char[]
                                        {
                                            ','
                                        });
                                    }
                                    else
                                    {
                                        Array.Resize<string>(ref serials, 1);
                                        serials[0] = content.Trim();
                                    }
                                    if (serials != null && Enumerable.Count(serials) > 0)
                                    {
                                        bool allStored = true;
                                        foreach (string item in serials)
                                        {
                                            string serial = item.Trim();
                                            try
                                            {
                                                if (!TokenSerialManager.StoreSerialForUser(user, serial + actionSuffix, RunAsUsername, RunAsDomain, RunAspassword))
                                                {
                                                    allStored = false;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ProjectData.SetProjectError(ex);
                                                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                                                allStored = false;
                                                ProjectData.ClearProjectError();
                                            }
                                        }
                                        if (allStored)
                                        {
                                            imported = checked(imported + 1);
                                            if (DeleteAfterImport)
                                            {
                                                try
                                                {
                                                    File.Delete(file);
                                                }
                                                catch (Exception ex)
                                                {
                                                    ProjectData.SetProjectError(ex);
                                                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                                                    ProjectData.ClearProjectError();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ImportDirectory");
                            ProjectData.ClearProjectError();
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
                if (string.Compare(cardTokenAction.Trim(), "", false) == 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", true, false, "0");
                }
                if (string.Compare(cardTokenAction.Trim(), "0", false) != 0 & string.Compare(cardTokenAction.Trim(), "1", false) != 0 & string.Compare(cardTokenAction.Trim(), "2", false) != 0)
                {
                    cardTokenAction = "0";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                cardTokenAction = "0";
                ProjectData.ClearProjectError();
            }
            try
            {
                cpAction = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false);
                if (cpAction == null)
                {
                    cpAction = "";
                }
                if (string.Compare(cpAction.Trim(), "", false) == 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false, "0");
                }
                if (string.Compare(cpAction.Trim(), "0", false) != 0 & string.Compare(cpAction.Trim(), "1", false) != 0 & string.Compare(cpAction.Trim(), "2", false) != 0)
                {
                    cpAction = "0";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                cpAction = "0";
                ProjectData.ClearProjectError();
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.getLoggoffAction");
                ProjectData.ClearProjectError();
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.getLoggoffAction");
                ProjectData.ClearProjectError();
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreSerialForUser");
                ProjectData.ClearProjectError();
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
                    TokenSerialManager.StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreSerialForUser");
                    ProjectData.ClearProjectError();
                }
                if (string.Compare(serial, "", false) != 0)
                {
                    if (string.Compare(serial.ToLower(), "clear", false) == 0 | string.Compare(serial.ToLower(), "delete", false) == 0)
                    {
                        TokenSerialManager.clearall(samAccountName);
                    }
                    else
                    {
                        string[] parts = serial.Split(new char[]
                        {
                            ','
                        });
                        for (int i = 0; i < parts.Length; i = checked(i + 1))
                        {
                            string item = parts[i];
                            if (item == null)
                            {
                                item = "";
                            }
                            item = item.Trim();
                            bool ok = false;
                            if (string.Compare(RunAspassword.Trim(), "", false) != 0 & string.Compare(RunAsUsername.Trim(), "", false) != 0 & string.Compare(RunAsDomain.Trim(), "", false) != 0)
                            {
                                ok = TokenSerialManager.StoreSerialForUser_AsOtherUser(samAccountName, item, RunAsUsername, RunAsDomain, RunAspassword);
                                if (!ok)
                                {
                                    ok = TokenSerialManager.Store_SerialForUser(samAccountName, item);
                                }
                            }
                            else
                            {
                                ok = TokenSerialManager.Store_SerialForUser(samAccountName, item);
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreSerialForUser");
                ProjectData.ClearProjectError();
            }
            try
            {
                if (stored)
                {
                    string current = TokenSerialManager.ReadSerialForUser(samAccountName);
                    if (current == null)
                    {
                        current = "";
                        stored = false;
                    }
                    if (string.Compare(current.Trim(), "", false) == 0)
                    {
                        stored = false;
                    }
                    if (stored)
                    {
                        string expected = serial;
                        expected = Strings.Replace(expected, TokenSerialManager.PREFIX, "", 1, -1, CompareMethod.Binary);
                        if (expected.Contains("_"))
                        {
                            expected = expected.Split(new char[]
                            {
                                '_'
                            })[0];
                        }
                        stored = current.Contains(expected);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreSerialForUser");
                stored = false;
                ProjectData.ClearProjectError();
            }
            return stored;
        }

        private static byte[] Utf8BytesOrEmpty(string value)
        {
            byte[] result;
            if (string.IsNullOrEmpty(value))
            {
                result = new byte[0];
            }
            else
            {
                result = System.Text.Encoding.UTF8.GetBytes(value);
            }
            return result;
        }

        public static string Utf8StringOrEmpty(byte[] bytes)
        {
            string result;
            if (bytes == null || bytes.Length == 0)
            {
                result = "";
            }
            else
            {
                result = System.Text.Encoding.UTF8.GetString(bytes);
            }
            return result;
        }

        public static string ToBase64OrEmpty(byte[] bytes)
        {
            string result;
            if (bytes == null || bytes.Length == 0)
            {
                result = string.Empty;
            }
            else
            {
                result = Convert.ToBase64String(bytes);
            }
            return result;
        }

        public static byte[] FromBase64OrEmpty(string base64)
        {
            byte[] result;
            if (string.IsNullOrWhiteSpace(base64))
            {
                result = new byte[0];
            }
            else
            {
                result = Convert.FromBase64String(base64);
            }
            return result;
        }

        public static string EncryptUserData(string Data, string LogonName, string usersecret = "")
        {
            string key = "<USER_DATA_ENCRYPTION_KEY>";
            byte[] plain = TokenSerialManager.Utf8BytesOrEmpty(Data);
            string useDomainDpapi = "0";
            try
            {
                useDomainDpapi = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\UseDomainDPAPI", true, false);
                if (useDomainDpapi == null)
                {
                    useDomainDpapi = "";
                }
                if (string.Compare(useDomainDpapi, "1", false) != 0 & string.Compare(useDomainDpapi, "0", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\UseDomainDPAPI", true, true, "0");
                    useDomainDpapi = "0";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.EncryptUserData");
                useDomainDpapi = "0";
                ProjectData.ClearProjectError();
            }
            if (string.Compare(usersecret.Trim(), "", false) != 0)
            {
                plain = PlainHelper.AES_EncryptBA(plain, usersecret);
            }
            byte[] encrypted = new byte[0];
            try
            {
                encrypted = PlainHelper.AES_EncryptBA(plain, key);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.EncryptUserData");
                encrypted = plain;
                ProjectData.ClearProjectError();
            }
            byte[] result = new byte[0];
            if (string.Compare(useDomainDpapi, "1", false) == 0)
            {
                try
                {
                    result = DpapiNgDomain.ProtectForUserAndDomainComputers(LogonName, encrypted);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.EncryptUserData");
                    result = encrypted;
                    ProjectData.ClearProjectError();
                }
            }
            else
            {
                result = encrypted;
            }
            return TokenSerialManager.ToBase64OrEmpty(result);
        }

        public static string DecryptUserData(string Data, string usersecret = "", bool SkipDPAPI = false)
        {
            string key = "<USER_DATA_ENCRYPTION_KEY>";
            byte[] raw = TokenSerialManager.FromBase64OrEmpty(Data);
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
                    else if (Enumerable.Count(unprotected) < 2)
                    {
                        unprotected = raw;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DecryptUserData");
                    unprotected = raw;
                    ProjectData.ClearProjectError();
                }
            }
            byte[] decrypted = new byte[0];
            try
            {
                decrypted = PlainHelper.AES_DecryptBA(unprotected, key);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DecryptUserData");
                decrypted = unprotected;
                ProjectData.ClearProjectError();
            }
            byte[] result = new byte[0];
            if (string.Compare(usersecret.Trim(), "", false) != 0)
            {
                try
                {
                    result = PlainHelper.AES_DecryptBA(decrypted, usersecret);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DecryptUserData");
                    result = new byte[0];
                    ProjectData.ClearProjectError();
                }
            }
            else
            {
                result = decrypted;
            }
            return TokenSerialManager.Utf8StringOrEmpty(result);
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
                ProjectData.ClearProjectError();
            }
            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
                ProjectData.ClearProjectError();
            }
            try
            {
                if (data == null)
                {
                    data = "";
                }
                data = data.Trim();
                if (string.Compare(data, "", false) != 0)
                {
                    try
                    {
                        TokenSerialManager.StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
                        ProjectData.ClearProjectError();
                    }
                    if (string.Compare(data.ToLower(), "clear", false) == 0 | string.Compare(data.ToLower(), "delete", false) == 0)
                    {
                        TokenSerialManager.clearDataall(samAccountName);
                    }
                    else
                    {
                        data = TokenSerialManager.EncryptUserData(data, samAccountName, samAccountName.ToLower().Trim());
                        bool ok = false;
                        if (string.Compare(RunAspassword.Trim(), "", false) != 0 & string.Compare(RunAsUsername.Trim(), "", false) != 0 & string.Compare(RunAsDomain.Trim(), "", false) != 0)
                        {
                            ok = TokenSerialManager.StoreDataForUser_AsOtherUser(samAccountName, data, RunAsUsername, RunAsDomain, RunAspassword);
                            if (!ok)
                            {
                                ok = TokenSerialManager.Store_DataForUser(samAccountName, data);
                            }
                        }
                        else
                        {
                            ok = TokenSerialManager.Store_DataForUser(samAccountName, data);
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
                ProjectData.ClearProjectError();
            }
            try
            {
                if (stored)
                {
                    string current = TokenSerialManager.ReadDataForUser(samAccountName);
                    if (current == null)
                    {
                        current = "";
                        stored = false;
                    }
                    if (string.Compare(current.Trim(), "", false) == 0)
                    {
                        stored = false;
                    }
                    if (stored)
                    {
                        string expected = originalData;
                        stored = current.Contains(expected);
                        if (!stored)
                        {
                            expected = Strings.Replace(expected, TokenSerialManager.encPREFIX, "", 1, -1, CompareMethod.Binary);
                            stored = current.Contains(expected);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreDataForUser");
                stored = false;
                ProjectData.ClearProjectError();
            }
            return stored;
        }

        public static bool StoreTOTPForUser(string samAccountName, string data, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool stored = false;
            string originalData = data;
            string secret = "";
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
                ProjectData.ClearProjectError();
            }
            try
            {
                secret = TokenSerialManager.GetSHA256Hash(samAccountName.ToLower().Trim() + "<TOTP_SALT_1>");
                secret = TokenSerialManager.GetSHA256Hash(secret + "<TOTP_SALT_2>");
                secret = TokenSerialManager.GetSHA256Hash(secret + "<TOTP_SALT_3>");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
                ProjectData.ClearProjectError();
            }
            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
                ProjectData.ClearProjectError();
            }
            try
            {
                if (data == null)
                {
                    data = "";
                }
                data = data.Trim();
                if (string.Compare(data, "", false) != 0)
                {
                    try
                    {
                        TokenSerialManager.StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
                        ProjectData.ClearProjectError();
                    }
                    if (string.Compare(data.ToLower(), "clear", false) == 0 | string.Compare(data.ToLower(), "delete", false) == 0)
                    {
                        TokenSerialManager.clearDataall(samAccountName, TokenSerialManager.totpPREFIX);
                    }
                    else
                    {
                        data = TokenSerialManager.EncryptUserData(data, samAccountName, secret);
                        bool ok = false;
                        if (string.Compare(RunAspassword.Trim(), "", false) != 0 & string.Compare(RunAsUsername.Trim(), "", false) != 0 & string.Compare(RunAsDomain.Trim(), "", false) != 0)
                        {
                            ok = TokenSerialManager.StoreTOTPForUser_AsOtherUser(samAccountName, data, RunAsUsername, RunAsDomain, RunAspassword);
                            if (!ok)
                            {
                                ok = TokenSerialManager.Store_TOTPForUser(samAccountName, data);
                            }
                        }
                        else
                        {
                            ok = TokenSerialManager.Store_TOTPForUser(samAccountName, data);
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
                ProjectData.ClearProjectError();
            }
            try
            {
                if (stored)
                {
                    string current = TokenSerialManager.ReadTOTPForUser(samAccountName);
                    if (current == null)
                    {
                        current = "";
                        stored = false;
                    }
                    if (string.Compare(current.Trim(), "", false) == 0)
                    {
                        stored = false;
                    }
                    if (stored)
                    {
                        string expected = originalData;
                        stored = current.Contains(expected);
                        if (!stored)
                        {
                            expected = Strings.Replace(expected, TokenSerialManager.totpPREFIX, "", 1, -1, CompareMethod.Binary);
                            stored = current.Contains(expected);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.StoreTOTPForUser");
                stored = false;
                ProjectData.ClearProjectError();
            }
            return stored;
        }

        public static void clearall(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                TokenSerialManager.clearall_Core(samAccountName);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.clearall");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.clearall");
            }
        }

        private static void clearall_Core(string samAccountName)
        {
            try
            {
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (samAccountName.Contains("\\"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '\\'
                        })[1];
                    }
                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '@'
                        })[0];
                    }
                    DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                    if (userEntry != null)
                    {
                        PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                        List<object> toRemove = new List<object>();
                        try
                        {
                            foreach (object value in values)
                            {
                                if (value.ToString().StartsWith(TokenSerialManager.PREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    toRemove.Add(value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.clearall");
                            ProjectData.ClearProjectError();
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
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.clearall");
                            ProjectData.ClearProjectError();
                        }
                        userEntry.CommitChanges();
                        userEntry.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.clearall");
                ProjectData.ClearProjectError();
            }
        }

        public static void RemoveSerialNumber(string samAccountName, string SerialNumber)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                TokenSerialManager.RemoveSerialNumber_Core(samAccountName, SerialNumber);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.RemoveSerialNumber");
            }
        }

        private static void RemoveSerialNumber_Core(string samAccountName, string SerialNumber)
        {
            try
            {
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (samAccountName.Contains("\\"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '\\'
                        })[1];
                    }
                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '@'
                        })[0];
                    }
                    DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                    if (userEntry != null)
                    {
                        PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                        List<object> toRemove = new List<object>();
                        try
                        {
                            foreach (object value in values)
                            {
                                if (value.ToString().StartsWith(TokenSerialManager.PREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    string stored = value.ToString();
                                    try
                                    {
                                        stored = stored.Replace(TokenSerialManager.PREFIX, "").Trim();
                                    }
                                    catch (Exception ex)
                                    {
                                        ProjectData.SetProjectError(ex);
                                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
                                        ProjectData.ClearProjectError();
                                    }
                                    if (string.Compare(stored, "", false) != 0 && stored.Trim().ToLower().StartsWith(SerialNumber.Trim().ToLower()))
                                    {
                                        toRemove.Add(value);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
                            ProjectData.ClearProjectError();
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
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
                            ProjectData.ClearProjectError();
                        }
                        userEntry.CommitChanges();
                        userEntry.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.RemoveSerialNumber");
                ProjectData.ClearProjectError();
            }
        }

        public static void clearDataall(string samAccountName, string prefix = TokenSerialManager.encPREFIX)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                TokenSerialManager.clearDataall_Core(samAccountName, prefix);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.clearDataall");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.clearDataall");
            }
        }

        private static void clearDataall_Core(string samAccountName, string prefix)
        {
            try
            {
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (samAccountName.Contains("\\"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '\\'
                        })[1];
                    }
                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '@'
                        })[0];
                    }
                    DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                    if (userEntry != null)
                    {
                        PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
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
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.clearDataall");
                            ProjectData.ClearProjectError();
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
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.clearDataall");
                            ProjectData.ClearProjectError();
                        }
                        userEntry.CommitChanges();
                        userEntry.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.clearDataall");
                ProjectData.ClearProjectError();
            }
        }

        private static bool StoreSerialForUser_AsOtherUser(string samAccountName, string serial, string runAsUser, string runAsDomain, string runAsPassword)
        {
            bool result;
            try
            {
                result = ImpersonationHelper.RunAsUser<bool>(runAsUser, runAsDomain, runAsPassword, () => TokenSerialManager.Store_SerialForUser(samAccountName, serial));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        private static bool StoreDataForUser_AsOtherUser(string samAccountName, string data, string runAsUser, string runAsDomain, string runAsPassword)
        {
            bool result;
            try
            {
                result = ImpersonationHelper.RunAsUser<bool>(runAsUser, runAsDomain, runAsPassword, () => TokenSerialManager.Store_DataForUser(samAccountName, data));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        private static bool StoreTOTPForUser_AsOtherUser(string samAccountName, string data, string runAsUser, string runAsDomain, string runAsPassword)
        {
            bool result;
            try
            {
                result = ImpersonationHelper.RunAsUser<bool>(runAsUser, runAsDomain, runAsPassword, () => TokenSerialManager.Store_TOTPForUser(samAccountName, data));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        private static bool Store_SerialForUser(string samAccountName, string serial)
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool result;
            try
            {
                result = TokenSerialManager.Store_SerialForUser_Core(samAccountName, serial);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_SerialForUser");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.Store_SerialForUser");
            }
            return result;
        }

        private static bool Store_SerialForUser_Core(string samAccountName, string serial)
        {
            bool result;
            try
            {
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (serial == null)
                    {
                        serial = "";
                    }
                    if (string.Compare(serial.Trim(), "", false) != 0)
                    {
                        serial = serial.Trim();
                        if (samAccountName.Contains("\\"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '\\'
                            })[1];
                        }
                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '@'
                            })[0];
                        }
                        DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                        if (userEntry == null)
                        {
                            return false;
                        }
                        PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                        List<object> toRemove = new List<object>();
                        string baseSerial = serial;
                        if (baseSerial.Contains("_"))
                        {
                            baseSerial = baseSerial.Split(new char[]
                            {
                                '_'
                            })[0];
                        }
                        try
                        {
                            foreach (object value in values)
                            {
                                if (value.ToString().StartsWith(TokenSerialManager.PREFIX + baseSerial, StringComparison.OrdinalIgnoreCase))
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
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_SerialForUser");
                            ProjectData.ClearProjectError();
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
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_SerialForUser");
                            ProjectData.ClearProjectError();
                        }
                        values.Add(TokenSerialManager.PREFIX + serial);
                        userEntry.CommitChanges();
                        userEntry.Close();
                        return true;
                    }
                    return false;
                }
                result = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_SerialForUser");
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        private static bool Store_DataForUser(string samAccountName, string data)
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool result;
            try
            {
                result = TokenSerialManager.Store_DataForUser_Core(samAccountName, data);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.Store_DataForUser");
            }
            return result;
        }

        private static bool Store_DataForUser_Core(string samAccountName, string data)
        {
            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
                ProjectData.ClearProjectError();
            }
            bool result;
            try
            {
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (data == null)
                    {
                        data = "";
                    }
                    if (string.Compare(data.Trim(), "", false) != 0)
                    {
                        data = data.Trim();
                        if (samAccountName.Contains("\\"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '\\'
                            })[1];
                        }
                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '@'
                            })[0];
                        }
                        DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                        if (userEntry == null)
                        {
                            return false;
                        }
                        PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                        List<object> toRemove = new List<object>();
                        try
                        {
                            foreach (object value in values)
                            {
                                if (value.ToString().StartsWith(TokenSerialManager.encPREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    toRemove.Add(value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
                            ProjectData.ClearProjectError();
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
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
                            ProjectData.ClearProjectError();
                        }
                        values.Add(TokenSerialManager.encPREFIX + data);
                        userEntry.CommitChanges();
                        userEntry.Close();
                        return true;
                    }
                    return false;
                }
                result = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_DataForUser");
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        private static bool Store_TOTPForUser(string samAccountName, string data)
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool result;
            try
            {
                result = TokenSerialManager.Store_TOTPForUser_Core(samAccountName, data);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.Store_TOTPForUser");
            }
            return result;
        }

        private static bool Store_TOTPForUser_Core(string samAccountName, string data)
        {
            try
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
                ProjectData.ClearProjectError();
            }
            bool result;
            try
            {
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (data == null)
                    {
                        data = "";
                    }
                    if (string.Compare(data.Trim(), "", false) != 0)
                    {
                        data = data.Trim();
                        if (samAccountName.Contains("\\"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '\\'
                            })[1];
                        }
                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '@'
                            })[0];
                        }
                        DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                        if (userEntry == null)
                        {
                            return false;
                        }
                        PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                        List<object> toRemove = new List<object>();
                        try
                        {
                            foreach (object value in values)
                            {
                                if (value.ToString().StartsWith(TokenSerialManager.totpPREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    toRemove.Add(value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
                            ProjectData.ClearProjectError();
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
                            ProjectData.SetProjectError(ex);
                            PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
                            ProjectData.ClearProjectError();
                        }
                        values.Add(TokenSerialManager.totpPREFIX + data);
                        userEntry.CommitChanges();
                        userEntry.Close();
                        return true;
                    }
                    return false;
                }
                result = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.Store_TOTPForUser");
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        public static string FindBaseMatch(string csvList, string serial, ref string actionString)
        {
            string[] entries = csvList.Split(new char[]
            {
                ','
            });
            try
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    string entry = entries[i];
                    string baseSerial = entry;
                    string action = "0";
                    actionString = "0";
                    if (entry.Contains("_"))
                    {
                        string[] parts = entry.Split(new char[]
                        {
                            '_'
                        });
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.FindBaseMatch");
                ProjectData.ClearProjectError();
            }
            actionString = "0";
            return "";
        }

        public static string ReadSerialForUser(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string result;
            try
            {
                result = TokenSerialManager.ReadSerialForUser_Core(samAccountName);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadSerialForUser");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadSerialForUser");
            }
            return result;
        }

        private static string ReadSerialForUser_Core(string samAccountName)
        {
            string serials;
            string result;
            try
            {
                serials = "";
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (samAccountName == null)
                    {
                        samAccountName = "";
                    }
                    if (string.Compare(samAccountName.Trim(), "", false) != 0)
                    {
                        samAccountName = samAccountName.Trim();
                        if (samAccountName.Contains("\\"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '\\'
                            })[1];
                        }
                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '@'
                            })[0];
                        }
                        DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                        if (userEntry == null)
                        {
                            return null;
                        }
                        PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                        foreach (object value in values)
                        {
                            string stored = value.ToString();
                            if (stored.StartsWith(TokenSerialManager.PREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.Compare(serials.Trim(), "", false) == 0)
                                {
                                    serials = stored.Substring(TokenSerialManager.PREFIX.Length);
                                }
                                else
                                {
                                    serials = serials + "," + stored.Substring(TokenSerialManager.PREFIX.Length);
                                }
                            }
                        }
                        userEntry.Close();
                    }
                }
                if (serials == null)
                {
                    serials = "";
                }
                result = serials;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadSerialForUser");
                result = "";
                ProjectData.ClearProjectError();
            }
            return result;
        }

        public static string ReadDataForUser(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string result;
            try
            {
                result = TokenSerialManager.ReadDataForUser_Core(samAccountName);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadDataForUser");
            }
            return result;
        }

        private static string ReadDataForUser_Core(string samAccountName)
        {
            string data;
            bool fromCache;
            string result;
            try
            {
                data = "";
                fromCache = false;
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (samAccountName == null)
                    {
                        samAccountName = "";
                    }
                    if (string.Compare(samAccountName.Trim(), "", false) != 0)
                    {
                        samAccountName = samAccountName.Trim();
                        if (samAccountName.Contains("\\"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '\\'
                            })[1];
                        }
                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '@'
                            })[0];
                        }
                        DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                        if (userEntry == null)
                        {
                            return null;
                        }
                        PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                        foreach (object value in values)
                        {
                            string stored = value.ToString();
                            if (stored.StartsWith(TokenSerialManager.encPREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.Compare(data.Trim(), "", false) == 0)
                                {
                                    data = stored.Substring(TokenSerialManager.encPREFIX.Length);
                                }
                                else
                                {
                                    data = string.Concat(new string[]
                                    {
                                        data,
                                        ",",
                                        stored.Substring(TokenSerialManager.encPREFIX.Length)
                                    });
                                }
                            }
                        }
                        userEntry.Close();
                    }
                }
                if (data == null)
                {
                    data = "";
                }
                if (string.Compare(data, "", false) != 0)
                {
                    string encrypted = data;
                    try
                    {
                        data = TokenSerialManager.DecryptUserData(encrypted, samAccountName.ToLower().Trim(), false);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                        data = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (data == null)
                        {
                            data = "";
                        }
                        if (string.Compare(data, "", false) == 0)
                        {
                            data = TokenSerialManager.DecryptUserData(encrypted, samAccountName.ToLower().Trim(), true);
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                        data = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (data == null)
                        {
                            data = "";
                        }
                        if (string.Compare(data.Trim(), "", false) == 0)
                        {
                            string cached = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false);
                            if (cached != null && string.Compare(cached.Trim(), "", false) != 0)
                            {
                                byte[] protectedBytes = TokenSerialManager.FromBase64OrEmpty(cached);
                                if (protectedBytes != null && Enumerable.Count(protectedBytes) > 0)
                                {
                                    byte[] plainBytes = DpapiNgLocalSystemOnly.UnprotectForLocalSystem(protectedBytes);
                                    if (plainBytes != null && Enumerable.Count(plainBytes) > 0)
                                    {
                                        string cachedData = System.Text.Encoding.UTF8.GetString(plainBytes);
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
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                        ProjectData.ClearProjectError();
                    }
                }
                try
                {
                    if (!fromCache && data != null && string.Compare(data.Trim(), "", false) != 0 && data.Contains("{") && data.Contains("}"))
                    {
                        byte[] plainBytes = System.Text.Encoding.UTF8.GetBytes(data);
                        if (plainBytes != null && Enumerable.Count(plainBytes) > 0)
                        {
                            byte[] protectedBytes = DpapiNgLocalSystemOnly.ProtectForLocalSystem(plainBytes);
                            if (protectedBytes != null && Enumerable.Count(protectedBytes) > 0)
                            {
                                string encoded = TokenSerialManager.ToBase64OrEmpty(protectedBytes);
                                if (encoded != null && string.Compare(encoded.Trim(), "", false) != 0)
                                {
                                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false, encoded);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                    ProjectData.ClearProjectError();
                }
                result = data;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadDataForUser");
                result = "";
                ProjectData.ClearProjectError();
            }
            return result;
        }

        public static string GetSHA256Hash(string input)
        {
            if (input == null)
            {
                input = "";
            }
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(input);
            System.Security.Cryptography.SHA256CryptoServiceProvider sha = new System.Security.Cryptography.SHA256CryptoServiceProvider();
            byte[] hash = sha.ComputeHash(bytes);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < hash.Length; i = checked(i + 1))
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static string ReadTOTPForUser(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string result;
            try
            {
                result = TokenSerialManager.ReadTOTPForUser_Core(samAccountName);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadTOTPForUser");
            }
            return result;
        }

        private static string ReadTOTPForUser_Core(string samAccountName)
        {
            string data;
            bool fromCache;
            string result;
            try
            {
                data = "";
                fromCache = false;
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (samAccountName == null)
                    {
                        samAccountName = "";
                    }
                    if (string.Compare(samAccountName.Trim(), "", false) != 0)
                    {
                        samAccountName = samAccountName.Trim();
                        if (samAccountName.Contains("\\"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '\\'
                            })[1];
                        }
                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split(new char[]
                            {
                                '@'
                            })[0];
                        }
                        DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                        if (userEntry == null)
                        {
                            return null;
                        }
                        PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                        foreach (object value in values)
                        {
                            string stored = value.ToString();
                            if (stored.StartsWith(TokenSerialManager.totpPREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.Compare(data.Trim(), "", false) == 0)
                                {
                                    data = stored.Substring(TokenSerialManager.totpPREFIX.Length);
                                }
                                else
                                {
                                    data = string.Concat(new string[]
                                    {
                                        data,
                                        ",",
                                        stored.Substring(TokenSerialManager.totpPREFIX.Length)
                                    });
                                }
                            }
                        }
                        userEntry.Close();
                    }
                }
                if (data == null)
                {
                    data = "";
                }
                if (string.Compare(data, "", false) != 0)
                {
                    string encrypted = data;
                    string secret = "";
                    try
                    {
                        secret = TokenSerialManager.GetSHA256Hash(samAccountName.ToLower().Trim() + "<TOTP_SALT_1>");
                        secret = TokenSerialManager.GetSHA256Hash(secret + "<TOTP_SALT_2>");
                        secret = TokenSerialManager.GetSHA256Hash(secret + "<TOTP_SALT_3>");
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        data = TokenSerialManager.DecryptUserData(encrypted, secret, false);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                        data = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (data == null)
                        {
                            data = "";
                        }
                        if (string.Compare(data, "", false) == 0)
                        {
                            data = TokenSerialManager.DecryptUserData(encrypted, samAccountName.ToLower().Trim(), true);
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                        data = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (data == null)
                        {
                            data = "";
                        }
                        if (string.Compare(data.Trim(), "", false) == 0)
                        {
                            string cached = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false);
                            if (cached != null && string.Compare(cached.Trim(), "", false) != 0)
                            {
                                byte[] protectedBytes = TokenSerialManager.FromBase64OrEmpty(cached);
                                if (protectedBytes != null && Enumerable.Count(protectedBytes) > 0)
                                {
                                    byte[] plainBytes = DpapiNgLocalSystemOnly.UnprotectForLocalSystem(protectedBytes);
                                    if (plainBytes != null && Enumerable.Count(plainBytes) > 0)
                                    {
                                        string cachedData = System.Text.Encoding.UTF8.GetString(plainBytes);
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
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                        ProjectData.ClearProjectError();
                    }
                }
                try
                {
                    if (!fromCache && data != null && string.Compare(data.Trim(), "", false) != 0 && data.Contains("{") && data.Contains("}"))
                    {
                        byte[] plainBytes = System.Text.Encoding.UTF8.GetBytes(data);
                        if (plainBytes != null && Enumerable.Count(plainBytes) > 0)
                        {
                            byte[] protectedBytes = DpapiNgLocalSystemOnly.ProtectForLocalSystem(plainBytes);
                            if (protectedBytes != null && Enumerable.Count(protectedBytes) > 0)
                            {
                                string encoded = TokenSerialManager.ToBase64OrEmpty(protectedBytes);
                                if (encoded != null && string.Compare(encoded.Trim(), "", false) != 0)
                                {
                                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false, encoded);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                    ProjectData.ClearProjectError();
                }
                result = data;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadTOTPForUser");
                result = "";
                ProjectData.ClearProjectError();
            }
            return result;
        }

        public static bool HasUserThisSerial(string samAccountName, string serial)
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool result;
            try
            {
                result = TokenSerialManager.HasUserThisSerial_Core(samAccountName, serial);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.HasUserThisSerial");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.HasUserThisSerial");
            }
            return result;
        }

        private static bool HasUserThisSerial_Core(string samAccountName, string serial)
        {
            bool found;
            bool result;
            try
            {
                found = false;
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (serial == null)
                    {
                        serial = "";
                    }
                    serial = serial.Trim();
                    if (string.Compare(serial, "", false) != 0)
                    {
                        if (samAccountName == null)
                        {
                            samAccountName = "";
                        }
                        if (string.Compare(samAccountName.Trim(), "", false) != 0)
                        {
                            samAccountName = samAccountName.Trim();
                            if (samAccountName.Contains("\\"))
                            {
                                samAccountName = samAccountName.Split(new char[]
                                {
                                    '\\'
                                })[1];
                            }
                            if (samAccountName.Contains("@"))
                            {
                                samAccountName = samAccountName.Split(new char[]
                                {
                                    '@'
                                })[0];
                            }
                            DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                            if (userEntry == null)
                            {
                                return false;
                            }
                            PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                            foreach (object value in values)
                            {
                                string stored = value.ToString();
                                string baseSerial = serial;
                                if (baseSerial.Contains("_"))
                                {
                                    baseSerial = baseSerial.Split(new char[]
                                    {
                                        '_'
                                    })[0];
                                }
                                if (stored.StartsWith(TokenSerialManager.PREFIX + baseSerial, StringComparison.OrdinalIgnoreCase))
                                {
                                    found = true;
                                    break;
                                }
                                if (found)
                                {
                                    break;
                                }
                            }
                            userEntry.Close();
                        }
                    }
                }
                result = found;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.HasUserThisSerial");
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        public static string ReadSerialForUserWithoutAction(string samAccountName, ref string ActionString)
        {
            Stopwatch sw = Stopwatch.StartNew();
            string result;
            try
            {
                result = TokenSerialManager.ReadSerialForUserWithoutAction_Core(samAccountName, ref ActionString);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadSerialForUserWithoutAction");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadSerialForUserWithoutAction");
            }
            return result;
        }

        private static string ReadSerialForUserWithoutAction_Core(string samAccountName, ref string ActionString)
        {
            string serial;
            string result;
            try
            {
                serial = "";
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (samAccountName.Contains("\\"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '\\'
                        })[1];
                    }
                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '@'
                        })[0];
                    }
                    DirectoryEntry userEntry = TokenSerialManager.GetUserEntry(samAccountName);
                    if (userEntry == null)
                    {
                        return null;
                    }
                    PropertyValueCollection values = userEntry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                    foreach (object value in values)
                    {
                        string stored = value.ToString();
                        if (stored.StartsWith(TokenSerialManager.PREFIX, StringComparison.OrdinalIgnoreCase))
                        {
                            serial = stored.Substring(TokenSerialManager.PREFIX.Length);
                        }
                    }
                    userEntry.Close();
                }
                ActionString = "0";
                if (serial == null)
                {
                    serial = "";
                }
                if (serial.Contains("_"))
                {
                    ActionString = serial.Split(new char[]
                    {
                        '_'
                    })[1];
                    serial = serial.Split(new char[]
                    {
                        '_'
                    })[0];
                }
                result = serial;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadSerialForUserWithoutAction");
                result = "";
                ProjectData.ClearProjectError();
            }
            return result;
        }

        public static List<string> FindUsersBySerial(string serial)
        {
            Stopwatch sw = Stopwatch.StartNew();
            List<string> result;
            try
            {
                result = TokenSerialManager.FindUsersBySerial_Core(serial);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.FindUsersBySerial");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.FindUsersBySerial");
            }
            return result;
        }

        private static List<string> FindUsersBySerial_Core(string serial)
        {
            List<string> users = new List<string>();
            try
            {
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    using DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                    string namingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                    using DirectoryEntry root = new DirectoryEntry("LDAP://" + namingContext);
                    using DirectorySearcher searcher = new DirectorySearcher(root);
                    searcher.Filter = string.Format("(&(objectClass=user)({0}={1}{2}*))", TokenSerialManager.ATTRIBUTE_NAME, TokenSerialManager.PREFIX, AdLdapFilterEscaping.LdapEscape(serial));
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.FindUsersBySerial");
                ProjectData.ClearProjectError();
            }
            return users;
        }

        public static bool DidAction(string User)
        {
            bool result = false;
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DidAction");
                ProjectData.ClearProjectError();
            }
            try
            {
                if (User.Contains("\\"))
                {
                    User = User.Split(new char[]
                    {
                        '\\'
                    })[1];
                }
                if (User.Contains("@"))
                {
                    User = User.Split(new char[]
                    {
                        '@'
                    })[0];
                }
                userName = User;
                if (string.Compare(domain.Trim(), "", false) == 0 | string.Compare(domain.Trim(), ".", false) == 0)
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
                    if (string.Compare(serial.Trim(), "", false) != 0)
                    {
                        action = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + userKey + "\\Action", true, false);
                        if (action == null)
                        {
                            action = "";
                        }
                        if (string.Compare(action.Trim(), "", false) != 0)
                        {
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DidAction");
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DidAction");
                ProjectData.ClearProjectError();
            }
            return result;
        }

        public static void DoAction(string User, string Serial, string action)
        {
            if (action == null)
            {
                action = "0";
            }
            if (string.Compare(action.Trim(), "", false) == 0)
            {
                action = "0";
            }
            if (User == null)
            {
                User = "";
            }
            try
            {
                if (User.Contains("\\"))
                {
                    User = User.Split(new char[]
                    {
                        '\\'
                    })[1];
                }
                if (User.Contains("@"))
                {
                    User = User.Split(new char[]
                    {
                        '@'
                    })[0];
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                ProjectData.ClearProjectError();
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                cpAction = "0";
                ProjectData.ClearProjectError();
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
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                cardTokenAction = "0";
                ProjectData.ClearProjectError();
            }
            try
            {
                action = TokenSerialManager.GetHighestNumericString(cpAction, cardTokenAction, action);
                if (action == null)
                {
                    action = "0";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                action = "0";
                ProjectData.ClearProjectError();
            }
            if (string.Compare(action, "", false) != 0 && string.Compare(action, "0", false) == 0 | string.Compare(action, "1", false) == 0 | string.Compare(action, "2", false) == 0)
            {
                try
                {
                    string userKey = "";
                    string userName = User;
                    string domain = Environment.UserDomainName;
                    string timestamp = PlainHelper.Get_Seconds(DateAndTime.Now).ToString();
                    if (string.Compare(domain.Trim(), "", false) == 0 | string.Compare(domain.Trim(), ".", false) == 0)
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
                        ProjectData.SetProjectError(ex);
                        PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                        ProjectData.ClearProjectError();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.DoAction");
                    ProjectData.ClearProjectError();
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
            string result;
            try
            {
                result = TokenSerialManager.FindUniqueUser_Core(serialNumber);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.FindUniqueUser");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.FindUniqueUser");
            }
            return result;
        }

        private static string FindUniqueUser_Core(string serialNumber)
        {
            string result;
            try
            {
                string user = "";
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    using DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                    string namingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                    using DirectoryEntry root = new DirectoryEntry("LDAP://" + namingContext);
                    using DirectorySearcher searcher = new DirectorySearcher(root);
                    searcher.Filter = string.Format("(&(objectClass=user)({0}={1}{2}*))", TokenSerialManager.ATTRIBUTE_NAME, TokenSerialManager.PREFIX, AdLdapFilterEscaping.LdapEscape(serialNumber));
                    searcher.PropertiesToLoad.Add("sAMAccountName");
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        if (results.Count == 1)
                        {
                            SearchResult searchResult = results[0];
                            if (searchResult.Properties.Contains("sAMAccountName"))
                            {
                                user = searchResult.Properties["sAMAccountName"][0].ToString();
                            }
                        }
                    }
                }
                result = user;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.FindUniqueUser");
                result = "";
                ProjectData.ClearProjectError();
            }
            return result;
        }

        private static DirectoryEntry GetUserEntry(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            DirectoryEntry result;
            try
            {
                result = TokenSerialManager.GetUserEntry_Core(samAccountName);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.GetUserEntry");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.GetUserEntry");
            }
            return result;
        }

        private static DirectoryEntry GetUserEntry_Core(string samAccountName)
        {
            DirectoryEntry result = null;
            try
            {
                if (TokenSerialManager.IsDomainMemberOnline())
                {
                    if (samAccountName.Contains("\\"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '\\'
                        })[1];
                    }
                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '@'
                        })[0];
                    }
                    using DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                    string namingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                    using DirectoryEntry root = new DirectoryEntry("LDAP://" + namingContext);
                    using DirectorySearcher searcher = new DirectorySearcher(root)
                    {
                        Filter = string.Format("(sAMAccountName={0})", AdLdapFilterEscaping.LdapEscape(samAccountName)),
                        SearchScope = SearchScope.Subtree,
                        PropertiesToLoad =
                    {
                        "distinguishedName"
                    }
                    };
                    SearchResult searchResult = searcher.FindOne();
                    if (searchResult != null)
                    {
                        string dn = searchResult.Properties["distinguishedName"][0].ToString();
                        result = new DirectoryEntry("LDAP://" + dn);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.GetUserEntry");
                ProjectData.ClearProjectError();
                return null;
            }
            return result;
        }

        public static DirectoryEntry ReadUserEntry(string samAccountName)
        {
            Stopwatch sw = Stopwatch.StartNew();
            DirectoryEntry result;
            try
            {
                result = TokenSerialManager.ReadUserEntry_Core(samAccountName);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadUserEntry");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.ReadUserEntry");
            }
            return result;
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
                if (string.Compare(samAccountName, "", false) != 0)
                {
                    if (samAccountName.Contains("\\"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '\\'
                        })[1];
                    }
                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split(new char[]
                        {
                            '@'
                        })[0];
                    }
                    using DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE");
                    string namingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                    using DirectoryEntry root = new DirectoryEntry("LDAP://" + namingContext);
                    using DirectorySearcher searcher = new DirectorySearcher(root)
                    {
                        Filter = string.Format("(sAMAccountName={0})", AdLdapFilterEscaping.LdapEscape(samAccountName)),
                        SearchScope = SearchScope.Subtree,
                        PropertiesToLoad =
                    {
                        "distinguishedName"
                    }
                    };
                    SearchResult searchResult = searcher.FindOne();
                    if (searchResult != null)
                    {
                        string dn = searchResult.Properties["distinguishedName"][0].ToString();
                        return new DirectoryEntry("LDAP://" + dn);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.ReadUserEntry");
                ProjectData.ClearProjectError();
                return null;
            }
            return null;
        }

        public static bool CanWriteUserAttribute(string testSamAccountName = "")
        {
            Stopwatch sw = Stopwatch.StartNew();
            bool result;
            try
            {
                result = TokenSerialManager.CanWriteUserAttribute_Core(testSamAccountName);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.CanWriteUserAttribute");
                throw;
            }
            finally
            {
                PelveVik.TOTPHelper.LogAdTime(sw, "TokenSerialManager.CanWriteUserAttribute");
            }
            return result;
        }

        private static bool CanWriteUserAttribute_Core(string testSamAccountName = "")
        {
            bool result;
            try
            {
                if (testSamAccountName == null)
                {
                    testSamAccountName = "";
                }
                testSamAccountName = testSamAccountName.Trim();
                if (string.Compare(testSamAccountName, "", false) == 0)
                {
                    testSamAccountName = Environment.UserName;
                }
                if (testSamAccountName.Contains("\\"))
                {
                    testSamAccountName = testSamAccountName.Split(new char[]
                    {
                        '\\'
                    })[1];
                }
                if (testSamAccountName.Contains("@"))
                {
                    testSamAccountName = testSamAccountName.Split(new char[]
                    {
                        '@'
                    })[0];
                }
                DirectoryEntry entry = TokenSerialManager.ReadUserEntry(testSamAccountName);
                if (entry == null)
                {
                    return false;
                }
                PropertyValueCollection values = entry.Properties[TokenSerialManager.ATTRIBUTE_NAME];
                values.Add("mitetia_TEST_PERMISSION");
                entry.CommitChanges();
                values.Remove("mitetia_TEST_PERMISSION");
                entry.CommitChanges();
                entry.Close();
                result = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.CanWriteUserAttribute");
                result = false;
                ProjectData.ClearProjectError();
            }
            catch (COMException ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.CanWriteUserAttribute");
                result = false;
                ProjectData.ClearProjectError();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                PelveVik.TOTPHelper.LogAdError(ex, "TokenSerialManager.CanWriteUserAttribute");
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }
    }
}
