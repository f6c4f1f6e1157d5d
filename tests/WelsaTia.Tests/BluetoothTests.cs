using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;
using ZenraRen;

namespace WelsaTia.Tests
{
    // The Bluetooth link form and the Bluetooth logon check, with the radio and devices of the Bluetooth stand-in
    // (stubs/Bluetooth/Setting.cs). Needs a display (Xvfb) and the directory stand-in (users in stubs/ldap/seed.ldif).
    [Collection("registry")]
    public class BluetoothTests : IDisposable
    {
        private const string Phone = "00:1A:7D:DA:71:13";
        private readonly TestFolders folders = new TestFolders();
        private readonly string setting = Path.GetTempFileName();
        private readonly List<Form> forms = new List<Form>();

        public BluetoothTests()
        {
            Environment.SetEnvironmentVariable("MITETIA_BLUETOOTH_FILE", setting);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\BTHPORT", false); // no pairings yet
            Devices("paired");
        }

        public void Dispose()
        {
            forms.ForEach(f => f.Dispose());
            Environment.SetEnvironmentVariable("MITETIA_BLUETOOTH_FILE", null);
            File.Delete(setting);
            folders.Dispose();
        }

        // The radio, the phone (PIN 4711, OBEX push) with the lines given, and two LE tags.
        private void Devices(string phone, string tags = "le C4:7C:8D:6A:2B:01 Key tag\nle 5A:11:22:33:44:55 random Fit band")
        {
            File.WriteAllText(setting, "radio on\npagetimeout 0\ninquiry 0\nclassic " + Phone + " Anna phone\npin 4711\nservice 1105\n" + phone + "\n" + tags + "\n");
        }

