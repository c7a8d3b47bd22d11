/*
 * Checks that the attribute-set classes take an object's values from a name-to-values dictionary,
 * the shape Attributes builds, and turn them into typed properties. The first test feeds each set
 * a few attributes and asserts the converted values and the defaults for attributes left out. The
 * second asserts how proxyAddresses are ordered and filtered. The security-descriptor case also
 * leaves a SID in the shared ADDataAccess.UnknownSIDs table, so that assertion holds only after
 * ProcessResults has run.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Xunit;

namespace Evledex.ActiveDirectory.Tests
{
    public class AttributeSetTests
    {
        /// <summary>
        /// Shared by MailboxDescriptor and the UnknownSIDs assertion, so both refer to the same
        /// SID.
        /// </summary>
        private const string UnknownSid = "S-1-5-21-1-2-3-1001";

        /// <summary>
        /// The attribute dictionary as ADBaseObjectProperties fills it: names in any case.
        /// </summary>
        private static Dictionary<string, object[]> Attributes(params (string Name, object[] Values)[] values)
        {
            // OrdinalIgnoreCase keys let a test spell names in any case. A name repeated within
            // one call makes ToDictionary throw ArgumentException.
            return values.ToDictionary(x => x.Name, x => x.Values, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A self-relative descriptor with two explicit allow entries: one for a SID that maps to an
        /// account (BUILTIN\Administrators) and one for a SID that maps to none.
        /// </summary>
        private static byte[] MailboxDescriptor()
        {
            // Capacity 2 matches the two ACEs inserted next, at indexes 0 and 1, so their order is
            // fixed.
            var dacl = new RawAcl(GenericAcl.AclRevision, 2);
            dacl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, 1, new SecurityIdentifier("S-1-5-32-544"), false, null));
            dacl.InsertAce(1, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, 1, new SecurityIdentifier(UnknownSid), false, null));
            // Owner is the Administrators SID, and group and SACL are absent. SelfRelative gives
            // the contiguous layout that GetBinaryForm writes into an array sized by BinaryLength.
            var descriptor = new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent | ControlFlags.SelfRelative, new SecurityIdentifier("S-1-5-32-544"), null, null, dacl);
            var bytes = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(bytes, 0);
            return bytes;
        }

        [Fact]
        public void AttributeSetsReadTheirValuesFromAnAttributeDictionary()
        {
            var exchange = new ExchangeBaseAttributes();
            // The descriptor goes in as Base64 text. The asserts expect the nickname and target
            // address back lower-cased, with the SMTP: prefix gone, and the text TRUE turned into
            // a bool.
            exchange.ProcessResults(Attributes(
                ("mailNickname", new object[] { "JDoe" }),
                ("msExchHideFromAddressLists", new object[] { "TRUE" }),
                ("targetAddress", new object[] { "SMTP:JDoe@Example.COM" }),
                ("msExchMailboxSecurityDescriptor", new object[] { Convert.ToBase64String(MailboxDescriptor()) })));
            Assert.Equal("jdoe", exchange.MailNickname);
            Assert.True(exchange.MSExchHideFromAddressLists);
            Assert.Equal("jdoe@example.com", exchange.TargetAddress);
            // Both ACEs survive in the parsed descriptor; the unknown SID is dropped only from the
            // explicit-rules list checked below.
            var rules = exchange.MSExchMailboxSecurityDescriptor.GetAccessRules(true, false, typeof(SecurityIdentifier)).Cast<ActiveDirectoryAccessRule>();
            Assert.Equal(2, rules.Count());
            // Only the rule whose SID maps to an account is kept; the other SID is remembered.
            var kept = Assert.Single(exchange.MSExchMailboxExplicitAccessRules);
            Assert.Equal("S-1-5-32-544", kept.IdentityReference.Value);
            Assert.True(ADDataAccess.UnknownSIDs.ContainsKey(UnknownSid));

            var mailbox = new ExchangeMailboxAttributes();
            // Before ProcessResults the wireless setting defaults to Disabled; after it, the raw
            // value 4 must read back as ActiveSyncDisabled.
            Assert.Equal(ADDataAccess.MSExchangeOMAWirelessEnableFlags.Disabled, mailbox.MSExchOmaAdminWirelessEnable);
            mailbox.ProcessResults(Attributes(
                ("homeMDB", new object[] { "CN=DB1,CN=Databases" }),
                ("mdbOverHardQuotaLimit", new object[] { 3000 }),
                ("mdbStorageQuota", new object[] { 2000 }),
                ("mdbUseDefaults", new object[] { false }),
                ("msExchOmaAdminWirelessEnable", new object[] { 4 }),
                ("protocolSettings", new object[] { "HTTP§1", "OWA§1" }),
                ("msExchLitigationHoldDate", new object[] { new DateTime(2025, 3, 4, 5, 6, 7) })));
            Assert.Equal("CN=DB1,CN=Databases", mailbox.HomeMDB);
            Assert.Equal(3000, mailbox.MDBOverHardQuotaLimit);
            Assert.Equal(2000, mailbox.MDBStorageQuota);
            Assert.False(mailbox.MDBUseDefaults);
            Assert.Equal(ADDataAccess.MSExchangeOMAWirelessEnableFlags.ActiveSyncDisabled, mailbox.MSExchOmaAdminWirelessEnable);
            Assert.Equal(new[] { "HTTP§1", "OWA§1" }, mailbox.ProtocolSettings);
            // No msExchOmaAdminExtendedSettings was supplied, so the set must give an empty
            // collection rather than null.
            Assert.Empty(mailbox.MSExchOmaAdminExtendedSettings);
            Assert.Equal(new DateTime(2025, 3, 4, 5, 6, 7), mailbox.MSExchLitigationHoldDate);

            var exchangeExtensions = new ExchangeExtensionAttributes();
            exchangeExtensions.ProcessResults(Attributes(
                ("msExchExtensionAttribute16", new object[] { "sixteen" }),
                ("msExchExtensionAttribute45", new object[] { "forty-five" }),
                ("msExchExtensionCustomAttribute1", new object[] { "a", "b" })));
            Assert.Equal("sixteen", exchangeExtensions.MSExchExtensionAttribute16);
            Assert.Equal("forty-five", exchangeExtensions.MSExchExtensionAttribute45);
            // Attributes missing from the dictionary read as empty strings for single values and
            // as empty collections for multi-valued ones.
            Assert.Equal(string.Empty, exchangeExtensions.MSExchExtensionAttribute17);
            Assert.Equal(new[] { "a", "b" }, exchangeExtensions.MSExchExtensionCustomAttribute1);
            Assert.Empty(exchangeExtensions.MSExchExtensionCustomAttribute2);

            // Spelled as in ExtensionAttributes.AttributesToGet, as a search result would name them.
            var extensions = new ExtensionAttributes();
            // Indexes 0 and 14 of AttributesToGet are expected to feed ExtensionAttribute1 and
            // ExtensionAttribute15.
            extensions.ProcessResults(Attributes(
                (ExtensionAttributes.AttributesToGet[0], new object[] { "one" }),
                (ExtensionAttributes.AttributesToGet[14], new object[] { "fifteen" })));
            Assert.Equal("one", extensions.ExtensionAttribute1);
            Assert.Equal("fifteen", extensions.ExtensionAttribute15);
            Assert.Equal(string.Empty, extensions.ExtensionAttribute2);

            var phones = new TelephoneAttributes();
            // otherTelephone carries two numbers, yet the property is expected to hold only the
            // first.
            phones.ProcesResults(Attributes(
                ("telephoneNumber", new object[] { "+33 1 23 45 67 89" }),
                ("otherTelephone", new object[] { "+33 1 00 00 00 02", "+33 1 00 00 00 03" })));
            Assert.Equal("+33 1 23 45 67 89", phones.TelephoneNumber);
            Assert.Equal("+33 1 00 00 00 02", phones.OtherTelephone);
            Assert.Equal(string.Empty, phones.HomePhone);
        }

        [Fact]
        public void PrimarySmtpAddressComesFirstAndOtherAddressTypesAreDropped()
        {
            var exchange = new ExchangeBaseAttributes();
            exchange.ProcessResults(Attributes(("proxyAddresses", new object[]
            {
                "smtp:alias1@evledex.test",
                "X500:/o=Evledex/ou=Old/cn=jdoe",
                "SMTP:Jane.Doe@evledex.test",
                "SIP:jdoe@evledex.test",
                "smtp:alias2@evledex.test"
            })));

            // Of five entries only the smtp ones remain, with the prefix stripped. The
            // capital-SMTP primary moves to the front, the lower-case aliases keep their input
            // order, and the X500 and SIP entries are dropped. The delimited form joins the same
            // list with semicolons.
            Assert.Equal(new[] { "Jane.Doe@evledex.test", "alias1@evledex.test", "alias2@evledex.test" }, exchange.ProxyAddresses);
            Assert.Equal("Jane.Doe@evledex.test;alias1@evledex.test;alias2@evledex.test", exchange.ProxyAddressesDelimited);
        }
    }
}
