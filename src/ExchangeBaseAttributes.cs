/*
 * Holds the Exchange recipient attributes of one directory object. ProcessResults fills it from a
 * dictionary of attribute names to value arrays, and getter-only properties read it back.
 * ProcessResults copies whichever AttributesToGet names are present, lowercases some values, and
 * reduces proxyAddresses to SMTP addresses with the primary first. The mailbox security descriptor
 * becomes an ActiveDirectorySecurity, from which MSExchMailboxExplicitAccessRules lazily derives
 * the explicit rules whose SIDs resolve to accounts. That derivation shares a cache of
 * unresolvable SIDs with ADDataAccess. Fields start at empty values until ProcessResults runs.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Exchange 2010 attributes
    /// </summary>
    [Serializable]
    public class ExchangeBaseAttributes : IExchangeBaseAttributes
    {
        /// <summary>
        /// Each name here is a key that ProcessResults reads; a name absent from the passed
        /// dictionary leaves its field at the constructor default.
        /// </summary>
        public static readonly string[] AttributesToGet = { "altRecipient", "mapiRecipient", "legacyExchangeDN", "mailNickname", "msExchHideFromAddressLists", "msExchMailboxSecurityDescriptor", "proxyAddresses", "showInAddressBook", "targetAddress" };

        private string altRecipient; // alt-recipient
        private string legacyExchangeDN; // legacyExchangeDN
        private string mapiRecipient; // mapiRecipient
        private string mailNickname;
        private bool msExchHideFromAddressLists; // msExchHideFromAddressLists
        /// <summary>
        /// Cache of the explicit rules built from the descriptor; unlike the descriptor below, it
        /// is written when the object is serialized.
        /// </summary>
        private List<ActiveDirectoryAccessRule> msExchMailboxExplicitAccessRules; // msExchMailboxSecurityDescriptor
        /// <summary>
        /// Not serialized, so after deserialization this is null and the cached rules list above is
        /// the only access data left.
        /// </summary>
        [NonSerialized]
        private ActiveDirectorySecurity msExchMailboxSecurityDescriptor;
        /// <summary>
        /// Holds SMTP addresses with their prefix removed, the primary address first when one was
        /// present.
        /// </summary>
        private List<string> proxyAddresses; // proxyAddresses
        private string showInAddressBook;
        private string targetAddress; // targetAddress

        /// <summary>
        /// Property AltRecipient = AD attribute "altRecipient"
        /// </summary>
        public string AltRecipient { get { return this.altRecipient; } }

        /// <summary>
        /// Property LegacyExchangeDN = AD attribute "legacyExchangeDN"
        /// </summary>
        public string LegacyExchangeDN { get { return this.legacyExchangeDN; } }

        /// <summary>
        /// Property MapiRecipient = AD attribute "mapiRecipient"
        /// </summary>
        public string MapiRecipient { get { return this.mapiRecipient; } }

        /// <summary>
        /// Property MailNickname = AD attribute "mailNickname"
        /// </summary>
        public string MailNickname { get { return this.mailNickname; } }

        /// <summary>
        /// Property MSExchHideFromAddressLists = AD attribute "msExchHideFromAddressLists"
        /// </summary>
        public bool MSExchHideFromAddressLists { get { return this.msExchHideFromAddressLists; } }

        /// <summary>
        /// Property MSExchMailboxExplicitAccessRules = access rules for msExchMailboxSecurityDescriptor
        /// </summary>
        public List<ActiveDirectoryAccessRule> MSExchMailboxExplicitAccessRules
        {
            get
            {
                // An empty list counts as not yet built, so the constructor's empty list triggers
                // the first build, and a descriptor that yields no kept rules is rescanned on
                // every access.
                if (this.msExchMailboxExplicitAccessRules == null || this.msExchMailboxExplicitAccessRules.Count == 0)
                {
                    msExchMailboxExplicitAccessRules = new List<ActiveDirectoryAccessRule>();
                    if (MSExchMailboxSecurityDescriptor != null)
                    {
                        // Reads explicit rules only, not inherited ones, with identities given as
                        // SecurityIdentifier so their SID strings can be matched against the
                        // shared unknown-SID cache.
                        foreach (ActiveDirectoryAccessRule ad in MSExchMailboxSecurityDescriptor.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)))
                        {
                            // SIDs that already failed translation, in this object or any other
                            // using the shared cache, are skipped without another lookup.
                            if (ADDataAccess.UnknownSIDs.ContainsKey(ad.IdentityReference.Value))
                            {
                                continue;
                            }
                            string identity = "UNKNOWN";
                            try
                            {
                                // Translate throws IdentityNotMappedException for a SID with no
                                // account; the rule is added only when translation succeeds, and
                                // any other exception from Translate is not caught here.
                                identity = ad.IdentityReference.Translate(typeof(System.Security.Principal.NTAccount)).Value;
                                this.msExchMailboxExplicitAccessRules.Add(ad);
                            }
                            catch (System.Security.Principal.IdentityNotMappedException)
                            {
                                // The shared dictionary is locked and checked again inside the
                                // lock because another thread may have added the same SID since
                                // the earlier check, and Add throws on a duplicate key.
                                lock (ADDataAccess.UnknownSIDs)
                                {
                                    if (!ADDataAccess.UnknownSIDs.ContainsKey(ad.IdentityReference.Value))
                                    {
                                        ADDataAccess.UnknownSIDs.Add(ad.IdentityReference.Value, ad.IdentityReference as System.Security.Principal.SecurityIdentifier);
                                    }
                                }
                            }
                        }
                    }
                }
                // The same list instance is returned each time, so changes a caller makes to it
                // stay in this object.
                return this.msExchMailboxExplicitAccessRules;
            }
        }

        /// <summary>
        /// Property MSExchMailboxSecurityDescriptor = AD attribute "msExchMailboxSecurityDescriptor"
        /// </summary>
        public ActiveDirectorySecurity MSExchMailboxSecurityDescriptor { get { return this.msExchMailboxSecurityDescriptor; } }

        /// <summary>
        /// Property ProxyAddresses = AD attribute "proxyAddresses"
        /// </summary>
        public List<string> ProxyAddresses { get { return this.proxyAddresses; } }

        /// <summary>
        /// Proxy addresses delimited
        /// </summary>
        public string ProxyAddressesDelimited { get { return CustomExtensions.ToDelimitedString(this.ProxyAddresses, ";"); } }
        
        /// <summary>
        /// Property ShowInAddressBook = AD attribute "showInAddressBook"
        /// </summary>
        public string ShowInAddressBook { get { return this.showInAddressBook; } }

        /// <summary>
        /// Property TargetAddress = AD attribute "targetAddress"
        /// </summary>
        public string TargetAddress { get { return this.targetAddress; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public ExchangeBaseAttributes()
        {
            // Strings start empty rather than null; the bool defaults to false and the security
            // descriptor stays null until ProcessResults sees that attribute.
            this.altRecipient = String.Empty;
            this.legacyExchangeDN = String.Empty;
            this.mailNickname = String.Empty;
            this.mapiRecipient = String.Empty;
            this.proxyAddresses = new List<string>();
            this.showInAddressBook = String.Empty;
            this.targetAddress = String.Empty;
            this.msExchMailboxExplicitAccessRules = new List<ActiveDirectoryAccessRule>();
        }

        /// <summary>
        /// Function that processes and sets the class variables from results
        /// </summary>
        public void ProcessResults(Dictionary<string, object[]> attributes)
        {
            // Each single-valued attribute takes element [0] of its array; a present key with an
            // empty array throws IndexOutOfRangeException, and an absent key keeps the current
            // value.
            if (attributes.ContainsKey("altRecipient"))
                this.altRecipient = attributes["altRecipient"][0].ToString(); // altRecipient
            if (attributes.ContainsKey("legacyExchangeDN"))
                this.legacyExchangeDN = attributes["legacyExchangeDN"][0].ToString(); // legacyExchangeDN
            // mailNickname and mapiRecipient are lowercased using the current culture.
            if (attributes.ContainsKey("mailNickname"))
                this.mailNickname = attributes["mailNickname"][0].ToString().ToLower();
            if (attributes.ContainsKey("mapiRecipient"))
                this.mapiRecipient = attributes["mapiRecipient"][0].ToString().ToLower(); // mapiRecipient
            // Convert.ToBoolean accepts a bool or a string such as "TRUE"; any other string throws
            // FormatException.
            if (attributes.ContainsKey("msExchHideFromAddressLists"))
                this.msExchHideFromAddressLists = Convert.ToBoolean(attributes["msExchHideFromAddressLists"][0]); // msExchHideFromAddressLists
            if (attributes.ContainsKey("msExchMailboxSecurityDescriptor"))
            {
                // A fresh descriptor replaces any earlier one on each call.
                this.msExchMailboxSecurityDescriptor = new ActiveDirectorySecurity(); // msExchMailboxSecurityDescriptor
                // The value arrives either as a byte array or as text, which is turned into bytes
                // through the FromBase64 extension; AccessControlSections.All loads owner, group,
                // DACL and SACL.
                if (attributes["msExchMailboxSecurityDescriptor"][0] is byte[])
                {
                    // Have to convert to ActiveDirectorySecurity b/c ACE does not appear in service account's LDAP results
                    this.msExchMailboxSecurityDescriptor.SetSecurityDescriptorBinaryForm(attributes["msExchMailboxSecurityDescriptor"][0] as byte[], AccessControlSections.All);
                }
                else
                {
                    this.msExchMailboxSecurityDescriptor.SetSecurityDescriptorBinaryForm(attributes["msExchMailboxSecurityDescriptor"][0].ToString().FromBase64(), AccessControlSections.All);
                }
            }
            // Only the first value is kept.
            if (attributes.ContainsKey("showInAddressBook"))
                this.showInAddressBook = attributes["showInAddressBook"][0].ToString(); // showInAddressBook (multivalued)
            // Lowercasing first lets the lowercase "smtp:" match any original case, and Replace
            // removes it wherever it occurs; "SMTP:Name" becomes "name".
            if (attributes.ContainsKey("targetAddress"))
                this.targetAddress = attributes["targetAddress"][0].ToString().ToLower().Replace("smtp:", String.Empty); // targetAddress
            // The list is not cleared first, so each call adds to whatever it already holds.
            if (attributes.ContainsKey("proxyAddresses"))
            {
                // proxyAddresses
                for (int proxyAddressIndex = 0; proxyAddressIndex < attributes["proxyAddresses"].Count(); proxyAddressIndex++)
                {
                    string proxyAddress = attributes["proxyAddresses"][proxyAddressIndex].ToString();
                    // Only SMTP entries, matched case-insensitively, are kept. The case-sensitive
                    // "SMTP:" test then picks the primary, inserted at index 0, while secondary
                    // ones are appended; both lose the five-character prefix. So ["smtp:b",
                    // "X500:x", "SMTP:a"] yields ["a", "b"].
                    if (proxyAddress.StartsWith("smtp:", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Put SMTP addy in front of the list
                        if (proxyAddress.StartsWith("SMTP:", StringComparison.CurrentCulture))
                        {
                            this.proxyAddresses.Insert(0, proxyAddress.Substring("SMTP:".Length));
                        }
                        else
                        {
                            this.proxyAddresses.Add(proxyAddress.Substring("SMTP:".Length));
                        }
                    }
                }
            }
        }
    }
}
