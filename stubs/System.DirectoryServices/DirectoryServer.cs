// Stand-in for what .NET Framework's System.DirectoryServices gets from ADSI's LDAP provider and the
// Windows domain: which directory server a serverless path or a domain name means (the domain controller
// of the machine's domain, here the one that stubs/standin.env names), whose identity a bind uses (the
// machine's Kerberos identity, here MITETIA_BIND_DN / MITETIA_BIND_PASSWORD; or an explicit user, found
// by sAMAccountName, userPrincipalName or DOMAIN\user), what comes back as byte[] and what as string
// (AD's binary attributes), and which exception an LDAP failure becomes.
// Internal; the AccountManagement stand-in uses it too (InternalsVisibleTo in AssemblyInfo.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    internal sealed class DirectoryServer
    {
        internal readonly string Host;
        internal readonly int Port;

        private DirectoryServer(string host, int port)
        {
            Host = host;
            Port = port;
        }

        // ---------- settings (stubs/standin.env) ----------

        internal static string Setting(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return value == null ? "" : value.Trim();
        }

        private static int DcPort()
        {
            int port;
            string text = Setting("MITETIA_DC_PORT");
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port > 0 && port < 65536 ? port : 389;
        }

        // The domain controller of the machine's domain. Unjoined (MITETIA_DOMAIN unset) or no controller
        // named: serverless binding fails as on an unjoined Windows machine.
        internal static DirectoryServer DomainController()
        {
            string host = Setting("MITETIA_DC_HOST");
            if (Setting("MITETIA_DOMAIN").Length == 0 || host.Length == 0)
            {
                throw NewComException(0x8007054B, "The specified domain either does not exist or could not be contacted.", null);
            }
            return new DirectoryServer(host, DcPort());
        }

        // The domain controller of a domain named by its NetBIOS or DNS name (as PrincipalContext names it);
        // unlike a serverless path this needs no membership, as Windows locates a named domain's DC by DNS.
        internal static DirectoryServer DomainControllerOf(string domainName)
        {
            string host = Setting("MITETIA_DC_HOST");
            if (!IsDomainName(domainName) || host.Length == 0)
            {
                throw NewComException(0x8007054B, "The specified domain either does not exist or could not be contacted.", domainName);
            }
            return new DirectoryServer(host, DcPort());
        }

        // A NetBIOS or DNS name of the machine's domain (as a PrincipalContext or DOMAIN\user names it)
        internal static bool IsDomainName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            string netbios = Setting("MITETIA_DOMAIN");
            string dns = Setting("MITETIA_DNS_DOMAIN");
            return (netbios.Length > 0 && string.Equals(name, netbios, StringComparison.OrdinalIgnoreCase))
                || (dns.Length > 0 && string.Equals(name, dns, StringComparison.OrdinalIgnoreCase));
        }

        // ---------- connections ----------

        private LdapConnection Connect()
        {
            LdapConnection conn = new LdapConnection();
            try
            {
                conn.Connect(Host, Port);
                return conn;
            }
            catch (LdapException)
            {
                Close(conn);
                throw;
            }
            catch (Exception e)
            {
                Close(conn);
                throw new LdapException("Connect Error", LdapException.CONNECT_ERROR, e.Message, e);
            }
        }

        internal static void Close(LdapConnection conn)
        {
            if (conn == null)
            {
                return;
            }
            try
            {
                conn.Disconnect();
            }
            catch (Exception)
            {
                // the connection is gone either way
            }
        }

        // Bound as the machine's identity (MITETIA_BIND_DN; anonymous when unset)
        internal LdapConnection BindService()
        {
            LdapConnection conn = Connect();
            string dn = Setting("MITETIA_BIND_DN");
            try
            {
                if (dn.Length > 0)
                {
                    SimpleBind(conn, dn, Setting("MITETIA_BIND_PASSWORD"));
                }
                return conn;
            }
            catch (LdapException e) when (e.ResultCode == LdapException.INVALID_CREDENTIALS)
            {
                // not a wrong user password: the machine itself cannot log on to its domain
                Close(conn);
                throw new LdapException("Local Error", LdapException.LOCAL_ERROR,
                    "the machine's identity (MITETIA_BIND_DN " + dn + ") was refused by the directory: " + e.LdapErrorMessage, e);
            }
            catch
            {
                Close(conn);
                throw;
            }
        }

        // Bound as the account with that password
        internal LdapConnection BindAs(string account, string password)
        {
            string dn = ResolveAccountDn(account, null);
            if (dn == null)
            {
                throw new LdapException("Invalid Credentials", LdapException.INVALID_CREDENTIALS, "no account " + account + " in the directory");
            }
            return BindDn(dn, password);
        }

        internal LdapConnection BindDn(string dn, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                // never an unauthenticated bind (a DN with no password binds anonymously in LDAP)
                throw new LdapException("Invalid Credentials", LdapException.INVALID_CREDENTIALS, "empty password");
            }
            LdapConnection conn = Connect();
            try
            {
                SimpleBind(conn, dn, password);
                return conn;
            }
            catch
            {
                Close(conn);
                throw;
            }
        }

        // An LDAP v3 simple bind, sent as an ordinary request. Not LdapConnection.Bind: Mono's Novell library
        // hands a bind's reply to the caller before its reader thread releases the connection's write
        // semaphore, and the next request or a Disconnect then makes that thread throw ("freeWriteSemaphore:
        // thread does not own the semaphore"), which ends the process. The server sees the same bind.
        private static void SimpleBind(LdapConnection conn, string dn, string password)
        {
            LdapBindRequest request = new LdapBindRequest(LdapConnection.Ldap_V3, dn, ToSBytes(Encoding.UTF8.GetBytes(password ?? "")), null);
            LdapMessageQueue queue = conn.SendRequest(request, null);
            LdapResponse response = queue.getResponse() as LdapResponse;
            if (response == null)
            {
                throw new LdapException("Local Error", LdapException.LOCAL_ERROR, "no answer to the bind");
            }
            if (response.ResultCode != LdapException.SUCCESS)
            {
                throw new LdapException(LdapException.resultCodeToString(response.ResultCode), response.ResultCode, response.ErrorMessage);
            }
        }

        // ---------- reading ----------

        internal static LdapEntry ReadRootDse(LdapConnection conn)
        {
            List<LdapEntry> found = Search(conn, "", LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { "*", "+" }, 0);
            if (found.Count == 0)
            {
                throw new LdapException("No Such Object", LdapException.NO_SUCH_OBJECT, "no root DSE");
            }
            return found[0];
        }

        internal static string FirstString(LdapEntry entry, string attribute)
        {
            LdapAttribute attr = entry.getAttribute(attribute);
            return attr == null || attr.size() == 0 ? null : attr.StringValue;
        }

        // The server's defaultNamingContext (root DSE)
        internal static string DefaultNamingContext(LdapConnection conn)
        {
            string dn = FirstString(ReadRootDse(conn), "defaultNamingContext");
            if (string.IsNullOrEmpty(dn))
            {
                throw new LdapException("No Such Object", LdapException.NO_SUCH_OBJECT, "the root DSE has no defaultNamingContext");
            }
            return dn;
        }

        // DC=corp,DC=example,DC=test -> corp.example.test
        internal static string DnsNameFromDn(string dn)
        {
            StringBuilder dns = new StringBuilder();
            foreach (string rdn in dn.Split(','))
            {
                string part = rdn.Trim();
                if (part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    if (dns.Length > 0)
                    {
                        dns.Append('.');
                    }
                    dns.Append(part.Substring(3));
                }
            }
            return dns.ToString();
        }

        // The DN of an account named as a DN, DOMAIN\name, name@upn-suffix or sAMAccountName; null if none
        // (or more than one) matches. Searched as the machine's identity, as the DC resolves names itself.
        // objectClass: restricts the match (UserPrincipal: "user"); null: any object with that name.
        internal string ResolveAccountDn(string account, string objectClass)
        {
            if (string.IsNullOrEmpty(account))
            {
                return null;
            }
            string classFilter = objectClass == null ? "" : "(objectClass=" + EscapeFilterValue(objectClass) + ")";
            LdapConnection conn = BindService();
            try
            {
                if (account.IndexOf('=') >= 0)
                {
                    // a DN (sAMAccountName may not contain '=')
                    List<LdapEntry> byDn;
                    try
                    {
                        byDn = Search(conn, account, LdapConnection.SCOPE_BASE, objectClass == null ? "(objectClass=*)" : classFilter, new[] { LdapConnection.NO_ATTRS }, 1);
                    }
                    catch (LdapException e) when (e.ResultCode == LdapException.NO_SUCH_OBJECT || e.ResultCode == LdapException.INVALID_DN_SYNTAX)
                    {
                        return null;
                    }
                    return byDn.Count == 1 ? byDn[0].DN : null;
                }

                string filter;
                int backslash = account.IndexOf('\\');
                int at = account.LastIndexOf('@');
                if (backslash >= 0)
                {
                    string domain = account.Substring(0, backslash);
                    string name = account.Substring(backslash + 1);
                    if (!IsDomainName(domain) && !string.Equals(domain, DnsNameFromDn(DefaultNamingContext(conn)), StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    filter = "(sAMAccountName=" + EscapeFilterValue(name) + ")";
                }
                else if (at > 0)
                {
                    // an explicit UPN, or name@<the domain's DNS name> (AD's implicit UPN)
                    string name = account.Substring(0, at);
                    string suffix = account.Substring(at + 1);
                    filter = "(userPrincipalName=" + EscapeFilterValue(account) + ")";
                    if (IsDomainName(suffix) || string.Equals(suffix, DnsNameFromDn(DefaultNamingContext(conn)), StringComparison.OrdinalIgnoreCase))
                    {
                        filter = "(|" + filter + "(sAMAccountName=" + EscapeFilterValue(name) + "))";
                    }
                }
                else
                {
                    filter = "(sAMAccountName=" + EscapeFilterValue(account) + ")";
                }
                if (classFilter.Length > 0)
                {
                    filter = "(&" + classFilter + filter + ")";
                }
                List<LdapEntry> found = Search(conn, DefaultNamingContext(conn), LdapConnection.SCOPE_SUB, filter, new[] { LdapConnection.NO_ATTRS }, 2);
                return found.Count == 1 ? found[0].DN : null;
            }
            finally
            {
                Close(conn);
            }
        }

        // A search; sizeLimit 0: all the server gives. A size or administrative limit ends the results without
        // an error, as ADSI does.
        internal static List<LdapEntry> Search(LdapConnection conn, string baseDn, int scope, string filter, string[] attributes, int sizeLimit)
        {
            LdapSearchConstraints constraints = new LdapSearchConstraints(conn.SearchConstraints);
            constraints.MaxResults = sizeLimit;
            constraints.ReferralFollowing = false;
            LdapSearchResults results = conn.Search(baseDn, scope, filter, attributes, false, constraints);
            List<LdapEntry> entries = new List<LdapEntry>();
            while (results.hasMore())
            {
                try
                {
                    entries.Add(results.next());
                }
                catch (LdapReferralException)
                {
                    // a continuation reference into another naming context: not chased
                }
                catch (LdapException e) when (e.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED || e.ResultCode == LdapException.ADMIN_LIMIT_EXCEEDED)
                {
                    break;
                }
            }
            return entries;
        }

        // ---------- values: byte[] or string ----------

        // AD's attributes whose values are octets, not text (the ones the callers read)
        private static readonly HashSet<string> BinaryAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "objectSid", "objectGUID", "nTSecurityDescriptor",
        };

        // An attribute's values as ADSI hands them over: byte[] for binary attributes, string otherwise.
        internal static object[] Values(LdapAttribute attribute)
        {
            sbyte[][] raw = attribute.ByteValueArray;
            bool binary = BinaryAttributes.Contains(LdapAttribute.getBaseName(attribute.Name));
            object[] values = new object[raw == null ? 0 : raw.Length];
            for (int i = 0; i < values.Length; i++)
            {
                byte[] bytes = ToBytes(raw[i]);
                values[i] = binary ? (object)bytes : Encoding.UTF8.GetString(bytes);
            }
            return values;
        }

        // The attributes of an entry, by name (case-insensitive), with distinguishedName added from the
        // entry's DN when asked for (or all asked for) and the server has no such attribute (AD always has one).
        internal static Dictionary<string, object[]> Properties(LdapEntry entry, bool withDistinguishedName)
        {
            Dictionary<string, object[]> properties = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in entry.getAttributeSet())
            {
                LdapAttribute attribute = (LdapAttribute)item;
                properties[attribute.Name] = Values(attribute);
            }
            if (withDistinguishedName && !properties.ContainsKey("distinguishedName") && !string.IsNullOrEmpty(entry.DN))
            {
                properties["distinguishedName"] = new object[] { entry.DN };
            }
            return properties;
        }

        // A value as the directory takes it: octets for byte[], else its text
        internal static LdapAttribute Attribute(string name, IEnumerable<object> values)
        {
            LdapAttribute attribute = new LdapAttribute(name);
            foreach (object value in values)
            {
                byte[] bytes = value as byte[];
                if (bytes != null)
                {
                    attribute.addValue(ToSBytes(bytes));
                }
                else if (value is bool)
                {
                    attribute.addValue((bool)value ? "TRUE" : "FALSE");
                }
                else
                {
                    attribute.addValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            return attribute;
        }

        internal static bool ValueEquals(object a, object b)
        {
            byte[] x = a as byte[];
            byte[] y = b as byte[];
            if (x != null && y != null)
            {
                if (x.Length != y.Length)
                {
                    return false;
                }
                for (int i = 0; i < x.Length; i++)
                {
                    if (x[i] != y[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return Equals(a, b);
        }

        internal static byte[] ToBytes(sbyte[] value)
        {
            if (value == null)
            {
                return new byte[0];
            }
            byte[] bytes = new byte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
            return bytes;
        }

        internal static sbyte[] ToSBytes(byte[] value)
        {
            sbyte[] bytes = new sbyte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
            return bytes;
        }

        // RFC 4515 value escape
        internal static string EscapeFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

        // ---------- failures as Windows reports them ----------

        internal static bool IsServerDown(LdapException e)
        {
            switch (e.ResultCode)
            {
                case LdapException.CONNECT_ERROR:
                case LdapException.SERVER_DOWN:
                case LdapException.UNAVAILABLE:
                    return true;
                default:
                    return false;
            }
        }

        internal static Exception NewComException(uint hresult, string text, string detail)
        {
            return new COMException(detail == null ? text : text + " (" + detail + ")", unchecked((int)hresult));
        }

        // The exception ADSI's LDAP provider raises for an LDAP result, as far as the callers tell them apart:
        // UnauthorizedAccessException for a refused operation (E_ACCESSDENIED, as COM interop maps it), a
        // COMException "server not operational" when no server answers, else one COMException with the LDAP result.
        internal static Exception ToComException(LdapException e)
        {
            string detail = "LDAP " + e.ResultCode.ToString(CultureInfo.InvariantCulture) + " " + e.resultCodeToString()
                + (string.IsNullOrEmpty(e.LdapErrorMessage) ? "" : ": " + e.LdapErrorMessage);
            if (IsServerDown(e))
            {
                return NewComException(0x8007203A, "The server is not operational.", detail);
            }
            if (e.ResultCode == LdapException.INSUFFICIENT_ACCESS_RIGHTS)
            {
                return new UnauthorizedAccessException("Access is denied. (" + detail + ")", e);
            }
            return NewComException(0x80004005, "Unspecified error", detail);
        }
    }
}
