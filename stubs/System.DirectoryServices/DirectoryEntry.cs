// Stand-in for System.DirectoryServices.DirectoryEntry (.NET Framework): an object in the directory
// named by an ADSI path. "LDAP://RootDSE" and "LDAP://<DN>" (no server) go to the domain controller of
// the machine's domain (stubs/standin.env); "LDAP://host[:port]/<DN>" to that host. Binds as the
// machine's identity (MITETIA_BIND_DN) unless a user and password are given. As on Windows, nothing is
// contacted until a property is read, and the property cache is written by CommitChanges.
// Members: those that the project's sources call.
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private const string SecurityDescriptorAttribute = "nTSecurityDescriptor";

        private readonly string path;
        private readonly string username;
        private readonly string password;

        // set on first contact
        private DirectoryServer server;
        private string dn;
        private bool isRootDse;

        private PropertyCollection properties;
        private Dictionary<string, object[]> cache;

        private ActiveDirectorySecurity objectSecurity;
        private bool objectSecurityLoaded;
        private bool objectSecurityAssigned;

        public DirectoryEntry(string path)
        {
            this.path = path;
        }

        // Binds as that user (a DN, DOMAIN\name, a UPN or a sAMAccountName) instead of the machine's identity.
        // The project's sources do not call it; it is kept for callers that pass credentials.
        public DirectoryEntry(string path, string username, string password)
        {
            this.path = path;
            this.username = username;
            this.password = password;
        }

        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    properties = new PropertyCollection(this);
                }
                return properties;
            }
        }

        // The object's security descriptor (the binary nTSecurityDescriptor attribute), or null when the
        // object has none. Changes to it are written by CommitChanges.
        public ActiveDirectorySecurity ObjectSecurity
        {
            get
            {
                if (!objectSecurityLoaded)
                {
                    objectSecurity = ReadObjectSecurity();
                    objectSecurityLoaded = true;
                }
                return objectSecurity;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }
                objectSecurity = value;
                objectSecurityLoaded = true;
                objectSecurityAssigned = true;
            }
        }

        // Writes what was changed through Properties and ObjectSecurity in one LDAP modify.
        public void CommitChanges()
        {
            List<LdapModification> modifications = new List<LdapModification>();
            List<PropertyValueCollection> changed = new List<PropertyValueCollection>();
            if (properties != null)
            {
                foreach (PropertyValueCollection values in properties.Loaded)
                {
                    if (values.AddModifications(modifications))
                    {
                        changed.Add(values);
                    }
                }
            }
            bool writeSecurity = objectSecurityLoaded && objectSecurity != null && (objectSecurityAssigned || objectSecurity.IsModified);
            if (writeSecurity)
            {
                modifications.Add(new LdapModification(LdapModification.REPLACE,
                    DirectoryServer.Attribute(SecurityDescriptorAttribute, new object[] { objectSecurity.GetSecurityDescriptorBinaryForm() })));
            }
            if (modifications.Count == 0)
            {
                return;
            }

            LdapConnection conn = Bind();
            try
            {
                conn.Modify(dn, modifications.ToArray());
            }
            catch (LdapException e)
            {
                throw DirectoryServer.ToComException(e);
            }
            finally
            {
                DirectoryServer.Close(conn);
            }

            foreach (PropertyValueCollection values in changed)
            {
                values.Committed();
                if (cache != null)
                {
                    cache[values.PropertyName] = values.ToArray();
                }
            }
            if (writeSecurity)
            {
                objectSecurity.ClearModified();
                objectSecurityAssigned = false;
            }
        }

        // Drops the property cache and uncommitted changes; the next use contacts the server again.
        public void Close()
        {
            properties = null;
            cache = null;
            objectSecurity = null;
            objectSecurityLoaded = false;
            objectSecurityAssigned = false;
        }

        public void Dispose()
        {
            Close();
        }

        // ---------- internal ----------

        // The values of one attribute from the property cache, loaded on first use
        internal object[] GetCachedValues(string name)
        {
            if (cache == null)
            {
                LoadCache();
            }
            object[] values;
            return cache.TryGetValue(name, out values) ? values : new object[0];
        }

        private void LoadCache()
        {
            LdapConnection conn = Bind();
            try
            {
                string[] attributes = isRootDse ? new[] { "*", "+" } : new[] { "*" };
                List<LdapEntry> found = DirectoryServer.Search(conn, dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", attributes, 0, 0);
                if (found.Count == 0)
                {
                    throw new LdapException("No Such Object", LdapException.NO_SUCH_OBJECT, dn);
                }
                cache = DirectoryServer.Properties(found[0], server.BinaryAttributes(conn), !isRootDse);
            }
            catch (LdapException e)
            {
                throw DirectoryServer.ToComException(e);
            }
            finally
            {
                DirectoryServer.Close(conn);
            }
        }

        private ActiveDirectorySecurity ReadObjectSecurity()
        {
            LdapConnection conn = Bind();
            try
            {
                List<LdapEntry> found = DirectoryServer.Search(conn, dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { SecurityDescriptorAttribute }, 0, 0);
                LdapAttribute attribute = found.Count == 0 ? null : found[0].getAttribute(SecurityDescriptorAttribute);
                if (attribute == null || attribute.size() == 0)
                {
                    return null;
                }
                return new ActiveDirectorySecurity(DirectoryServer.ToBytes(attribute.ByteValue));
            }
            catch (LdapException e)
            {
                throw DirectoryServer.ToComException(e);
            }
            finally
            {
                DirectoryServer.Close(conn);
            }
        }

        // For DirectorySearcher: the server, base DN and credentials that this entry stands for
        internal LdapConnection BindForSearch(out DirectoryServer searchServer, out string baseDn)
        {
            LdapConnection conn = Bind();
            searchServer = server;
            baseDn = dn;
            return conn;
        }

        // Resolves the path (first time) and opens a bound connection; LDAP failures become COMExceptions.
        private LdapConnection Bind()
        {
            if (server == null)
            {
                ParsePath();
            }
            LdapConnection conn;
            try
            {
                conn = server.BindAs(username, password);
            }
            catch (LdapException e)
            {
                throw DirectoryServer.ToComException(e);
            }
            if (dn == null && !isRootDse)
            {
                // "LDAP://host" or "LDAP://": the domain's naming context
                try
                {
                    dn = DirectoryServer.DefaultNamingContext(conn);
                }
                catch (LdapException e)
                {
                    DirectoryServer.Close(conn);
                    throw DirectoryServer.ToComException(e);
                }
            }
            return conn;
        }

        // LDAP://RootDSE, LDAP://<DN>, LDAP://host[:port]/<DN>, LDAP://host[:port]/RootDSE, LDAP://host[:port]
        private void ParsePath()
        {
            const string prefix = "LDAP://";
            if (path == null || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw DirectoryServer.NewComException(0x80005000, "Unknown error (0x80005000)", "not an LDAP:// path: " + path);
            }
            string rest = path.Substring(prefix.Length);
            int slash = UnescapedSlash(rest);
            string first = slash < 0 ? rest : rest.Substring(0, slash);
            string objectName;
            if (first.IndexOf('=') >= 0 || (slash < 0 && (first.Length == 0 || string.Equals(first, "RootDSE", StringComparison.OrdinalIgnoreCase))))
            {
                // no server named (a host name has no '='; a DN may hold an unescaped '/')
                objectName = rest;
                server = DirectoryServer.DomainController();
            }
            else
            {
                objectName = slash < 0 ? "" : rest.Substring(slash + 1);
                server = DirectoryServer.Named(first);
            }
            isRootDse = string.Equals(objectName, "RootDSE", StringComparison.OrdinalIgnoreCase);
            if (isRootDse)
            {
                dn = "";
            }
            else if (objectName.Length > 0)
            {
                // ADSI escapes '/' inside a DN as "\/"
                dn = objectName.Replace("\\/", "/");
            }
        }

        private static int UnescapedSlash(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    i++;
                }
                else if (text[i] == '/')
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
