/*
 * Tests GroupMethods against the live directory, using UserAccountMethods to create users. Most
 * tests build the same three-level nesting through MakeNesting under a new OU. They then check
 * direct and recursive member lists, child-group lookups, memberships, principal lookups and token
 * groups against that structure. Expected DN sets are sorted and compared ignoring case, because
 * order and casing of returned DNs are not part of what is tested. Each failing call is checked
 * for its exception type, while unknown users in the token-group lookups are expected to give
 * empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Xunit;

namespace Evledex.ActiveDirectory.Tests
{
    public class GroupMethodsTests
    {
        private const ADDataAccess.GroupTypeFlags GlobalSecurity = ADDataAccess.GroupTypeFlags.Global | ADDataAccess.GroupTypeFlags.Security;
        /// <summary>
        /// A local group can hold global groups, which is what lets MakeNesting put Outer inside
        /// Local.
        /// </summary>
        private const ADDataAccess.GroupTypeFlags LocalSecurity = ADDataAccess.GroupTypeFlags.Local | ADDataAccess.GroupTypeFlags.Security;

        private readonly GroupMethods groups = new GroupMethods();
        private readonly UserAccountMethods users = new UserAccountMethods();

        /// <summary>
        /// local ∋ outer ∋ {user1, inner}, inner ∋ user2: all under a new OU; outer, inner and user2 have
        /// parentheses in their names.
        /// </summary>
        private class Nesting
        {
            /// <summary>
            /// User2Name keeps the name passed to CreateUserAccount, so tests can compare it with
            /// the sAMAccountName read back.
            /// </summary>
            public string OU, User1, User2, User2Name;
            public GroupProperties Outer, Inner, Local;
        }

        private Nesting MakeNesting()
        {
            // Each call makes a new OU and unique names, so tests share no objects and can be run
            // again.
            var n = new Nesting { OU = TestDirectory.NewOU("Nest") };
            n.User1 = users.CreateUserAccount(n.OU, TestDirectory.Unique("u1"));
            n.User2Name = TestDirectory.Unique("u2 (b) ");
            n.User2 = users.CreateUserAccount(n.OU, n.User2Name);
            // The parentheses and trailing space check that filters built from these names escape
            // the characters that LDAP filters reserve.
            n.Outer = groups.CreateGroup(n.OU, TestDirectory.Unique("outer (b) "), "Outer", GlobalSecurity);
            n.Inner = groups.CreateGroup(n.OU, TestDirectory.Unique("inner (b) "), "Inner", GlobalSecurity);
            n.Local = groups.CreateGroup(n.OU, TestDirectory.Unique("local"), "Local", LocalSecurity);
            // User2 reaches Local only through Inner and Outer, two levels of nesting, which the
            // recursive and membership tests rely on.
            groups.AddMembersToGroup(n.Outer.DN, new List<string> { n.User1, n.Inner.DN });
            groups.AddMemberToGroup(n.Inner.DN, n.User2);
            groups.AddMemberToGroup(n.Local.DN, n.Outer.DN);
            return n;
        }

        [Fact]
        public void CreateGroup_ReadsBackTypedGroup()
        {
            var ouDN = TestDirectory.NewOU("Create");
            var name = TestDirectory.Unique("grp");

            var group = groups.CreateGroup(ouDN, name, "A group", GlobalSecurity);

            Assert.True(group.IsValid);
            Assert.Equal($"CN={name},{ouDN}", group.DN, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(GlobalSecurity, group.GroupType);
            Assert.Equal("A group", group.DisplayName);
            // S-1-5-21- begins domain account SIDs, so the group received a SID issued by the
            // domain.
            Assert.StartsWith("S-1-5-21-", group.ObjectSid.Value);
            // A name containing a pipe raises InvalidOperationException, while repeating an
            // existing name with a null display name raises ApplicationException.
            Assert.Throws<InvalidOperationException>(() => groups.CreateGroup(ouDN, "bad|name", "x", GlobalSecurity));
            Assert.Throws<ApplicationException>(() => groups.CreateGroup(ouDN, name, null, GlobalSecurity));
        }

        [Fact]
        public void CreateMailEnabledGroup_SetsMailAndProxyAddress()
        {
            var ouDN = TestDirectory.NewOU("Mail");

            var group = groups.CreateMailEnabledGroup(ouDN, TestDirectory.Unique("mail"), "Mail group", GlobalSecurity, "SMTP:team@evledex.test");

            var result = ADDataAccess.GetObjectProperties(group.DN, new[] { "mail", "proxyAddresses" }, ADDataAccess.PartitionScope.LocalPartition);
            Assert.Equal("SMTP:team@evledex.test", result.Properties["mail"][0]);
            Assert.Equal("SMTP:team@evledex.test", result.Properties["proxyAddresses"][0]);
        }

        [Fact]
        public void AddAndRemoveMembers_TouchOnlyTheGivenMembers()
        {
            var ouDN = TestDirectory.NewOU("Members");
            var u1 = users.CreateUserAccount(ouDN, TestDirectory.Unique("m1"));
            var u2 = users.CreateUserAccount(ouDN, TestDirectory.Unique("m2"));
            var u3 = users.CreateUserAccount(ouDN, TestDirectory.Unique("m3"));
            var group = groups.CreateGroup(ouDN, TestDirectory.Unique("g"), "G", GlobalSecurity);

            Assert.True(groups.AddMembersToGroup(group.DN, new List<string> { u1, u2 }));
            // An existing member is not added again, and the call still succeeds.
            Assert.True(groups.AddMemberToGroup(group.DN, u1));
            Assert.True(groups.AddMemberToGroup(group.DN, u3));
            // Sorting both sides makes the check independent of the order in which members are
            // returned.
            Assert.Equal(new[] { u1, u2, u3 }.OrderBy(x => x), groups.GetGroupMemberDNs(group.DN).Keys.OrderBy(x => x), StringComparer.OrdinalIgnoreCase);

            Assert.True(groups.RemoveMemberFromGroup(group.DN, u1));
            // A DN that is not a member is ignored.
            Assert.True(groups.RemoveMembersFromGroup(group.DN, new List<string> { u2, $"CN=NotMember,{ouDN}" }));
            Assert.Equal(new[] { u3 }, groups.GetGroupMemberDNs(group.DN).Keys, StringComparer.OrdinalIgnoreCase);

            // An empty member list, a null group DN and a group that does not exist each raise
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => groups.AddMembersToGroup(group.DN, new List<string>()));
            Assert.Throws<ApplicationException>(() => groups.RemoveMembersFromGroup(null, new List<string> { u3 }));
            Assert.Throws<ApplicationException>(() => groups.AddMemberToGroup($"CN=NoGroup,{ouDN}", u3));
        }

        [Fact]
        public async Task GetGroupMemberDNs_DirectRecursiveAndAsync()
        {
            var n = MakeNesting();

            var direct = groups.GetGroupMemberDNs(n.Outer.DN);
            Assert.Equal(new[] { n.User1, n.Inner.DN }.OrderBy(x => x), direct.Keys.OrderBy(x => x), StringComparer.OrdinalIgnoreCase);

            // With the recursive flag the keys include User2, reached through Inner, but never
            // Outer itself.
            var recursive = (await groups.GetGroupMemberDNsAsync(n.Outer.DN, true));
            Assert.Equal(0, recursive[n.User1]);
            Assert.Equal(1, recursive[n.User2]);
            Assert.Equal(2, recursive[n.Inner.DN]);
            Assert.False(recursive.ContainsKey(n.Outer.DN));

            // Without the flag, the async call returns the same keys as the synchronous direct
            // read.
            Assert.Equal(direct.Keys, (await groups.GetGroupMemberDNsAsync(n.Outer.DN)).Keys);
            // A DN made only of whitespace is rejected as if it were missing.
            Assert.Throws<ArgumentNullException>(() => groups.GetGroupMemberDNs(" "));
        }

        [Fact]
        public async Task GetGroupMemberDetailsAsync_GivesTypedMembers()
        {
            var n = MakeNesting();

            // The default call expands nesting, so three entries come back: User1, Inner and
            // User2. Inner is read as UserProperties and is still valid.
            var details = (await groups.GetGroupMemberDetailsAsync<UserProperties>(n.Outer.DN));

            Assert.Equal(3, details.Count);
            Assert.Equal(n.User2Name, details[n.User2].SamAccountName, StringComparer.OrdinalIgnoreCase);
            Assert.True(details[n.Inner.DN].IsValid);
        }

        [Fact]
        public async Task GetChildGroupDNs_FollowsLocalAndGlobalNesting()
        {
            var n = MakeNesting();

            // From Local the lookup follows the nesting through Outer down to Inner, crossing from
            // a local group to global ones.
            var children = groups.GetChildGroupDNs(n.Local.DN);
            Assert.Equal(new[] { n.Outer.DN, n.Inner.DN }.OrderBy(x => x), children.Keys.OrderBy(x => x), StringComparer.OrdinalIgnoreCase);

            var childrenAsync = (await groups.GetChildGroupDNsAsync(n.Outer.DN));
            Assert.Equal(new[] { n.Inner.DN }, childrenAsync.Keys, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(children.Keys.OrderBy(x => x), (await groups.GetChildGroupDNsAsync(n.Local.DN)).Keys.OrderBy(x => x), StringComparer.OrdinalIgnoreCase);

            // Inner holds only a user, so the result is empty rather than an exception.
            Assert.Empty(groups.GetChildGroupDNs(n.Inner.DN));
            Assert.Throws<ApplicationException>(() => groups.GetChildGroupDNs($"CN=NoGroup,{n.OU}"));
            // A recursion depth one above ADDataAccess.MaxGroupSearchRecursionDepth is rejected.
            Assert.Throws<ApplicationException>(() => groups.GetChildGroupDNs(new ChildGroupDNSearchCriteria(n.Outer.DN, TestDirectory.DomainDN, null, ADDataAccess.MaxGroupSearchRecursionDepth + 1, null, null)));
        }

        [Fact]
        public void Memberships_MemberOfDirectAndNested()
        {
            var n = MakeNesting();

            // GetMemberOf and GetDirectGroupMemberships both give only the direct group, Inner.
            Assert.Equal(new[] { n.Inner.DN }, groups.GetMemberOf(n.User2), StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { n.Inner.DN }, groups.GetDirectGroupMemberships(n.User2).Select(x => x.DN), StringComparer.OrdinalIgnoreCase);

            // GetAllGroupMemberships walks upward from Inner through Outer to Local.
            var all = groups.GetAllGroupMemberships(n.User2).Select(x => x.DN).ToList();
            Assert.Equal(new[] { n.Inner.DN, n.Outer.DN, n.Local.DN }.OrderBy(x => x), all.OrderBy(x => x), StringComparer.OrdinalIgnoreCase);

            // Local belongs to no group, so its direct memberships are empty.
            Assert.Empty(groups.GetDirectGroupMemberships(n.Local.DN));
            Assert.Throws<ApplicationException>(() => groups.GetMemberOf($"CN=Nobody,{n.OU}"));
        }

        [Fact]
        public void GroupPrincipals_FindGroupAndItsUsersRecursively()
        {
            var n = MakeNesting();
            var name = n.Outer.SamAccountName;

            // With a domain, the lookup gives one principal. The name-only overload gives a
            // sequence, and an empty name gives no match.
            Assert.Equal(n.Outer.DN, groups.GetGroupPrincipal(TestDirectory.NetbiosName, name).DistinguishedName, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(n.Outer.DN, groups.GetGroupPrincipal(name).Single().DistinguishedName, StringComparer.OrdinalIgnoreCase);
            Assert.Empty(groups.GetGroupPrincipal(""));

            var names = groups.GetGroupPrincipals(TestDirectory.DomainDN, name);
            // Builds the expected DOMAIN\name strings from the user DNs. Substring drops the "CN="
            // prefix and everything from the first comma, so "CN=abc,OU=x" yields "abc". This
            // works because these names contain no commas.
            var expected = new[] { n.User1, n.User2 }.Select(x => $"{TestDirectory.NetbiosName}\\{x.Substring(3, x.IndexOf(',') - 3)}");
            Assert.Equal(expected.OrderBy(x => x), names.OrderBy(x => x), StringComparer.OrdinalIgnoreCase);
            // Take(1) keeps the entry for User1, because Select preserves the order User1, User2
            // and only User1 is added to this group.
            var parens = groups.CreateGroup(n.OU, TestDirectory.Unique("Sales (EU) "), "Parens", GlobalSecurity);
            groups.AddMemberToGroup(parens.DN, n.User1);
            Assert.Equal(expected.Take(1), groups.GetGroupPrincipals(TestDirectory.DomainDN, parens.SamAccountName), StringComparer.OrdinalIgnoreCase);
            // An unknown domain and an unknown group both raise ApplicationException.
            Assert.Throws<ApplicationException>(() => groups.GetGroupPrincipals("NOSUCHDOMAIN", name));
            Assert.Throws<ApplicationException>(() => groups.GetGroupPrincipals(TestDirectory.DomainDN, "nosuchgroup"));
        }

        [Fact]
        public void TokenGroups_HoldNestedGroupSids()
        {
            var n = MakeNesting();

            var tokenGroups = groups.GetTokenGroups(n.User2);
            // GetTokenGroups returns an indexable list of objects, and each one is cast to
            // SecurityIdentifier.
            var byDN = Enumerable.Range(0, tokenGroups.Count).Select(i => (SecurityIdentifier)tokenGroups[i]).ToList();
            Assert.Contains(n.Inner.ObjectSid, byDN);
            Assert.Contains(n.Outer.ObjectSid, byDN);

            var byName = groups.GetTokenGroupsSIDs(TestDirectory.NetbiosName, n.User2Name);
            // The lookup by domain and name must give the same SIDs as the lookup by DN. Ordering
            // by Value makes the comparison independent of order.
            Assert.Equal(byDN.OrderBy(x => x.Value), byName.OrderBy(x => x.Value));
            Assert.Equal(byDN.OrderBy(x => x.Value), groups.GetTokenGroupsSIDs(n.User2).OrderBy(x => x.Value));

            // Unknown users give an empty list instead of the exceptions the other lookups here
            // raise.
            Assert.Empty(groups.GetTokenGroupsSIDs(TestDirectory.DomainDN, "nosuchuser"));
            Assert.Empty(groups.GetTokenGroupsSIDs($"CN=Nobody,{n.OU}"));
        }
    }
}
