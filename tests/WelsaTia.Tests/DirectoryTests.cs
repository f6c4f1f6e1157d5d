using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using DortaLia;
using DortaLia.stickcredentials;
using Xunit;

namespace WelsaTia.Tests
{
    // The CLI's directory commands (behind the licence check, so called directly) against the OpenLDAP domain controller stand-in.
    [Collection("registry")]
    public class DirectoryTests
    {
        public DirectoryTests()
        {
            SetField("ErrorCode", typeof(Module1), 0);
            Domain.ForgetController();
        }

        private static void SetField(string name, Type type, object value) =>
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        private static int ErrorCode => (int)typeof(Module1).GetField("ErrorCode", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static string StandIn(string script, [CallerFilePath] string here = "") =>
            Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs", "ldap", script);

        private static string Run(string method, params object[] args) => Cli.Output(() => Cli.Call(method, args));

        [Fact]
        public void Add2faStoresTheSerialAndListsFindIt()
        {
            try
            {
                Assert.Contains("Added 0411223344 to AD for alice", Run("AddSecondFactor", "alice", "0411223344"));
                Assert.True(TokenSerialManager.HasUserThisSerial("alice", "0411223344"));
                Assert.Contains("Found following serials: 0411223344 for user: alice", Run("List2faSerialsByUser", "alice"));
                Assert.Contains("Found following 2FA user: alice for serial number: 0411223344", Run("List2faUserBySerial", "0411223344"));
                Assert.Contains("No 2FA user found for serial number: 0400000000", Run("List2faUserBySerial", "0400000000"));
            }
            finally { TokenSerialManager.RemoveSerialNumber("alice", "0411223344"); }
        }

        [Fact]
        public void StoringLetsDomainComputersReadAltSecurityIdentitiesOfEachUser()
        {
            foreach (string user in new[] { "bob", "carol" })
                cacher.set_Second_Cacher("StartEnsureDomainComputersCanReadAltSecurityIdentities" + user, 60, "");
            Run("AddSoftToken2AD", "bob", "0466554433", "1234", "Bob-Pass1", "CORP", "0", "");
            Run("AddSecondFactor", "carol", "0466554434");
            try
            {
                foreach (string user in new[] { "bob", "carol" })
                {
                    bool granted = false;
                    for (int i = 0; i < 50 && !granted; i++)
                    {
                        Thread.Sleep(100);
                        using (var entry = TokenSerialManager.ReadUserEntry(user))
                            granted = entry.ObjectSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<ActiveDirectoryAccessRule>()
                                .Any(r => r.IdentityReference.Value.EndsWith("-515") && r.ObjectType == new Guid("00fbf30c-91fe-11d1-aebc-0000f80367c1"));
                    }
                    Assert.True(granted, user);
                }
            }
            finally
            {
                TokenSerialManager.clearDataall("bob");
                TokenSerialManager.RemoveSerialNumber("carol", "0466554434");
            }
        }

        [Fact]
        public void Add2faRefusesAMissingUserOrSerial()
        {
            Assert.Contains("Cannot add without specifying user", Run("AddSecondFactor", "", "0411223344"));
            Assert.Equal(1002, ErrorCode);
            Assert.Contains("Cannot add without specifying serial", Run("AddSecondFactor", "alice", ""));
            Assert.Equal(1004, ErrorCode);
        }

        [Fact]
        public void Add2adCreatesAndExtendsTheSoftToken()
        {
            try
            {
                Assert.Contains("Updated Softtoken in AD for carol", Run("AddSoftToken2AD", "carol", "0455667788", "1234", "Carol-Pass1", "CORP", "1", "desk 7"));
                ADCredentials token = TokenEdit.ReadADCredentials("carol");
                Assert.Equal(("carol", "Carol-Pass1", "CORP", "1", "desk 7"), (token.Username, token.Password, token.Domainname, token.Action, token.Comment));
                Assert.Contains("Updated Softtoken in AD for carol", Run("AddSoftToken2AD", "carol", "0499001122", "4321", "", "", "", ""));
                Assert.Equal("0455667788, 0499001122", TokenEdit.List2adSerialsByUser("carol"));
                Assert.Equal("4321", TokenEdit.ReadADCredentials("carol").AllowedSerials[1].PIN);
                Assert.Contains("No need to update Softtoken in AD for carol", Run("AddSoftToken2AD", "carol", "0499001122", "4321", "", "", "", ""));
            }
            finally { TokenSerialManager.clearDataall("carol"); }
        }

        [Fact]
        public void ChangePasswordChecksTheOldOneAndUpdatesTheSoftToken()
        {
            Run("AddSoftToken2AD", "alice", "0455667788", "1234", "Alice-Pass1", "CORP", "0", "");
            try
            {
                Assert.Contains("Could not validate current password for alice", Run("ChangePassword", "alice", "Wrong-Pass", "Alice-Pass2", "CORP", ""));
                Assert.Equal(2000, ErrorCode);
                string output = Run("ChangePassword", "alice", "Alice-Pass1", "Alice-Pass2", "CORP", "");
                Assert.Contains("Changed current password for alice", output);
                Assert.Contains("Updated in AD new password for alice", output);
                Assert.True(AuthHelper.ValidateUser("alice", "Alice-Pass2", "CORP"));
                Assert.False(AuthHelper.ValidateUser("alice", "Alice-Pass1", "CORP"));
                Assert.Equal("Alice-Pass2", TokenEdit.ReadADCredentials("alice").Password);
            }
            finally
            {
                Run("ChangePassword", "alice", "Alice-Pass2", "Alice-Pass1", "CORP", "");
                TokenSerialManager.clearDataall("alice");
            }
        }

        [Fact]
        public void DeleteCardRemovesTheSerialFromEveryOwner()
        {
            Run("AddSecondFactor", "carol", "0477665544");
            Run("AddSecondFactor", "alice", "0477665544");
            Run("AddSoftToken2AD", "carol", "0477665544", "1234", "Carol-Pass1", "CORP", "0", "");
            try
            {
                Run("DeleteCardFromAD", "0477665544", "", "", "");
                Assert.False(TokenSerialManager.HasUserThisSerial("carol", "0477665544"));
                Assert.False(TokenSerialManager.HasUserThisSerial("alice", "0477665544"));
                Assert.Empty(TokenEdit.ReadADCredentials("carol").AllowedSerials);
            }
            finally { TokenSerialManager.clearDataall("carol"); }
        }

        [Fact]
        public void ClearAdRemovesSecondFactorsAndSoftToken()
        {
            Run("AddSecondFactor", "carol", "0433221100");
            Run("AddSoftToken2AD", "carol", "0433221100", "1234", "Carol-Pass1", "CORP", "0", "");
            Assert.Contains("Clearing AD Entries for carol", Run("ClearAD", "carol"));
            Assert.False(TokenSerialManager.HasUserThisSerial("carol", "0433221100"));
            Assert.Equal("", TokenSerialManager.ReadDataForUser("carol") ?? "");
        }

        [Fact]
        public void AnUnreachableControllerStopsTheDirectorySteps()
        {
            Process.Start("bash", StandIn("stop.sh")).WaitForExit();
            try
            {
                bool available = true;
                string output = Cli.Output(() => available = (bool)Cli.Call("DomainControllerAvailable"));
                Assert.False(available);
                Assert.Contains("No domain controller reachable", output);
            }
            finally
            {
                Process.Start("bash", StandIn("start.sh") + " --keep").WaitForExit();
                Domain.ForgetController();
            }
        }
    }
}
