/*
 * Runs the predefined LDAP filters from QueryFilters through GetADObjectProperties. The first test
 * creates two users and two groups under a new OU and compares the sAMAccountNames each filter
 * finds there. The second runs the domain controller and global catalog filters over the whole
 * domain and the Sites container, and expects DC1 to be the only match.
 */
using System.Linq;
using Xunit;
using Scope = Evledex.ActiveDirectory.ADDataAccess.PartitionScope;

namespace Evledex.ActiveDirectory.Tests
{
    public class QueryFiltersTests
    {
        [Fact]
        public void CannedFiltersFindOnlyTheMatchingObjectsCreatedByTheTest()
        {
            var ou = TestDirectory.NewOU("Filters");
            var disabled = TestDirectory.Unique("dis");
            var enabled = TestDirectory.Unique("ena");
            var security = TestDirectory.Unique("sec");
            var distribution = TestDirectory.Unique("dst");
            // Disabled; enabled with no password needed and a password that never expires.
            TestDirectory.Create(ou, "CN=" + disabled, "user", ("sAMAccountName", disabled), ("userAccountControl", 0x202));
            TestDirectory.Create(ou, "CN=" + enabled, "user", ("sAMAccountName", enabled), ("userAccountControl", 0x10220));
            TestDirectory.Create(ou, "CN=" + security, "group", ("sAMAccountName", security), ("groupType", -2147483646));
            // The test expects the security group filter to skip this group and match only the
            // other one.
            TestDirectory.Create(ou, "CN=" + distribution, "group", ("sAMAccountName", distribution), ("groupType", 2));
            var filters = new QueryFilters();

            // The search is limited to the new OU, so other directory objects stay out of the
            // results. Names are sorted so the array comparison does not depend on return order.
            string[] Find<T>(string filter) where T : UserGroupComputerProperties, new()
            {
                return ADDataAccess.GetADObjectProperties<T>(ou, UserGroupComputerProperties.AttributesToGet, filter, Scope.LocalPartition)
                    .Select(x => x.SamAccountName).OrderBy(x => x).ToArray();
            }

            Assert.Equal(new[] { disabled }, Find<UserProperties>(filters.DisabledAccounts));
            Assert.Equal(new[] { enabled }, Find<UserProperties>(filters.PasswordNeverExpires));
            // The user filter is expected to match both users, whatever their account flags.
            Assert.Equal(new[] { disabled, enabled }.OrderBy(x => x), Find<UserProperties>(filters.UserAccounts));
            Assert.Equal(new[] { security }, Find<GroupProperties>(filters.SecurityGroupFilter));
            // Neither user created here is expected to match the smart card filter.
            Assert.Empty(Find<UserProperties>(filters.SmartCardRequiredAccounts));
        }

        [Fact]
        public void DomainControllerAndGlobalCatalogFiltersFindDC1()
        {
            var filters = new QueryFilters();

            // The filter runs over the whole domain and must find exactly one object, the single
            // DC.
            var controllers = ADDataAccess.GetADObjectProperties<UserGroupComputerProperties>(TestDirectory.DomainDN, UserGroupComputerProperties.AttributesToGet, filters.DomainControllers, Scope.LocalPartition);
            var dc1 = Assert.Single(controllers);
            Assert.True(dc1.IsValid);
            Assert.Equal($"CN=DC1,OU=Domain Controllers,{TestDirectory.DomainDN}", dc1.DN);
            Assert.Equal("DC1$", dc1.SamAccountName);
            Assert.Equal(ADDataAccess.SamAccountType.MachineAccount, dc1.SamAccountType);

            // Global catalog status is kept on the NTDS Settings object under the Sites container,
            // so the search starts there.
            var catalogs = ADDataAccess.GetADObjectProperties<NTDSSettingsProperties>("CN=Sites,CN=Configuration," + TestDirectory.DomainDN, NTDSSettingsProperties.AttributesToGet, filters.GlobalCatalogServers, Scope.LocalPartition);
            var gc = Assert.Single(catalogs);
            Assert.True(gc.IsValid);
            Assert.StartsWith("CN=NTDS Settings,CN=DC1,", gc.DN);
            // The object found must also carry the IsGlobalCatalog option flag.
            Assert.True(gc.Options.HasFlag(ADDataAccess.NTDSSettingsOptionsFlags.IsGlobalCatalog));
        }
    }
}
