// Stands in for the card event arguments of the MiFare PC/SC library (MiFare.Devices): the card that was
// put on (CardAdded) or taken off (CardRemoved) a reader.
using System;

namespace MiFare.Devices
{
    public class CardEventArgs : EventArgs
    {
        internal CardEventArgs(SmartCard card)
        {
            SmartCard = card;
        }

        public SmartCard SmartCard { get; }
    }

    public sealed class CardAddedEventArgs : CardEventArgs
    {
        internal CardAddedEventArgs(SmartCard card) : base(card) { }
    }

    public sealed class CardRemovedEventArgs : CardEventArgs
    {
        internal CardRemovedEventArgs(SmartCard card) : base(card) { }
    }
}
