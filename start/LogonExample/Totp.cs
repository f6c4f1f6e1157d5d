using System;

namespace LogonExample
{
    internal static partial class Program
    {
        // totp <user> <code> <pin> [serial]: the TOTP logon. On a domain member the user's TOTP data is first read from the
        // directory and handed in as the AD blob; then MiteTia_totp checks the code and gives back the stored logon.
        private static int Totp(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: LogonExample.exe totp <user> <code> <pin> [serial]");
                return 1;
            }
            string user = args[0], code = args[1], pin = args[2], serial = args.Length > 3 ? args[3] : "";
            string aduserblob = "";
            if (DortaLia.TokenSerialManager.IsDomainMember())
            {
                aduserblob = DortaLia.TokenSerialManager.ReadTOTPForUser(user) ?? "";
                Console.WriteLine("TOTP data in AD: " + (aduserblob == "" ? "none" : "found"));
            }
            string userOut = "", domainOut = "", passwordOut = "";
            bool ok = PelveVik.MiteTia_totp.GetUserDomainPass(ref userOut, ref domainOut, ref passwordOut, user, code, pin, serial, aduserblob);
            Console.WriteLine("logon: " + (ok ? "accepted" : "refused"));
            if (ok)
            {
                Console.WriteLine("user: " + userOut);
                Console.WriteLine("domain: " + domainOut);
                Console.WriteLine("password: " + new string('*', passwordOut.Length) + " (" + passwordOut.Length + " characters)");
            }
            return ok ? 0 : 2;
        }
    }
}
