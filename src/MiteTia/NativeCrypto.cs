using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NorriZo
{
    // The CryptoAPI calls (advapi32) that the framework does not wrap.
    internal static class NativeCrypto
    {
        private const uint CRYPT_MACHINE_KEYSET = 0x20, CRYPT_SILENT = 0x40;
        private const uint PP_KEYEXCHANGE_PIN = 32, PP_SIGNATURE_PIN = 33;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        // Hands the PIN to the CSP that holds the certificate's private key (PP_KEYEXCHANGE_PIN / PP_SIGNATURE_PIN),
        // so the key opens without a PIN prompt. RSA_Provider and UniqueName get the key and its container.
        public static bool SetPinForPrivateKey(ref X509Certificate2 cert, string PIN, ref RSACryptoServiceProvider RSA_Provider, ref string UniqueName)
        {
            UniqueName = MiteTiaCredProvider.certificates.UniqueContainerName(ref cert, ref RSA_Provider);
            if (RSA_Provider == null || string.IsNullOrEmpty(PIN))
                return false;
            CspKeyContainerInfo info = RSA_Provider.CspKeyContainerInfo;
            if (!CryptAcquireContext(out IntPtr prov, info.KeyContainerName, info.ProviderName, (uint)info.ProviderType, CRYPT_SILENT | (info.MachineKeyStore ? CRYPT_MACHINE_KEYSET : 0)))
                return false;
            try
            {
                uint param = info.KeyNumber == KeyNumber.Signature ? PP_SIGNATURE_PIN : PP_KEYEXCHANGE_PIN;
                return CryptSetProvParam(prov, param, Encoding.ASCII.GetBytes(PIN + "\0"), 0);
            }
            finally
            {
                CryptReleaseContext(prov, 0);
            }
        }
    }
}
