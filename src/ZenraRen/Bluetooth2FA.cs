/*
 * Lets a user pick one or more Bluetooth devices, optionally pair one classic device, and store an
 * AES-encrypted logon record tied to those devices. Device lists reach the form from three places:
 * the Paired_Devices call in Load, the GotDevices event (which can arrive on a background thread
 * and is marshalled to the UI thread), and a background scan that ends in ScanFinished. Every
 * list, selection or mode change goes through UpdateButtons, which decides whether Pair and Link
 * are enabled. Connect_Click checks the input and probes the devices on a task while pumping
 * messages. It then builds the Userdata dictionary, serializes it to JSON, encrypts it and passes
 * it to SaveToken under a file-safe "user" or "user@domain" name. State shared between handlers:
 * the AllDevices cache, SelectedDevice, Userdata and the enabled state of the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PelveVik;
using ZenraRen;
using translatorlibrary;
using Newtonsoft.Json;
using System.IO;
using Microsoft.VisualBasic;

namespace ZenraRen
{
    internal partial class Bluetooth2FA : Form
    {
        /// <summary>
        /// Backing field for BTClass; assign through the property instead, so that the GotDevices
        /// handler moves with the instance.
        /// </summary>
        private BT _BTClass;
        /// <summary>
        /// The only selected device when exactly one is selected, otherwise null; set by
        /// UpdateButtons and cleared by cleardeviceproperties.
        /// </summary>
        private BtDevice SelectedDevice;
        /// <summary>
        /// Every usable device the list has shown, keyed by Key; a later list with the same key
        /// replaces the stored object. DeviceNameFor uses it as a fallback name source.
        /// </summary>
        private Dictionary<string, BtDevice> AllDevices;
        private translator trans;
        /// <summary>
        /// Built fresh on each selection change and again right before a store, so keys from an
        /// earlier attempt never end up in a new record.
        /// </summary>
        Dictionary<string, object> Userdata;
        /// <summary>
        /// When true, Link is always enabled and Connect_Click skips the device probe; the
        /// constructor sets it to false.
        /// </summary>
        private bool debug;
        /// <summary>
        /// Together with tokenDomain, holds the user and domain that went into the stored record's
        /// name; both are set just before SaveToken.
        /// </summary>
        private string tokenUser;
        private string tokenDomain;

        public Bluetooth2FA()
        {
            // Handlers are hooked before InitializeComponent; the BTClass assignment below goes
            // through the property, so GotDevices is subscribed from the start.
            Load += Bluetooth2FA_Load;
            Shown += Bluetooth2FA_ShownTips;
            BTClass = new BT();
            SelectedDevice = null;
            // Case-insensitive, so keys that differ only in letter case share one entry.
            AllDevices = new Dictionary<string, BtDevice>(StringComparer.OrdinalIgnoreCase);
            trans = null;
            Userdata = new Dictionary<string, object>();
            debug = false;
            tokenUser = "";
            tokenDomain = "";
            InitializeComponent();
        }

        /// <summary>
        /// Swapping the instance moves the event subscription: the old instance is unhooked first,
        /// so a replaced instance can no longer call BTClass_GotDevices on this form.
        /// </summary>
        private BT BTClass
        {
            get
            {
                return _BTClass;
            }
            set
            {
                if (_BTClass != null)
                    _BTClass.GotDevices -= BTClass_GotDevices;
                _BTClass = value;
                if (_BTClass != null)
                    _BTClass.GotDevices += BTClass_GotDevices;
            }
        }

        /// <summary>
        /// Translates in place. Null, empty or whitespace-only input is left alone, and every
        /// failure is swallowed, so the string keeps whatever value it has at that point.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString != null && InputString.Trim() != "")
            {
                try
                {
                    // If construction throws, trans stays null; the Translate call below then
                    // throws as well and its catch swallows that too.
                    if (trans == null)
                        trans = new translator();
                }
                catch (Exception ex)
                {
                }

                try
                {
                    trans.Translate(ref InputString);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth first and translates the Text of every control that has
        /// any. Each child is wrapped in its own try, so one failing control does not stop its
        /// siblings.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text != null && control.Text != "")
                {
                    // Text is a property and cannot be passed by ref, so it goes through a local
                    // and is written back.
                    string text = control.Text;
                    translate(ref text);
                    control.Text = text;
                }
            }
            catch (Exception ex)
            {
            }

            foreach (Control item in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(item);
                }
                catch (Exception ex)
                {
                }
            }
        }

        private void Bluetooth2FA_Load(object sender, EventArgs e)
        {
            try
            {
                // checkLocaluserdom receives the boxes by reference; whatever it assigns back
                // replaces the form's username and domain fields.
                TextBox userBox = username;
                TextBox domainBox = domain;
                UserDataProperties.checkLocaluserdom(ref userBox, ref domainBox);
                domain = domainBox;
                username = userBox;
            }
            catch (Exception ex)
            {
            }

            // keep the pairing PIN field aligned with the pair button
            try
            {
                // Gives the Pair button the same height and top as the PIN box beside it.
                pair.Height = PairingPin.Height;
                pair.Top = PairingPin.Top;
                // Tooltips for the less obvious controls are set up on Shown,
                // once the form has its final size (see Bluetooth2FA_ShownTips).
            }
            catch (Exception ex)
            {
            }

            // Translations
            try
            {
                // A fresh translator is created here even if translate already made one; the whole
                // form, title included, is then translated.
                trans = new translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
            }

            try
            {
                // The property is read and its value is discarded; any exception it raises is
                // ignored.
                _ = MiteTiaDataFolder;
            }
            catch (Exception ex)
            {
            }

            // Make sure Bluetooth is on
            try
            {
                // Both messages are shown in English; they are not passed through translate.
                if (BTClass.RadioIsOff())
                {
                    if (BTClass.TurnRadioOn())
                        Interaction.MsgBox("Bluetooth was switched off on this computer. It has been switched on.", MsgBoxStyle.Information, "Bluetooth");
                    else
                        Interaction.MsgBox("Bluetooth is switched off on this computer and could not be switched on. Please switch it on in the Windows settings.", MsgBoxStyle.Exclamation, "Bluetooth");
                }
            }
            catch (Exception ex)
            {
            }

            // Fill the list with the known devices right away
            try
            {
                BTClass.Paired_Devices();
            }
            catch (Exception ex)
            {
            }

            // Logoff/disconnect action
            try
            {
                // The order of these entries matters: Connect_Click stores the selected index, not
                // the translated text, so 0, 1 and 2 must stay Nothing, Disconnect and Logoff.
                string action = "";
                action = "Nothing";
                translate(ref action);
                ActionBox.Items.Add(action);
                action = "Disconnect Session";
                translate(ref action);
                ActionBox.Items.Add(action);
                action = "Logoff Session";
                translate(ref action);
                ActionBox.Items.Add(action);
                // Defaults to Nothing, which Connect_Click stores as action "0".
                ActionBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
            }

            // Debug mode can store without a working connection
            try
            {
                // Lets a record be stored without a working device.
                if (debug)
                    Connect.Enabled = true;
            }
            catch (Exception ex)
            {
            }
        }

        // Device scans run in the background.
        // Note that the callback runs on a background thread. Controls must not be handled there!
        private void BTClass_GotDevices(ref BtDevice[] DetectedDevices)
        {
            // Without a window handle BeginInvoke cannot post, so the call is dropped once the
            // form is gone or before it exists. A call off the UI thread is posted asynchronously;
            // on the UI thread it runs directly.
            try
            {
                if (IsHandleCreated == false | IsDisposed == true)
                    return;
                if (this.InvokeRequired)
                {
                    // A ref parameter cannot be captured by a lambda, so the array reference is
                    // copied into a local first.
                    var devices = DetectedDevices;
                    BeginInvoke((Action)(() => ShowDevices(devices)));
                }
                else
                {
                    ShowDevices(DetectedDevices);
                }
            }
            catch (Exception ex)
            {
            }
        }

        // Shows the combined list of paired, scanned and previously scanned devices
        private void ShowDevices(BtDevice[] DetectedDevices)
        {
            // Rebuilds the list from three sources in priority order: paired, this batch, then
            // CurrentDevices. The first object seen for a key wins, and null or unusable entries
            // are skipped. For example, a key that is both paired and just detected is shown, and
            // cached, as the paired object. The selection is restored by key afterwards.
            try
            {
                if (DetectedDevices == null)
                    DetectedDevices = new BtDevice[] { };
                // Keep whatever was selected, devices that appear or disappear in between do not get selected
                var previouslySelected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Clearing the items drops the selection, so the selected keys are collected
                // first.
                foreach (var item in btdevices.SelectedItems)
                {
                    if (item is BtDevice d)
                        previouslySelected.Add(d.Key);
                }

                // BeginUpdate suppresses redrawing during the rebuild; the finally guarantees
                // EndUpdate even if adding items throws.
                btdevices.BeginUpdate();
                try
                {
                    btdevices.Items.Clear();
                    var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var lists = new BtDevice[][] { BTClass.CurrentPairedDevices, DetectedDevices, BTClass.CurrentDevices };
                    foreach (var list in lists)
                    {
                        if (list == null)
                            continue;
                        foreach (var d in list)
                        {
                            // shown.Add returns false for a key already listed, which removes
                            // duplicates across the three sources.
                            if (d == null || d.Usable == false || shown.Add(d.Key) == false)
                                continue;
                            btdevices.Items.Add(d);
                            AllDevices[d.Key] = d;
                        }
                    }

                    // Devices that were not selected before the rebuild, including new ones, stay
                    // unselected.
                    for (int i = 0, loopTo = btdevices.Items.Count - 1; i <= loopTo; i++)
                    {
                        // The cast holds because only BtDevice objects were added above.
                        if (previouslySelected.Contains(((BtDevice)btdevices.Items[i]).Key))
                            btdevices.SetSelected(i, true);
                    }
                }
                finally
                {
                    btdevices.EndUpdate();
                }
            }
            catch (Exception ex)
            {
            }

            // Outside the try, so the buttons are recalculated even if the rebuild failed.
            UpdateButtons();
        }

        // The devices selected in the list
        private List<BtDevice> SelectedBtDevices()
        {
            // Returns the selected devices in list order, skips any non-device item and returns an
            // empty list on error.
            var result = new List<BtDevice>();
            try
            {
                foreach (var item in btdevices.SelectedItems)
                {
                    if (item is BtDevice d)
                        result.Add(d);
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        // Buttons: Pairing is needed for the selected classic Bluetooth device(s) when they are not paired yet, connecting for all selected devices
        private void UpdateButtons()
        {
            // Pair is enabled only for exactly one selected classic device that is not paired, and
            // only with presence mode off. Link is enabled for any selection in presence mode, or,
            // with presence off, only when every selected device is classic and paired. For
            // example, with presence off, one unpaired phone gives Pair on and Link off. Two
            // paired phones give Pair off and Link on. One LE tag gives both off.
            try
            {
                var selected = SelectedBtDevices();
                bool presence = presencemode.Checked;
                // Pairing and the PIN belong to one classic Bluetooth device (Bluetooth LE needs none of this)
                BtDevice one = selected.Count == 1 ? selected[0] : null;
                // btdevices is disabled while a scan, pairing or probe runs, which keeps Pair off
                // during those operations.
                bool needsPairing = btdevices.Enabled && presence == false && one is object && one.IsLowEnergy == false && one.Paired == false;
                pair.Enabled = needsPairing;
                PairingPin.Enabled = needsPairing;
                bool canConnect = false;
                if (selected.Count > 0)
                {
                    if (presence)
                        canConnect = true; // presence-only needs no connection
                    else
                        canConnect = selected.All(d => d.IsLowEnergy == false && d.Paired);
                }

                if (debug)
                    canConnect = true;
                // Even in debug mode Link stays off while the list is disabled by a background
                // operation.
                Connect.Enabled = canConnect && btdevices.Enabled;
                // Selected device names in the name field, for information
                var names = new List<string>();
                foreach (var d in selected)
                    names.Add(string.IsNullOrEmpty(d.DeviceName) == false ? d.DeviceName : d.ToString());
                // Shows the comma-joined names of all selected devices, with ToString as the
                // fallback; Connect_Click later stores this text as "devicename".
                devicename.Text = string.Join(", ", names);
                SelectedDevice = one;
            }
            catch (Exception ex)
            {
            }
        }

        private void presencemode_CheckedChanged(object sender, EventArgs e)
        {
            // The mode changes which of Pair and Link apply, so the buttons are recalculated.
            UpdateButtons();
        }

        /// <summary>
        /// Used before a scan: locks the scan button, the list and the pairing controls and clears
        /// the pairing PIN. Link is handled by the caller.
        /// </summary>
        private void disableall()
        {
            try
            {
                DoEnum.Enabled = false;
                btdevices.Enabled = false;
                pair.Enabled = false;
                PairingPin.Text = "";
                PairingPin.Enabled = false;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Unlocks only the scan button and the list; Pair, PIN and Link are left for UpdateButtons
        /// to decide.
        /// </summary>
        private void enableall()
        {
            try
            {
                DoEnum.Enabled = true;
                btdevices.Enabled = true;
            }
            catch (Exception ex)
            {
            }
        }

        // Search other Bluetooth devices
        private void DoEnum_Click(object sender, EventArgs e)
        {
            try
            {
                // Ignores clicks while a scan is already running, since disableall turns the
                // button off until ScanFinished.
                if (DoEnum.Enabled == true)
                {
                    disableall();
                    Connect.Enabled = false;
                    UseWaitCursor = true;
                    // Cleared so that ScanFinished and ShowDevices see only this scan's results.
                    BTClass.CurrentDevices = new BtDevice[] { };
                    // EnumDevs runs off the UI thread; afterwards ScanFinished is posted back only
                    // if the form still has a handle, so closing the form mid-scan posts nothing.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            BTClass.EnumDevs();
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (IsHandleCreated == true & IsDisposed == false)
                                BeginInvoke((Action)(() => ScanFinished()));
                        }
                        catch (Exception ex)
                        {
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Covers only the synchronous setup; exceptions inside the task are caught there
                // and never reach this block.
                UseWaitCursor = false;
                enableall();
            }
        }

        private void ScanFinished()
        {
            try
            {
                UseWaitCursor = false;
                // The list is rebuilt first, then the controls are unlocked and the buttons
                // recalculated against the new list.
                ShowDevices(BTClass.CurrentDevices);
                enableall();
                UpdateButtons();
                // The list may still show paired devices even when this message appears, since
                // only the scan result is checked.
                if (BTClass.CurrentDevices == null || BTClass.CurrentDevices.Length == 0)
                    Interaction.MsgBox("No Bluetooth devices were found. Make sure Bluetooth is switched on and the device is visible (discoverable).", MsgBoxStyle.Information, "Bluetooth");
            }
            catch (Exception ex)
            {
            }
        }

        private void cleardeviceproperties()
        {
            try
            {
                devicename.Text = "";
                try
                {
                    SelectedDevice = null;
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void btdevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // A new selection discards the previous device's name, SelectedDevice and any
                // half-built record.
                cleardeviceproperties();
                Userdata = new Dictionary<string, object>();
                // The PIN is cleared only while the list is enabled, that is, not during a scan or
                // pairing.
                if (btdevices.Enabled == true)
                {
                    PairingPin.Text = "";
                }

                UpdateButtons();
            }
            catch (Exception ex)
            {
            }
        }

        // Connect to the selected device(s), encrypt the settings with AES and store them.
        private void Connect_Click(object sender, EventArgs e)
        {
            // Disabled first so that a second click cannot start another store. Each early return
            // below re-enables it; after a store attempt it stays disabled.
            Connect.Enabled = false;
            try
            {
                // The empty GUID stays the value in presence mode, where no service is stored.
                var service = new Guid();
                // Fixed text that is part of both encryption passwords below.
                string key = "SelravioMiteTia123";
                string uname = username.Text.Trim();
                string udom = domain.Text.Trim();
                string encPass = "";
                // Trimmed values are written back, so the fields show exactly what gets compared
                // and encrypted.
                pass1.Text = pass1.Text.Trim();
                pin1.Text = pin1.Text.Trim();
                pass2.Text = pass2.Text.Trim();
                pin2.Text = pin2.Text.Trim();
                if (uname.Contains(@"\"))
                {

                    udom = uname.Split('\\')[0].Trim();
                    uname = uname.Split('\\')[1].Trim();
                }

                if (uname != "")
                {
                    if (pass1.Text != pass2.Text)
                    {
                        Interaction.MsgBox("The passwords do not match.", MsgBoxStyle.Critical, "Problem");
                        Connect.Enabled = true;
                        return;
                    }

                    if (pin1.Text != pin2.Text)
                    {
                        Interaction.MsgBox("The PINs do not match.", MsgBoxStyle.Critical, "Problem");
                        Connect.Enabled = true;
                        return;
                    }
                    // Catch a wrong password here rather than at the logon screen
                    if (pass1.Text != "" && CredentialsValid(uname, udom, pass1.Text) == false)
                    {
                        if (Interaction.MsgBox("The password could not be verified for this user (wrong password, or the domain controller is not reachable). Store it anyway?", MsgBoxStyle.YesNo | MsgBoxStyle.Critical | MsgBoxStyle.Question, "Problem") != MsgBoxResult.Yes)
                        {
                            Connect.Enabled = true;
                            return;
                        }
                    }

                    string address = "";
                    var deviceList = SelectedBtDevices();
                    bool presence = presencemode.Checked;
                    var addressList = new List<string>();
                    // Devices are later stored joined by commas, so a key containing a comma is
                    // refused. Keys are also deduplicated case-insensitively.
                    foreach (var dev in deviceList)
                    {
                        // The device list is stored comma separated; a comma in a key would break it
                        if (dev.Key.Contains(","))
                        {
                            Interaction.MsgBox("The device name \"" + dev.DeviceName + "\" contains a comma and can not be used. Rename the device or choose another one.", MsgBoxStyle.Critical, "Problem");
                            Connect.Enabled = true;
                            return;
                        }
                        // No duplicate entries
                        if (addressList.Contains(dev.Key, StringComparer.OrdinalIgnoreCase) == false)
                            addressList.Add(dev.Key);
                    }
                    // The device used for connecting: the first classic Bluetooth one
                    var coreDevice = deviceList.FirstOrDefault(d => d.IsLowEnergy == false);
                    if (coreDevice is object)
                        address = coreDevice.Address;
                    else if (addressList.Count > 0)
                        address = addressList[0];
                    // Devices with a changing address are recognised by their name only
                    if (addressList.Any(k => k.StartsWith("N:", StringComparison.OrdinalIgnoreCase)))
                    {
                        string namedList = "Some selected devices change their address and are recognised by their name only:\r\n";
                        namedList += string.Join(", ", addressList.Where(k => k.StartsWith("N:", StringComparison.OrdinalIgnoreCase)).Select(k => k.Substring(2)));
                        namedList += "\r\n\r\nAny other device with the same name will be accepted as well. Use a unique device name.\r\n\r\nContinue?";
                        if (Interaction.MsgBox(namedList, MsgBoxStyle.YesNo | MsgBoxStyle.Critical | MsgBoxStyle.Question, "Bluetooth") != MsgBoxResult.Yes)
                        {
                            Connect.Enabled = true;
                            return;
                        }
                    }

                    // Asks before storing a password in presence mode with no PIN; with no
                    // password there is nothing to warn about.
                    if (presence && pin1.Text == "" && pass1.Text != "" && Interaction.MsgBox("Presence only without a PIN: anyone who knows the user name can log on while one of the devices is near.\r\n\r\nContinue without a PIN?", MsgBoxStyle.YesNo | MsgBoxStyle.Critical | MsgBoxStyle.Question, "Bluetooth") != MsgBoxResult.Yes)
                    {
                        Connect.Enabled = true;
                        return;
                    }
                    // Bluetooth LE devices can only be used in presence mode (no connecting)
                    if (presence == false && deviceList.Any(d => d.IsLowEnergy))
                    {
                        Interaction.MsgBox("Bluetooth LE devices (tags, sensors) can only be used with \"Presence only\".", MsgBoxStyle.Critical, "Problem");
                        Connect.Enabled = true;
                        return;
                    }

                    if (address == null)
                        address = "";

                    if (address != "")
                    {
                        // An empty or "." domain becomes the machine name, and that name is what
                        // gets stored.
                        if (udom == "." | udom == "")
                            udom = Environment.MachineName.Trim();
                        bool keep = true; // whether to store the connection
                        string notFoundName = "";
                        if (debug == false)
                        {
                            UseWaitCursor = true;
                            // The list's state is remembered so the finally restores it exactly;
                            // the scan button and mode box are simply re-enabled.
                            bool wasEnabled = btdevices.Enabled;
                            btdevices.Enabled = false;
                            DoEnum.Enabled = false;
                            presencemode.Enabled = false;
                            try
                            {
                                try
                                {
                                    var foundService = new Guid();
                                    string missing = "";
                                    // Read once on the UI thread and captured by each presence
                                    // check.
                                    int wait = BT.PresenceWaitSeconds();
                                    // The task writes only to the captured locals missing and
                                    // foundService; the UI thread reads them after the task has
                                    // finished.
                                    var probe = System.Threading.Tasks.Task.Run(() =>
                                    {
                                        if (presence)
                                        {
                                            // Every selected device is looked for at the same time
                                            var checks = new List<System.Threading.Tasks.Task<bool>>();
                                            // One task per device, each with its own BT instance,
                                            // so all devices are looked for at the same time for
                                            // up to wait seconds. devKey is copied per iteration
                                            // so that each task keeps its own key.
                                            foreach (var dev in deviceList)
                                            {
                                                string devKey = dev.Key;
                                                checks.Add(System.Threading.Tasks.Task.Run(() =>
                                                {
                                                    var bt = new BT();
                                                    string seen = "";
                                                    return bt.AnyDevicePresent(new string[] { devKey }, wait, ref seen);
                                                }));
                                            }

                                            System.Threading.Tasks.Task.WaitAll(checks.ToArray());
                                            // Every selected device must be found here; the first
                                            // one, in list order, whose check failed is reported.
                                            for (int i = 0, loopTo = deviceList.Count - 1; i <= loopTo; i++)
                                            {
                                                if (checks[i].Result == false)
                                                {
                                                    missing = string.IsNullOrEmpty(deviceList[i].DeviceName) == false ? deviceList[i].DeviceName + " (" + deviceList[i].ToString() + ")" : deviceList[i].ToString();
                                                    return;
                                                }
                                            }

                                            return;
                                        }

                                        // Connect to every selected device; remember the service GUID of the main one
                                        foreach (var dev in deviceList)
                                        {
                                            var connectedService = new Guid();
                                            BtConnection connection = null;
                                            if (BTClass.Connect(dev.Address, ref connectedService, ref connection) == false)
                                            {
                                                missing = string.IsNullOrEmpty(dev.DeviceName) == false ? dev.DeviceName + " (" + dev.ToString() + ")" : dev.ToString();
                                                return;
                                            }

                                            if (object.ReferenceEquals(dev, coreDevice))
                                                foundService = connectedService;
                                        }
                                    });
                                    // Polls every 50 ms and pumps messages so the window stays
                                    // responsive while the list, scan button, mode box and Link
                                    // stay disabled.
                                    while (!probe.Wait(50))
                                        Application.DoEvents();
                                    if (missing != "")
                                    {
                                        keep = false;
                                        notFoundName = missing;
                                    }
                                    else if (presence == false)
                                    {
                                        service = foundService;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure inside the task surfaces through Wait; its message
                                    // stands in for the device name in the prompt below.
                                    keep = false;
                                    notFoundName = ex.Message;
                                }
                            }
                            finally
                            {
                                UseWaitCursor = false;
                                btdevices.Enabled = wasEnabled;
                                DoEnum.Enabled = true;
                                presencemode.Enabled = true;
                            }
                        }

                        // In presence mode the user may store anyway; in connect mode a failure
                        // discards the service GUID and stores nothing.
                        if (keep == false && presence)
                        {
                            keep = Interaction.MsgBox("The device " + notFoundName + " was not found just now. Make sure it is switched on and near this computer.\r\n\r\nStore it anyway?", MsgBoxStyle.YesNo | MsgBoxStyle.Critical | MsgBoxStyle.Question, "Bluetooth") == MsgBoxResult.Yes;
                            if (keep == false)
                                Connect.Enabled = true;
                        }
                        else if (keep == false)
                        {
                            service = new Guid();
                            Connect.Enabled = true;
                            Interaction.MsgBox("No connection to " + notFoundName + ". Is Bluetooth on the device enabled?", MsgBoxStyle.Critical, "Problem");
                        }

                        if (keep)
                        {
                            string action = "0000";
                            // The record can hold user, domain, deviceaddress, devices, presence,
                            // devicename, service, pairingpin, encpass and action; the optional
                            // keys are added only when they have a value.
                            Userdata = new Dictionary<string, object>();
                            Userdata.Add("user", uname);
                            if (udom != "")
                                Userdata.Add("domain", udom);
                            Userdata.Add("deviceaddress", address.Trim());
                            // All selected devices (the main one is also in the list)
                            Userdata.Add("devices", string.Join(",", addressList));
                            // How the device is recognised at logon:
                            // 0 = connect to the device, 1 = presence only.
                            Userdata.Add("presence", presence ? "1" : "0");
                            // Display name of the device
                            if (devicename.Text.Trim() != "")
                                Userdata.Add("devicename", devicename.Text.Trim());
                            // The service GUID of the connected device
                            try
                            {
                                // Added only in connect mode; Json.NET writes the Guid as a
                                // string.
                                if (presence == false)
                                    Userdata.Add("service", service);
                            }
                            catch (Exception ex)
                            {
                            }

                            if (PairingPin.Text != "")
                                Userdata.Add("pairingpin", PairingPin.Text.Trim());
                            try
                            {
                                // An empty PIN falls back to "0000", so the PIN part of the
                                // password below is never empty. Only the password decides whether
                                // encpass is written.
                                string pin;
                                pin = pin1.Text;
                                if (pin == null)
                                    pin = "0000";
                                if (pin == "")
                                    pin = "0000";
                                // The password is encrypted with the PIN and the device address
                                if (pin != "" & pass1.Text != "")
                                {
                                    // The password is the PIN, then the trimmed, lower-cased
                                    // address, then the fixed key. For example, no PIN and address
                                    // "AA:BB" give "0000aa:bb" followed by the key.
                                    encPass = PlainHelper.AES_Encrypt(pass1.Text, pin + address.Trim().ToLower() + key, false);
                                    if (encPass != null && encPass != "")
                                        Userdata.Add("encpass", encPass);
                                }
                            }
                            catch (Exception ex)
                            {
                            }

                            // Only index 1 or 2 is stored as given; 0 or no selection (-1) is
                            // stored as "0".
                            action = "0";
                            string selectedAction = Convert.ToString(ActionBox.SelectedIndex);
                            if (selectedAction == "1" | selectedAction == "2")
                                action = selectedAction;
                            Userdata.Add("action", action);
                            string name = "";
                            string json = "";
                            Information.Err().Clear();
                            // The whole record is serialized and then encrypted with the fixed key
                            // repeated twice as the password.
                            json = JsonConvert.SerializeObject(Userdata);
                            if (json != null)
                            {
                                if (json != "")
                                {
                                    string encrypted = "";
                                    encrypted = PlainHelper.AES_Encrypt(json, key + key, false);
                                    if (encrypted != null)
                                    {
                                        if (encrypted != "")
                                        {
                                            // The file name is "user", or "user@domain" when the
                                            // domain is set and not "."; for example "alice" and
                                            // "CORP" give "alice@CORP".
                                            name = uname;
                                            if (udom == null)
                                                udom = "";
                                            if (udom.Trim() == ".")
                                                udom = "";
                                            if (udom.Trim() != "")
                                                name = name + "@" + udom;
                                            // The name must not contain characters that are not allowed in a file name
                                            name = SafeFileName(name);
                                            tokenUser = uname;
                                            tokenDomain = udom;
                                            SaveToken(encrypted, name);
                                        }
                                        else
                                        {
                                            Interaction.MsgBox("Nothing to store", MsgBoxStyle.Critical, "Problem");
                                        }
                                    }
                                    else
                                    {
                                        Interaction.MsgBox("Nothing to store", MsgBoxStyle.Critical, "Problem");
                                    }
                                }
                                else
                                {
                                    Interaction.MsgBox("Nothing to store", MsgBoxStyle.Critical, "Problem");
                                }
                            }
                            else
                            {
                                Interaction.MsgBox("Nothing to store", MsgBoxStyle.Critical, "Problem");
                            }

                            // Link stays disabled after a store attempt, including the "Nothing to
                            // store" cases.
                            Connect.Enabled = false;
                        }
                    }
                    else
                    {
                        Interaction.MsgBox("BT Address not set", MsgBoxStyle.Critical, "Problem");
                    }
                }
                else
                {
                    Interaction.MsgBox("Username not set", MsgBoxStyle.Critical, "Problem");
                    Connect.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Connect.Enabled = true;
                Interaction.MsgBox("Error: " + ex.Message, MsgBoxStyle.Critical, "Problem");
            }
        }

        /// <summary>
        /// An empty or "." domain is checked against the local machine name; any exception counts
        /// as invalid, so callers treat it as unverified.
        /// </summary>
        private bool CredentialsValid(string uname, string udom, string password)
        {
            try
            {
                string dom = udom;
                if (dom == null)
                    dom = "";
                if (dom.Trim() == "" || dom.Trim() == ".")
                    dom = Environment.MachineName;
                return DortaLia.AuthHelper.ValidateUser(uname, password, dom);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        // Characters that are not allowed in a file name are replaced
        private static string SafeFileName(string name)
        {
            // Replaces each character that Path.GetInvalidFileNameChars lists with '_' and trims
            // the result: "a:b" becomes "a_b", and null becomes "".
            if (name == null)
                return "";
            var sb = new System.Text.StringBuilder(name.Length);
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char ch in name)
            {
                if (Array.IndexOf(invalid, ch) >= 0)
                    sb.Append('_');
                else
                    sb.Append(ch);
            }

            return sb.ToString().Trim();
        }

        // Check the credentials - no password or PIN changes are made here
        private void validatecredentials_Click(object sender, EventArgs e)
        {
            // Parses the user name the same way Connect_Click does but compares trimmed copies
            // without writing them back. The PINs are only checked for a match, and nothing is
            // stored.
            try
            {
                string uname = username.Text.Trim();
                string udom = domain.Text.Trim();
                if (uname.Contains(@"\"))
                {
                    udom = uname.Split('\\')[0].Trim();
                    uname = uname.Split('\\')[1].Trim();
                }

                if (uname == "")
                {
                    Interaction.MsgBox("Username not set", MsgBoxStyle.Critical, "Problem");
                    return;
                }

                if (pass1.Text.Trim() == "")
                {
                    Interaction.MsgBox("Please enter the password.", MsgBoxStyle.Critical, "Problem");
                    return;
                }

                if (pass1.Text.Trim() != pass2.Text.Trim())
                {
                    Interaction.MsgBox("The passwords do not match.", MsgBoxStyle.Critical, "Problem");
                    return;
                }

                if (pin1.Text.Trim() != pin2.Text.Trim())
                {
                    Interaction.MsgBox("The PINs do not match.", MsgBoxStyle.Critical, "Problem");
                    return;
                }

                // The check runs on the UI thread, so the window does not respond until it
                // returns.
                UseWaitCursor = true;
                bool ok = CredentialsValid(uname, udom, pass1.Text.Trim());
                UseWaitCursor = false;
                if (ok)
                    Interaction.MsgBox("Validated credentials OK", MsgBoxStyle.Information, "Success");
                else
                    Interaction.MsgBox("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
            }
            catch (Exception ex)
            {
                UseWaitCursor = false;
                Interaction.MsgBox("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
            }
        }

        // Pair with the selected device in the background; the UI thread only updates it once pairing has ended.
        private void pair_Click(object sender, EventArgs e)
        {
            try
            {
                pair.Enabled = false;
                PairingPin.Enabled = false;
                // The PIN and address are read here on the UI thread because the task must not
                // touch controls. SelectedItem is the first selected item, and Pair is enabled
                // only for a single selection.
                string pin = PairingPin.Text;
                string address = ((BtDevice)btdevices.SelectedItem).Address;
                btdevices.Enabled = false;
                DoEnum.Enabled = false;
                UseWaitCursor = true;
                // Pairing runs off the UI thread; its result is posted to PairFinished only if the
                // form still has a handle.
                System.Threading.Tasks.Task.Run(() =>
                {
                    bool ok = false;
                    try
                    {
                        ok = BTClass.PairDevice(address, pin);
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                    }

                    try
                    {
                        if (IsHandleCreated == true & IsDisposed == false)
                            BeginInvoke((Action)(() => PairFinished(ok)));
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached, for example, when nothing is selected and the cast result is null; the
                // controls are unlocked again.
                Connect.Enabled = false;
                pair.Enabled = true;
                PairingPin.Enabled = true;
                btdevices.Enabled = true;
                DoEnum.Enabled = true;
                UseWaitCursor = false;
            }
        }

        private void PairFinished(bool ok)
        {
            try
            {
                UseWaitCursor = false;
                btdevices.Enabled = true;
                DoEnum.Enabled = true;
                if (ok)
                {
                    // On success the selected devices are marked paired in memory rather than
                    // rescanned; UpdateButtons then turns Pair off and may enable Link.
                    foreach (var d in SelectedBtDevices())
                        d.Paired = true;
                    UpdateButtons();
                }
                else
                {
                    // On failure the PIN box and Pair are re-enabled so the user can retry right
                    // away.
                    Connect.Enabled = false;
                    pair.Enabled = true;
                    PairingPin.Enabled = true;
                    Interaction.MsgBox("Pairing did not work. Make sure Bluetooth is on and the device is visible, confirm the pairing on the device, and try again.", MsgBoxStyle.Exclamation, "Bluetooth");
                }
            }
            catch (Exception ex)
            {
            }
        }

        // --------- tooltips ---------

        private readonly ToolTip deviceTip = new ToolTip();
        /// <summary>
        /// Index of the item whose text the list tooltip currently shows, or -1 for none; it keeps
        /// the same text from being set again on every mouse move.
        /// </summary>
        private int deviceTipIndex = -1;

        // Tooltips are set up here rather than in the designer, so they are easy to change and test.
        // They are set when the window is shown, once it has its final size.
        private void Bluetooth2FA_ShownTips(object sender, EventArgs e)
        {
            try
            {
                // These tooltip texts are in English and are not passed through translate.
                deviceTip.SetToolTip(pair, "Pairing is needed once per device: at logon MiteTia checks that it can connect to the device,\r\nand phones only accept such connections from a paired computer.\r\nA device that is already paired does not need it (the button is then disabled).\r\nNot needed with \"Presence only\".");
                deviceTip.SetToolTip(presencemode, "Presence only: the logon only checks that one of the selected devices is near.\r\nNo pairing and no connection needed - works with phones, key-ring tags, thermometers\r\nand other Bluetooth and Bluetooth LE devices. Select several devices with Ctrl:\r\none of them is enough.");
                deviceTip.SetToolTip(DoEnum, "Searches Bluetooth and Bluetooth LE devices for about 10-30 seconds.\r\nOnly devices that are visible are found: open the Bluetooth settings on a phone\r\nwhile scanning. Tags and sensors are found while they send.");
                // The device list shows a tooltip of its own, updated on mouse move
                deviceTip.SetToolTip(btdevices, "");
                deviceTip.SetToolTip(PairingPin, "Optional pairing PIN. Leave it empty if the device shows a code to confirm,\r\nor if it uses 0000 or 1234 (both are tried).");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Wired in the designer; it does nothing.
        /// </summary>
        private void PairingPin_TextChanged(object sender, EventArgs e)
        {
        }

        // One tooltip for the whole device list: the one of the device under the mouse
        // (one tooltip per item would have to be created for every device).
        private void btdevices_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                // IndexFromPoint returns -1 when the mouse is not over an item, which leaves the
                // text empty.
                int index = btdevices.IndexFromPoint(e.Location);
                if (index == deviceTipIndex)
                    return;
                deviceTipIndex = index;
                string text = "";
                if (index >= 0 && index < btdevices.Items.Count)
                    text = DeviceTipFor(btdevices.Items[index] as BtDevice);
                deviceTip.SetToolTip(btdevices, text);
            }
            catch (Exception ex)
            {
            }
        }

        private void btdevices_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                // Reset so that coming back over the same item shows its text again.
                deviceTipIndex = -1;
                deviceTip.SetToolTip(btdevices, "");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds an optional name line followed by the address and the kind: a paired phone gives
        /// "Phone", a line break, then "AA:BB (Bluetooth, paired)".
        /// </summary>
        private string DeviceTipFor(BtDevice d)
        {
            if (d == null)
                return "";
            string name = d.DeviceName;
            // Classic devices with no name yet
            if (name.Trim() == "" && d.IsLowEnergy == false)
                name = DeviceNameFor(d.Address);
            string kind = d.IsLowEnergy ? "Bluetooth LE" + (d.AddressChanges ? ", changing address - recognised by its name" : "") : "Bluetooth" + (d.Paired ? ", paired" : ", not paired");
            return (name.Trim() != "" ? name.Trim() + "\r\n" : "") + d.Address + " (" + kind + ")";
        }

        // All known names for a device address: the device class first, then the list that is already shown.
        private string DeviceNameFor(string address)
        {
            // Tries the BTClass indexer first, then the AllDevices cache, which finds an entry
            // only where a device's Key equals this address. Errors give "", and the result is
            // trimmed and never null.
            string name = "";
            try
            {
                name = BTClass[address];
            }
            catch (Exception ex)
            {
                name = "";
            }

            try
            {
                if (name == null || name.Trim() == "")
                {
                    if (AllDevices.ContainsKey(address))
                        name = AllDevices[address].DeviceName;
                }
            }
            catch (Exception ex)
            {
            }

            return (name ?? "").Trim();
        }
    }
}
