// Stands in for System.DirectoryServices.DirectoryEntry and DirectoryEntries (Windows ADSI) on Mono,
// over Novell.Directory.Ldap: one bound LDAP connection per operation.
using System.Collections.Generic;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    /// <summary>An object in the directory, with a cache of its attributes.</summary>
    public class DirectoryEntry : IDisposable
    {
        private readonly AdsPath path;
        private readonly string schemaClass;
        private bool isNew;
        private PropertyCollection properties;

        /// <summary>Binds to the object at an LDAP:// or GC:// path.</summary>
        public DirectoryEntry(string path)
        {
            this.path = AdsPath.Parse(path);
            Path = path;
        }

        private DirectoryEntry(DirectoryEntry parent, string rdn, string schemaClassName)
        {
            path = AdsPath.Parse(parent.path.Make(rdn + "," + parent.path.DN));
            Path = path.Make(path.DN);
            schemaClass = schemaClassName;
            isNew = true;
            properties = new PropertyCollection();
        }

        /// <summary>The ADSI path of the object.</summary>
        public string Path { get; }

        /// <summary>The parent object, on the same server.</summary>
        public DirectoryEntry Parent
        {
            get
            {
                int end = LdapServer.RdnEnd(path.DN);
                return new DirectoryEntry(path.Make(end < 0 ? "" : path.DN.Substring(end + 1)));
            }
        }

        /// <summary>The most specific object class of the object.</summary>
        public string SchemaClassName
        {
            get
            {
                if (isNew)
                {
                    return schemaClass;
                }
                LdapAttribute oc = LdapServer.Run(path, c => c.Read(path.DN, new[] { "objectClass" }).getAttribute("objectClass"));
                return oc == null ? null : oc.StringValueArray.Last();
            }
        }

        /// <summary>The cached attributes; all of them are loaded on first use.</summary>
        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    RefreshCache();
                }
                return properties;
            }
        }

        /// <summary>The child objects (only for creating new ones).</summary>
        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        /// <summary>True when an object exists at the path.</summary>
        public static bool Exists(string path)
        {
            var p = AdsPath.Parse(path);
            try
            {
                return LdapServer.Run(p, c => c.Read(p.DN, new[] { "1.1" }) != null);
            }
            catch (Runtime.InteropServices.COMException e) when ((e.InnerException as LdapException)?.ResultCode == LdapException.NO_SUCH_OBJECT)
            {
                return false;
            }
        }

        /// <summary>Reloads every attribute, dropping uncommitted changes.</summary>
        public void RefreshCache()
        {
            properties = new PropertyCollection();
            Load(new[] { "*" });
        }

        /// <summary>Loads just the named attributes (constructed or ranged ones included) into the cache.</summary>
        public void RefreshCache(string[] propertyNames)
        {
            if (properties == null)
            {
                properties = new PropertyCollection();
            }
            foreach (string name in propertyNames)
            {
                properties.Drop(LdapServer.BaseName(name));
            }
            Load(LdapServer.Request(propertyNames));
        }

        private void Load(string[] attrs)
        {
            LdapServer.Run(path, c =>
            {
                LdapEntry e = c.Read(path.DN, attrs);
                var schema = LdapServer.Syntaxes(c);
                foreach (LdapAttribute a in e.getAttributeSet())
                {
                    properties.Load(LdapServer.BaseName(a.Name), LdapServer.Values(a, schema));
                }
                return e;
            });
        }

        /// <summary>Sends the pending changes: one add for a new object, else one modify.</summary>
        public void CommitChanges()
        {
            if (isNew)
            {
                var set = new LdapAttributeSet();
                foreach (var p in properties.All.Where(p => p.Count > 0))
                {
                    set.Add(LdapServer.Attribute(p.Name, p.Cast<object>()));
                }
                if (!properties.Contains("objectClass"))
                {
                    set.Add(LdapServer.Attribute("objectClass", new object[] { schemaClass }));
                }
                LdapServer.Run(path, c => { c.Add(new LdapEntry(path.DN, set)); return true; });
                isNew = false;
            }
            else
            {
                var mods = properties == null ? new List<LdapModification>() : properties.All.SelectMany(p => p.Changes).ToList();
                if (mods.Count == 0)
                {
                    return;
                }
                LdapServer.Run(path, c => { c.Modify(path.DN, mods.ToArray()); return true; });
            }
            properties = null;
        }

        /// <summary>Releases the entry (connections are closed after each operation).</summary>
        public void Dispose()
        {
        }

        internal DirectoryEntry NewChild(string rdn, string schemaClassName)
        {
            return new DirectoryEntry(this, rdn, schemaClassName);
        }
    }

    /// <summary>The children of a DirectoryEntry.</summary>
    public class DirectoryEntries
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        /// <summary>A new child, created in the directory by its CommitChanges.</summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return parent.NewChild(name, schemaClassName);
        }
    }
}
