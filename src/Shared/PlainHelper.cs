using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

// The product's shared helper module (registry, AES, time, drives), used without a using from every namespace.
// get_/set_RegistryRW_STR are the accessors of the parameterized property RegistryRW_STR(path, use64, asDword).
internal static class PlainHelper
{
    // path: "HKLM\Key\...\ValueName" (HKLM, HKCU, HKU, HKCR)
    private static RegistryKey OpenKey(string path, bool use64, bool create, out string valueName)
    {
        int first = path.IndexOf('\\'), last = path.LastIndexOf('\\');
        valueName = path.Substring(last + 1);
        RegistryHive hive;
        switch (path.Substring(0, first).ToUpperInvariant())
        {
            case "HKLM": case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
            case "HKCU": case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
            case "HKU": case "HKEY_USERS": hive = RegistryHive.Users; break;
            default: hive = RegistryHive.ClassesRoot; break;
        }
        RegistryKey root = RegistryKey.OpenBaseKey(hive, use64 ? RegistryView.Registry64 : RegistryView.Default);
        string sub = last > first ? path.Substring(first + 1, last - first - 1) : "";
        return create ? root.CreateSubKey(sub) : root.OpenSubKey(sub);
    }

    public static string get_RegistryRW_STR(string path, bool use64 = true, bool asDword = false, bool registryFallbackEnc = false)
    {
        try
        {
            using (RegistryKey key = OpenKey(path, use64, false, out string valueName))
            {
                object value = key?.GetValue(valueName);
                if (value == null) return "";
                string text = value is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(value);
                return registryFallbackEnc ? AES_Decrypt(text, FallbackKey) : text;
            }
        }
        catch (Exception) { return ""; }
    }

    public static void set_RegistryRW_STR(string path, bool use64, bool asDword, string value)
    {
        set_RegistryRW_STR(path, use64, asDword, false, value);
    }

    public static void set_RegistryRW_STR(string path, bool use64, bool asDword, bool registryFallbackEnc, string value)
    {
        using (RegistryKey key = OpenKey(path, use64, true, out string valueName))
        {
            if (asDword && int.TryParse(value, out int number))
                key.SetValue(valueName, number, RegistryValueKind.DWord);
            else
                key.SetValue(valueName, registryFallbackEnc ? AES_Encrypt(value ?? "", FallbackKey, false) : value ?? "", RegistryValueKind.String);
        }
    }

    // Values written with the registry fallback are bound to this machine.
    private static string FallbackKey => "MiteTiaRegistryFallback" + Environment.MachineName;

    // AES-256-CBC; the key is the SHA-256 of the password, a random IV leads the cipher text.
    public static byte[] AES_EncryptBA(byte[] data, string password)
    {
        using (var aes = Aes.Create())
        using (var sha = SHA256.Create())
        {
            aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
            aes.GenerateIV();
            using (var enc = aes.CreateEncryptor())
            {
                byte[] cipher = enc.TransformFinalBlock(data, 0, data.Length);
                return aes.IV.Concat(cipher).ToArray();
            }
        }
    }

    public static byte[] AES_DecryptBA(byte[] data, string password)
    {
        using (var aes = Aes.Create())
        using (var sha = SHA256.Create())
        {
            aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(password));
            aes.IV = data.Take(16).ToArray();
            using (var dec = aes.CreateDecryptor())
                return dec.TransformFinalBlock(data, 16, data.Length - 16);
        }
    }

    public static string AES_Encrypt(string plain, string password, bool flag)
    {
        try { return Convert.ToBase64String(AES_EncryptBA(Encoding.UTF8.GetBytes(plain), password)); }
        catch (Exception) { return ""; }
    }

    // "" when the text is not base64 or the key is wrong
    public static string AES_Decrypt(string cipher, string password, bool flag = false)
    {
        try { return Encoding.UTF8.GetString(AES_DecryptBA(Convert.FromBase64String(cipher), password)); }
        catch (Exception) { return ""; }
    }

    public static ulong Get_Seconds(DateTime t)
    {
        return (ulong)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    public static string GUIDstr => Guid.NewGuid().ToString();

    public static string[] USBDrives()
    {
        return DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Removable).Select(d => d.Name).ToArray();
    }

    public static string[] FixedDrives()
    {
        return DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).Select(d => d.Name).ToArray();
    }
}

// The registry reader for the logon threads: one reader at a time.
internal static class PlainHelperThreadSafe
{
    private static readonly object registryLock = new object();

    public static string get_RegistryRW_STR(string path)
    {
        lock (registryLock) return PlainHelper.get_RegistryRW_STR(path);
    }
}

// Values kept in memory for a number of seconds: Second_Cacher(key, seconds).
internal static class cacher
{
    private static readonly Dictionary<string, KeyValuePair<DateTime, string>> values = new Dictionary<string, KeyValuePair<DateTime, string>>();

    public static object get_Second_Cacher(string key, long seconds)
    {
        lock (values)
        {
            if (values.TryGetValue(key, out var entry) && (DateTime.UtcNow - entry.Key).TotalSeconds < seconds)
                return entry.Value;
            return "";
        }
    }

    public static void set_Second_Cacher(string key, long seconds, string value)
    {
        lock (values) values[key] = new KeyValuePair<DateTime, string>(DateTime.UtcNow, value);
    }
}

internal static class AdLdapFilterEscaping
{
    // RFC 4515 escaping of a value inside an LDAP filter
    public static string LdapEscape(string value) => DortaLia.AdPermissionHelper.EscapeLdapFilterValue(value);
}
