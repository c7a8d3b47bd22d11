// Internal helper of the System.DirectoryServices stand-in (no Windows counterpart): parses ADSI
// paths, opens one bound Novell.Directory.Ldap connection per operation, reads the server's
// attribute syntaxes once per server and converts values between LDAP and .NET types.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Asn1;

namespace System.DirectoryServices
{
    /// <summary>An ADSI path split into scheme, server and DN.</summary>
    internal sealed class AdsPath
    {
        public string Scheme;
        public string Server;
        public string Host;
        public int Port;
        public string DN;

        /// <summary>Parses LDAP://server[:port]/DN, LDAP://DN, LDAP://RootDSE and GC://server/DN.</summary>
        public static AdsPath Parse(string path)
        {
            int sep = path == null ? -1 : path.IndexOf("://", StringComparison.Ordinal);
            var p = new AdsPath { Scheme = sep < 0 ? "" : path.Substring(0, sep).ToUpperInvariant() };
            if (p.Scheme != "LDAP" && p.Scheme != "GC")
            {
                throw new COMException("Unknown ADsPath: " + path, unchecked((int)0x80005000));
            }
            string rest = path.Substring(sep + 3);
            int slash = rest.IndexOf('/');
            if (slash >= 0 && rest.Substring(0, slash).IndexOf('=') < 0)
            {
                p.Server = rest.Substring(0, slash);
                rest = rest.Substring(slash + 1);
            }
            p.DN = rest.Equals("RootDSE", StringComparison.OrdinalIgnoreCase) ? "" : rest.Replace("\\/", "/");
            p.Port = p.Scheme == "GC" ? 3268 : 389;
            p.Host = string.IsNullOrEmpty(p.Server) ? Environment.GetEnvironmentVariable("LDAP_SERVER") : p.Server;
            int colon = p.Host == null ? -1 : p.Host.LastIndexOf(':');
            if (colon > 0)
            {
                p.Port = int.Parse(p.Host.Substring(colon + 1), CultureInfo.InvariantCulture);
                p.Host = p.Host.Substring(0, colon);
            }
            return p;
        }

        /// <summary>A path to another DN on the same scheme and server, in the same form.</summary>
        public string Make(string dn)
        {
            return Scheme + "://" + (string.IsNullOrEmpty(Server) ? "" : Server + "/") + dn.Replace("/", "\\/");
        }
    }

    /// <summary>LDAP traffic and value conversion shared by the stand-in classes.</summary>
    internal static class LdapServer
    {
        private const string PagedOid = "1.2.840.113556.1.4.319";
        private static readonly Dictionary<string, Dictionary<string, string>> syntaxes = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Connects and binds (LDAP_USER/LDAP_PASSWORD), runs op, disconnects; LDAP errors become COMException.</summary>
        public static T Run<T>(AdsPath path, Func<LdapConnection, T> op)
        {
            var c = new LdapConnection();
            try
            {
                c.Connect(path.Host, path.Port);
                c.Bind(3, Environment.GetEnvironmentVariable("LDAP_USER") ?? "", Environment.GetEnvironmentVariable("LDAP_PASSWORD") ?? "");
                return op(c);
            }
            catch (LdapException e)
            {
                throw Error(e);
            }
            finally
            {
                Disconnect(c);
            }
        }

        /// <summary>Closes the connection. Novell's reader thread dies of an ObjectDisposedException, and takes the
        /// process with it, when the stream closes before it is back in its read: so it is stopped first.</summary>
        public static void Disconnect(LdapConnection c)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            object connection = typeof(LdapConnection).GetProperty("Connection", flags).GetValue(c, null);
            var reader = connection?.GetType().GetField("reader", flags).GetValue(connection) as Thread;
            reader?.Abort();
            reader?.Join();
            if (c.Connected)
            {
                c.Disconnect();
            }
        }

        /// <summary>The COMException ADSI would raise for an LDAP failure.</summary>
        public static COMException Error(LdapException e)
        {
            string msg = string.Format("LDAP error {0} ({1}){2}", e.ResultCode, e.resultCodeToString(), string.IsNullOrEmpty(e.LdapErrorMessage) ? "" : ": " + e.LdapErrorMessage);
            return new COMException(msg, e);
        }

