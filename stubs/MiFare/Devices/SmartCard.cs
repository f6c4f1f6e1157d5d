// Stands in for MiFare.Devices.SmartCard of the MiFare PC/SC library: a card on a reader, as the reader
// saw it (its ATR as the 36-byte zero-padded reader-state buffer, and the reader's name, public by the
// maker's change). Here the card is one described in the MITETIA_MIFARE_FILE setting.
using System;

namespace MiFare.Devices
{
    public sealed class SmartCard
    {
        public readonly string readerName;

        internal SmartCard(string readerName, MiFare.CardSpec spec)
        {
            this.readerName = readerName;
            Spec = spec;
            var atr = MiFare.Setting.FromHex(spec.Atr);
            var buffer = new byte[36]; // SCARD_READERSTATE.rgbAtr
            Array.Copy(atr, buffer, Math.Min(atr.Length, buffer.Length));
            AtrBytes = buffer;
            Atr = atr;
        }

        public byte[] AtrBytes { get; private set; }

        internal byte[] Atr { get; }

        internal MiFare.CardSpec Spec { get; }

        // Set by the reader when it sees the card gone; a card gone answers no more APDUs.
        internal volatile bool Removed;
    }
}
