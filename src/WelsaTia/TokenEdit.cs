using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DortaLia.stickcredentials;
using Newtonsoft.Json;

namespace WelsaTia
{
    // The card token file <data folder>\MiteTiaSerialCredentials\<SERIAL>.b64 and the user's AD soft token.
    internal static class TokenEdit
    {
        // the key header that Module1.CreateSoftToken and NFCAdmin use for card token files
        internal const string KeyHeader = "PADDING_SECRET_PLACEHOLDER";

        internal static string TokenFolder(string datafolder)
        {
            string folder = datafolder != null && datafolder.Contains("\\") ? datafolder : DortaLia.provider.MiteTiaDataFolder;
            if (!folder.EndsWith("\\")) folder += "\\";
            return folder + @"MiteTiaSerialCredentials\";
        }

        public static bool LoadTokenFile(string serial, ref Dictionary<string, StickUser> tokens, string datafolder)
        {
            string file = TokenFolder(datafolder) + serial + ".b64";
            if (!File.Exists(file)) return false;
            string json = PlainHelper.AES_Decrypt(File.ReadAllText(file), serial + KeyHeader, false);
            if (json == "") return false;
            tokens = JsonConvert.DeserializeObject<Dictionary<string, StickUser>>(json) ?? tokens;
            return true;
        }

        internal static ADCredentials ReadADCredentials(string user)
        {
            string data = DortaLia.TokenSerialManager.ReadDataForUser(user);
            return string.IsNullOrWhiteSpace(data) ? default : JsonConvert.DeserializeObject<ADCredentials>(data);
        }

        public static string List2adSerialsByUser(string user)
        {
            ADCredentials creds = ReadADCredentials(user);
            if (creds.AllowedSerials == null) return "";
            return string.Join(", ", creds.AllowedSerials.Select(s => s.Serial));
        }

        public static bool UpdatePasswordInADSofttoken(string user, string newPassword)
        {
            ADCredentials creds = ReadADCredentials(user);
            if (string.IsNullOrEmpty(creds.Username)) return false;
            creds.Password = newPassword;
            return DortaLia.TokenSerialManager.StoreDataForUser(user, JsonConvert.SerializeObject(creds));
        }
    }

    internal static partial class Module1
    {
        // Writes the card token file, hardens it for its users and copies it to the remote data folder when one is set.
        private static bool SaveToken(string encryptedcredentials, string serial, string datafolder)
        {
            try
            {
                string folder = TokenEdit.TokenFolder(datafolder);
                Directory.CreateDirectory(folder);
                string file = folder + serial + ".b64";
                File.WriteAllText(file, encryptedcredentials);
                try { DortaLia.provider.HardenFile(file); } catch (Exception) { }
                Console.WriteLine("\r\nSaved: " + file + "\r\n");
                DortaLia.provider.CopyToRemoteDataFolder(file, "MiteTiaSerialCredentials", serial + ".b64");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("\r\nProblem: " + ex.Message + "\r\n");
                ErrorCode = 1014;
                return false;
            }
        }
    }
}
