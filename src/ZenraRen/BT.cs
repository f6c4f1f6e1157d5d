/*
 * Controls the local Bluetooth radio, scans for nearby Classic and BLE devices, connects, pairs,
 * and decides whether a token's known devices are within reach. Most public methods first check
 * the radio with IsRadioOn and swallow exceptions, returning false, "" or an empty list instead.
 * Scans (EnumDevs, Paired_Devices) replace the CurrentDevices or CurrentPairedDevices array, feed
 * every device through RememberDevice into the name and paired caches guarded by namesLock, then
 * raise GotDevices. TokenDevicesFound parses the token's device list and then either runs the
 * passive AnyDevicePresent check, which overlaps SDP pings with a BLE watcher, or calls Connect on
 * each Classic address in turn. SDP pings are shared across all instances through the static
 * runningPings map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using Microsoft.VisualBasic.CompilerServices;

namespace ZenraRen
{
    /// <summary>
    /// Each instance has its own device arrays, name cache and paired map. The ping map is static,
    /// so two instances pinging the same address share one task.
    /// </summary>
    internal class BT
    {
        /// <summary>
        /// Set to 0 when idle and 1 while EnumDevs is scanning. Interlocked.Exchange swaps it, so a
        /// concurrent second call sees 1 and returns at once without scanning or raising
        /// GotDevices.
        /// </summary>
        private int EnumRunning;
        /// <summary>
        /// Backing delegate for GotDevices. The add and remove accessors change it without a lock,
        /// and callers copy it to a local before invoking, so a concurrent unsubscribe cannot null
        /// it between the check and the call.
        /// </summary>
        private GotDevicesEventHandler GotDevicesEvent;
        /// <summary>
        /// This class only ever assigns a fresh array here and never edits one in place. It is
        /// passed by ref to GotDevices handlers, so a handler that assigns the parameter replaces
        /// what later readers see.
        /// </summary>
        public BtDevice[] CurrentDevices;
        /// <summary>
        /// Same replace-and-pass-by-ref contract as CurrentDevices, filled by Paired_Devices only.
        /// </summary>
        public BtDevice[] CurrentPairedDevices;
        /// <summary>
        /// Keyed by device.Key, case-insensitive, guarded by namesLock. It holds only devices whose
        /// latest sighting reported Authenticated.
        /// </summary>
        private readonly Dictionary<string, BtDevice> PairedDevices;
        /// <summary>
        /// Name cache keyed both by device.Key and by the formatted address, so the BTName indexer
        /// finds a name by either form. It is guarded by namesLock.
        /// </summary>
        private readonly Dictionary<string, string> DeviceNames;
        private readonly object namesLock;
        /// <summary>
        /// Timeout passed to RfcommConnect for each individual service attempt in Connect, not for
        /// the whole loop.
        /// </summary>
        private const int ConnectTimeoutMs = 6000;
        /// <summary>
        /// Inquiry length in 1.28 s units: 8 × 1.28 s = 10.24 s of Classic inquiry.
        /// </summary>
        private const byte InquiryMultiplier = 8;
        private bool _LastCheckUnavailable;
        /// <summary>
        /// RFCOMM service class IDs that Connect tries in order, ObexObjectPush first and SimAccess
        /// last, when no service is named or the named one fails.
        /// </summary>
        private static readonly Guid ServiceObexObjectPush = new Guid("00001105-0000-1000-8000-00805F9B34FB");
        private static readonly Guid ServiceGenericTelephony = new Guid("00001204-0000-1000-8000-00805F9B34FB");
        private static readonly Guid ServiceGenericFileTransfer = new Guid("00001202-0000-1000-8000-00805F9B34FB");
        private static readonly Guid ServiceGenericNetworking = new Guid("00001201-0000-1000-8000-00805F9B34FB");
        private static readonly Guid ServiceObexFileTransfer = new Guid("00001106-0000-1000-8000-00805F9B34FB");
        private static readonly Guid ServiceSerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
        private static readonly Guid ServiceSimAccess = new Guid("0000112D-0000-1000-8000-00805F9B34FB");
        /// <summary>
        /// One ping task per 64-bit address, guarded by locking the dictionary itself. Finished
        /// tasks stay in the map until the next PingClassic call for that address replaces them.
        /// </summary>
        private static readonly Dictionary<ulong, Task<bool>> runningPings = new Dictionary<ulong, Task<bool>>();

        /// <summary>
        /// The array is passed by ref so a handler can swap in a different array, which is then
        /// stored in the field that was passed.
        /// </summary>
        public delegate void GotDevicesEventHandler(ref BtDevice[] DetectedDevices);

        public event GotDevicesEventHandler GotDevices
        {
            // Compare-and-swap loop: it combines the handler with the delegate it read and stores
            // the result only if the field still holds that delegate. If another thread changed it
            // meanwhile, CompareExchange returns the newer value and the loop retries on it, so no
            // subscription is lost.
            add
            {
                GotDevicesEventHandler previous;
                GotDevicesEventHandler current = GotDevicesEvent;
                do
                {
                    previous = current;
                    GotDevicesEventHandler combined = (GotDevicesEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref GotDevicesEvent, combined, previous);
                }
                while (current != previous);
            }
            // Same retry loop as add, using Delegate.Remove. Removing a handler that is not
            // subscribed leaves the list unchanged.
            remove
            {
                GotDevicesEventHandler previous;
                GotDevicesEventHandler current = GotDevicesEvent;
                do
                {
                    previous = current;
                    GotDevicesEventHandler remaining = (GotDevicesEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref GotDevicesEvent, remaining, previous);
                }
                while (current != previous);
            }
        }

        public BT()
        {
            EnumRunning = 0;
            // Starts with empty arrays rather than null, so callers can read Length before any
            // scan.
            CurrentDevices = new BtDevice[0];
            CurrentPairedDevices = new BtDevice[0];
            // Case-insensitive keys make differently cased spellings of the same address or key
            // hit one entry.
            PairedDevices = new Dictionary<string, BtDevice>(StringComparer.OrdinalIgnoreCase);
            DeviceNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            namesLock = new object();
            LastCheckUnavailable = false;
        }

        // The Bluetooth radio is "off" when it is not powered on, not connectable and
        // not discoverable.
        public bool RadioIsOff()
        {
            bool result;
            try
            {
                // States 2 and 3 count as off and state 1 as on. Any other value falls back to
                // checking whether the first native radio handle is connectable.
                int state = BtRadio.WinRtRadioState();
                if (state == 2 || state == 3)
                {
                    result = true;
                }
                else if (state == 1)
                {
                    result = false;
                }
                else
                {
                    IntPtr radio = BtNative.OpenFirstRadio();
                    // When no radio handle can be opened, the method reports "not off", so
                    // SwitchRadioOnIfOff does nothing when no adapter answers.
                    if (radio == IntPtr.Zero)
                    {
                        result = false;
                    }
                    else
                    {
                        try
                        {
                            // The handle is closed in finally even if the connectable query
                            // throws.
                            result = !BtNative.BluetoothIsConnectable(radio);
                        }
                        finally
                        {
                            BtNative.CloseHandle(radio);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                // Any failure counts as "not off", which keeps SwitchRadioOnIfOff from trying to
                // switch on.
                result = false;
            }
            return result;
        }

        // Tries to switch the Bluetooth radio on and waits until the adapter is
        // visible again. False means it could not be switched on.
        public bool TurnRadioOn()
        {
            try
            {
                int state = BtRadio.WinRtRadioState();
                // Uses the same off states as RadioIsOff; only those try the platform switch
                // first.
                if (state == 2 || state == 3)
                {
                    if (BtRadio.WinRtSwitchOn())
                    {
                        // After a successful switch it polls RadioPresent up to 20 times, 250 ms
                        // apart (about 5 s), for the adapter to reappear. It returns true after
                        // the loop even if the adapter never shows up, because the switch call
                        // itself succeeded.
                        int attempt = 1;
                        do
                        {
                            if (BtNative.RadioPresent())
                            {
                                break;
                            }
                            Thread.Sleep(250);
                            attempt = checked(attempt + 1);
                        }
                        while (attempt <= 20);
                        return true;
                    }
                }
                // Reached when the state was not 2 or 3, or when WinRtSwitchOn returned false. It
                // enables incoming connections on the first radio and reports whether that radio
                // is connectable afterwards.
                IntPtr radio = BtNative.OpenFirstRadio();
                if (radio != IntPtr.Zero)
                {
                    try
                    {
                        if (!BtNative.BluetoothIsConnectable(radio))
                        {
                            BtNative.BluetoothEnableIncomingConnections(radio, true);
                        }
                        // Re-reads the connectable state instead of relying on the enable call, so
                        // the result reflects the radio's actual state.
                        return BtNative.BluetoothIsConnectable(radio);
                    }
                    finally
                    {
                        BtNative.CloseHandle(radio);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            // No radio handle, or an exception, ends here.
            return false;
        }

        // Switches the radio on when it is off. Returns true only when the radio
        // was off and has been switched on.
        public bool SwitchRadioOnIfOff()
        {
            try
            {
                // When RadioIsOff is false (the radio is on or could not be judged), the method
                // returns false without touching the radio.
                if (RadioIsOff())
                {
                    return TurnRadioOn();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return false;
        }

        // The radio is on when a Bluetooth adapter answers, or when the radio API
        // cannot be queried - in doubt we attempt the scan rather than give up.
        private bool IsRadioOn()
        {
            bool result;
            try
            {
                // Either the native adapter check or platform state 1 counts as on. The native
                // check is evaluated first, and the platform query runs only when it fails.
                result = (BtNative.RadioPresent() || BtRadio.WinRtRadioState() == 1);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                // An exception yields true, so callers still attempt their scan or connect rather
                // than stopping.
                result = true;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// The indexer's metadata name becomes BTName instead of the default Item.
        /// </summary>
        [IndexerName("BTName")]
        public string this[string btaddress]
        {
            get
            {
                string result;
                try
                {
                    // A null address returns "" instead of reaching the dictionary, which rejects
                    // null keys.
                    if (btaddress == null)
                    {
                        result = "";
                    }
                    else
                    {
                        ObjectFlowControl.CheckForSyncLockOnValueType(namesLock);
                        bool lockTaken = false;
                        try
                        {
                            // Read under namesLock because RememberDevice writes DeviceNames from
                            // scan calls.
                            Monitor.Enter(namesLock, ref lockTaken);
                            if (DeviceNames.ContainsKey(btaddress))
                            {
                                // Lookup is case-insensitive; an unknown key falls through to "".
                                result = DeviceNames[btaddress];
                            }
                            else
                            {
                                result = "";
                            }
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(namesLock);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                    result = "";
                }
                return result;
            }
        }

        private void RememberDevice(BtDevice device)
        {
            try
            {
                // Merges one scanned device into both caches under namesLock. A name is written
                // only when non-empty, so an unnamed sighting never erases a name learned earlier:
                // "Band" followed later by "" keeps "Band".
                if (device != null)
                {
                    ObjectFlowControl.CheckForSyncLockOnValueType(namesLock);
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(namesLock, ref lockTaken);
                        if (Operators.CompareString(device.DeviceName, "", false) != 0)
                        {
                            DeviceNames[device.Key] = device.DeviceName;
                            // A zero AddressValue is not stored as a second key, so only the Key
                            // entry is written.
                            if (device.AddressValue != 0UL)
                            {
                                DeviceNames[device.Address] = device.DeviceName;
                            }
                        }
                        // The paired map follows the latest Authenticated flag: a device seen once
                        // as unauthenticated is dropped from it.
                        if (device.Authenticated)
                        {
                            PairedDevices[device.Key] = device;
                        }
                        else if (PairedDevices.ContainsKey(device.Key))
                        {
                            PairedDevices.Remove(device.Key);
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(namesLock);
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

        // Le liste des peripheriques couples seulement (instantanee - aucune
        // recherche). Met a jour CurrentPairedDevices et rafraichit le cache des
        // noms memorises.
        public void Paired_Devices()
        {
            try
            {
                // With the radio off, the method returns early and CurrentPairedDevices keeps its
                // previous contents.
                if (!IsRadioOn())
                {
                    return;
                }
                // Passes 0 as the last argument where EnumDevs passes InquiryMultiplier, so no
                // inquiry window is requested.
                List<BtDevice> paired = BtNative.FindDevices(false, true, false, false, false, 0);
                CurrentPairedDevices = paired.ToArray();
                foreach (BtDevice device in paired)
                {
                    RememberDevice(device);
                }
                // The event fires only when at least one paired device is found; an empty result
                // updates the array silently.
                if (CurrentPairedDevices.Length > 0)
                {
                    try
                    {
                        GotDevicesEventHandler gotDevicesEvent = GotDevicesEvent;
                        if (gotDevicesEvent != null)
                        {
                            // Handlers get a ref to the field itself, so an assignment inside a
                            // handler changes CurrentPairedDevices.
                            gotDevicesEvent(ref CurrentPairedDevices);
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        // Fills CurrentDevices (everything in reach, Classic and BLE) and raises
        // GotDevices once.
        public void EnumDevs()
        {
            // Exchange returns the previous value. A 1 means another scan is in progress, and this
            // call returns with no scan and no event.
            if (Interlocked.Exchange(ref EnumRunning, 1) != 1)
            {
                try
                {
                    if (IsRadioOn())
                    {
                        // BLE sightings are deduplicated by Key, case-insensitive. The watcher
                        // callback and the later merge both lock this dictionary because they can
                        // run on different threads.
                        Dictionary<string, BtDevice> leDevices = new Dictionary<string, BtDevice>(StringComparer.OrdinalIgnoreCase);
                        DateTime startedAt = DateTime.UtcNow;

                        BleWatcher watcher = new BleWatcher(delegate (BtDevice d)
                        {
                            if (d != null && d.Usable)
                            {
                                lock (leDevices)
                                {
                                    BtDevice seen;
                                    bool known = leDevices.TryGetValue(d.Key, out seen);
                                    if (known)
                                    {
                                        // The first sighting is kept unless it had no name and the
                                        // new one has one. An unnamed sighting followed by "Band"
                                        // is replaced; "Band" followed by an unnamed one is kept.
                                        if (Operators.CompareString(seen.DeviceName, "", false) == 0 && Operators.CompareString(d.DeviceName, "", false) != 0)
                                        {
                                            leDevices[d.Key] = d;
                                        }
                                    }
                                    else
                                    {
                                        leDevices[d.Key] = d;
                                    }
                                }
                            }
                        });
                        // A false result means no BLE results are collected, and the 10 s padding
                        // below is skipped.
                        bool bleStarted = watcher.Start();

                        // Classic inquiry: keep the window short (InquiryMultiplier x 1.28 s)
                        // when BLE runs alongside, so the whole scan is ~10 s.
                        List<BtDevice> found = BtNative.FindDevices(true, true, true, true, true, InquiryMultiplier);

                        if (bleStarted)
                        {
                            // Pads the whole scan to 10 s from startedAt. If the inquiry took 4000
                            // ms, it sleeps 6000 ms; if it took 10240 ms, 10000 − 10240 is
                            // negative, Max clamps it to 0, and there is no sleep.
                            int remainingMs = Math.Max(checked(10000 - (int)Math.Round((DateTime.UtcNow - startedAt).TotalMilliseconds)), 0);
                            if (remainingMs > 0)
                            {
                                Thread.Sleep(remainingMs);
                            }
                        }
                        // The watcher is disposed whether or not it started. The merge below still
                        // locks leDevices.
                        watcher.Dispose();

                        // Classic results come first and BLE results are appended after them.
                        // Entries from the two sources are not merged with each other.
                        List<BtDevice> result = new List<BtDevice>(found);
                        lock (leDevices)
                        {
                            result.AddRange(leDevices.Values);
                        }
                        // The array is replaced before the event fires, so handlers and the field
                        // agree.
                        CurrentDevices = result.ToArray();
                        foreach (BtDevice device in result)
                        {
                            RememberDevice(device);
                        }
                        try
                        {
                            GotDevicesEventHandler gotDevicesEvent = GotDevicesEvent;
                            if (gotDevicesEvent != null)
                            {
                                // Raised after every completed scan, even an empty one, unlike
                                // Paired_Devices.
                                gotDevicesEvent(ref CurrentDevices);
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                finally
                {
                    // Reset in finally, so a radio-off exit or an exception still lets the next
                    // call scan.
                    Interlocked.Exchange(ref EnumRunning, 0);
                }
            }
        }

        // Compatibility wrapper for callers which expect a bool.
        public bool DoConnect(string BlueToothAddress, [Optional][DefaultParameterValue("")] ref string Conntected_Service)
        {
            Guid wanted = Guid.Empty;
            try
            {
                // A null, empty or unparsable string leaves wanted as Guid.Empty, because TryParse
                // yields Empty on failure. Connect then tries its default service list.
                if (Conntected_Service != null && Operators.CompareString(Conntected_Service, "", false) != 0)
                {
                    Guid.TryParse(Conntected_Service, out wanted);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            bool result;
            try
            {
                // With a null connection, Connect only proves reachability. The service it settled
                // on is not written back into Conntected_Service.
                BtConnection connection = null;
                result = Connect(BlueToothAddress, ref wanted, ref connection);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Passes the caller's connection through to Connect. As in the other overload, the service
        /// Connect used is not copied back into the string.
        /// </summary>
        public bool DoConnect(string BlueToothAddress, ref string Conntected_Service, ref BtConnection connection)
        {
            Guid wanted = Guid.Empty;
            try
            {
                if (Conntected_Service != null && Operators.CompareString(Conntected_Service, "", false) != 0)
                {
                    Guid.TryParse(Conntected_Service, out wanted);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            bool result;
            try
            {
                result = Connect(BlueToothAddress, ref wanted, ref connection);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                result = false;
            }
            return result;
        }

        public bool Connect(string BlueToothAddress, [Optional] ref Guid ConntectedService, [Optional][DefaultParameterValue(null)] ref BtConnection connection)
        {
            bool connected = false;
            try
            {
                if (!IsRadioOn())
                {
                    return false;
                }
                // An unparsable address parses to 0 and returns false without any attempt.
                ulong address = BtNative.ParseAddress(BlueToothAddress);
                if (address == 0UL)
                {
                    return false;
                }
                // An already connected connection returns true at once, without opening a socket
                // or changing ConntectedService.
                if (connection != null && connection.Connected)
                {
                    return true;
                }
                // An empty service starts at 2 and tries the seven defaults, 2 through 8. A named
                // service starts at 1, where the switch has no case, so the caller's GUID is tried
                // first and the defaults follow, up to eight attempts.
                for (int i = (ConntectedService == Guid.Empty) ? 2 : 1; i <= 8; i = checked(i + 1))
                {
                    switch (i)
                    {
                        case 2: ConntectedService = ServiceObexObjectPush; break;
                        case 3: ConntectedService = ServiceGenericTelephony; break;
                        case 4: ConntectedService = ServiceGenericFileTransfer; break;
                        case 5: ConntectedService = ServiceGenericNetworking; break;
                        case 6: ConntectedService = ServiceObexFileTransfer; break;
                        case 7: ConntectedService = ServiceSerialPort; break;
                        case 8: ConntectedService = ServiceSimAccess; break;
                    }
                    // One RFCOMM attempt per service, each bounded by ConnectTimeoutMs.
                    Socket socket = BtNative.RfcommConnect(address, ConntectedService, ConnectTimeoutMs);
                    if (socket != null)
                    {
                        connected = true;
                        // With a non-null connection, the connection is replaced by a new
                        // BtConnection wrapping the socket, which stays open. With a null
                        // connection, the socket is closed right away, and any exception from
                        // Close is swallowed.
                        if (connection != null)
                        {
                            connection = new BtConnection(socket);
                            break;
                        }
                        try
                        {
                            socket.Close();
                            break;
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                            break;
                        }
                    }
                    // Only failed attempts reach this line. Resetting here means that after every
                    // attempt fails the ref returns Guid.Empty, while on success the break keeps
                    // the GUID that worked.
                    ConntectedService = Guid.Empty;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                // Any exception reports failure, even if a socket had opened.
                connected = false;
            }
            return connected;
        }

        // Pair the device: an empty pin tries the common defaults (0000, 1234).
        public bool PairDevice(string BlueToothAddress, string ParingPin = "")
        {
            bool paired = false;
            try
            {
                if (!IsRadioOn())
                {
                    return false;
                }
                ulong addr = BtNative.ParseAddress(BlueToothAddress);
                if (addr == 0UL)
                {
                    return false;
                }
                if (ParingPin == null)
                {
                    // A null pin is treated like an empty one.
                    ParingPin = "";
                }
                // The pin is trimmed, so a whitespace-only pin also falls back to the defaults.
                if (Operators.CompareString(ParingPin.Trim(), "", false) != 0)
                {
                    paired = BtNative.Pair(addr, ParingPin.Trim());
                }
                else
                {
                    // "1234" is tried only if pairing with "0000" fails.
                    paired = BtNative.Pair(addr, "0000");
                    if (!paired)
                    {
                        paired = BtNative.Pair(addr, "1234");
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                paired = false;
            }
            return paired;
        }

        // How long the agent waits for a token's known devices to show up
        // (HKLM\Software\MiteTia\CP\Bluetooth\PresenceWaitSeconds, default 10).
        public static int PresenceWaitSeconds()
        {
            // The default of 10 is kept when the value is missing, null or not an integer.
            int result = 10;
            try
            {
                string raw = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\PresenceWaitSeconds", true, false);
                int parsed;
                if (raw != null && int.TryParse(raw.Trim(), out parsed))
                {
                    result = parsed;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            // Clamped to 1..60: "0" becomes 1, "90" becomes 60 and "25" stays 25.
            if (result < 1)
            {
                result = 1;
            }
            if (result > 60)
            {
                result = 60;
            }
            return result;
        }

        // True when the token asks for a presence test (field presence = 1)
        // instead of a live connection.
        public static bool TokenUsesPresence(IDictionary<string, string> token)
        {
            bool result;
            try
            {
                // Only an exact "1" after trimming counts. "true" or "01" do not, and a null value
                // is read as "".
                result = (token != null && token.ContainsKey("presence") && Operators.CompareString(((token["presence"] ?? "")).Trim(), "1", false) == 0);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                result = false;
            }
            return result;
        }

        // The list of known-device entries for a token: the comma separated
        // devices field, falling back to the single deviceaddress field.
        public static List<string> TokenDeviceKeys(IDictionary<string, string> token)
        {
            List<string> result = new List<string>();
            try
            {
                if (token != null)
                {
                    if (token.ContainsKey("devices") && Operators.CompareString(((token["devices"] ?? "")).Trim(), "", false) != 0)
                    {
                        // Entries are split on commas, trimmed and deduplicated, and blanks are
                        // dropped: "AA, BB,,AA" gives ["AA", "BB"].
                        string[] parts = token["devices"].Split(new char[] { ',' });
                        int k = 0;
                        while (k < parts.Length)
                        {
                            string part = parts[k];
                            // The duplicate check is case-sensitive, so "aa" and "AA" are both
                            // kept.
                            if (Operators.CompareString(part.Trim(), "", false) != 0 && !result.Contains(part.Trim()))
                            {
                                result.Add(part.Trim());
                            }
                            k = checked(k + 1);
                        }
                    }
                    // The deviceaddress field is used only when devices is absent, blank or yields
                    // no non-empty part.
                    if (result.Count == 0 && token.ContainsKey("deviceaddress") && Operators.CompareString(((token["deviceaddress"] ?? "")).Trim(), "", false) != 0)
                    {
                        result.Add(token["deviceaddress"].Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return result;
        }

        // Reduces a known-device entry to its Classic air address - "" for L:/N:
        // address or name references (those need the BLE advert scan).
        public static string ClassicAddressOf(string key)
        {
            string result;
            if (key == null)
            {
                result = "";
            }
            else
            {
                string k = key.Trim();
                // A "C:" prefix is stripped first, so "C:L:…" is still rejected as an L: entry.
                if (k.StartsWith("C:", StringComparison.OrdinalIgnoreCase))
                {
                    k = k.Substring(2);
                }
                if (k.StartsWith("L:", StringComparison.OrdinalIgnoreCase) || k.StartsWith("N:", StringComparison.OrdinalIgnoreCase))
                {
                    result = "";
                }
                else if (BtNative.ParseAddress(k) == 0UL)
                {
                    result = "";
                }
                else
                {
                    result = BtNative.FormatAddress(BtNative.ParseAddress(k));
                }
            }
            return result;
        }

        // SDP pings are memoised per address: they never run two at a time against
        // the same device, so repeated polls do not pile up attempts while a
        // previous one is still running.
        private static Task<bool> PingClassic(ulong address)
        {
            Task<bool> ping;
            lock (runningPings)
            {
                ping = null;
                // A ping still running for this address is returned as is, so concurrent callers
                // share its result.
                if (runningPings.TryGetValue(address, out ping) && !ping.IsCompleted)
                {
                    return ping;
                }
                // Runs on the thread pool. A finished or faulted earlier task is replaced by this
                // new one.
                ping = Task.Run(() => BtNative.SdpPing(address));
                runningPings[address] = ping;
            }
            return ping;
        }

        // True as soon as at least one of the token's known devices is present:
        // a paired Classic device answering an SDP ping, or a BLE advert for a
        // beacon / bracelet / glasses (matched by Bluetooth address or by name).
        // Pings, the BLE phase and the wait all overlap: the method returns as soon
        // as one device shows up and never waits for the slowest ping.
        public bool AnyDevicePresent(IEnumerable<string> keys, int waitSeconds, [Optional][DefaultParameterValue("")] ref string foundKey)
        {
            // Outputs are reset first, so every early return reports no key and a cleared
            // unavailable flag.
            foundKey = "";
            LastCheckUnavailable = false;
            try
            {
                if (keys == null)
                {
                    return false;
                }

                List<ulong> classicAddresses = new List<ulong>();
                HashSet<ulong> advAddresses = new HashSet<ulong>();
                HashSet<string> advNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string raw in keys)
                {
                    if (raw != null && Operators.CompareString(raw.Trim(), "", false) != 0)
                    {
                        string key = raw.Trim();
                        // "N:" entries are advertised names, matched case-insensitively. A bare
                        // "N:" is ignored.
                        bool byName = key.StartsWith("N:", StringComparison.OrdinalIgnoreCase);
                        if (byName)
                        {
                            if (key.Length > 2)
                            {
                                advNames.Add(key.Substring(2).Trim());
                            }
                        }
                        else
                        {
                            // "L:" entries are BLE addresses. Unparsable ones are dropped.
                            bool byLeAddress = key.StartsWith("L:", StringComparison.OrdinalIgnoreCase);
                            if (byLeAddress)
                            {
                                ulong bleAddress = BtNative.ParseAddress(key.Substring(2));
                                if (bleAddress != 0UL)
                                {
                                    advAddresses.Add(bleAddress);
                                }
                            }
                            else
                            {
                                // Anything else, with or without a "C:" prefix, is a Classic
                                // address to ping, added once even if listed twice.
                                ulong classicAddress = BtNative.ParseAddress(key.StartsWith("C:", StringComparison.OrdinalIgnoreCase) ? key.Substring(2) : key);
                                if (classicAddress != 0UL && !classicAddresses.Contains(classicAddress))
                                {
                                    classicAddresses.Add(classicAddress);
                                }
                            }
                        }
                    }
                }

                // With no usable entry, the method returns false without scanning, and
                // LastCheckUnavailable stays false.
                if (classicAddresses.Count == 0 && advAddresses.Count == 0 && advNames.Count == 0)
                {
                    return false;
                }

                if (waitSeconds < 1)
                {
                    waitSeconds = 1;
                }
                if (classicAddresses.Count > 1)
                {
                    // Each extra Classic address adds 5 s, capped at 60. A wait of 10 with 3
                    // addresses gives 10 + 5 × 2 = 20; a wait of 50 with 3 gives 60.
                    waitSeconds = Math.Min(60, checked(waitSeconds + 5 * (classicAddresses.Count - 1)));
                }

                // found is first-writer-wins under foundLock. pending counts pings that have not
                // finished yet.
                string found = null;
                int pending = classicAddresses.Count;
                bool watcherStarted = false;
                object foundLock = new object();
                ManualResetEvent signal = new ManualResetEvent(false);

                BleWatcher watcher = null;
                try
                {
                    // The BLE phase: runs alongside the Classic pings because a device may
                    // be known by its BLE address or its advertised name only, and a
                    // beacon has no Classic identity at all.
                    if (advAddresses.Count > 0 || advNames.Count > 0)
                    {
                        watcher = new BleWatcher(delegate (BtDevice d)
                        {
                            if (d == null) return;
                            string matchedKey = null;

                            // An address match takes precedence over a name match. The reported
                            // key is "L:" + Address or "N:" + name.
                            if (advAddresses.Contains(d.AddressValue))
                            {
                                matchedKey = "L:" + d.Address;
                            }
                            else if (Operators.CompareString(d.DeviceName, "", false) != 0 && advNames.Contains(d.DeviceName))
                            {
                                matchedKey = "N:" + d.DeviceName;
                            }

                            if (matchedKey != null)
                            {
                                lock (foundLock)
                                {
                                    if (found == null)
                                    {
                                        found = matchedKey;
                                    }
                                }
                                try
                                {
                                    // A watcher callback or ping continuation can fire after the
                                    // finally block below has disposed the event. Exceptions from
                                    // Set are therefore swallowed.
                                    signal.Set();
                                }
                                catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                            }
                        });

                        watcherStarted = watcher.Start();
                        // If the watcher failed and there are no Classic addresses, nothing can be
                        // checked, so the method flags unavailable. If Classic addresses exist, it
                        // continues on pings alone.
                        if (!watcherStarted && classicAddresses.Count == 0)
                        {
                            LastCheckUnavailable = true;
                            return false;
                        }
                    }

                    foreach (ulong address in classicAddresses)
                    {
                        PingClassic(address).ContinueWith(delegate (Task<bool> t)
                        {
                            // The continuation runs for faulted or cancelled pings too. Only a
                            // ping that completed and returned true counts as an answer.
                            bool answered = t.Status == TaskStatus.RanToCompletion && t.Result;
                            if (answered)
                            {
                                lock (foundLock)
                                {
                                    if (found == null)
                                    {
                                        found = BtNative.FormatAddress(address);
                                    }
                                }
                            }

                            // When the last ping finishes and no watcher is running, nothing else
                            // can succeed, so the wait is cut short. With the watcher running, a
                            // failed last ping leaves the wait to a BLE match or the timeout.
                            bool lastPing = Interlocked.Decrement(ref pending) == 0;
                            if (answered || (lastPing && !watcherStarted))
                            {
                                try
                                {
                                    signal.Set();
                                }
                                catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                            }
                        });
                    }

                    // The WaitOne result is ignored; found alone decides. Pings still running at
                    // the timeout keep going and stay in runningPings for the next call.
                    signal.WaitOne(checked(waitSeconds * 1000));
                }
                finally
                {
                    // The watcher is disposed before found is read, whether the wait ended by
                    // signal, timeout or exception.
                    if (watcher != null)
                    {
                        watcher.Dispose();
                    }
                    try
                    {
                        signal.Dispose();
                    }
                    catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                }

                // Read under the lock because a late continuation may still be writing found.
                lock (foundLock)
                {
                    if (found != null)
                    {
                        foundKey = found;
                        return true;
                    }
                }
            }
            catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
            // A timeout, no match or an exception all end here. LastCheckUnavailable tells apart
            // the case where no check could start.
            return false;
        }

        /// <summary>
        /// True only when the last AnyDevicePresent had BLE entries, could not start the watcher,
        /// and had no Classic address to ping. Each call resets it.
        /// </summary>
        public bool LastCheckUnavailable
        {
            get
            {
                return _LastCheckUnavailable;
            }

            set
            {
                _LastCheckUnavailable = value;
            }
        }

        // Full "known device" decision for a token: TRUE when one of its devices is
        // reachable. With presence = 1 this is the passive presence check (no
        // connection, possibly several seconds); otherwise each known address is
        // connected live. When allowPairing is set, the device is paired under the
        // token PIN first.
        public bool TokenDevicesFound(IDictionary<string, string> token, string pin, ref string service, bool allowPairing)
        {
            try
            {
                List<string> keys = TokenDeviceKeys(token);
                if (keys.Count == 0)
                {
                    return false;
                }
                // The presence path ignores pin, service and allowPairing, and discards the key of
                // the device that was found.
                if (TokenUsesPresence(token))
                {
                    string foundKey = "";
                    return AnyDevicePresent(keys, PresenceWaitSeconds(), ref foundKey);
                }
                if (service == null)
                {
                    service = "";
                }
                foreach (string entry in keys)
                {
                    // L: and N: entries give "" here, so live mode skips them.
                    string candidate = ClassicAddressOf(entry);
                    if (Operators.CompareString(candidate, "", false) != 0)
                    {
                        // The pairing result is ignored; Connect is attempted either way.
                        if (allowPairing)
                        {
                            if (pin != null && Operators.CompareString(pin.Trim(), "", false) != 0)
                            {
                                PairDevice(candidate, pin);
                            }
                            else
                            {
                                PairDevice(candidate, "");
                            }
                        }
                        // Re-parsed for each entry from service, which changes only on success, so
                        // every candidate starts from the caller's service.
                        Guid wanted = Guid.Empty;
                        if (Operators.CompareString(service, "", false) != 0)
                        {
                            Guid.TryParse(service, out wanted);
                        }
                        BtConnection connection = null;
                        if (Connect(candidate, ref wanted, ref connection))
                        {
                            // The GUID that connected is written back as a string, and the first
                            // reachable entry ends the search.
                            service = wanted.ToString();
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            // No reachable entry, no Classic entry, or an exception gives false.
            return false;
        }
    }
}
