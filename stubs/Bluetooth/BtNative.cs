// Stands in for Windows' Bluetooth stack as the project reaches it: BtNative for BluetoothApis.dll
// (BluetoothFindFirstRadio, BluetoothIsConnectable, BluetoothEnableIncomingConnections,
// BluetoothFindFirstDevice, BluetoothAuthenticateDevice), RFCOMM sockets (AF_BTH) and SDP queries;
// BtRadio for the WinRT radio (Windows.Devices.Radios). The radio and the devices come from the
// setting that Setting.cs describes. ParseAddress and FormatAddress are the real conversions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZenraRen
{
    internal static class BtNative
    {
        private static readonly HashSet<IntPtr> radioHandles = new HashSet<IntPtr>();
        private static int lastHandle;

        // "00:1A:7D:DA:71:13", "00-1A-7D-DA-71-13" or "001A7DDA7113"; 0 when it is not an address.
        public static ulong ParseAddress(string s)
        {
            string hex = (s ?? "").Trim().Replace(":", "").Replace("-", "");
            if (hex.Length != 12 || !ulong.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong address))
                return 0UL;
            return address;
        }

        public static string FormatAddress(ulong a)
        {
            return string.Join(":", Enumerable.Range(0, 6).Select(i => ((byte)(a >> (8 * (5 - i)))).ToString("X2")));
        }

        public static bool RadioPresent()
        {
            return BtSetting.Read().RadioOn;
        }

        public static IntPtr OpenFirstRadio()
        {
            if (!RadioPresent())
                return IntPtr.Zero;
            lock (radioHandles)
            {
                var h = new IntPtr(Interlocked.Increment(ref lastHandle));
                radioHandles.Add(h);
                return h;
            }
        }

        public static bool CloseHandle(IntPtr h)
        {
            lock (radioHandles)
                return radioHandles.Remove(h);
        }

        private static bool IsOpen(IntPtr h)
        {
            lock (radioHandles)
                return radioHandles.Contains(h);
        }

        // A radio that is on accepts incoming connections.
        public static bool BluetoothIsConnectable(IntPtr hRadio)
        {
            return IsOpen(hRadio) && RadioPresent();
        }

        public static bool BluetoothEnableIncomingConnections(IntPtr hRadio, bool fEnabled)
        {
            return BluetoothIsConnectable(hRadio);
        }

        // Classic devices. Remembered (paired) devices are listed from the computer's memory, in reach or not;
        // others only when an inquiry finds them in reach. No connection is kept open between calls, so
        // returnConnected adds none.
        public static List<BtDevice> FindDevices(bool returnAuthenticated, bool returnRemembered, bool returnUnknown, bool returnConnected, bool issueInquiry, byte timeoutMultiplier)
        {
            BtSetting setting = BtSetting.Read();
            if (!setting.RadioOn)
                return new List<BtDevice>();
            if (issueInquiry)
            {
                Thread.Sleep(setting.InquiryMs >= 0 ? setting.InquiryMs : timeoutMultiplier * 1280);
                setting = BtSetting.Read();
            }
            var found = new List<BtDevice>();
            foreach (BtDeviceSpec d in setting.Devices.Where(d => !d.LowEnergy))
            {
                bool paired = d.Paired;
                if (((returnAuthenticated || returnRemembered) && paired) || (returnUnknown && issueInquiry && !paired && !d.Away))
                    found.Add(BtDevice.Classic(d.Address, d.Name, paired));
            }
            return found;
        }

        // The Classic device with that address when it is in reach; paging one that is not fails after the page timeout.
        private static BtDeviceSpec Page(ulong address, int timeoutMs)
        {
            BtSetting setting = BtSetting.Read();
            if (!setting.RadioOn)
                return null;
            BtDeviceSpec d = setting.Devices.FirstOrDefault(x => x.Address == address && !x.LowEnergy && !x.Away);
            if (d == null)
                Thread.Sleep(Math.Max(0, Math.Min(setting.PageTimeoutMs, timeoutMs)));
            return d;
        }

        // Pairing: a legacy device takes its own PIN only; a Secure Simple Pairing device is confirmed on the device.
        public static bool Pair(ulong address, string pin)
        {
            BtDeviceSpec d = Page(address, int.MaxValue);
            if (d == null || (d.Pin != null && d.Pin != pin))
                return false;
            d.StoreLinkKey();
            return true;
        }

        // An SDP query: any device in reach answers it, paired or not.
        public static bool SdpPing(ulong address)
        {
            return Page(address, int.MaxValue) != null;
        }

        // A connection to one of the device's RFCOMM services; the device only takes it from a paired computer.
        // The socket is a loopback connection whose far end plays the device's side of the channel.
        public static Socket RfcommConnect(ulong address, Guid serviceClass, int timeoutMs)
        {
            BtDeviceSpec d = Page(address, timeoutMs);
            if (d == null || !d.Paired || !d.Services.Contains(serviceClass))
                return null;

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect((IPEndPoint)listener.LocalEndpoint);
                Socket deviceEnd = listener.AcceptSocket();
                new Thread(() =>
                {
                    try
                    {
                        var buffer = new byte[256];
                        while (deviceEnd.Receive(buffer) > 0) { }
                    }
                    catch (SocketException) { }
                    deviceEnd.Close();
                }) { IsBackground = true }.Start();
                return socket;
            }
            finally
            {
                listener.Stop();
            }
        }
    }

    internal static class BtRadio
    {
        // 0 unknown (no radio), 1 on, 2 off, 3 disabled
        public static int WinRtRadioState()
        {
            switch (BtSetting.Read().Radio)
            {
                case "on": return 1;
                case "off": return 2;
                case "disabled": return 3;
                default: return 0;
            }
        }

        // A radio that is off can be switched on; a disabled one can not.
        public static bool WinRtSwitchOn()
        {
            return WinRtRadioState() == 1 || BtSetting.SwitchOn();
        }
    }
}
