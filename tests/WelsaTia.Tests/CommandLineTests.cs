using System.Collections.Generic;
using System.IO;
using DortaLia.stickcredentials;
using Newtonsoft.Json;
using Xunit;

namespace WelsaTia.Tests
{
    [Collection("registry")]
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsUsageAndTheLicenceCheckRefuses()
        {
            int code = 0;
            string output = Cli.Output(() => code = Module1.Main(new[] { "/help" }));
            Assert.Contains("Usage: WelsaTia.exe", output);
            Assert.Contains("/cardserial, /serial, /s <value>", output);
            Assert.Contains("Software is not licensed", output);
            Assert.Equal(9999, code);
        }

        [Fact]
        public void EveryCommandStopsAtTheLicenceCheck()
        {
            using (var folders = new TestFolders())
            {
                int code = 0;
                string output = Cli.Output(() => code = Module1.Main(new[] { "/add2fs", "/u", "alice", "/p", "Secret1", "/s", "04A1B2C3", "/pin", "1234" }));
                Assert.Contains("Software is not licensed", output);
                Assert.Equal(9999, code);
                Assert.False(Directory.Exists(folders.Local + "MiteTiaSerialCredentials"));
            }
        }

        [Fact]
        public void BadOptionsPrintErrorsAndUsage()
        {
            string output = Cli.Output(() => Module1.Main(new[] { "/bogus", "/u" }));
            Assert.Contains("Error: Unknown option: /bogus", output);
            Assert.Contains("Error: Missing value for option: user", output);
            Assert.Contains("Usage: WelsaTia.exe", output);
        }

        [Fact]
        public void ParserMapsAliasesValuesAndSwitches()
        {
            var parser = new CommandLineParser();
            parser.AddOption("add2fs", takesValue: false, mandatory: false, "soft token", "softtoken");
            parser.AddOption("cardserial", takesValue: true, mandatory: false, "serial", "serial", "s");
            parser.AddOption("user", takesValue: true, mandatory: false, "user", "u");
            parser.AddOption("pin", takesValue: true, mandatory: false, "pin");
            var result = parser.Parse(new[] { "-softtoken", "/S", "04A1", "--u:CORP\\alice" });
            Assert.True(result.Success);
            Assert.Equal(3, result.Valuecount);
            Assert.Equal("true", result.GetValue("add2fs"));
            Assert.Equal("04A1", result.GetValue("cardserial"));
            Assert.Equal("CORP\\alice", result.GetValue("user"));
            Assert.Null(result.GetValue("pin"));

            var bad = parser.Parse(new[] { "stray" });
            Assert.False(bad.Success);
            Assert.Equal(new[] { "Unexpected argument: stray" }, bad.Errors);
        }

        private static Dictionary<string, StickUser> ReadCard(string serial)
        {
            var tokens = new Dictionary<string, StickUser>();
            Assert.True(TokenEdit.LoadTokenFile(serial, ref tokens, ""));
            return tokens;
        }

        [Fact]
        public void Add2fsWritesTheCardTokenAndASecondUserJoinsIt()
        {
            using (var folders = new TestFolders(withRemote: true))
            {
                string note = "desk 4";
                Cli.Call("CreateSoftToken", "alice", "04a1b2c3", "1234", "Secret1", "CORP", "1", "", note);
                string none = "";
                Cli.Call("CreateSoftToken", "bob", "04A1B2C3", "5678", "Secret2", "", "", "", none);

                Assert.True(File.Exists(folders.Local + "MiteTiaSerialCredentials/04A1B2C3.b64"));
                Assert.True(File.Exists(folders.Remote + "MiteTiaSerialCredentials/04A1B2C3.b64"));
                var tokens = ReadCard("04A1B2C3");
                Assert.Equal(new[] { "corp\\alice", ".\\bob" }, tokens.Keys);
                StickUser alice = tokens["corp\\alice"];
                Assert.Equal(("alice", "CORP", "1", "desk 4", Token_Type.SmartCardSerial), (alice.Username, alice.Domainname, alice.Action, alice.Comment, alice.TokenType));
                Assert.Equal("Secret1" + TokenEdit.KeyHeader, PlainHelper.AES_Decrypt(alice.Token, "04A1B2C3" + "1234" + TokenEdit.KeyHeader));
                Assert.Equal("", PlainHelper.AES_Decrypt(alice.Token, "04A1B2C3" + "9999" + TokenEdit.KeyHeader));
                Assert.Equal("0", tokens[".\\bob"].Action);
            }
        }

        [Fact]
        public void DeleteCardRemovesTokenAnd2faFilesLocallyAndRemotely()
        {
            using (var folders = new TestFolders(withRemote: true))
            {
                string note = "";
                Cli.Call("CreateSoftToken", "alice", "04A1B2C3D4", "1234", "Secret1", "CORP", "0", "", note);
                Directory.CreateDirectory(folders.Local + "2FA");
                Directory.CreateDirectory(folders.Remote + "2FA");
                File.WriteAllText(folders.Local + "2FA/alice_04a1b2c3d4.2fa", "x");
                File.WriteAllText(folders.Remote + "2FA/alice_04A1B2C3D4.2fa", "x");
                File.WriteAllText(folders.Local + "2FA/bob_99999999.2fa", "x");

                string output = Cli.Output(() => Cli.Call("DeleteCardFromFS", "04A1B2C3D4"));
                Assert.Contains("Deleted:", output);
                Assert.False(File.Exists(folders.Local + "MiteTiaSerialCredentials/04A1B2C3D4.b64"));
                Assert.False(File.Exists(folders.Remote + "MiteTiaSerialCredentials/04A1B2C3D4.b64"));
                Assert.False(File.Exists(folders.Local + "2FA/alice_04a1b2c3d4.2fa"));
                Assert.False(File.Exists(folders.Remote + "2FA/alice_04A1B2C3D4.2fa"));
                Assert.True(File.Exists(folders.Local + "2FA/bob_99999999.2fa"));
            }
        }
    }
}