        // A token as Bluetooth2FA's Link stores it for alice@CORP (password encrypted with the PIN 1234).
        private void Token(string devices, string presence, string key = "SelravioMiteTia123")
        {
            string address = devices.Split(',')[0];
            string json = JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                ["user"] = "alice", ["domain"] = "CORP", ["deviceaddress"] = address, ["devices"] = devices, ["presence"] = presence, ["action"] = "2",
                ["encpass"] = PlainHelper.AES_Encrypt("Alice-Pass1", "1234" + address.ToLower() + key, false),
            });
            Directory.CreateDirectory(folders.Local + "ZenraRen");
            File.WriteAllText(folders.Local + "ZenraRen\\alice@CORP.b64", PlainHelper.AES_Encrypt(json, key + key, false));
        }

        // The credential provider's call: what comes back as (validated, user, password, action).
        private static (bool, string, string, string) Logon(string user)
        {
            string password = "", pin = "1234", action = "0";
            bool validated = false, neverDoAction = false;
            new DortaLia.provider().Validate_Bluetooth(ref user, ref password, ref pin, ref validated, ref neverDoAction, ref action);
            return (validated, user, password, action);
        }

        private Bluetooth2FA Open()
        {
            var form = new Bluetooth2FA();
            forms.Add(form);
            form.Show();
            return form;
        }

        private static void Enter(Bluetooth2FA form, string password, string password2)
        {
            form.username.Text = "alice";
            form.domain.Text = "CORP";
            form.pass1.Text = password;
            form.pass2.Text = password2;
            form.pin1.Text = form.pin2.Text = "1234";
        }

        private static void Select(Bluetooth2FA form, string key)
        {
            form.btdevices.ClearSelected();
            form.btdevices.SelectedItem = form.btdevices.Items.Cast<BtDevice>().First(d => d.Key == key);
        }

        // One scan for both (the form's scan lasts at least 10 s).
        [Fact]
        public void ScanListsTheDevicesInReachAndPairTakesTheDevicePinOnly()
        {
            Devices("");
            var form = Open();
            Assert.Empty(Forms.Messages(() => form.DoEnum.PerformClick(), () => form.DoEnum.Enabled));
            Assert.Equal(new[] { Phone, "L:C4:7C:8D:6A:2B:01", "N:Fit band" }, form.btdevices.Items.Cast<BtDevice>().Select(d => d.Key).OrderBy(k => k, StringComparer.Ordinal));

            form.presencemode.Checked = false;
            Select(form, Phone);
            form.PairingPin.Text = "1234";
            Assert.StartsWith("Bluetooth: Pairing did not work.", Assert.Single(Forms.Messages(() => form.pair.PerformClick(), () => form.DoEnum.Enabled)));
            form.PairingPin.Text = "4711";
            Assert.Empty(Forms.Messages(() => form.pair.PerformClick(), () => form.DoEnum.Enabled));
            Assert.True(form.Connect.Enabled);
        }

        [Fact]
        public void ValidateChecksThePasswordWithTheDirectory()
        {
            var form = Open();
            Enter(form, "Alice-Pass1", "Alice-Pass1");
            Assert.Equal(new[] { "Success: Validated credentials OK" }, Forms.Messages(() => form.validatecredentials.PerformClick()));
            Enter(form, "Wrong-Pass1", "Wrong-Pass1");
            Assert.Equal(new[] { "Problem: Could not validate credentials" }, Forms.Messages(() => form.validatecredentials.PerformClick()));
        }

        [Fact]
        public void LinkWritesTheTokenThatTheLogonReads()
        {
            var form = Open();
            form.presencemode.Checked = false;
            form.ActionBox.SelectedIndex = 1;
            Select(form, Phone);
            Enter(form, "Alice-Pass1", "Other-Pass1");
            Assert.Equal(new[] { "Problem: The passwords do not match." }, Forms.Messages(() => form.Connect.PerformClick()));
            Enter(form, "Alice-Pass1", "Alice-Pass1");
            form.btdevices.ClearSelected();
            var click = typeof(Bluetooth2FA).GetMethod("Connect_Click", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(new[] { "Problem: BT Address not set" }, Forms.Messages(() => click.Invoke(form, new object[] { form, EventArgs.Empty })));
            Select(form, Phone);
            Assert.Equal(new[] { "Success: The Bluetooth token of alice@CORP is stored." }, Forms.Messages(() => form.Connect.PerformClick()));
            Assert.Equal((true, "CORP\\alice", "Alice-Pass1", "1"), Logon("CORP\\alice"));
        }

        [Fact]
        public void LogonValidatesTheLinkedUserWhoseDeviceAnswers()
        {
            Token(Phone, "0");
            Assert.Equal((true, "CORP\\alice", "Alice-Pass1", "2"), Logon("CORP\\alice"));
            Assert.Equal(Phone, PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\Bluetooth\alice@CORP\address"));
        }

        [Fact]
        public void LogonRefusesWhenTheDeviceIsAway()
        {
            Token(Phone, "0");
            Devices("paired\naway");
            Assert.False(Logon("CORP\\alice").Item1);
        }

        [Fact]
        public void LogonRefusesAUserWithoutToken()
        {
            Token(Phone, "0");
            Assert.False(Logon("CORP\\bob").Item1);
        }

        [Fact]
        public void APresenceOnlyTokenNeedsOneOfItsDevicesNearOnly()
        {
            Token("L:C4:7C:8D:6A:2B:01,N:Fit band", "1");
            Devices("", "le C4:7C:8D:6A:2B:01 Key tag\naway\nle 5A:11:22:33:44:55 random Fit band");
            Assert.Equal((true, "CORP\\alice", "Alice-Pass1", "2"), Logon("CORP\\alice"));
            Assert.Equal("1", PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\Bluetooth\alice@CORP\presence"));
        }

        [Fact]
        public void AUserAtDomainFindsTheSameToken()
        {
            Token(Phone, "0");
            Assert.Equal((true, "CORP\\alice", "Alice-Pass1", "2"), Logon("alice@CORP"));
        }

        [Fact]
        public void ATokenThatDoesNotDecryptIsRefused()
        {
            Token(Phone, "0", "ENCRYPTION_KEY_PLACEHOLDER");
            Assert.False(Logon("CORP\\alice").Item1);
        }

        [Fact]
        public void Launch2FAOpensTheFormOfTheAssemblyInTheRegistry()
        {
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\2FAPath", true, false, AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "\\Link2FA.dll");
            string opened = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().FullName == "Link2FA.Form1").ToList())
                    {
                        opened = f.GetType().FullName;
                        f.Close();
                    }
                };
                timer.Start();
                DortaLia.provider.Launch2FA();
            }
            Assert.Equal("Link2FA.Form1", opened);
        }
    }
}
