using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualBasic;
using Newtonsoft.Json;

namespace NorriZo
{
    // The form's buttons: Validate checks the user's password; Link Certificate stores the user's credentials as the token
    // of the chosen certificate's key container (MiteTiaHelper.CertTokenFile) and gives its key the optional secret as PIN.
    internal partial class EncryptCredentials
    {
        private void validatecredentials_Click(object sender, EventArgs e)
        {
            if (!CheckedInput(out string user, out string dom))
                return;
            if (DortaLia.AuthHelper.ValidateUser(user, pass1.Text.Trim(), dom))
                Message("Validated credentials OK", MsgBoxStyle.Information, "Success");
            else
                Message("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
        }

        private void store_Click(object sender, EventArgs e)
        {
            if (!CheckedInput(out string user, out string dom))
                return;
            if (secret1.Text != secret2.Text)
            {
                Message("The secrets do not match.", MsgBoxStyle.Critical, "Problem");
                return;
            }
            if (!DortaLia.AuthHelper.ValidateUser(user, pass1.Text.Trim(), dom))
            {
                Message("Password wrong", MsgBoxStyle.Critical, "Problem");
                return;
            }
            try
            {
                // the TOTP token's format: the credentials under a fresh AES key, the key encrypted with the certificate
                string data = JsonConvert.SerializeObject(new Dictionary<string, string> { ["user"] = user, ["domain"] = dom, ["password"] = pass1.Text.Trim() });
                string key = PlainHelper.GUIDstr;
                byte[] encKey = ((RSA)SelectedCert.PublicKey.Key).Encrypt(Encoding.UTF8.GetBytes(key), RSAEncryptionPadding.Pkcs1);
                string token = JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    ["encdata"] = PlainHelper.AES_Encrypt(data, key, false),
                    ["key"] = Convert.ToBase64String(encKey),
                    ["hash"] = SelectedCert.Thumbprint,
                    ["serial"] = SelectedCert.SerialNumber
                });
                string file = MiteTiaHelper.CertTokenFile(SelectedUniqueContainerName);
                Directory.CreateDirectory(file.Substring(0, file.LastIndexOf('\\')));
                File.WriteAllText(file, token);
                try { DortaLia.provider.HardenFile(file); } catch (Exception) { }
                LastToken = token;
            }
            catch (Exception ex)
            {
                Message("Could not store the token: " + ex.Message, MsgBoxStyle.Critical, "Problem");
                return;
            }
            if (secret1.Text != "" && !SetPIN(ref SelectedCert, secret1.Text))
                Message("The certificate was linked, but its key did not take the secret as its PIN.", MsgBoxStyle.Exclamation, "Information");
            else
                Message("The certificate was linked.", MsgBoxStyle.Information, "Success");
        }

        // The user (domain\user or user and domain; none or "." is this machine) and a password typed twice alike.
        private bool CheckedInput(out string user, out string dom)
        {
            user = username.Text.Trim();
            dom = domain.Text.Trim();
            if (user.Contains("\\"))
            {
                dom = user.Split('\\')[0].Trim();
                user = user.Split('\\')[1].Trim();
            }
            if (dom == "" || dom == ".")
                dom = Environment.MachineName;
            string problem = user == "" ? "Username not set"
                : pass1.Text.Trim() == "" ? "You need to specify your password"
                : pass1.Text.Trim() != pass2.Text.Trim() ? "Passwords do not match" : "";
            if (problem != "")
                Message(problem, MsgBoxStyle.Critical, "Problem");
            return problem == "";
        }

        private void Message(string text, MsgBoxStyle style, string title)
        {
            translate(ref text);
            translate(ref title);
            Interaction.MsgBox(text, style, title);
        }
    }
}