        /// <summary>Searches with LDAP scope, optional size limit and paged-results page size.</summary>
        public static List<LdapEntry> Search(LdapConnection c, string baseDN, int scope, string filter, string[] attrs, int sizeLimit, int pageSize)
        {
            var found = new List<LdapEntry>();
            var cons = (LdapSearchConstraints)c.SearchConstraints.Clone();
            cons.MaxResults = sizeLimit;
            cons.ReferralFollowing = false;
            sbyte[] cookie = new sbyte[0];
            do
            {
                if (pageSize > 0)
                {
                    var request = new Asn1Sequence();
                    request.add(new Asn1Integer(pageSize));
                    request.add(new Asn1OctetString(cookie));
                    cons.setControls(new LdapControl(PagedOid, false, request.getEncoding(new LBEREncoder())));
                }
                LdapSearchResults results = c.Search(baseDN, scope, filter, attrs, false, cons);
                try
                {
                    while (results.hasMore())
                    {
                        try
                        {
                            found.Add(results.next());
                        }
                        catch (LdapReferralException)
                        {
                            // Continuation references to other partitions are not chased (ADSI's default).
                        }
                    }
                }
                catch (LdapException e) when (e.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED && sizeLimit > 0)
                {
                    return found;
                }
                cookie = null;
                foreach (LdapControl rc in results.ResponseControls ?? new LdapControl[0])
                {
                    if (pageSize > 0 && rc.ID == PagedOid)
                    {
                        var response = (Asn1Sequence)new LBERDecoder().decode(rc.getValue());
                        cookie = ((Asn1OctetString)response.get_Renamed(1)).byteValue();
                    }
                }
            }
            while (cookie != null && cookie.Length > 0);
            return found;
        }

        /// <summary>Reads the attribute syntaxes of the server's schema (once per server).</summary>
        public static Dictionary<string, string> Syntaxes(LdapConnection c)
        {
            lock (syntaxes)
            {
                if (syntaxes.TryGetValue(c.Host, out var known))
                {
                    return known;
                }
            }
            string schemaNC = c.Read("", new[] { "schemaNamingContext" }).getAttribute("schemaNamingContext").StringValue;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (LdapEntry e in Search(c, schemaNC, LdapConnection.SCOPE_ONE, "(objectClass=attributeSchema)", new[] { "lDAPDisplayName", "attributeSyntax" }, 0, 1000))
            {
                LdapAttribute name = e.getAttribute("lDAPDisplayName"), syntax = e.getAttribute("attributeSyntax");
                if (name != null && syntax != null)
                {
                    map[name.StringValue] = syntax.StringValue;
                }
            }
            lock (syntaxes)
            {
                syntaxes[c.Host] = map;
            }
            return map;
        }

        /// <summary>Attribute names to request; the range option in lower case, which Samba requires.</summary>
        public static string[] Request(IEnumerable<string> names)
        {
            return names.Select(n => Regex.Replace(n, ";range=", ";range=", RegexOptions.IgnoreCase)).ToArray();
        }

        /// <summary>The attribute name without options such as ;range=0-1499.</summary>
        public static string BaseName(string name)
        {
            int semi = name.IndexOf(';');
            return semi < 0 ? name : name.Substring(0, semi);
        }

        /// <summary>The values of an attribute, typed by its schema syntax.</summary>
        public static object[] Values(LdapAttribute a, Dictionary<string, string> schema)
        {
            schema.TryGetValue(BaseName(a.Name), out string syntax);
            sbyte[][] raw = a.ByteValueArray;
            var values = new object[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                var b = new byte[raw[i].Length];
                Buffer.BlockCopy(raw[i], 0, b, 0, b.Length);
                values[i] = FromLdap(syntax, b);
            }
            return values;
        }

        private static object FromLdap(string syntax, byte[] b)
        {
            if (syntax == "2.5.5.10" || syntax == "2.5.5.15" || syntax == "2.5.5.17")
            {
                return b;
            }
            string s = Encoding.UTF8.GetString(b);
            switch (syntax)
            {
                case "2.5.5.9":
                    return unchecked((int)long.Parse(s, CultureInfo.InvariantCulture));
                case "2.5.5.16":
                    return long.Parse(s, CultureInfo.InvariantCulture);
                case "2.5.5.8":
                    return s.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                case "2.5.5.11":
                    return DateTime.ParseExact(s.TrimEnd('Z'), new[] { "yyyyMMddHHmmss.FFFFFFF", "yyyyMMddHHmmss", "yyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                default:
                    return s;
            }
        }

        /// <summary>The LDAP form of a value: raw bytes, TRUE/FALSE, decimal text, generalized time or text.</summary>
        public static sbyte[] ToLdap(object v)
        {
            byte[] b = v as byte[];
            if (b == null)
            {
                string s = v is bool x ? (x ? "TRUE" : "FALSE")
                    : v is DateTime d ? (d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime()).ToString("yyyyMMddHHmmss'.0Z'", CultureInfo.InvariantCulture)
                    : Convert.ToString(v, CultureInfo.InvariantCulture);
                b = Encoding.UTF8.GetBytes(s);
            }
            var sb = new sbyte[b.Length];
            Buffer.BlockCopy(b, 0, sb, 0, b.Length);
            return sb;
        }

        /// <summary>An LDAP attribute holding the given values in LDAP form.</summary>
        public static LdapAttribute Attribute(string name, IEnumerable<object> values)
        {
            var a = new LdapAttribute(name);
            foreach (object v in values)
            {
                a.addValue(ToLdap(v));
            }
            return a;
        }

        /// <summary>Index of the comma ending the first RDN of a DN, or -1.</summary>
        public static int RdnEnd(string dn)
        {
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\')
                {
                    i++;
                }
                else if (dn[i] == ',')
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
