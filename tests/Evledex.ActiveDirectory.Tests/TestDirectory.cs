using System;
using System.DirectoryServices;
using System.Linq;
using System.Security;
using Xunit;

// Tests share OU=Tests and the DC, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evledex.ActiveDirectory.Tests
{
    /// <summary>
    /// The test domain controller as the library sees it; each test makes its own OU.
    /// </summary>
    internal static class TestDirectory
    {
        public static string DomainDN => ADDataAccess.ADDomainInfo.First().DistinguishedName;

        public static string NetbiosName => ADDataAccess.ADDomainInfo.First().NetbiosDomainName;

        /// <summary>
        /// A short name that no other test run uses.
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Creates a new OU under OU=Tests and gives its DN.
        /// </summary>
        public static string NewOU(string name)
        {
            using (var ou = new OUMethods().CreateOU($"OU={Unique(name)},OU=Tests,{DomainDN}"))
            {
                return ADDataAccess.GetDNFromLdapDN(ou.Path);
            }
        }

        /// <summary>
        /// Creates an object of the class under the parent with the given attribute values.
        /// </summary>
        public static string Create(string parentDN, string rdn, string schemaClassName, params (string Name, object Value)[] values)
        {
            using (var parent = new DirectoryEntry(ADDataAccess.GetAdjustedBindPath(parentDN, ADDataAccess.PartitionScope.LocalPartition)))
            using (var child = parent.Children.Add(rdn, schemaClassName))
            {
                foreach (var value in values)
                    child.Properties[value.Name].Value = value.Value;
                child.CommitChanges();
                return $"{rdn},{parentDN}";
            }
        }

        public static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text) secure.AppendChar(c);
            return secure;
        }
    }
}
