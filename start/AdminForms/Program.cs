using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace AdminForms
{
    internal static class Program
    {
        private static readonly Dictionary<string, Func<Form>> forms = new Dictionary<string, Func<Form>>(StringComparer.OrdinalIgnoreCase)
        {
            ["linkotpform"] = () => new PelveVik.linkotpform(),
            ["NFCAdmin"] = () => new DortaLia.NFCAdmin(),
            ["EncryptCredentials"] = () => new NorriZo.EncryptCredentials(),
            ["sticktoken"] = () => new DortaLia.sticktoken(),
            ["Bluetooth2FA"] = () => new ZenraRen.Bluetooth2FA(),
        };

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1 || !forms.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("Usage: AdminForms.exe " + string.Join(" | ", forms.Keys));
                return 1;
            }
            Application.EnableVisualStyles();
            Application.Run(forms[args[0]]());
            return 0;
        }
    }
}
