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
    internal class ad_connector
    {
        private const string ATTRIBUTE_NAME = "altSecurityIdentities";
        private const string PREFIX = "mitetia_";
        private const string encPREFIX = "selravio_";

        // ---------- Sam based ----------
        public static bool SetNfcSerial(string samAccountName, string nfcSerial)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return SetNfcSerial_Core(samAccountName, nfcSerial);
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

        private static bool SetNfcSerial_Core(string samAccountName, string nfcSerial)
        {
            var de = GetUserDirectoryEntryBySam(samAccountName);
            return SetNfcSerial_Internal(de, nfcSerial);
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
            var de = GetUserDirectoryEntryBySam(samAccountName);
            return GetNfcSerial_Internal(de);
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
            var de = GetUserDirectoryEntryByGuid(userGuid);
            return SetNfcSerial_Internal(de, nfcSerial);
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
            var de = GetUserDirectoryEntryByGuid(userGuid);
            return GetNfcSerial_Internal(de);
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
                string defaultNamingContext = rootDSE.Properties["defaultNamingContext"][0].ToString();

                using DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + defaultNamingContext);

                using DirectorySearcher searcher = new DirectorySearcher(searchRoot)
                {
                    Filter = "(&(objectClass=user)(altSecurityIdentities=mitetia_" + AdLdapFilterEscaping.LdapEscape(nfcSerial) + "))"
                };
                searcher.PropertiesToLoad.Add("sAMAccountName");

                using (SearchResultCollection results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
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
            return users;
        }

        // ---------- Helpers ----------

        private static bool SetNfcSerial_Internal(DirectoryEntry de, string nfcSerial)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return SetNfcSerial_Internal_Core(de, nfcSerial);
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

        private static bool SetNfcSerial_Internal_Core(DirectoryEntry de, string nfcSerial)
        {
            try
            {
                if (de == null)
                    return false;

                PropertyValueCollection existing = de.Properties[ATTRIBUTE_NAME];
                List<object> toRemove = new List<object>();

                foreach (object item in existing)
                {
                    if (item.ToString().StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                        toRemove.Add(item);
                }

                foreach (object item in toRemove)
                    existing.Remove(item);

                existing.Add(PREFIX + nfcSerial);
                de.CommitChanges();
                de.Close();
                return true;
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.SetNfcSerial_Internal");
                de.Close();
                return false;
            }
        }

        private static string GetNfcSerial_Internal(DirectoryEntry de)
        {
            try
            {
                if (de == null)
                    return null;

                PropertyValueCollection values = de.Properties[ATTRIBUTE_NAME];
                foreach (object item in values)
                {
                    string value = item.ToString();
                    if (value.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                    {
                        de.Close();
                        return value.Substring(PREFIX.Length);
                    }
                }
                de.Close();
            }
            catch (Exception ex)
            {
                TOTPHelper.LogAdError(ex, "ad_connector.GetNfcSerial_Internal");
                throw;
            }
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

        private static string GuidToOctetString(Guid g)
        {
            byte[] bytes = g.ToByteArray();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (byte b in bytes)
                sb.AppendFormat("\\{0:X2}", b);
            return sb.ToString();
        }

        public static string GuidToString(Guid guid) => guid.ToString("D");
        public static Guid StringToGuid(string guidString) => Guid.Parse(guidString);
    }
}
