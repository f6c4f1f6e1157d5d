using System.IO;
using System.Linq;

namespace NorriZo
{
    internal sealed partial class MiteTiaHelper
    {
        // The token of a certificate's key container: <data folder>\certificates\<container>.token, written by EncryptCredentials.
        // It holds the TOTP token's JSON: encdata (the credentials, AES under key), key (RSA-encrypted with the certificate), hash, serial.
        public static string CertTokenFile(string UniqueContainerName)
        {
            string name = Path.GetInvalidFileNameChars().Concat(new[] { '\\', ':' }).Aggregate(UniqueContainerName.Trim(), (n, c) => n.Replace(c, '_'));
            return DortaLia.provider.MiteTiaDataFolder + @"certificates\" + name + ".token";
        }

        // The stored token of a key container, "" when there is none.
        public static string LoadToken(string UniqueContainerName)
        {
            string file = CertTokenFile(UniqueContainerName);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }
}
