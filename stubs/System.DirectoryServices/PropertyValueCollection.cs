// Stand-in for System.DirectoryServices.PropertyValueCollection (.NET Framework): the values of one
// attribute of a DirectoryEntry (string, or byte[] for binary attributes). Add and Remove change the
// property cache; DirectoryEntry.CommitChanges writes the difference as LDAP value adds and deletes.
// Members: those that the project's sources call.
using System;
using System.Collections;
using System.Collections.Generic;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class PropertyValueCollection : IEnumerable
    {
        private readonly string propertyName;
        private readonly List<object> values;
        // the values as the server last had them
        private List<object> committed;

        internal PropertyValueCollection(string propertyName, object[] values)
        {
            this.propertyName = propertyName;
            this.values = new List<object>(values);
            committed = new List<object>(values);
        }

        internal string PropertyName
        {
            get { return propertyName; }
        }

        public object this[int index]
        {
            get { return values[index]; }
        }

        public int Count
        {
            get { return values.Count; }
        }

        // null with no value, the value with one, an object[] copy with several
        public object Value
        {
            get
            {
                if (values.Count == 0)
                {
                    return null;
                }
                if (values.Count == 1)
                {
                    return values[0];
                }
                return values.ToArray();
            }
        }

        public int Add(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            values.Add(value);
            return values.Count - 1;
        }

        // As CollectionBase.Remove: ArgumentException when the value is not there.
        public void Remove(object value)
        {
            int index = values.FindIndex(v => DirectoryServer.ValueEquals(v, value));
            if (index < 0)
            {
                throw new ArgumentException("Cannot remove the specified item because it was not found in the specified Collection.");
            }
            values.RemoveAt(index);
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }

        internal object[] ToArray()
        {
            return values.ToArray();
        }

        // The LDAP changes that turn the committed values into the current ones (deletes and adds of those
        // values only, so that values that someone else wrote meanwhile stay); false if none.
        internal bool AddModifications(List<LdapModification> modifications)
        {
            List<object> removed = Difference(committed, values);
            List<object> added = Difference(values, committed);
            if (removed.Count == 0 && added.Count == 0)
            {
                return false;
            }
            if (removed.Count > 0)
            {
                modifications.Add(new LdapModification(LdapModification.DELETE, DirectoryServer.Attribute(propertyName, removed)));
            }
            if (added.Count > 0)
            {
                modifications.Add(new LdapModification(LdapModification.ADD, DirectoryServer.Attribute(propertyName, added)));
            }
            return true;
        }

        internal void Committed()
        {
            committed = new List<object>(values);
        }

        // a - b, as multisets
        private static List<object> Difference(List<object> a, List<object> b)
        {
            List<object> rest = new List<object>(b);
            List<object> result = new List<object>();
            foreach (object value in a)
            {
                int index = rest.FindIndex(v => DirectoryServer.ValueEquals(v, value));
                if (index >= 0)
                {
                    rest.RemoveAt(index);
                }
                else
                {
                    result.Add(value);
                }
            }
            return result;
        }
    }
}
