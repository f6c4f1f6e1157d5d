// Stand-in for System.DirectoryServices.DirectoryEntry (.NET Framework): an object in the directory
// named by an ADSI path. "LDAP://RootDSE" and "LDAP://<DN>" (no server) go to the domain controller of
// the machine's domain (stubs/standin.env). Binds as the machine's identity (MITETIA_BIND_DN). As on
// Windows, nothing is contacted until a property is read, and the property cache is written by CommitChanges.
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
                List<LdapEntry> found = DirectoryServer.Search(conn, dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", attributes, 0);
                if (found.Count == 0)
                {
                    throw new LdapException("No Such Object", LdapException.NO_SUCH_OBJECT, dn);
                }
                cache = DirectoryServer.Properties(found[0], !isRootDse);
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
                List<LdapEntry> found = DirectoryServer.Search(conn, dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { SecurityDescriptorAttribute }, 0);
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

        // For DirectorySearcher: a connection to this entry's server and its base DN
        internal LdapConnection BindForSearch(out string baseDn)
        {
            LdapConnection conn = Bind();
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
                conn = server.BindService();
            }
            catch (LdapException e)
            {
                throw DirectoryServer.ToComException(e);
            }
            if (dn == null && !isRootDse)
            {
                // "LDAP://": the domain's naming context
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

        // LDAP://RootDSE, LDAP://<DN>, LDAP:// (no server: the domain controller of the machine's domain)
        private void ParsePath()
        {
            const string prefix = "LDAP://";
            if (path == null || !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw DirectoryServer.NewComException(0x80005000, "Unknown error (0x80005000)", "not an LDAP:// path: " + path);
            }
            string objectName = path.Substring(prefix.Length);
            server = DirectoryServer.DomainController();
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
    }
}
