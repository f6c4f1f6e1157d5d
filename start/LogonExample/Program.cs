using System;
using System.Collections.Generic;
using System.Linq;

namespace LogonExample
{
    // Plays the Windows credential provider's part: each part creates the real logon-side class and calls it as the logon would.
    internal static partial class Program
    {
        private static readonly Dictionary<string, Func<string[], int>> parts = new Dictionary<string, Func<string[], int>>(StringComparer.OrdinalIgnoreCase)
        {
            ["totp"] = Totp,
            ["card"] = Card,
            ["bluetooth"] = Bluetooth,
            ["2fa"] = TwoFactor,
        };

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0 || !parts.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("Usage: LogonExample.exe " + string.Join(" | ", parts.Keys) + " [arguments]");
                return 1;
            }
            return parts[args[0]](args.Skip(1).ToArray());
        }
    }
}
