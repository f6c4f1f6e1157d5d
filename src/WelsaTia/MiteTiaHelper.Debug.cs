namespace NorriZo
{
    internal sealed partial class MiteTiaHelper
    {
        // HKLM\Software\Selravio\pdf\debug = "1" turns the log on; read once and kept in isdebug.
        public static bool IsDebugging
        {
            get
            {
                if (isdebug == null || isdebug == "")
                {
                    isdebug = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\Selravio\pdf\debug", true, false);
                    if (isdebug == "") isdebug = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\Selravio\pdf\debug", false, false);
                    if (isdebug != "1") isdebug = "0";
                }
                return isdebug == "1";
            }
        }
    }
}
