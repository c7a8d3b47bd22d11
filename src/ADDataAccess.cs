using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Shared directory access: the forest's domains, bind paths, searches and the directory's
    /// documented flag values.
    /// </summary>
    public static class ADDataAccess
    {
        /// <summary>
        /// groupType flags.
        /// </summary>
        [Flags]
        public enum GroupTypeFlags : uint
        {
            BuiltIn = 0x00000001,
            Global = 0x00000002,
            Local = 0x00000004,
            Universal = 0x00000008,
            Security = 0x80000000
        }

        /// <summary>
        /// userAccountControl flags.
        /// </summary>
        [Flags]
        public enum UserAccountControlFlags
        {
            Script = 0x00000001,
            AccountDisable = 0x00000002,
            HomeDirRequired = 0x00000008,
            Lockout = 0x00000010,
            PasswdNotReqd = 0x00000020,
            PasswdCantChange = 0x00000040,
            EncryptedTextPwdAllowed = 0x00000080,
            TempDuplicateAccount = 0x00000100,
            NormalAccount = 0x00000200,
            InterdomainTrustAccount = 0x00000800,
            WorkstationTrustAccount = 0x00001000,
            ServerTrustAccount = 0x00002000,
            DontExpirePassword = 0x00010000,
            MnsLogonAccount = 0x00020000,
            SmartcardRequired = 0x00040000,
            TrustedForDelegation = 0x00080000,
            NotDelegated = 0x00100000,
            UseDesKeyOnly = 0x00200000,
            DontReqPreauth = 0x00400000,
            PasswordExpired = 0x00800000,
            TrustedToAuthForDelegation = 0x01000000,
            PartialSecretsAccount = 0x04000000
        }

        /// <summary>
        /// sAMAccountType values.
        /// </summary>
        public enum SamAccountType : uint
        {
            DomainObject = 0x00000000,
            GroupObject = 0x10000000,
            NonSecurityGroupObject = 0x10000001,
            AliasObject = 0x20000000,
            NonSecurityAliasObject = 0x20000001,
            UserObject = 0x30000000,
            MachineAccount = 0x30000001,
            TrustAccount = 0x30000002,
            AppBasicGroup = 0x40000000,
            AppQueryGroup = 0x40000001,
            AccountTypeMax = 0x7fffffff
        }

        /// <summary>
        /// instanceType flags.
        /// </summary>
        [Flags]
        public enum InstanceTypeFlags
        {
            HeadOfNamingContext = 0x00000001,
            ReplicaNotInstantiated = 0x00000002,
            Writable = 0x00000004,
            ParentNamingContextHeld = 0x00000008,
            NamingContextBeingConstructed = 0x00000010,
            NamingContextBeingRemoved = 0x00000020
        }

        /// <summary>
        /// msDS-Behavior-Version values.
        /// </summary>
        public enum MSDSBehaviorVersionDefinition
        {
            Windows2000 = 0,
            Windows2003WithMixedDomains = 1,
            Windows2003 = 2,
            Windows2008 = 3,
            Windows2008R2 = 4,
            Windows2012 = 5,
            Windows2012R2 = 6,
            Windows2016 = 7
        }

        /// <summary>
        /// options flags of an nTDSDSA object.
        /// </summary>
        [Flags]
        public enum NTDSSettingsOptionsFlags
        {
            IsGlobalCatalog = 0x00000001,
            DisableInboundReplication = 0x00000002,
            DisableOutboundReplication = 0x00000004,
            DisableNTDSConnectionTranslation = 0x00000008,
            DisableSPNRegistration = 0x00000010
        }

        /// <summary>
        /// msDS-SupportedEncryptionTypes flags.
        /// </summary>
        [Flags]
        public enum SupportedEncryptionTypeFlags
        {
            DesCbcCrc = 0x00000001,
            DesCbcMd5 = 0x00000002,
            Rc4Hmac = 0x00000004,
            Aes128CtsHmacSha196 = 0x00000008,
            Aes256CtsHmacSha196 = 0x00000010
        }

        /// <summary>
        /// msExchOmaAdminWirelessEnable flags.
        /// </summary>
        [Flags]
        public enum MSExchangeOMAWirelessEnableFlags
        {
            Enabled = 0,
            UpToDateNotificationsDisabled = 1,
            OutlookMobileAccessDisabled = 2,
            ActiveSyncDisabled = 4,
            Disabled = 7
        }

        /// <summary>
        /// SECURITY_IMPERSONATION_LEVEL values.
        /// </summary>
        public enum SecurityImpersonationLevel
        {
            Anonymous = 0,
            Identification = 1,
            Impersonation = 2,
            Delegation = 3
        }

        /// <summary>
        /// Where a search or bind goes: the domain's own partition or the global catalog.
        /// </summary>
        public enum PartitionScope
        {
            LocalPartition,
            GlobalCatalog
        }

        /// <summary>
        /// Marks the RDN of a name-conflict object (newline, "CNF:"), escaped for a search filter.
        /// </summary>
        public static readonly string ConflictFlag = "\\0ACNF:";

        /// <summary>
        /// Marks the RDN of a deleted object (newline, "DEL:"), escaped for a search filter.
        /// </summary>
        public static readonly string TombstoneFlag = "\\0ADEL:";

        /// <summary>
        /// Largest number of values read or written in one ranged request.
        /// </summary>
        public static readonly int MaxValRange = 1500;

        /// <summary>
        /// Deepest group nesting that the membership searches follow.
        /// </summary>
        public static readonly int MaxGroupSearchRecursionDepth = 50;

        /// <summary>
        /// DNS names (as in "DC=name") of domains whose members and groups are left out.
        /// </summary>
        public static readonly List<string> ExcludedDomains = new List<string>();

        /// <summary>
        /// SIDs that did not translate to an account, keyed by their string form.
        /// </summary>
        public static readonly Dictionary<string, SecurityIdentifier> UnknownSIDs = new Dictionary<string, SecurityIdentifier>();

        /// <summary>
        /// Matches a name holding none of the characters a sAMAccountName may not hold.
        /// </summary>
        public static readonly string SamAccountNameDoesNotContainInvalidCharactersFilter = @"^[^""/\\\[\]:;|=,+*?<>]+$";

        public static readonly RandomPasswordGenerator RandomPasswordGenerator = new RandomPasswordGenerator();

        private static readonly Lazy<string> forestRootDN = new Lazy<string>(() => ReadRootDSE("rootDomainNamingContext"));

        private static readonly Lazy<List<DomainConfiguration>> adDomainInfo = new Lazy<List<DomainConfiguration>>(GetADDomainInfo);

        /// <summary>
        /// DN of the forest root domain, read once from RootDSE.
        /// </summary>
        public static string ForestRootDN { get { return forestRootDN.Value; } }

        /// <summary>
        /// Every domain of the forest, read once from the configuration partition.
        /// </summary>
        public static List<DomainConfiguration> ADDomainInfo { get { return adDomainInfo.Value; } }

        private static string ReadRootDSE(string attributeName)
        {
            using (var rootDSE = new DirectoryEntry("LDAP://RootDSE"))
            {
                return rootDSE.Properties[attributeName].Value.ToString();
            }
        }

        /// <summary>
        /// Reads the crossRef objects of the domains, and the DCs' server objects, from the
        /// configuration partition.
        /// </summary>
        private static List<DomainConfiguration> GetADDomainInfo()
        {
            Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName()));

            var configurationDN = ReadRootDSE("configurationNamingContext");
            var domains = new List<DomainConfiguration>();

            using (var partitions = new DirectoryEntry("LDAP://CN=Partitions," + configurationDN))
            using (var searcher = new DirectorySearcher(partitions, "(&(objectClass=crossRef)(nETBIOSName=*))", new[] { "nETBIOSName", "dnsRoot", "nCName" }, SearchScope.OneLevel))
            using (var results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    domains.Add(new DomainConfiguration
                    {
                        NetbiosDomainName = result.Properties["nETBIOSName"][0].ToString(),
                        DNSDomainName = result.Properties["dnsRoot"][0].ToString(),
                        DistinguishedName = result.Properties["nCName"][0].ToString()
                    });
                }
            }

            // A DC's server object names its computer account, whose DN gives the DC's domain.
            using (var sites = new DirectoryEntry("LDAP://CN=Sites," + configurationDN))
            using (var searcher = new DirectorySearcher(sites, "(&(objectClass=server)(dNSHostName=*)(serverReference=*))", new[] { "dNSHostName", "serverReference" }, SearchScope.Subtree))
            using (var results = searcher.FindAll())
            {
                foreach (SearchResult result in results)
                {
                    var domainDN = GetDomainDNFromDN(result.Properties["serverReference"][0].ToString());
                    var domain = domains.FirstOrDefault(x => string.Equals(x.DistinguishedName, domainDN, StringComparison.OrdinalIgnoreCase));
                    if (domain != null)
                    {
                        domain.DomainControllers.Add(result.Properties["dNSHostName"][0].ToString());
                    }
                }
            }

            return domains;
        }

        /// <summary>
        /// Gives the LDAP:// (or GC://) path of the DN on a domain controller of the DN's domain.
        /// </summary>
        /// <param name="dn">The DN, or a path whose DN is used.</param>
        /// <param name="partitionScope">LocalPartition for LDAP://, GlobalCatalog for GC://.</param>
        /// <param name="randomDC">True picks a random DC of the domain, false its first DC.</param>
        public static string GetAdjustedBindPath(string dn, PartitionScope partitionScope, bool randomDC = false)
        {
            Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} DN: {3} scope: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), dn ?? "NULL", partitionScope));

            if (string.IsNullOrWhiteSpace(dn))
            {
                throw new ApplicationException("Parameter not specified: dn");
            }

            dn = GetDNFromLdapDN(dn);

            var domainDN = partitionScope == PartitionScope.GlobalCatalog ? ForestRootDN : GetDomainDNFromDN(dn);
            var domain = ADDomainInfo.FirstOrDefault(x => string.Equals(x.DistinguishedName, domainDN, StringComparison.OrdinalIgnoreCase));

            if (domain == null || domain.DomainControllers.Count == 0)
            {
                throw new ApplicationException(string.Format("No domain controller found for domain: {0}", domainDN));
            }

            var server = randomDC ? ConnectionManager.RandomDC(domain.NetbiosDomainName).DNSName : domain.DomainControllers[0];

            return string.Format("{0}://{1}/{2}", partitionScope == PartitionScope.GlobalCatalog ? "GC" : "LDAP", server, dn);
        }

        /// <summary>
        /// Tells whether the object exists.
        /// </summary>
        /// <param name="dnOrPath">A DN, or an LDAP:// or GC:// path.</param>
        public static bool ObjectExists(string dnOrPath)
        {
            Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} DN or path: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), dnOrPath ?? "NULL"));

            if (string.IsNullOrWhiteSpace(dnOrPath))
            {
                return false;
            }

            var path = dnOrPath.Contains("://") ? dnOrPath : GetAdjustedBindPath(dnOrPath, PartitionScope.LocalPartition);

            return DirectoryEntry.Exists(path);
        }

        private static DirectorySearcher CreateSearcher(DirectoryEntry searchRoot, string[] propertiesToGet, string filter, SearchScope searchScope)
        {
            // A null or empty property list loads every attribute.
            return new DirectorySearcher(searchRoot, filter, propertiesToGet ?? new string[0], searchScope) { PageSize = MaxValRange };
        }

        /// <summary>
        /// Reads the object with this DN.
        /// </summary>
        /// <returns>The object, or null when there is none.</returns>
        public static SearchResult GetObjectProperties(string dn, string[] propertiesToGet, PartitionScope partitionScope)
        {
            Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), dn ?? "NULL"));

            using (var entry = new DirectoryEntry(GetAdjustedBindPath(dn, partitionScope)))
            using (var searcher = CreateSearcher(entry, propertiesToGet, "(objectClass=*)", SearchScope.Base))
            {
                return searcher.FindOne();
            }
        }

        /// <summary>
        /// Finds the first object below baseDN that matches the filter.
        /// </summary>
        /// <returns>The object, or null when none matches.</returns>
        public static SearchResult GetObjectProperties(string baseDN, string[] propertiesToGet, string filter, PartitionScope partitionScope)
        {
            Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} base DN: {3} filter: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), baseDN ?? "NULL", filter ?? "NULL"));

            using (var entry = new DirectoryEntry(GetAdjustedBindPath(baseDN, partitionScope)))
            using (var searcher = CreateSearcher(entry, propertiesToGet, filter, SearchScope.Subtree))
            {
                return searcher.FindOne();
            }
        }

        /// <summary>
        /// Finds every object below baseDN that matches the filter.
        /// </summary>
        public static List<SearchResult> GetObjects(string baseDN, string[] propertiesToGet, string filter, PartitionScope partitionScope)
        {
            Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} base DN: {3} filter: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), baseDN ?? "NULL", filter ?? "NULL"));

            using (var entry = new DirectoryEntry(GetAdjustedBindPath(baseDN, partitionScope)))
            using (var searcher = CreateSearcher(entry, propertiesToGet, filter, SearchScope.Subtree))
            using (var results = searcher.FindAll())
            {
                return results.Cast<SearchResult>().ToList();
            }
        }

        /// <summary>
        /// Finds every object below baseDN that matches the filter and loads each into a T.
        /// </summary>
        /// <param name="filter">The filter; null finds the objects of T's ObjectCategoryShortName.</param>
        /// <param name="propertiesToGet">The attributes to load; null or empty loads all.</param>
        public static List<T> GetADObjectProperties<T>(string baseDN, string[] propertiesToGet, string filter, PartitionScope partitionScope) where T : ADBaseObjectProperties, new()
        {
            if (filter == null)
            {
                var shortName = typeof(T).GetField("ObjectCategoryShortName", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);
                filter = string.Format("objectCategory={0}", shortName);
            }

            var objects = new List<T>();

            foreach (var result in GetObjects(baseDN, propertiesToGet, filter, partitionScope))
            {
                var item = new T();
                item.GetLdapProperties(result);
                objects.Add(item);
            }

            return objects;
        }

        /// <summary>
        /// Gives every value of a multi-valued attribute, or an empty list when it is absent.
        /// </summary>
        public static List<T> GetMultiValuedAttribute<T>(string attributeName, Dictionary<string, object[]> attributes)
        {
            if (attributes == null || !attributes.ContainsKey(attributeName))
            {
                return new List<T>();
            }

            return attributes[attributeName].Cast<T>().ToList();
        }

        /// <summary>
        /// Gives the DN of an LDAP:// or GC:// path; a DN is returned as it is.
        /// </summary>
        public static string GetDNFromLdapDN(string ldapDN)
        {
            if (string.IsNullOrWhiteSpace(ldapDN) || !ldapDN.Contains("://"))
            {
                return ldapDN;
            }

            var dn = ldapDN.Substring(ldapDN.IndexOf("://") + 3);

            // A path may name no server: LDAP://DN
            var slash = dn.IndexOf('/');
            return slash < 0 ? dn : dn.Substring(slash + 1);
        }

        /// <summary>
        /// Gives the domain part of a DN: DC=x,DC=y.
        /// </summary>
        public static string GetDomainDNFromDN(string dn)
        {
            dn = GetDNFromLdapDN(dn);

            if (string.IsNullOrWhiteSpace(dn))
            {
                return dn;
            }

            if (dn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
            {
                return dn;
            }

            var index = dn.IndexOf(",DC=", StringComparison.OrdinalIgnoreCase);
            return index < 0 ? string.Empty : dn.Substring(index + 1);
        }

        /// <summary>
        /// Gives the NetBIOS name of the DN's domain.
        /// </summary>
        public static string GetDomainNetBiosName(string dn)
        {
            var domainDN = GetDomainDNFromDN(dn);
            var domain = ADDomainInfo.FirstOrDefault(x => string.Equals(x.DistinguishedName, domainDN, StringComparison.OrdinalIgnoreCase));

            return domain == null ? null : domain.NetbiosDomainName;
        }

        /// <summary>
        /// Gives the DN of the DN's parent (all after the first unescaped comma).
        /// </summary>
        public static string GetParentDN(string dn)
        {
            dn = GetDNFromLdapDN(dn);

            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\')
                {
                    i++;
                }
                else if (dn[i] == ',')
                {
                    return dn.Substring(i + 1);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gives the server of an LDAP:// or GC:// path, or an empty string when it names none.
        /// </summary>
        public static string GetServerFromLdapDN(string ldapDN)
        {
            if (string.IsNullOrWhiteSpace(ldapDN) || !ldapDN.Contains("://"))
            {
                return string.Empty;
            }

            var rest = ldapDN.Substring(ldapDN.IndexOf("://") + 3);
            var slash = rest.IndexOf('/');

            return slash < 0 ? string.Empty : rest.Substring(0, slash);
        }

        /// <summary>
        /// Escapes a value for a search filter (RFC 4515).
        /// </summary>
        public static string ADSearchFilterEncode(string value)
        {
            if (value == null)
            {
                return null;
            }

            var encoded = new StringBuilder();

            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': encoded.Append("\\5c"); break;
                    case '*': encoded.Append("\\2a"); break;
                    case '(': encoded.Append("\\28"); break;
                    case ')': encoded.Append("\\29"); break;
                    case '\0': encoded.Append("\\00"); break;
                    default: encoded.Append(c); break;
                }
            }

            return encoded.ToString();
        }

        /// <summary>
        /// Replaces the values of a string attribute with one value.
        /// </summary>
        public static bool UpdateStringAttribute(string dn, string attributeName, string value)
        {
            Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} DN: {3} attribute: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), dn ?? "NULL", attributeName ?? "NULL"));

            if (string.IsNullOrWhiteSpace(dn) || string.IsNullOrWhiteSpace(attributeName))
            {
                throw new ApplicationException(string.Format("Parameter(s) not specified.  dn: {0} attributeName: {1}", dn ?? "NULL", attributeName ?? "NULL"));
            }

            var methodParameters = new MethodParameters { ObjectDN = dn.Trim(), AttributeName = attributeName, StringAttributeValue = value };

            return ConnectionManager.DirectoryServerHandler(ref methodParameters, x =>
            {
                methodParameters.ServerNameOrAdjustedBindPath = GetAdjustedBindPath(methodParameters.ObjectDN, PartitionScope.LocalPartition);

                using (var entry = new DirectoryEntry(methodParameters.ServerNameOrAdjustedBindPath))
                {
                    entry.Properties[methodParameters.AttributeName].Value = methodParameters.StringAttributeValue;
                    entry.CommitChanges();
                    return true;
                }
            });
        }
    }
}
