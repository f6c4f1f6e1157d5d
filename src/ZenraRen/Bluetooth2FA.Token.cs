using System;
using System.IO;
using DortaLia;
using Microsoft.VisualBasic;

namespace ZenraRen
{
    // Bluetooth2FA's token file: where it goes and how it is kept.
    internal partial class Bluetooth2FA
    {
        private static string MiteTiaDataFolder => provider.MiteTiaDataFolder;

        // Writes <data folder>\ZenraRen\<name>.b64, the file that provider.Validate_Bluetooth reads, leaves it to the
        // administrators and the token's user, and copies it to the remote data folder when one is set.
        private void SaveToken(string encryptedBase64, string fileBaseName)
        {
            string file = MiteTiaDataFolder + "ZenraRen\\" + fileBaseName + ".b64";
            Directory.CreateDirectory(MiteTiaDataFolder + "ZenraRen\\");
            File.WriteAllText(file, encryptedBase64);
            try
            {
                provider.HardenFile(file);
                provider.AddUserPermission(file, tokenUser, tokenDomain);
            }
            catch (Exception ex)
            {
                NorriZo.MiteTiaHelper.WriteLog("Bluetooth token rights not set: " + ex.Message);
            }
            provider.CopyToRemoteDataFolder(file, "ZenraRen", fileBaseName + ".b64");
            Interaction.MsgBox("The Bluetooth token of " + fileBaseName + " is stored.", MsgBoxStyle.Information, "Success");
        }
    }
}
