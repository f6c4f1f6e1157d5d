/*
 * Watches a PC/SC smart-card reader through the MiFare library and turns card insertions into
 * serial-number events. GetDevices finds a reader and subscribes CardAdded and CardRemoved. Each
 * insertion runs HandleCard under the handleCardLock semaphore. HandleCard reads a serial with
 * reader-specific or applet SELECT commands, falling back to the card UID, and stores the card,
 * LastSerialNumber and LastATR. Serial events raised during HandleCard are queued in an
 * async-local list and fired only after the semaphore is released. Cleanup and DetachCurrentReader
 * take the same semaphore, waiting at most two seconds, to unhook and dispose the reader and card,
 * while the disposed flag stops late work from keeping a card.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using MiFare;
using MiFare.Classic;
using MiFare.Devices;
using MiFare.PcSc;
namespace WebSSOLib
{
    /// <summary>
    /// Holds at most one reader and one card at a time. Call GetDevices before any card events can
    /// arrive, and Dispose or Cleanup when done. GetDevices may be called again after Cleanup
    /// because it clears the disposed flag.
    /// </summary>
    internal class MiteTia_Mifare : IDisposable
    {
        /// <summary>
        /// Insertion signature: the card taken from the library's event args, plus the reader field
        /// as it was when the event arrived.
        /// </summary>
        public delegate void CardWasInsertedEventHandler(SmartCard NewSmartCard, SmartCardReader Reader);

        /// <summary>
        /// Backing field for CardWasInserted. The accessors swap it atomically, and the raise
        /// helper copies it into a local once before invoking it.
        /// </summary>
        private event CardWasInsertedEventHandler CardWasInsertedEvent;

        public delegate void CardWasRemovedEventHandler(SmartCard NewSmartCard, SmartCardReader Reader);

        private event CardWasRemovedEventHandler CardWasRemovedEvent;

        /// <summary>
        /// Carries the hex serial together with the MiFareCard object it was read from and the
        /// reader, so handlers can reach both.
        /// </summary>
        public delegate void NewSerialNumberEventHandler(string SerialNumber, MiFareCard NewSmartCard, SmartCardReader Reader);

        private event NewSerialNumberEventHandler NewSerialNumberEvent;
        /// <summary>
        /// Standard EventHandler form of the serial event. HandleCard fires it right after
        /// NewSerialNumberEvent for every accepted serial, and the public RaiseNewCardSerialNumber
        /// fires it too.
        /// </summary>
        private event EventHandler<SerialNumberEventArgs> NewCardSerialNumberEvent;
        /// <summary>
        /// Adds and removes handlers without a lock. Each pass builds a new invocation list from
        /// the value it read. CompareExchange installs that list only if the field still holds the
        /// value read; otherwise the returned current value seeds another pass. This way,
        /// concurrent subscribers never overwrite each other's handlers.
        /// </summary>
        public event CardWasInsertedEventHandler CardWasInserted
        {
            add
            {
                CardWasInsertedEventHandler handler = CardWasInsertedEvent;
                CardWasInsertedEventHandler prevHandler;
                do
                {
                    prevHandler = handler;
                    // Combining with a null list yields just the new handler, so the first
                    // subscription needs no special case.
                    CardWasInsertedEventHandler newHandler = (CardWasInsertedEventHandler)Delegate.Combine(prevHandler, value);
                    handler = Interlocked.CompareExchange(ref CardWasInsertedEvent, newHandler, prevHandler);
                }
                while ((object)handler != prevHandler);
            }

            remove
            {
                CardWasInsertedEventHandler handler = CardWasInsertedEvent;
                CardWasInsertedEventHandler prevHandler;
                do
                {
                    prevHandler = handler;
                    // Delegate.Remove returns the list unchanged when the handler is absent, and
                    // returns null once the last handler is removed, which the raise helpers treat
                    // as no subscribers.
                    CardWasInsertedEventHandler newHandler = (CardWasInsertedEventHandler)Delegate.Remove(prevHandler, value);
                    handler = Interlocked.CompareExchange(ref CardWasInsertedEvent, newHandler, prevHandler);
                }
                while ((object)handler != prevHandler);
            }
        }
        /// <summary>
        /// Same compare-and-swap loop as CardWasInserted, applied to CardWasRemovedEvent.
        /// </summary>
        public event CardWasRemovedEventHandler CardWasRemoved
        {
            add
            {
                CardWasRemovedEventHandler handler = CardWasRemovedEvent;
                CardWasRemovedEventHandler prevHandler;
                do
                {
                    prevHandler = handler;
                    CardWasRemovedEventHandler newHandler = (CardWasRemovedEventHandler)Delegate.Combine(prevHandler, value);
                    handler = Interlocked.CompareExchange(ref CardWasRemovedEvent, newHandler, prevHandler);
                }
                while ((object)handler != prevHandler);
            }

            remove
            {
                CardWasRemovedEventHandler handler = CardWasRemovedEvent;
                CardWasRemovedEventHandler prevHandler;
                do
                {
                    prevHandler = handler;
                    CardWasRemovedEventHandler newHandler = (CardWasRemovedEventHandler)Delegate.Remove(prevHandler, value);
                    handler = Interlocked.CompareExchange(ref CardWasRemovedEvent, newHandler, prevHandler);
                }
                while ((object)handler != prevHandler);
            }
        }
        /// <summary>
        /// Same compare-and-swap loop, applied to NewSerialNumberEvent.
        /// </summary>
        public event NewSerialNumberEventHandler NewSerialNumber
        {
            add
            {
                NewSerialNumberEventHandler handler = NewSerialNumberEvent;
                NewSerialNumberEventHandler prevHandler;
                do
                {
                    prevHandler = handler;
                    NewSerialNumberEventHandler newHandler = (NewSerialNumberEventHandler)Delegate.Combine(prevHandler, value);
                    handler = Interlocked.CompareExchange(ref NewSerialNumberEvent, newHandler, prevHandler);
                }
                while ((object)handler != prevHandler);
            }

            remove
            {
                NewSerialNumberEventHandler handler = NewSerialNumberEvent;
                NewSerialNumberEventHandler prevHandler;
                do
                {
                    prevHandler = handler;
                    NewSerialNumberEventHandler newHandler = (NewSerialNumberEventHandler)Delegate.Remove(prevHandler, value);
                    handler = Interlocked.CompareExchange(ref NewSerialNumberEvent, newHandler, prevHandler);
                }
                while ((object)handler != prevHandler);
            }
        }
        /// <summary>
        /// Same compare-and-swap loop, applied to NewCardSerialNumberEvent.
        /// </summary>
        public event EventHandler<SerialNumberEventArgs> NewCardSerialNumber
        {
            add
            {
                EventHandler<SerialNumberEventArgs> handler = NewCardSerialNumberEvent;
                EventHandler<SerialNumberEventArgs> prevHandler;
                do
                {
                    prevHandler = handler;
                    EventHandler<SerialNumberEventArgs> newHandler = (EventHandler<SerialNumberEventArgs>)Delegate.Combine(prevHandler, value);
                    handler = Interlocked.CompareExchange(ref NewCardSerialNumberEvent, newHandler, prevHandler);
                }
                while ((object)handler != prevHandler);
            }

            remove
            {
                EventHandler<SerialNumberEventArgs> handler = NewCardSerialNumberEvent;
                EventHandler<SerialNumberEventArgs> prevHandler;
                do
                {
                    prevHandler = handler;
                    EventHandler<SerialNumberEventArgs> newHandler = (EventHandler<SerialNumberEventArgs>)Delegate.Remove(prevHandler, value);
                    handler = Interlocked.CompareExchange(ref NewCardSerialNumberEvent, newHandler, prevHandler);
                }
                while ((object)handler != prevHandler);
            }
        }
        /// <summary>
        /// Current reader. GetDevices replaces it; Cleanup and DetachCurrentReader clear it after
        /// unhooking CardAdded and CardRemoved.
        /// </summary>
        private SmartCardReader reader;
        /// <summary>
        /// Card kept from the last insertion that either yielded a serial or reached the generic
        /// UID path. HandleCard and CardRemoved dispose it and set it to null. GetSerial reads it
        /// without taking the semaphore.
        /// </summary>
        public MiFareCard card;
        /// <summary>
        /// Hex of the last accepted serial. Nothing in this class clears it on card removal.
        /// </summary>
        public string LastSerialNumber = "";
        /// <summary>
        /// Uppercase hex ATR of the most recently inserted card. It is written even when no serial
        /// is read.
        /// </summary>
        public string LastATR = "";

        /// <summary>
        /// Makes queued serial events from concurrent CardAdded runs fire one batch at a time. It
        /// also wraps the raise calls inside HandleCard.
        /// </summary>
        private readonly object NewSerialLock = new object();
        /// <summary>
        /// A one-slot semaphore instead of a lock statement, because CardAdded and CardRemoved hold
        /// it across awaits. It orders HandleCard, CardRemoved, Cleanup and DetachCurrentReader
        /// against each other.
        /// </summary>
        private readonly SemaphoreSlim handleCardLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// CardAdded sets this to a fresh list for the duration of HandleCard. Being async-local,
        /// the list is seen only by code running in that call's flow: serial raises there queue,
        /// while raises from any other caller fire at once.
        /// </summary>
        private readonly AsyncLocal<List<Action>> deferredSerialEvents = new AsyncLocal<List<Action>>();
        /// <summary>
        /// Accessed through Volatile because card events and Cleanup run on different threads. When
        /// true, HandleCard does not start or keep a card, and queued serial events are dropped.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Marks the object disposed before waiting, so an in-flight HandleCard will not store its
        /// card. It then waits at most two seconds for the semaphore and tears down whether or not
        /// it got it. The semaphore is released only if it was acquired.
        /// </summary>
        public void Cleanup()
        {
            Volatile.Write(ref disposed, true);

            bool lockTaken = false;
            try
            {
                // A timeout returns false rather than throwing. Teardown then proceeds without the
                // semaphore and skips the release below.
                lockTaken = handleCardLock.Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            try
            {
                if (reader != null)
                {
                    try
                    {
                        // Unsubscribing with new delegate instances works because delegate
                        // equality compares target and method, not instance identity.
                        reader.CardAdded -= new EventHandler<CardAddedEventArgs>(CardAdded);
                        reader.CardRemoved -= new EventHandler<CardRemovedEventArgs>(CardRemoved);
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                    reader.Dispose();
                }
                if (reader != null)
                    reader = null;
                if (card != null)
                {
                    // Card disposal errors are swallowed, so the field is still cleared.
                    try { card.Dispose(); } catch (Exception ex) { global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex); global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError(); }
                    card = null;
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            finally
            {
                if (lockTaken)
                {
                    try
                    {
                        handleCardLock.Release();
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to Cleanup and swallows anything it throws, so Dispose does not throw and
        /// GC.SuppressFinalize is still reached.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Cleanup();
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Public entry that queues the raise when called inside a CardAdded flow, where
        /// deferredSerialEvents holds a list, and otherwise fires it immediately. The lambda
        /// captures serialNumber, so a queued call uses the value passed now.
        /// </summary>
        public void RaiseNewCardSerialNumber(string serialNumber)
        {
            var deferred = deferredSerialEvents.Value;
            if (deferred != null)
            {
                deferred.Add(() => RaiseNewCardSerialNumberNow(serialNumber));
            }
            else
            {
                RaiseNewCardSerialNumberNow(serialNumber);
            }
        }

        /// <summary>
        /// The outer try also covers building the event args, so no failure reaches the caller. If
        /// a handler throws, the handlers after it in the invocation list are skipped.
        /// </summary>
        private void RaiseNewCardSerialNumberNow(string serialNumber)
        {
            try
            {
                var e = new SerialNumberEventArgs(serialNumber);
                try
                {
                    var handler = NewCardSerialNumberEvent;
                    if (handler != null)
                        handler(this, e);
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Fires without deferral, on the thread that raised CardAdded, before HandleCard starts.
        /// Handler exceptions are swallowed.
        /// </summary>
        private void RaiseCardWasInsertedSafe(SmartCard smartCard, SmartCardReader cardReader)
        {
            try
            {
                var handler = CardWasInsertedEvent;
                if (handler != null)
                    handler(smartCard, cardReader);
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Fires immediately, on the thread that raised CardRemoved, before the card is disposed.
        /// Handler exceptions are swallowed.
        /// </summary>
        private void RaiseCardWasRemovedSafe(SmartCard smartCard, SmartCardReader cardReader)
        {
            try
            {
                var handler = CardWasRemovedEvent;
                if (handler != null)
                    handler(smartCard, cardReader);
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Same queue-or-fire choice as RaiseNewCardSerialNumber, for the three-argument event. The
        /// queued lambda captures the card and reader passed here.
        /// </summary>
        private void RaiseNewSerialNumberSafe(string serialNumber, MiFareCard miFareCard, SmartCardReader cardReader)
        {
            var deferred = deferredSerialEvents.Value;
            if (deferred != null)
            {
                deferred.Add(() => RaiseNewSerialNumberNow(serialNumber, miFareCard, cardReader));
            }
            else
            {
                RaiseNewSerialNumberNow(serialNumber, miFareCard, cardReader);
            }
        }

        /// <summary>
        /// Invokes the copied handler list once; an exception ends this raise quietly.
        /// </summary>
        private void RaiseNewSerialNumberNow(string serialNumber, MiFareCard miFareCard, SmartCardReader cardReader)
        {
            try
            {
                var handler = NewSerialNumberEvent;
                if (handler != null)
                    handler(serialNumber, miFareCard, cardReader);
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Like Cleanup, but leaves the disposed flag alone, so GetDevices can drop the old reader
        /// and card without suppressing events for the new one. Here reader.Dispose is wrapped on
        /// its own, so a failing dispose still clears the field.
        /// </summary>
        private void DetachCurrentReader()
        {
            bool lockTaken = false;
            try
            {
                lockTaken = handleCardLock.Wait(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (reader != null)
                {
                    try
                    {
                        reader.CardAdded -= new EventHandler<CardAddedEventArgs>(CardAdded);
                        reader.CardRemoved -= new EventHandler<CardRemovedEventArgs>(CardRemoved);
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                    try { reader.Dispose(); } catch (Exception ex) { global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex); global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError(); }
                    reader = null;
                }
                if (card != null)
                {
                    try { card.Dispose(); } catch (Exception ex) { global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex); global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError(); }
                    card = null;
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            finally
            {
                if (lockTaken)
                {
                    try
                    {
                        handleCardLock.Release();
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                }
            }
        }

        // ===== MiFare diagnostics bridge =====
        static int mfDebug = -1;

        /// <summary>
        /// Reads the debug switch once and caches it in the static mfDebug: -1 means not read yet,
        /// 0 off, 1 on. A later registry change takes effect only once the static is reset, which
        /// happens nowhere in this class.
        /// </summary>
        private static bool MiFareLogIsDebugging()
        {
            if (mfDebug == -1)
            {
                string debugValue = "";
                // Checks the 64-bit registry view first, then the 32-bit one, and stops at the
                // first view whose value is exactly "0" or "1". For example, "yes" in the 64-bit
                // view and "1" in the 32-bit view gives 1. If the 32-bit key is absent, the
                // leftover "yes" gives 0.
                foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry64,
                                                                      Microsoft.Win32.RegistryView.Registry32 })
                {
                    try
                    {
                        using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                        using (var key = baseKey.OpenSubKey(@"Software\Selravio\pdf"))
                        {
                            // A missing value becomes an empty string, and surrounding whitespace
                            // is trimmed, so " 1 " counts as on.
                            if (key != null) debugValue = Conversions.ToString(key.GetValue("debug") ?? "").Trim();
                        }
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                    // CompareString with false is a binary, case-sensitive comparison.
                    if (Operators.CompareString(debugValue, "0", false) == 0 || Operators.CompareString(debugValue, "1", false) == 0)
                        break;
                }
                // Any value other than exactly "1", including an unreadable key, leaves logging
                // off.
                mfDebug = (Operators.CompareString(debugValue, "1", false) == 0) ? 1 : 0;
            }
            return mfDebug == 1;
        }

        /// <summary>
        /// Log sink handed to the MiFare library. It writes nothing unless the debug switch is on,
        /// and swallows every failure, so logging cannot throw into card handling.
        /// </summary>
        private static void MiFareLibraryLog(string line)
        {
            try
            {
                // 1) debug gate
                if (!MiFareLogIsDebugging()) return;

                // 2) reuse the shared aLog.path, or create one
                var path = AppDomain.CurrentDomain.GetData("MiteTia.aLog.path") as string;
                // The path lives in an AppDomain data slot, so every writer in the domain using
                // the same slot name appends to one file. The first caller that finds the slot
                // empty creates the path.
                if (string.IsNullOrEmpty(path))
                {
                    // The directory sits under the Windows folder. Creation errors are ignored; if
                    // the folder is missing, the append below ends in the outer catch.
                    var dir = string.Format(@"{0}\Logs\MiteTiaProvider", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                    try { System.IO.Directory.CreateDirectory(dir); } catch (Exception ex) { global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex); global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError(); }
                    // The current tick count in the name gives each new domain a fresh file name.
                    path = string.Format(@"{0}\aLog-{1}.txt", dir, DateTime.Now.Ticks);
                    AppDomain.CurrentDomain.SetData("MiteTia.aLog.path", path);
                }

                // 3) PID/SID prefix
                int pid = -1, sid = -1;
                try
                {
                    // Process is disposable, hence the using. pid and sid stay -1 if the process
                    // cannot be queried.
                    using (var process = System.Diagnostics.Process.GetCurrentProcess())
                    {
                        pid = process.Id;
                        sid = process.SessionId;
                    }
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }

                // Format "u" writes the UTC time as a sortable date and time ending in Z. The line
                // is tagged with the process, session and managed thread ids before the message
                // text.
                var record = string.Format(
                    "{0:u} INFO P{1} S{2} T{3} [MiteTia_Mifare.MiFare] {4}",
                    DateTimeOffset.UtcNow, pid, sid, System.Threading.Thread.CurrentThread.ManagedThreadId, line
                ) + Environment.NewLine;

                // 4) append UTF-8
                using (var fs = new System.IO.FileStream(
                    path, System.IO.FileMode.Append, System.Security.AccessControl.FileSystemRights.AppendData,
                    System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete, 4096, System.IO.FileOptions.None))
                {
                    // The file is opened for each line with AppendData rights and ReadWrite|Delete
                    // sharing, so other writers may keep it open or delete it. UTF8Encoding(false)
                    // writes no byte-order mark.
                    var bytes = new System.Text.UTF8Encoding(false).GetBytes(record);
                    fs.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }
        // ===== end bridge =====


        public static System.Collections.Generic.IReadOnlyList<string> Allreaders()
        {
            // Returns the cached reader names when the cache holds any. Otherwise it enumerates
            // readers and caches the result only if it is non-empty, so a machine with no readers
            // is enumerated again on each call. Returns null when no readers are found or on
            // failure.
            System.Collections.Generic.IReadOnlyList<string> readerNames = null;
            try
            {
                // Installs the log sink before enumeration, so library diagnostics emitted during
                // it reach MiFareLibraryLog.
                MiFareDiagnostics.Log = new Action<string>(MiFareLibraryLog);
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                readerNames = ScardCache.ReaderCache;
                // An empty cached list is treated the same as no cache.
                if (readerNames != null && readerNames.Count == 0)
                    readerNames = null;
                // read variables from Memory
                try
                {
                    if (readerNames == null)
                    {
                        readerNames = CardReader.GetReaderNames(); // take time
                        try
                        {
                            if (readerNames != null && readerNames.Count > 0)
                            {
                                ScardCache.ReaderCache = readerNames;
                            }
                        }
                        catch (Exception ex)
                        {
                            global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                            global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                        }
                    }
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                return null; ;
            }
            return readerNames; // Names
        }

        /// <summary>
        /// Being async void, callers cannot await the reader lookup, and card events start only
        /// once it completes; every exception is swallowed. Calling it again replaces the previous
        /// reader.
        /// </summary>
        public async void GetDevices(string Readername = "")
        {
            try
            {
                MiFareDiagnostics.Log = new Action<string>(MiFareLibraryLog);
                // Clears the disposed flag so a cleaned-up object can be reused. It must come
                // before the await, so the check after FindAsync sees only a Cleanup that ran
                // during the lookup.
                Volatile.Write(ref disposed, false);
                // Unhooks and disposes the previous reader and card, so the old reader stops
                // feeding this object.
                DetachCurrentReader();

                if (Readername == null)
                    Readername = "";
                // A null, empty or whitespace-only name selects a reader through FindAsync without
                // arguments; any other name is passed as given.
                if (Operators.CompareString(Readername.Trim(), "", false) == 0)
                {
                    reader = await CardReader.FindAsync();
                }
                else
                {
                    reader = await CardReader.FindAsync(Readername);
                }

                // Disposed while the reader was looked up: release it and attach nothing
                if (Volatile.Read(ref disposed) && reader != null)
                {
                    reader.Dispose();
                    reader = null;
                }

                if (reader != null)
                {
                    // Handlers are attached only after the disposed check, so a reader found after
                    // Cleanup is never hooked to this object.
                    reader.CardAdded += new EventHandler<CardAddedEventArgs>(CardAdded);
                    reader.CardRemoved += new EventHandler<CardRemovedEventArgs>(CardRemoved);
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Raises the removal event first, outside the semaphore, so subscribers hear of it even
        /// while an insertion is still being handled. It then waits for the semaphore, so the card
        /// is not disposed in the middle of HandleCard.
        /// </summary>
        private async void CardRemoved(object sender, EventArgs e)
        {
            // The handler takes plain EventArgs, so the cast yields null for other argument types,
            // and the event then reports a null card.
            var args = e as CardRemovedEventArgs;
            SmartCard removedCard = null;
            try { if (args != null) removedCard = args.SmartCard; } catch (Exception ex) { global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex); global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError(); }
            // Passes the current reader field, which may already be null after Cleanup.
            RaiseCardWasRemovedSafe(removedCard, reader);
            bool lockTaken = false;
            try
            {
                try
                {
                    await handleCardLock.WaitAsync().ConfigureAwait(false);
                    lockTaken = true;
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
                try
                {
                    // Only the card is dropped; LastSerialNumber and LastATR keep the removed
                    // card's values.
                    card?.Dispose();
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
                card = null;
            }
            finally
            {
                if (lockTaken)
                {
                    try
                    {
                        handleCardLock.Release();
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                }
            }
        }

        /// <summary>
        /// For each insertion: raises CardWasInserted at once, then runs HandleCard while holding
        /// the semaphore with a fresh queue in deferredSerialEvents. The queued serial events fire
        /// only after the semaphore is released and the queue is detached.
        /// </summary>
        private async void CardAdded(object sender, CardEventArgs args)
        {
            RaiseCardWasInsertedSafe(args.SmartCard, reader);
            // Created before the wait, so it stays in scope after the try, where the queued
            // actions run.
            var deferred = new List<Action>();
            try
            {
                await handleCardLock.WaitAsync().ConfigureAwait(false);
                // Set after acquiring the semaphore and before calling HandleCard, so the
                // async-local value flows into HandleCard and across its awaits.
                deferredSerialEvents.Value = deferred;
                try
                {
                    await HandleCard(args);
                }
                finally
                {
                    // Both steps run even when HandleCard throws, so this call never leaves the
                    // semaphore held.
                    deferredSerialEvents.Value = null;
                    handleCardLock.Release();
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                // Queued events are dropped if Cleanup ran in the meantime. They fire under
                // NewSerialLock, so two insertions finishing together do not interleave their
                // events. Handlers also run without the semaphore held, so a handler calling
                // Cleanup or GetDevices does not wait on it.
                if (deferred.Count > 0 && !Volatile.Read(ref disposed))
                {
                    lock (NewSerialLock)
                    {
                        foreach (var action in deferred)
                        {
                            try
                            {
                                // Each action has its own catch, so one failing action does not
                                // stop the rest of the queue.
                                action();
                            }
                            catch (Exception ex)
                            {
                                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Copies the card field into a local, so a concurrent removal that nulls the field does
        /// not change the reference used here. Each UID byte becomes two uppercase hex digits:
        /// bytes 04 A1 3C give "04A13C". Returns "" when there is no card or on any failure.
        /// </summary>
        public async Task<string> GetSerial()
        {
            string serial = "";
            try
            {
                var currentCard = card;
                if (currentCard != null)
                {
                    byte[] bytes = await currentCard.GetUid().ConfigureAwait(false);
                    for (int i = 0, loopTo = bytes.Length - 1; i <= loopTo; i++)
                        serial = serial + bytes[i].ToString("X2");
                    return serial.ToUpper().Replace(" ", "").Trim();
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                return "";
            }
        }

        /// <summary>
        /// Builds a command APDU with class byte 00 by joining hex text and parsing each pair of
        /// characters. For example, INS "A4", P1 "04", P2 "00", length "0B" and 22 hex characters
        /// of data give "00A404000B" plus the data: 5 header bytes, then 11 data bytes. The length
        /// comes from the caller and is not computed; empty length and data give a 4-byte header.
        /// </summary>
        private byte[] ConstructAPDU(string INS, string P1, string P2, string LENGTH, string Data)
        {
            byte[] apdu = new byte[0];
            string CLA = "00";
            string Command;
            Command = CLA + INS + P1 + P2 + LENGTH + Data;
            // remove any space if any
            Command = Command.Replace(" ", "").Trim();
            // construct the byte array
            apdu = Enumerable.Range(0, Command.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(Command.Substring(x, 2), 16)).ToArray();
            return apdu;
        }

        /// <summary>
        /// ISO 7816 SELECT by name (INS A4, P1 04). The length byte 0B matches the 11 data bytes. A
        /// parse error leaves an empty array.
        /// </summary>
        private byte[] SelectMiteTiaAuthy()
        {
            byte[] SelectApdu = new byte[0];
            try
            {
                SelectApdu = ConstructAPDU("A4", "04", "00", "0B", "436F6465425F4175746879");
            }
            // MiteTia Authentication
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return SelectApdu;
        }

        /// <summary>
        /// Same SELECT form; length 09 matches its 9 data bytes.
        /// </summary>
        private byte[] SelectCodeBSMS()
        {
            byte[] SelectApdu = new byte[0];
            try
            {
                SelectApdu = ConstructAPDU("A4", "04", "00", "09", "436F6465425F534D53");
            }
            // MiteTia SMS
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return SelectApdu;
        }

        /// <summary>
        /// Same SELECT form; length 0E matches its 14 data bytes.
        /// </summary>
        private byte[] SelectMiteTiaSignator()
        {
            byte[] SelectApdu = new byte[0];
            try
            {
                SelectApdu = ConstructAPDU("A4", "04", "00", "0E", "436F6465425F5369676E61746F72");
            }
            // MiteTia Signator
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return SelectApdu;
        }

        // YubiKey
        private byte[] SelectYubiKey()
        {
            byte[] SelectApdu = new byte[0];
            try
            {
                // Header-only, four-byte command 00 01 10 00, with no length or data.
                SelectApdu = ConstructAPDU("01", "10", "00", "", "");
            }
            // YubiKey
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            return SelectApdu;
        }

        private byte[] SelectYubiKeyPIV()
        {
            byte[] SelectApdu = new byte[0];
            try
            {
                // Header-only, four-byte command 00 F8 00 00. HandleCard sends it first when the
                // reader name matches.
                SelectApdu = ConstructAPDU("F8", "00", "00", "", "");
            }
            // YubiKey PIV
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return SelectApdu;
        }

        /// <summary>
        /// Checks for the ISO 7816 success status 90 00 in the last two bytes. Two-byte answers
        /// succeed with empty Data. Longer answers also return the payload without the status: 12
        /// 34 90 00 gives true and Data 12 34. 6A 82, a one-byte answer or null gives false.
        /// </summary>
        private bool IsAnswerOK(ref byte[] Answer, [global::System.Runtime.InteropServices.Optional, global::System.Runtime.InteropServices.DefaultParameterValue(null)] ref byte[] Data)
        {
            bool answerOk = false;
            try
            {
                // Data is reset on every call, so a failed check never leaves an earlier payload
                // behind.
                Data = new byte[0];
                if (Answer is object)
                {
                    if (Answer.Length == 2)
                    {
                        if (Answer[0] == 0x90 & Answer[1] == 0x00)
                        {
                            answerOk = true;
                        }
                    }
                    else if (Answer.Length > 2)
                    {
                        if (Answer[Answer.Length - 2] == 0x90 & Answer[Answer.Length - 1] == 0x00)
                        {
                            answerOk = true;
                            Array.Resize(ref Data, Answer.Length - 2);
                            Array.Copy(Answer, Data, Answer.Length - 2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return answerOk;
        }

        /// <summary>
        /// Two uppercase hex digits per byte with no separator: 3B 8F gives "3B8F", and an empty
        /// array gives "".
        /// </summary>
        private string ByteArrayToHexString(byte[] bytes)
        {
            var sb = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.AppendFormat("{0:X2}", b);
            return sb.ToString();
        }

        /// <summary>
        /// Detects the new card in stages: reader-specific commands when the reader name matches,
        /// then three applet SELECTs, then the generic UID. The first stage yielding a non-zero
        /// serial raises both serial events. The new card object is kept in the card field on
        /// success or in the generic stage, and disposed otherwise.
        /// </summary>
        private async Task HandleCard(CardEventArgs args)
        {
            try
            {
                // Stops before touching the card field once Cleanup has begun.
                if (Volatile.Read(ref disposed))
                {
                    return;
                }

                try
                {
                    // The previous card is disposed first, so card stays null during detection and
                    // GetSerial returns "" until a new card is stored.
                    card?.Dispose();
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
                card = null;

                IccDetection details = null;
                MiFareCard newCard = null;
                MiFareCard currentCard = null;
                byte[] data = new byte[0];
                byte[] response = new byte[0];
                string serial = "";
                bool serialRead = false;
                bool codeBSMS = false;
                bool codeBsig = false;
                byte[] atrBytes = new byte[0];
                string atr = "";
                bool yubiKey = false;
                try
                {
                    if (args is object && args.SmartCard is object)
                    {
                        try
                        {
                            // A reader whose name contains the checked text, in any letter case,
                            // takes the reader-specific command path first.
                            if (args.SmartCard.readerName is object && (Operators.CompareString(args.SmartCard.readerName, "", false) != 0 && (args.SmartCard.readerName.ToLower().Contains("yubikey"))))
                                yubiKey = true;
                        }
                        catch (Exception ex)
                        {
                            global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                            global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                        }
                        try
                        {
                            atrBytes = args.SmartCard.AtrBytes;
                            if (atrBytes is object)
                                if (atrBytes.Length > 0)
                                {
                                    atr = ByteArrayToHexString(atrBytes).ToUpper().Trim();
                                    if (Operators.CompareString(atr, "", false) != 0)
                                    {
                                        // Two fixed ATR values are matched exactly. The flags they
                                        // set only prevent the generic UID fallback below, not the
                                        // applet SELECT attempts.
                                        if (Operators.CompareString(atr, "3B8080010100000000000000000000000000000000000000000000000000000000000000", false) == 0)
                                        {
                                            codeBSMS = true;
                                        }

                                        if (Operators.CompareString(atr, "3B88800100000000808174007C0000000000000000000000000000000000000000000000", false) == 0)
                                        {
                                            codeBsig = true;
                                        }

                                        // LastATR is set as soon as a non-empty ATR is read, even
                                        // if no serial follows.
                                        LastATR = atr;
                                    }
                                }
                        }
                        catch (Exception ex)
                        {
                            global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                            global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                        }
                        // A new card object is created for every insertion. It becomes the card
                        // field only on success or in the generic stage, and is disposed at the
                        // end otherwise.
                        newCard = FactoryMethods.CreateMiFareCard(args.SmartCard);
                        if (newCard is object)
                        {
                            response = new byte[0];
                            data = new byte[0];
                            if (yubiKey)
                            {
                                response = await newCard.TransceiveRawAsync(SelectYubiKeyPIV());
                                if (IsAnswerOK(ref response, ref data))
                                {
                                    // The response payload, without its status bytes, becomes the
                                    // serial in hex.
                                    for (int i = 0, loopTo = data.Length - 1; i <= loopTo; i++)
                                        serial = serial + data[i].ToString("X2");
                                    // A serial made only of zeros is rejected: removing every '0'
                                    // from "0000" leaves "", while "A0" leaves "A" and is
                                    // accepted.
                                    if (Operators.CompareString(serial.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                    {
                                        LastSerialNumber = serial;
                                        serialRead = true;
                                        LastATR = atr;
                                        lock (NewSerialLock)
                                        {
                                            // Raises both serial events for the same value. Called
                                            // from CardAdded, they are queued until the semaphore
                                            // is released.
                                            RaiseNewSerialNumberSafe(serial, newCard, reader);
                                            RaiseNewCardSerialNumber(serial);
                                        }
                                    }
                                }
                                else
                                {
                                    // Sent only when the first command does not answer 90 00. A 90
                                    // 00 carrying an all-zero payload skips this and goes on to
                                    // the applet stage.
                                    response = await newCard.TransceiveRawAsync(SelectYubiKey());
                                    if (IsAnswerOK(ref response, ref data))
                                    {
                                        for (int i = 0, loopTo1 = data.Length - 1; i <= loopTo1; i++)
                                            serial = serial + data[i].ToString("X2");
                                        if (Operators.CompareString(serial.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                        {
                                            LastSerialNumber = serial;
                                            serialRead = true;
                                            LastATR = atr;
                                            lock (NewSerialLock)
                                            {
                                                RaiseNewSerialNumberSafe(serial, newCard, reader);
                                                RaiseNewCardSerialNumber(serial);
                                            }
                                        }
                                    }
                                }
                            }

                            // Three SELECTs in turn, each sent only if the previous answer was not
                            // 90 00. The first success supplies the serial from its response data.
                            if (!serialRead)
                            {
                                response = await newCard.TransceiveRawAsync(SelectMiteTiaAuthy());
                                if (!IsAnswerOK(ref response, ref data))
                                {
                                    response = await newCard.TransceiveRawAsync(SelectCodeBSMS());
                                }

                                // Re-checking also refills data, so after this chain data holds
                                // the payload of whichever SELECT succeeded.
                                if (!IsAnswerOK(ref response, ref data))
                                {
                                    response = await newCard.TransceiveRawAsync(SelectMiteTiaSignator());
                                }

                                if (IsAnswerOK(ref response, ref data))
                                {
                                    // Cleared because a rejected serial from the reader-specific
                                    // stage may still hold zeros.
                                    serial = "";
                                    for (int i = 0, loopTo2 = data.Length - 1; i <= loopTo2; i++)
                                        serial = serial + data[i].ToString("X2");
                                    if (Operators.CompareString(serial.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                    {
                                        LastSerialNumber = serial;
                                        serialRead = true;
                                        LastATR = atr;
                                        lock (NewSerialLock)
                                        {
                                            RaiseNewSerialNumberSafe(serial, newCard, reader);
                                            RaiseNewCardSerialNumber(serial);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }

                // Runs only when no serial was read and the ATR matched neither fixed value. It
                // also runs when an exception cut the earlier stages short.
                if (!serialRead && !codeBsig && !codeBSMS)
                {
                    // try generic approach
                    try
                    {
                        // The new card is stored only if Cleanup has not begun. Otherwise
                        // currentCard reads the field, normally null, and newCard is disposed at
                        // the end.
                        if (!Volatile.Read(ref disposed))
                        {
                            card = newCard;
                            newCard = null;
                        }
                        currentCard = card;
                        if (currentCard != null)
                        {
                            details = await currentCard.GetCardInfo();
                        }
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }

                    try
                    {
                        if (currentCard != null)
                        {
                            // The UID bytes become the serial in the same hex form as the other
                            // stages.
                            data = await currentCard.GetUid();
                        }
                        serial = "";
                        for (int i = 0, loopTo3 = data.Length - 1; i <= loopTo3; i++)
                            serial = serial + data[i].ToString("X2");
                        // Zero-only UIDs are rejected as above. serialRead stays false here
                        // because this stage already stored the card.
                        if (Operators.CompareString(serial.Replace(" ", "").Replace("0", ""), "", false) != 0)
                        {
                            LastSerialNumber = serial;
                            LastATR = atr;
                            lock (NewSerialLock)
                            {
                                RaiseNewSerialNumberSafe(serial, currentCard, reader);
                                RaiseNewCardSerialNumber(serial);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                }

                try
                {
                    // Reasserts this insertion's ATR after all the raises.
                    if (atr is object && Operators.CompareString(atr, "", false) != 0)
                    {
                        LastATR = atr;
                    }
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }

                try
                {
                    // A card that gave its serial on the YubiKey or applet path is kept, as on the generic path
                    if (serialRead && !Volatile.Read(ref disposed))
                    {
                        card = newCard;
                        newCard = null;
                    }
                    // Anything not stored is disposed here: a card whose detection failed, one
                    // detected after Cleanup began, or an ATR-flagged card that gave no serial.
                    if (newCard is object)
                    {
                        newCard.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }
    }
}
