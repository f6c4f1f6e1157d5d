using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DortaLia;
using DortaLia.stickcredentials;
using Xunit;

namespace WelsaTia.Tests
{
    // The NFC card token admin form, driven through its own handlers (needs DISPLAY: Xvfb).
    [Collection("registry")]
    public class NFCAdminTests
    {
        // Two cards made by the CLI's /add2fs code: 04A1B2C3 holds alice and bob, 0455667788 holds carol.
        private static NFCAdmin OpenWithTwoCards()
        {
            Cli.Call("CreateSoftToken", "alice", "04A1B2C3", "1234", "Secret1", "CORP", "1", "", "desk 4");
            Cli.Call("CreateSoftToken", "bob", "04A1B2C3", "5678", "Secret2", "", "2", "", "desk 7");
            Cli.Call("CreateSoftToken", "carol", "0455667788", "4321", "Secret3", "CORP", "0", "", "");
            var form = new NFCAdmin();
            Handler(form, "NFCAdmin_Load");
            return form;
        }

        private static void Handler(NFCAdmin form, string name)
        {
            typeof(NFCAdmin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
        }

        private static void Choose(ListBox list, string item)
        {
            list.SelectedIndex = list.Items.IndexOf(item);
        }


        private static Dictionary<string, StickUser> Card(string serial)
        {
            var tokens = new Dictionary<string, StickUser>();
            Assert.True(TokenEdit.LoadTokenFile(serial, ref tokens, ""));
            return tokens;
        }

        [Fact]
        public void ListsCardsAndUsersAndFillsTheChosenUser()
        {
            using (new TestFolders())
            using (var form = OpenWithTwoCards())
            {
                Assert.Equal(new[] { "0455667788", "04A1B2C3" }, form.tokenlist.Items.Cast<string>().OrderBy(s => s));
                Choose(form.tokenlist, "04A1B2C3");
                Assert.Equal(new[] { ".\\bob", "corp\\alice" }, form.userlistbox.Items.Cast<string>().OrderBy(s => s));
                Choose(form.userlistbox, "corp\\alice");
                Assert.Equal(("04A1B2C3", "alice", "CORP", 1, "desk 4", false, false),
                    (form.cardserial.Text, form.uname.Text, form.domain.Text, form.ActionBox.SelectedIndex, form.comment.Text, form.usebt.Checked, form.bttrigger.Checked));
            }
        }

        [Fact]
        public void ChoosingUsersInTurnKeepsTheirStoredCommentAndAction()
        {
            using (new TestFolders())
            using (var form = OpenWithTwoCards())
            {
                Choose(form.tokenlist, "04A1B2C3");
                Choose(form.userlistbox, "corp\\alice");
                Choose(form.userlistbox, ".\\bob");
                Assert.Equal((2, "desk 7"), (form.ActionBox.SelectedIndex, form.comment.Text));
                Choose(form.userlistbox, "corp\\alice");
                var card = Card("04A1B2C3");
                Assert.Equal(("1", "desk 4"), (card["corp\\alice"].Action, card["corp\\alice"].Comment));
                Assert.Equal(("2", "desk 7"), (card[".\\bob"].Action, card[".\\bob"].Comment));
            }
        }

        [Fact]
        public void UpdateTokenSavesActionCommentBluetoothAndANewPassword()
        {
            using (new TestFolders())
            using (var form = OpenWithTwoCards())
            {
                Choose(form.tokenlist, "04A1B2C3");
                Choose(form.userlistbox, "corp\\alice");
                form.comment.Text = "desk 5";
                form.usebt.Checked = true;
                form.spass1.Text = form.spass2.Text = "NewSecret";
                form.spin1.Text = form.spin2.Text = "2468";
                Handler(form, "updatetoken_Click");
                StickUser alice = Card("04A1B2C3")["corp\\alice"];
                Assert.Equal(("1", "desk 5", "1"), (alice.Action, alice.Comment, alice.BluetoothFactor));
                Assert.Equal("NewSecret" + TokenEdit.KeyHeader, PlainHelper.AES_Decrypt(alice.Token, "04A1B2C3" + "2468" + TokenEdit.KeyHeader));

                form.ActionBox.SelectedIndex = 2;
                Assert.Equal("2", Card("04A1B2C3")["corp\\alice"].Action);
                Choose(form.userlistbox, ".\\bob");
                Choose(form.userlistbox, "corp\\alice");
                Assert.True(form.usebt.Checked);
            }
        }

        // A password or PIN typed differently keeps the stored password; the rest is saved, with no message.
        [Theory]
        [InlineData("NewSecret", "NewSecrte", "2468", "2468")]
        [InlineData("NewSecret", "NewSecret", "2468", "2486")]
        public void UpdateTokenWithAMismatchKeepsTheOldPasswordAndSavesTheRest(string pass1, string pass2, string pin1, string pin2)
        {
            using (new TestFolders())
            using (var form = OpenWithTwoCards())
            {
                Choose(form.tokenlist, "04A1B2C3");
                Choose(form.userlistbox, "corp\\alice");
                form.comment.Text = "desk 5";
                form.spass1.Text = pass1;
                form.spass2.Text = pass2;
                form.spin1.Text = pin1;
                form.spin2.Text = pin2;
                Assert.Empty(Forms.Messages(() => Handler(form, "updatetoken_Click")));
                StickUser after = Card("04A1B2C3")["corp\\alice"];
                Assert.Equal("desk 5", after.Comment);
                Assert.Equal("Secret1" + TokenEdit.KeyHeader, PlainHelper.AES_Decrypt(after.Token, "04A1B2C3" + "1234" + TokenEdit.KeyHeader));
            }
        }

        [Fact]
        public void DeleteUserRemovesTheUserAndTheFileGoesWithTheLast()
        {
            using (var folders = new TestFolders())
            using (var form = OpenWithTwoCards())
            {
                Choose(form.tokenlist, "04A1B2C3");
                Choose(form.userlistbox, ".\\bob");
                Handler(form, "deleteuser_Click");
                Assert.Equal(new[] { "corp\\alice" }, Card("04A1B2C3").Keys);
                Assert.Equal(new[] { "corp\\alice" }, form.userlistbox.Items.Cast<string>());
                Choose(form.userlistbox, "corp\\alice");
                Handler(form, "deleteuser_Click");
                Assert.False(File.Exists(folders.Local + "MiteTiaSerialCredentials/04A1B2C3.b64"));
                Assert.Equal(new[] { "0455667788" }, form.tokenlist.Items.Cast<string>());
            }
        }

        [Fact]
        public void DeleteTokenDeletesTheCardsFile()
        {
            using (var folders = new TestFolders())
            using (var form = OpenWithTwoCards())
            {
                Choose(form.tokenlist, "0455667788");
                Handler(form, "deletetoken_Click");
                Assert.False(File.Exists(folders.Local + "MiteTiaSerialCredentials/0455667788.b64"));
                Assert.True(File.Exists(folders.Local + "MiteTiaSerialCredentials/04A1B2C3.b64"));
                Assert.Equal(new[] { "04A1B2C3" }, form.tokenlist.Items.Cast<string>());
            }
        }

        [Fact]
        public void TheChangedFileIsCopiedToTheRemoteDataFolder()
        {
            using (var folders = new TestFolders(withRemote: true))
            using (var form = OpenWithTwoCards())
            {
                Choose(form.tokenlist, "04A1B2C3");
                Choose(form.userlistbox, "corp\\alice");
                form.comment.Text = "desk 5";
                Handler(form, "updatetoken_Click");
                Assert.Equal(File.ReadAllText(folders.Local + "MiteTiaSerialCredentials/04A1B2C3.b64"), File.ReadAllText(folders.Remote + "MiteTiaSerialCredentials/04A1B2C3.b64"));
            }
        }
    }
}
