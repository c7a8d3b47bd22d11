/*
 * Exercises UserAccountMethods against the live test domain. Each test makes its own OU and a
 * uniquely named account through TestDirectory, then drives the account through the library. It
 * then reads userAccountControl straight from the directory to see which flags the server holds.
 * The lockout test changes the domain-wide lockoutThreshold and puts it back in a finally block.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using Xunit;

namespace Evledex.ActiveDirectory.Tests
{
    public class UserAccountMethodsTests
    {
        /// <summary>
        /// xUnit builds a new test-class instance for every test, so each test gets its own
        /// UserAccountMethods.
        /// </summary>
        private readonly UserAccountMethods users = new UserAccountMethods();

        /// <summary>
        /// Binds to the object with DirectoryEntry rather than through the library, so the flags
        /// seen are the server's own; the value is unboxed as int.
        /// </summary>
        private static int UserAccountControl(string dn)
        {
            using (var entry = new DirectoryEntry(ADDataAccess.GetAdjustedBindPath(dn, ADDataAccess.PartitionScope.LocalPartition)))
            {
                return (int)entry.Properties["userAccountControl"].Value;
            }
        }

        [Fact]
        public void CreateUserAccount_MakesDisabledLowerCaseAccountWithoutPassword()
        {
            var ouDN = TestDirectory.NewOU("Users");
            var name = TestDirectory.Unique("New");

            var dn = users.CreateUserAccount(ouDN, name);

            Assert.Equal($"CN={name.ToLower()},{ouDN}", dn, StringComparer.OrdinalIgnoreCase);
            // 0x22 is ACCOUNTDISABLE (0x2) plus PASSWD_NOTREQD (0x20). The mask keeps only those
            // bits, so equality means a new account is both disabled and allowed to lack a
            // password.
            Assert.Equal(0x22, UserAccountControl(dn) & 0x22);
            // The exception type depends on the cause: a forbidden character gives
            // InvalidOperationException, while a blank name or a parent OU that does not exist
            // gives ApplicationException.
            Assert.Throws<InvalidOperationException>(() => users.CreateUserAccount(ouDN, "bad*name"));
            Assert.Throws<ApplicationException>(() => users.CreateUserAccount(ouDN, " "));
            Assert.Throws<ApplicationException>(() => users.CreateUserAccount($"OU=Missing,{ouDN}", TestDirectory.Unique("u")));
        }

        [Fact]
        public void SetPassword_ThenAuthenticateUser_AcceptsOnlyThatPassword()
        {
            var ouDN = TestDirectory.NewOU("Auth");
            var name = TestDirectory.Unique("au");
            var dn = users.CreateUserAccount(ouDN, name);

            Assert.True(users.SetPassword(dn, TestDirectory.Secure("Xy-12345abc!")));
            // The account is created disabled, so it must be enabled before any logon can succeed.
            users.EnableAccount(dn);

            Assert.True(users.AuthenticateUser(TestDirectory.NetbiosName, name, TestDirectory.Secure("Xy-12345abc!")));
            Assert.False(users.AuthenticateUser(TestDirectory.NetbiosName, name, TestDirectory.Secure("Wrong-12345!")));
            Assert.Throws<ApplicationException>(() => users.AuthenticateUser(TestDirectory.NetbiosName, name, null));
            Assert.Throws<ApplicationException>(() => users.SetPassword(dn, null));
            // The server's complexity rule refuses a short password.
            Assert.ThrowsAny<Exception>(() => users.SetPassword(dn, TestDirectory.Secure("abc")));
        }

        [Fact]
        public void SetRandomPassword_ReturnsThePasswordThatNowWorks()
        {
            var ouDN = TestDirectory.NewOU("Random");
            var name = TestDirectory.Unique("rp");
            var dn = users.CreateUserAccount(ouDN, name);

            var password = users.SetRandomPassword(dn);
            users.EnableAccount(dn);

            Assert.True(users.AuthenticateUser(TestDirectory.NetbiosName, name, password));
        }

        [Fact]
        public void EnableDisableUnlock_ChangeOnlyTheirBit()
        {
            var ouDN = TestDirectory.NewOU("Flags");
            var name = TestDirectory.Unique("fl");
            var dn = users.CreateUserAccount(ouDN, name);
            users.SetPassword(dn, TestDirectory.Secure("Xy-12345abc!"));

            Assert.True(users.EnableAccount(dn));
            // After enabling, the mask yields 0x20: the disable bit is gone, but the
            // password-not-required bit set at creation stays, so Enable changes only one bit.
            Assert.Equal(0x20, UserAccountControl(dn) & 0x22);
            Assert.True(users.DisableAccount(dn));
            Assert.Equal(0x22, UserAccountControl(dn) & 0x22);
            Assert.Throws<ApplicationException>(() => users.EnableAccount($"CN=Missing,{ouDN}"));

            // Locked out for real by wrong passwords, with the domain's lockout threshold at 3.
            users.EnableAccount(dn);
            using (var domain = new DirectoryEntry(ADDataAccess.GetAdjustedBindPath(TestDirectory.DomainDN, ADDataAccess.PartitionScope.LocalPartition)))
            {
                try
                {
                    domain.Properties["lockoutThreshold"].Value = 3;
                    domain.CommitChanges();
                    // With the threshold at 3, four bad logons are enough to lock the account;
                    // their results are ignored.
                    for (var i = 0; i < 4; i++)
                        users.AuthenticateUser(TestDirectory.NetbiosName, name, TestDirectory.Secure("Wrong-12345!"));
                    Assert.False(users.AuthenticateUser(TestDirectory.NetbiosName, name, TestDirectory.Secure("Xy-12345abc!")));

                    Assert.True(users.UnlockAccount(dn));
                    Assert.True(users.AuthenticateUser(TestDirectory.NetbiosName, name, TestDirectory.Secure("Xy-12345abc!")));
                    // Mask 0x32 adds LOCKOUT (0x10); expecting 0x20 means that after UnlockAccount
                    // the account is neither locked nor disabled.
                    Assert.Equal(0x20, UserAccountControl(dn) & 0x32);
                }
                finally
                {
                    // Setting the threshold back to 0 turns lockout off. This runs even when an
                    // assert fails, so later tests are not left with lockout in force.
                    domain.Properties["lockoutThreshold"].Value = 0;
                    domain.CommitChanges();
                }
            }
        }

        [Fact]
        public void DisableAccount_RefusesCriticalSystemObjectUnlessTold()
        {
            var administrator = $"CN=Administrator,CN=Users,{TestDirectory.DomainDN}";
            // Administrator is a critical system object, so without the override the call throws,
            // and the next line confirms that its disable bit was not set.
            Assert.Throws<InvalidOperationException>(() => users.DisableAccount(administrator));
            Assert.Equal(0, UserAccountControl(administrator) & 0x2);

            // krbtgt is critical and always disabled: being told, the call goes through.
            Assert.True(users.DisableAccount($"CN=krbtgt,CN=Users,{TestDirectory.DomainDN}", true));
        }

        [Fact]
        public void GetUserPrincipal_FindsByDomainDNOrNetbiosName()
        {
            var ouDN = TestDirectory.NewOU("Principal");
            var name = TestDirectory.Unique("up");
            var dn = users.CreateUserAccount(ouDN, name);

            var principal = users.GetUserPrincipal(TestDirectory.NetbiosName, name);
            Assert.Equal(dn, principal.DistinguishedName, StringComparer.OrdinalIgnoreCase);
            // The domain can also be named by its DN, and the returned SamAccountName is the
            // lowercase form made at creation.
            Assert.Equal(name.ToLower(), users.GetUserPrincipal(TestDirectory.DomainDN, name).SamAccountName, StringComparer.OrdinalIgnoreCase);
            // An unknown user gives null, but an unknown domain throws.
            Assert.Null(users.GetUserPrincipal(TestDirectory.NetbiosName, "nosuchuser"));
            Assert.Throws<ApplicationException>(() => users.GetUserPrincipal("NOSUCHDOMAIN", name));
        }

        [Fact]
        public void ImpersonateUser_LogsOnLocalAccount()
        {
            // A local account with a known password for the logon stand-in (the tests run as root).
            Process.Start("sh", "-c \"id evledexlogon >/dev/null 2>&1 || useradd -M evledexlogon; echo 'evledexlogon:Logon-Pass-1' | chpasswd\"").WaitForExit();

            // "." names the local machine as the domain; the account is the one the shell command
            // above just made.
            var identity = users.ImpersonateUser(TestDirectory.Secure("evledexlogon"), ".", TestDirectory.Secure("Logon-Pass-1"));
            Assert.Equal("evledexlogon", identity.Name);

            var ex = Assert.Throws<Win32Exception>(() => users.ImpersonateUser(TestDirectory.Secure("evledexlogon"), ".", TestDirectory.Secure("wrong")));
            // 1326 is the Win32 error for a bad user name or password, so a refused logon surfaces
            // as Win32Exception rather than as a false result.
            Assert.Equal(1326, ex.NativeErrorCode);
        }

        [Fact]
        public void IsSamAccountNameValid_AppliesLengthEdgeAndCharacterRules()
        {
            var groups = new GroupMethods();

            Assert.True(users.IsUserSamAccountNameValid("j.smith-01"));
            // User names allow at most 20 characters and group names 64, so 21 and 65 fail.
            Assert.False(users.IsUserSamAccountNameValid(new string('a', 21)));
            // A trailing period, a leading space, or, for groups, a leading period each makes a
            // name invalid.
            Assert.False(users.IsUserSamAccountNameValid("smith."));
            Assert.False(users.IsUserSamAccountNameValid(" smith"));
            Assert.True(groups.IsGroupSamAccountNameValid(new string('g', 64)));
            Assert.False(groups.IsGroupSamAccountNameValid(new string('g', 65)));
            Assert.False(groups.IsGroupSamAccountNameValid(".group"));
            // Each of these characters is rejected even when valid ones surround it, for both user
            // and group names.
            foreach (var c in "\"/\\[]:;|=,+*?<>")
            {
                Assert.False(users.IsUserSamAccountNameValid("a" + c + "b"));
                Assert.False(groups.IsGroupSamAccountNameValid("a" + c + "b"));
            }
        }
    }
}
