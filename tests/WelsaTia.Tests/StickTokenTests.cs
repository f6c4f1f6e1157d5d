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
    // The USB memory token form, with a folder standing in for the USB drive (the form lists the machine's mounts).
    // Needs a display (Xvfb) and the directory stand-in (users in stubs/ldap/seed.ldif).
    [Collection("registry")]
    public class StickTokenTests : IDisposable
    {
        private readonly string stick = Path.Combine(Path.GetTempPath(), "stick-" + Guid.NewGuid().ToString("N"));
        private readonly List<Form> forms = new List<Form>();

        public StickTokenTests() { Directory.CreateDirectory(stick); }

        public void Dispose()
        {
            forms.ForEach(f => f.Dispose());
            try { Directory.Delete(stick, true); } catch (Exception) { }
        }

        private string TokenFile => stick + "\\MiteTiaSerialCredentials\\USBSTICK.b64";

        // Opens the form as the admin start does, then chooses the stand-in folder in its drive list.
        private sticktoken Open()
        {
            var form = new sticktoken();
            forms.Add(form);
            form.Show();
            form.drivebox.DataSource = new[] { stick };
            return form;
        }

        private static void Enter(sticktoken form, string user, string password, string password2, string pin, string pin2)
        {
            form.username.Text = user;
            form.domain.Text = "CORP";
            form.pass1.Text = password;
            form.pass2.Text = password2;
            form.pin1.Text = pin;
            form.pin2.Text = pin2;
        }

        private Dictionary<string, StickUser> Token()
        {
            var users = new Dictionary<string, StickUser>();
            Assert.True(TokenEdit.LoadTokenFile("USBSTICK", ref users, stick + "\\"));
            return users;
        }

        private void Store(string user, string password, string pin, int action)
        {
            var form = Open();
            Enter(form, user, password, password, pin, pin);
            form.ActionBox.SelectedIndex = action;
            Assert.Equal(new[] { "The token was stored on the USB drive." }, Forms.Click(form.store));
        }

        [Fact]
        public void ValidateAcceptsTheRightPasswordAndRefusesAWrongOne()
        {
            var form = Open();
            Enter(form, "alice", "Alice-Pass1", "Alice-Pass1", "", "");
            Assert.Equal(new[] { "Validated credentials OK" }, Forms.Click(form.validatecredentials));
            Enter(form, "alice", "Wrong-Pass1", "Wrong-Pass1", "", "");
            Assert.Equal(new[] { "Could not validate credentials" }, Forms.Click(form.validatecredentials));
        }

        [Fact]
        public void StoreWritesTheTokenWithThePasswordUnderThePin()
        {
            Store("alice", "Alice-Pass1", "1234", 2);
            StickUser alice = Token()["corp\\alice"];
            Assert.Equal(Token_Type.USBStick, alice.TokenType);
            Assert.Equal("2", alice.Action);
            Assert.Equal("Alice-Pass1" + TokenEdit.KeyHeader, PlainHelper.AES_Decrypt(alice.Token, "USBSTICK1234" + TokenEdit.KeyHeader));
        }

        [Fact]
        public void ChoosingTheDriveAgainReadsTheUserBack()
        {
            Store("alice", "Alice-Pass1", "1234", 2);
            var form = Open();
            Assert.Equal("alice", form.username.Text);
            Assert.Equal("CORP", form.domain.Text);
            Assert.Equal(2, form.ActionBox.SelectedIndex);
        }

        [Fact]
        public void ASecondUserJoinsTheSameToken()
        {
            Store("alice", "Alice-Pass1", "1234", 0);
            Store("bob", "Bob-Pass1", "5678", 1);
            Assert.Equal(new[] { "corp\\alice", "corp\\bob" }, Token().Keys.OrderBy(k => k));
            Assert.Equal("Bob-Pass1" + TokenEdit.KeyHeader, PlainHelper.AES_Decrypt(Token()["corp\\bob"].Token, "USBSTICK5678" + TokenEdit.KeyHeader));
        }

        [Fact]
        public void DifferentPinsOrPasswordsAreRefusedWithTheirMessages()
        {
            var form = Open();
            Enter(form, "alice", "Alice-Pass1", "Alice-Pass1", "1234", "1235");
            Assert.Equal(new[] { "The PINs do not match." }, Forms.Click(form.store));
            Enter(form, "alice", "Alice-Pass1", "Alice-Pass2", "1234", "1234");
            Assert.Equal(new[] { "The passwords do not match." }, Forms.Click(form.store));
            Assert.False(File.Exists(TokenFile));
        }

        [Fact]
        public void PinBoxesTakeDigitsOnly()
        {
            var form = Open();
            MethodInfo keyPress = typeof(sticktoken).GetMethod("pin1_KeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
            var letter = new KeyPressEventArgs('a');
            var digit = new KeyPressEventArgs('7');
            keyPress.Invoke(form, new object[] { form.pin1, letter });
            keyPress.Invoke(form, new object[] { form.pin1, digit });
            Assert.True(letter.Handled);
            Assert.False(digit.Handled);
        }
    }
}
