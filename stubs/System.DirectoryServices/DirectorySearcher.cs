// Stand-in for System.DirectoryServices.DirectorySearcher and SearchScope (.NET Framework): an LDAP
// search under a DirectoryEntry (its server, DN and credentials), as ADSI runs it: all attributes when
// PropertiesToLoad is empty, paged when PageSize is set, FindOne with a size limit of one.
// Members: those that the project's sources call.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Subtree = 2,
    }

    public class DirectorySearcher : IDisposable
    {
        private const string DefaultFilter = "(objectClass=*)";

        private readonly DirectoryEntry searchRoot;
        private readonly StringCollection propertiesToLoad = new StringCollection();
        private string filter = DefaultFilter;
        private SearchScope scope = SearchScope.Subtree;
        private int pageSize;

        // searchRoot null: the domain's naming context
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public string Filter
        {
            get { return filter; }
            set { filter = string.IsNullOrEmpty(value) ? DefaultFilter : value; }
        }

        public StringCollection PropertiesToLoad
        {
            get { return propertiesToLoad; }
        }

        public SearchScope SearchScope
        {
            get { return scope; }
            set { scope = value; }
        }

        public int PageSize
        {
            get { return pageSize; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("The page size must be zero or greater.", nameof(value));
                }
                pageSize = value;
            }
        }

        public SearchResult FindOne()
        {
            SearchResultCollection results = Find(1, 0);
            return results.Count == 0 ? null : results[0];
        }

        public SearchResultCollection FindAll()
        {
            return Find(0, pageSize);
        }

        public void Dispose()
        {
        }

        private SearchResultCollection Find(int sizeLimit, int pages)
        {
            DirectoryEntry root = searchRoot ?? new DirectoryEntry("LDAP://");
            DirectoryServer server;
            string baseDn;
            LdapConnection conn = root.BindForSearch(out server, out baseDn);
            try
            {
                // "adspath" is ADSI's own (the result's path), not an LDAP attribute
                List<string> attributes = new List<string>();
                foreach (string name in propertiesToLoad)
                {
                    if (!string.Equals(name, "adspath", StringComparison.OrdinalIgnoreCase))
                    {
                        attributes.Add(name);
                    }
                }
                bool all = propertiesToLoad.Count == 0;
                if (!all && attributes.Count == 0)
                {
                    attributes.Add(LdapConnection.NO_ATTRS);
                }
                bool withDn = all || attributes.Exists(a => string.Equals(a, "distinguishedName", StringComparison.OrdinalIgnoreCase));

                List<LdapEntry> entries = DirectoryServer.Search(conn, baseDn, (int)scope, filter, all ? null : attributes.ToArray(), sizeLimit, pages);
                HashSet<string> binary = server.BinaryAttributes(conn);
                List<SearchResult> results = new List<SearchResult>();
                foreach (LdapEntry entry in entries)
                {
                    Dictionary<string, object[]> properties = DirectoryServer.Properties(entry, binary, withDn);
                    // ADSI adds each result's path
                    properties["adspath"] = new object[] { server.PathPrefix + entry.DN.Replace("/", "\\/") };
                    results.Add(new SearchResult(properties));
                }
                return new SearchResultCollection(results);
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
    }
}
