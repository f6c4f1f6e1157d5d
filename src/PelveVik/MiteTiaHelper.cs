namespace PelveVik
{
    // The data folder as the TOTP code reads it: the one folder the provider keeps (HKLM\SOFTWARE\MiteTia\DataFolder).
    internal static class MiteTiaHelper
    {
        public static string MiteTiaDataFolder => DortaLia.provider.MiteTiaDataFolder;
    }
}
