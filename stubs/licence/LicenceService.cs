// Stand-in for the MiteTia product licence service, which is the maker's and not here.
// It always refuses: no key, setting, date or caller makes it answer licensed.
namespace MiteTiaLicence
{
    internal static class LicenceService
    {
        public static bool IsLicensed(string product)
        {
            return false;
        }
    }
}
