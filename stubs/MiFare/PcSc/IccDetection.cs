// Stands in for MiFare.PcSc.IccDetection of the MiFare PC/SC library: what the library makes of a card's
// ATR. The callers only hold it, so it keeps the ATR and nothing more.
namespace MiFare.PcSc
{
    public class IccDetection
    {
        internal IccDetection(byte[] atr)
        {
            Atr = atr;
        }

        internal byte[] Atr { get; }
    }
}
