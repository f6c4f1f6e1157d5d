using System;
using System.Net.Sockets;

namespace ZenraRen
{
    // A Bluetooth device as the radio reports it: a Classic device from the device search,
    // or a Bluetooth LE device from its advertisement.
    internal class BtDevice
    {
        public ulong AddressValue { get; }
        public string DeviceName { get; }
        public bool IsLowEnergy { get; }
        public bool Authenticated { get; }
        // A random private LE address changes every few minutes: such a device is recognised by its name.
        public bool AddressChanges { get; }
        public bool Paired { get; set; }

        private BtDevice(ulong address, string name, bool lowEnergy, bool authenticated, bool addressChanges)
        {
            AddressValue = address;
            DeviceName = (name ?? "").Trim();
            IsLowEnergy = lowEnergy;
            Authenticated = authenticated;
            AddressChanges = addressChanges;
            Paired = authenticated;
        }

        // A Classic device from the device search (BLUETOOTH_DEVICE_INFO).
        public static BtDevice Classic(ulong address, string name, bool authenticated)
        {
            return new BtDevice(address, name, false, authenticated, false);
        }

        // An LE advertiser. A random address is static (stays) when its two top bits are 11, else private (changes).
        public static BtDevice LowEnergy(ulong address, bool randomAddress, string name)
        {
            return new BtDevice(address, name, true, false, randomAddress && (address >> 46) != 3UL);
        }

        public string Address => AddressValue == 0UL ? "" : BtNative.FormatAddress(AddressValue);

        // What a token stores: the address of a Classic device, "L:<address>" of an LE device, "N:<name>" of one whose address changes.
        public string Key => !IsLowEnergy ? Address : AddressChanges ? "N:" + DeviceName : "L:" + Address;

        // A device with a changing address and no name can not be recognised again.
        public bool Usable => AddressValue != 0UL && (!AddressChanges || DeviceName != "");

        public override string ToString()
        {
            return (DeviceName != "" ? DeviceName + " " : "") + "[" + (AddressChanges ? "LE" : Address) + "]";
        }
    }

    // An open RFCOMM connection to a device.
    internal sealed class BtConnection : IDisposable
    {
        private readonly Socket socket;

        public BtConnection(Socket socket)
        {
            this.socket = socket;
        }

        public bool Connected => socket != null && socket.Connected;

        public void Dispose()
        {
            socket?.Close();
        }
    }
}
