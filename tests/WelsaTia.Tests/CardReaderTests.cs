using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Xunit;

namespace WelsaTia.Tests
{
    // Both MiteTia_Mifare copies on the card-reader stand-in, whose readers and cards come from the file MITETIA_MIFARE_FILE names.
    [Collection("registry")]
    public class CardReaderTests : IDisposable
    {
        private readonly string readerFile = Path.GetTempFileName();
        private readonly BlockingCollection<string> serials = new BlockingCollection<string>();
        private readonly BlockingCollection<string> cardSerials = new BlockingCollection<string>();
        private readonly ManualResetEventSlim removed = new ManualResetEventSlim();
        private IDisposable copy;

        public CardReaderTests()
        {
            Environment.SetEnvironmentVariable("MITETIA_MIFARE_FILE", readerFile);
            ScardCache.ReaderCache = null;
        }

        private void Put(string reader, string card = "") => File.WriteAllText(readerFile, "reader " + reader + "\n" + card);

        private void Start(string which)
        {
            if (which == "WebSSOLib")
            {
                var c = new WebSSOLib.MiteTia_Mifare();
                c.NewSerialNumber += (serial, card, reader) => serials.Add(serial);
                c.NewCardSerialNumber += (sender, e) => cardSerials.Add(e.SerialNumber);
                c.CardWasRemoved += (card, reader) => removed.Set();
                c.GetDevices();
                copy = c;
            }
            else
            {
                var c = new PelveVik.MiteTia_Mifare();
                c.NewSerialNumber += (serial, card, reader) => serials.Add(serial);
                c.NewCardSerialNumber += (sender, e) => cardSerials.Add(e.SerialNumber);
                c.CardWasRemoved += (card, reader) => removed.Set();
                c.GetDevices();
                copy = c;
            }
        }

        private string Next(BlockingCollection<string> from, int ms = 5000) => from.TryTake(out string s, ms) ? s : null;

        [Theory, InlineData("WebSSOLib"), InlineData("PelveVik")]
        public void PlainCardGivesItsUidAndRemovalIsSeen(string which)
        {
            Put("ACS ACR122U PICC Interface 0", "uid 04a1b2c3d4e5f6\n");
            Start(which);
            Assert.Equal("04A1B2C3D4E5F6", Next(serials));
            Assert.Equal("04A1B2C3D4E5F6", Next(cardSerials));
            Put("ACS ACR122U PICC Interface 0");
            Assert.True(removed.Wait(5000));
        }

        [Theory, InlineData("WebSSOLib"), InlineData("PelveVik")]
        public void YubiKeyAndVendorAppletAnswersAreTheSerial(string which)
        {
            Put("Yubico YubiKey OTP+FIDO+CCID 0", "uid 04a1b2c3d4e5f6\napdu 00F80000 00BC614E9000\n");
            Start(which);
            Assert.Equal("00BC614E", Next(cardSerials));
            Put("Yubico YubiKey OTP+FIDO+CCID 0");
            Assert.True(removed.Wait(5000));
            Put("Yubico YubiKey OTP+FIDO+CCID 0", "uid 04a1b2c3d4e5f6\napdu 00A4040009436F6465425F534D53 112233449000\n");
            Assert.Equal("11223344", Next(cardSerials));
        }

        [Theory, InlineData("WebSSOLib"), InlineData("PelveVik")]
        public void SkippedAtrGivesNoUidSerial(string which)
        {
            Put("ACS ACR122U PICC Interface 0", "uid 04a1b2c3d4e5f6\natr 3B8080010100\n");
            Start(which);
            Assert.Null(Next(cardSerials, 2000));
        }

        public void Dispose()
        {
            copy?.Dispose();
            File.Delete(readerFile);
            Environment.SetEnvironmentVariable("MITETIA_MIFARE_FILE", null);
        }
    }
}
