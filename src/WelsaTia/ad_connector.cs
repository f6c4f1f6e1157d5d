/*
 * Stores, reads and searches a card serial kept as one prefixed value of a user's multi-valued
 * altSecurityIdentities attribute in Active Directory. Each public call finds the user by
 * sAMAccountName or objectGUID under the domain's defaultNamingContext, binds a DirectoryEntry by
 * distinguished name, then hands it to a shared read or write helper that closes it. Every public
 * method and lookup is wrapped the same way: a stopwatch whose time is logged in finally, and
 * errors that are logged and rethrown. The reverse search runs its own LDAP filter and returns
 * every matching account name.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace PelveVik
{
    /// <summary>
    /// Holds no instance state; all members are static and share only the constants below.
    /// </summary>
    internal class ad_connector
    {
        /// <summary>
        /// Multi-valued attribute, so the serial lives beside unrelated values that the write path
        /// must leave in place.
        /// </summary>
        private const string ATTRIBUTE_NAME = "altSecurityIdentities";
        /// <summary>
        /// Marks which attribute value belongs to the serial; reads and replacements compare it
        /// without regard to case.
        /// </summary>
        private const string PREFIX = "mitetia_";
        private const string encPREFIX = "selravio_";

        // ---------- Sam based ----------
        public static bool SetNfcSerial(string samAccountName, string nfcSerial)
        {
            // Started before the lookup so the logged time covers lookup and write together;
            // finally logs it even when an exception escapes.
            var sw = Stopwatch.StartNew();
            try
            {
                return SetNfcSerial_Core(samAccountName, nfcSerial);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.SetNfcSerial");
                // Rethrowing keeps the original stack; write failures inside the core come back as
                // false, so exceptions reaching here come mainly from the lookup.
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "ad_connector.SetNfcSerial");
            }
        }

        /// <summary>
        /// An unknown sAMAccountName yields a null entry, which the write helper turns into false
        /// rather than an exception.
        /// </summary>
        private static bool SetNfcSerial_Core(string samAccountName, string nfcSerial)
        {
            var userEntry = GetUserDirectoryEntryBySam(samAccountName);
            return SetNfcSerial_Internal(userEntry, nfcSerial);
        }

        public static string GetNfcSerial(string samAccountName)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return GetNfcSerial_Core(samAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.GetNfcSerial");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "ad_connector.GetNfcSerial");
            }
        }

        private static string GetNfcSerial_Core(string samAccountName)
        {
            // A null entry for an unknown account makes the getter return null.
            var userEntry = GetUserDirectoryEntryBySam(samAccountName);
            return GetNfcSerial_Internal(userEntry);
        }

        // ---------- GUID based ----------
        public static bool SetNfcSerial(Guid userGuid, string nfcSerial)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return SetNfcSerial_Core(userGuid, nfcSerial);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.SetNfcSerial");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "ad_connector.SetNfcSerial");
            }
        }

        private static bool SetNfcSerial_Core(Guid userGuid, string nfcSerial)
        {
            // Same write path as the sAMAccountName overload; only the lookup differs.
            var userEntry = GetUserDirectoryEntryByGuid(userGuid);
            return SetNfcSerial_Internal(userEntry, nfcSerial);
        }

        public static string GetNfcSerial(Guid userGuid)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return GetNfcSerial_Core(userGuid);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.GetNfcSerial");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "ad_connector.GetNfcSerial");
            }
        }

        private static string GetNfcSerial_Core(Guid userGuid)
        {
            var userEntry = GetUserDirectoryEntryByGuid(userGuid);
            return GetNfcSerial_Internal(userEntry);
        }

        public static List<string> FindUserBySerial(string nfcSerial)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return FindUserBySerial_Core(nfcSerial);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.FindUserBySerial");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "ad_connector.FindUserBySerial");
            }
        }

        private static List<string> FindUserBySerial_Core(string nfcSerial)
        {
            List<string> users = new List<string>();
            try
            {
                using DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
                // The search base comes from RootDSE, so the query covers the default domain of
                // the current connection.
                string defaultNamingContext = rootDSE.Properties["defaultNamingContext"][0].ToString();

                using DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + defaultNamingContext);

                using DirectorySearcher searcher = new DirectorySearcher(searchRoot)
                {
                    Filter = "(&(objectClass=user)(altSecurityIdentities=mitetia_" + AdLdapFilterEscaping.LdapEscape(nfcSerial) + "))"
                };
                // The filter matches users with an exact prefixed value; the serial is escaped so
                // characters such as * or ( cannot change the filter's structure. Only
                // sAMAccountName is loaded.
                searcher.PropertiesToLoad.Add("sAMAccountName");

                // FindAll returns every match, so a serial stored on several users yields several
                // names; the collection is disposed after reading.
                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        // Results without sAMAccountName are skipped instead of throwing.
                        if (result.Properties.Contains("sAMAccountName"))
                            users.Add(result.Properties["sAMAccountName"][0].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.FindUserBySerial");
                throw;
            }
            // An empty list, not null, means no user holds the serial.
            return users;
        }

        // ---------- Helpers ----------

        private static bool SetNfcSerial_Internal(DirectoryEntry userEntry, string nfcSerial)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return SetNfcSerial_Internal_Core(userEntry, nfcSerial);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.SetNfcSerial_Internal");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "ad_connector.SetNfcSerial_Internal");
            }
        }

        private static bool SetNfcSerial_Internal_Core(DirectoryEntry userEntry, string nfcSerial)
        {
            try
            {
                // A failed lookup arrives as null and is reported as false.
                if (userEntry == null)
                    return false;

                PropertyValueCollection existing = userEntry.Properties[ATTRIBUTE_NAME];
                List<object> toRemove = new List<object>();

                // Matches are collected first because removing from the collection while
                // enumerating it would throw.
                foreach (object item in existing)
                {
                    // Every prefixed value is removed, so at most one remains after the write.
                    // Example: {"X509:...", "MITETIA_old"} becomes {"X509:...", "mitetia_123"} for
                    // serial "123".
                    if (item.ToString().StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                        toRemove.Add(item);
                }

                foreach (object item in toRemove)
                    existing.Remove(item);

                // A null or empty serial still stores the bare prefix, since string concatenation
                // treats null as empty.
                existing.Add(PREFIX + nfcSerial);
                // Nothing reaches the directory until this commit; the removals and addition are
                // sent together.
                userEntry.CommitChanges();
                userEntry.Close();
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into false, so the caller's catch sees no exception
                // from the write itself.
                TOTPHelper.LogAdError(ex, "ad_connector.SetNfcSerial_Internal");
                userEntry.Close();
                return false;
            }
        }

        private static string GetNfcSerial_Internal(DirectoryEntry userEntry)
        {
            try
            {
                if (userEntry == null)
                    return null;

                PropertyValueCollection values = userEntry.Properties[ATTRIBUTE_NAME];
                foreach (object item in values)
                {
                    string value = item.ToString();
                    // The first prefixed value wins; Substring drops the prefix, so "MITETIA_04A1"
                    // returns "04A1".
                    if (value.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                    {
                        userEntry.Close();
                        return value.Substring(PREFIX.Length);
                    }
                }
                userEntry.Close();
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.GetNfcSerial_Internal");
                throw;
            }
            // Null means either no user entry or no prefixed value.
            return null;
        }

        // ---------- DirectoryEntry lookup by sAMAccountName ----------
        private static DirectoryEntry GetUserDirectoryEntryBySam(string samAccountName)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return GetUserDirectoryEntryBySam_Core(samAccountName);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.GetUserDirectoryEntryBySam");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "ad_connector.GetUserDirectoryEntryBySam");
            }
        }

        private static DirectoryEntry GetUserDirectoryEntryBySam_Core(string samAccountName)
        {
            try
            {
                using DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
                string defaultNamingContext = rootDSE.Properties["defaultNamingContext"][0].ToString();

                using DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + defaultNamingContext);

                using DirectorySearcher searcher = new DirectorySearcher(searchRoot)
                {
                    Filter = "(sAMAccountName=" + AdLdapFilterEscaping.LdapEscape(samAccountName) + ")",
                    SearchScope = SearchScope.Subtree,
                    PropertiesToLoad = { "distinguishedName" }
                };

                // FindOne returns the first match or null; the returned entry is bound by
                // distinguished name, and the helper that receives it is the one that closes it.
                SearchResult result = searcher.FindOne();
                if (result != null)
                {
                    string distinguishedName = result.Properties["distinguishedName"][0].ToString();
                    return new DirectoryEntry("LDAP://" + distinguishedName);
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.GetUserDirectoryEntryBySam");
                throw;
            }
            // An unknown account name gives null, not an exception.
            return null;
        }

        // ---------- DirectoryEntry lookup by objectGUID ----------
        private static DirectoryEntry GetUserDirectoryEntryByGuid(Guid userGuid)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return GetUserDirectoryEntryByGuid_Core(userGuid);
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.GetUserDirectoryEntryByGuid");
                throw;
            }
            finally
            {
                TOTPHelper.LogAdTime(sw, "ad_connector.GetUserDirectoryEntryByGuid");
            }
        }

        private static DirectoryEntry GetUserDirectoryEntryByGuid_Core(Guid userGuid)
        {
            try
            {
                using DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
                string defaultNamingContext = rootDSE.Properties["defaultNamingContext"][0].ToString();

                using DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + defaultNamingContext);

                using DirectorySearcher searcher = new DirectorySearcher(searchRoot)
                {
                    Filter = "(&(objectClass=user)(objectGUID=" + GuidToOctetString(userGuid) + "))",
                    SearchScope = SearchScope.Subtree,
                    PropertiesToLoad = { "distinguishedName" }
                };

                // The objectGUID filter matches the stored binary value byte for byte through
                // backslash-hex escapes.
                SearchResult result = searcher.FindOne();
                if (result != null)
                {
                    string distinguishedName = result.Properties["distinguishedName"][0].ToString();
                    return new DirectoryEntry("LDAP://" + distinguishedName);
                }
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.GetUserDirectoryEntryByGuid");
                throw;
            }
            return null;
        }

        private static string GuidToOctetString(Guid guid)
        {
            // ToByteArray writes the first three GUID fields little-endian, the order in which
            // objectGUID is stored: 00112233-4455-6677-8899-aabbccddeeff gives bytes 33 22 11 00
            // 55 44 77 66 88 99 AA BB CC DD EE FF.
            byte[] bytes = guid.ToByteArray();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (byte b in bytes)
                sb.AppendFormat("\\{0:X2}", b);
            return sb.ToString();
        }

        /// <summary>
        /// "D" gives the 36-character hyphenated form, which StringToGuid parses back to the same
        /// value; Guid.Parse throws on null or malformed input.
        /// </summary>
        public static string GuidToString(Guid guid) => guid.ToString("D");
        public static Guid StringToGuid(string guidString) => Guid.Parse(guidString);
    }
}
