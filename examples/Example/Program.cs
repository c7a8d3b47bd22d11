/*
 * Creates an OU under the forest's first listed domain, with a time-based name suffix. It then
 * creates a user in that OU with a random password, enables it, and adds it to a new global
 * security group. Finally it prints the group's members and the user's token-group SIDs, and
 * checks that the saved password authenticates.
 */
using System;
using System.Linq;
using Evledex.ActiveDirectory;

namespace Example
{
    /// <summary>
    /// A caller's first steps: an OU, a user with a generated password, a group holding the user.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var domainDN = ADDataAccess.ADDomainInfo.First().DistinguishedName;
            // At 14:05:09 the suffix is "140509", so runs within the same second reuse the same
            // names.
            var suffix = DateTime.Now.ToString("HHmmss");

            var ou = new OUMethods().CreateOU($"OU=Example{suffix},{domainDN}");
            var ouDN = ADDataAccess.GetDNFromLdapDN(ou.Path);
            Console.WriteLine($"OU: {ouDN}");

            var users = new UserAccountMethods();
            var userDN = users.CreateUserAccount(ouDN, $"exuser{suffix}");
            // The returned password is kept only for the authentication check at the end.
            var password = users.SetRandomPassword(userDN);
            users.EnableAccount(userDN);
            Console.WriteLine($"User: {userDN}");

            var groups = new GroupMethods();
            var group = groups.CreateGroup(ouDN, $"exgroup{suffix}", "Example group", ADDataAccess.GroupTypeFlags.Global | ADDataAccess.GroupTypeFlags.Security);
            groups.AddMemberToGroup(group.DN, userDN);
            Console.WriteLine($"Group: {group.DN}");

            foreach (var memberDN in groups.GetGroupMemberDNs(group.DN).Keys)
                Console.WriteLine($"  member: {memberDN}");

            foreach (var sid in groups.GetTokenGroupsSIDs(userDN))
                Console.WriteLine($"  token group: {sid}");

            // Found by matching the user's domain DN against ADDomainInfo; it is null when no
            // domain matches.
            var netbiosName = ADDataAccess.GetDomainNetBiosName(userDN);
            Console.WriteLine($"Authenticates: {users.AuthenticateUser(netbiosName, $"exuser{suffix}", password)}");
        }
    }
}
