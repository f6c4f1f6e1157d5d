using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DortaLia;
using Xunit;

namespace WelsaTia.Tests
{
    // The library parts that no program in src calls: each called as its callers would, against the stand-ins.
    [Collection("registry")]
    public class LibraryTests
    {
        public LibraryTests()
        {
            Domain.ForgetController();
        }

        private static string Reg(string path) => PlainHelper.get_RegistryRW_STR(path, true, false);

        private static string Upn(string copy, ref string sid)
        {
            switch (copy)
            {
                case "DortaLia": return DortaLia.UserDataProperties.GetUPNFromSID(ref sid);
                case "PelveVik": return PelveVik.UserDataProperties.GetUPNFromSID(ref sid);
                default: return NorriZo.UserDataProperties.GetUPNFromSID(ref sid);
            }
        }

        [Theory, InlineData("DortaLia"), InlineData("PelveVik"), InlineData("NorriZo")]
        public void UserDataGivesTheUserAndSavesTheNameMappings(string copy)
        {
            string user = "", domain = "", upn = "", sid = "";
            if (copy == "DortaLia") DortaLia.UserDataProperties.GetUserData(ref user, ref domain, ref upn, ref sid);
            else if (copy == "PelveVik") PelveVik.UserDataProperties.GetUserData(ref user, ref domain, ref upn, ref sid);
            else NorriZo.UserDataProperties.GetUserData(ref user, ref domain, ref upn, ref sid);
            Assert.Equal(Environment.UserName, user);
            Assert.Equal(Environment.UserDomainName, domain);

            // The logon's identity cache names the user of a SID; the mappings land under MiteTia\User.
            string userSid = "S-1-5-21-1000-2000-3000-" + (1100 + copy.Length);
            string cache = @"HKLM\SOFTWARE\Microsoft\IdentityStore\Cache\" + userSid + @"\IdentityCache\" + userSid + @"\";
            PlainHelper.set_RegistryRW_STR(cache + "UserName", false, false, copy + "@corp.mitetia.test");
            PlainHelper.set_RegistryRW_STR(cache + "SAMName", false, false, copy.ToLower());
            PlainHelper.set_RegistryRW_STR(cache + "ProviderName", false, false, "CORP");
            Assert.Equal(copy + "@corp.mitetia.test", Upn(copy, ref userSid));
            Assert.Equal(copy + "@corp.mitetia.test", Reg(@"HKLM\Software\MiteTia\User\" + userSid));
            Assert.Equal(copy + "@corp.mitetia.test", Reg(@"HKLM\Software\MiteTia\User\CORP\" + copy.ToLower()));
            Assert.Equal(@"CORP\" + copy.ToLower(), Reg(@"HKLM\Software\MiteTia\User\" + copy + "@corp.mitetia.test"));
            Assert.Equal(@"CORP\" + copy.ToLower(), Reg(@"HKU\" + userSid + @"\Software\MiteTia\User\" + copy + "@corp.mitetia.test"));

            var userBox = new TextBox();
            var domainBox = new TextBox();
            if (copy == "DortaLia") DortaLia.UserDataProperties.checkLocaluserdom(ref userBox, ref domainBox);
            else if (copy == "PelveVik") PelveVik.UserDataProperties.checkLocaluserdom(ref userBox, ref domainBox);
            else NorriZo.UserDataProperties.checkLocaluserdom(ref userBox, ref domainBox);
            Assert.Equal(Environment.UserName, userBox.Text);
            Assert.Equal(Environment.UserDomainName, domainBox.Text);
        }

        [Fact]
        public void TrayInstallPlacesTheTrayInTheProgramFolder()
        {
            using (var folders = new TestFolders())
            {
                string programFiles = folders.Root + "/Program Files";
                string source = folders.Root + "/mitetia_tray_setup.exe";
                Directory.CreateDirectory(programFiles);
                File.WriteAllText(source, "tray build 7");
                Environment.SetEnvironmentVariable("ProgramW6432", programFiles);
                try
                {
                    string result = DortaLia.TrayInstallLocation.InstallFrom(source);
                    Assert.Equal("tray build 7", File.ReadAllText(programFiles + "/MiteTia/mitetia_tray.exe"));
                    // The trust check reads the NTFS owner and ACL (PlatformNotSupportedException under Mono), so the copy
                    // is not proven admin-only: no path is handed back and SystrayPath stays unrecorded.
                    Assert.Equal("", result);
                    Assert.Equal("", Reg(@"HKLM\Software\MiteTia\SystrayPath"));
                }
                finally { Environment.SetEnvironmentVariable("ProgramW6432", null); }
            }
        }

        [Fact]
        public void CleanerClearsTheOtherFactorsOfTheUser()
        {
            string userdom = "carol@CORP";
            string[] others = { @"USBStick\{0}\ts", @"USBStick\{0}\Action", @"USBStick\{0}\TokenPath", @"CardToken\{0}\serial",
                                @"CardToken\{0}\Action", @"CardToken\{0}\ts" };
            string[] bluetooth = { @"Bluetooth\{0}\devicename", @"Bluetooth\{0}\address", @"Bluetooth\{0}\devices", @"Bluetooth\{0}\Action" };
            foreach (string value in others) PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CP\" + string.Format(value, userdom), true, false, "x1");
            foreach (string value in bluetooth) PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CP\" + string.Format(value, userdom), true, false, "b1");

            DortaLia.cleaner.CleanAllExceptBluetooth(ref userdom);

            foreach (string value in others) Assert.Equal("", Reg(@"HKLM\Software\MiteTia\CP\" + string.Format(value, userdom)));
            foreach (string value in bluetooth) Assert.Equal("b1", Reg(@"HKLM\Software\MiteTia\CP\" + string.Format(value, userdom)));
        }

        [Theory, InlineData("DortaLia"), InlineData("PelveVik")]
        public void AdConnectorSetsReadsFindsAndClearsACardSerial(string copy)
        {
            Func<string, string, bool> set = copy == "DortaLia" ? (Func<string, string, bool>)DortaLia.ad_connector.SetNfcSerial : PelveVik.ad_connector.SetNfcSerial;
            Func<string, string> get = copy == "DortaLia" ? (Func<string, string>)DortaLia.ad_connector.GetNfcSerial : PelveVik.ad_connector.GetNfcSerial;
            Func<string, List<string>> find = copy == "DortaLia"
                ? (Func<string, List<string>>)DortaLia.ad_connector.FindUserBySerial : PelveVik.ad_connector.FindUserBySerial;
            try
            {
                Assert.True(set("carol", "0C0A01" + copy.Length));
                Assert.Equal("0C0A01" + copy.Length, get("carol"));
                Assert.Equal(new[] { "carol" }, find("0C0A01" + copy.Length));
                Assert.Equal("04A1B2C3D4E580", get("bob"));

                Assert.True(set("carol", ""));
                Assert.Equal("", get("carol"));
                Assert.Empty(find("0C0A01" + copy.Length));
            }
            finally { TokenSerialManager.clearall("carol"); }
        }

        [Fact]
        public void TotpSecretStoredForAUserIsReadBackAndClearedAlone()
        {
            string secret = "{\"secret\":\"JBSWY3DPEHPK3PXP\",\"user\":\"alice\"}";
            try
            {
                Assert.True(TokenSerialManager.StoreTOTPForUser("alice", secret));
                Assert.Equal(secret, TokenSerialManager.ReadTOTPForUser(@"CORP\alice"));
                Assert.Equal("", TokenSerialManager.ReadTOTPForUser("carol"));

                Assert.True(TokenSerialManager.StoreDataForUser("alice", "{\"user\":\"alice\"}"));
                TokenSerialManager.StoreTOTPForUser("alice", "clear");
                Assert.Equal("", TokenSerialManager.ReadTOTPForUser("alice"));
                Assert.Equal("{\"user\":\"alice\"}", TokenSerialManager.ReadDataForUser("alice"));

                // The secret as StoreDataForUser encrypts it for alice (EncryptUserData(secret, "alice", "alice")): the TOTP key
                // does not decrypt it, so the read falls back to the user-data key.
                using (var entry = TokenSerialManager.ReadUserEntry("alice"))
                {
                    entry.Properties["altSecurityIdentities"].Add("worker_58LaLjkrhmN2nWFCmEhrRGkoX/abDax7KklvCegs6zZDcun6ZbC6ZsokB7RgTzcDEryzuQiUu2GeqEkkLRTb8PQW1oVzSIX4ecNMouXy+ThQYkPlISID/qfIWgZB6EgZ");
                    entry.CommitChanges();
                }
                Assert.Equal(secret, TokenSerialManager.ReadTOTPForUser("alice"));
            }
            finally
            {
                Domain.RemoveWorkerValues("alice");
                TokenSerialManager.clearDataall("alice");
            }
        }

        [Fact]
        public void DoActionRecordsTheCardActionThatDidActionSees()
        {
            string userdom = "alice@" + Environment.UserDomainName;
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CP\USBStick\" + userdom + @"\Action", true, false, "2");
            Assert.False(TokenSerialManager.DidAction("alice"));

            TokenSerialManager.DoAction(@"CORP\alice", " 04A1B2C3 ", "1");

            Assert.True(TokenSerialManager.DidAction("alice@corp.mitetia.test"));
            Assert.Equal("04A1B2C3", Reg(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + userdom + @"\serial"));
            Assert.Equal("1", Reg(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + userdom + @"\Action"));
            Assert.Equal("", Reg(@"HKLM\Software\MiteTia\CP\USBStick\" + userdom + @"\Action"));
        }

        [Fact]
        public void FindUniqueUserNamesTheOnlyHolderOfASerial()
        {
            Assert.Equal("bob", TokenSerialManager.FindUniqueUser("04A1B2C3D4E5"));
            try
            {
                Assert.True(DortaLia.ad_connector.SetNfcSerial("carol", "04A1B2C3D4E581"));
                Assert.Equal("", TokenSerialManager.FindUniqueUser("04A1B2C3D4E5"));
            }
            finally { TokenSerialManager.clearall("carol"); }
        }

        [Fact]
        public void CanWriteUserAttributeTriesTheWriteOnTheUser()
        {
            Assert.True(TokenSerialManager.CanWriteUserAttribute(@"CORP\alice"));
            Assert.DoesNotContain("TEST_PERMISSION", TokenSerialManager.ReadSerialForUser("alice"));
            Assert.False(TokenSerialManager.CanWriteUserAttribute("nobody"));
        }

        [Fact]
        public void ImportDirectoryGivesNewUsersTheSerialsOfTheirFiles()
        {
            using (var folders = new TestFolders())
            {
                try
                {
                    Assert.True(TokenSerialManager.StoreSerialForUser("carol", "newuser"));
                    File.WriteAllText(folders.Local + "carol.user", "0CA401A2, 0CA401A3");
                    File.WriteAllText(folders.Local + "alice.user", "0A11CE01");

                    Assert.Equal(1, TokenSerialManager.ImportDirectory(folders.Local));

                    Assert.Equal("0CA401A2,0CA401A3", TokenSerialManager.ReadSerialForUser("carol"));
                    Assert.False(File.Exists(folders.Local + "carol.user"));
                    Assert.Equal("", TokenSerialManager.ReadSerialForUser("alice"));
                    Assert.True(File.Exists(folders.Local + "alice.user"));
                }
                finally { TokenSerialManager.clearall("carol"); }
            }
        }

        [Fact]
        public void ProviderReadsTheWwpSettingAndFolder()
        {
            using (var folders = new TestFolders())
            {
                var logon = new provider();
                PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\UseWWP", true, false, "1");
                Assert.True(logon.UseWWPassKerberos());
                PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\UseWWP", true, false, "0");
                Assert.False(logon.UseWWPassKerberos());

                Assert.Equal(folders.Local + "wwp\\", logon.GetWWPFolder());
                Assert.True(Directory.Exists(folders.Root + "/local/wwp"));
            }
        }

        [Fact]
        public void OnlyOneLocalUserIsFalseOnADomainMemberAndFallsBackOffIt()
        {
            cacher.set_Second_Cacher("OnlyOneLocalUser", 300, "");
            Assert.False(provider.OnlyOneLocalUser());

            string domain = Environment.GetEnvironmentVariable("MITETIA_DOMAIN");
            Environment.SetEnvironmentVariable("MITETIA_DOMAIN", null);
            cacher.set_Second_Cacher("IsDomainMember", 60, "");
            cacher.set_Second_Cacher("OnlyOneLocalUser", 300, "");
            try
            {
                // Off the domain the local accounts are counted through WMI, which Mono cannot query: no count, so not one user.
                Assert.False(provider.OnlyOneLocalUser());
            }
            finally
            {
                Environment.SetEnvironmentVariable("MITETIA_DOMAIN", domain);
                cacher.set_Second_Cacher("IsDomainMember", 60, "");
            }
        }
    }
}
