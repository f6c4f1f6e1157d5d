using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using OtpNet;
using PelveVik.My.Resources;
using Newtonsoft.Json;
using System.Management;
using System.DirectoryServices;
using DortaLia;

namespace PelveVik
{
    internal class MiteTia_totp
    {
        public MiteTia_totp()
        {
        }

        /// <summary>
        ///     This is the function to return the TOTP folder "totp" below the data folder
        /// </summary>
        public static string GetOTPFolder()
        {
            string functionReturnValue = "";
            try
            {
                string MiteTiaFolder = MiteTiaHelper.MiteTiaDataFolder;
                if (MiteTiaFolder != null && Operators.CompareString(MiteTiaFolder.Trim(), "", false) != 0 && MiteTiaFolder.Contains("\\"))
                {
                    if (!Directory.Exists(MiteTiaFolder))
                    {
                        Directory.CreateDirectory(MiteTiaFolder);
                    }
                    if (!MiteTiaFolder.EndsWith("\\"))
                    {
                        MiteTiaFolder = MiteTiaFolder + "\\";
                    }
                    MiteTiaFolder = MiteTiaFolder + "totp\\";
                    if (!Directory.Exists(MiteTiaFolder))
                    {
                        Directory.CreateDirectory(MiteTiaFolder);
                    }
                    if (!MiteTiaFolder.EndsWith("\\"))
                    {
                        MiteTiaFolder = MiteTiaFolder + "\\";
                    }
                    functionReturnValue = MiteTiaFolder;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to return the Bluetooth folder "ZenraRen" below the data folder
        /// </summary>
        public static string GetBluetoothFolder()
        {
            string functionReturnValue = "";
            try
            {
                string MiteTiaFolder = MiteTiaHelper.MiteTiaDataFolder;
                if (MiteTiaFolder != null && Operators.CompareString(MiteTiaFolder.Trim(), "", false) != 0 && MiteTiaFolder.Contains("\\"))
                {
                    if (!Directory.Exists(MiteTiaFolder))
                    {
                        Directory.CreateDirectory(MiteTiaFolder);
                    }
                    if (!MiteTiaFolder.EndsWith("\\"))
                    {
                        MiteTiaFolder = MiteTiaFolder + "\\";
                    }
                    MiteTiaFolder = MiteTiaFolder + "ZenraRen\\";
                    if (!Directory.Exists(MiteTiaFolder))
                    {
                        Directory.CreateDirectory(MiteTiaFolder);
                    }
                    if (!MiteTiaFolder.EndsWith("\\"))
                    {
                        MiteTiaFolder = MiteTiaFolder + "\\";
                    }
                    functionReturnValue = MiteTiaFolder;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to return the 2FA folder "2FA" below the data folder
        /// </summary>
        public static string Get2FAFolder()
        {
            string functionReturnValue = "";
            try
            {
                string MiteTiaFolder = MiteTiaHelper.MiteTiaDataFolder;
                if (MiteTiaFolder != null && Operators.CompareString(MiteTiaFolder.Trim(), "", false) != 0 && MiteTiaFolder.Contains("\\"))
                {
                    if (!Directory.Exists(MiteTiaFolder))
                    {
                        Directory.CreateDirectory(MiteTiaFolder);
                    }
                    if (!MiteTiaFolder.EndsWith("\\"))
                    {
                        MiteTiaFolder = MiteTiaFolder + "\\";
                    }
                    MiteTiaFolder = MiteTiaFolder + "2FA\\";
                    if (!Directory.Exists(MiteTiaFolder))
                    {
                        Directory.CreateDirectory(MiteTiaFolder);
                    }
                    if (!MiteTiaFolder.EndsWith("\\"))
                    {
                        MiteTiaFolder = MiteTiaFolder + "\\";
                    }
                    functionReturnValue = MiteTiaFolder;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to return the path of the TOTP token file of a certain user.
        /// </summary>
        /// <param name="useUser">
        ///     The user to get the TOTP token file for;
        /// 
        ///     type {System.String}
        /// </param>
        /// <returns>
        ///     type {System.String}
        /// </returns>
        public static string GetUserFile(string useUser, string AlternativeDirectory = "")
        {
            string functionReturnValue = "";
            { useUser = useUser ?? "";
                if (Operators.CompareString(useUser.Trim(), "", false) == 0)
                { useUser = ""; } if (Operators.CompareString(AlternativeDirectory, "", false) == 0) AlternativeDirectory = "";}
            try
            {
                if (Operators.CompareString(AlternativeDirectory, "", false) != 0 && AlternativeDirectory.Contains("\\") && !AlternativeDirectory.EndsWith("\\"))
                {
                    AlternativeDirectory = AlternativeDirectory + "\\";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(useUser, "", false) != 0)
                {
                    string tokenFolder = GetOTPFolder();
                    if (AlternativeDirectory != null && Operators.CompareString(AlternativeDirectory, "", false) != 0 && Directory.Exists(AlternativeDirectory))
                    {
                        tokenFolder = AlternativeDirectory;
                    }
                    if (tokenFolder.Contains("\\"))
                    {
                        if (!tokenFolder.EndsWith("\\"))
                        {
                            tokenFolder = tokenFolder + "\\";
                        }
                        string fileUserName = useUser;
                        if (fileUserName.Contains("\\"))
                        {
                            fileUserName = fileUserName.Replace("\\", "@");
                        }
                        functionReturnValue = tokenFolder + fileUserName + ".token";
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to return the path of the 2FA data file of a certain user.
        /// </summary>
        public static string Get2FAUserFile(string useUser, string usedCardSerial = "", bool CheckIfFileExist = true)
        {
            string functionReturnValue = "";
            { useUser = useUser ?? "";
                if (Operators.CompareString(useUser.Trim(), "", false) == 0)
                { useUser = ""; } if (string.IsNullOrEmpty(usedCardSerial))
                    usedCardSerial = ""; }
            try
            {
                if (Operators.CompareString(useUser, "", false) != 0)
                {
                    string tokenFolder = Get2FAFolder();
                    if (tokenFolder.Contains("\\"))
                    {
                        if (!tokenFolder.EndsWith("\\"))
                        {
                            tokenFolder = tokenFolder + "\\";
                        }
                        string fileUserName = useUser;
                        if (fileUserName.Contains("\\"))
                        {
                            fileUserName = fileUserName.Replace("\\", "@");
                        }
                        try
                        {
                            usedCardSerial = usedCardSerial.ToUpper().Trim();
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
                        if (Operators.CompareString(usedCardSerial, "", false) != 0)
                        {
                            functionReturnValue = tokenFolder + fileUserName + "." + usedCardSerial;
                            try
                            {
                                if (usedCardSerial.IndexOfAny(new[] { '\\', '/' }) >= 0 || CheckIfFileExist && !File.Exists(functionReturnValue))
                                {
                                    functionReturnValue = tokenFolder + fileUserName + ".token";
                                }
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                ProjectData.ClearProjectError();
                            }
                        }
                        else
                        {
                            functionReturnValue = tokenFolder + fileUserName + ".token";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to generate a key based on a 20 byte random key and a Base32 encoding
        /// </summary>
        public static string GenerateKeyB32()
        {
            string functionReturnValue = "";
            try
            {
                functionReturnValue = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to generate a certificate "GetEncCertificate"
        /// </summary>
        /// <param name="SubjectName">type {System.String}</param>
        /// <param name="PFXArray">type {System.Byte[]}</param>
        /// <returns>type {System.Security.Cryptography.X509Certificates.X509Certificate2}</returns>
        public static X509Certificate2 GetEncCertificate(string SubjectName, [Optional, DefaultParameterValue(null)] ref byte[] PFXArray, bool DoNotWriteToRegistry = false)
        {
            X509Certificate2 functionReturnValue = null;
            { SubjectName = SubjectName ?? "";
                if (Operators.CompareString(SubjectName, "", false) != 0)
                {
                    try
                    {
                        X509Certificate2Collection certs = new MiteTiaCredProvider.certificates().EnumerateCertStore(StoreLocation.LocalMachine);
                        if (certs != null && certs.Count > 0)
                        {
                            var certEnumerator = certs.GetEnumerator();
                            while (certEnumerator.MoveNext())
                            {
                                var cert = certEnumerator.Current;
                                if (cert.HasPrivateKey && Operators.CompareString(cert.Subject.ToLower().Trim(), ("CN=" + SubjectName.ToLower().Trim()).ToLower(), false) == 0)
                                {
                                    functionReturnValue = cert;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (functionReturnValue == null)
                        {
                            MiteTiaCredProvider.certificates.CreateSelfSignCertificate(SubjectName, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(50), true, true, ref PFXArray);
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (functionReturnValue == null)
                        {
                            X509Certificate2Collection certs = new MiteTiaCredProvider.certificates().EnumerateCertStore(StoreLocation.LocalMachine);
                            if (certs != null && certs.Count > 0)
                            {
                                var certEnumerator = certs.GetEnumerator();
                                while (certEnumerator.MoveNext())
                                {
                                    var cert = certEnumerator.Current;
                                    if (cert.HasPrivateKey && Operators.CompareString(cert.Subject.ToLower().Trim(), ("CN=" + SubjectName.ToLower().Trim()).ToLower(), false) == 0)
                                    {
                                        functionReturnValue = cert;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                } }
            try
            {
                string keytokenfolder = MiteTiaHelper.MiteTiaDataFolder;
                if (keytokenfolder != null && Operators.CompareString(keytokenfolder.Trim(), "", false) != 0 && keytokenfolder.Contains("\\"))
                {
                    if (!Directory.Exists(keytokenfolder))
                    {
                        Directory.CreateDirectory(keytokenfolder);
                    }
                    if (!keytokenfolder.EndsWith("\\"))
                    {
                        keytokenfolder = keytokenfolder + "\\";
                    }
                    keytokenfolder = keytokenfolder + "totp\\";
                    if (!Directory.Exists(keytokenfolder))
                    {
                        Directory.CreateDirectory(keytokenfolder);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (!DoNotWriteToRegistry && functionReturnValue != null && functionReturnValue.Thumbprint != null && Operators.CompareString(functionReturnValue.Thumbprint, "", false) != 0)
                {
                    string certBase64 = System.Convert.ToBase64String(functionReturnValue.Export(X509ContentType.Cert));
                    if (certBase64 != null && Operators.CompareString(certBase64, "", false) != 0)
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Certificates\\" + SubjectName.ToLower().Trim(), true, false, certBase64);
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Certificates\\" + functionReturnValue.Thumbprint.ToLower().Trim(), true, false, certBase64);
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Certificates\\" + functionReturnValue.SerialNumber.ToLower().Trim(), true, false, certBase64);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (!DoNotWriteToRegistry && functionReturnValue == null)
                {
                    string certBase64 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Certificates\\" + SubjectName.ToLower().Trim(), true, false);
                    if (certBase64 != null && Operators.CompareString(certBase64, "", false) != 0)
                    {
                        byte[] raw_cert = Convert.FromBase64String(certBase64);
                        if (raw_cert != null && raw_cert.Count() > 10)
                        {
                            X509Certificate2 storedCert = new X509Certificate2();
                            storedCert.Import(raw_cert);
                            if (storedCert != null && storedCert.Thumbprint != null && Operators.CompareString(storedCert.Thumbprint, "", false) != 0)
                            {
                                functionReturnValue = storedCert;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to get a certificate by serial number from the set of certificates in the LocalMachine MY Store
        /// </summary>
        /// <param name="SerialNumber">
        ///     type {System.String}
        ///     The serial number to be returned
        /// </param>
        /// <returns>
        ///     type{System.Security.Cryptography.X509Certificates.X509Certificate2}
        ///     X509Certificate2 type for the matching certificate
        ///     Nothing is returned if no matching certificate is found or a error occurs in the decoding ...
        /// </returns>
        public static X509Certificate2 GetEncCertificateBySerial(string SerialNumber)
        {
            X509Certificate2 functionReturnValue = null;
            try
            {
                functionReturnValue = MiteTiaCredProvider.certificates.CertBySerial(SerialNumber);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                string keytokenfolder = MiteTiaHelper.MiteTiaDataFolder;
                if (keytokenfolder != null && Operators.CompareString(keytokenfolder.Trim(), "", false) != 0 && keytokenfolder.Contains("\\"))
                {
                    if (!Directory.Exists(keytokenfolder))
                    {
                        Directory.CreateDirectory(keytokenfolder);
                    }
                    if (!keytokenfolder.EndsWith("\\"))
                    {
                        keytokenfolder = keytokenfolder + "\\";
                    }
                    keytokenfolder = keytokenfolder + "totp\\";
                    if (!Directory.Exists(keytokenfolder))
                    {
                        Directory.CreateDirectory(keytokenfolder);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (functionReturnValue == null)
                {
                    string certBase64 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Certificates\\" + SerialNumber.ToLower().Trim(), true, false);
                    if (certBase64 != null && Operators.CompareString(certBase64, "", false) != 0)
                    {
                        byte[] raw_cert = Convert.FromBase64String(certBase64);
                        if (raw_cert != null && raw_cert.Count() > 10)
                        {
                            X509Certificate2 storedCert = new X509Certificate2();
                            storedCert.Import(raw_cert);
                            if (storedCert != null && storedCert.Thumbprint != null && Operators.CompareString(storedCert.Thumbprint, "", false) != 0)
                            {
                                functionReturnValue = storedCert;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to get a certificate by thumbprint from the set of certificates in the LocalMachine MY Store
        /// </summary>
        /// <param name="Hash">
        ///     type {System.String}
        ///     The hex string of the thumbprint to be returned
        /// </param>
        /// <returns>
        ///     type{System.Security.Cryptography.X509Certificates.X509Certificate2}
        ///     X509Certificate2 type for the matching certificate
        ///     Nothing is returned if no matching certificate is found or a error occurs in the decoding ...
        /// </returns>
        public static X509Certificate2 GetEncCertificateByHash(string Hash)
        {
            X509Certificate2 functionReturnValue = null;
            try
            {
                string notbeforedatestring = "";
                RSACryptoServiceProvider locprovider = null;
                string decode_error = "";
                functionReturnValue = MiteTiaCredProvider.certificates.CertByHash(ref Hash, ref notbeforedatestring, ref locprovider, ref decode_error);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                string keytokenfolder = MiteTiaHelper.MiteTiaDataFolder;
                if (keytokenfolder != null && Operators.CompareString(keytokenfolder.Trim(), "", false) != 0 && keytokenfolder.Contains("\\"))
                {
                    if (!Directory.Exists(keytokenfolder))
                    {
                        Directory.CreateDirectory(keytokenfolder);
                    }
                    if (!keytokenfolder.EndsWith("\\"))
                    {
                        keytokenfolder = keytokenfolder + "\\";
                    }
                    keytokenfolder = keytokenfolder + "totp\\";
                    if (!Directory.Exists(keytokenfolder))
                    {
                        Directory.CreateDirectory(keytokenfolder);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (functionReturnValue == null)
                {
                    string certBase64 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Certificates\\" + Hash.ToLower().Trim(), true, false);
                    if (certBase64 != null && Operators.CompareString(certBase64, "", false) != 0)
                    {
                        byte[] raw_cert = Convert.FromBase64String(certBase64);
                        if (raw_cert != null && raw_cert.Count() > 10)
                        {
                            X509Certificate2 storedCert = new X509Certificate2();
                            storedCert.Import(raw_cert);
                            if (storedCert != null && storedCert.Thumbprint != null && Operators.CompareString(storedCert.Thumbprint, "", false) != 0)
                            {
                                functionReturnValue = storedCert;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to get the local username and password of a valid user.
        /// </summary>
        /// <param name="UsernameOUT">
        ///     The username without the domain;
        /// 
        ///     type {System.String}
        /// </param>
        /// <param name="DomainOUT">
        ///     The domain of the user;
        /// 
        ///     type {System.String}
        /// </param>
        /// <param name="PasswdOUT">
        ///     The password of the valid user;
        /// 
        ///     type {System.String}
        /// </param>
        /// <param name="useUser">
        ///     The user to get credentials from;
        /// 
        ///     type {System.String}
        /// </param>
        /// <param name="TOTP">
        ///     The TOTP PIN;
        ///     
        ///     type {System.String}
        /// </param>
        /// <param name="opin">
        ///     The OptionalPIN that is needed to decrypt the stored credentials;
        /// 
        ///     type {System.String}
        /// </param>
        /// <param name="CardSerial">
        ///     The CardSerialNumber as presented by the client;
        /// 
        ///     type {System.String}
        /// </param>
        /// <param name="aduserblob">
        ///     The blob with plain user details retrieved eg from AD this can speed up processing instead of needing the HSM to decrypt;
        ///     
        ///     type {System.String}
        /// </param>
        /// <returns>
        ///     Returns true if the user is valid;
        /// 
        ///     type {System.Boolean}
        /// </returns>
        public static bool GetUserDomainPass([Optional, DefaultParameterValue("")] ref string UsernameOUT, [Optional, DefaultParameterValue("")] ref string DomainOUT, [Optional, DefaultParameterValue("")] ref string PasswdOUT, string useUser = "", string TOTP = "", string opin = "", string CardSerial = "", string aduserblob = "")
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            TOTPHelper.WriteLog($"enter useUser='{useUser}' TOTP={TOTPHelper.LogSecret(TOTP)} opin={TOTPHelper.LogSecret(opin)} CardSerial='{CardSerial}' aduserblob={TOTPHelper.LogPresent(aduserblob)}", "MiteTia_totp.GetUserDomainPass");
            bool result = false;
            try
            {
                result = GetUserDomainPass_Core(ref UsernameOUT, ref DomainOUT, ref PasswdOUT, useUser, TOTP, opin, CardSerial, aduserblob);
                return result;
            }
            catch (Exception ex)
            {
                TOTPHelper.WriteLog($"exception {ex.GetType().Name}: {ex.Message} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.GetUserDomainPass");
                throw;
            }
            finally
            {
                TOTPHelper.WriteLog($"leave result={result} UsernameOUT='{UsernameOUT}' DomainOUT='{DomainOUT}' PasswdOUT={TOTPHelper.LogSecret(PasswdOUT)} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.GetUserDomainPass");
            }
        }

        private static bool GetUserDomainPass_Core([Optional, DefaultParameterValue("")] ref string UsernameOUT, [Optional, DefaultParameterValue("")] ref string DomainOUT, [Optional, DefaultParameterValue("")] ref string PasswdOUT, string useUser = "", string TOTP = "", string opin = "", string CardSerial = "", string aduserblob = "")
        {
            bool result = false;
            try
            {
                UsernameOUT = "";
                DomainOUT = "";
                PasswdOUT = "";
                try
                {
                    if (Operators.CompareString(useUser.Trim(), "", false) != 0 && !useUser.Contains("\\"))
                    {
                        useUser = Environment.MachineName + "\\" + useUser;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    TOTPHelper.WriteLog("GetUserDomainPass Error: " + ex.Message);
                    ProjectData.ClearProjectError();
                }
                try
                {
                    if (CardSerial == null)
                        CardSerial = "";
                    if (opin == null)
                        opin = "";
                    if (TOTP == null)
                        TOTP = "";
                    if (useUser == null)
                        useUser = "";
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    TOTPHelper.WriteLog("GetUserDomainPass Error: " + ex.Message);
                    ProjectData.ClearProjectError();
                }
                Dictionary<string, string> userData = AuthenticatedUser(useUser, TOTP, opin, CardSerial, aduserblob);
                if (userData != null && userData.Count > 0)
                {
                    try
                    {
                        UsernameOUT = userData["user"];
                        if (UsernameOUT == null)
                            UsernameOUT = "";
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        UsernameOUT = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        DomainOUT = userData["domain"];
                        if (DomainOUT == null)
                            DomainOUT = "";
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        DomainOUT = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        PasswdOUT = userData["password"];
                        if (PasswdOUT == null)
                            PasswdOUT = "";
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        PasswdOUT = "";
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(UsernameOUT, "", false) != 0 & Operators.CompareString(PasswdOUT, "", false) != 0)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                        UsernameOUT = "";
                        DomainOUT = "";
                        PasswdOUT = "";
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        ///     This function returns the most highest value of the numeral Strings
        /// </summary>
        private static string GetHighestNumericString(string cpAction, string cardTokenAction, string action)
        {
            int parsed = default;
            int first = int.TryParse(cpAction, out parsed) ? Convert.ToInt32(cpAction) : 0;
            int second = int.TryParse(cardTokenAction, out parsed) ? Convert.ToInt32(cardTokenAction) : 0;
            int third = int.TryParse(action, out parsed) ? Convert.ToInt32(action) : 0;
            return Math.Max(first, Math.Max(second, third)).ToString();
        }

        /// <summary>
        ///     This is the function to determine if a user is authenticated
        /// </summary>
        public static Dictionary<string, string> AuthenticatedUser(string useUser = "", string TOTP = "", string opin = "", string CardSerial = "", string aduserblob = "")
        {
                   var sw = System.Diagnostics.Stopwatch.StartNew();
            TOTPHelper.WriteLog($"enter useUser='{useUser}' TOTP={TOTPHelper.LogSecret(TOTP)} opin={TOTPHelper.LogSecret(opin)} CardSerial='{CardSerial}' aduserblob={TOTPHelper.LogPresent(aduserblob)}", "MiteTia_totp.AuthenticatedUser");
            Dictionary<string, string> result = null;
            try
            {
                result = AuthenticatedUser_Core(useUser, TOTP, opin, CardSerial, aduserblob);
                return result;
            }
            catch (Exception ex)
            {
                TOTPHelper.WriteLog($"exception {ex.GetType().Name}: {ex.Message} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.AuthenticatedUser");
                throw;
            }
            finally
            {
                TOTPHelper.WriteLog($"leave result={TOTPHelper.LogDict(result)} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.AuthenticatedUser");
            }
        }

        private static Dictionary<string, string> AuthenticatedUser_Core(string useUser = "", string TOTP = "", string opin = "", string CardSerial = "", string aduserblob = "")
        {
            Dictionary<string, string> functionReturnValue = new Dictionary<string, string>();
            try
            {
                Dictionary<string, string> locdec_contents = null;
                string usrpass = "";
                string usrname = "";
                string opinstr = "";
                string tot_key = "";
                bool user_found_and_authenticated_by_totp = false;
                string algoin = "";
                string digitsin = "";
                int digitsin_int = 6;

                const string UseRegEnc = "HKLM\\Software\\MiteTia\\HSMProv\\HSMEncryption\\RegistryFallback";
                bool RegistryFallbackenc = false;
                string registryFallbackValue = PlainHelper.get_RegistryRW_STR(UseRegEnc, true, false);
                if (registryFallbackValue != null && Operators.CompareString(registryFallbackValue, "", false) != 0 && Operators.CompareString(registryFallbackValue.Trim(), "1", false) == 0) RegistryFallbackenc = true;

                try
                {
                    if (useUser == null)
                        useUser = "";
                }
                catch { }

                try
                {
                    if (TOTP == null)
                        TOTP = "";
                }
                catch { }

                try
                {
                    if (opin == null)
                        opin = "23084711";
                }
                catch { }

                try
                {
                    if (CardSerial == null)
                        CardSerial = "";
                    if (Operators.CompareString(CardSerial, "", false) != 0)
                    {
                        TOTPHelper.WriteLog("Use CardSerial: " + CardSerial);
                    }
                    else
                    {
                        TOTPHelper.WriteLog("No CardSerial present");
                    }
                }
                catch { }

                try
                {
                    if (aduserblob == null)
                        aduserblob = "";
                }
                catch { }

                if (Operators.CompareString(useUser, "", false) != 0)
                {
                    // Try and decode a plain supplied aduserblob to avoid using HSM to decode
                    try
                    {
                        if (Operators.CompareString(useUser.Trim(), "", false) != 0 && !useUser.Contains("\\"))
                        {
                            useUser = Environment.MachineName + "\\" + useUser;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        if (useUser == null)
                            useUser = "";
                    }
                    catch { }
                    if (Operators.CompareString(useUser, "", false) != 0)
                    {
                        TOTPHelper.WriteLog("Use User: " + useUser);
                    }
                    // Just try and decode the blob if found
                    if (Operators.CompareString(aduserblob, "", false) != 0)
                    {
                        try
                        {
                            locdec_contents = JsonConvert.DeserializeObject<Dictionary<string, string>>(aduserblob);
                        }
                        catch (Exception exblob)
                        {
                            ProjectData.SetProjectError(exblob);
                            locdec_contents = LoadAndDecryptData(useUser, opin);
                            ProjectData.ClearProjectError();
                        }
                    }
                    else
                    {
                        locdec_contents = LoadAndDecryptData(useUser, opin);
                    }
                    if (locdec_contents != null && locdec_contents.Count > 0)
                    {
                        try
                        {
                            tot_key = locdec_contents["totpkey"];
                            if (tot_key == null)
                                tot_key = "";
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            tot_key = "";
                            ProjectData.ClearProjectError();
                        }
                        if (Operators.CompareString(tot_key, "", false) != 0)
                        {
                            usrpass = locdec_contents["password"];
                            if (usrpass == null)
                                usrpass = "";
                            if (Operators.CompareString(usrpass, "", false) != 0)
                            {
                                bool pin_ok = true;
                                usrname = locdec_contents["user"];
                                if (usrname == null)
                                    usrname = "";
                                if (Operators.CompareString(usrname, "", false) != 0)
                                {
                                    _ = locdec_contents["domain"];
                                    try
                                    {
                                        opinstr = locdec_contents["opin"];
                                        if (opinstr == null)
                                            opinstr = "";
                                    }
                                    catch (Exception exopin)
                                    {
                                        ProjectData.SetProjectError(exopin);
                                        opinstr = "";
                                        ProjectData.ClearProjectError();
                                    }

                                    try
                                    {
                                        digitsin = locdec_contents["digits"];
                                        if (digitsin == null)
                                            digitsin = "6";
                                        if (Operators.CompareString(digitsin, "", false) == 0)
                                        {
                                            digitsin = "";
                                        }
                                        try
                                        {
                                            digitsin_int = Conversions.ToInteger(digitsin);
                                        }
                                        catch (Exception exdigits)
                                        {
                                            ProjectData.SetProjectError(exdigits);
                                            digitsin_int = 6;
                                            ProjectData.ClearProjectError();
                                        }
                                    }
                                    catch (Exception exdigits)
                                    {
                                        ProjectData.SetProjectError(exdigits);
                                        digitsin_int = 6;
                                        ProjectData.ClearProjectError();
                                    }

                                    try
                                    {
                                        algoin = locdec_contents["algo"];
                                        if (algoin == null)
                                            algoin = "0";
                                        if (Operators.CompareString(algoin, "", false) == 0)
                                        {
                                            algoin = "0";
                                        }
                                    }
                                    catch (Exception exalgo)
                                    {
                                        ProjectData.SetProjectError(exalgo);
                                        algoin = "0";
                                        ProjectData.ClearProjectError();
                                    }

                                    OtpHashMode used_algo = OtpHashMode.Sha1;
                                    if (Operators.CompareString(algoin.Trim(), "0", false) == 0)
                                        used_algo = OtpHashMode.Sha1;
                                    if (Operators.CompareString(algoin.Trim(), "1", false) == 0)
                                        used_algo = OtpHashMode.Sha256;
                                    if (Operators.CompareString(algoin.Trim(), "2", false) == 0)
                                        used_algo = OtpHashMode.Sha512;

                                    if (Operators.CompareString(aduserblob, "", false) != 0 && Operators.CompareString(opinstr.Trim(), "", false) != 0 && Operators.CompareString(opinstr.Trim(), "23084711", false) != 0)
                                    {
                                        if (Operators.CompareString(opin.Trim().ToLower(), opinstr.Trim().ToLower(), false) != 0)
                                        {
                                            pin_ok = false;
                                        }
                                    }

                                    if (pin_ok && VerifyTOTP(tot_key, TOTP, 30, used_algo, digitsin_int, 2))
                                    {
                                        functionReturnValue = locdec_contents;
                                        user_found_and_authenticated_by_totp = true;
                                    }
                                }
                            }
                        }
                    }
                }

                if (!user_found_and_authenticated_by_totp)
                {
                    Dictionary<string, string> yubikey_contents = LoadAndDecryptData2FA(useUser, CardSerial);
                    if (yubikey_contents != null)
                    {
                        if (yubikey_contents.Count > 0)
                        {
                            string pinAsPassword = opin;
                            bool requireboth = false;
                            string actioninfo = "";
                            try
                            {
                                if (yubikey_contents.ContainsKey("totpkey"))
                                {
                                    tot_key = yubikey_contents["totpkey"];
                                    if (tot_key == null)
                                        tot_key = "";
                                }
                            }
                            catch (Exception extot)
                            {
                                ProjectData.SetProjectError(extot);
                                tot_key = "";
                                ProjectData.ClearProjectError();
                            }
                            try
                            {
                                if (yubikey_contents.ContainsKey("action"))
                                {
                                    actioninfo = yubikey_contents["action"];
                                    if (actioninfo == null)
                                        actioninfo = "";
                                }
                            }
                            catch (Exception exact)
                            {
                                ProjectData.SetProjectError(exact);
                                actioninfo = "";
                                ProjectData.ClearProjectError();
                            }
                            try
                            {
                                if (yubikey_contents.ContainsKey("requireboth"))
                                {
                                    string reqboth = yubikey_contents["requireboth"];
                                    if (reqboth == null)
                                        reqboth = "";
                                    if (Operators.CompareString(reqboth.Trim(), "1", false) == 0)
                                        requireboth = true;
                                }
                            }
                            catch (Exception exboth)
                            {
                                ProjectData.SetProjectError(exboth);
                                ProjectData.ClearProjectError();
                            }

                            // First check if TOTP is good; if so set it as correct ....
                            if (Operators.CompareString(tot_key, "", false) != 0 & Operators.CompareString(TOTP, "", false) != 0)
                            {
                                TOTPHelper.WriteLog("key and TOTP specified in AuthenticatedUser");
                                try
                                {
                                    digitsin = yubikey_contents["digits"];
                                    if (digitsin == null)
                                        digitsin = "6";
                                    if (Operators.CompareString(digitsin, "", false) == 0)
                                    {
                                        digitsin = "";
                                    }
                                    try
                                    {
                                        digitsin_int = Conversions.ToInteger(digitsin);
                                    }
                                    catch (Exception exdigitsF)
                                    {
                                        ProjectData.SetProjectError(exdigitsF);
                                        digitsin_int = 6;
                                        ProjectData.ClearProjectError();
                                    }
                                }
                                catch (Exception exdigitsF)
                                {
                                    ProjectData.SetProjectError(exdigitsF);
                                    digitsin_int = 6;
                                    ProjectData.ClearProjectError();
                                }

                                try
                                {
                                    if (yubikey_contents.ContainsKey("algo"))
                                        algoin = yubikey_contents["algo"];
                                    if (algoin == null)
                                        algoin = "0";
                                    if (Operators.CompareString(algoin, "", false) == 0)
                                    {
                                        algoin = "0";
                                    }
                                }
                                catch (Exception exalgoF)
                                {
                                    ProjectData.SetProjectError(exalgoF);
                                    algoin = "0";
                                    ProjectData.ClearProjectError();
                                }

                                OtpHashMode used_algo = OtpHashMode.Sha1;
                                if (Operators.CompareString(algoin.Trim(), "0", false) == 0)
                                    used_algo = OtpHashMode.Sha1;
                                if (Operators.CompareString(algoin.Trim(), "1", false) == 0)
                                    used_algo = OtpHashMode.Sha256;
                                if (Operators.CompareString(algoin.Trim(), "2", false) == 0)
                                    used_algo = OtpHashMode.Sha512;

                                if (VerifyTOTP(tot_key, TOTP, 30, used_algo, digitsin_int, 2))
                                {
                                    if (!requireboth)
                                    {
                                        // Serial number not needed
                                        yubikey_contents.Remove("password");
                                        yubikey_contents.Add("password", pinAsPassword);
                                        functionReturnValue = yubikey_contents;
                                        usrpass = pinAsPassword;
                                        user_found_and_authenticated_by_totp = true;
                                    }
                                    else
                                    {
                                        // Check seral number
                                        if (CardSerial == null)
                                            CardSerial = "";
                                        if (Operators.CompareString(CardSerial, "", false) != 0)
                                        {
                                            string tokenCardSerial = "";
                                            try
                                            {
                                                if (yubikey_contents.ContainsKey("cardserial"))
                                                    tokenCardSerial = yubikey_contents["cardserial"];
                                                if (tokenCardSerial == null)
                                                    tokenCardSerial = "";
                                            }
                                            catch (Exception ex)
                                            {
                                                ProjectData.SetProjectError(ex);
                                                tokenCardSerial = "";
                                                ProjectData.ClearProjectError();
                                            }
                                            if (Operators.CompareString(CardSerial.ToLower().Trim().Replace(" ", ""), tokenCardSerial.ToLower().Trim().Replace(" ", ""), false) == 0)
                                            {
                                                yubikey_contents.Remove("password");
                                                yubikey_contents.Add("password", pinAsPassword);
                                                functionReturnValue = yubikey_contents;
                                                if (actioninfo == null)
                                                    actioninfo = "";
                                                if (actioninfo == null)
                                                    actioninfo = "0";
                                                if (Operators.CompareString(actioninfo.Trim(), "", false) == 0)
                                                {
                                                    actioninfo = "0";
                                                }
                                                string cpAction = "";
                                                string cardTokenAction = "";
                                                try
                                                {
                                                    cpAction = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false, RegistryFallbackenc);
                                                    if (cpAction == null)
                                                        cpAction = "0";
                                                }
                                                catch (Exception exCpAction)
                                                {
                                                    ProjectData.SetProjectError(exCpAction);
                                                    cpAction = "0";
                                                    ProjectData.ClearProjectError();
                                                }
                                                try
                                                {
                                                    cardTokenAction = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", true, false, RegistryFallbackenc);
                                                    if (cardTokenAction == null)
                                                        cardTokenAction = "0";
                                                }
                                                catch (Exception exCardTokenAction)
                                                {
                                                    ProjectData.SetProjectError(exCardTokenAction);
                                                    cardTokenAction = "0";
                                                    ProjectData.ClearProjectError();
                                                }
                                                try
                                                {
                                                    actioninfo = GetHighestNumericString(cpAction, cardTokenAction, actioninfo);
                                                    if (actioninfo == null)
                                                        actioninfo = "0";
                                                }
                                                catch (Exception exhigh)
                                                {
                                                    ProjectData.SetProjectError(exhigh);
                                                    actioninfo = "0";
                                                    ProjectData.ClearProjectError();
                                                }

                                                if (Operators.CompareString(actioninfo, "", false) != 0 && Operators.CompareString(actioninfo, "1", false) == 0 | Operators.CompareString(actioninfo, "2", false) == 0)
                                                {
                                                    try
                                                    {
                                                        string profileName = "";
                                                        string userName = "";
                                                        string domainName = "";
                                                        ulong refsec = PlainHelper.Get_Seconds(DateAndTime.Now);
                                                        string refsecstr = Conversions.ToString(refsec);
                                                        try
                                                        {
                                                            if (Operators.CompareString(useUser, null, false) != 0 && Operators.CompareString(useUser, "", false) != 0)
                                                            {
                                                                if (useUser.Contains("\\"))
                                                                {
                                                                    userName = useUser.Split('\\')[1];
                                                                    domainName = useUser.Split('\\')[0];
                                                                }
                                                                else
                                                                {
                                                                    userName = useUser;
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            ProjectData.SetProjectError(ex);
                                                            ProjectData.ClearProjectError();
                                                        }

                                                        if (Operators.CompareString(domainName.Trim(), "", false) == 0 | Operators.CompareString(domainName.Trim(), ".", false) == 0)
                                                        {
                                                            profileName = userName;
                                                        }
                                                        else
                                                        {
                                                            profileName = userName + "@" + domainName;
                                                        }

                                                        //Alert LAPS for Status change
#if !WINCE
                                                        try
                                                        {
                                                            if (("1" == actioninfo) && (("" != userName) || ("" != domainName)))
                                                            {
                                                                if(false == string.IsNullOrWhiteSpace(userName))
                                                                    new MiteTiaCredProvider.MiteTiaHelper().AlertLocalAdminsByUsername(userName);
                                                                else if(false == string.IsNullOrWhiteSpace(domainName))
                                                                    new MiteTiaCredProvider.MiteTiaHelper().AlertLocalAdminsByUsername(domainName);
                                                            }
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
#endif


                                                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + profileName + "\\serial", true, false, RegistryFallbackenc, tokenCardSerial.Trim());
                                                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + profileName + "\\Action", true, false, RegistryFallbackenc, actioninfo);
                                                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + profileName + "\\ts", true, false, RegistryFallbackenc, refsecstr);
                                                        try
                                                        {
                                                            cleaner.CleanAllExceptNFC(ref profileName);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            ProjectData.SetProjectError(ex);
                                                            ProjectData.ClearProjectError();
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ProjectData.SetProjectError(ex);
                                                        ProjectData.ClearProjectError();
                                                    }
                                                }
                                                usrpass = pinAsPassword;
                                                user_found_and_authenticated_by_totp = true;
                                            }
                                        }
                                    }
                                }
                            }
                            if (!user_found_and_authenticated_by_totp & !requireboth)
                            {
                                if (CardSerial == null)
                                    CardSerial = "";
                                TOTPHelper.WriteLog("Checking just for Cardserial: " + CardSerial);
                                if (Operators.CompareString(CardSerial, "", false) != 0)
                                {
                                    string tokenCardSerial = "";
                                    try
                                    {
                                        tokenCardSerial = yubikey_contents["cardserial"];
                                        if (tokenCardSerial == null)
                                            tokenCardSerial = "";
                                    }
                                    catch (Exception ex)
                                    {
                                        ProjectData.SetProjectError(ex);
                                        tokenCardSerial = "";
                                        ProjectData.ClearProjectError();
                                    }
                                    if (Operators.CompareString(CardSerial.ToLower().Trim().Replace(" ", ""), tokenCardSerial.ToLower().Trim().Replace(" ", ""), false) == 0)
                                    {
                                        yubikey_contents.Remove("password");
                                        yubikey_contents.Add("password", pinAsPassword);
                                        functionReturnValue = yubikey_contents;
                                        usrpass = pinAsPassword;
                                        user_found_and_authenticated_by_totp = true;
                                        if (actioninfo == null)
                                            actioninfo = "";
                                        if (actioninfo == null)
                                            actioninfo = "0";
                                        if (Operators.CompareString(actioninfo.Trim(), "", false) == 0)
                                        {
                                            actioninfo = "0";
                                        }
                                        string cpAction = "";
                                        string cardTokenAction = "";
                                        try
                                        {
                                            cpAction = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false, RegistryFallbackenc);
                                            if (cpAction == null)
                                                cpAction = "0";
                                        }
                                        catch (Exception exCpAction)
                                        {
                                            ProjectData.SetProjectError(exCpAction);
                                            cpAction = "0";
                                            ProjectData.ClearProjectError();
                                        }
                                        try
                                        {
                                            cardTokenAction = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", true, false, RegistryFallbackenc);
                                            if (cardTokenAction == null)
                                                cardTokenAction = "0";
                                        }
                                        catch (Exception exCardTokenAction)
                                        {
                                            ProjectData.SetProjectError(exCardTokenAction);
                                            cardTokenAction = "0";
                                            ProjectData.ClearProjectError();
                                        }
                                        try
                                        {
                                            actioninfo = GetHighestNumericString(cpAction, cardTokenAction, actioninfo);
                                            if (actioninfo == null)
                                                actioninfo = "0";
                                        }
                                        catch (Exception exhigh)
                                        {
                                            ProjectData.SetProjectError(exhigh);
                                            actioninfo = "0";
                                            ProjectData.ClearProjectError();
                                        }
                                        if (Operators.CompareString(actioninfo, "", false) != 0 && Operators.CompareString(actioninfo, "1", false) == 0 | Operators.CompareString(actioninfo, "2", false) == 0)
                                        {
                                            try
                                            {
                                                string profileName = "";
                                                string userName = "";
                                                string domainName = "";
                                                ulong refsec = PlainHelper.Get_Seconds(DateAndTime.Now);
                                                string refsecstr = Conversions.ToString(refsec);
                                                try
                                                {
                                                    if (Operators.CompareString(useUser, null, false) != 0 && Operators.CompareString(useUser, "", false) != 0)
                                                    {
                                                        if (useUser.Contains("\\"))
                                                        {
                                                            userName = useUser.Split('\\')[1];
                                                            domainName = useUser.Split('\\')[0];
                                                        }
                                                        else
                                                        {
                                                            userName = useUser;
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    ProjectData.SetProjectError(ex);
                                                    ProjectData.ClearProjectError();
                                                }

                                                if (Operators.CompareString(domainName.Trim(), "", false) == 0 | Operators.CompareString(domainName.Trim(), ".", false) == 0)
                                                {
                                                    profileName = userName;
                                                }
                                                else
                                                {
                                                    profileName = userName + "@" + domainName;
                                                }

                                                PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + profileName + "\\serial", true, false, RegistryFallbackenc, tokenCardSerial.Trim());
                                                PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + profileName + "\\Action", true, false, RegistryFallbackenc, actioninfo);
                                                PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + profileName + "\\ts", true, false, RegistryFallbackenc, refsecstr);
                                                try
                                                {
                                                    cleaner.CleanAllExceptNFC(ref profileName);
                                                }
                                                catch (Exception ex)
                                                {
                                                    ProjectData.SetProjectError(ex);
                                                    ProjectData.ClearProjectError();
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ProjectData.SetProjectError(ex);
                                                ProjectData.ClearProjectError();
                                            }
                                        }
                                    }

                                    else
                                    {
                                        TOTPHelper.WriteLog("Unfortunatly Token did not contain a Cardserial");
                                    }
                                }
                                else
                                {
                                    TOTPHelper.WriteLog("Unfortunatly Cardserial is empty");
                                }
                            }
                        }
                        else
                        {
                            TOTPHelper.WriteLog("Nothing returned in LoadAndDecryptData2FA");
                        }
                    }
                    else
                    {
                        TOTPHelper.WriteLog("Nothing returned in LoadAndDecryptData2FA");
                    }
                }

                if (!user_found_and_authenticated_by_totp)
                {
                    string tokenFolder = GetOTPFolder();
                    if (tokenFolder == null)
                        tokenFolder = "";
                    if (tokenFolder.Contains("\\"))
                    {
                        FileInfo[] tokens = new DirectoryInfo(tokenFolder).GetFiles();
                        if (tokens != null && tokens.Count() > 0)
                        {
                            foreach (var fi in tokens)
                            {
                                string extension = fi.Extension;
                                if ((Operators.CompareString(extension, ".token", false) == 0) | (Operators.CompareString(extension, "token", false) == 0))
                                {
                                    string fileName = fi.Name;
                                    if (fileName != null && Operators.CompareString(fileName, "", false) != 0)
                                    {
                                        string tokenUser = Strings.Left(fileName, Strings.Len(fileName) - Strings.Len(extension));
                                        if (tokenUser.Contains("@"))
                                        {
                                            tokenUser = tokenUser.Replace("@", "\\");
                                        }
                                        locdec_contents = new Dictionary<string, string>();
                                        if (Operators.CompareString(tokenUser.Split('\\').Last().ToLower(), useUser.Split('\\').Last().ToLower(), false) == 0)
                                            locdec_contents = LoadAndDecryptData(tokenUser, opin);
                                        if (locdec_contents != null && locdec_contents.Count > 0)
                                        {
                                            tot_key = locdec_contents["totpkey"];
                                            if (tot_key == null)
                                                tot_key = "";
                                            if (Operators.CompareString(tot_key, "", false) != 0)
                                            {
                                                usrpass = locdec_contents["password"];
                                                if (usrpass == null)
                                                    usrpass = "";
                                                if (Operators.CompareString(usrpass, "", false) != 0)
                                                {
                                                    usrname = locdec_contents["user"];
                                                    if (usrname == null)
                                                        usrname = "";
                                                    if (Operators.CompareString(usrname, "", false) != 0)
                                                    {
                                                        _ = locdec_contents["domain"];
                                                        try
                                                        {
                                                            opinstr = locdec_contents["opin"];
                                                            if (opinstr == null)
                                                                opinstr = "";
                                                        }
                                                        catch (Exception exopin)
                                                        {
                                                            ProjectData.SetProjectError(exopin);
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        try
                                                        {
                                                            digitsin = locdec_contents["digits"];
                                                            if (digitsin == null)
                                                                digitsin = "6";
                                                            if (Operators.CompareString(digitsin, "", false) == 0)
                                                            {
                                                                digitsin = "";
                                                            }
                                                            try
                                                            {
                                                                digitsin_int = Conversions.ToInteger(digitsin);
                                                            }
                                                            catch (Exception exdigits)
                                                            {
                                                                ProjectData.SetProjectError(exdigits);
                                                                digitsin_int = 6;
                                                                ProjectData.ClearProjectError();
                                                            }
                                                        }
                                                        catch (Exception exdigits)
                                                        {
                                                            ProjectData.SetProjectError(exdigits);
                                                            digitsin_int = 6;
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        try
                                                        {
                                                            algoin = locdec_contents["algo"];
                                                            if (algoin == null)
                                                                algoin = "0";
                                                            if (Operators.CompareString(algoin, "", false) == 0)
                                                            {
                                                                algoin = "0";
                                                            }
                                                        }
                                                        catch (Exception exalgo)
                                                        {
                                                            ProjectData.SetProjectError(exalgo);
                                                            algoin = "0";
                                                            ProjectData.ClearProjectError();
                                                        }

                                                        OtpHashMode used_algo = OtpHashMode.Sha1;
                                                        if (Operators.CompareString(algoin.Trim(), "0", false) == 0)
                                                            used_algo = OtpHashMode.Sha1;
                                                        if (Operators.CompareString(algoin.Trim(), "1", false) == 0)
                                                            used_algo = OtpHashMode.Sha256;
                                                        if (Operators.CompareString(algoin.Trim(), "2", false) == 0)
                                                            used_algo = OtpHashMode.Sha512;

                                                        if (VerifyTOTP(tot_key, TOTP, 30, used_algo, digitsin_int, 2))
                                                        {
                                                            functionReturnValue = locdec_contents;
                                                            user_found_and_authenticated_by_totp = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to decrypt data
        /// </summary>
        /// <param name="Data">
        ///     
        ///     type {System.String}
        /// </param>
        /// <returns>
        ///     
        ///     type {System.Collections.Generic.Dictionary`2[System.String,System.String]}
        /// </returns>
        public static Dictionary<string, string> DecryptData(string Data)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            TOTPHelper.WriteLog($"enter Data={TOTPHelper.LogPresent(Data)}", "MiteTia_totp.DecryptData");
            Dictionary<string, string> result = null;
            try
            {
                result = DecryptData_Core(Data);
                return result;
            }
            catch (Exception ex)
            {
                TOTPHelper.WriteLog($"exception {ex.GetType().Name}: {ex.Message} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.DecryptData");
                throw;
            }
            finally
            {
                TOTPHelper.WriteLog($"leave result={TOTPHelper.LogDict(result)} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.DecryptData");
            }
        }

        private static Dictionary<string, string> DecryptData_Core(string Data)
        {
            Dictionary<string, string> functionReturnValue = new Dictionary<string, string>();
            try
            {
                string opin = "";
                if (opin == null)
                    opin = "23084711";
                if (Operators.CompareString(opin, "", false) == 0)
                {
                    opin = "23084711";
                }
                if (Data != null && Operators.CompareString(Data, "", false) != 0)
                {
                    if (Data.Contains("{") & Data.Contains("}"))
                    {
                        Dictionary<string, string> dataDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Data);
                        if (dataDict != null && dataDict.Count > 1)
                        {
                            string encData = "";
                            string hashData = "";
                            string certSerNumb = "";
                            byte[] keyArray = new byte[0];
                            string keyArrayB64 = "";
                            encData = dataDict["encdata"];
                            if (encData == null)
                                encData = "";
                            if (Operators.CompareString(encData, "", false) != 0)
                            {
                                hashData = dataDict["hash"];
                                certSerNumb = dataDict["serial"];
                                keyArrayB64 = dataDict["key"];
                                if (keyArrayB64 != null && Operators.CompareString(keyArrayB64, "", false) != 0)
                                {
                                    keyArray = Convert.FromBase64String(keyArrayB64);
                                    if (keyArray != null && keyArray.Length > 10)
                                    {
                                        X509Certificate2 cert = null;
                                        try
                                        {
                                            if (cert == null)
                                            {
                                                if (certSerNumb != null && Operators.CompareString(certSerNumb, "", false) != 0)
                                                {
                                                    cert = GetEncCertificateBySerial(certSerNumb);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ProjectData.SetProjectError(ex);
                                            ProjectData.ClearProjectError();
                                        }
                                        try
                                        {
                                            if (cert == null)
                                            {
                                                if (certSerNumb != null && Operators.CompareString(certSerNumb, "", false) != 0)
                                                {
                                                    cert = GetEncCertificateBySerial(certSerNumb);                                                
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ProjectData.SetProjectError(ex);
                                            ProjectData.ClearProjectError();
                                        }
                                        try
                                        {
                                            if (cert == null)
                                            {
                                                if (hashData != null && Operators.CompareString(hashData, "", false) != 0)
                                                {
                                                    cert = GetEncCertificateByHash(hashData);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ProjectData.SetProjectError(ex);
                                            ProjectData.ClearProjectError();
                                        }
                                        try
                                        {
                                            if (cert == null)
                                            {
                                                if (certSerNumb != null && Operators.CompareString(certSerNumb, "", false) != 0)
                                                {
                                                    string Keyname = "MiteTia_TOTP";
                                                    byte[] PFXArray = null;
                                                    cert = GetEncCertificate(Keyname, ref PFXArray);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ProjectData.SetProjectError(ex);
                                            ProjectData.ClearProjectError();
                                        }
                                        byte[] aesKeyBytes = ((RSA)cert.PrivateKey).Decrypt(keyArray, RSAEncryptionPadding.Pkcs1);
                                        string aesKey = Encoding.UTF8.GetString(aesKeyBytes);
                                        string decrypted = PlainHelper.AES_Decrypt(encData, aesKey);
                                        if (decrypted != null && Operators.CompareString(decrypted, "", false) != 0)
                                        {
                                            if (decrypted.Contains("{") & decrypted.Contains("}"))
                                            {
                                                try
                                                {
                                                    functionReturnValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(decrypted);
                                                }
                                                catch (Exception exresp)
                                                {
                                                    ProjectData.SetProjectError(exresp);
                                                    functionReturnValue = new Dictionary<string, string>();
                                                    ProjectData.ClearProjectError();
                                                }
                                            }
                                            string pinDecrypted = PlainHelper.AES_Decrypt(decrypted, opin.ToUpper().Trim());
                                            if (pinDecrypted != null && Operators.CompareString(pinDecrypted, "", false) != 0 && pinDecrypted.Contains("{") & pinDecrypted.Contains("}"))
                                            {
                                                try
                                                {
                                                    functionReturnValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(pinDecrypted);
                                                }
                                                catch (Exception exresp)
                                                {
                                                    ProjectData.SetProjectError(exresp);
                                                    functionReturnValue = new Dictionary<string, string>();
                                                    ProjectData.ClearProjectError();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        string pinDecrypted = PlainHelper.AES_Decrypt(Data, opin.ToUpper().Trim());
                        if (pinDecrypted != null && Operators.CompareString(pinDecrypted, "", false) != 0 && pinDecrypted.Contains("{") & pinDecrypted.Contains("}"))
                        {
                            try
                            {
                                functionReturnValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(pinDecrypted);
                            }
                            catch (Exception exresp)
                            {
                                ProjectData.SetProjectError(exresp);
                                functionReturnValue = new Dictionary<string, string>();
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                }
            }
            catch (Exception exresp)
            {
                ProjectData.SetProjectError(exresp);
                functionReturnValue = new Dictionary<string, string>();
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to load and decrypt data.
        /// </summary>
        /// <param name="useUser">
        ///     The user to read TOTP data for;
        /// 
        ///     type {System.String}
        /// </param>
        /// <returns>
        ///     type {System.Collections.Generic.Dictionary`2[System.String,System.String]}
        /// </returns>
        public static Dictionary<string, string> LoadAndDecryptData(string useUser = "", string opin = "", string AlternativeDirectory="")
        {
                   var sw = System.Diagnostics.Stopwatch.StartNew();
            TOTPHelper.WriteLog($"enter useUser='{useUser}' opin={TOTPHelper.LogSecret(opin)} AlternativeDirectory='{AlternativeDirectory}'", "MiteTia_totp.LoadAndDecryptData");
            Dictionary<string, string> result = null;
            try
            {
                result = LoadAndDecryptData_Core(useUser, opin, AlternativeDirectory);
                return result;
            }
            catch (Exception ex)
            {
                TOTPHelper.WriteLog($"exception {ex.GetType().Name}: {ex.Message} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.LoadAndDecryptData");
                throw;
            }
            finally
            {
                TOTPHelper.WriteLog($"leave result={TOTPHelper.LogDict(result)} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.LoadAndDecryptData");
            }
        }

        private static Dictionary<string, string> LoadAndDecryptData_Core(string useUser = "", string opin = "", string AlternativeDirectory="")
        {
            Dictionary<string, string> functionReturnValue = new Dictionary<string, string>();
            { useUser = useUser ?? ""; if (Operators.CompareString(useUser.Trim(), "", false) == 0) { useUser = ""; } } try { AlternativeDirectory = AlternativeDirectory ?? ""; if (AlternativeDirectory.Contains("\\") && !AlternativeDirectory.EndsWith("\\")){ AlternativeDirectory = AlternativeDirectory + "\\"; }} catch {}
            try
            {

                try
                {
                    if (Operators.CompareString(useUser.Trim(), "", false) != 0 && !useUser.Contains("\\"))
                    {
                        useUser = Environment.MachineName + "\\" + useUser;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                string tokenFile;
                tokenFile = GetUserFile(useUser, AlternativeDirectory);
                if (tokenFile != null && File.Exists(tokenFile))
                {
                    string fileContent = File.ReadAllText(tokenFile);
                    if (opin == null)
                        opin = "23084711";
                    if (Operators.CompareString(opin, "", false) == 0)
                    {
                        opin = "23084711";
                    }
                    if (fileContent != null && Operators.CompareString(fileContent, "", false) != 0)
                    {
                        if (fileContent.Contains("{") & fileContent.Contains("}"))
                        {
                            Dictionary<string, string> dataDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent);
                            if (dataDict != null && dataDict.Count > 1)
                            {
                                string encData = "";
                                string hashData = "";
                                string certSerNumb = "";
                                byte[] keyArray = new byte[0];
                                string keyArrayB64 = "";
                                encData = dataDict["encdata"];
                                if (encData == null)
                                    encData = "";
                                if (Operators.CompareString(encData, "", false) != 0)
                                {
                                    hashData = dataDict["hash"];
                                    certSerNumb = dataDict["serial"];
                                    keyArrayB64 = dataDict["key"];
                                    if (keyArrayB64 != null && Operators.CompareString(keyArrayB64, "", false) != 0)
                                    {
                                        keyArray = Convert.FromBase64String(keyArrayB64);
                                        if (keyArray != null && keyArray.Length > 10)
                                        {
                                            X509Certificate2 cert = null;
                                            try
                                            {
                                                if (cert == null)
                                                {
                                                    if (certSerNumb != null && Operators.CompareString(certSerNumb, "", false) != 0)
                                                    {
                                                        cert = GetEncCertificateBySerial(certSerNumb);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ProjectData.SetProjectError(ex);
                                                ProjectData.ClearProjectError();
                                            }
                                            try
                                            {
                                                if (cert == null)
                                                {
                                                    if (certSerNumb != null && Operators.CompareString(certSerNumb, "", false) != 0)
                                                    {
                                                        cert = GetEncCertificateBySerial(certSerNumb);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ProjectData.SetProjectError(ex);
                                                ProjectData.ClearProjectError();
                                            }
                                            try
                                            {
                                                if (cert == null)
                                                {
                                                    if (hashData != null && Operators.CompareString(hashData, "", false) != 0)
                                                    {
                                                        cert = GetEncCertificateByHash(hashData);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ProjectData.SetProjectError(ex);
                                                ProjectData.ClearProjectError();
                                            }
                                            try
                                            {
                                                if (cert == null)
                                                {
                                                    if (certSerNumb != null && Operators.CompareString(certSerNumb, "", false) != 0)
                                                    {
                                                        string Keyname = "MiteTia_TOTP";
                                                        byte[] PFXArray = null;
                                                        cert = GetEncCertificate(Keyname, ref PFXArray);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ProjectData.SetProjectError(ex);
                                                ProjectData.ClearProjectError();
                                            }
                                            byte[] aesKeyBytes = ((RSA)cert.PrivateKey).Decrypt(keyArray, RSAEncryptionPadding.Pkcs1);
                                            string aesKey = Encoding.UTF8.GetString(aesKeyBytes);
                                            string decrypted = PlainHelper.AES_Decrypt(encData, aesKey);
                                            if (decrypted != null && Operators.CompareString(decrypted, "", false) != 0)
                                            {
                                                string pinDecrypted = PlainHelper.AES_Decrypt(decrypted, opin.ToUpper().Trim());
                                                if (pinDecrypted != null && Operators.CompareString(pinDecrypted, "", false) != 0 && pinDecrypted.Contains("{") & pinDecrypted.Contains("}"))
                                                {
                                                    try
                                                    {
                                                        functionReturnValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(pinDecrypted);
                                                    }
                                                    catch (Exception exresp)
                                                    {
                                                        ProjectData.SetProjectError(exresp);
                                                        functionReturnValue = new Dictionary<string, string>();                                                 
                                                        ProjectData.ClearProjectError();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            string pinDecrypted = PlainHelper.AES_Decrypt(fileContent, opin.ToUpper().Trim());
                            if (pinDecrypted != null && Operators.CompareString(pinDecrypted, "", false) != 0 && pinDecrypted.Contains("{") & pinDecrypted.Contains("}"))
                            {
                                try
                                {
                                    functionReturnValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(pinDecrypted);
                                }
                                catch (Exception exresp)
                                {
                                    ProjectData.SetProjectError(exresp);
                                    functionReturnValue = new Dictionary<string, string>();
                                    ProjectData.ClearProjectError();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                functionReturnValue = new Dictionary<string, string>();
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to load and decrypt 2FA Data
        /// </summary>
        /// <param name="useUser">
        ///     The user to read 2FA data for;
        /// 
        ///     type {System.String}
        /// </param>
        /// <returns>
        ///     type {System.Collections.Generic.Dictionary`2[System.String,System.String]}
        /// </returns>
        public static Dictionary<string, string> LoadAndDecryptData2FA(string useUser = "", string usedCardSerial = "")
        {
                   var sw = System.Diagnostics.Stopwatch.StartNew();
            TOTPHelper.WriteLog($"enter useUser='{useUser}' usedCardSerial='{usedCardSerial}'", "MiteTia_totp.LoadAndDecryptData2FA");
            Dictionary<string, string> result = null;
            try
            {
                result = LoadAndDecryptData2FA_Core(useUser, usedCardSerial);
                return result;
            }
            catch (Exception ex)
            {
                TOTPHelper.WriteLog($"exception {ex.GetType().Name}: {ex.Message} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.LoadAndDecryptData2FA");
                throw;
            }
            finally
            {
                TOTPHelper.WriteLog($"leave result={TOTPHelper.LogDict(result)} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.LoadAndDecryptData2FA");
            }
        }

        private static Dictionary<string, string> LoadAndDecryptData2FA_Core(string useUser = "", string usedCardSerial = "")
        {
            Dictionary<string, string> functionReturnValue = new Dictionary<string, string>();
            { useUser = useUser ?? ""; if (Operators.CompareString(useUser.Trim(), "", false) == 0)
                { useUser = ""; } }
            try
            {
                if (Operators.CompareString(useUser.Trim(), "", false) != 0 && !useUser.Contains("\\"))
                {
                    useUser = Environment.MachineName + "\\" + useUser;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                TOTPHelper.WriteLog("LoadAndDecryptData2FA Error: " + ex.Message);
                ProjectData.ClearProjectError();
            }
            try
            {
                string tokenFile = Get2FAUserFile(useUser, usedCardSerial);
                if (tokenFile != null)
                {
                    if (File.Exists(tokenFile))
                    {
                        TOTPHelper.WriteLog("Reading: " + tokenFile);
                        string fileContent = File.ReadAllText(tokenFile);
                        if (fileContent != null)
                        {
                            if (Operators.CompareString(fileContent, "", false) != 0)
                            {
                                if (fileContent.Contains("{") & fileContent.Contains("}"))
                                {
                                    Dictionary<string, string> dataDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent);
                                    if (dataDict != null)
                                    {
                                        if (dataDict.Count > 1)
                                        {
                                            string encData = "";
                                            string hashData = "";
                                            string certSerNumb = "";
                                            byte[] keyArray = new byte[0];
                                            string keyArrayB64 = "";

                                            encData = dataDict["encdata"];
                                            if (encData == null)
                                                encData = "";
                                            if (Operators.CompareString(encData, "", false) != 0)
                                            {
                                                hashData = dataDict["hash"];
                                                if (hashData == null)
                                                    hashData = "";
                                                certSerNumb = dataDict["serial"];
                                                if (certSerNumb == null)
                                                    certSerNumb = "";
                                                if (Operators.CompareString(certSerNumb, "", false) != 0)
                                                {
                                                    TOTPHelper.WriteLog("Found Serial: " + certSerNumb);
                                                }
                                                keyArrayB64 = dataDict["key"];
                                                if (keyArrayB64 != null && Operators.CompareString(keyArrayB64, "", false) != 0)
                                                {
                                                    keyArray = Convert.FromBase64String(keyArrayB64);
                                                    if (keyArray != null && keyArray.Length > 10)
                                                    {
                                                        X509Certificate2 cert = null;
                                                        try
                                                        {
                                                            if (cert == null)
                                                            {
                                                                if (certSerNumb != null && Operators.CompareString(certSerNumb, "", false) != 0)
                                                                {
                                                                    cert = GetEncCertificateBySerial(certSerNumb);
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            ProjectData.SetProjectError(ex);
                                                            TOTPHelper.WriteLog("GetEncCertificateBySerial failed 1: " + ex.Message);
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        try
                                                        {
                                                            if (cert == null)
                                                            {
                                                                if (certSerNumb != null && Operators.CompareString(certSerNumb, "", false) != 0)
                                                                {
                                                                    cert = GetEncCertificateBySerial(certSerNumb);
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            ProjectData.SetProjectError(ex);
                                                            TOTPHelper.WriteLog("GetEncCertificateBySerial failed 2: " + ex.Message);
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        try
                                                        {
                                                            if (cert == null)
                                                            {
                                                                if (hashData != null && Operators.CompareString(hashData, "", false) != 0)
                                                                {
                                                                    cert = GetEncCertificateByHash(hashData);
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            ProjectData.SetProjectError(ex);
                                                            TOTPHelper.WriteLog("GetEncCertificateByHash failed 1: " + ex.Message);
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        try
                                                        {
                                                            if (cert == null)
                                                            {
                                                                if (certSerNumb != null && Operators.CompareString(certSerNumb, "", false) != 0)
                                                                {
                                                                    string Keyname = "MiteTia_TOTP";
                                                                    byte[] PFXArray = null;
                                                                    cert = GetEncCertificate(Keyname, ref PFXArray);
                                                                }
                                                            }
                                                        }
                                                        catch (Exception exget)
                                                        {
                                                            ProjectData.SetProjectError(exget);
                                                            TOTPHelper.WriteLog("GetEncCertificate failed: " + exget.Message);
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        byte[] aesKeyBytes = new byte[0];
                                                        try
                                                        {
                                                            aesKeyBytes = ((RSA)cert.PrivateKey).Decrypt(keyArray, RSAEncryptionPadding.Pkcs1);
                                                        }
                                                        catch (Exception exdpriv)
                                                        {
                                                            ProjectData.SetProjectError(exdpriv);
                                                            TOTPHelper.WriteLog("privateKey.Decrypt failed: " + exdpriv.Message);
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        string aesKey = Encoding.UTF8.GetString(aesKeyBytes);
                                                        string decrypted = PlainHelper.AES_Decrypt(encData, aesKey);
                                                        if (decrypted != null)
                                                        {
                                                            if (Operators.CompareString(decrypted, "", false) != 0)
                                                            {
                                                                if (decrypted != null && Operators.CompareString(decrypted, "", false) != 0)
                                                                {
                                                                    if (decrypted.Contains("{") & decrypted.Contains("}"))
                                                                    {
                                                                        try
                                                                        {
                                                                            functionReturnValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(decrypted);
                                                                        }
                                                                        catch (Exception exsdec)
                                                                        {
                                                                            ProjectData.SetProjectError(exsdec);
                                                                            TOTPHelper.WriteLog("DeserializeObject of decrypted failed: " + exsdec.Message);
                                                                            functionReturnValue = new Dictionary<string, string>();
                                                                            ProjectData.ClearProjectError();
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        TOTPHelper.WriteLog("AES Decrypt not json");
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    TOTPHelper.WriteLog("AES Decrypt empty");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                TOTPHelper.WriteLog("AES Decrypt empty");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            TOTPHelper.WriteLog("AES Decrypt empty");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            TOTPHelper.WriteLog(tokenFile + " dictionary is empty");
                                        }
                                    }
                                    else
                                    {
                                        TOTPHelper.WriteLog(tokenFile + " dictionary is empty");
                                    }
                                }
                                else
                                {
                                    TOTPHelper.WriteLog(tokenFile + " is not json");
                                }
                            }
                            else
                            {
                                TOTPHelper.WriteLog(tokenFile + " is empty");
                            }
                        }
                        else
                        {
                            TOTPHelper.WriteLog(tokenFile + " is empty");
                        }
                    }
                    else
                    {
                        TOTPHelper.WriteLog(tokenFile + " does not exist");
                    }
                }
                else
                {
                    TOTPHelper.WriteLog("Datafile is nothing");
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                TOTPHelper.WriteLog("LoadAndDecryptData2FA Error: " + ex.Message);
                functionReturnValue = new Dictionary<string, string>();
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        private static void SetMQTTKeys()
        {
            try
            {
                string MQTTServer = "";
                MQTTServer = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\Selravio\\MQTT\\NodeServerAddress", true, false);
                if (MQTTServer == null)
                    MQTTServer = "";
                if (Operators.CompareString(MQTTServer.ToLower(), "localhost", false) != 0 && !MQTTServer.Contains("."))
                {
                    MQTTServer = "mqtt.broker.example";
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\Selravio\\MQTT\\NodeServerAddress", true, false, MQTTServer);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                string MQTTPortStr = "";
                int MQTTPort = 0;
                MQTTPortStr = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\Selravio\\MQTT\\MQTT_port", true, false);
                if (MQTTPortStr == null)
                    MQTTPortStr = "0";
                try
                {
                    MQTTPort = Conversions.ToInteger(MQTTPortStr);
                }
                catch (Exception exmqtt)
                {
                    ProjectData.SetProjectError(exmqtt);
                    ProjectData.ClearProjectError();
                }
                if (MQTTPort < 1025)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\Selravio\\MQTT\\MQTT_port", true, true, "1883");
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            try
            {
                string MQTTPortStr = "";
                int MQTTPort = 0;
                MQTTPortStr = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\Selravio\\MQTT\\MQTTSSL_port", true, false);
                if (MQTTPortStr == null)
                    MQTTPortStr = "0";
                try
                {
                    MQTTPort = Conversions.ToInteger(MQTTPortStr);
                }
                catch (Exception exmqtt)
                {
                    ProjectData.SetProjectError(exmqtt);
                    ProjectData.ClearProjectError();
                }
                if (MQTTPort < 1025)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\Selravio\\MQTT\\MQTTSSL_port", true, true, "2883");
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        ///     This is the function to decode a B32 string
        /// </summary>
        /// <param name="base32String">type{System.String}</param>
        /// <returns>type {System.Byte[]}</returns>
        public static byte[] B32Decode(ref string base32String)
        {
            byte[] functionReturnValue = new byte[0];
            try
            {
                if (base32String != null && Operators.CompareString(base32String, "", false) != 0)
                {
                    functionReturnValue = Base32Encoding.ToBytes(base32String.Trim());
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to generate the URL for the TOTP
        /// </summary>
        /// <param name="Base32Key">type{System.String}</param>
        /// <param name="user">type{System.String}</param>
        /// <param name="issuer">type{System.String}</param>
        /// <param name="algorithm">type{OtpNet.OtpHashMode} "OtpHashMode.Sha1"</param>
        /// <param name="digits">type{System.Int32} "6"</param>
        /// <param name="period">type{System.Int32} "30"</param>
        /// <returns>type {System.String}</returns>
        public static string GenerateURI(ref string Base32Key, ref string user, [Optional, DefaultParameterValue(null)] ref string issuer, OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30)
        {
            string functionReturnValue = "";
            try
            {
                functionReturnValue = new OtpUri(OtpType.Totp, Base32Key, user, issuer, algorithm, digits, period, 0).ToString();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to display a QRbox
        /// </summary>
        /// <param name="Base32Key">type{System.String}</param>
        /// <param name="user">type{System.String}</param>
        /// <param name="issuer">type{System.String}</param>
        /// <param name="algorithm">type{OtpNet.OtpHashMode} "OtpHashMode.Sha1"</param>
        /// <param name="digits">type{System.Int32} "6"</param>
        /// <param name="period">type{System.Int32} "30"</param>
        /// <param name="DoModal">type "True"</param>
        /// <param name="useEmbeddedPNG">type "True" switch to enable logo in png</param>
        public static void ShowQrBox(ref string Base32Key, ref string user, [Optional, DefaultParameterValue(null)] ref string issuer, OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30, bool DoModal = true, bool useEmbeddedPNG = true)
        {
            qrshow qrForm = null;
            try
            {
                string uri = GenerateURI(ref Base32Key, ref user, ref issuer, algorithm, digits, period);
                if (uri != null && Operators.CompareString(uri, "", false) != 0)
                {
                    try
                    {
                        Bitmap qrBitmap = null;
                        if (useEmbeddedPNG)
                        {
                            qrBitmap = qr.GeneratePicture(uri, Resources.mitetia, 20);
                        }
                        else
                        {
                            qrBitmap = qr.GeneratePicture(uri, null, 20);
                        }
                        if (qrBitmap != null)
                        {
                            qrForm = new qrshow(ref qrBitmap, 320);
                            if (!DoModal)
                            {
                                qrForm.Show();
                            }
                            else
                            {
                                qrForm.ShowDialog();
                            }
                        }
                    }
                    catch (Exception exqr)
                    {
                        ProjectData.SetProjectError(exqr);
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        ///     This is the function to return a QRbitmap
        /// </summary>
        /// <param name="Base32Key">type{System.String}</param>
        /// <param name="user">type{System.String}</param>
        /// <param name="issuer">type{System.String}</param>
        /// <param name="algorithm">type{OtpNet.OtpHashMode} "OtpHashMode.Sha1"</param>
        /// <param name="digits">type{System.Int32} "6"</param>
        /// <param name="period">type{System.Int32} "30"</param>
        /// <returns>type {System.Drawing.Bitmap}</returns>
        public static Bitmap QRBitmap(ref string Base32Key, ref string user, [Optional, DefaultParameterValue(null)] ref string issuer, OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30, bool useEmbeddedPNG = true)
        {
            Bitmap functionReturnValue = null;
            try
            {
                string uri = GenerateURI(ref Base32Key, ref user, ref issuer, algorithm, digits, period);
                if (uri != null && Operators.CompareString(uri, "", false) != 0)
                {
                    try
                    {
                        if (useEmbeddedPNG)
                        {
                            functionReturnValue = qr.GeneratePicture(uri, Resources.mitetia, 20);
                        }
                        else
                        {
                            functionReturnValue = qr.GeneratePicture(uri, null, 20);
                        }
                    }
                    catch (Exception exqr)
                    {
                        ProjectData.SetProjectError(exqr);
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }

        /// <summary>
        ///     This is the function to verify if a TOTPToken is against a secret
        /// </summary>
        /// <param name="Secret">type{System.String}</param>
        /// <param name="TOTPToken">type{System.String}</param>
        /// <param name="step">type{System.Int32} "30"</param>
        /// <param name="mode">type{OtpNet.OtpHashMode} "OtpHashMode.Sha1"</param>
        /// <param name="totpSize">type{System.Int32} "6"</param>
        /// <param name="WindowCount">type{System.Int32} "1"</param>
        /// <returns>type {System.Boolean}</returns>
        public static bool VerifyTOTP(string Secret, string TOTPToken, int step = 30, OtpHashMode mode = OtpHashMode.Sha1, int totpSize = 6, int WindowCount = 1)
        {
                   var sw = System.Diagnostics.Stopwatch.StartNew();
            TOTPHelper.WriteLog($"enter Secret={TOTPHelper.LogSecret(Secret)} TOTPToken={TOTPHelper.LogSecret(TOTPToken)} step={step} mode={mode} totpSize={totpSize} WindowCount={WindowCount}", "MiteTia_totp.VerifyTOTP");
            bool result = false;
            try
            {
                result = VerifyTOTP_Core(Secret, TOTPToken, step, mode, totpSize, WindowCount);
                return result;
            }
            catch (Exception ex)
            {
                TOTPHelper.WriteLog($"exception {ex.GetType().Name}: {ex.Message} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.VerifyTOTP");
                throw;
            }
            finally
            {
                TOTPHelper.WriteLog($"leave result={result} ({sw.ElapsedMilliseconds} ms)", "MiteTia_totp.VerifyTOTP");
            }
        }

        private static bool VerifyTOTP_Core(string Secret, string TOTPToken, int step = 30, OtpHashMode mode = OtpHashMode.Sha1, int totpSize = 6, int WindowCount = 1)
        {
            bool functionReturnValue = false;
            try
            {
                long timeStepMatched = 0L;
                byte[] bytes = Base32Encoding.ToBytes(Secret.Trim());
                Totp totp = new Totp(bytes, step, mode, totpSize);
                VerificationWindow window = new VerificationWindow(WindowCount, WindowCount);
                functionReturnValue = totp.VerifyTotp(TOTPToken, out timeStepMatched, window);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return functionReturnValue;
        }
    }
}
