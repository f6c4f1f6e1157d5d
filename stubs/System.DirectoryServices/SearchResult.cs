// Stand-in for System.DirectoryServices.SearchResult, SearchResultCollection, ResultPropertyCollection
// and ResultPropertyValueCollection (.NET Framework): what a DirectorySearcher found, each result's
// attributes by name (case-insensitive; string values, byte[] for binary attributes, plus "adspath").
// Members: those that the project's sources call.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.DirectoryServices
{
    public class SearchResult
    {
        private readonly ResultPropertyCollection properties;

        internal SearchResult(Dictionary<string, object[]> properties)
        {
            this.properties = new ResultPropertyCollection(properties);
        }

        public ResultPropertyCollection Properties
        {
            get { return properties; }
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public int Count
        {
            get { return results.Count; }
        }

        public SearchResult this[int index]
        {
            get { return results[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return results.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, object[]> properties;

        internal ResultPropertyCollection(Dictionary<string, object[]> properties)
        {
            this.properties = properties;
        }

        // Never null: a name that the result lacks gives an empty collection.
        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                object[] values;
                return new ResultPropertyValueCollection(properties.TryGetValue(name, out values) ? values : new object[0]);
            }
        }

        public bool Contains(string propertyName)
        {
            return properties.ContainsKey(propertyName);
        }
    }

    public class ResultPropertyValueCollection
    {
        private readonly object[] values;

        internal ResultPropertyValueCollection(object[] values)
        {
            this.values = values;
        }

        public object this[int index]
        {
            get { return values[index]; }
        }

        public int Count
        {
            get { return values.Length; }
        }
    }
}
