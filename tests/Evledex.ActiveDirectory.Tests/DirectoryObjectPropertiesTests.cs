/*
 * Reads well-known and newly created objects from a live test directory through
 * ADDataAccess.GetADObjectProperties and checks that their attributes come back as the expected
 * .NET types. The DN properties chain together to build the configuration, site, server and NTDS
 * Settings paths from TestDirectory.DomainDN, so every expectation is about the single domain
 * controller DC1 in the default site. ReadOne covers the common case of one object per search. The
 * site, OU and group checks call GetADObjectProperties directly when they need a filter or expect
 * more than one result. The domain test changes maxPwdAge for a moment and puts it back in a
 * finally block.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using Xunit;
using Scope = Evledex.ActiveDirectory.ADDataAccess.PartitionScope;

namespace Evledex.ActiveDirectory.Tests
{
    public class DirectoryObjectPropertiesTests
    {
        private static string ConfigurationDN => "CN=Configuration," + TestDirectory.DomainDN;

        private static string SiteDN => "CN=Default-First-Site-Name,CN=Sites," + ConfigurationDN;

        private static string ServerDN => "CN=DC1,CN=Servers," + SiteDN;

        private static string NtdsSettingsDN => "CN=NTDS Settings," + ServerDN;

        /// <summary>
        /// Searches below baseDN in the local partition with no filter and requires exactly one
        /// valid result. With a null filter, T decides which object is returned, so the same domain
        /// DN gives the domain object for DomainProperties and the RID Manager$ entry for
        /// RIDManagerProperties.
        /// </summary>
        private static T ReadOne<T>(string baseDN, string[] attributes = null) where T : ADBaseObjectProperties, new()
        {
            var item = Assert.Single(ADDataAccess.GetADObjectProperties<T>(baseDN, attributes, null, Scope.LocalPartition));
            // The message includes ObjectCategory, so a failure shows which kind of object the
            // search actually found.
            Assert.True(item.IsValid, typeof(T).Name + " is not valid: " + item.ObjectCategory);
            return item;
        }

        [Fact]
        public void DomainAndFsmoRoleObjectsAreRead()
        {
            var domain = ReadOne<DomainProperties>(TestDirectory.DomainDN);
            Assert.Equal(TestDirectory.DomainDN, domain.DN);
            Assert.Equal(TestDirectory.DomainDN, domain.Domain);
            Assert.Equal(TestDirectory.NetbiosName, domain.DomainCN);
            Assert.Equal("evledex", domain.DC);
            // All five role owners checked in this test are expected to be the single DC, so each
            // one is its NTDS Settings DN and not its server or computer DN.
            Assert.Equal(NtdsSettingsDN, domain.FSMORoleOwner);
            Assert.Equal(ADDataAccess.InstanceTypeFlags.HeadOfNamingContext | ADDataAccess.InstanceTypeFlags.Writable, domain.InstanceType);
            Assert.Equal(TimeSpan.FromMinutes(30), domain.LockoutDuration);
            Assert.Equal(TimeSpan.FromDays(42), domain.MaxPasswordAge);
            Assert.Equal(7, domain.MinPasswordLength);
            Assert.Equal(ADDataAccess.MSDSBehaviorVersionDefinition.Windows2008R2, domain.DomainFunctionalLevel);
            // The test expects ForceLogoff to keep the raw long.MinValue instead of being
            // converted to an interval.
            Assert.Equal(long.MinValue, domain.ForceLogoff);
            // Only a plausibility range: after the year 2000 and no more than a day past the local
            // clock.
            Assert.InRange(domain.CreationTime, new DateTime(2000, 1, 1), DateTime.Now.AddDays(1));

            // Passwords that never expire: maxPwdAge holds the minimum 64-bit value.
            using (var entry = new DirectoryEntry(ADDataAccess.GetAdjustedBindPath(TestDirectory.DomainDN, Scope.LocalPartition)))
            {
                // The write changes the shared domain object, so the finally block must restore it
                // even when the assertion fails; otherwise later reads would see the changed
                // policy.
                try
                {
                    entry.Properties["maxPwdAge"].Value = long.MinValue;
                    entry.CommitChanges();
                    // Reading the object again after the commit checks that this sentinel becomes
                    // TimeSpan.MaxValue.
                    Assert.Equal(TimeSpan.MaxValue, ReadOne<DomainProperties>(TestDirectory.DomainDN).MaxPasswordAge);
                }
                finally
                {
                    // Intervals are stored as negative tick counts. 42 days is 42 ×
                    // 864,000,000,000 = 36,288,000,000,000 ticks, so the restored value is
                    // -36,288,000,000,000, the same 42 days asserted above.
                    entry.Properties["maxPwdAge"].Value = -TimeSpan.FromDays(42).Ticks;
                    entry.CommitChanges();
                }
            }

            // Each role object sits under a different base (the Partitions container, the domain
            // root, the schema), yet all of them name the same NTDS Settings DN.
            Assert.Equal(NtdsSettingsDN, ReadOne<DomainNamingMasterProperties>("CN=Partitions," + ConfigurationDN).FSMORoleOwner);
            Assert.Equal(NtdsSettingsDN, ReadOne<InfrastructureManagerProperties>(TestDirectory.DomainDN).FSMORoleOwner);
            Assert.Equal(NtdsSettingsDN, ReadOne<SchemaMasterProperties>("CN=Schema," + ConfigurationDN).FSMORoleOwner);
            var rid = ReadOne<RIDManagerProperties>(TestDirectory.DomainDN);
            Assert.Equal(NtdsSettingsDN, rid.FSMORoleOwner);
            Assert.Equal("CN=RID Manager$,CN=System," + TestDirectory.DomainDN, rid.DN);
            // Only positivity is checked, because the pool changes as RIDs are handed out.
            Assert.True(rid.RIDAvailablePool > 0);
        }

        [Fact]
        public void SiteIsReadWithServersSettingsConnectionsAndSiteSettings()
        {
            // With one DC the server has no connection: the test adds a manual one (not generated,
            // from a non-DSA source, so the KCC neither removes nor uses it).
            var connection = TestDirectory.Create(NtdsSettingsDN, "CN=" + TestDirectory.Unique("Conn"), "nTDSConnection",
                ("fromServer", ServerDN), ("enabledConnection", true), ("options", 0));

            // The search may return more than one site, so the default site is picked by DN.
            // Single still fails if that site is missing.
            var site = ADDataAccess.GetADObjectProperties<SiteProperties>("CN=Sites," + ConfigurationDN, SiteProperties.AttributesToGet, null, Scope.LocalPartition)
                .Single(x => x.DN == SiteDN);
            Assert.True(site.IsValid);
            Assert.Equal("Default-First-Site-Name", site.Name);

            // Servers, their NTDS Settings and the NTDS Site Settings are reached through the
            // SiteProperties object, so these checks also cover the nested reads done while the
            // site loads.
            var server = Assert.Single(site.SiteServers);
            Assert.True(server.IsValid);
            Assert.Equal(ServerDN, server.DN);
            Assert.Equal("dc1.evledex.test", server.DnsHostName, ignoreCase: true);
            Assert.Equal("CN=DC1,OU=Domain Controllers," + TestDirectory.DomainDN, server.ServerReference);
            // The server is writable but is not the head of a naming context, unlike the domain
            // object checked earlier.
            Assert.Equal(ADDataAccess.InstanceTypeFlags.Writable, server.InstanceType);

            var settings = server.NTDSSettings;
            Assert.True(settings.IsValid);
            Assert.Equal(NtdsSettingsDN, settings.DN);
            Assert.Equal(ADDataAccess.InstanceTypeFlags.Writable, settings.InstanceType);
            Assert.True(settings.Options.HasFlag(ADDataAccess.NTDSSettingsOptionsFlags.IsGlobalCatalog));
            Assert.NotEqual(Guid.Empty, settings.InvocationId);
            Assert.Equal("CN=Schema," + ConfigurationDN, settings.DMDLocation);
            Assert.Contains(TestDirectory.DomainDN, settings.HasMasterNCs);

            // The DC may hold other connections, so the one created above is picked by the DN that
            // Create returned.
            var read = settings.NTDSConnections.Single(x => x.DN == connection);
            Assert.True(read.IsValid);

            var siteSettings = site.NTDSSiteSettings;
            Assert.True(siteSettings.IsValid);
            Assert.Equal("CN=NTDS Site Settings," + SiteDN, siteSettings.DN);
            Assert.Equal(NtdsSettingsDN, siteSettings.InterSiteTopologyGenerator);
            Assert.Equal(188, siteSettings.Schedule.Length);
        }

        [Fact]
        public void OUUserGroupAndComputerAreRead()
        {
            // countryCode is numeric while c is text, so each is expected on its own property with
            // its own type.
            var ou = TestDirectory.NewOU("Props");
            var child = TestDirectory.Create(ou, "OU=Branch", "organizationalUnit",
                ("description", "Branch office"), ("l", "Lyon"), ("postalCode", "69001"), ("c", "FR"), ("countryCode", 250));
            var user = TestDirectory.Unique("usr");
            var group = TestDirectory.Unique("grp");
            var computer = TestDirectory.Unique("pc");
            var userDN = TestDirectory.Create(ou, "CN=" + user, "user", ("sAMAccountName", user), ("displayName", "Test User"), ("description", "A user"));
            // The member is set when the group is created, so GetGroupMemberDNs below reads a
            // membership that already exists.
            TestDirectory.Create(ou, "CN=" + group, "group", ("sAMAccountName", group), ("groupType", -2147483646), ("member", userDN));
            TestDirectory.Create(ou, "CN=" + computer, "computer", ("sAMAccountName", computer + "$"));

            var branch = ReadOne<OUProperties>(child, OUProperties.AttributesToGet);
            Assert.Equal(child, branch.DN);
            Assert.Equal("Branch", branch.OU);
            Assert.Equal("Branch office", branch.Description);
            Assert.Equal("Lyon", branch.City);
            Assert.Equal("69001", branch.PostalCode);
            Assert.Equal("FR", branch.CountryAbbrevation);
            Assert.Equal(250, branch.CountryCode);
            Assert.False(branch.IsTopLevel);
            // OU=Tests sits right under the domain.
            var tests = ADDataAccess.GetADObjectProperties<OUProperties>("OU=Tests," + TestDirectory.DomainDN, OUProperties.AttributesToGet, "(ou=Tests)", Scope.LocalPartition).Single();
            Assert.True(tests.IsTopLevel);

            var users = ADDataAccess.GetADObjectProperties<UserProperties>(ou, UserProperties.AttributesToGet, null, Scope.LocalPartition);
            var u = Assert.Single(users);
            Assert.True(u.IsValid);
            Assert.Equal(userDN, u.DN);
            Assert.Equal(user, u.CN);
            Assert.Equal("Test User", u.DisplayName);
            Assert.Equal("A user", u.Description);
            Assert.Equal(TestDirectory.NetbiosName + "\\" + user, u.DomainCNPlusName);
            Assert.Equal(ADDataAccess.SamAccountType.UserObject, u.SamAccountType);
            Assert.True(u.ObjectSid.IsAccountSid());

            // Read with a null attribute list and no filter. Only the group comes back as
            // GroupProperties, even though the OU also holds a user and a computer.
            var g = Assert.Single(ADDataAccess.GetADObjectProperties<GroupProperties>(ou, null, null, Scope.LocalPartition));
            Assert.True(g.IsValid);
            Assert.Equal(ADDataAccess.GroupTypeFlags.Security | ADDataAccess.GroupTypeFlags.Global, g.GroupType);
            Assert.Equal(ADDataAccess.SamAccountType.GroupObject, g.SamAccountType);
            // Member is filled by GetGroupMemberDNs, keyed by member DN, and the call reports
            // success.
            Assert.True(g.GetGroupMemberDNs());
            Assert.Equal(new[] { userDN }, g.Member.Keys.ToArray());

            // The OR filter over the OU returns exactly the three objects created above. The
            // computer is then told apart by its SamAccountType.
            var all = ADDataAccess.GetADObjectProperties<UserGroupComputerProperties>(ou, UserGroupComputerProperties.AttributesToGet, "(|(objectCategory=person)(objectCategory=group)(objectCategory=computer))", Scope.LocalPartition);
            Assert.Equal(3, all.Count);
            Assert.All(all, x => Assert.True(x.IsValid, x.DN));
            var pc = all.Single(x => x.SamAccountType == ADDataAccess.SamAccountType.MachineAccount);
            Assert.Equal(computer + "$", pc.SamAccountName);
            // Objects created in the same domain share the account-domain part of their SIDs.
            Assert.Equal(u.ObjectSid.AccountDomainSid, pc.ObjectSid.AccountDomainSid);
        }

        [Fact]
        public void BitLockerRecoveryInformationOfAComputerIsRead()
        {
            var ou = TestDirectory.NewOU("FVE");
            var name = TestDirectory.Unique("pc");
            var computer = TestDirectory.Create(ou, "CN=" + name, "computer", ("sAMAccountName", name + "$"));
            var recoveryGuid = Guid.NewGuid();
            var volumeGuid = Guid.NewGuid();
            // The cast to byte wraps around, so values run 0 to 255 and then 0 to 43, giving a
            // 300-byte package that covers every byte value.
            var keyPackage = Enumerable.Range(0, 300).Select(x => (byte)x).ToArray();
            const string password = "111111-222222-333333-444444-555555-666666-777777-888888";
            // The recovery object is a child of the computer. The doubled braces in the
            // interpolated string put the recovery GUID in braces at the end of its RDN.
            TestDirectory.Create(computer, $"CN=2026-01-01T00-00-00{{{recoveryGuid}}}", "msFVE-RecoveryInformation",
                ("msFVE-RecoveryGuid", recoveryGuid.ToByteArray()), ("msFVE-VolumeGuid", volumeGuid.ToByteArray()),
                ("msFVE-RecoveryPassword", password), ("msFVE-KeyPackage", keyPackage));

            // A search below the computer finds the recovery child. The GUIDs, written as byte
            // arrays, must read back as the same Guid values.
            var info = ReadOne<FVERecoveryInfo>(computer);
            Assert.Equal(recoveryGuid, info.MSFVERecoveryGuid);
            Assert.Equal(volumeGuid, info.MSFVEVolumeGuid);
            Assert.Equal(password, info.MSFVERecoveryPassword);
            Assert.Equal(keyPackage, info.MSFVEKeyPackage);
            // The parent of the recovery object must be the computer, which confirms the object
            // was read from under it.
            Assert.Equal(computer, ADDataAccess.GetParentDN(info.DN));
        }
    }
}
