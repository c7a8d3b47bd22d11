/*
 * Creates Exchange-class objects under a new OU and reads them back with a null attribute list and
 * no filter. The first test covers a mailbox database and its version checks. The second builds a
 * user, an ActiveSync devices container under it and two devices inside that container, then reads
 * only the container and expects the devices to be loaded into its Devices list. The sync times
 * are written as text, so the reader's handling of both parseable and unparseable values is
 * checked.
 */
using System;
using System.Linq;
using Xunit;
using Scope = Evledex.ActiveDirectory.ADDataAccess.PartitionScope;

namespace Evledex.ActiveDirectory.Tests
{
    public class ExchangePropertiesTests
    {
        /// <summary>
        /// Written as msExchVersion. For this value the database test expects IsExchange2010 to be
        /// true and IsExchange2003 to be false.
        /// </summary>
        private const long Exchange2010 = 44220983382016;

        [Fact]
        public void MailboxDatabaseIsRead()
        {
            var ou = TestDirectory.NewOU("ExchDB");
            var dn = TestDirectory.Create(ou, "CN=" + TestDirectory.Unique("DB"), "msExchPrivateMDB",
                ("adminDisplayName", "Mailbox Database 1"),
                ("legacyExchangeDN", "/o=Evledex/cn=Servers/cn=EX1/cn=Microsoft Private MDB"),
                ("deletedItemFlags", 5),
                ("msExchOwningServer", "CN=EX1,CN=Servers"),
                ("msExchMasterServerOrAvailabilityGroup", "CN=DAG1"),
                ("msExchVersion", Exchange2010));

            // The OU holds only the database, so exactly one result is expected.
            var database = Assert.Single(ADDataAccess.GetADObjectProperties<ExchangeDatabaseProperties>(ou, null, null, Scope.LocalPartition));

            Assert.True(database.IsValid);
            Assert.Equal(dn, database.DN);
            Assert.Equal("Mailbox Database 1", database.AdminDisplayName);
            Assert.Equal("/o=Evledex/cn=Servers/cn=EX1/cn=Microsoft Private MDB", database.LegacyExchangeDN);
            Assert.Equal(5, database.DeletedItemFlags);
            Assert.Equal("CN=EX1,CN=Servers", database.MSExchOwningServer);
            Assert.Equal("CN=DAG1", database.MSExchMasterServerOrAvailabilityGroup);
            Assert.Equal(Exchange2010, database.MSExchVersion);
            // Both version flags are derived from MSExchVersion, as no other version attribute is
            // written.
            Assert.True(database.IsExchange2010);
            Assert.False(database.IsExchange2003);
        }

        [Fact]
        public void ActiveSyncDevicesOfAUserAreReadWithTheirContainer()
        {
            var ou = TestDirectory.NewOU("ExchEAS");
            var name = TestDirectory.Unique("eas");
            var user = TestDirectory.Create(ou, "CN=" + name, "user", ("sAMAccountName", name));
            // The container sits directly under the user and both devices sit under the container,
            // which is the nesting the reader walks.
            var container = TestDirectory.Create(user, "CN=ExchangeActiveSyncDevices", "msExchActiveSyncDevices",
                ("msExchVersion", Exchange2010), ("msExchObjectsDeletedThisPeriod", 3));
            // Exchange writes the sync times as text: one in the directory's 14-digit UTC form, one
            // in a form DateTime parses directly, one that is no date at all.
            var phone = TestDirectory.Create(container, "CN=iPhone§ABC123", "msExchActiveSyncDevice",
                ("msExchDeviceID", "ABC123"), ("msExchDeviceType", "iPhone"), ("msExchDeviceModel", "iPhone 15"),
                ("msExchDeviceEASVersion", "16.1"), ("msExchUserDisplayName", "Ann Owner"),
                ("msExchFirstSyncTime", "20250102030405.0Z"), ("msExchLastUpdateTime", "2025-02-03 04:05:06"),
                ("msExchVersion", Exchange2010));
            TestDirectory.Create(container, "CN=Android§XYZ789", "msExchActiveSyncDevice",
                ("msExchDeviceID", "XYZ789"), ("msExchDeviceType", "Android"), ("msExchDeviceIMEI", "490154203237518"),
                ("msExchFirstSyncTime", "not a date"));

            // The search base is the user. The single result is the container, with the two
            // devices gathered into Devices instead of being returned as separate results.
            var devices = Assert.Single(ADDataAccess.GetADObjectProperties<ExchangeActiveSyncDevicesProperties>(user, null, null, Scope.LocalPartition));

            Assert.True(devices.IsValid);
            Assert.Equal(container, devices.DN);
            Assert.Equal(Exchange2010, devices.MSExchVersion);
            Assert.Equal(3, devices.MSExchObjectsDeletedThisPeriod);
            Assert.Equal(2, devices.Devices.Count);
            Assert.All(devices.Devices, x => Assert.True(x.IsValid, x.DN));

            var iphone = devices.Devices.Single(x => x.MSExchDeviceID == "ABC123");
            Assert.Equal(phone, iphone.DN);
            Assert.Equal("iPhone", iphone.MSExchDeviceType);
            Assert.Equal("iPhone 15", iphone.MSExchDeviceModel);
            Assert.Equal("Ann Owner", iphone.MSExchUserDisplayName);
            Assert.Equal("16.1", iphone.MSExchDeviceEASVersion);
            // Converting with ToUniversalTime makes the check independent of the DateTimeKind the
            // parser returns for the 14-digit UTC value.
            Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc), iphone.MSExchFirstSyncTime.Value.ToUniversalTime());
            // The plainly formatted value is compared exactly as parsed, with no time zone
            // conversion.
            Assert.Equal(new DateTime(2025, 2, 3, 4, 5, 6), iphone.MSExchLastUpdateTime);
            Assert.Equal(Exchange2010, iphone.MSExchVersion);

            var android = devices.Devices.Single(x => x.MSExchDeviceID == "XYZ789");
            Assert.Equal("490154203237518", android.MSExchDeviceIMEI);
            // Unparseable text gives null instead of an exception, and an attribute that was never
            // written also gives null.
            Assert.Null(android.MSExchFirstSyncTime);
            Assert.Null(android.MSExchLastUpdateTime);
        }
    }
}
