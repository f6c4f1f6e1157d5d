// Stand-in for what .NET Framework's System.DirectoryServices gets from ADSI's LDAP provider and the
// Windows domain: which directory server a path or a domain name means (a serverless path goes to the
// domain controller of the machine's domain, here the one that stubs/standin.env names), whose identity
// a bind uses (the machine's Kerberos identity, here MITETIA_BIND_DN / MITETIA_BIND_PASSWORD; or an
// explicit user, found by sAMAccountName, userPrincipalName or DOMAIN\user), what comes back as byte[]
// and what as string (from the server's schema), and which COMException an LDAP failure becomes.
// Internal; the AccountManagement stand-in uses it too (InternalsVisibleTo in AssemblyInfo.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    internal sealed class DirectoryServer
    {
        // A client-side limit, so that a server that accepts the connection but never answers cannot hang the caller.
        private const int OperationTimeoutMs = 30000;
        private const string PagedResultsOid = "1.2.840.113556.1.4.319";

        internal readonly string Host;
        internal readonly int Port;
        // true when the path named no server (the domain controller of the machine's domain)
        internal readonly bool Serverless;

        private DirectoryServer(string host, int port, bool serverless)
        {
            Host = host;
            Port = port;
            Serverless = serverless;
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
            return new DirectoryServer(host, DcPort(), true);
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
            return new DirectoryServer(host, DcPort(), false);
        }

        // "host" or "host:port" from a path or a context name. The controller's own host name keeps its port setting.
        internal static DirectoryServer Named(string hostAndPort)
        {
            string host = hostAndPort;
            int port = 0;
            int colon = hostAndPort.LastIndexOf(':');
            if (colon > 0 && hostAndPort.IndexOf(']') < colon)
            {
                if (!int.TryParse(hostAndPort.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
                {
                    throw NewComException(0x80005000, "Unknown error (0x80005000)", "bad port in " + hostAndPort);
                }
                host = hostAndPort.Substring(0, colon);
            }
            host = host.Trim('[', ']');
            if (port == 0)
            {
                port = string.Equals(host, Setting("MITETIA_DC_HOST"), StringComparison.OrdinalIgnoreCase) ? DcPort() : 389;
            }
            return new DirectoryServer(host, port, false);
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

        // "LDAP://host[:port]" for a server path, "LDAP://" for a serverless one
        internal string PathPrefix
        {
            get
            {
                if (Serverless)
                {
                    return "LDAP://";
                }
                return "LDAP://" + (Port == 389 ? Host : Host + ":" + Port.ToString(CultureInfo.InvariantCulture)) + "/";
            }
        }

        // ---------- connections ----------

        private LdapConnection Connect()
        {
            LdapConnection conn = new LdapConnection();
            LdapConstraints cons = conn.Constraints;
            cons.TimeLimit = OperationTimeoutMs;
            conn.Constraints = cons;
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

        // Bound as the account with that password; null account: the machine's identity
        internal LdapConnection BindAs(string account, string password)
        {
            if (account == null)
            {
                return BindService();
            }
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
            List<LdapEntry> found = Search(conn, "", LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { "*", "+" }, 0, 0);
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
                        byDn = Search(conn, account, LdapConnection.SCOPE_BASE, objectClass == null ? "(objectClass=*)" : classFilter, new[] { LdapConnection.NO_ATTRS }, 1, 0);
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
                List<LdapEntry> found = Search(conn, DefaultNamingContext(conn), LdapConnection.SCOPE_SUB, filter, new[] { LdapConnection.NO_ATTRS }, 2, 0);
                return found.Count == 1 ? found[0].DN : null;
            }
            finally
            {
                Close(conn);
            }
        }

        // A search; sizeLimit 0: all the server gives, pageSize > 0: in pages (the Simple Paged Results
        // control, as ADSI uses it for DirectorySearcher.PageSize). A size or administrative limit ends the
        // results without an error, as ADSI does.
        internal static List<LdapEntry> Search(LdapConnection conn, string baseDn, int scope, string filter, string[] attributes, int sizeLimit, int pageSize)
        {
            List<LdapEntry> entries = new List<LdapEntry>();
            byte[] cookie = new byte[0];
            while (true)
            {
                LdapSearchConstraints cons = new LdapSearchConstraints(conn.SearchConstraints);
                cons.MaxResults = sizeLimit;
                cons.TimeLimit = OperationTimeoutMs;
                cons.ReferralFollowing = false;
                if (pageSize > 0)
                {
                    cons.setControls(new LdapControl(PagedResultsOid, false, ToSBytes(EncodePagedRequest(pageSize, cookie))));
                }
                LdapSearchResults results = conn.Search(baseDn, scope, filter, attributes, false, cons);
                bool limited = false;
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
                        limited = true;
                        break;
                    }
                }
                if (pageSize <= 0 || limited || (sizeLimit > 0 && entries.Count >= sizeLimit))
                {
                    return entries;
                }
                cookie = null;
                LdapControl[] controls = results.ResponseControls;
                if (controls != null)
                {
                    foreach (LdapControl control in controls)
                    {
                        if (control != null && control.ID == PagedResultsOid)
                        {
                            cookie = DecodePagedCookie(ToBytes(control.getValue()));
                        }
                    }
                }
                if (cookie == null || cookie.Length == 0)
                {
                    // last page, or a server without paging that sent everything at once
                    return entries;
                }
            }
        }

        // ---------- values: byte[] or string, from the server's schema ----------

        private static readonly Dictionary<string, HashSet<string>> BinaryAttributesByServer = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly object SchemaLock = new object();

        // LDAP syntaxes whose values are octets, not text: Octet String, Binary, Certificate,
        // Certificate List, Certificate Pair, JPEG, Audio
        private static readonly HashSet<string> BinarySyntaxes = new HashSet<string>
        {
            "1.3.6.1.4.1.1466.115.121.1.40", "1.3.6.1.4.1.1466.115.121.1.5", "1.3.6.1.4.1.1466.115.121.1.8",
            "1.3.6.1.4.1.1466.115.121.1.9", "1.3.6.1.4.1.1466.115.121.1.10", "1.3.6.1.4.1.1466.115.121.1.28",
            "1.3.6.1.4.1.1466.115.121.1.4",
        };

        // The names (and OIDs) of the attribute types with a binary syntax, read once per server from its
        // subschema entry. Null when the schema cannot be read (then values are told apart by their bytes).
        internal HashSet<string> BinaryAttributes(LdapConnection conn)
        {
            string key = Host + ":" + Port.ToString(CultureInfo.InvariantCulture);
            lock (SchemaLock)
            {
                HashSet<string> known;
                if (BinaryAttributesByServer.TryGetValue(key, out known))
                {
                    return known;
                }
            }
            HashSet<string> binary;
            try
            {
                string subschema = FirstString(ReadRootDse(conn), "subschemaSubentry");
                if (string.IsNullOrEmpty(subschema))
                {
                    return null;
                }
                List<LdapEntry> found = Search(conn, subschema, LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { "attributeTypes" }, 0, 0);
                LdapAttribute types = found.Count == 1 ? found[0].getAttribute("attributeTypes") : null;
                if (types == null)
                {
                    return null;
                }
                binary = BinaryAttributesFromSchema(types.StringValueArray);
            }
            catch (LdapException)
            {
                return null;
            }
            lock (SchemaLock)
            {
                BinaryAttributesByServer[key] = binary;
            }
            return binary;
        }

        private static readonly Regex NamesRx = new Regex(@"\bNAME\s+(?:'([^']*)'|\(([^)]*)\))", RegexOptions.Compiled);
        private static readonly Regex SupRx = new Regex(@"\bSUP\s+'?([\w.;-]+)'?", RegexOptions.Compiled);
        private static readonly Regex SyntaxRx = new Regex(@"\bSYNTAX\s+'?([\d.]+)", RegexOptions.Compiled);
        private static readonly Regex OidRx = new Regex(@"^\(\s*([\w.-]+)", RegexOptions.Compiled);

        private static HashSet<string> BinaryAttributesFromSchema(string[] definitions)
        {
            // name or OID -> (all names of the type, SUP, SYNTAX)
            Dictionary<string, string[]> namesOf = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> supOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> syntaxOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string[]> types = new List<string[]>();
            foreach (string definition in definitions)
            {
                List<string> names = new List<string>();
                Match oid = OidRx.Match(definition);
                if (oid.Success)
                {
                    names.Add(oid.Groups[1].Value);
                }
                Match name = NamesRx.Match(definition);
                if (name.Success)
                {
                    string list = name.Groups[1].Success ? "'" + name.Groups[1].Value + "'" : name.Groups[2].Value;
                    foreach (Match quoted in Regex.Matches(list, "'([^']*)'"))
                    {
                        names.Add(quoted.Groups[1].Value);
                    }
                }
                if (names.Count == 0)
                {
                    continue;
                }
                string[] all = names.ToArray();
                types.Add(all);
                Match sup = SupRx.Match(definition);
                Match syntax = SyntaxRx.Match(definition);
                foreach (string n in all)
                {
                    namesOf[n] = all;
                    if (sup.Success)
                    {
                        supOf[n] = sup.Groups[1].Value;
                    }
                    if (syntax.Success)
                    {
                        syntaxOf[n] = syntax.Groups[1].Value;
                    }
                }
            }
            HashSet<string> binary = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] all in types)
            {
                // the syntax is the type's own or, failing that, its nearest supertype's
                string current = all[0];
                string syntax = null;
                for (int depth = 0; depth < 16 && current != null && syntax == null; depth++)
                {
                    if (!syntaxOf.TryGetValue(current, out syntax))
                    {
                        syntax = null;
                        string sup;
                        current = supOf.TryGetValue(current, out sup) ? sup : null;
                    }
                }
                if (syntax != null && BinarySyntaxes.Contains(syntax))
                {
                    foreach (string n in all)
                    {
                        binary.Add(n);
                    }
                }
            }
            return binary;
        }

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        // An attribute's values as ADSI hands them over: byte[] for binary syntaxes, string otherwise.
        internal static object[] Values(LdapAttribute attribute, HashSet<string> binaryAttributes)
        {
            sbyte[][] raw = attribute.ByteValueArray;
            string baseName = LdapAttribute.getBaseName(attribute.Name);
            bool? binary = null;
            if (attribute.Name.IndexOf(";binary", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                binary = true;
            }
            else if (binaryAttributes != null)
            {
                binary = binaryAttributes.Contains(baseName);
            }
            object[] values = new object[raw == null ? 0 : raw.Length];
            for (int i = 0; i < values.Length; i++)
            {
                byte[] bytes = ToBytes(raw[i]);
                if (binary == true)
                {
                    values[i] = bytes;
                }
                else if (binary == false)
                {
                    values[i] = Encoding.UTF8.GetString(bytes);
                }
                else
                {
                    // schema unknown: text if the bytes are UTF-8
                    try
                    {
                        values[i] = StrictUtf8.GetString(bytes);
                    }
                    catch (ArgumentException)
                    {
                        values[i] = bytes;
                    }
                }
            }
            return values;
        }

        // The attributes of an entry, by name (case-insensitive), with distinguishedName added from the
        // entry's DN when asked for (or all asked for) and the server has no such attribute (AD always has one).
        internal static Dictionary<string, object[]> Properties(LdapEntry entry, HashSet<string> binaryAttributes, bool withDistinguishedName)
        {
            Dictionary<string, object[]> properties = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            foreach (object item in entry.getAttributeSet())
            {
                LdapAttribute attribute = (LdapAttribute)item;
                properties[attribute.Name] = Values(attribute, binaryAttributes);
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

        // ---------- the Simple Paged Results control (RFC 2696): SEQUENCE { size INTEGER, cookie OCTET STRING } ----------

        private static byte[] EncodePagedRequest(int size, byte[] cookie)
        {
            List<byte> integer = new List<byte>();
            uint v = (uint)size;
            do
            {
                integer.Insert(0, (byte)(v & 0xFF));
                v >>= 8;
            }
            while (v != 0);
            if ((integer[0] & 0x80) != 0)
            {
                integer.Insert(0, 0);
            }
            List<byte> body = new List<byte>();
            body.Add(0x02);
            body.AddRange(BerLength(integer.Count));
            body.AddRange(integer);
            body.Add(0x04);
            body.AddRange(BerLength(cookie.Length));
            body.AddRange(cookie);
            List<byte> sequence = new List<byte>();
            sequence.Add(0x30);
            sequence.AddRange(BerLength(body.Count));
            sequence.AddRange(body);
            return sequence.ToArray();
        }

        private static byte[] BerLength(int length)
        {
            if (length < 0x80)
            {
                return new[] { (byte)length };
            }
            List<byte> octets = new List<byte>();
            for (int v = length; v != 0; v >>= 8)
            {
                octets.Insert(0, (byte)(v & 0xFF));
            }
            octets.Insert(0, (byte)(0x80 | octets.Count));
            return octets.ToArray();
        }

        private static byte[] DecodePagedCookie(byte[] value)
        {
            int pos = 0;
            if (!ReadTag(value, ref pos, 0x30))
            {
                return null;
            }
            int length;
            if (!ReadTag(value, ref pos, 0x02) || !ReadLength(value, ref pos, out length))
            {
                return null;
            }
            pos += length;
            if (!ReadTag(value, ref pos, 0x04) || !ReadLength(value, ref pos, out length) || pos + length > value.Length)
            {
                return null;
            }
            byte[] cookie = new byte[length];
            Array.Copy(value, pos, cookie, 0, length);
            return cookie;
        }

        private static bool ReadTag(byte[] value, ref int pos, byte tag)
        {
            if (pos >= value.Length || value[pos] != tag)
            {
                return false;
            }
            pos++;
            if (tag == 0x30)
            {
                int ignored;
                return ReadLength(value, ref pos, out ignored);
            }
            return true;
        }

        private static bool ReadLength(byte[] value, ref int pos, out int length)
        {
            length = 0;
            if (pos >= value.Length)
            {
                return false;
            }
            int first = value[pos++];
            if (first < 0x80)
            {
                length = first;
                return true;
            }
            int count = first & 0x7F;
            if (count == 0 || count > 4 || pos + count > value.Length)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                length = (length << 8) | value[pos++];
            }
            return length >= 0;
        }

        // ---------- failures as Windows reports them ----------

        internal static bool IsServerDown(LdapException e)
        {
            switch (e.ResultCode)
            {
                case LdapException.CONNECT_ERROR:
                case LdapException.SERVER_DOWN:
                case LdapException.UNAVAILABLE:
                case LdapException.Ldap_TIMEOUT:
                    return true;
                default:
                    return false;
            }
        }

        internal static Exception NewComException(uint hresult, string text, string detail)
        {
            return new COMException(detail == null ? text : text + " (" + detail + ")", unchecked((int)hresult));
        }

        // The exception ADSI's LDAP provider raises for an LDAP result: a COMException with the HRESULT of
        // the Win32 error, or UnauthorizedAccessException for E_ACCESSDENIED (as COM interop maps it).
        internal static Exception ToComException(LdapException e)
        {
            string detail = "LDAP " + e.ResultCode.ToString(CultureInfo.InvariantCulture) + " " + e.resultCodeToString()
                + (string.IsNullOrEmpty(e.LdapErrorMessage) ? "" : ": " + e.LdapErrorMessage);
            if (IsServerDown(e))
            {
                return NewComException(0x8007203A, "The server is not operational.", detail);
            }
            switch (e.ResultCode)
            {
                case LdapException.INSUFFICIENT_ACCESS_RIGHTS:
                    return new UnauthorizedAccessException("Access is denied. (" + detail + ")", e);
                case LdapException.INVALID_CREDENTIALS:
                    return NewComException(0x8007052E, "The user name or password is incorrect.", detail);
                case LdapException.NO_SUCH_OBJECT:
                    return NewComException(0x80072030, "There is no such object on the server.", detail);
                case LdapException.NO_SUCH_ATTRIBUTE:
                    return NewComException(0x8007200A, "The specified directory service attribute or value does not exist.", detail);
                case LdapException.INVALID_ATTRIBUTE_SYNTAX:
                    return NewComException(0x8007200B, "The attribute syntax specified to the directory service is invalid.", detail);
                case LdapException.UNDEFINED_ATTRIBUTE_TYPE:
                    return NewComException(0x8007200C, "The attribute type specified to the directory service is not defined.", detail);
                case LdapException.ATTRIBUTE_OR_VALUE_EXISTS:
                    return NewComException(0x8007200D, "The specified directory service attribute or value already exists.", detail);
                case LdapException.BUSY:
                    return NewComException(0x8007200E, "The directory service is busy.", detail);
                case LdapException.OBJECT_CLASS_VIOLATION:
                    return NewComException(0x80072014, "The requested operation did not satisfy one or more constraints associated with the class of the object.", detail);
                case LdapException.OPERATIONS_ERROR:
                    return NewComException(0x80072020, "An operations error occurred.", detail);
                case LdapException.TIME_LIMIT_EXCEEDED:
                    return NewComException(0x80072022, "The time limit for this request was exceeded.", detail);
                case LdapException.SIZE_LIMIT_EXCEEDED:
                    return NewComException(0x80072023, "The size limit for this request was exceeded.", detail);
                case LdapException.CONSTRAINT_VIOLATION:
                    return NewComException(0x8007202F, "A constraint violation occurred.", detail);
                case LdapException.INVALID_DN_SYNTAX:
                    return NewComException(0x80072032, "An invalid dn syntax has been specified.", detail);
                case LdapException.UNWILLING_TO_PERFORM:
                    return NewComException(0x80072035, "The server is unwilling to process the request.", detail);
                case LdapException.FILTER_ERROR:
                    return NewComException(0x8007203E, "The search filter cannot be recognized.", detail);
                case LdapException.ENTRY_ALREADY_EXISTS:
                    return NewComException(0x80071392, "The object already exists.", detail);
                default:
                    return NewComException(0x80004005, "Unspecified error", detail);
            }
        }
    }
}
