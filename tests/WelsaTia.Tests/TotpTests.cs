using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using OtpNet;
using PelveVik;
using Xunit;

namespace WelsaTia.Tests
{
    // TOTP: the link form (linkotpform) and the logon check (MiteTia_totp). Codes are computed with Otp.NET from the key.
    // Needs a display (Xvfb) and the directory stand-in (users in stubs/ldap/seed.ldif).
    [Collection("registry")]
    public class TotpTests : IDisposable
    {
        private readonly TestFolders folders = new TestFolders();
        private readonly List<Form> forms = new List<Form>();

        public void Dispose()
        {
            forms.ForEach(f => f.Dispose());
            folders.Dispose();
        }

        private static string Code(string key, int stepsAgo = 0, OtpHashMode mode = OtpHashMode.Sha1, int digits = 6)
        {
            return new Totp(Base32Encoding.ToBytes(key), 30, mode, digits).ComputeTotp(DateTime.UtcNow.AddSeconds(-30 * stepsAgo));
        }

        private string TokenFile(string user) => folders.Local + "totp\\corp@" + user + ".token";

        // Opens the form as the admin start does (its Load finds or makes the machine's encryption certificate).
        private linkotpform Open(string user)
        {
            var form = new linkotpform();
            forms.Add(form);
            form.Show();
            form.username.Text = user;
            form.domain.Text = "CORP";
            return form;
        }

        private static void Enter(linkotpform form, string password, string password2, string pin)
        {
            form.pass1.Text = password;
            form.pass2.Text = password2;
            form.pin1.Text = pin;
            form.pin2.Text = pin;
        }

        // Links TOTP for CORP\user through the form into the local token file; returns the key it shows.
        private string Link(string user, string password, string pin)
        {
            var form = Open(user);
            Enter(form, password, password, pin);
            Assert.Empty(Forms.Click(form.store));
            return form.totp_key.Text;
        }

        // The logon's call: user, code, PIN (and the AD blob) in; the stored user, domain and password out.
        private static (bool, string, string, string) Logon(string user, string code, string pin, string aduserblob = "")
        {
            string u = "", d = "", p = "";
            bool ok = MiteTia_totp.GetUserDomainPass(ref u, ref d, ref p, user, code, pin, "", aduserblob);
            return (ok, u, d, p);
        }

        [Fact]
        public void LinkWritesTheTokenFileWithANewKeyAndShowsItsQrCode()
        {
            var form = Open("alice");
            Enter(form, "Alice-Pass1", "Alice-Pass1", "4711");
            Assert.Empty(Forms.Click(form.store));
            string key = form.totp_key.Text;
            Assert.Equal(20, Base32Encoding.ToBytes(key).Length);
            Assert.NotNull(form.qrpic.Image);
            var file = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(TokenFile("alice")));
            Assert.Equal(new[] { "encdata", "hash", "key", "serial" }, file.Keys.OrderBy(k => k));
            Dictionary<string, string> data = MiteTia_totp.LoadAndDecryptData("corp\\alice", "4711");
            Assert.Equal((key, "alice", "CORP", "Alice-Pass1", "4711", "6", "0"),
                (data["totpkey"], data["user"], data["domain"], data["password"], data["opin"], data["digits"], data["algo"]));
        }

        [Fact]
        public void AKeyTypedByHandIsKeptAndItsQrCodeRedrawn()
        {
            string key = MiteTia_totp.GenerateKeyB32();
            var form = Open("alice");
            var before = form.qrpic.Image;
            form.totp_key.Text = key;
            Assert.NotNull(form.qrpic.Image);
            Assert.NotSame(before, form.qrpic.Image);
            Enter(form, "Alice-Pass1", "Alice-Pass1", "4711");
            Assert.Empty(Forms.Click(form.store));
            Assert.Equal(key, form.totp_key.Text);
            Assert.Equal(key, MiteTia_totp.LoadAndDecryptData("corp\\alice", "4711")["totpkey"]);
        }

        [Fact]
        public void AMismatchAWrongOrAnEmptyPasswordIsRefusedWithItsMessage()
        {
            var form = Open("alice");
            Enter(form, "Alice-Pass1", "Alice-Pass2", "");
            Assert.Equal(new[] { "Passwords do not match" }, Forms.Click(form.store));
            Enter(form, "Wrong-Pass1", "Wrong-Pass1", "");
            Assert.Equal(new[] { "Password wrong" }, Forms.Click(form.store));
            Enter(form, "", "", "");
            Assert.Equal(new[] { "You need to specify your password" }, Forms.Click(form.store));
            Enter(form, "Alice-Pass1", "Alice-Pass1", "4711");
            form.pin2.Text = "4712";
            Assert.Equal(new[] { "Secrets do not match" }, Forms.Click(form.store));
            Assert.False(File.Exists(TokenFile("alice")));
        }

