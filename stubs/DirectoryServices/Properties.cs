// Stands in for System.DirectoryServices' PropertyCollection, PropertyValueCollection,
// ResultPropertyCollection and ResultPropertyValueCollection (Windows ADSI) on Mono.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    /// <summary>The cached attributes of a DirectoryEntry; names are case-insensitive.</summary>
    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> items = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection()
        {
        }

        /// <summary>The values of an attribute (an empty collection when it has none).</summary>
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!items.TryGetValue(propertyName, out var p))
                {
                    items[propertyName] = p = new PropertyValueCollection(propertyName);
                }
                return p;
            }
        }

        /// <summary>The names of the attributes that have values.</summary>
        public ICollection PropertyNames
        {
            get { return All.Where(p => p.Count > 0).Select(p => p.Name).ToList(); }
        }

        internal IEnumerable<PropertyValueCollection> All
        {
            get { return items.Values; }
        }

        /// <summary>True when the attribute has a value.</summary>
        public bool Contains(string propertyName)
        {
            return items.TryGetValue(propertyName, out var p) && p.Count > 0;
        }

        internal void Drop(string name)
        {
            items.Remove(name);
        }

        internal void Load(string name, object[] values)
        {
            var p = new PropertyValueCollection(name);
            p.Loaded(values);
            items[name] = p;
        }
    }

    /// <summary>The values of one attribute of a DirectoryEntry, with the changes made to them.</summary>
    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> values = new List<object>();
        private readonly List<KeyValuePair<int, List<object>>> changes = new List<KeyValuePair<int, List<object>>>();

        internal PropertyValueCollection(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        /// <summary>Null when empty, the value when single, else an object[]; setting replaces all values.</summary>
        public object Value
        {
            get { return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray(); }
            set
            {
                values.Clear();
                if (value is Array array && !(value is byte[]))
                {
                    values.AddRange(array.Cast<object>());
                }
                else if (value != null)
                {
                    values.Add(value);
                }
                changes.Clear();
                changes.Add(new KeyValuePair<int, List<object>>(LdapModification.REPLACE, new List<object>(values)));
            }
        }

        /// <summary>The number of values.</summary>
        public int Count
        {
            get { return values.Count; }
        }

        /// <summary>The value at an index.</summary>
        public object this[int index]
        {
            get { return values[index]; }
        }

        internal IEnumerable<LdapModification> Changes
        {
            get { return changes.Select(c => new LdapModification(c.Key, LdapServer.Attribute(Name, c.Value))); }
        }

        /// <summary>Appends a value; on commit it is added without touching the others.</summary>
        public int Add(object value)
        {
            values.Add(value);
            Change(LdapModification.ADD).Add(value);
            return values.Count - 1;
        }

        /// <summary>Removes a value; on commit just that value is deleted.</summary>
        public void Remove(object value)
        {
            values.RemoveAll(v => Same(v, value));
            var last = changes.Count > 0 ? changes[changes.Count - 1] : default(KeyValuePair<int, List<object>>);
            if (last.Key == LdapModification.REPLACE && last.Value != null)
            {
                last.Value.RemoveAll(v => Same(v, value));
            }
            else
            {
                Change(LdapModification.DELETE).Add(value);
            }
        }

        /// <summary>Enumerates the values.</summary>
        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }

        internal void Loaded(object[] loaded)
        {
            values.AddRange(loaded);
        }

        private List<object> Change(int op)
        {
            var last = changes.Count > 0 ? changes[changes.Count - 1] : default(KeyValuePair<int, List<object>>);
            if (last.Value != null && (last.Key == op || (last.Key == LdapModification.REPLACE && op == LdapModification.ADD)))
            {
                return last.Value;
            }
            changes.Add(new KeyValuePair<int, List<object>>(op, new List<object>()));
            return changes[changes.Count - 1].Value;
        }

        private static bool Same(object a, object b)
        {
            if (a is byte[] x && b is byte[] y)
            {
                return x.SequenceEqual(y);
            }
            if (a is string s && b is string t)
            {
                return string.Equals(s, t, StringComparison.OrdinalIgnoreCase);
            }
            return Equals(a, b);
        }
    }

    /// <summary>The attributes of a SearchResult; names are case-insensitive.</summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> items = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal ResultPropertyCollection()
        {
        }

        /// <summary>The values of an attribute (an empty collection when it was not returned).</summary>
        public ResultPropertyValueCollection this[string name]
        {
            get { return items.TryGetValue(name, out var v) ? v : new ResultPropertyValueCollection(new object[0]); }
        }

        /// <summary>The names of the returned attributes, in lower case.</summary>
        public ICollection PropertyNames
        {
            get { return items.Keys.ToList(); }
        }

        internal void Add(string name, object[] values)
        {
            items[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);
        }
    }

    /// <summary>The values of one attribute of a SearchResult.</summary>
    public class ResultPropertyValueCollection : IEnumerable<object>
    {
        private readonly object[] values;

        internal ResultPropertyValueCollection(object[] values)
        {
            this.values = values;
        }

        /// <summary>The number of values.</summary>
        public int Count
        {
            get { return values.Length; }
        }

        /// <summary>The value at an index.</summary>
        public object this[int index]
        {
            get { return values[index]; }
        }

        /// <summary>Enumerates the values.</summary>
        public IEnumerator<object> GetEnumerator()
        {
            return ((IEnumerable<object>)values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }
}
