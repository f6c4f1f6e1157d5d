/*
 * Watches a PC/SC smart card reader through the MiFare library and turns each inserted card into a
 * serial number that subscribers receive through events. GetDevices finds a reader and hooks its
 * add and remove events. CardAdded runs HandleCard one card at a time behind a one-slot semaphore,
 * and collects serial events in an async-local list so they are raised only after handling
 * completes. HandleCard tries reader-specific and application SELECT commands first, then falls
 * back to the card UID, and keeps the accepted card in the card field. CardRemoved,
 * DetachCurrentReader and Cleanup take the same semaphore before disposing the card, and a
 * volatile disposed flag stops in-flight work from storing anything after Cleanup.
 */
namespace PelveVik
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;
    using System.Linq;
    using System.Management;
    using Microsoft.Win32;
    using MiFare;
    using MiFare.Classic;
    using MiFare.Devices;
    using MiFare.PcSc;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls.WebParts;
    using System.Web.UI.WebControls;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using System.Diagnostics;

    /// <summary>
    /// Dispose can be called repeatedly because every release step checks for null and swallows
    /// exceptions. GetDevices can reuse an instance after Cleanup because it clears the disposed
    /// flag.
    /// </summary>
    class MiteTia_Mifare : IDisposable
    {
        /// <summary>
        /// The inserted and removed delegates share one shape. The removed handler receives the
        /// card taken from CardRemovedEventArgs, or null when the arguments are of another type.
        /// </summary>
        public delegate void CardWasInsertedEventHandler(SmartCard NewSmartCard, SmartCardReader Reader);
        public delegate void CardWasRemovedEventHandler(SmartCard NewSmartCard, SmartCardReader Reader);
        public delegate void NewSerialNumberEventHandler(string SerialNumber, MiFareCard NewSmartCard, SmartCardReader Reader);

        /// <summary>
        /// Backing fields for the four events. The raise methods read a field once into a local
        /// before invoking it, so a handler removed concurrently cannot leave a null between the
        /// check and the call.
        /// </summary>
        private NewSerialNumberEventHandler NewSerialNumberEvent;
        private EventHandler<SerialNumberEventArgs> NewCardSerialNumberEvent;
        private CardWasInsertedEventHandler CardWasInsertedEvent;
        private CardWasRemovedEventHandler CardWasRemovedEvent;

        /// <summary>
        /// Lock-free subscription, used the same way by all four events: the combined delegate is
        /// published only if the field still holds the delegate it was built from. Otherwise the
        /// loop rereads and retries, so concurrent add and remove calls never lose a handler.
        /// </summary>
        public event CardWasInsertedEventHandler CardWasInserted
        {
            add { CardWasInsertedEventHandler prevHandler, newHandler; do { prevHandler = CardWasInsertedEvent; newHandler = (CardWasInsertedEventHandler)Delegate.Combine(prevHandler, value); } while (Interlocked.CompareExchange(ref CardWasInsertedEvent, newHandler, prevHandler) != prevHandler); }
            remove { CardWasInsertedEventHandler prevHandler, newHandler; do { prevHandler = CardWasInsertedEvent; newHandler = (CardWasInsertedEventHandler)Delegate.Remove(prevHandler, value); } while (Interlocked.CompareExchange(ref CardWasInsertedEvent, newHandler, prevHandler) != prevHandler); }
        }
        public event CardWasRemovedEventHandler CardWasRemoved
        {
            add { CardWasRemovedEventHandler prevHandler, newHandler; do { prevHandler = CardWasRemovedEvent; newHandler = (CardWasRemovedEventHandler)Delegate.Combine(prevHandler, value); } while (Interlocked.CompareExchange(ref CardWasRemovedEvent, newHandler, prevHandler) != prevHandler); }
            remove { CardWasRemovedEventHandler prevHandler, newHandler; do { prevHandler = CardWasRemovedEvent; newHandler = (CardWasRemovedEventHandler)Delegate.Remove(prevHandler, value); } while (Interlocked.CompareExchange(ref CardWasRemovedEvent, newHandler, prevHandler) != prevHandler); }
        }
        public event NewSerialNumberEventHandler NewSerialNumber
        {
            add { NewSerialNumberEventHandler prevHandler, newHandler; do { prevHandler = NewSerialNumberEvent; newHandler = (NewSerialNumberEventHandler)Delegate.Combine(prevHandler, value); } while (Interlocked.CompareExchange(ref NewSerialNumberEvent, newHandler, prevHandler) != prevHandler); }
            remove { NewSerialNumberEventHandler prevHandler, newHandler; do { prevHandler = NewSerialNumberEvent; newHandler = (NewSerialNumberEventHandler)Delegate.Remove(prevHandler, value); } while (Interlocked.CompareExchange(ref NewSerialNumberEvent, newHandler, prevHandler) != prevHandler); }
        }
        public event EventHandler<SerialNumberEventArgs> NewCardSerialNumber
        {
            add { EventHandler<SerialNumberEventArgs> prevHandler, newHandler; do { prevHandler = NewCardSerialNumberEvent; newHandler = (EventHandler<SerialNumberEventArgs>)Delegate.Combine(prevHandler, value); } while (Interlocked.CompareExchange(ref NewCardSerialNumberEvent, newHandler, prevHandler) != prevHandler); }
            remove { EventHandler<SerialNumberEventArgs> prevHandler, newHandler; do { prevHandler = NewCardSerialNumberEvent; newHandler = (EventHandler<SerialNumberEventArgs>)Delegate.Remove(prevHandler, value); } while (Interlocked.CompareExchange(ref NewCardSerialNumberEvent, newHandler, prevHandler) != prevHandler); }
        }

        /// <summary>
        /// Reader found by GetDevices. Its CardAdded and CardRemoved events are wired to this
        /// instance and unhooked before the reader is disposed or replaced.
        /// </summary>
        private SmartCardReader reader;

        /// <summary>
        /// Card accepted by HandleCard and owned by this instance. It is disposed by the next
        /// insertion, by removal, by DetachCurrentReader or by Cleanup. Readers such as GetSerial
        /// copy it to a local first, because those paths can set it to null at any time.
        /// </summary>
        public MiFareCard card;

        /// <summary>
        /// Hex serial of the last accepted card. It is not cleared on removal, so it keeps the
        /// previous value until another card yields a serial.
        /// </summary>
        public string LastSerialNumber = "";

        /// <summary>
        /// Hex ATR of the last card whose ATR could be read. It is also updated for cards that
        /// yield no serial.
        /// </summary>
        public string LastATR = "";

        /// <summary>
        /// Held while queued serial events are delivered, so deliveries from two CardAdded calls do
        /// not interleave.
        /// </summary>
        private readonly object NewSerialLock = new object();
        /// <summary>
        /// Keeps HandleCard, card disposal on removal and reader teardown from overlapping. The
        /// card handlers wait asynchronously without a limit, while the teardown methods wait at
        /// most two seconds.
        /// </summary>
        private readonly SemaphoreSlim handleCardLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Non-null only inside CardAdded while HandleCard runs. AsyncLocal values flow into
        /// awaited callees, so the raise methods called from HandleCard see the list and queue
        /// instead of firing.
        /// </summary>
        private readonly AsyncLocal<List<Action>> deferredSerialEvents = new AsyncLocal<List<Action>>();

        /// <summary>
        /// Shared across threads through Volatile. Cleanup sets it and GetDevices clears it. It is
        /// checked before a card is stored, before a found reader is attached, and before queued
        /// events are delivered.
        /// </summary>
        private bool disposed = false;

        public void Cleanup()
        {
            // The flag is set before waiting for the semaphore, so a HandleCard that is still
            // running will not store its card. If the lock is not obtained within two seconds,
            // teardown proceeds anyway and the release in finally is skipped, so the semaphore is
            // never released more times than it was taken.
            Volatile.Write(ref this.disposed, true);
            bool lockTaken = false;
            try
            {
                try { lockTaken = handleCardLock.Wait(TimeSpan.FromSeconds(2)); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                if (reader is object)
                {
                    // Handlers are removed before Dispose so a late card event cannot reach this
                    // instance through a reader being torn down.
                    try { reader.CardAdded -= this.CardAdded; reader.CardRemoved -= this.CardRemoved; } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    reader.Dispose();
                }

                if (reader is object)
                {
                    reader = null;
                }

                if (card is object)
                {
                    try { card.Dispose(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }

                    card = null;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            finally
            {
                if (lockTaken)
                    try { handleCardLock.Release(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
            }
        }

        /// <summary>
        /// Does nothing; the instance stays idle until GetDevices attaches a reader.
        /// </summary>
        public MiteTia_Mifare()
        {
        }

        public void Dispose()
        {
            try
            {
                // Any exception from Cleanup is swallowed, so Dispose never throws to its caller.
                Cleanup();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Public entry that either queues or delivers NewCardSerialNumber. Outside a CardAdded
        /// handling flow the list is null, so handlers run synchronously on the caller's thread.
        /// </summary>
        public void RaiseNewCardSerialNumber(string serialNumber)
        {
            var deferred = deferredSerialEvents.Value;
            if (deferred != null)
            {
                // Queue this serial event to be raised after HandleCard has completed.
                deferred.Add(() => RaiseNewCardSerialNumberNow(serialNumber));
            }
            else
            {
                RaiseNewCardSerialNumberNow(serialNumber);
            }
        }

        private void RaiseNewCardSerialNumberNow(string serialNumber)
        {
            try
            {
                // One SerialNumberEventArgs instance is shared by every subscriber of this call.
                var ev = new SerialNumberEventArgs(serialNumber);
                try
                {
                    NewCardSerialNumberEvent?.Invoke(this, ev);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Insert and remove notifications are never queued. They run immediately on the thread
        /// that raised the reader event, and for insertion that is before HandleCard starts.
        /// </summary>
        private void RaiseCardWasInsertedSafe(SmartCard smartCard, SmartCardReader cardReader)
        {
            try
            {
                var handler = CardWasInsertedEvent;
                if (handler != null) handler(smartCard, cardReader);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        private void RaiseCardWasRemovedSafe(SmartCard smartCard, SmartCardReader cardReader)
        {
            try
            {
                var handler = CardWasRemovedEvent;
                if (handler != null) handler(smartCard, cardReader);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Makes the same queue-or-deliver choice as RaiseNewCardSerialNumber. The queued lambda
        /// captures the serial, card and reader as they were when queued.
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

        private void RaiseNewSerialNumberNow(string serialNumber, MiFareCard miFareCard, SmartCardReader cardReader)
        {
            try
            {
                var handler = NewSerialNumberEvent;
                if (handler != null) handler(serialNumber, miFareCard, cardReader);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Called by GetDevices before a new lookup. Unlike Cleanup, it leaves the disposed flag
        /// alone, so the reader found next can still be attached. It uses the same two-second
        /// bounded wait and releases only a semaphore it actually took.
        /// </summary>
        private void DetachCurrentReader()
        {
            bool lockTaken = false;
            try
            {
                try { lockTaken = handleCardLock.Wait(TimeSpan.FromSeconds(2)); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                if (this.reader != null)
                {
                    try { this.reader.CardAdded -= this.CardAdded; this.reader.CardRemoved -= this.CardRemoved; } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    try { this.reader.Dispose(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    this.reader = null;
                }
                if (this.card != null)
                {
                    try { this.card.Dispose(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    this.card = null;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            finally
            {
                if (lockTaken)
                    try { handleCardLock.Release(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
            }
        }

        // Timestamped diagnostic logging directed into MiteTia's own log
        // file (MiteTia.aLog.path).
        private static int mfDebug = -1;

        /// <summary>
        /// Reads the debug setting once per process and caches it in mfDebug, where -1 means not
        /// read yet. The 64-bit registry view is read first, then the 32-bit one, and the loop
        /// stops at the first view whose value is exactly "0" or "1". Example: a value missing in
        /// the 64-bit view and "1" in the 32-bit view enables logging, while any other text such as
        /// "true" leaves it off.
        /// </summary>
        private static bool MiFareLogIsDebugging()
        {
            if (mfDebug == -1)
            {
                string debugValue = "";
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                        using (var key = baseKey.OpenSubKey(@"Software\Selravio\pdf"))
                        {
                            // A missing value becomes an empty string, which does not stop the
                            // loop. A missing key keeps whatever value an earlier view gave.
                            if (key is object) debugValue = Conversions.ToString(key.GetValue("debug") ?? "").Trim();
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }

                    if (Operators.CompareString(debugValue, "0", false) == 0 || Operators.CompareString(debugValue, "1", false) == 0)
                        break;
                }

                mfDebug = Operators.CompareString(debugValue, "1", false) == 0 ? 1 : 0;
            }
            return mfDebug == 1;
        }

        /// <summary>
        /// Installed as MiFareDiagnostics.Log by GetDevices and Allreaders. It appends one line per
        /// call, returns at once when debugging is off, and swallows every failure, including file
        /// access errors, so logging never interrupts card handling.
        /// </summary>
        private static void MiFareLibraryLog(string line)
        {
            try
            {
                if (!MiFareLogIsDebugging())
                    return;

                // The path lives in AppDomain data, so every caller in this app domain appends to
                // one file. The first caller that finds no path creates a new file under the
                // Windows Logs folder, named by the current tick count, and stores the path for
                // later calls.
                string path = AppDomain.CurrentDomain.GetData("MiteTia.aLog.path") as string;
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\Logs\MiteTiaProvider";
                    try { System.IO.Directory.CreateDirectory(dir); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    path = string.Format(@"{0}\aLog-{1}.txt", dir, DateTime.Now.Ticks);
                    AppDomain.CurrentDomain.SetData("MiteTia.aLog.path", path);
                }

                // These stay -1 in the record if the process lookup fails.
                int pid = -1, sid = -1;
                try
                {
                    using (var process = Process.GetCurrentProcess())
                    {
                        pid = process.Id;
                        sid = process.SessionId;
                    }
                }
                catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }

                // Each record holds UTC time in universal sortable form, the process id, the
                // session id and the managed thread id, followed by the message.
                string record = string.Format("{0:u} INFO P{1} S{2} T{3} [MiteTia_Mifare.MiFare] {4}",
                    DateTimeOffset.UtcNow, pid, sid, Thread.CurrentThread.ManagedThreadId, line) + Environment.NewLine;

                // Append mode with AppendData rights puts every write at the end of the file. The
                // broad FileShare flags let other writers and readers keep the file open at the
                // same time.
                using (var fs = new System.IO.FileStream(path,
                    System.IO.FileMode.Append, System.Security.AccessControl.FileSystemRights.AppendData,
                    System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete, 4096,
                    System.IO.FileOptions.None))
                {
                    // The encoder writes no byte order mark, so appending a record never inserts
                    // one in the middle of the file.
                    var bytes = new UTF8Encoding(false).GetBytes(record);
                    fs.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
        }

        /// <summary>
        /// Because this method is async void, callers cannot await it: the reader may still be null
        /// when it returns, and exceptions never reach the caller. An empty or whitespace name asks
        /// the library for its default reader; otherwise the named reader is looked up.
        /// </summary>
        public async void GetDevices(string Readername = "")
        {
            try
            {
                MiFareDiagnostics.Log = MiFareLibraryLog;
                // Clearing the flag lets an instance be reused after Cleanup. The old reader and
                // card are detached before the lookup so their events cannot fire into the new
                // session.
                Volatile.Write(ref disposed, false);
                DetachCurrentReader();
                if (Readername is null)
                {
                    Readername = "";
                }

                if (Readername.Trim() == "")
                {
                    reader = await CardReader.FindAsync();
                }
                else
                {
                    reader = await CardReader.FindAsync(Readername);
                }

                // Disposed while the reader was looked up: release it and attach nothing
                if (Volatile.Read(ref disposed) && reader is object)
                {
                    reader.Dispose();
                    reader = null;
                }

                // Events are hooked only when a reader was found and no Cleanup ran during the
                // lookup.
                if (reader is object)
                {
                    reader.CardAdded += this.CardAdded;
                    reader.CardRemoved += this.CardRemoved;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Removal handlers run before the card is disposed. The card is then disposed only after
        /// any running HandleCard releases the semaphore, and that wait has no timeout.
        /// </summary>
        private async void CardRemoved(object sender, EventArgs e)
        {
            try
            {
                // Raise event first
                try { 
                    var args = e as CardRemovedEventArgs; 
                    SmartCard removedCard = null; 
                    try { if (args is object) removedCard = args.SmartCard; } catch(Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    // The reader passed here is the current field value and may be null if the
                    // reader was detached meanwhile.
                    RaiseCardWasRemovedSafe(removedCard, reader); 
                } catch(Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }

                // Wait for HandleCard to finish before disposing the card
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
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    // If the wait threw, the card is still disposed. Since lockTaken stays false
                    // in that case, only the release is skipped.
                    try { card?.Dispose(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    card = null;
                }
                finally
                {
                    if (lockTaken)
                        try { handleCardLock.Release(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Returns reader names, preferring ScardCache.ReaderCache; an empty cached list counts as
        /// absent. Only a non-empty fresh list is written back, so with no readers present the
        /// library is queried on every call. The result is null when the lookup throws, and may be
        /// an empty list when the library reports none.
        /// </summary>
        public static IReadOnlyList<string> Allreaders()
        {
            IReadOnlyList<string> readerNames = null;
            try { MiFareDiagnostics.Log = new System.Action<string>(MiFareLibraryLog); } catch(Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
            try
            {
                readerNames = ScardCache.ReaderCache;
                if (readerNames != null && readerNames.Count == 0)
                    readerNames = null;
                try
                {
                    if (readerNames == null)
                    {
                        readerNames = CardReader.GetReaderNames(); 
                        try { if (readerNames != null && readerNames.Count > 0) ScardCache.ReaderCache = readerNames; } catch(Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                return null;
            }
            return readerNames;
        }

        /// <summary>
        /// Runs for each insertion. The inserted event fires at once, then handling waits its turn
        /// on the semaphore, so two quick insertions are processed one after another. Serial events
        /// are delivered only after the semaphore is released, so a handler that triggers removal
        /// or teardown does not wait on a lock held by this same flow.
        /// </summary>
        private async void CardAdded(object sender, CardEventArgs args)
        {
            try
            {
                RaiseCardWasInsertedSafe(args.SmartCard, reader);
                var deferred = new List<Action>();
                bool lockTaken = false;
                try
                {
                    await handleCardLock.WaitAsync().ConfigureAwait(false);
                    lockTaken = true;
                    // Buffer NewSerialNumber/NewCardSerialNumber events raised while this
                    // card is processed; they are raised once HandleCard has completed.
                    deferredSerialEvents.Value = deferred;
                    await HandleCard(args);
                }
                finally
                {
                    if (lockTaken)
                    {
                        // The list is cleared before release so the next handling flow starts with
                        // its own list. Both steps run only when the lock was taken, because
                        // otherwise the list was never set.
                        deferredSerialEvents.Value = null;
                        handleCardLock.Release();
                    }
                }
                try
                {
                    // A Cleanup that ran during handling drops every queued serial event for this
                    // card.
                    if (deferred.Count > 0 && !Volatile.Read(ref disposed))
                    {
                        lock (NewSerialLock)
                        {
                            foreach (var invokeDeferred in deferred)
                                try { invokeDeferred(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Reads the UID of the stored card and formats it as hex; for example, bytes 04 A1 3F 2C
        /// become "04A13F2C". It returns an empty string when no card is stored, the UID is empty,
        /// or the read throws.
        /// </summary>
        public async Task<string> GetSerial()
        {
            string serial = "";
            try
            {
                byte[] bytes = new byte[0];
                MiFareCard currentCard = this.card;
                if (currentCard is object)
                {
                    bytes = await currentCard.GetUid().ConfigureAwait(false);

                    int lastIndex = bytes.Length - 1;
                    for (int i = 0; i <= lastIndex; i++)
                        serial = serial + bytes[i].ToString("X2");

                    // The hex is already uppercase with no spaces, so this step only normalises
                    // before the empty check.
                    var sSerial = serial.ToUpper().Replace(" ", "").Trim();
                    if (Operators.CompareString(sSerial, "", false) != 0)
                    {
                        return sSerial;
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                return "";
            }
        }

        /// <summary>
        /// Joins class byte 00 with the hex fields, strips spaces and turns each pair of hex digits
        /// into one byte. Example: INS A4, P1 04, P2 00, length 0B and 22 data digits give 00 A4 04
        /// 00 0B followed by 11 data bytes, 16 bytes in all. An odd digit count makes the last
        /// Substring throw; the Select methods catch that and return an empty command.
        /// </summary>
        private byte[] ConstructAPDU(string INS, string P1, string P2, string LENGTH, string Data)
        {
            string CLA = "00";
            string Command = CLA + INS + P1 + P2 + LENGTH + Data;
            Command = Command.Replace(" ", "").Trim();
            return Enumerable.Range(0, Command.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(Command.Substring(x, 2), 16)).ToArray();
        }

        // probe MiteTia_Authy cards with this
        private byte[] SelectMiteTiaAuthy()
        {
            // INS A4 with P1 04 is the ISO 7816-4 SELECT by name, and the length field must match
            // the data. Here 0B means 11 bytes, which is the 22 hex digits that follow.
            byte[] SelectApdu = new byte[0];
            try
            {
                // (only 1) create APDU selecting MiteTia_Authy
                SelectApdu = ConstructAPDU("A4", "04", "00", "0B", "436F6465425F4175746879");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            return SelectApdu;
        }

        // probe MiteTia_SMS cards with this
        private byte[] SelectCodeBSMS()
        {
            // Same SELECT by name; the length 09 matches the 18 hex digits, or 9 bytes, of the
            // name.
            byte[] SelectApdu = new byte[0];
            try
            {
                // (only 1) create APDU selecting MiteTia_SMS
                SelectApdu = ConstructAPDU("A4", "04", "00", "09", "436F6465425F534D53");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            return SelectApdu;
        }

        private byte[] SelectMiteTiaSignator()
        {
            // Same SELECT by name; the length 0E matches the 28 hex digits, or 14 bytes, of the
            // name.
            byte[] SelectApdu = new byte[0];
            try
            {
                SelectApdu = ConstructAPDU("A4", "04", "00", "0E", "436F6465425F5369676E61746F72");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            return SelectApdu;
        }

        private byte[] SelectYubiKey()
        {
            // With empty length and data fields this builds the four-byte command 00 01 10 00 with
            // no body.
            byte[] SelectApdu = new byte[0];
            try
            {
                SelectApdu = ConstructAPDU("01", "10", "00", "", "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            return SelectApdu;
        }
        private byte[] SelectYubiKeyPIV()
        {
            // Builds the four-byte command 00 F8 00 00 with no body.
            byte[] SelectApdu = new byte[0];
            try
            {
                SelectApdu = ConstructAPDU("F8", "00", "00", "", "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            return SelectApdu;
        }

        /// <summary>
        /// Looks for the ISO 7816 success status 90 00 in the last two bytes and returns any bytes
        /// before it through Data. For example, {90 00} gives true with empty Data, {12 34 90 00}
        /// gives true with Data {12 34}, and {6A 82} or a single byte gives false. Data is reset on
        /// every call, so a failed answer never leaves data from an earlier call.
        /// </summary>
        private bool IsAnswerOK(ref byte[] Answer, [Optional, DefaultParameterValue(null)] ref byte[] Data)
        {
            bool answerOk = false;
            // set empty data
            byte[] EmptyData = new byte[0];

            try
            {
                // set as default
                Data = EmptyData;

                // Check return
                if (Answer is object)
                {
                    if (Answer.Length == 2) // length = 2 is "normal" answer = success
                    {
                        if ((Answer[0] == 0x90) && (Answer[1] == 0x00))
                        {
                            answerOk = true; // present = answer OK
                        }
                    }
                    else if (Answer.Length > 2) // length > 2 is "weird" answer = still success, but it contains data
                    {
                        if ((Answer[Answer.Length - 2] == 0x90) && (Answer[Answer.Length - 1] == 0x00))
                        {
                            answerOk = true; // present = answer OK
                            // Data starts as a fresh empty array, so Resize allocates a new array
                            // of the payload length before the copy.
                            Array.Resize(ref Data, Answer.Length - 2);
                            Array.Copy(Answer, Data, Answer.Length - 2);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }

            return answerOk;
        }

        /// <summary>
        /// Formats each byte as two uppercase hex digits; for example, {3B, 8F} becomes "3B8F".
        /// Callers check for null and empty input before calling.
        /// </summary>
        private string ByteArrayToHexString(byte[] bytes)
        {
            var sb = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.AppendFormat("{0:X2}", b);
            return sb.ToString();
        }

        /// <summary>
        /// Decides which serial a newly inserted card reports. On a reader whose name contains
        /// "yubikey", the card is probed with SelectYubiKeyPIV and then SelectYubiKey. If no serial
        /// came from that, three application SELECTs are tried in turn, and an OK answer's payload
        /// becomes the serial. Only when every probe fails and the ATR matched neither fixed value
        /// is the card stored and its UID raised. It runs only from CardAdded while handleCardLock
        /// is held.
        /// </summary>
        private async Task HandleCard(CardEventArgs args)
        {
            try
            {
                IccDetection CardInfoFromMiFareDLL = null;
                MiFareCard currentCard = null;
                byte[] UidBytes = new byte[0];
                string SerialNumber = "";
                bool IsMiteTiaBarcodeReader = false;
                bool yubiKeySerialRead = false;
                byte[] atrBytes = new byte[0];
                string ATR = "";
                bool IsWindoWatch = false;
                bool IsYubikey = false;
                MiFareCard newCard = null;

                // Do not touch card while disposing it
                if (Volatile.Read(ref disposed))
                {
                    return;
                }

                // The previous card is disposed before any probing, so a second insertion without
                // a removal releases the earlier card first.
                try { card?.Dispose(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }

                card = null;

                try
                {
                    if (args is object && args.SmartCard is object)
                    {
                        // Lowercasing the reader name makes the match case-insensitive.
                        try { if (args.SmartCard.readerName is object && Operators.CompareString(args.SmartCard.readerName, "", false) != 0 && args.SmartCard.readerName.ToLower().Contains("yubikey")) IsYubikey = true; } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                        // Check for a WindoWatch ATR
                        try
                        {
                            atrBytes = args.SmartCard.AtrBytes;
                            if (atrBytes is object && atrBytes.Length > 0)
                            {
                                ATR = ByteArrayToHexString(atrBytes).ToUpper().Trim();
                                if (Operators.CompareString(ATR, "", false) != 0)
                                {
                                    // An ATR match does not skip the probes below. It only keeps
                                    // the card out of the UID fallback, so such a card is reported
                                    // only if a probe answers with a serial.
                                    if (Operators.CompareString(ATR, "3B8080010100000000000000000000000000000000000000000000000000000000000000", false) == 0 || Operators.CompareString(ATR, "3B88800100000000808174007C0000000000000000000000000000000000000000000000", false) == 0)
                                    {
                                        IsWindoWatch = true;
                                    }
                                    LastATR = ATR;
                                }
                            }
                        }
                        catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }

                        newCard = MiFare.Classic.FactoryMethods.CreateMiFareCard(args.SmartCard);

                        if (newCard is object)
                        {
                            byte[] data = new byte[0];
                            byte[] Answer = new byte[0];

                            if (IsYubikey)
                            {
                                Answer = await newCard.TransceiveRawAsync(SelectYubiKeyPIV());
                                // The whole payload of an OK answer becomes the serial; for
                                // example, data {00 12 34 56} gives "00123456".
                                if (IsAnswerOK(ref Answer, ref data))
                                {
                                    for (int i = 0, loopTo = data.Length - 1; i <= loopTo; i++)
                                        SerialNumber = SerialNumber + data[i].ToString("X2");

                                    // Empty or zero-only serials are rejected, so an OK answer
                                    // with no payload or only zero bytes does not count. In that
                                    // case SelectYubiKey is not tried either, because it runs only
                                    // when the first answer failed.
                                    if (Operators.CompareString(SerialNumber.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                    {
                                        LastSerialNumber = SerialNumber;
                                        yubiKeySerialRead = true;
                                        LastATR = ATR;
                                        lock (NewSerialLock)
                                        {
                                            // Inside HandleCard these calls only queue, and
                                            // delivery happens in CardAdded after the semaphore is
                                            // released.
                                            RaiseNewSerialNumberSafe(SerialNumber, newCard, reader);
                                            RaiseNewCardSerialNumber(SerialNumber);
                                        }
                                    }
                                    else
                                    {
                                    }
                                }
                                else
                                {
                                    // SerialNumber is still empty here, because nothing was
                                    // appended after the failed first answer.
                                    Answer = await newCard.TransceiveRawAsync(SelectYubiKey());
                                    if (IsAnswerOK(ref Answer, ref data))
                                    {
                                        for (int i = 0, loopTo1 = data.Length - 1; i <= loopTo1; i++)
                                            SerialNumber = SerialNumber + data[i].ToString("X2");

                                        if (Operators.CompareString(SerialNumber.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                        {
                                            LastSerialNumber = SerialNumber;
                                            yubiKeySerialRead = true;
                                            LastATR = ATR;
                                            lock (NewSerialLock)
                                            {
                                                RaiseNewSerialNumberSafe(SerialNumber, newCard, reader);
                                                RaiseNewCardSerialNumber(SerialNumber);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                            }

                            // if not yubiKeySerialRead, try to detect MiteTia usb-barcode-reader
                            if (!yubiKeySerialRead)
                            {
                                // try MiteTia_Authy first
                                Answer = await newCard.TransceiveRawAsync(SelectMiteTiaAuthy());
                                // Each SELECT is sent only if the previous answer was not OK.
                                // Answer keeps the last reply, so the final check judges whichever
                                // probe ran last.
                                if (!IsAnswerOK(ref Answer, ref data))
                                {
                                    // try MiteTia_SMS
                                    Answer = await newCard.TransceiveRawAsync(SelectCodeBSMS());
                                }

                                if (!IsAnswerOK(ref Answer, ref data))
                                {
                                    // try MiteTia_Signator
                                    Answer = await newCard.TransceiveRawAsync(SelectMiteTiaSignator());
                                }

                                if (IsAnswerOK(ref Answer, ref data))
                                {
                                    // Reset because the YubiKey branch may have appended a
                                    // rejected zero-only value.
                                    SerialNumber = "";
                                    for (int i = 0, loopTo2 = data.Length - 1; i <= loopTo2; i++)
                                        SerialNumber = SerialNumber + data[i].ToString("X2");

                                    if (Operators.CompareString(SerialNumber.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                    {
                                        LastSerialNumber = SerialNumber;
                                        IsMiteTiaBarcodeReader = true;
                                        LastATR = ATR;
                                        lock (NewSerialLock)
                                        {
                                            RaiseNewSerialNumberSafe(SerialNumber, newCard, reader);
                                            RaiseNewCardSerialNumber(SerialNumber);
                                        }
                                    }
                                    else
                                    {
                                    }

                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }

                // Cards already reported by a probe, or matching a fixed ATR, skip the UID
                // fallback.
                if (yubiKeySerialRead || IsMiteTiaBarcodeReader || IsWindoWatch)
                {
                }
                else
                {
                    try
                    {
                        {
                            // When Cleanup has started, the new card is not stored. currentCard
                            // then reads the field that was cleared above, so no UID is read and
                            // nothing is raised.
                            if (!Volatile.Read(ref disposed))
                            {
                                this.card = newCard;
                                newCard = null;
                            }
                            currentCard = this.card;
                            if (currentCard is object)
                            {
                                CardInfoFromMiFareDLL = await currentCard.GetCardInfo();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }

                    // Raise the card UID as serial number
                    try
                    {
                        {
                            if (currentCard is object)
                            {
                                // Without a card UidBytes stays empty, the serial stays empty, and
                                // the check below raises nothing.
                                UidBytes = await currentCard.GetUid();
                            }
                            SerialNumber = "";
                            for (int i = 0, loopTo3 = UidBytes.Length - 1; i <= loopTo3; i++)
                                SerialNumber = SerialNumber + UidBytes[i].ToString("X2");
                            if (Operators.CompareString(SerialNumber.Replace(" ", "").Replace("0", ""), "", false) != 0)
                            {
                                LastSerialNumber = SerialNumber;
                                LastATR = ATR;
                                lock (NewSerialLock)
                                {
                                    RaiseNewSerialNumberSafe(SerialNumber, currentCard, reader);
                                    RaiseNewCardSerialNumber(SerialNumber);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }

                try
                {
                    if (ATR is object && Operators.CompareString(ATR, "", false) != 0)
                    {
                        LastATR = ATR;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }

                // A card that gave its serial on the YubiKey or applet path is kept, as on the generic path
                if ((yubiKeySerialRead || IsMiteTiaBarcodeReader) && !Volatile.Read(ref disposed))
                {
                    this.card = newCard;
                    newCard = null;
                }

                // Dispose newCard if it was not transferred to this.card
                try { newCard?.Dispose(); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

    }
}
