/*
 * Tests OUMethods: creating OUs from a full DN or under a bound parent entry, and finding the OU
 * that holds an object. CreateOU returns a DirectoryEntry, so each result is disposed after its
 * Path is checked.
 */
using System;
using Xunit;

namespace Evledex.ActiveDirectory.Tests
{
    public class OUMethodsTests
    {
        [Fact]
        public void CreateOU_CreatesMissingParentsAndReturnsExistingOne()
        {
            var parent = TestDirectory.Unique("Parent");
            var dn = $"OU=Child,OU={parent},OU=Tests,{TestDirectory.DomainDN}";

            // The parent OU named in the DN does not exist yet, so CreateOU must create it before
            // the child.
            using (var created = new OUMethods().CreateOU(dn))
            {
                // Path is an LDAP path, and GetDNFromLdapDN reduces it to a DN for comparison.
                Assert.Equal(dn, ADDataAccess.GetDNFromLdapDN(created.Path), StringComparer.OrdinalIgnoreCase);
            }
            Assert.True(ADDataAccess.ObjectExists($"OU={parent},OU=Tests,{TestDirectory.DomainDN}"));

            // A second call finds the OU instead of creating it again.
            using (var again = new OUMethods().CreateOU(dn))
            {
                Assert.Equal(dn, ADDataAccess.GetDNFromLdapDN(again.Path), StringComparer.OrdinalIgnoreCase);
            }

            // A DN that begins with CN= instead of OU= is rejected.
            Assert.Throws<ApplicationException>(() => new OUMethods().CreateOU($"CN=NotAnOU,{TestDirectory.DomainDN}"));
        }

        [Fact]
        public void CreateOU_UnderParentEntry_TakesNameWithOrWithoutPrefix()
        {
            var ouDN = TestDirectory.NewOU("Entry");
            using (var parent = new System.DirectoryServices.DirectoryEntry(ADDataAccess.GetAdjustedBindPath(ouDN, ADDataAccess.PartitionScope.LocalPartition)))
            {
                // The OU= prefix is optional: both calls create OUs directly under the bound
                // parent.
                new OUMethods().CreateOU("OU=Prefixed", parent).Dispose();
                new OUMethods().CreateOU("Plain", parent).Dispose();
            }

            Assert.True(ADDataAccess.ObjectExists($"OU=Prefixed,{ouDN}"));
            Assert.True(ADDataAccess.ObjectExists($"OU=Plain,{ouDN}"));
        }

        [Fact]
        public void GetParentOU_GivesTheHoldingOUOrNullOutsideAnOU()
        {
            var ouDN = TestDirectory.NewOU("Holder");
            // The user name contains parentheses, which the filter below must escape.
            var userDN = new UserAccountMethods().CreateUserAccount(ouDN, TestDirectory.Unique("po (b) "));

            var parent = new OUMethods().GetParentOU(userDN);
            Assert.True(parent.IsValid);
            Assert.Equal(ouDN, parent.DN, StringComparer.OrdinalIgnoreCase);

            // ADSearchFilterEncode escapes the DN so it can be placed inside the filter text.
            var byFilter = new OUMethods().GetParentOU(TestDirectory.NetbiosName, "distinguishedName=" + ADDataAccess.ADSearchFilterEncode(userDN));
            Assert.Equal(ouDN, byFilter.DN, StringComparer.OrdinalIgnoreCase);

            // The Administrator lives in CN=Users, a container, not an OU.
            Assert.Null(new OUMethods().GetParentOU($"CN=Administrator,CN=Users,{TestDirectory.DomainDN}"));
            // An unknown domain raises ApplicationException.
            Assert.Throws<ApplicationException>(() => new OUMethods().GetParentOU("NOSUCHDOMAIN", "cn=x"));
        }
    }
}
