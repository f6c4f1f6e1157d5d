// Stand-in for System.DirectoryServices.DirectorySearcher and SearchScope (.NET Framework): an LDAP
// search under a DirectoryEntry (its server and DN), as ADSI runs it: all attributes when PropertiesToLoad
// is empty, FindOne with a size limit of one. One plain search whatever PageSize says (the callers'
// results are small).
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

        public int PageSize { get; set; }

        public SearchResult FindOne()
        {
            SearchResultCollection results = Find(1);
            return results.Count == 0 ? null : results[0];
        }

        public SearchResultCollection FindAll()
        {
            return Find(0);
        }

        public void Dispose()
        {
        }

        private SearchResultCollection Find(int sizeLimit)
        {
            DirectoryEntry root = searchRoot ?? new DirectoryEntry("LDAP://");
            string baseDn;
            LdapConnection conn = root.BindForSearch(out baseDn);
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

                List<LdapEntry> entries = DirectoryServer.Search(conn, baseDn, (int)scope, filter, all ? null : attributes.ToArray(), sizeLimit);
                List<SearchResult> results = new List<SearchResult>();
                foreach (LdapEntry entry in entries)
                {
                    Dictionary<string, object[]> properties = DirectoryServer.Properties(entry, withDn);
                    // ADSI adds each result's path
                    properties["adspath"] = new object[] { "LDAP://" + entry.DN.Replace("/", "\\/") };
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
