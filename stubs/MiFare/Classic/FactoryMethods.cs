// Stands in for MiFare.Classic.FactoryMethods of the MiFare PC/SC library: opens a connection to a card
// on a reader. Here the connection is to the card described in the MITETIA_MIFARE_FILE setting.
using MiFare.Devices;

namespace MiFare.Classic
{
    public static class FactoryMethods
    {
        public static MiFareCard CreateMiFareCard(this SmartCard card)
        {
            return new MiFareCard(card);
        }
    }
}
