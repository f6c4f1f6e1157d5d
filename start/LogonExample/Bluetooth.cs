using System;

namespace LogonExample
{
    // The logon's Bluetooth check and its 2FA form.
    internal static partial class Program
    {
        // bluetooth <user> [<pin>]: user, domain\user or user@domain; prints what the check hands back to the logon.
        private static int Bluetooth(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: LogonExample.exe bluetooth <user> [<pin>]");
                return 1;
            }
            string user = args[0], password = "", pin = args.Length > 1 ? args[1] : "", action = "0";
            bool validated = false, neverDoAction = false;
            new DortaLia.provider().Validate_Bluetooth(ref user, ref password, ref pin, ref validated, ref neverDoAction, ref action);
            Console.WriteLine("validated: " + validated);
            Console.WriteLine("user: " + user);
            Console.WriteLine("password: " + password);
            Console.WriteLine("action: " + action);
            return validated ? 0 : 2;
        }

        // 2fa: opens Link2FA.Form1 from the assembly that HKLM\Software\MiteTia\2FAPath names.
        private static int TwoFactor(string[] args)
        {
            DortaLia.provider.Launch2FA();
            return 0;
        }
    }
}
