// Stands in for the WinRT Bluetooth LE advertisement watcher (Windows.Devices.Bluetooth.Advertisement.
// BluetoothLEAdvertisementWatcher): while it runs, every LE device of the setting (Setting.cs) that is in
// reach advertises every AdvertisingIntervalMs, and each advertisement reaches the callback on a
// background thread. A device with a random private address shows a new one for every watcher.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZenraRen
{
    internal sealed class BleWatcher : IDisposable
    {
        private const int AdvertisingIntervalMs = 200;
        private static readonly Random random = new Random();
        private readonly Action<BtDevice> onDevice;
        private readonly Dictionary<ulong, ulong> privateAddresses = new Dictionary<ulong, ulong>();
        private volatile bool stopping;
        private Thread thread;

        public BleWatcher(Action<BtDevice> onDevice)
        {
            this.onDevice = onDevice;
        }

        // False when the radio is not on: Bluetooth LE is not available.
        public bool Start()
        {
            if (!BtSetting.Read().RadioOn)
                return false;
            if (thread == null)
            {
                thread = new Thread(Run) { IsBackground = true };
                thread.Start();
            }
            return true;
        }

        private void Run()
        {
            while (!stopping)
            {
                BtSetting setting = BtSetting.Read();
                foreach (BtDeviceSpec d in setting.Devices)
                {
                    if (stopping || !setting.RadioOn)
                        break;
                    if (d.LowEnergy && !d.Away)
                        onDevice(BtDevice.LowEnergy(AdvertisedAddress(d), d.RandomAddress, d.Name));
                }
                Thread.Sleep(AdvertisingIntervalMs);
            }
        }

        private ulong AdvertisedAddress(BtDeviceSpec d)
        {
            if (!d.RandomAddress || (d.Address >> 46) == 3UL)
                return d.Address;
            if (!privateAddresses.TryGetValue(d.Address, out ulong address))
            {
                var b = new byte[8];
                lock (random)
                    random.NextBytes(b);
                // a resolvable private address: two top bits 01
                address = (BitConverter.ToUInt64(b, 0) & 0x3FFFFFFFFFFFUL) | 0x400000000000UL;
                privateAddresses[d.Address] = address;
            }
            return address;
        }

        public void Dispose()
        {
            stopping = true;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }
    }
}