        [Fact]
        public void ATokenFolderThatCannotBeMadeIsReportedAsNotStored()
        {
            File.WriteAllText(folders.Local + "totp", ""); // a file where the data folder's totp folder belongs
            var form = Open("alice");
            Enter(form, "Alice-Pass1", "Alice-Pass1", "4711");
            Assert.Equal(new[] { "Could not store locally" }, Forms.Click(form.store));
        }

        [Fact]
        public void StoreDataInADPutsTheDataIntoAltSecurityIdentitiesForTheLogonSide()
        {
            Domain.ForgetController();
            try
            {
                var form = Open("bob");
                Assert.True(form.storeinAD.Enabled);
                form.storeinAD.Checked = true;
                Enter(form, "Bob-Pass1", "Bob-Pass1", "1234");
                Assert.Empty(Forms.Click(form.store));
                var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(DortaLia.TokenSerialManager.ReadTOTPForUser("bob"));
                Assert.Equal((form.totp_key.Text, "bob", "CORP", "Bob-Pass1", "1234"), (data["totpkey"], data["user"], data["domain"], data["password"], data["opin"]));
                Assert.False(File.Exists(TokenFile("bob")));
            }
            finally { Domain.RemoveWorkerValues("bob"); }
        }

        [Fact]
        public void TheCurrentCodeLogsOnAWrongCodeOrPinDoesNot()
        {
            string key = Link("alice", "Alice-Pass1", "4711");
            Assert.Equal((true, "alice", "CORP", "Alice-Pass1"), Logon("CORP\\alice", Code(key), "4711"));
            string wrong = ((int.Parse(Code(key)) + 1) % 1000000).ToString("D6");
            Assert.False(Logon("CORP\\alice", wrong, "4711").Item1);
            Assert.False(Logon("CORP\\alice", Code(key), "4712").Item1);
        }

        [Fact]
        public void ACodeLogsOnOnlyTheUserNamedWithOrWithoutDomainNotAnotherOrNoName()
        {
            string key = Link("alice", "Alice-Pass1", "4711");
            Assert.Equal((true, "alice", "CORP", "Alice-Pass1"), Logon("alice", Code(key), "4711"));
            Assert.Equal((false, "", "", ""), Logon("CORP\\bob", Code(key), "4711"));
            Assert.Equal((false, "", "", ""), Logon("", Code(key), "4711"));
        }

        [Fact]
        public void CodesUpToTwoStepsAwayAreAcceptedAThirdIsNot()
        {
            string key = MiteTia_totp.GenerateKeyB32();
            string blob = JsonConvert.SerializeObject(new Dictionary<string, string>
                { ["user"] = "carol", ["domain"] = "CORP", ["password"] = "Carol-Pass1", ["totpkey"] = key, ["digits"] = "8", ["algo"] = "1" });
            Assert.True(Logon("carol", Code(key, 2, OtpHashMode.Sha256, 8), "", blob).Item1);
            Assert.True(Logon("carol", Code(key, -2, OtpHashMode.Sha256, 8), "", blob).Item1);
            Assert.False(Logon("carol", Code(key, 3, OtpHashMode.Sha256, 8), "", blob).Item1);
        }

        [Fact]
        public void TheADBlobNeedsItsPin()
        {
            string key = MiteTia_totp.GenerateKeyB32();
            string blob = JsonConvert.SerializeObject(new Dictionary<string, string>
                { ["user"] = "bob", ["domain"] = "CORP", ["password"] = "Bob-Pass1", ["totpkey"] = key, ["opin"] = "1234" });
            Assert.Equal((true, "bob", "CORP", "Bob-Pass1"), Logon("bob", Code(key), "1234", blob));
            Assert.False(Logon("bob", Code(key), "9999", blob).Item1);
        }

        [Fact]
        public void ATokenFileWhoseKeyDoesNotDecryptIsRefused()
        {
            string key = Link("alice", "Alice-Pass1", "4711");
            var file = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(TokenFile("alice")));
            file["key"] = Convert.ToBase64String(new byte[256]);
            File.WriteAllText(TokenFile("alice"), JsonConvert.SerializeObject(file));
            Assert.Equal((false, "", "", ""), Logon("CORP\\alice", Code(key), "4711"));
        }

        [Fact]
        public void ATokenFileNamingItsCertificateByThumbprintOnlyLogsOn()
        {
            string key = Link("alice", "Alice-Pass1", "4711");
            var file = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(TokenFile("alice")));
            file["serial"] = "";
            File.WriteAllText(TokenFile("alice"), JsonConvert.SerializeObject(file));
            Assert.True(Logon("CORP\\alice", Code(key), "4711").Item1);
        }
    }
}
