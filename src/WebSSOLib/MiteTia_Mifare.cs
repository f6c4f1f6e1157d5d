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
    internal class MiteTia_Mifare : IDisposable
    {
        public delegate void CardWasInsertedEventHandler(SmartCard NewSmartCard, SmartCardReader Reader);

        private event CardWasInsertedEventHandler CardWasInsertedEvent;

        public delegate void CardWasRemovedEventHandler(SmartCard NewSmartCard, SmartCardReader Reader);

        private event CardWasRemovedEventHandler CardWasRemovedEvent;

        public delegate void NewSerialNumberEventHandler(string SerialNumber, MiFareCard NewSmartCard, SmartCardReader Reader);

        private event NewSerialNumberEventHandler NewSerialNumberEvent;
        private event EventHandler<SerialNumberEventArgs> NewCardSerialNumberEvent;
        public event CardWasInsertedEventHandler CardWasInserted
        {
            add
            {
                CardWasInsertedEventHandler handler = CardWasInsertedEvent;
                CardWasInsertedEventHandler prevHandler;
                do
                {
                    prevHandler = handler;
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
                    CardWasInsertedEventHandler newHandler = (CardWasInsertedEventHandler)Delegate.Remove(prevHandler, value);
                    handler = Interlocked.CompareExchange(ref CardWasInsertedEvent, newHandler, prevHandler);
                }
                while ((object)handler != prevHandler);
            }
        }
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
        private SmartCardReader reader;
        public MiFareCard card;
        public string LastSerialNumber = "";
        public string LastATR = "";

        private readonly object NewSerialLock = new object();
        private readonly SemaphoreSlim handleCardLock = new SemaphoreSlim(1, 1);
        private readonly AsyncLocal<List<Action>> deferredSerialEvents = new AsyncLocal<List<Action>>();
        private bool disposed = false;

        public void Cleanup()
        {
            Volatile.Write(ref disposed, true);

            bool taken = false;
            try
            {
                taken = handleCardLock.Wait(TimeSpan.FromSeconds(2));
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
                    reader.Dispose();
                }
                if (reader != null)
                    reader = null;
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
                if (taken)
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

        public void RaiseNewCardSerialNumber(string serialNumber)
        {
            var eventQueue = deferredSerialEvents.Value;
            if (eventQueue != null)
            {
                eventQueue.Add(() => RaiseNewCardSerialNumberNow(serialNumber));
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

        private void RaiseCardWasInsertedSafe(SmartCard sc, SmartCardReader rdr)
        {
            try
            {
                var h = CardWasInsertedEvent;
                if (h != null)
                    h(sc, rdr);
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        private void RaiseCardWasRemovedSafe(SmartCard sc, SmartCardReader rdr)
        {
            try
            {
                var h = CardWasRemovedEvent;
                if (h != null)
                    h(sc, rdr);
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        private void RaiseNewSerialNumberSafe(string serialNumber, MiFareCard sc, SmartCardReader rdr)
        {
            var eventQueue = deferredSerialEvents.Value;
            if (eventQueue != null)
            {
                eventQueue.Add(() => RaiseNewSerialNumberNow(serialNumber, sc, rdr));
            }
            else
            {
                RaiseNewSerialNumberNow(serialNumber, sc, rdr);
            }
        }

        private void RaiseNewSerialNumberNow(string serialNumber, MiFareCard sc, SmartCardReader rdr)
        {
            try
            {
                var h = NewSerialNumberEvent;
                if (h != null)
                    h(serialNumber, sc, rdr);
            }
            catch (Exception ex)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

        private void DetachCurrentReader()
        {
            bool taken = false;
            try
            {
                taken = handleCardLock.Wait(TimeSpan.FromSeconds(2));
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
                    try { card.Dispose(); } catch (Exception ex2) { global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex2); global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError(); }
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
                if (taken)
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

        private static bool MiFareLogIsDebugging()
        {
            if (mfDebug == -1)
            {
                string v = "";
                foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry64,
                                                                      Microsoft.Win32.RegistryView.Registry32 })
                {
                    try
                    {
                        using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                        using (var k = baseKey.OpenSubKey(@"Software\Selravio\pdf"))
                        {
                            if (k != null) v = Conversions.ToString(k.GetValue("debug") ?? "").Trim();
                        }
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(v, "0", false) == 0 || Operators.CompareString(v, "1", false) == 0)
                        break;
                }
                mfDebug = (Operators.CompareString(v, "1", false) == 0) ? 1 : 0;
            }
            return mfDebug == 1;
        }

        private static void MiFareLibraryLog(string line)
        {
            try
            {
                // 1) debug gate
                if (!MiFareLogIsDebugging()) return;

                // 2) reuse the shared aLog.path, or create one
                var path = AppDomain.CurrentDomain.GetData("MiteTia.aLog.path") as string;
                if (string.IsNullOrEmpty(path))
                {
                    var dir = string.Format(@"{0}\Logs\MiteTiaProvider", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                    try { System.IO.Directory.CreateDirectory(dir); } catch (Exception ex) { global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex); global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError(); }
                    path = string.Format(@"{0}\aLog-{1}.txt", dir, DateTime.Now.Ticks);
                    AppDomain.CurrentDomain.SetData("MiteTia.aLog.path", path);
                }

                // 3) PID/SID prefix
                int pid = -1, sid = -1;
                try
                {
                    using (var p = System.Diagnostics.Process.GetCurrentProcess())
                    {
                        pid = p.Id;
                        sid = p.SessionId;
                    }
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }

                var composed = string.Format(
                    "{0:u} INFO P{1} S{2} T{3} [MiteTia_Mifare.MiFare] {4}",
                    DateTimeOffset.UtcNow, pid, sid, System.Threading.Thread.CurrentThread.ManagedThreadId, line
                ) + Environment.NewLine;

                // 4) append UTF-8
                using (var fs = new System.IO.FileStream(
                    path, System.IO.FileMode.Append, System.Security.AccessControl.FileSystemRights.AppendData,
                    System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete, 4096, System.IO.FileOptions.None))
                {
                    var b = new System.Text.UTF8Encoding(false).GetBytes(composed);
                    fs.Write(b, 0, b.Length);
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
            System.Collections.Generic.IReadOnlyList<string> readerNames = null;
            try
            {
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
            catch (Exception ex22)
            {
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex22);
                global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                return null; ;
            }
            return readerNames; // Names
        }

        public async void GetDevices(string Readername = "")
        {
            try
            {
                MiFareDiagnostics.Log = new Action<string>(MiFareLibraryLog);
                Volatile.Write(ref disposed, false);
                DetachCurrentReader();

                if (Readername == null)
                    Readername = "";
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

        private async void CardRemoved(object sender, EventArgs e)
        {
            var args = e as CardRemovedEventArgs;
            SmartCard sc = null;
            try { if (args != null) sc = args.SmartCard; } catch (Exception ex) { global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex); global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError(); }
            RaiseCardWasRemovedSafe(sc, reader);
            bool taken = false;
            try
            {
                try
                {
                    await handleCardLock.WaitAsync().ConfigureAwait(false);
                    taken = true;
                }
                catch (Exception ex)
                {
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
                try
                {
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
                if (taken)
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

        private async void CardAdded(object sender, CardEventArgs args)
        {
            var notifsc = args.SmartCard;
            RaiseCardWasInsertedSafe(notifsc, reader);
            var deferred = new List<Action>();
            try
            {
                await handleCardLock.WaitAsync().ConfigureAwait(false);
                deferredSerialEvents.Value = deferred;
                try
                {
                    await HandleCard(args);
                }
                finally
                {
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
                if (deferred.Count > 0 && !Volatile.Read(ref disposed))
                {
                    lock (NewSerialLock)
                    {
                        foreach (var action in deferred)
                        {
                            try
                            {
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

        public async Task<string> GetSerial()
        {
            string serial = "";
            try
            {
                var cardRef = card;
                if (cardRef != null)
                {
                    byte[] bytes = await cardRef.GetUid().ConfigureAwait(false);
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

        private byte[] ConstructAPDU(string INS, string P1, string P2, string LENGTH, string Data)
        {
            byte[] b = new byte[0];
            string Hdr = "00";
            string s;
            s = Hdr + INS + P1 + P2 + LENGTH + Data;
            // remove any space if any
            s = s.Replace(" ", "").Trim();
            // construct the byte array
            b = Enumerable.Range(0, s.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(s.Substring(x, 2), 16)).ToArray();
            return b;
        }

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

        private bool IsAnswerOK(ref byte[] Answer, [global::System.Runtime.InteropServices.Optional, global::System.Runtime.InteropServices.DefaultParameterValue(null)] ref byte[] Data)
        {
            bool answerOk = false;
            try
            {
                byte[] b = new byte[0];
                Data = b;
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

        private string ByteArrayToHexString(byte[] bytes)
        {
            var sb = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.AppendFormat("{0:X2}", b);
            return sb.ToString();
        }

        private async Task HandleCard(CardEventArgs args)
        {
            try
            {
                if (Volatile.Read(ref disposed))
                {
                    return;
                }

                try
                {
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
                MiFareCard cardRef = null;
                byte[] data = new byte[0];
                byte[] response = new byte[0];
                string serial = "";
                bool stop = false;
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
                                        if (Operators.CompareString(atr, "3B8080010100000000000000000000000000000000000000000000000000000000000000", false) == 0)
                                        {
                                            codeBSMS = true;
                                        }

                                        if (Operators.CompareString(atr, "3B88800100000000808174007C0000000000000000000000000000000000000000000000", false) == 0)
                                        {
                                            codeBsig = true;
                                        }

                                        LastATR = atr;
                                    }
                                }
                        }
                        catch (Exception ex)
                        {
                            global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                            global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                        }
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
                                    for (int i = 0, loopTo = data.Length - 1; i <= loopTo; i++)
                                        serial = serial + data[i].ToString("X2");
                                    if (Operators.CompareString(serial.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                    {
                                        LastSerialNumber = serial;
                                        stop = true;
                                        LastATR = atr;
                                        lock (NewSerialLock)
                                        {
                                            RaiseNewSerialNumberSafe(serial, newCard, reader);
                                            RaiseNewCardSerialNumber(serial);
                                        }
                                    }
                                }
                                else
                                {
                                    response = await newCard.TransceiveRawAsync(SelectYubiKey());
                                    if (IsAnswerOK(ref response, ref data))
                                    {
                                        for (int i = 0, loopTo1 = data.Length - 1; i <= loopTo1; i++)
                                            serial = serial + data[i].ToString("X2");
                                        if (Operators.CompareString(serial.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                        {
                                            LastSerialNumber = serial;
                                            stop = true;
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

                            if (!stop)
                            {
                                response = await newCard.TransceiveRawAsync(SelectMiteTiaAuthy());
                                if (!IsAnswerOK(ref response, ref data))
                                {
                                    response = await newCard.TransceiveRawAsync(SelectCodeBSMS());
                                }

                                if (!IsAnswerOK(ref response, ref data))
                                {
                                    response = await newCard.TransceiveRawAsync(SelectMiteTiaSignator());
                                }

                                if (IsAnswerOK(ref response, ref data))
                                {
                                    serial = "";
                                    for (int i = 0, loopTo2 = data.Length - 1; i <= loopTo2; i++)
                                        serial = serial + data[i].ToString("X2");
                                    if (Operators.CompareString(serial.Replace(" ", "").Replace("0", ""), "", false) != 0)
                                    {
                                        LastSerialNumber = serial;
                                        stop = true;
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

                if (!stop && !codeBsig && !codeBSMS)
                {
                    // try generic approach
                    try
                    {
                        if (!Volatile.Read(ref disposed))
                        {
                            card = newCard;
                            newCard = null;
                        }
                        cardRef = card;
                        if (cardRef != null)
                        {
                            details = await cardRef.GetCardInfo();
                        }
                    }
                    catch (Exception ex)
                    {
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        global::Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }

                    try
                    {
                        if (cardRef != null)
                        {
                            data = await cardRef.GetUid();
                        }
                        serial = "";
                        for (int i = 0, loopTo3 = data.Length - 1; i <= loopTo3; i++)
                            serial = serial + data[i].ToString("X2");
                        if (Operators.CompareString(serial.Replace(" ", "").Replace("0", ""), "", false) != 0)
                        {
                            LastSerialNumber = serial;
                            LastATR = atr;
                            lock (NewSerialLock)
                            {
                                RaiseNewSerialNumberSafe(serial, cardRef, reader);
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
                    if (stop && !Volatile.Read(ref disposed))
                    {
                        card = newCard;
                        newCard = null;
                    }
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
