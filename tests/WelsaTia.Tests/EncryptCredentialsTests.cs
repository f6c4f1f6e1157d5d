using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using MiteTiaCredProvider;
using Newtonsoft.Json;
using NorriZo;
using Xunit;

namespace WelsaTia.Tests
{
    // The certificate token form with the machine's encryption certificate CN=MiteTia_Encryption (the form makes it on load
    // when it is missing), and the certificate rules the TOTP logon rests on. Needs a display (Xvfb), root (Mono's machine
    // certificate store) and the directory stand-in (users in stubs/ldap/seed.ldif).
    [Collection("registry")]
    public class EncryptCredentialsTests : IDisposable
    {
        private readonly TestFolders folders = new TestFolders();
        private readonly List<Form> forms = new List<Form>();

        public void Dispose()
        {
            forms.ForEach(f => f.Dispose());
            folders.Dispose();
        }

        private static T Field<T>(EncryptCredentials form, string name) =>
            (T)typeof(EncryptCredentials).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        // Opens the form as the admin start does and chooses the machine's encryption certificate in its list.
        private EncryptCredentials OpenAndChoose()
        {
            var form = new EncryptCredentials();
            forms.Add(form);
            form.Show();
            form.certlist.SelectedIndex = form.certlist.Items.Cast<string>().ToList().FindIndex(s => s.Contains(", MiteTia_Encryption, "));
            return form;
        }

        private static void Enter(EncryptCredentials form, string password, string password2)
        {
            form.username.Text = "alice";
            form.domain.Text = "CORP";
            form.pass1.Text = password;
            form.pass2.Text = password2;
        }

        private static X509Certificate2 MachineCertificate(string name)
        {
            byte[] hash = null;
            return certificates.Get_EncCertificate(name, ref hash);
        }

        [Fact]
        public void ValidateAcceptsTheRightPasswordAndRefusesAWrongOne()
        {
            var form = OpenAndChoose();
            Enter(form, "Alice-Pass1", "Alice-Pass1");
            Assert.Equal(new[] { "Validated credentials OK" }, Forms.Click(form.validatecredentials));
            Enter(form, "Wrong-Pass1", "Wrong-Pass1");
            Assert.Equal(new[] { "Could not validate credentials" }, Forms.Click(form.validatecredentials));
        }

        [Fact]
        public void LinkStoresTheTokenThatChoosingTheCertificateAgainLoads()
        {
            var form = OpenAndChoose();
            Enter(form, "Alice-Pass1", "Alice-Pass1");
            Assert.Equal(new[] { "The certificate was linked." }, Forms.Click(form.store));
            string token = File.ReadAllText(NorriZo.MiteTiaHelper.CertTokenFile(Field<string>(form, "SelectedUniqueContainerName")));

            // the credentials under an AES key that only the certificate's private key opens
            var stored = JsonConvert.DeserializeObject<Dictionary<string, string>>(token);
            X509Certificate2 cert = MachineCertificate("MiteTia_Encryption");
            string key = Encoding.UTF8.GetString(((RSA)cert.PrivateKey).Decrypt(Convert.FromBase64String(stored["key"]), RSAEncryptionPadding.Pkcs1));
            var credentials = JsonConvert.DeserializeObject<Dictionary<string, string>>(PlainHelper.AES_Decrypt(stored["encdata"], key));
            Assert.Equal(new[] { "alice", "CORP", "Alice-Pass1" }, new[] { credentials["user"], credentials["domain"], credentials["password"] });
            Assert.Equal(cert.Thumbprint, stored["hash"]);

            Assert.Equal(token, Field<string>(OpenAndChoose(), "LastToken"));
        }

        [Fact]
        public void AnEmptyPasswordOrAMismatchIsRefusedWithItsMessage()
        {
            var form = OpenAndChoose();
            Enter(form, "", "");
            Assert.Equal(new[] { "You need to specify your password" }, Forms.Click(form.store));
            Enter(form, "Alice-Pass1", "Alice-Pass2");
            Assert.Equal(new[] { "Passwords do not match" }, Forms.Click(form.store));
            Enter(form, "Alice-Pass1", "Alice-Pass1");
            form.secret1.Text = "1234";
            Assert.Equal(new[] { "The secrets do not match." }, Forms.Click(form.store));
            Assert.False(Directory.Exists(folders.Local + "certificates"));
        }

        // A software key (as here, and with Windows' own CSPs) takes no PIN: the token is stored all the same.
        [Fact]
        public void ASecretTheKeyCannotTakeAsPinStillLinks()
        {
            var form = OpenAndChoose();
            Enter(form, "Alice-Pass1", "Alice-Pass1");
            form.secret1.Text = form.secret2.Text = "1234";
            Assert.Equal(new[] { "The certificate was linked, but its key did not take the secret as its PIN." }, Forms.Click(form.store));
            Assert.True(File.Exists(NorriZo.MiteTiaHelper.CertTokenFile(Field<string>(form, "SelectedUniqueContainerName"))));
        }
    }
}
