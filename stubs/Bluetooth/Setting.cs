// Stands in for the Bluetooth radio of this computer and the devices around it, for BtNative, BtRadio and
// BleWatcher (this folder). They are read from the plain-text file that the environment variable
// MITETIA_BLUETOOTH_FILE names, again on every call, so a device comes and goes (or the radio is switched
// off) while a program runs by rewriting the file. Variable unset or file missing: no radio.
//
// One statement a line; blank lines and lines starting with '#' are skipped; leading spaces do not matter.
//   radio on|off|disabled          the radio (no radio line: this computer has none). Switching it on
//                                  (BtRadio.WinRtSwitchOn) rewrites "off" to "on" in the file
//   pagetimeout <ms>               how long a call to a device out of reach waits before it fails (5120)
//   inquiry <ms>                   how long a device search lasts (default: what the caller asks for)
//   classic <address> <name>       a Classic device; the lines below, up to the next device, describe it
//   le <address> [random] <name>   a Bluetooth LE advertiser; "random": a random address, which changes on
//                                  every scan unless it is a static one (two top bits 11)
//     pin <pin>                    legacy pairing PIN (none: Secure Simple Pairing, confirmed on the device)
//     paired                       paired with this computer before
//     service <uuid>               an RFCOMM service that answers (16-bit short form, e.g. 1105, or the full UUID)
//     away                         out of reach
// Pairings made here are kept where Windows keeps link keys:
// HKLM\SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Keys\<address as 12 hex digits>.
// Example:
//   radio on
//   classic 00:1A:7D:DA:71:13 Anna's phone
//     pin 4711
//     service 1105
//   le C4:7C:8D:6A:2B:01 Key tag
using System;
using System.Collections.Generic;
using System.IO;

namespace ZenraRen
{
    internal sealed class BtDeviceSpec
    {
        public ulong Address;
        public string Name = "";
        public bool LowEnergy, RandomAddress, PairedBefore, Away;
        public string Pin; // null: Secure Simple Pairing
        public readonly List<Guid> Services = new List<Guid>();

        private string LinkKeyValue => @"HKLM\SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Keys\" + Address.ToString("x12");

        public bool Paired => PairedBefore || PlainHelper.get_RegistryRW_STR(LinkKeyValue) != "";

        public void StoreLinkKey()
        {
            var key = new byte[16];
            new Random().NextBytes(key);
            PlainHelper.set_RegistryRW_STR(LinkKeyValue, true, false, BitConverter.ToString(key).Replace("-", ""));
        }
    }

    internal sealed class BtSetting
    {
        public const string Variable = "MITETIA_BLUETOOTH_FILE";
        private static readonly Guid BaseUuid = new Guid("00000000-0000-1000-8000-00805F9B34FB");

        public string Radio = ""; // "" none, "on", "off", "disabled"
        public int PageTimeoutMs = 5120;
        public int InquiryMs = -1;
        public readonly List<BtDeviceSpec> Devices = new List<BtDeviceSpec>();

        public bool RadioOn => Radio == "on";

        private static string FilePath => Environment.GetEnvironmentVariable(Variable);

        public static BtSetting Read()
        {
            var setting = new BtSetting();
            string[] lines = ReadLines();
            BtDeviceSpec device = null;
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line == "" || line.StartsWith("#"))
                    continue;
                string[] words = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                string word = words[0].ToLowerInvariant(), rest = words.Length > 1 ? words[1].Trim() : "";
                string[] args = rest.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                bool ok = true;
                switch (word)
                {
                    case "radio":
                        setting.Radio = rest.ToLowerInvariant();
                        ok = setting.Radio == "on" || setting.Radio == "off" || setting.Radio == "disabled";
                        break;
                    case "pagetimeout":
                        ok = int.TryParse(rest, out setting.PageTimeoutMs);
                        break;
                    case "inquiry":
                        ok = int.TryParse(rest, out setting.InquiryMs);
                        break;
                    case "classic":
                    case "le":
                        device = new BtDeviceSpec { LowEnergy = word == "le", Address = args.Length > 0 ? BtNative.ParseAddress(args[0]) : 0UL };
                        string name = args.Length > 1 ? args[1].Trim() : "";
                        if (device.LowEnergy && (name == "random" || name.StartsWith("random ")))
                        {
                            device.RandomAddress = true;
                            name = name.Substring(6).Trim();
                        }
                        device.Name = name;
                        ok = device.Address != 0UL;
                        if (ok)
                            setting.Devices.Add(device);
                        break;
                    case "pin":
                        ok = device != null;
                        if (ok)
                            device.Pin = rest;
                        break;
                    case "paired":
                        ok = device != null;
                        if (ok)
                            device.PairedBefore = true;
                        break;
                    case "away":
                        ok = device != null;
                        if (ok)
                            device.Away = true;
                        break;
                    case "service":
                        ok = device != null && AddService(device, rest);
                        break;
                    default:
                        ok = false;
                        break;
                }
                if (!ok)
                    Console.Error.WriteLine(Variable + " line " + (n + 1) + " skipped: " + line);
            }
            return setting;
        }

        private static bool AddService(BtDeviceSpec device, string text)
        {
            Guid uuid;
            if (text.Length == 4 && ushort.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out ushort shortUuid))
            {
                byte[] b = BaseUuid.ToByteArray();
                b[0] = (byte)shortUuid;
                b[1] = (byte)(shortUuid >> 8);
                uuid = new Guid(b);
            }
            else if (!Guid.TryParse(text, out uuid))
                return false;
            device.Services.Add(uuid);
            return true;
        }

        private static string[] ReadLines()
        {
            try
            {
                string path = FilePath;
                return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? new string[0] : File.ReadAllLines(path);
            }
            catch (IOException)
            {
                return new string[0];
            }
        }

        // Switching the radio on: "radio off" becomes "radio on" in the file.
        public static bool SwitchOn()
        {
            string[] lines = ReadLines();
            for (int n = 0; n < lines.Length; n++)
            {
                if (lines[n].Trim().ToLowerInvariant().StartsWith("radio ") && lines[n].Trim().Substring(6).Trim().ToLowerInvariant() == "off")
                {
                    lines[n] = "radio on";
                    File.WriteAllLines(FilePath, lines);
                    return true;
                }
            }
            return false;
        }
    }
}
