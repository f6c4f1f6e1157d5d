using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DortaLia
{
    // provider's data folders, rights and licence.
    internal partial class provider
    {
        // HKLM\Software\MiteTia\Config\UseBluetooth = "1" turns the Bluetooth factor on
        public bool UseBluetooth { get; }

        // logonSide: the credential provider (true) or an admin tool (false); both read the same settings.
        public provider(bool logonSide = true)
        {
            UseBluetooth = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\UseBluetooth", true, false).Trim() == "1";
        }

        // HKLM\SOFTWARE\MiteTia\DataFolder, else <CommonApplicationData>\MiteTia\; always ends with "\"
        public static string MiteTiaDataFolder
        {
            get
            {
                string folder = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\DataFolder", true, false).Trim();
                if (folder == "")
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MiteTia";
                return folder.EndsWith("\\") ? folder : folder + "\\";
            }
        }

        // HKLM\SOFTWARE\MiteTia\RemoteDataFolder, "" when none is set
        public static string RemoteMiteTiaDataFolder
        {
            get
            {
                string folder = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\RemoteDataFolder", true, false).Trim();
                return folder == "" || folder.EndsWith("\\") ? folder : folder + "\\";
            }
        }

        public static bool HasAdminRights()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool SmartLoginIsLicensed()
        {
            return MiteTiaLicence.LicenceService.IsLicensed("SmartLogin");
        }

        // Copies a token file to <remote data folder>\<subFolder>\<name> when a remote data folder is set and exists (as NFCAdmin copies card tokens),
        // and lets Domain Computers read and write the copy.
        public static void CopyToRemoteDataFolder(string file, string subFolder, string name)
        {
            string remote = RemoteMiteTiaDataFolder;
            if (!remote.Contains("\\") || !Directory.Exists(remote))
                return;
            Directory.CreateDirectory(remote + subFolder + "\\");
            File.Copy(file, remote + subFolder + "\\" + name, true);
            try
            {
                FileAclHelper.AddReadWriteForDomainComputers(remote + subFolder + "\\" + name);
            }
            catch (Exception ex)
            {
                NorriZo.MiteTiaHelper.WriteLog("Remote token rights not set: " + ex.Message);
            }
        }

        // Only SYSTEM and the administrators keep access to a token file.
        public static void HardenFile(string path)
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(path, security);
        }

        // Lets the token's user read the file.
        public static void AddUserPermission(string path, string userName, string domainName)
        {
            string account = domainName == null || domainName.Trim() == "" || domainName.Trim() == "." ? Environment.MachineName + "\\" + userName : domainName + "\\" + userName;
            FileSecurity security = File.GetAccessControl(path);
            security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.Read, AccessControlType.Allow));
            File.SetAccessControl(path, security);
        }
    }

    internal static class FileAclHelper
    {
        // Domain Computers (RID 515 of this machine's domain) may read and write a file in the remote data folder.
        public static void AddReadWriteForDomainComputers(string path)
        {
            var domainComputers = (SecurityIdentifier)new NTAccount(TokenSerialManager.DomainName(), "Domain Computers").Translate(typeof(SecurityIdentifier));
            FileSecurity security = File.GetAccessControl(path);
            security.AddAccessRule(new FileSystemAccessRule(domainComputers, FileSystemRights.Read | FileSystemRights.Write, AccessControlType.Allow));
            File.SetAccessControl(path, security);
        }
    }
}
