// Stands in for the PC/SC smart-card service (WinScard.dll: SCardListReaders, SCardGetStatusChange,
// SCardTransmit) and the reader hardware behind it: the readers, and the card on each, are read from the
// plain-text file that the environment variable MITETIA_MIFARE_FILE names. The file is read again on every
// reader listing and every poll (250 ms), so a card is put on or taken off while a program runs by
// rewriting the file.
//
// File format: one statement a line; blank lines and lines starting with '#' are skipped; leading
// spaces do not matter; hex is written without spaces, either case.
//   reader <name>            a reader (the name is the rest of the line); the lines below, up to the
//                            next "reader", describe the card on it
//   uid <hex>                a card is on this reader, with this UID (what FF CA 00 00 00 answers)
//   atr <hex>                the card's ATR (default 3B8F8001804F0CA000000306030001000000006A, a
//                            MIFARE Classic 1K)
//   apdu <hex> <hex>         the card answers the first APDU with the second (data and SW1 SW2);
//                            any APDU not listed is answered 6A82
// A reader without a "uid" line is empty. Variable unset, or file missing: no readers.
// Example:
//   reader ACS ACR122U PICC Interface 0
//   uid 04A1B2C3D4E5F6
//   apdu 00A4040009436F6465425F534D53 112233449000
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MiFare
{
    internal sealed class CardSpec
    {
        internal const string DefaultAtr = "3B8F8001804F0CA000000306030001000000006A";

        internal string Uid = "";
        internal string Atr = DefaultAtr;
        internal readonly Dictionary<string, string> Answers = new Dictionary<string, string>(StringComparer.Ordinal);

        // Two descriptions are the same card when everything the card shows is the same.
        internal string Identity
        {
            get
            {
                var sb = new StringBuilder();
                sb.Append(Uid).Append('|').Append(Atr);
                foreach (var kv in Answers.OrderBy(k => k.Key, StringComparer.Ordinal))
                    sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
                return sb.ToString();
            }
        }
    }

    internal sealed class ReaderSpec
    {
        internal string Name;
        internal CardSpec Card; // null: no card on the reader
    }

    internal static class Setting
    {
        internal const string Variable = "MITETIA_MIFARE_FILE";

        // The readers as the file describes them now.
        internal static List<ReaderSpec> Read()
        {
            string path = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrWhiteSpace(path))
                return new List<ReaderSpec>();
            return Parse(ReadText(path) ?? "");
        }

        private static string ReadText(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        internal static List<ReaderSpec> Parse(string text)
        {
            var readers = new List<ReaderSpec>();
            ReaderSpec current = null;
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                int sp = line.IndexOfAny(new[] { ' ', '\t' });
                string word = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                string[] args = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                if (word == "reader")
                {
                    if (rest.Length == 0) { Skip(n, "reader without a name"); continue; }
                    current = new ReaderSpec { Name = rest };
                    readers.Add(current);
                    continue;
                }
                if (current == null) { Skip(n, "'" + word + "' before any 'reader' line"); continue; }
                if (current.Card == null)
                    current.Card = new CardSpec();
                switch (word)
                {
                    case "uid":
                        if (args.Length != 1 || !IsHex(args[0])) { Skip(n, "uid needs one hex value"); continue; }
                        current.Card.Uid = args[0].ToUpperInvariant();
                        break;
                    case "atr":
                        if (args.Length != 1 || !IsHex(args[0]) || args[0].Length > 72) { Skip(n, "atr needs one hex value of at most 36 bytes"); continue; }
                        current.Card.Atr = args[0].ToUpperInvariant();
                        break;
                    case "apdu":
                        if (args.Length != 2 || !IsHex(args[0]) || !IsHex(args[1]) || args[1].Length < 4) { Skip(n, "apdu needs a hex APDU and a hex answer ending in SW1 SW2"); continue; }
                        current.Card.Answers[args[0].ToUpperInvariant()] = args[1].ToUpperInvariant();
                        break;
                    default:
                        Skip(n, "unknown word '" + word + "'");
                        continue;
                }
            }
            // A card is on a reader only when its UID is given.
            foreach (var r in readers)
                if (r.Card != null && r.Card.Uid.Length == 0)
                    r.Card = null;
            return readers;
        }

        internal static bool IsHex(string s)
        {
            if (s.Length == 0 || s.Length % 2 != 0)
                return false;
            foreach (char c in s)
                if (!Uri.IsHexDigit(c))
                    return false;
            return true;
        }

        internal static byte[] FromHex(string s)
        {
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            return b;
        }

        internal static string ToHex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
                sb.Append(x.ToString("X2"));
            return sb.ToString();
        }

        private static void Skip(int lineIndex, string why)
        {
            MiFareDiagnostics.Write(Variable + " line " + (lineIndex + 1) + " skipped: " + why);
        }
    }
}
