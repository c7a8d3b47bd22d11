// Stands in for Windows' System.DirectoryServices.AccountManagement (Mono has none): only the members
// the library calls, over Mono's Novell.Directory.Ldap with simple binds; connections close through the
// System.DirectoryServices stand-in's LdapServer.Disconnect.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>The kind of store a context works on; only Domain is served.</summary>
    public enum ContextType
    {
        Domain = 1
    }

    /// <summary>Bind options; here every bind is a simple bind whatever they say.</summary>
    [Flags]
    public enum ContextOptions
    {
        Signing = 8,
        Sealing = 16,
        ServerBind = 32
    }

    /// <summary>How FindByIdentity reads the identity value.</summary>
    public enum IdentityType
    {
        SamAccountName
    }

    /// <summary>A connection to a domain controller, bound with LDAP_USER/LDAP_PASSWORD.</summary>
    public class PrincipalContext : IDisposable
    {
        private readonly string container;
        private LdapConnection connection;
        private string domainDN;

        /// <summary>Context on the given server (LDAP_SERVER when none).</summary>
        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null)
        {
        }

        /// <summary>Context on the given server whose searches start at container.</summary>
        public PrincipalContext(ContextType contextType, string name, string container)
        {
            Name = name;
            ConnectedServer = string.IsNullOrEmpty(name) ? Environment.GetEnvironmentVariable("LDAP_SERVER") : name;
            this.container = container;
        }

        internal PrincipalContext(string name, string server)
        {
            Name = name;
            ConnectedServer = server;
        }

        /// <summary>The name the context was given.</summary>
        public string Name { get; }

        /// <summary>The server the context connects to.</summary>
        public string ConnectedServer { get; }

        internal LdapConnection Connection
        {
            get
            {
                if (connection == null)
                {
                    var c = new LdapConnection();
                    c.Connect(ConnectedServer, 389);
                    c.Bind(3, Environment.GetEnvironmentVariable("LDAP_USER"), Environment.GetEnvironmentVariable("LDAP_PASSWORD"));
                    domainDN = DefaultNamingContext(c);
                    connection = c;
                }
                return connection;
            }
        }

        internal string DomainDN
        {
            get
            {
                _ = Connection;
                return domainDN;
            }
        }

        /// <summary>True when a simple bind as the user with this password succeeds; options are ignored.</summary>
        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            if (string.IsNullOrEmpty(password))
            {
                return false; // an empty password would be an anonymous bind
            }
            var c = new LdapConnection();
            try
            {
                c.Connect(ConnectedServer, 389);
                if (userName.IndexOfAny(new[] { '@', '\\', '=' }) < 0)
                {
                    userName += "@" + DnsName(DefaultNamingContext(c));
                }
                c.Bind(3, userName, password);
                return true;
            }
            catch (LdapException e) when (e.ResultCode == LdapException.INVALID_CREDENTIALS)
            {
                return false;
            }
            finally
            {
                LdapServer.Disconnect(c);
            }
        }

        /// <summary>Closes the connection.</summary>
        public void Dispose()
        {
            if (connection != null)
            {
                LdapServer.Disconnect(connection);
            }
            connection = null;
        }

        internal List<LdapEntry> Search(string searchBase, string filter)
        {
            var cons = new LdapSearchConstraints { MaxResults = 0 };
            var results = Connection.Search(searchBase ?? container ?? DomainDN, LdapConnection.SCOPE_SUB, filter,
                new[] { "sAMAccountName", "objectSid", "objectClass" }, false, cons);
            var entries = new List<LdapEntry>();
            while (results.hasMore())
            {
                try
                {
                    entries.Add(results.next());
                }
                catch (LdapReferralException)
                {
                    // continuation references to other partitions are not followed
                }
            }
            return entries;
        }

        internal static string DnsName(string dn)
        {
            return string.Join(".", dn.Split(',').Select(p => p.Trim())
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)));
        }

        private static string DefaultNamingContext(LdapConnection c)
        {
            return c.Read("", new[] { "defaultNamingContext" }).getAttribute("defaultNamingContext").StringValue;
        }
    }

    /// <summary>A directory object found through a context.</summary>
    public class Principal : IDisposable
    {
        internal Principal(PrincipalContext context, LdapEntry entry)
        {
            Context = context;
            DistinguishedName = entry.DN;
            SamAccountName = entry.getAttribute("sAMAccountName")?.StringValue;
            var sid = entry.getAttribute("objectSid")?.ByteValue;
            if (sid != null)
            {
                Sid = new SecurityIdentifier(Array.ConvertAll(sid, b => unchecked((byte)b)), 0);
            }
        }

        /// <summary>The context the object came from (member contexts name the member's DNS domain).</summary>
        public PrincipalContext Context { get; }

        /// <summary>The sAMAccountName.</summary>
        public string SamAccountName { get; }

        /// <summary>The distinguished name.</summary>
        public string DistinguishedName { get; }

        internal SecurityIdentifier Sid { get; }

        /// <summary>Holds no resources; the context keeps the connection.</summary>
        public void Dispose()
        {
        }

        internal static LdapEntry FindOne(PrincipalContext context, string classFilter, IdentityType? type, string value)
        {
            string filter;
            if (type == IdentityType.SamAccountName)
            {
                filter = "(sAMAccountName=" + Escape(value) + ")";
            }
            else if (value.Contains("="))
            {
                filter = "(distinguishedName=" + Escape(value) + ")";
            }
            else
            {
                filter = "(|(sAMAccountName=" + Escape(value) + ")(userPrincipalName=" + Escape(value) + "))";
            }
            return context.Search(null, "(&" + classFilter + filter + ")").FirstOrDefault();
        }

        internal static Principal Create(PrincipalContext context, LdapEntry entry)
        {
            var classes = entry.getAttribute("objectClass")?.StringValueArray ?? new string[0];
            Func<string, bool> isA = c => classes.Contains(c, StringComparer.OrdinalIgnoreCase);
            if (isA("group"))
            {
                return new GroupPrincipal(context, entry);
            }
            if (isA("user") && !isA("computer"))
            {
                return new UserPrincipal(context, entry);
            }
            return new Principal(context, entry);
        }

        internal static string Escape(string value)
        {
            var sb = new StringBuilder();
            foreach (char ch in value)
            {
                sb.Append(ch == '\\' || ch == '*' || ch == '(' || ch == ')' || ch == '\0' ? "\\" + ((int)ch).ToString("x2") : ch.ToString());
            }
            return sb.ToString();
        }
    }

    /// <summary>A user account.</summary>
    public class UserPrincipal : Principal
    {
        internal UserPrincipal(PrincipalContext context, LdapEntry entry) : base(context, entry)
        {
        }

        /// <summary>The user matching a sAMAccountName, DN, UPN or SID string; null when none.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var entry = FindOne(context, "(objectCategory=person)(objectClass=user)", null, identityValue);
            return entry == null ? null : new UserPrincipal(context, entry);
        }

        /// <summary>Replaces unicodePwd; a refusal by the server throws InvalidOperationException.</summary>
        public void SetPassword(string newPassword)
        {
            var value = Array.ConvertAll(Encoding.Unicode.GetBytes("\"" + newPassword + "\""), b => unchecked((sbyte)b));
            try
            {
                Context.Connection.Modify(DistinguishedName, new LdapModification(LdapModification.REPLACE, new LdapAttribute("unicodePwd", value)));
            }
            catch (LdapException e)
            {
                throw new InvalidOperationException(string.Format("Setting the password of {0} failed: {1} {2}", DistinguishedName, e.Message, e.LdapErrorMessage), e);
            }
        }
    }

    /// <summary>A group.</summary>
    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal(PrincipalContext context, LdapEntry entry) : base(context, entry)
        {
        }

        /// <summary>The group matching the identity value read as identityType; null when none.</summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var entry = FindOne(context, "(objectClass=group)", identityType, identityValue);
            return entry == null ? null : new GroupPrincipal(context, entry);
        }

        /// <summary>Members (primary-group members included); recursive: nested groups expanded, only non-groups returned.</summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            var found = new List<Principal>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { DistinguishedName };
            var groups = new Queue<Principal>();
            groups.Enqueue(this);
            while (groups.Count > 0)
            {
                var group = groups.Dequeue();
                string rid = group.Sid.Value.Substring(group.Sid.Value.LastIndexOf('-') + 1);
                string filter = "(|(memberOf=" + Escape(group.DistinguishedName) + ")(primaryGroupID=" + rid + "))";
                foreach (var entry in Context.Search(Context.DomainDN, filter))
                {
                    if (!seen.Add(entry.DN))
                    {
                        continue;
                    }
                    var member = Create(new PrincipalContext(PrincipalContext.DnsName(entry.DN), Context.ConnectedServer), entry);
                    if (recursive && member is GroupPrincipal)
                    {
                        groups.Enqueue(member);
                    }
                    else
                    {
                        found.Add(member);
                    }
                }
            }
            return new PrincipalSearchResult<Principal>(found);
        }
    }

    /// <summary>The principals a query returned.</summary>
    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> items;

        internal PrincipalSearchResult(List<T> items)
        {
            this.items = items;
        }

        /// <summary>Enumerates the principals.</summary>
        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Holds no resources.</summary>
        public void Dispose()
        {
        }
    }
}
