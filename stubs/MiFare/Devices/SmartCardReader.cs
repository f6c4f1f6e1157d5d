// Stands in for MiFare.Devices.SmartCardReader of the MiFare PC/SC library: watches one reader
// (SCardGetStatusChange every 250 ms) and raises CardAdded when a card comes onto it and CardRemoved when
// it goes, each on a pool thread as the library does. Here the reader's state is read from the
// MITETIA_MIFARE_FILE setting (see Setting.cs): a card is on the reader while the file gives the reader a
// "uid" line; a card described differently from one poll to the next is taken off and a new one put on.
// Watching starts when the first handler is attached, so that a card already on the reader is reported.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MiFare.Devices
{
    public sealed class SmartCardReader : IDisposable
    {
        private const int PollMilliseconds = 250;

        private readonly object gate = new object();
        private EventHandler<CardAddedEventArgs> cardAdded;
        private EventHandler<CardRemovedEventArgs> cardRemoved;
        private CancellationTokenSource stop = new CancellationTokenSource();
        private Task monitor;
        private SmartCard currentCard;
        private string currentIdentity;
        private bool disposed;

        internal SmartCardReader(string readerName)
        {
            Name = readerName;
        }

        public string Name { get; private set; }

        public event EventHandler<CardAddedEventArgs> CardAdded
        {
            add { lock (gate) { cardAdded += value; StartWatching(); } }
            remove { lock (gate) { cardAdded -= value; } }
        }

        public event EventHandler<CardRemovedEventArgs> CardRemoved
        {
            add { lock (gate) { cardRemoved += value; StartWatching(); } }
            remove { lock (gate) { cardRemoved -= value; } }
        }

        private void StartWatching()
        {
            if (monitor != null || disposed)
                return;
            var token = stop.Token;
            monitor = Task.Run(() => Watch(token));
        }

        private async Task Watch(CancellationToken token)
        {
            MiFareDiagnostics.Write("reader '" + Name + "': watching");
            while (!token.IsCancellationRequested)
            {
                try
                {
                    Poll();
                }
                catch (Exception ex)
                {
                    MiFareDiagnostics.Write("reader '" + Name + "': poll failed: " + ex.Message);
                }
                try
                {
                    await Task.Delay(PollMilliseconds, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private void Poll()
        {
            var spec = MiFare.Setting.Read().FirstOrDefault(r => string.Equals(r.Name, Name, StringComparison.Ordinal));
            var cardSpec = spec?.Card;
            string identity = cardSpec?.Identity;
            lock (gate)
            {
                if (disposed || string.Equals(identity, currentIdentity, StringComparison.Ordinal))
                    return;
                if (currentCard != null)
                    TakeOff();
                if (cardSpec != null)
                {
                    var card = new SmartCard(Name, cardSpec);
                    currentCard = card;
                    currentIdentity = identity;
                    MiFareDiagnostics.Write("reader '" + Name + "': card added, UID " + cardSpec.Uid + ", ATR " + cardSpec.Atr);
                    var evt = cardAdded;
                    if (evt != null)
                        Task.Run(() => evt(this, new CardAddedEventArgs(card)));
                }
            }
        }

        // Called under the gate.
        private void TakeOff()
        {
            var old = currentCard;
            currentCard = null;
            currentIdentity = null;
            if (old == null)
                return;
            old.Removed = true;
            MiFareDiagnostics.Write("reader '" + Name + "': card removed, UID " + old.Spec.Uid);
            var evt = cardRemoved;
            if (evt != null)
                Task.Run(() => evt(this, new CardRemovedEventArgs(old)));
        }

        public void Dispose()
        {
            Task watching;
            lock (gate)
            {
                if (disposed)
                    return;
                disposed = true;
                stop.Cancel();
                watching = monitor;
            }
            try { watching?.Wait(TimeSpan.FromSeconds(5)); } catch (Exception) { }
            lock (gate)
            {
                TakeOff();
                monitor = null;
            }
            stop.Dispose();
            MiFareDiagnostics.Write("reader '" + Name + "': disposed");
        }
    }
}
