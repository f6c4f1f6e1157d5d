// Stand-in for System.DirectoryServices.PropertyCollection (.NET Framework): a DirectoryEntry's
// attributes by name (case-insensitive), each a PropertyValueCollection over the entry's property cache.
// Members: those that the project's sources call.
using System;
using System.Collections.Generic;

namespace System.DirectoryServices
{
    public class PropertyCollection
    {
        private readonly DirectoryEntry entry;
        private readonly Dictionary<string, PropertyValueCollection> valueTable =
            new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        // Never null: an attribute that the object lacks gives an empty collection (which Add fills).
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                if (!valueTable.TryGetValue(propertyName, out values))
                {
                    values = new PropertyValueCollection(propertyName, entry.GetCachedValues(propertyName));
                    valueTable.Add(propertyName, values);
                }
                return values;
            }
        }

        // the collections handed out so far (CommitChanges writes their changes)
        internal IEnumerable<PropertyValueCollection> Loaded
        {
            get { return valueTable.Values; }
        }
    }
}
