/*
 * Runs a licensed command-line tool that links card serials to user accounts. The serials are used
 * as second factors, as encrypted credential records in AD, and as encrypted softtoken files. Main
 * registers the options, parses the arguments and turns every missing value into an empty string.
 * It then checks the license and, if any AD command was asked for, probes for a domain controller.
 * After that it runs each requested command in its own try block, so one failing command never
 * stops the ones after it. The helpers report on the console and record failures in the shared
 * static ErrorCode, which Main returns as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace WelsaTia
{
    internal static partial class Module1
    {
        /// <summary>
        /// Exit code shared by Main and every helper. It starts at 0 and is only ever overwritten,
        /// never reset, so when several steps fail the last one to assign wins. Usage errors and
        /// unexpected exceptions set 1, an unlicensed run sets 9999, the 1000–1013 codes come from
        /// the card helpers, and 2000–2002 come from ChangePassword.
        /// </summary>
        private static int ErrorCode = 0;

        /// <summary>
        /// Main entry point for the application.
        /// </summary>

        [STAThread]
        public static int Main(string[] args)
        {
            // Any exception that escapes the inner per-command try blocks lands in the outer
            // catch, which sets ErrorCode to 1 and still returns normally.
            try
            {
                CommandLineParser parser;
                parser = new CommandLineParser();
                // Command switches are registered with takesValue false. Later their values are
                // read back as strings and compared, lowercased and trimmed, against "true", so a
                // switch counts as set only when its value reads that way. The trailing arrays
                // hold alternative names for the option.
                parser.AddOption("help", takesValue: false, mandatory: false, "Show help", new[]
                {
                    "h",
                    "?"
                });
                parser.AddOption("clearad", takesValue: false, mandatory: false, "Clears AD entries for given user", new[]
                {
                    "cad"
                });
                parser.AddOption("add2fa", takesValue: false, mandatory: false, "Adds a card serial as a second factor to AD. This is the command-line equivalent of using the LinkNFC2AD.exe tool.", new[]
                {
                    "2fa"
                });
                parser.AddOption("add2ad", takesValue: false, mandatory: false, "Adds encrypted credentials to AD (with Store to AD enabled). This replaces the manual steps usually taken in LinkNFCCard.exe.", new[]
                {
                    "2ad"
                });
                parser.AddOption("add2fs", takesValue: false, mandatory: false, "Creates encrypted softtoken. This replaces the manual steps usually taken in LinkNFCCard.exe.", new[]
                {
                    "softtoken"
                });
                parser.AddOption("deletecard", takesValue: false, mandatory: false, "A cleanup command that removes card references from both the 2FA records and the credential tokens.");
                parser.AddOption("list2fa", takesValue: false, mandatory: false, "Reverses the lookup to show which user is currently assigned to a specific card serial.");
                parser.AddOption("list2adcards", takesValue: false, mandatory: false, "Retrieves and displays all card serial numbers which can be used to log on specific user."); ;
                parser.AddOption("list2facards", takesValue: false, mandatory: false, "Retrieves and displays all card serial numbers currently assigned as a second factor for a specific user.");
                parser.AddOption("changepw", takesValue: false, mandatory: false, "Changes password of specific AD user and updates softtoken in AD.");
                // From here on the options take a value: the target user, domain, card serial,
                // passwords, PIN, card action, data folder and softtoken note. None is marked
                // mandatory, so each command checks the values it needs itself.
                parser.AddOption("user", takesValue: true, mandatory: false, "The specific username you are managing.", new[]
                {
                    "u"
                });
                parser.AddOption("domain", takesValue: true, mandatory: false, "The Logon Domain where the user resides.", new[]
                {
                    "d"
                });
                parser.AddOption("cardserial", takesValue: true, mandatory: false, "The unique identifier (UID) of the NFC card.", new[]
                {
                    "serial",
                    "s"
                });
                parser.AddOption("password", takesValue: true, mandatory: false, "The user's password (required specifically when using /add2ad to store credentials).", new[]
                {
                    "pass",
                    "p"
                });
                parser.AddOption("pin", takesValue: true, mandatory: false, "The secure PIN to be assigned to the card for logon verification.");
                parser.AddOption("action", takesValue: true, mandatory: false, "Defines the card action", new[]
                {
                    "a"
                });
                parser.AddOption("datafolder", takesValue: true, mandatory: false, "Defines storage location");
                parser.AddOption("note", takesValue: true, mandatory: false, "Note for softtoken");
                parser.AddOption("newpassword", takesValue: true, mandatory: false, "The user's new password.", new[]
                {
                    "newpass",
                    "npwd" });
                var parseResult = parser.Parse(args);
                // The non-short-circuit | evaluates all three tests. Usage is shown for an
                // explicit help request, for a failed parse, or when no option was given at all.
                // Only parse errors set ErrorCode to 1, so a plain help request still ends with
                // exit code 0.
                bool usageShown = parseResult.Has("help") | !parseResult.Success | parseResult.Valuecount < 1;
                if (usageShown)
                {
                    foreach (string e in parseResult.Errors)
                    {
                        Console.WriteLine("Error: " + e);
                        ErrorCode = 1;
                    }
                    Console.WriteLine();
                    Console.WriteLine(parser.GetUsage("WelsaTia.exe"));
                }

                // Switch values come back null when the switch is absent. Each one is replaced
                // with "" below so that the later ToLower().Trim() comparisons cannot throw.
                string sclearad = parseResult.GetValue("clearad");
                string sadd2fa = parseResult.GetValue("add2fa");
                string sadd2ad = parseResult.GetValue("add2ad");
                string sdeletecard = parseResult.GetValue("deletecard");
                string slist2fa = parseResult.GetValue("list2fa");
                string slist2facards = parseResult.GetValue("list2facards");
                string slist2adcards = parseResult.GetValue("list2adcards");
                string sadd2fs = parseResult.GetValue("add2fs");
                string schgpw = parseResult.GetValue("changepw");
                if (schgpw == null) { schgpw = ""; }
                if (sclearad == null) { sclearad = ""; }
                if (sadd2fa == null) { sadd2fa = ""; }
                if (sadd2ad == null) { sadd2ad = ""; }
                if (sdeletecard == null) { sdeletecard = ""; }
                if (slist2fa == null) { slist2fa = ""; }
                if (slist2facards == null) { slist2facards = ""; }
                if (slist2adcards == null) { slist2adcards = ""; }
                // Value options get the same null-to-empty treatment, so every string handed to a
                // helper from Main is non-null.
                string user = parseResult.GetValue("user");
                string serial = parseResult.GetValue("cardserial");
                string password = parseResult.GetValue("password");
                string pin = parseResult.GetValue("pin");
                string domain = parseResult.GetValue("domain");
                string action = parseResult.GetValue("action");
                string datafolder = parseResult.GetValue("datafolder");
                string note = parseResult.GetValue("note");
                string newpassword = parseResult.GetValue("newpassword");
                if (newpassword == null) { newpassword = ""; }
                if (note == null) { note = ""; }
                if (user == null) { user = ""; }
                if (action == null) { action = ""; }
                if (domain == null) { domain = ""; }
                if (serial == null) { serial = ""; }
                if (password == null) { password = ""; }
                if (datafolder == null) { datafolder = ""; }
                // A data folder without any backslash is discarded. One with a backslash gets a
                // trailing backslash appended. For example, "C:\tokens" becomes "C:\tokens\",
                // while "tokens" becomes "". A value that already ends in a backslash is kept as
                // given, without trimming.
                if (datafolder.Contains("\\") == false) { datafolder = ""; }
                if (datafolder.Contains("\\") & datafolder.EndsWith("\\") == false) { datafolder = datafolder.Trim() + "\\"; }
                if (pin == null) { pin = ""; }
                // A blank PIN is replaced with the configured default or "0000". From this point
                // on pin is never empty for any command.
                if (pin.Trim() == "") { pin = ConfiguredDefaultPin(); }

                // Every command is gated on the license check. When it fails, nothing runs: a
                // notice is printed and the exit code becomes 9999.
                if (DortaLia.provider.SmartLoginIsLicensed())
                {
                    // No command runs on arguments that printed the usage.
                    if (usageShown) return ErrorCode;

                    // Commands that touch AD are only run when a domain controller responds.
                    bool domainReady = true;
                    // The domain controller probe runs only when at least one AD-related switch is
                    // set. add2fs is not in this list, so creating a file softtoken never depends
                    // on the probe. When no AD command is requested, domainReady stays true.
                    if (sclearad.ToLower().Trim() == "true" || sadd2fa.ToLower().Trim() == "true" || schgpw.ToLower().Trim() == "true" || sadd2ad.ToLower().Trim() == "true" || sdeletecard.ToLower().Trim() == "true" || slist2fa.ToLower().Trim() == "true" || slist2facards.ToLower().Trim() == "true" || slist2adcards.ToLower().Trim() == "true")
                    {
                        domainReady = DomainControllerAvailable();
                    }

                    // The commands in this block need a user name and are skipped entirely when
                    // none is given. deletecard and the two serial and user lookups below run
                    // whether or not a user was supplied.
                    if (user.Trim() != "")
                    {
                        try
                        {
                            user = user.Trim();
                            if (user.Contains("\\"))
                            {
                                domain = user.Split('\\')[0];
                                user = user.Split('\\')[1];
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // The commands run in a fixed order: clearad, add2fa, changepw, add2ad,
                        // add2fs. Clearing therefore happens before any adding in the same
                        // invocation, and each step has its own catch so an exception only ends
                        // that step.
                        try
                        {
                            if (sclearad.ToLower().Trim() == "true")
                            {
                                if (domainReady) ClearAD(user.Trim());
                            }
                            ;
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (sadd2fa.ToLower().Trim() == "true")
                            {
                                if (domainReady) AddSecondFactor(user.Trim(), serial.Trim());
                            }
                            ;
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (schgpw.ToLower().Trim() == "true")
                            {
                                // && binds more loosely than &, so this reads as domainReady &&
                                // (user, password and newpassword all non-empty). The card serial
                                // is passed on as given, possibly empty.
                                if (domainReady && user.Trim() != "" & password != "" & newpassword != "") ChangePassword(user.Trim(), password.Trim(), newpassword.Trim(), domain.Trim(), serial.Trim());
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (sadd2ad.ToLower().Trim() == "true")
                            {
                                // Storing credentials in AD needs the current password, a PIN and
                                // a serial besides the user. The note is passed through untrimmed
                                // as the record's comment.
                                if (domainReady && user.Trim() != "" & password != "" & pin != "" & serial != "") AddSoftToken2AD(user.Trim(), serial.Trim(), pin.Trim(), password.Trim(), domain.Trim(), action.Trim(), note);
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            // The file softtoken is written without regard to domainReady. The
                            // note is passed by reference, and CreateSoftToken replaces a null
                            // note with "".
                            if (sadd2fs.ToLower().Trim() == "true" && user.Trim() != "" & password != "" & pin != "" & serial != "")
                            {
                                CreateSoftToken(user.Trim(), serial.Trim(), pin.Trim(), password.Trim(), domain.Trim(), action.Trim(), datafolder.Trim(), ref note);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }


                    // deletecard also runs without a user. In that case DeleteCardFromAD works out
                    // the affected users from the serial's 2FA record.
                    try
                    {
                        if (sdeletecard.ToLower().Trim() == "true")
                        {
                            if (serial.Trim() != "")
                            {
                                // The AD step is skipped when no domain controller responds.
                                if (domainReady) DeleteCardFromAD(serial.Trim(), user.Trim(), password.Trim(), domain.Trim());
                                // The file cleanup runs whether or not the AD step was skipped, so
                                // local and remote token files are removed even when no domain
                                // controller is reachable.
                                DeleteCardFromFS(serial.Trim());
                            }
                        }
                        ;
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        if (slist2fa.ToLower().Trim() == "true")
                        {
                            // Looking up 2FA users by serial needs both a reachable domain
                            // controller and a non-empty serial. Otherwise nothing is printed.
                            if (domainReady) if (serial.Trim() != "") List2faUserBySerial(serial.Trim());
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        if (slist2facards.ToLower().Trim() == "true")
                        {
                            // Listing a user's 2FA serials needs a reachable domain controller and
                            // a user name.
                            if (domainReady) if (user.Trim() != "") List2faSerialsByUser(user.Trim());
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        if (slist2adcards.ToLower().Trim() == "true")
                        {
                            if (domainReady) if (user.Trim() != "")
                                {
                                    // The serials allowed to log this user on come from TokenEdit
                                    // and are printed only when that call returns a non-blank
                                    // string. An empty result prints nothing.
                                    string userallowedserials = TokenEdit.List2adSerialsByUser(user.Trim());
                                    if (userallowedserials != null && userallowedserials.Trim() != "")
                                    {
                                        Console.WriteLine("\r\nFollowing cards are able to login user: " + user.Trim() + ": " + userallowedserials + "\r\n");
                                    }
                                }
                        }
                        ;
                    }
                    catch (Exception ex)
                    {
                    }
                    ;
                }
                else
                {
                    Console.WriteLine("\r\nSoftware is not licensed. Contact info@selravio.com\r\n");
                    ErrorCode = 9999;
                }
            }
            catch (Exception ex)
            {
                ErrorCode = 1;
            }

            // Returns whatever code the last failing step assigned, or 0 when nothing failed.
            return ErrorCode;
        }

        /// <summary>
        /// Prints the serials recorded as second factors for a user. The stored value is split on
        /// commas, and each entry is cut at its first underscore and trimmed. For example,
        /// "AB12_1,CD34" is printed as "AB12, CD34". A blank or missing value prints the "No
        /// serials found" line instead, and a blank user prints nothing at all.
        /// </summary>
        private static void List2faSerialsByUser(string user)
        {
            try
            {
                if (user is null)
                {
                    user = "";
                }

                if (user.Trim() != "")
                {
                    var assignedserial = DortaLia.TokenSerialManager.ReadSerialForUser(user);
                    if (assignedserial is object && assignedserial.Trim() != "")
                    {
                        var serialParts = assignedserial.Split(',');
                        for (int i = 0, loopTo = serialParts.Count() - 1; i <= loopTo; i++)
                        {
                            if (serialParts[i].Contains("_"))
                            {
                                serialParts[i] = serialParts[i].Split('_')[0].Trim();
                            }
                            else
                            {
                                serialParts[i] = serialParts[i].Trim();
                            }
                        }

                        assignedserial = string.Join(", ", serialParts);
                    }

                    if (assignedserial is object && assignedserial.Trim() != "")
                    {
                        Console.WriteLine("\r\nFound following serials: " + assignedserial + " for user: " + user + "\r\n");
                    }
                    else
                    {
                        Console.WriteLine("\r\nNo serials found for user: " + user + "\r\n");
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Prints every user that FindUsersBySerial returns for the serial, joined with ", ". For
        /// example, a list of user1 and user2 prints "user1, user2". An empty or null list, or a
        /// blank serial, prints the "No 2FA user found" line.
        /// </summary>
        private static void List2faUserBySerial(string Serial)
        {
            try
            {
                string userlist = "";
                if (Serial.Trim() != "")
                {
                    var usersByCard = DortaLia.TokenSerialManager.FindUsersBySerial(Serial);
                    if (usersByCard is object && usersByCard.Count > 0)
                    {
                        foreach (var candidateUser in usersByCard)
                        {
                            if (userlist.Trim() == "")
                            {
                                userlist = candidateUser;
                            }
                            else
                            {
                                userlist = userlist + ", " + candidateUser;
                            }
                        }
                    }
                }

                if (userlist.Trim() != "")
                {
                    Console.WriteLine("\r\nFound following 2FA user: " + userlist + " for serial number: " + Serial + "\r\n");
                }
                else
                {
                    Console.WriteLine("\r\nNo 2FA user found for serial number: " + Serial + "\r\n");
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the full paths of the files directly inside a folder, with no recursion into
        /// subfolders. A blank path, a missing folder or any I/O exception gives an empty array, so
        /// callers can loop over the result without checks.
        /// </summary>
        private static string[] GetAllFilesFullPath(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return new string[] { };
            }

            if (!Directory.Exists(directoryPath))
            {
                return new string[] { };
            }

            try
            {
                return Directory.GetFiles(directoryPath);
            }
            catch (Exception ex)
            {
                return new string[] { };
            }
        }

        /// <summary>
        /// Removes a card's files from the local and the remote data folders named by
        /// DortaLia.provider. It makes four passes, each in its own try block: the serial's .b64
        /// credential file in MiteTiaSerialCredentials, then every file in the 2FA subfolder whose
        /// path contains the serial, first locally and then remotely. A folder that cannot be read
        /// or does not exist just skips its passes. The method always returns true, and failed
        /// deletions show up only in ErrorCode and the console output.
        /// </summary>
        private static object DeleteCardFromFS(string Serial)
        {
            bool result = true;

            try
            {
                if (Serial is null)
                {
                    Serial = "";
                }

                if (Serial.Trim() != "")
                {
                    string localfolder = "";
                    string remotefolder = "";
                    try
                    {
                        // Reading either folder setting may throw. The setting is then left as ""
                        // and the existence checks below skip that location.
                        localfolder = DortaLia.provider.MiteTiaDataFolder;
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        remotefolder = DortaLia.provider.RemoteMiteTiaDataFolder;
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        // A location is used only when it contains a backslash and exists. A
                        // trailing backslash is added before file names are appended.
                        if (localfolder is object && localfolder.Contains("\\") && Directory.Exists(localfolder))
                        {
                            if (!localfolder.EndsWith("\\"))
                                localfolder += "\\";
                            string DataPath = localfolder + @"MiteTiaSerialCredentials\";
                            // Delete the serial's credential file from the local data folder.
                            if (System.IO.File.Exists(DataPath + Serial.Trim() + ".b64"))
                            {
                                System.IO.File.Delete(DataPath + Serial.Trim() + ".b64");
                                // Existence is checked again after Delete. A file that is still
                                // present is reported and sets 1011, instead of silently counting
                                // as deleted.
                                if (System.IO.File.Exists(DataPath + Serial.Trim() + ".b64"))
                                {
                                    System.Console.WriteLine("\r\nCould not delete: " + DataPath + Serial.Trim() + ".b64\r\n");
                                    ErrorCode = 1011;
                                }
                                else
                                {
                                    System.Console.WriteLine("\r\nDeleted: " + DataPath + Serial.Trim() + ".b64\r\n");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        // Delete every file in the local 2FA folder whose name contains the serial.
                        if (Serial.Trim().Length > 6 && localfolder is object && localfolder.Contains("\\") && Directory.Exists(localfolder))
                        {
                            if (!localfolder.EndsWith("\\"))
                                localfolder += "\\";
                            // The serial is matched as a case-insensitive substring of each file's
                            // full path, not just its name. The Length > 6 guard means a serial of
                            // 6 characters or fewer never triggers this wildcard removal. For
                            // example, "04A1B2C3" removes every 2FA file whose path contains
                            // "04a1b2c3".
                            string[] twofaFiles = GetAllFilesFullPath(localfolder + @"2FA\");
                            for (int f = 0; f < twofaFiles.Length; f++)
                            {
                                string fullname = twofaFiles[f];
                                if (fullname.ToLower().Contains(Serial.ToLower().Trim()))
                                {
                                    try
                                    {
                                        // Each file gets its own try, so a file that cannot be
                                        // deleted does not stop the loop over the rest. A file
                                        // that survives Delete sets 1012.
                                        System.IO.File.Delete(fullname);
                                        if (System.IO.File.Exists(fullname))
                                        {
                                            System.Console.WriteLine("\r\nCould not delete: " + fullname + "\r\n");
                                            ErrorCode = 1012;
                                        }
                                        else
                                        {
                                            System.Console.WriteLine("\r\nDeleted: " + fullname + "\r\n");
                                        }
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


                    try
                    {
                        // Same for the remote data folder.
                        if (remotefolder is object && remotefolder.Contains("\\") && Directory.Exists(remotefolder))
                        {
                            if (!remotefolder.EndsWith("\\"))
                                remotefolder += "\\";
                            string DataPath = remotefolder + @"MiteTiaSerialCredentials\";
                            // Mirrors the local credential-file pass. A file that survives Delete
                            // here sets 1013.
                            if (System.IO.File.Exists(DataPath + Serial.Trim() + ".b64"))
                            {
                                System.IO.File.Delete(DataPath + Serial.Trim() + ".b64");
                                if (System.IO.File.Exists(DataPath + Serial.Trim() + ".b64"))
                                {
                                    System.Console.WriteLine("\r\nCould not delete: " + DataPath + Serial.Trim() + ".b64\r\n");
                                    ErrorCode = 1013;
                                }
                                else
                                {
                                    System.Console.WriteLine("\r\nDeleted: " + DataPath + Serial.Trim() + ".b64\r\n");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        // Mirrors the local 2FA pass for the remote folder, with the same
                        // 6-character guard. Failures also set 1013.
                        if (Serial.Trim().Length > 6 && remotefolder is object && remotefolder.Contains("\\") && Directory.Exists(remotefolder))
                        {
                            if (!remotefolder.EndsWith("\\"))
                                remotefolder += "\\";
                            string[] twofaFiles = GetAllFilesFullPath(remotefolder + @"2FA\");
                            for (int f = 0; f < twofaFiles.Length; f++)
                            {
                                string fullname = twofaFiles[f];
                                if (fullname.ToLower().Contains(Serial.ToLower().Trim()))
                                {
                                    try
                                    {
                                        System.IO.File.Delete(fullname);
                                        if (System.IO.File.Exists(fullname))
                                        {
                                            System.Console.WriteLine("\r\nCould not delete: " + fullname + "\r\n");
                                            ErrorCode = 1013;
                                        }
                                        else
                                        {
                                            System.Console.WriteLine("\r\nDeleted: " + fullname + "\r\n");
                                        }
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
                }
            }
            catch (Exception ex)
            {
            }
            return result;
        }

        /// <summary>
        /// Collects the users who should lose the serial, then calls DeleteSerialFromUser for each
        /// with the same password and domain. Without a user, the list is every current owner from
        /// the serial's 2FA record. With a user, that user comes first, followed by the other
        /// owners. Owners equal to the given user are skipped by a case-insensitive comparison, so
        /// the same user is not handled twice. The method always returns true.
        /// </summary>
        private static bool DeleteCardFromAD(string Serial, string User = "", string password = "", string domain = "" )
        {
            bool result = true;
            List<string> UserstoCheck = new List<string>();
            try
            {
                if (User is null)
                {
                    User = "";
                }

                try
                {
                    if (User.Trim() == "")
                    {
                        if (Serial.Trim() != "")
                        {
                            // Users that currently own the serial, from its 2FA record
                            var usersByCard = DortaLia.TokenSerialManager.FindUsersBySerial(Serial);
                            if (usersByCard is object && usersByCard.Count > 0)
                            {
                                UserstoCheck = usersByCard;
                            }
                        }
                    }
                    else
                    {
                        UserstoCheck = new List<string>();
                        UserstoCheck.Add(User);
                        try
                        {
                            // Additionally strip the serial from its other current owners
                            if (Serial.Trim() != "")
                            {
                                var usersByCard = DortaLia.TokenSerialManager.FindUsersBySerial(Serial);
                                if (usersByCard is object && usersByCard.Count > 0)
                                {
                                    foreach (var currentUser in usersByCard)
                                    {
                                        if (currentUser.Trim().ToLower() != User.Trim().ToLower())
                                        {
                                            UserstoCheck.Add(currentUser);
                                        }
                                    }
                                }
                            }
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
            catch (Exception ex)
            {
            }

            try
            {
                // An empty list means nothing is removed from AD and nothing is printed. For
                // example, a blank user together with a serial that has no 2FA owner does nothing
                // here.
                if (UserstoCheck is object && UserstoCheck.Count > 0)
                {
                    foreach (var candidateUser in UserstoCheck)
                    {
                        // DeleteSerialFromUser removes the serial from the user and reports
                        // its own outcome line, so nothing further needs printing here.
                        DeleteSerialFromUser(candidateUser, Serial, password, domain);
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        /// <summary>
        /// Removes a serial from one user's stored credential record and from that user's 2FA
        /// record. The record is read as JSON into ADCredentials, its AllowedSerials are filtered
        /// case-insensitively, and it is written back only when an entry actually went away. Blank
        /// user, password or domain arguments are filled from the record before the write. Every
        /// branch that gets past the blank-serial check also calls RemoveSerialNumber, including an
        /// empty record, a record without a user name and unreadable JSON. The method always
        /// returns true, and a failed write sets 1010.
        /// </summary>
        private static bool DeleteSerialFromUser(string user, string Serial, string password = "", string domain = "")
        {
            bool result = true;
            bool serialRemoved = false;
            try
            {
                if (Serial is null)
                {
                    Serial = "";
                }

                if (Serial.Trim() != "")
                {
                    string existingData = "";
                    existingData = DortaLia.TokenSerialManager.ReadDataForUser(user);
                    if (existingData is null)
                    {
                        existingData = "";
                    }

                    if (existingData != "")
                    {
                        try
                        {
                            var ExistingADcredentials = Newtonsoft.Json.JsonConvert.DeserializeObject<DortaLia.stickcredentials.ADCredentials>(existingData);
                            if (ExistingADcredentials.Username is object && ExistingADcredentials.Username != "")
                            {
                                if (user is null)
                                    user = "";
                                if (user.Trim() == "")
                                {
                                    user = ExistingADcredentials.Username;
                                }

                                if (password is null)
                                    password = "";
                                if (password.Trim() == "")
                                {
                                    password = ExistingADcredentials.Password;
                                }

                                if (domain is null)
                                    domain = "";
                                if (domain.Trim() == "")
                                {
                                    domain = ExistingADcredentials.Domainname;
                                }

                                if (ExistingADcredentials.AllowedSerials is object && ExistingADcredentials.AllowedSerials.Count() > 0)
                                {
                                    var newAllowedserials = new DortaLia.stickcredentials.CardSerialAndPIN[] { };
                                    // Builds a new array that omits the serial, growing it by one
                                    // slot per kept entry. For example, [A, B, C] with serial "b"
                                    // becomes [A, C]. The count drops from 3 to 2, which marks
                                    // serialRemoved.
                                    for (int i = 0, loopTo = ExistingADcredentials.AllowedSerials.Count() - 1; i <= loopTo; i++)
                                    {
                                        if (ExistingADcredentials.AllowedSerials[i].Serial.Trim().ToLower() != Serial.ToLower().Trim())
                                        {
                                            Array.Resize(ref newAllowedserials, newAllowedserials.Count() + 1);
                                            newAllowedserials[newAllowedserials.Count() - 1] = ExistingADcredentials.AllowedSerials[i];
                                        }
                                    }

                                    if (newAllowedserials.Count() != ExistingADcredentials.AllowedSerials.Count())
                                    {
                                        ExistingADcredentials.AllowedSerials = newAllowedserials;
                                        serialRemoved = true;
                                    }
                                }

                                if (serialRemoved)
                                {
                                    string DataToSave = "";
                                    DataToSave = Newtonsoft.Json.JsonConvert.SerializeObject(ExistingADcredentials);
                                    if (DataToSave is object && DataToSave.Trim() != "")
                                    {
                                        // The record is stored under the user name and written
                                        // with the user, domain and password established above.
                                        // These may be the ones saved in the record itself, so a
                                        // delete works without the user's current password on the
                                        // command line.
                                        if (DortaLia.TokenSerialManager.StoreDataForUser(user.Trim(), DataToSave, user.Trim(), domain.Trim(), password.Trim()))
                                        {
                                            System.Console.WriteLine("\r\nRemoved " + Serial + " from Softtoken in AD for " + user + "\r\n");
                                        }
                                        else
                                        {
                                            System.Console.WriteLine("\r\nCould not remove " + Serial + " from Softtoken in AD for " + user + "\r\n");
                                            ErrorCode = 1010;
                                        }

                                        try
                                        {
                                            // The 2FA record is cleaned up whether or not the
                                            // credential write succeeded.
                                            DortaLia.TokenSerialManager.RemoveSerialNumber(user.Trim(), Serial.Trim());
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // The serial was not in AllowedSerials, so only the 2FA
                                        // record is touched and the "No need to remove" line is
                                        // printed.
                                        DortaLia.TokenSerialManager.RemoveSerialNumber(user.Trim(), Serial.Trim());
                                    }
                                    catch (Exception ex)
                                    {
                                    }

                                    System.Console.WriteLine("\r\nNo need to remove " + Serial + " from Softtoken in AD for " + user + "\r\n");
                                }
                            }
                            else
                            {
                                try
                                {
                                    DortaLia.TokenSerialManager.RemoveSerialNumber(user.Trim(), Serial.Trim());
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Stored data that cannot be read: the serial still goes from the 2FA record.
                            try
                            {
                                DortaLia.TokenSerialManager.RemoveSerialNumber(user.Trim(), Serial.Trim());
                            }
                            catch (Exception ex2)
                            {
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            DortaLia.TokenSerialManager.RemoveSerialNumber(user.Trim(), Serial.Trim());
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

            return result;
        }

        private static bool CreateSoftToken(string User, string Serial, string pin, string password, string domain, string Action, string datafolder, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue("")] ref string note)
        {
            bool result = true;

            string keyheader = TokenEdit.KeyHeader;
            var ExistingSoftTokens = new Dictionary<string, DortaLia.stickcredentials.StickUser>();
            string defaultPin = "";
            if (Serial is null)
            {
                Serial = "";
            }

            Serial = Serial.Trim();
            if (domain is null)
            {
                domain = "";
            }

            domain = domain.Trim();
            if (domain == "")
            {
                domain = ".";
            }

            if (User is null)
                User = "";

            User = User.Trim();
            if (note is null)
                note = "";

            if (Action is null)
                Action = "0";
            // Only the actions "0", "1" and "2" are kept. A null or any other value falls back to
            // "0".
            if (Action != "0" & Action != "1" & Action != "2")
            {
                Action = "0";
            }
            
            try
            {
                // Reads the same registry value as ConfiguredDefaultPin, falling back to "0000"
                // when it is missing, blank or unreadable. It is used only when the caller passed
                // a blank PIN.
                defaultPin = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\CSP\DefaultSerialPIN", true, false);
                if (defaultPin is null)
                {
                    defaultPin = "0000";
                }

                if (defaultPin.Trim() == "")
                {
                    defaultPin = "0000";
                }
            }
            catch (Exception ex)
            {
                defaultPin = "0000";
            }

            try
            {
                if (pin is null)
                {
                    pin = defaultPin;
                }

                if (pin.Trim() == "")
                {
                    pin = defaultPin;
                }
            }
            catch (Exception ex)
            {
            }
            
            try
            {
                if (password is null)
                {
                    password = "";
                }

                password = password.Trim();

                var Newtoken = default(DortaLia.stickcredentials.StickUser);
                // Per-entry encryption. For example, serial "ab12" with PIN "1234" is keyed by
                // "AB12" + "1234" + the key header, and the plaintext is the trimmed password
                // followed by the key header.
                Newtoken.Token = PlainHelper.AES_Encrypt(password + keyheader, Serial.ToUpper().Trim() + pin.Trim() + keyheader, false);
                Newtoken.TokenType = DortaLia.stickcredentials.Token_Type.SmartCardSerial;
                Newtoken.Domainname = domain;
                Newtoken.Username = User;
                Newtoken.Action = Action;
                Newtoken.Comment = note;
                Newtoken.BluetoothFactor = "";
                Newtoken.BluetoothTrigger = "";
                string stokenname = Newtoken.Domainname.ToLower().Trim() + @"\" + Newtoken.Username.ToLower().Trim();
                if (stokenname == null)
                    stokenname = "";
                if (stokenname != "")
                {
                    // The dictionary is handed over by reference. Entries it comes back with are
                    // kept, except one under the same key, which is removed and replaced. Add on a
                    // key that already exists would throw, which is why the entry is removed
                    // first.
                    TokenEdit.LoadTokenFile(Serial.ToUpper().Trim(), ref ExistingSoftTokens, datafolder.Trim());
                    if (ExistingSoftTokens.ContainsKey(stokenname))
                    {
                        ExistingSoftTokens.Remove(stokenname);
                    }

                    if (ExistingSoftTokens.ContainsKey(stokenname) == false)
                    {
                        ExistingSoftTokens.Add(stokenname, Newtoken);
                        string Serializedcredentials = "";
                        // The VB error object is cleared so that a nonzero Err().Number in the
                        // failure branches below comes from an error raised after this point.
                        Information.Err().Clear();
                        Serializedcredentials = Newtonsoft.Json.JsonConvert.SerializeObject(ExistingSoftTokens);
                        if (Serializedcredentials is object)
                        {
                            if (Serializedcredentials != "")
                            {
                                Information.Err().Clear();
                                string encryptedcredentials = "";
                                // The outer encryption uses the upper-case serial plus the key
                                // header, without the PIN.
                                encryptedcredentials = PlainHelper.AES_Encrypt(Serializedcredentials, Serial.ToUpper().Trim() + keyheader, false);
                                if (encryptedcredentials is object)
                                {
                                    if (encryptedcredentials != "")
                                    {
                                        SaveToken(encryptedcredentials, Serial.ToUpper().Trim(), datafolder.Trim());
                                    }
                                    else
                                    {
                                        // The ciphertext came back empty: the error is reported
                                        // with 1007, adding the VB error description when one is
                                        // set.
                                        string errdesc = "AES_Encrypt failed";
                                        if (Information.Err().Number != 0)
                                        {
                                            errdesc = errdesc + ": " + Information.Err().Description;
                                        }

                                        System.Console.WriteLine("\r\nProblem: " + errdesc + "\r\n");
                                        ErrorCode = 1007;
                                        Information.Err().Clear();
                                    }
                                }
                                else
                                {
                                    // The ciphertext came back null: the error is reported with
                                    // 1008.
                                    string errdesc = "AES_Encrypt failed";
                                    if (Information.Err().Number != 0)
                                    {
                                        errdesc = errdesc + ": " + Information.Err().Description;
                                    }

                                    System.Console.WriteLine("\r\nProblem: " + errdesc + "\r\n");
                                    ErrorCode = 1008;
                                    Information.Err().Clear();
                                }
                            }
                            else
                            {
                                // The serialized JSON came back empty, which also reports 1008. A
                                // null result below reports 1009 instead.
                                string errdesc = "JsonConvert failed";
                                if (Information.Err().Number != 0)
                                {
                                    errdesc = errdesc + ": " + Information.Err().Description;
                                }

                                System.Console.WriteLine("\r\nProblem: " + errdesc + "\r\n");
                                ErrorCode = 1008;
                                Information.Err().Clear();
                            }
                        }
                        else
                        {
                            string errdesc = "JsonConvert failed";
                            if (Information.Err().Number != 0)
                            {
                                errdesc = errdesc + ": " + Information.Err().Description;
                            }

                            ErrorCode = 1009;
                            System.Console.WriteLine("\r\nProblem: " + errdesc + "\r\n");
                            Information.Err().Clear();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        /// <summary>
        /// Changes a password after first validating the current one with AuthHelper. The method is
        /// chosen from the domain value. Empty, or equal to this machine's name, uses Impersonator
        /// with an empty domain; "." uses PasswordChanger. Any other domain uses
        /// DomainPasswordChanger, falling back to Impersonator. After a successful change on a real
        /// domain, the password stored in the user's AD softtoken is updated through TokenEdit.
        /// Failed validation sets 2000, a failed AD softtoken update sets 2001, and a failed change
        /// sets 2002.
        /// </summary>
        private static bool ChangePassword(string Username, string UserPassword, string NewUserpassword, string domain = "", string CardSerial = "")
        {
            bool result = false;
            try
            {
                if (Username is null)
                    Username = "";
                if (UserPassword is null)
                    UserPassword = "";
                if (NewUserpassword is null)
                    NewUserpassword = "";
                if (domain is null)
                    domain = "";
                UserPassword = UserPassword.Trim();
                NewUserpassword = NewUserpassword.Trim();
                if (CardSerial is null)
                {
                    CardSerial = "";
                }

                // Nothing happens, and no code is set, when the user name, the current password or
                // the new password is blank.
                if (Username.Trim() != "" & UserPassword != "" & NewUserpassword != "")
                {
                    if (DortaLia.AuthHelper.ValidateUser(Username.Trim(), UserPassword, domain.Trim()))
                    {
                        bool OK = false;
                        uint win32result = 0u;
                        string Additionalinformation = "";
                        if (domain.Trim() == "")
                        {
                            OK = Impersonator.ChangePasswordAsUser("", Username.Trim(), UserPassword, NewUserpassword, ref win32result, true);
                        }
                        else if (System.Environment.MachineName.Trim().ToLower() == domain.ToLower().Trim())
                        {
                            OK = Impersonator.ChangePasswordAsUser("", Username.Trim(), UserPassword, NewUserpassword, ref win32result, true);
                        }
                        else if (domain.ToLower().Trim() == ".")
                        {
                            OK = PasswordChanger.ChangeUserPassword("", Username.Trim(), UserPassword, NewUserpassword, ref win32result, true);
                        }
                        else
                        {
                            // Change the password in the user's domain.
                            try
                            {
                                OK = DomainPasswordChanger.ChangeDomainPassword(domain.Trim(), Username.Trim(), UserPassword, NewUserpassword, ref win32result, ref Additionalinformation);
                                // The fallback runs when the domain call reports 9999 or returns
                                // false. win32result is reset first so that the second attempt
                                // reports its own result.
                                if (win32result == 9999u | OK == false)
                                {
                                    // Fall back to changing the password as the user.
                                    win32result = 0u;
                                    OK = Impersonator.ChangePasswordAsUser(domain.Trim(), Username.Trim(), UserPassword, NewUserpassword, ref win32result, false);
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }

                        if (OK)
                        {
                            System.Console.WriteLine("\r\nChanged current password for " + Username.Trim() + "\r\n");
                            if (CardSerial is null)
                            {
                                CardSerial = "";
                            }

                            // With no serial given on a real domain, the user's 2FA record is
                            // consulted, cut at underscores the same way List2faSerialsByUser
                            // does. A serial is adopted only when exactly one is recorded. For
                            // example, "AB12_1" yields "AB12", while "AB12,CD34" leaves CardSerial
                            // empty.
                            if (CardSerial == "" & domain.Trim() != "" & domain.Trim() != ".")
                            {
                                var assignedserial = DortaLia.TokenSerialManager.ReadSerialForUser(Username.Trim());
                                if (assignedserial is object && assignedserial.Trim() != "")
                                {
                                    var serialParts = assignedserial.Split(',');
                                    for (int i = 0, loopTo = serialParts.Count() - 1; i <= loopTo; i++)
                                    {
                                        if (serialParts[i].Contains("_"))
                                        {
                                            serialParts[i] = serialParts[i].Split('_')[0].Trim();
                                        }
                                        else
                                        {
                                            serialParts[i] = serialParts[i].Trim();
                                        }
                                    }

                                    assignedserial = string.Join(", ", serialParts);
                                    if (assignedserial.Trim() != "" && assignedserial.Contains(",") == false)
                                    {
                                        CardSerial = assignedserial;
                                    }
                                }
                            }

                            // Local accounts (domain blank or ".") have no AD softtoken, so only
                            // domain accounts reach the TokenEdit update.
                            if (domain.Trim() != "" & domain.Trim() != ".")
                            {
                                if (TokenEdit.UpdatePasswordInADSofttoken(Username.Trim(), NewUserpassword))
                                {
                                    System.Console.WriteLine("\r\nUpdated in AD new password for " + Username.Trim() + "\r\n");
                                }
                                else
                                {
                                    System.Console.WriteLine("\r\nCould not update new password in AD for " + Username.Trim() + "\r\n");
                                    ErrorCode = 2001;
                                }
                            }
                        }
                        else
                        {
                            System.Console.WriteLine("\r\nCould not change current password for " + Username.Trim() + "\r\n");
                            ErrorCode = 2002;
                        }
                    }
                    else
                    {
                        System.Console.WriteLine("\r\nCould not validate current password for " + Username.Trim() + "\r\n");
                        ErrorCode = 2000;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        /// <summary>
        /// Merges the given values into the user's ADCredentials record and stores it only when
        /// something changed. The record is read as JSON; missing data, unreadable JSON or a record
        /// without a user name start a fresh record instead. Non-blank user, password and domain
        /// values replace differing stored ones, and a serial is either added with its PIN or has
        /// its PIN updated. Any exception, or a failed store, prints the failure line and sets
        /// 1006, and the method always returns true.
        /// </summary>
        private static bool AddSoftToken2AD(string User, string Serial = "", string pin = "0000", string password = "", string domain = "", string Action = "", string Comment = "")
        {
            bool result = true;
            bool softtokenChanged = false;
            if (pin is null)
            {
                pin = "";
            }

            // A blank PIN becomes "0000" here, independent of the registry default used elsewhere.
            if (pin.Trim() == "")
            {
                pin = "0000";
            }

            try
            {
                string existingData = "";
                existingData = DortaLia.TokenSerialManager.ReadDataForUser(User);
                if (existingData is null)
                {
                    existingData = "";
                }

                DortaLia.stickcredentials.ADCredentials existingCreds;
                if (existingData != "")
                {
                    try
                    {
                        existingCreds = Newtonsoft.Json.JsonConvert.DeserializeObject<DortaLia.stickcredentials.ADCredentials>(existingData);
                        if (existingCreds.Username is null)
                        {
                            existingCreds = default;
                        }
                        else if (existingCreds.Username == "")
                        {
                            existingCreds = default;
                        }
                    }
                    catch (Exception ex)
                    {
                        existingCreds = default;
                    }
                }
                else
                {
                    existingCreds = default;
                }

                // A default ADCredentials has null fields. This replaces it with empty strings and
                // an empty serial array, so the Trim and Count calls below are called on non-null
                // values.
                if (existingCreds.Username is null) existingCreds = new DortaLia.stickcredentials.ADCredentials { Username = "", Password = "", Domainname = "", Comment = "", Action = "", AllowedSerials = new DortaLia.stickcredentials.CardSerialAndPIN[] { } };
                if (existingCreds.Password is null) existingCreds.Password = "";
                if (existingCreds.Domainname is null) existingCreds.Domainname = "";

                // Only non-blank values that differ from the stored ones overwrite the record and
                // mark it changed. For example, an unchanged password passed again leaves
                // softtokenChanged false.
                if (User.Trim() != "" & User.Trim() != existingCreds.Username.Trim())
                {
                    existingCreds.Username = User.Trim();
                    softtokenChanged = true;
                }

                if (password.Trim() != "" & password.Trim() != existingCreds.Password.Trim())
                {
                    existingCreds.Password = password.Trim();
                    softtokenChanged = true;
                }

                if (domain.Trim() != "" & domain.Trim() != existingCreds.Domainname.Trim())
                {
                    existingCreds.Domainname = domain.Trim();
                    softtokenChanged = true;
                }

                // A new comment is copied in but does not mark the record changed, so a comment
                // alone never triggers a write.
                if (Comment is object && Comment.Trim() != "")
                {
                    existingCreds.Comment = Comment.Trim();
                }

                // && binds more loosely than |. The test reads as: Action non-blank, Action one of
                // "0", "1" or "2", and different from the stored action. For example, "1" over a
                // stored "0" marks a change.
                if (Action.Trim() != "" && Action.Trim() == "0" | Action.Trim() == "1" | Action.Trim() == "2" && existingCreds.Action.Trim() != Action.Trim())
                {
                    existingCreds.Action = Action;
                    softtokenChanged = true;
                }

                if (Serial.Trim() != "")
                {
                    bool serialListed = false;
                    if (existingCreds.AllowedSerials.Count() > 0)
                    {
                        for (int i = 0, loopTo = existingCreds.AllowedSerials.Count() - 1; i <= loopTo; i++)
                        {
                            // Serials match case-insensitively. AllowedSerials is indexed
                            // directly, so assigning the PIN field changes the stored element in
                            // place and no new entry is added.
                            if (existingCreds.AllowedSerials[i].Serial.Trim().ToLower() == Serial.Trim().ToLower())
                            {
                                if (existingCreds.AllowedSerials[i].PIN.Trim() != pin.Trim())
                                {
                                    existingCreds.AllowedSerials[i].PIN = pin.Trim();
                                    softtokenChanged = true;
                                }

                                serialListed = true;
                                break;
                            }
                        }
                    }

                    if (serialListed == false)
                    {
                        var newserialandpin = default(DortaLia.stickcredentials.CardSerialAndPIN);
                        newserialandpin.Serial = Serial.Trim();
                        newserialandpin.PIN = pin.Trim();
                        // The array field is resized in place and the new serial/PIN pair goes
                        // into the last slot.
                        Array.Resize(ref existingCreds.AllowedSerials, existingCreds.AllowedSerials.Count() + 1);
                        existingCreds.AllowedSerials[existingCreds.AllowedSerials.Count() - 1] = newserialandpin;
                        softtokenChanged = true;
                    }
                }

                if (softtokenChanged)
                {
                    // When only the PIN or serial list changed, the blank domain and password are
                    // taken from the stored record, so StoreDataForUser still receives
                    // credentials.
                    if (domain.Trim() == "")
                    {
                        // Changed because of PIN
                        domain = existingCreds.Domainname;
                    }

                    if (password.Trim() == "")
                    {
                        // Changed because of PIN
                        password = existingCreds.Password;
                    }

                    string DataToSave = "";
                    DataToSave = Newtonsoft.Json.JsonConvert.SerializeObject(existingCreds);
                    if (DataToSave is object && DataToSave.Trim() != "")
                    {
                        if (DortaLia.TokenSerialManager.StoreDataForUser(User.Trim(), DataToSave, User.Trim(), domain.Trim(), password.Trim()))
                        {
                            System.Console.WriteLine("\r\nUpdated Softtoken in AD for " + User + "\r\n");
                        }
                        else
                        {
                            System.Console.WriteLine("\r\nCould not update Softtoken in AD for " + User + "\r\n");
                            ErrorCode = 1006;
                        }
                    }
                }
                else
                {
                    System.Console.WriteLine("\r\nNo need to update Softtoken in AD for " + User + "\r\n");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("\r\nCould not update Softtoken in AD for " + User + "\r\n");
                ErrorCode = 1006;
            }

            return result;
        }

        /// <summary>
        /// Records a card serial as a second factor for a user in AD. Spaces are removed from the
        /// serial, so "04 A1 B2" becomes "04A1B2", and it must then be longer than 4 characters.
        /// The AD registry switch is set before storing. Success is judged by reading the record
        /// back with HasUserThisSerial, not by the store call itself. A null user or serial sets
        /// 1003, a blank user sets 1002, a short serial sets 1004, and a failed read-back sets
        /// 1005.
        /// </summary>
        private static bool AddSecondFactor(string User, string Serial)
        {
            bool result = true;
            try
            {
                if (User is object & Serial is object)
                {
                    if (User.Trim() != "")
                    {
                        Serial = Serial.Replace(" ", "").Trim();
                        if (Serial.Length > 4)
                        {
                            try
                            {
                                System.Console.WriteLine("\r\nAdding " + Serial + " to AD for " + User + "\r\n");
                            }
                            catch (Exception ex)
                            {
                            }

                            try
                            {
                                // Second factor records are stored in Active Directory.
                                PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\Use_AD_altSecurityIdentities", true, true, "1");
                            }
                            catch (Exception ex)
                            {
                            }

                            try
                            {
                                // Called with empty extra arguments. Whether the serial really
                                // landed is checked on the next line.
                                DortaLia.TokenSerialManager.StoreSerialForUser(User.Trim(), Serial.Trim(), "", "", "");
                                try
                                {
                                    if (DortaLia.TokenSerialManager.HasUserThisSerial(User.Trim(), Serial.Trim()) == false)
                                    {
                                        System.Console.WriteLine("\r\nCould not add " + Serial + " to AD for " + User + "\r\n");
                                        ErrorCode = 1005;
                                    }
                                    else
                                    {
                                        System.Console.WriteLine("\r\nAdded " + Serial + " to AD for " + User + "\r\n");
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                        else
                        {
                            System.Console.WriteLine("\r\nCannot add without specifying serial\r\n");
                            ErrorCode = 1004;
                        }
                    }
                    else
                    {
                        System.Console.WriteLine("\r\nCannot add without specifying user\r\n");
                        ErrorCode = 1002;
                    }
                }
                else
                {
                    System.Console.WriteLine("\r\nCannot add without specifying user\r\n");
                    ErrorCode = 1003;
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        /// <summary>
        /// Returns false only when this PC is a domain member and no domain controller answers; in
        /// that case it prints a notice and sets 1002. Non-members, and any exception during the
        /// probe, count as available, so a failed probe never blocks the commands.
        /// </summary>
        private static bool DomainControllerAvailable()
        {
            bool available = true;
            try
            {
                if (DortaLia.TokenSerialManager.IsDomainMember())
                {
                    if (DortaLia.TokenSerialManager.IsDomainControllerReachable() == false)
                    {
                        System.Console.WriteLine("\r\nNo domain controller reachable - the Active Directory steps were NOT done. Run the command again when this PC is connected to the domain.\r\n");
                        ErrorCode = 1002;
                        available = false;
                    }
                }
            }
            catch (Exception ex)
            {
                available = true;
            }

            return available;
        }

        /// <summary>
        /// Returns the trimmed registry default PIN, or "0000" when the value is missing, blank or
        /// cannot be read. Main uses it to fill a blank PIN option.
        /// </summary>
        private static string ConfiguredDefaultPin()
        {
            // Default PIN configured centrally under HKLM\SOFTWARE\Selravio\CSP\DefaultSerialPIN.
            string pin = "";
            try
            {
                pin = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\CSP\DefaultSerialPIN", true, false);
            }
            catch (Exception ex)
            {
                pin = "";
            }

            if (pin is null)
            {
                pin = "";
            }

            if (pin.Trim() == "")
            {
                pin = "0000";
            }

            return pin.Trim();
        }

        /// <summary>
        /// Clears a user's AD entries by calling clearall and then clearDataall. Each call has its
        /// own try, so the second still runs when the first throws. A blank user sets 1000 and a
        /// null user sets 1001. The method always returns true.
        /// </summary>
        private static bool ClearAD(string User)
        {
            bool result = true;
            try
            {
                if (User is object)
                {
                    if (User.Trim() != "")
                    {
                        try
                        {
                            System.Console.WriteLine("\r\nClearing AD Entries for " + User + "\r\n");
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            DortaLia.TokenSerialManager.clearall(User);
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            DortaLia.TokenSerialManager.clearDataall(User);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    else
                    {
                        System.Console.WriteLine("\r\nClearing AD requires a user\r\n");
                        ErrorCode = 1000;
                    }
                }
                else
                {
                    System.Console.WriteLine("\r\nClearing AD requires a user\r\n");
                    ErrorCode = 1001;
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        /// <summary>
        /// Reports whether the process runs with 8-byte pointers. A pointer size of 4, or any other
        /// size, gives false.
        /// </summary>
        private static bool is64()
        {
            bool result = false;
            try
            {
                if (IntPtr.Size == 4)
                {
                    result = false;
                }
                else if (IntPtr.Size == 8)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
            }

            return result;
        }

    }
}
