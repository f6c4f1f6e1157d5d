// EncryptCredentials (namespace NorriZo) names this class certificates, MiteTia_totp MiteTiaCredProvider.certificates: one class for both.
global using certificates = MiteTiaCredProvider.certificates;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MiteTiaCredProvider
{
    // The encryption certificates of MiteTia: the RSA certificates with a private key in the user's and the machine's
    // "My" store, found by thumbprint or serial, their key container, and the machine's own self-signed encryption
    // certificates (CN=MiteTia_TOTP, CN=MiteTia_Encryption), created in LocalMachine\My with an exportable key when missing.
    internal class certificates
    {
        private const string RsaOid = "1.2.840.113549.1.1.1";

        public X509Certificate2Collection EnumerateCertStore(StoreLocation location)
        {
            var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return new X509Certificate2Collection(store.Certificates); // Mono empties store.Certificates on Close
            }
            finally
            {
                store.Close();
            }
        }

        // Certificates that can decrypt a token: an RSA key with its private part here, and a key usage (if any) that allows encryption.
        public X509Certificate2Collection EnumerateEncCerts(bool TimeValidOnly, bool HardWareOnly, bool ShowMachineStore)
        {
            var result = new X509Certificate2Collection();
            var locations = ShowMachineStore ? new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine } : new[] { StoreLocation.CurrentUser };
            foreach (StoreLocation location in locations)
            {
                foreach (X509Certificate2 c in EnumerateCertStore(location))
                {
                    try
                    {
                        if (!c.HasPrivateKey || c.PublicKey.Oid.Value != RsaOid)
                            continue;
                        var usage = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                        if (usage != null && (usage.KeyUsages & (X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment)) == 0)
                            continue;
                        if (TimeValidOnly && (DateTime.Now < c.NotBefore || DateTime.Now > c.NotAfter))
                            continue;
                        if (HardWareOnly && !((c.PrivateKey as RSACryptoServiceProvider)?.CspKeyContainerInfo.HardwareDevice ?? false))
                            continue;
                        result.Add(c);
                    }
                    catch (CryptographicException)
                    {
                        // a private key that cannot be opened is not listed
                    }
                }
            }
            return result;
        }

        // The machine's encryption certificate CN=<SubjectName>; created when missing (needs the rights to write LocalMachine\My).
        public static X509Certificate2 Get_EncCertificate(string SubjectName, ref byte[] CertHash)
        {
            X509Certificate2 cert = FindInStores(c => c.HasPrivateKey && c.Subject.Equals("CN=" + SubjectName.Trim(), StringComparison.OrdinalIgnoreCase), StoreLocation.LocalMachine);
            if (cert == null)
            {
                byte[] pfx = null;
                cert = CreateSelfSignCertificate(SubjectName.Trim(), DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(50), true, true, ref pfx);
            }
            CertHash = cert?.GetCertHash();
            return cert;
        }

        public static X509Certificate2 CertBySerial(string SerialNumber)
        {
            string serial = (SerialNumber ?? "").Replace(" ", "");
            return FindInStores(c => c.SerialNumber.Equals(serial, StringComparison.OrdinalIgnoreCase), StoreLocation.LocalMachine, StoreLocation.CurrentUser);
        }

        // Role: the store the certificate was found in; RSA_Provider and ContainerName: its private key, when it has one.
        public static X509Certificate2 CertByHash(ref string Thumbprint, ref string Role, ref RSACryptoServiceProvider RSA_Provider, ref string ContainerName)
        {
            string hash = (Thumbprint ?? "").Replace(" ", "");
            foreach (StoreLocation location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                X509Certificate2 cert = FindInStores(c => c.Thumbprint.Equals(hash, StringComparison.OrdinalIgnoreCase), location);
                if (cert != null)
                {
                    Role = location.ToString();
                    if (cert.HasPrivateKey)
                        ContainerName = UniqueContainerName(ref cert, ref RSA_Provider);
                    return cert;
                }
            }
            return null;
        }

        // The CSP's unique name of the certificate's key container ("" without a private key).
        public static string UniqueContainerName(ref X509Certificate2 cert, ref RSACryptoServiceProvider RSA_Provider)
        {
            if (cert == null || !cert.HasPrivateKey)
                return "";
            RSA_Provider = cert.PrivateKey as RSACryptoServiceProvider;
            if (RSA_Provider == null)
                return "";
            // a key that comes in no named container (Mono hands out such copies) is named by its certificate
            return string.IsNullOrEmpty(RSA_Provider.CspKeyContainerInfo.KeyContainerName) ? cert.Thumbprint : RSA_Provider.CspKeyContainerInfo.UniqueKeyContainerName;
        }

        // A self-signed RSA 2048 / SHA-256 encryption certificate CN=<SubjectName>, stored in LocalMachine\My (MachineKey) or
        // CurrentUser\My with its key in the container named after the hash of its signed part; PFXArray: the certificate with its key (no password).
        public static X509Certificate2 CreateSelfSignCertificate(string SubjectName, DateTime NotBefore, DateTime NotAfter, bool MachineKey, bool Exportable, ref byte[] PFXArray)
        {
            X509Certificate2 cert;
            RSAParameters key;
            string container;
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.PersistKeyInCsp = false;
                key = rsa.ExportParameters(true);
                byte[] name = new X500DistinguishedName("CN=" + SubjectName).RawData;
                byte[] serial = new byte[16];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(serial);
                serial[0] &= 0x7F;
                byte[] sha256Rsa = Der(0x30, Oid(new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x0B }), Der(0x05));
                byte[] spki = Der(0x30,
                    Der(0x30, Oid(new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }), Der(0x05)),
                    Der(0x03, new byte[] { 0 }, Der(0x30, Integer(key.Modulus), Integer(key.Exponent))));
                // key usage (critical): digitalSignature, keyEncipherment, dataEncipherment
                byte[] keyUsage = Der(0x30, Oid(new byte[] { 0x55, 0x1D, 0x0F }), Der(0x01, new byte[] { 0xFF }), Der(0x04, Der(0x03, new byte[] { 0x05, 0xB0 })));
                byte[] tbs = Der(0x30,
                    Der(0xA0, Integer(new byte[] { 2 })),
                    Integer(serial),
                    sha256Rsa,
                    name,
                    Der(0x30, Time(NotBefore), Time(NotAfter)),
                    name,
                    spki,
                    Der(0xA3, Der(0x30, keyUsage)));
                byte[] signature = rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var sha = SHA256.Create())
                    container = BitConverter.ToString(sha.ComputeHash(tbs)).Replace("-", "");
                cert = new X509Certificate2(Der(0x30, tbs, sha256Rsa, Der(0x03, new byte[] { 0 }, signature)));
            }

            var csp = new CspParameters
            {
                KeyContainerName = container,
                Flags = (MachineKey ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags) | (Exportable ? CspProviderFlags.NoFlags : CspProviderFlags.UseNonExportableKey)
            };
            using (var persisted = new RSACryptoServiceProvider(csp))
            {
                persisted.ImportParameters(key);
                persisted.PersistKeyInCsp = true;
                try
                {
                    cert.PrivateKey = persisted;
                }
                catch (PlatformNotSupportedException)
                {
                    // Mono: its store joins a certificate to the key container named after the hash of its signed part
                }
            }
            StoreLocation location = MachineKey ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
            }
            finally
            {
                store.Close();
            }
            string thumbprint = cert.Thumbprint;
            cert = FindInStores(c => c.Thumbprint == thumbprint, location);
            if (Exportable)
                PFXArray = cert.Export(X509ContentType.Pfx, "");
            return cert;
        }

        private static X509Certificate2 FindInStores(Func<X509Certificate2, bool> match, params StoreLocation[] locations)
        {
            foreach (StoreLocation location in locations)
            {
                X509Certificate2 found = new certificates().EnumerateCertStore(location).Cast<X509Certificate2>().FirstOrDefault(match);
                if (found != null)
                    return found;
            }
            return null;
        }

        // DER: tag, length, contents
        private static byte[] Der(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(b => b).ToArray();
            var length = new List<byte>();
            if (content.Length < 0x80)
                length.Add((byte)content.Length);
            else
            {
                for (int n = content.Length; n > 0; n >>= 8)
                    length.Insert(0, (byte)n);
                length.Insert(0, (byte)(0x80 | length.Count));
            }
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }

        private static byte[] Oid(byte[] encoded) => Der(0x06, encoded);

        // unsigned big-endian integer
        private static byte[] Integer(byte[] value)
        {
            byte[] v = value.SkipWhile((b, i) => b == 0 && i < value.Length - 1).ToArray();
            return Der(0x02, (v[0] & 0x80) != 0 ? new byte[] { 0 } : new byte[0], v);
        }

        // UTCTime up to 2049, GeneralizedTime from 2050 (RFC 5280)
        private static byte[] Time(DateTime t)
        {
            DateTime u = t.ToUniversalTime();
            return u.Year < 2050
                ? Der(0x17, System.Text.Encoding.ASCII.GetBytes(u.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "Z"))
                : Der(0x18, System.Text.Encoding.ASCII.GetBytes(u.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "Z"));
        }
    }
}
