using System.IO;

namespace DortaLia
{
    // provider's members for the Bluetooth logon (Validate_Bluetooth).
    internal partial class provider
    {
        // Copies <remote>\<subFolder>\<pattern> files into <local>\<subFolder>\ where the local copy is missing or older.
        private static void CopyRemoteFiles(string subFolder, string pattern, string localDataFolder, string remoteDataFolder)
        {
            string source = remoteDataFolder + subFolder + "\\", target = localDataFolder + subFolder + "\\";
            if (!Directory.Exists(source))
                return;
            Directory.CreateDirectory(target);
            foreach (FileInfo remote in new DirectoryInfo(source).GetFiles(pattern))
            {
                var local = new FileInfo(target + remote.Name);
                if (!local.Exists || local.LastWriteTimeUtc < remote.LastWriteTimeUtc)
                    remote.CopyTo(target + remote.Name, true);
            }
        }

        // The default PIN configured under HKLM\SOFTWARE\Selravio\CSP\DefaultSerialPIN, else "0000".
        private string DefaultSerialPIN()
        {
            string pin = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\CSP\DefaultSerialPIN", true, false).Trim();
            return pin == "" ? "0000" : pin;
        }
    }
}
