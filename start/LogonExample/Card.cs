using System;

namespace LogonExample
{
    internal static partial class Program
    {
        // card [reader name]: starts both card-reader copies and prints each card's serial until Enter is pressed.
        private static int Card(string[] args)
        {
            string readerName = args.Length > 0 ? args[0] : "";
            var webSso = new WebSSOLib.MiteTia_Mifare();
            var pelveVik = new PelveVik.MiteTia_Mifare();
            webSso.NewCardSerialNumber += (sender, e) => Console.WriteLine("WebSSOLib card serial: " + e.SerialNumber);
            pelveVik.NewCardSerialNumber += (sender, e) => Console.WriteLine("PelveVik card serial: " + e.SerialNumber);
            webSso.CardWasRemoved += (card, reader) => Console.WriteLine("WebSSOLib: card removed");
            pelveVik.CardWasRemoved += (card, reader) => Console.WriteLine("PelveVik: card removed");
            webSso.GetDevices(readerName);
            pelveVik.GetDevices(readerName);
            Console.WriteLine("Readers: " + string.Join(", ", WebSSOLib.MiteTia_Mifare.Allreaders()) + " (Enter ends)");
            Console.ReadLine();
            webSso.Dispose();
            pelveVik.Dispose();
            return 0;
        }
    }
}
