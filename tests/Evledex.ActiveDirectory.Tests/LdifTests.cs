/*
 * Fills property classes from LDIF text instead of a live search. GetLdapProperties takes the
 * lines of one record and sets the same properties a directory read would. The tests cover folded
 * continuation lines, Base64 values marked by a double colon, binary SIDs and GUIDs, and numeric
 * flags. Load bundles the shared steps: create the object, feed it the lines and require IsValid.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Xunit;

namespace Evledex.ActiveDirectory.Tests
{
    public class LdifTests
    {
        private static string Schema => "CN=Schema,CN=Configuration," + TestDirectory.DomainDN;

        [Fact]
        public void UserIsLoadedFromLdifWithBase64ValuesAndFoldedLines()
        {
            // As ldapsearch prints it: a comment, folded lines (one of them inside a Base64 value).
            var ldif = new List<string>
            {
                "# jdoe, Staff, evledex.test",
                $"dn: CN=Jane Doe,OU=Staff,{TestDirectory.DomainDN}",
                "objectClass: top",
                "objectClass: user",
                "cn: Jane Doe",
                "description: A description long enough to be fol",
                " ded by ldapsearch",
                "sAMAccountName: jdoe",
                "sAMAccountType: 805306368",
                "objectSid:: AQUAAAAAAAUVAAAA3PTcO4M9K0aC",
                " i6YoUAQAAA==",
                "sIDHistory:: AQUAAAAAAAUVAAAAAQAAAAIAAAADAAAA9AEAAA==",
                $"objectCategory: CN=Person,{Schema}",
                ""
            };

            var user = new UserProperties();
            // The comment line at the top and the empty line at the end must both be skipped
            // without affecting the record.
            user.GetLdapProperties(ldif);

            Assert.True(user.IsValid);
            // Loading from LDIF leaves Attributes null.
            Assert.Null(user.Attributes);
            Assert.Equal($"CN=Jane Doe,OU=Staff,{TestDirectory.DomainDN}", user.DN);
            // Domain is expected to be the DC part of the record's DN.
            Assert.Equal(TestDirectory.DomainDN, user.Domain);
            Assert.Equal(TestDirectory.NetbiosName, user.DomainCN);
            Assert.Equal("Jane Doe", user.CN);
            // A continuation line starts with one space, which is dropped when the line is joined
            // to the one before it, so no space appears where the word was split.
            Assert.Equal("A description long enough to be folded by ldapsearch", user.Description);
            Assert.Equal(TestDirectory.NetbiosName + "\\jdoe", user.DomainCNPlusName);
            Assert.Equal(ADDataAccess.SamAccountType.UserObject, user.SamAccountType);
            // objectSid is folded across two lines, so the parts must be joined before the Base64
            // text becomes a SecurityIdentifier.
            Assert.Equal(new SecurityIdentifier("S-1-5-21-1004336348-1177238915-682003330-1104"), user.ObjectSid);
            // SID history is read as a list, here with one entry.
            Assert.Equal(new[] { new SecurityIdentifier("S-1-5-21-1-2-3-500") }, user.SIDHistory);
        }

        [Fact]
        public void NTDSSettingsAreLoadedWithTheirBinaryInvocationId()
        {
            var settings = Load<NTDSSettingsProperties>(
                $"dn: CN=NTDS Settings,CN=DC1,CN=Servers,CN=Default-First-Site-Name,CN=Sites,CN=Configuration,{TestDirectory.DomainDN}",
                "invocationId:: HCo7X06dekuMIQ5vPZp7Qg==",
                $"objectCategory: CN=NTDS-DSA,{Schema}");

            // The binary invocationId must come back as a Guid.
            Assert.Equal(new Guid("5f3b2a1c-9d4e-4b7a-8c21-0e6f3d9a7b42"), settings.InvocationId);
        }

        [Fact]
        public void Base64TextAndNumericValuesAreReadForAGroup()
        {
            // Values that are not plain ASCII are printed in Base64: "CN=Zoë Ölund,OU=Staff,..." and "Büro Zürich".
            var group = Load<GroupProperties>(
                "dn:: Q049Wm/DqyDDlmx1bmQsT1U9U3RhZmYsREM9ZXZsZWRleCxEQz10ZXN0",
                "groupType: -2147483640",
                "description:: QsO8cm8gWsO8cmljaA==",
                $"objectCategory: CN=Group,{Schema}");

            Assert.Equal("CN=Zoë Ölund,OU=Staff,DC=evledex,DC=test", group.DN);
            // CN is expected to come from the first RDN of the Base64-encoded DN.
            Assert.Equal("Zoë Ölund", group.CN);
            Assert.Equal("Büro Zürich", group.Description);
            // groupType is read from its signed decimal text into flags.
            Assert.Equal(ADDataAccess.GroupTypeFlags.Security | ADDataAccess.GroupTypeFlags.Universal, group.GroupType);
        }

        private static T Load<T>(params string[] ldif) where T : ADBaseObjectProperties, new()
        {
            var item = new T();
            // Each call parses its own copy of the lines into a new instance.
            item.GetLdapProperties(new List<string>(ldif));
            Assert.True(item.IsValid);
            return item;
        }
    }
}
