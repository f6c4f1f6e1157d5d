/*
 * Holds part of a partial provider class that works out where its local data subfolders live,
 * reads on/off settings from the registry, and checks a sign-in against a stored, encrypted device
 * token. Validate_Bluetooth drives most of the flow. It locates the ZenraRen folder through
 * GetBluetoothFolder, may first copy remote token files into place, finds the token file for the
 * given user, decrypts it into a string dictionary and recovers a password using the PIN and
 * device address. It then asks the ZenraRen.BT type whether the token's devices are found, and
 * records the outcome in the registry. OnlyOneLocalUser counts enabled local accounts and keeps
 * the answer in a five-minute cache. Launch2FA loads a form from an assembly whose path is read
 * from the registry, restoring that assembly from a ".bak" copy when needed.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json; // for JsonConvert
using System.Windows.Forms;
using System.ServiceProcess;
using System.DirectoryServices.AccountManagement;
using System.Management;           // <-- For WMI queries
using NorriZo;

namespace DortaLia
{
        internal partial class provider
        {
            /// <summary>
            /// Returns the "wwp" subfolder of the shared data folder, with a trailing backslash,
            /// and creates the data folder and the subfolder on disk if they are missing. For a
            /// data folder of "C:\Data" the result is "C:\Data\wwp\".
            /// </summary>
            [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    [System.Security.SecurityCritical]
    public string GetWWPFolder()
    {
        // An empty string is the failure value. It is returned when the data folder is null, blank
        // or has no backslash, and when any step throws, because the catch below swallows the
        // error and leaves this value in place.
        string folderPath = "";
        try
        {
            string dataFolder = provider.MiteTiaDataFolder;

            // Requiring a backslash rejects values that cannot be a full Windows path, so no
            // folder is created relative to the current directory.
            if (dataFolder != null && dataFolder.Trim() != "" && dataFolder.Contains("\\"))
            {
                // The parent folder is created before the subfolder is appended. CreateDirectory
                // would also create missing parents, so this order only makes each level explicit.
                if (!Directory.Exists(dataFolder))
                    Directory.CreateDirectory(dataFolder);

                if (!dataFolder.EndsWith("\\"))
                    dataFolder += "\\";

                // The separator was ensured just above, so the subfolder name is appended
                // directly.
                dataFolder += "wwp\\";
                if (!Directory.Exists(dataFolder))
                    Directory.CreateDirectory(dataFolder);

                if (!dataFolder.EndsWith("\\"))
                    dataFolder += "\\";

                folderPath = dataFolder;
            }
        }
        catch (Exception ex)
        {
        }

        // Callers should check for an empty string before they build file paths from this result.
        return folderPath;
    }

    // Check HKLM\Software\MiteTia\Config\UseWWP - if set to 1 - function returns true
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    [System.Security.SecurityCritical]
    public bool UseWWPassKerberos()
    {
        bool useIt = false;
        try
        {
            string useWWP = "";

            // Reads a string registry value through PlainHelper. A null result, whitespace around
            // the "1" (" 1 " still counts) and any exception are all handled, and only the exact
            // trimmed text "1" turns the setting on.
            useWWP = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\UseWWP");
            if (useWWP == null)
                useWWP = "";

            if (useWWP.Trim() == "1")
                useIt = true;
        }
        catch (Exception ex)
        {
        }

        // Returns false when the value is missing, unreadable or set to anything other than "1".
        return useIt;
    }

    /// <summary>
    /// Works like GetWWPFolder but for the "ZenraRen" subfolder. It returns a path ending in a
    /// backslash, or an empty string on failure. Validate_Bluetooth depends on it to find the token
    /// files.
    /// </summary>
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    [System.Security.SecurityCritical]
    private string GetBluetoothFolder()
    {
        string folderPath = "";
        try
        {
            string dataFolder = provider.MiteTiaDataFolder;

            if (dataFolder != null && dataFolder.Trim() != "" && dataFolder.Contains("\\"))
            {
                if (!Directory.Exists(dataFolder))
                    Directory.CreateDirectory(dataFolder);

                if (!dataFolder.EndsWith("\\"))
                    dataFolder += "\\";

                dataFolder += "ZenraRen\\";
                if (!Directory.Exists(dataFolder))
                    Directory.CreateDirectory(dataFolder);

                if (!dataFolder.EndsWith("\\"))
                    dataFolder += "\\";

                folderPath = dataFolder;
            }
        }
        catch (Exception ex)
        {
        }
        // An empty result makes the caller's Directory.Exists check fail, so Validate_Bluetooth
        // logs that the folder does not exist.
        return folderPath;
    }

    /// <summary>
    /// Reports whether the machine has at most one enabled local account. A domain-joined machine
    /// counts as false. The answer is cached for 300 seconds as "1" or "0" under the key
    /// "OnlyOneLocalUser". A failed WMI query returns false without being cached, so the next call
    /// tries the query again.
    /// </summary>
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    [System.Security.SecurityCritical]
    public static bool OnlyOneLocalUser()
    {
        try
        {
            // Check cache first (5 minutes)
            string cached = Conversions.ToString(cacher.get_Second_Cacher("OnlyOneLocalUser", 300));
            // Any cached value other than "1" or "0", including an empty or missing entry, falls
            // through to a fresh check. A failure reading the cache does the same.
            if (cached == "1")
                return true;
            if (cached == "0")
                return false;
        }
        catch (Exception ex)
        {
        }

        // Not cached - perform actual check
        bool hasOnlyOneUser = false;

        // Ignore if domain joined
        bool isDomainJoined = false;
        try
        {
            // If the domain check throws, the machine is treated as not joined and the local
            // account count decides the result.
            isDomainJoined = TokenSerialManager.IsDomainMember();
        }
        catch (Exception ex)
        {
        }
        // A domain-joined result of false still reaches the caching step below, so later calls
        // within five minutes skip the domain check.
        if (isDomainJoined)
        {
            hasOnlyOneUser = false;
        }
        else
        {
            int localUserCount = 0;
            bool queryWorked = false;

            try
            {
                // The WQL filter restricts the results to local accounts. The loop below checks
                // LocalAccount again and also leaves out disabled accounts.
                var query = new SelectQuery(
                    "Win32_UserAccount",
                    "LocalAccount=True"
                );

                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject user in searcher.Get())
                    {
                        // The VB comparison helpers compare WMI property values held as objects
                        // against true and false. Only accounts that are local and not disabled
                        // raise the count.
                        if (Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(user["LocalAccount"], true, false)) && Conversions.ToBoolean(Operators.ConditionalCompareObjectEqual(user["Disabled"], false, false)))
                        {
                            // The checked addition throws on overflow. The catch then leaves
                            // queryWorked false.
                            localUserCount = checked(localUserCount + 1);
                        }
                    }
                }
                // This is reached only when the enumeration finished without throwing. A partial
                // count from a failed query therefore never becomes a result.
                queryWorked = true;
            }
            catch (Exception ex)
            {
            }

            // Only cache if the query actually worked
            hasOnlyOneUser = queryWorked && (localUserCount < 2);
            // A count of 0 or 1 gives true. For example, an Administrator account that is disabled
            // plus one enabled user gives a count of 1, so the result is true. A count of 2 or
            // more gives false.
            if (!queryWorked)
            {
                return hasOnlyOneUser;
            }
        }

        // Cache result for 5 minutes
        try
        {
            // Stores the result for 300 seconds. A failure to write the cache is ignored, and the
            // computed result is still returned.
            cacher.set_Second_Cacher("OnlyOneLocalUser", 300, hasOnlyOneUser ? "1" : "0");
        }
        catch (Exception ex)
        {
        }

        return hasOnlyOneUser;
    } // End of OnlyOneLocalUser

            [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    [System.Security.SecurityCritical]
    public void Validate_Bluetooth(ref string Username, ref string UserPass, ref string PIN, ref bool Validated, [Optional, DefaultParameterValue(false)] ref bool NeverDoAction, [Optional, DefaultParameterValue("0")] ref string BlueAction)
    {
        try
        {
            // Validated is reset first, so an early exit or an exception leaves the caller with a
            // failed result.
            Validated = false;

            // paranoid checks - just in case
            if (Username != null)
            {
                if (Username != "")
                {
                    // UserPass and PIN are made non-null here, so the later UserPass.Trim() calls
                    // and the PIN passed on to the device check never see null.
                    if (UserPass == null)
                        UserPass = "";
                    if (PIN == null)
                        PIN = "";

                    // GetBluetoothFolder returns "" on failure, and Directory.Exists("") is false,
                    // so that case reaches the "BT Folder does not exist" log.
                    string BTfolder = GetBluetoothFolder();

                    if (BTfolder != null)
                    {
                        if (Directory.Exists(BTfolder))
                        {
                            // Username will be domain\user or user\domain or user@domain
                            string localBTusername = Username;
                            string localBTdomain = "";

                            string localBTpin = PIN;

                            string AppDataFolder = MiteTiaDataFolder;
                            string remoteAppDataFolder = "";

                            // Both data folder values are reduced to "" unless they contain a
                            // backslash, so that a relative or malformed path is never passed to
                            // the copy step.
                            try
                            {
                                AppDataFolder = MiteTiaDataFolder;

                                if (!AppDataFolder.Contains("\\"))
                                    AppDataFolder = "";
                            }
                            catch (Exception ex)
                            {
                                AppDataFolder = "";
                            }
                            try
                            {
                                remoteAppDataFolder = RemoteMiteTiaDataFolder;
                                
                                if (!remoteAppDataFolder.Contains("\\"))
                                    remoteAppDataFolder = "";
                            }
                            catch (Exception ex)
                            {
                                remoteAppDataFolder = "";
                            }

                            try
                            {
                                if (remoteAppDataFolder != null)
                                {
                                    if (remoteAppDataFolder.Contains("\\"))
                                    {
                                        if (!remoteAppDataFolder.EndsWith("\\"))
                                            remoteAppDataFolder += "\\";

                                        try
                                        {
                                            // Pulls "*.b64" files for the "ZenraRen" folder from
                                            // the remote data folder into the local one before the
                                            // token lookup. Any copy error is ignored, and the
                                            // lookup then uses whatever files are already present.
                                            CopyRemoteFiles("ZenraRen", "*.b64", AppDataFolder, remoteAppDataFolder);
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }

                            MiteTiaHelper.WriteLog("Bluetooth Folder is: " + BTfolder);
                            // For "CORP\alice" the split gives user "alice" and domain "CORP". A
                            // name with no backslash is kept whole as the user, and the domain
                            // stays "".
                            if (Username.Contains("\\"))
                            {
                                localBTusername = Username.Split('\\')[1];
                                localBTdomain = Username.Split('\\')[0];
                                if (Username.Contains("@"))
                                {
                                    localBTusername = Username.Split('@')[0];
                                    localBTdomain = Username.Split('@')[1];
                                }
                            }

                            // A domain of "." means the local machine, so it becomes the machine
                            // name. For ".\alice" with a machine named WKS01 the domain is
                            // "WKS01".
                            if (Operators.CompareString(localBTdomain, ".", false) == 0)
                                localBTdomain = Environment.MachineName;

                            if (localBTdomain == null)
                                localBTdomain = "";

                            if (!BTfolder.EndsWith("\\"))
                                BTfolder += "\\";

                            string BTTokenFile = "";

                            if (Operators.CompareString(localBTdomain, "", false) != 0)
                            {
                                BTTokenFile = BTfolder + (localBTusername.Trim() + "@" + localBTdomain.Trim()) + ".b64";
                                if (System.IO.File.Exists(BTTokenFile) == false)
                                {
                                    BTTokenFile = BTfolder + localBTusername.Trim() + ".b64";
                                    if (System.IO.File.Exists(BTTokenFile) == false)
                                        BTTokenFile = "";
                                }
                            }
                            else
                            {
                                BTTokenFile = BTfolder + localBTusername.Trim() + ".b64";
                                if (System.IO.File.Exists(BTTokenFile) == false)
                                {
                                    BTTokenFile = BTfolder + localBTusername.Trim() + "@" + Environment.MachineName.Trim() + ".b64";
                                    if (System.IO.File.Exists(BTTokenFile) == false)
                                        BTTokenFile = "";
                                    else
                                        localBTdomain = Environment.MachineName;
                                }
                            }

                            if (Operators.CompareString(BTTokenFile, "", false) == 0)
                            {
                                // try again, because where domain mishmash is concerned
                                // things might go sideways here
                                // and then we need to look for odd ones
                                DirectoryInfo btTokenFolder = new DirectoryInfo(BTfolder);
                                // The first match in the order GetFiles returns wins the break
                                // below. That order is not sorted, so two files for the same user
                                // in different domains can match in either order.
                                FileInfo[] btTokenFiles = btTokenFolder.GetFiles("*.b64");
                                if (btTokenFiles != null)
                                {
                                    if (btTokenFiles.Count() > 0)
                                    {
                                        foreach (FileInfo btTokenFileInfo in btTokenFiles)
                                        {
                                            // Replace removes every occurrence of ".b64" in the
                                            // name, not only the extension. A name without "@" is
                                            // taken as a local account on this machine.
                                            string btIDofFile = btTokenFileInfo.Name.Replace(".b64", "");
                                            string localBTtempusername = btIDofFile;
                                            string localBTtempdomain = "";
                                            if (btIDofFile.Contains("@"))
                                            {
                                                localBTtempusername = btIDofFile.Split('@')[0];
                                                localBTtempdomain = btIDofFile.Split('@')[1];
                                            }
                                            else
                                            {
                                                localBTtempdomain = Environment.MachineName.Trim();
                                            }

                                            // The user comparison ignores case and surrounding
                                            // spaces. On a match, the file's domain replaces
                                            // localBTdomain, and that value is then used to adjust
                                            // the token's domain casing.
                                            if (string.Equals((localBTtempusername ?? "").Trim(), (localBTusername ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                                            {
                                                BTTokenFile = btTokenFileInfo.FullName;
                                                localBTdomain = localBTtempdomain;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // BT files are in the format username@domain.b64

                            if (Operators.CompareString(BTTokenFile, "", false) != 0)
                            {
                                // make sure we have the BT file (the token file)
                                if (System.IO.File.Exists(BTTokenFile))
                                {

                                    MiteTiaHelper.WriteLog("using Token: " + BTTokenFile);
                                    // The file holds encrypted text, read as a string, which
                                    // PlainHelper.AES_Decrypt turns back into JSON.
                                    String rawBTB64tokenData = System.IO.File.ReadAllText(BTTokenFile);
                                    if (rawBTB64tokenData != null)
                                    {
                                        if (rawBTB64tokenData != "")
                                        {
                                            string BTjson = "";
                                            string fake256key = "SelravioMiteTia123";

                                            // The file key is the fixed string repeated twice. The
                                            // same fixed string is added later to the password
                                            // key, so both decryptions depend on it.
                                            BTjson = PlainHelper.AES_Decrypt(rawBTB64tokenData, fake256key + fake256key);

                                            if (BTjson == null)
                                                BTjson = "";

                                            if (BTjson != "")
                                            {
                                                // The decrypted text must be a flat JSON object of
                                                // string values. A null result or an empty object
                                                // skips validation without any log line, while
                                                // invalid JSON throws into the outer "Error 3"
                                                // handler.
                                                Dictionary<string, string> btToken = JsonConvert.DeserializeObject<Dictionary<string, string>>(BTjson);
                                                if (btToken != null)
                                                    if (btToken.Count > 0)
                                                    {
                                                        string btUserName = "";
                                                        string btDomain = "";
                                                        string btAddress = "";
                                                        string btDevName = "";
                                                        string btService = "";
                                                        string btAction = "";

                                                        string btEncPass = "";
                                                        string btPlainPass = "";

                                                        // Each field read below has its own try block and a
                                                        // default value, so a missing or null entry leaves
                                                        // that field empty instead of stopping the check.
                                                        try
                                                        {
                                                            if (btToken.ContainsKey("deviceaddress"))
                                                                btAddress = btToken["deviceaddress"];
                                                            if (btAddress == null)
                                                                btAddress = "";
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            btAddress = "";
                                                        }

                                                        // "deviceaddress" is the only required field.
                                                        // Without it nothing is validated, and "Could not
                                                        // find BT Address" is logged.
                                                        if (btAddress != "")
                                                        {
                                                            try
                                                            {
                                                                if (btToken.ContainsKey("user"))
                                                                    btUserName = btToken["user"];
                                                                if (btUserName == null)
                                                                    btUserName = "";
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                btUserName = "";
                                                            }
                                                            try
                                                            {
                                                                if (btToken.ContainsKey("domain"))
                                                                    btDomain = btToken["domain"];
                                                                if (btDomain == null)
                                                                    btDomain = "";
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                btDomain = "";
                                                            }
                                                            // A token domain of "" or "." becomes the machine
                                                            // name. As a result, btDomain is non-empty from here
                                                            // on, and the Username and profile name built later
                                                            // include a domain.
                                                            if (btDomain == "" | btDomain == ".")
                                                                btDomain = Environment.MachineName.Trim();

                                                            // When the token's domain matches the sign-in domain
                                                            // without regard to case, the sign-in spelling is
                                                            // kept. For example, a token "corp" with sign-in
                                                            // "CORP" gives "CORP".
                                                            if (btDomain != "" && btDomain.ToLower() == localBTdomain.ToLower())
                                                                btDomain = localBTdomain;

                                                            try
                                                            {
                                                                if (btToken.ContainsKey("encpass"))
                                                                {
                                                                    btEncPass = btToken["encpass"];
                                                                    if (btEncPass == null)
                                                                        btEncPass = "";

                                                                    if (btEncPass != "")
                                                                    {
                                                                        if (localBTpin == null)
                                                                            localBTpin = "";

                                                                        try
                                                                        {
                                                                            // An empty PIN is replaced by DefaultSerialPIN(). If
                                                                            // that call throws or returns "", the PIN becomes
                                                                            // "0000".
                                                                            if (localBTpin == "")
                                                                                localBTpin = DefaultSerialPIN();
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            localBTpin = "0000";
                                                                        }


                                                                        if (localBTpin == "")
                                                                            localBTpin = "0000";

                                                                        // The password key is the PIN, then the trimmed
                                                                        // lower-case device address, then the fixed string.
                                                                        // For example, PIN "1234" and address "AA:BB" give
                                                                        // "1234aa:bb" followed by the fixed string, so the
                                                                        // same token decrypts differently for a different
                                                                        // PIN.
                                                                        if (localBTpin != "")
                                                                            btPlainPass = PlainHelper.AES_Decrypt(btEncPass, localBTpin + btAddress.Trim().ToLower() + fake256key);

                                                                        if (btPlainPass == null)
                                                                            btPlainPass = "";
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // A decryption failure clears only the password.
                                                                // Validation can still succeed, in which case
                                                                // UserPass keeps whatever the caller passed in.
                                                                btEncPass = "";
                                                                btPlainPass = "";
                                                            }

                                                            try
                                                            {
                                                                if (btToken.ContainsKey("devicename"))
                                                                    btDevName = btToken["devicename"];
                                                                if (btDevName == null)
                                                                    btDevName = "";
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                btDevName = "";
                                                            }
                                                            try
                                                            {
                                                                if (btToken.ContainsKey("service"))
                                                                    btService = btToken["service"];
                                                                if (btService == null)
                                                                    btService = "";
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                btService = "";
                                                            }
                                                            try
                                                            {
                                                                if (btToken.ContainsKey("action"))
                                                                    btAction = btToken["action"];
                                                                // A missing or null action defaults to "0".
                                                                if (btAction == null)
                                                                    btAction = "0";
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                btAction = "0";
                                                            }

                                                            // Any action outside "0", "1" and "2" is forced to
                                                            // "0", so BlueAction only ever receives one of those
                                                            // three values.
                                                            if (btAction != "0" & btAction != "1" & btAction != "2")
                                                                btAction = "0";

                                                            try
                                                            {

                                                                ZenraRen.BT BT = new ZenraRen.BT();

                                                                // turn bluetooth on if it is off.
                                                                try
                                                                {
                                                                    // When this call returns true, the change is logged
                                                                    // and a message form is shown to the user. Errors
                                                                    // from the call are ignored, and the device check
                                                                    // still runs.
                                                                    if (BT.SwitchRadioOnIfOff())
                                                                    {
                                                                        MiteTiaHelper.WriteLog("Bluetooth was switched off - switched it on for the Bluetooth logon");
                                                                        showmessageform.Showme("Bluetooth", "Bluetooth was switched off. It has been switched on for the Bluetooth logon.");
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                }

                                                                if (BT != null)
                                                                {
                                                                    try
                                                                    {
                                                                        // First check: an empty PIN and a false flag are
                                                                        // passed with the token. btService is passed by
                                                                        // reference, so the value later written to the
                                                                        // registry is the one left after this call.
                                                                        if (BT.TokenDevicesFound(btToken, "", ref btService, false))
                                                                        {
                                                                            Validated = true;
                                                                            BlueAction = btAction;

                                                                            Username = btDomain + "\\" + btUserName;

                                                                            // The token's password is used only when the caller
                                                                            // supplied no password. A non-blank UserPass is
                                                                            // never overwritten.
                                                                            if (btPlainPass != null & btPlainPass != "")
                                                                                if (UserPass.Trim() == "")
                                                                                    UserPass = btPlainPass;

                                                                        }
                                                                        else
                                                                        {
                                                                            try
                                                                            {
                                                                                // Second check, used only when the first one fails
                                                                                // and TokenUsesPresence returns false for the token.
                                                                                // It passes the caller's original PIN argument, not
                                                                                // the default PIN chosen above, together with a true
                                                                                // flag.
                                                                                if (!ZenraRen.BT.TokenUsesPresence(btToken) && BT.TokenDevicesFound(btToken, PIN ?? "", ref btService, true))
                                                                                {
                                                                                    Validated = true;
                                                                                    BlueAction = btAction;
                                                                                    Username = btDomain + "\\" + btUserName;

                                                                                    if (btPlainPass != null && btPlainPass != "" && UserPass.Trim() == "")
                                                                                        UserPass = btPlainPass;
                                                                                }
                                                                                else
                                                                                {
                                                                                    MiteTiaHelper.WriteLog("Could not connect BT device");
                                                                                }
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                MiteTiaHelper.WriteLog("Error 51: " + ex.Message);
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        MiteTiaHelper.WriteLog("Error 1: " + ex.Message);
                                                                    }

                                                                    try
                                                                    {
                                                                        if (BT != null)
                                                                            BT = null;
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                    }

                                                                    try
                                                                    {
                                                                        // The registry write-back runs only for a successful
                                                                        // check and when the caller did not set
                                                                        // NeverDoAction.
                                                                        if (Validated & NeverDoAction == false)
                                                                        {
                                                                            string profileName = "";
                                                                            string ts = PlainHelper.Get_Seconds(DateAndTime.Now).ToString();
                                                                            // Because btDomain was given a default earlier, the
                                                                            // domain form "user@domain" is the one normally
                                                                            // produced here. The result names the registry
                                                                            // subkey under the CP\Bluetooth key.
                                                                            if (btDomain.Trim() == "" | btDomain.Trim() == ".")
                                                                            {
                                                                                profileName = btUserName;
                                                                            }
                                                                            else
                                                                            {
                                                                                profileName = btUserName + "@" + btDomain.Trim();
                                                                            }

                                                                            // Each value is written as a string through
                                                                            // PlainHelper under the profile's subkey. ts holds
                                                                            // the current time as converted by
                                                                            // PlainHelper.Get_Seconds.
                                                                            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\Bluetooth\\" + profileName + "\\address", true, false, btAddress);
                                                                            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\Bluetooth\\" + profileName + "\\devicename", true, false, btDevName);
                                                                            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\Bluetooth\\" + profileName + "\\Action", true, false, btAction);
                                                                            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\Bluetooth\\" + profileName + "\\service", true, false, btService);
                                                                            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\Bluetooth\\" + profileName + "\\ts", true, false, ts);
                                                                            // "devices" stores the token's device keys joined
                                                                            // with commas, and "presence" stores whether the
                                                                            // token uses presence as "1" or "0".
                                                                            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\Bluetooth\\" + profileName + "\\devices", true, false, string.Join(",", ZenraRen.BT.TokenDeviceKeys(btToken)));
                                                                            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\Bluetooth\\" + profileName + "\\presence", true, false, ZenraRen.BT.TokenUsesPresence(btToken) ? "1" : "0");

                                                                            try
                                                                            {
                                                                                // The profile name is passed to the cleaner by
                                                                                // reference after the registry values are written.
                                                                                // Any error from the cleaner is ignored, and
                                                                                // Validated stays true.
                                                                                cleaner.CleanAllExceptBluetooth(ref profileName);
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                            }
                                                                        }

                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    MiteTiaHelper.WriteLog("Could not load BT Class");
                                                                }

                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                MiteTiaHelper.WriteLog("Error 2: " + ex.Message);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            MiteTiaHelper.WriteLog("Could not find BT Address");
                                                        }
                                                    }
                                            }
                                            else
                                            {
                                                MiteTiaHelper.WriteLog("BT Token could not be decrypted");
                                            }
                                        }
                                        else
                                        {
                                            MiteTiaHelper.WriteLog("BT Token is empty");
                                        }
                                    }
                                    else
                                    {
                                        MiteTiaHelper.WriteLog("BT Token is empty");
                                    }
                                }
                                else
                                {
                                    MiteTiaHelper.WriteLog("BT Token doesnot exist: " + BTTokenFile);
                                }
                            }
                            else
                            {
                                MiteTiaHelper.WriteLog("BT Token not found");
                            }
                        }
                        else
                        {
                            MiteTiaHelper.WriteLog("BT Folder does not exist");
                        }
                    }
                    else
                    {
                        MiteTiaHelper.WriteLog("Could not find BT Folder");
                    }
                }
                else
                {
                    MiteTiaHelper.WriteLog("No Username");
                }
            }
            else
            {
                MiteTiaHelper.WriteLog("No Username");
            }
        
        }
        catch (Exception ex)
        {
            MiteTiaHelper.WriteLog("Error 3: " + ex.Message);
        }
    } // Validate_Bluetooth

    /// <summary>
    /// Loads the assembly at path, creates the named type with its parameterless constructor, and
    /// shows it as a modal form. The call returns only after the form is closed and disposed. Every
    /// failure is ignored, including a missing file, an unknown type, a type that is not a Form or
    /// a constructor that throws, and nothing is shown in those cases.
    /// </summary>
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    [System.Security.SecurityCritical]
    public static void LaunchFormFromAssembly(string path, string NameSpacePlusClassName)
    {
        //	This launches a windows form in an assembly (.dll file)
        try
        {
            // paranoia checks
            if (path == null)
                path = "";
            if (NameSpacePlusClassName == null)
                NameSpacePlusClassName = "";
            // The path must contain a backslash and the type name a dot, meaning a full path and a
            // namespace-qualified name such as "Link2FA.Form1". Otherwise the method does nothing.
            if (path.Contains("\\") & NameSpacePlusClassName.Contains("."))
            {
                if (File.Exists(path))
                {
                    // Assembly.GetType returns null when the name is not found, which the check
                    // below handles by showing nothing.
                    Type formType = Assembly.LoadFrom(path).GetType(NameSpacePlusClassName);

                    if (formType != null)
                    {
                        // The cast throws when the type does not derive from Form. The outer catch
                        // swallows that exception.
                        Form myForm = (Form)Activator.CreateInstance(formType);
                        // enableing visual styles makes the screen look decent
                        try
                        {
                            // Visual styles must be enabled before the form's window is created to
                            // have any effect, so this runs before ShowDialog.
                            Application.EnableVisualStyles();
                        }
                        catch (Exception ex)
                        {
                        }
                        try
                        {
                            // This call throws InvalidOperationException once any window has been
                            // created in the application, so it has its own catch and cannot block
                            // the form from showing.
                            Application.SetCompatibleTextRenderingDefault(false);
                        }
                        catch (Exception ex)
                        {
                        }
                        // ShowDialog blocks until the user closes the form. The form is then
                        // disposed, because a form shown as a dialog is not disposed when it
                        // closes.
                        myForm.ShowDialog();
                        myForm.Dispose();
                    }
                }
            }
        }
        catch (Exception ex)
        {
        }
    } // LaunchFormFromAssembly
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    [System.Security.SecurityCritical]
    public static void Launch2FA()
    {
        try
        {
            // The assembly path comes from the registry and must contain a backslash. A null,
            // empty or relative value does nothing.
            string assyFile2FA = PlainHelperThreadSafe.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\2FAPath");
            if (assyFile2FA == null)
                assyFile2FA = "";
            if (assyFile2FA.Contains("\\"))
            {
                if (System.IO.File.Exists(assyFile2FA))
                {
                    LaunchFormFromAssembly(assyFile2FA, "Link2FA.Form1");
                }
                else if (System.IO.File.Exists(assyFile2FA + ".bak"))
                {
                    // When only the ".bak" copy exists, it is copied over the expected path,
                    // overwriting if needed, before the form is launched.
                    System.IO.File.Copy(assyFile2FA + ".bak", assyFile2FA, true);
                    if (System.IO.File.Exists(assyFile2FA))
                    {
                        LaunchFormFromAssembly(assyFile2FA, "Link2FA.Form1");
                        // The ".bak" file is deleted only after LaunchFormFromAssembly returns,
                        // which happens when the form has been closed. A failed delete is ignored,
                        // and the backup stays in place.
                        try
                        {
                            if (System.IO.File.Exists(assyFile2FA + ".bak"))
                                System.IO.File.Delete(assyFile2FA + ".bak");
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
        }
    } // Launch2FA
        } // class provider
    } // namespace DortaLia
