/*
 * Loads an organizational unit from Active Directory and exposes its description, address fields,
 * telephone number, business category and Group Policy link text. A GetLdapProperties overload
 * fills the base attribute map. ProcessResults maps LDAP names onto fields (l to city, st to
 * state, c to country abbreviation, co to country name) and sets IsValid. IsTopLevel uses the DN
 * and the cached domain list to decide whether the unit sits directly under its domain root.
 * BusinessInfo joins the description and address fields into one line of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Evledex.ActiveDirectory
{
    [Serializable()]
    public class OUProperties : ADBaseObjectProperties, ILocationAttributes, IGroupPolicyAttributes
    {
        /// <summary>
        /// All Attributes we want to gather.
        /// </summary>
        public static readonly string[] AttributesToGet;

        /// <summary>
        /// Cached answer for IsTopLevel. The getter below only ever sets it to true, so once true
        /// it stays true for this instance.
        /// </summary>
        protected bool isTopLevel;

        /// <summary>
        /// Object Category of interest.
        /// </summary>
        public static readonly string ObjectCategoryShortName;

        string gpLink;
        string gpOptions;
        string businessCategory;
        string city;
        string country;
        string countryAbbrevation;
        /// <summary>
        /// Holds the numeric countryCode value, or 0 when the attribute is absent.
        /// </summary>
        int countryCode;
        string physicalDeliveryOfficeName;
        string postalCode;
        string stateAbbreviation;
        string street;
        string ou;
        string telephoneNumber;

        #region Accessors
        public string BusinessCategory
        {
            get { return businessCategory; }
            private set { businessCategory = value; }
        }
        /// <summary>
        /// Builds labelled pairs, each ending in "; ", for example "Description: Branch; Street:
        /// Main St; City: ...". A null value prints as empty text. State and Country show their
        /// abbreviations, and Street shows the value returned by the Street property.
        /// </summary>
        public string BusinessInfo
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendFormat("Description: {0}; ", Description);
                sb.AppendFormat("Street: {0}; ", this.Street);
                sb.AppendFormat("City: {0}; ", this.City);
                sb.AppendFormat("State: {0}; ", this.StateAbbreviation);
                sb.AppendFormat("Country: {0}; ", this.CountryAbbrevation);
                sb.AppendFormat("PostalCode: {0}; ", this.PostalCode);
                sb.AppendFormat("BusinessCategory: {0}; ", this.BusinessCategory);
                sb.AppendFormat("PhysicalDeliveryOfficeName: {0}; ", this.PhysicalDeliveryOfficeName);

                return sb.ToString();
            }
        }
        /// <summary>
        /// Removes the DN suffix of the domain entry whose NetBIOS name equals DomainCN, then
        /// checks that the rest is exactly OU= plus Name. Example: with domain DN DC=corp,DC=local,
        /// OU=Sales,DC=corp,DC=local leaves OU=Sales, then Sales, which equals Name, so the result
        /// is true. OU=East,OU=Sales,DC=corp,DC=local leaves East,OU=Sales, which differs from
        /// East. A blank DN or no matching domain returns the cached field unchanged.
        /// </summary>
        public bool IsTopLevel
        {
            get
            {
                #region           
                if (!String.IsNullOrWhiteSpace(DN))
                {
                    string currentDN = DN;

                    // check domain
                    var domainConf = ADDataAccess.ADDomainInfo.Where(x => x.NetbiosDomainName == DomainCN).FirstOrDefault();
                    if (domainConf != null)
                    {
                        // Replace removes every occurrence of the comma plus the domain DN, not
                        // only the trailing one.
                        currentDN = currentDN.Replace("," + domainConf.DistinguishedName, String.Empty);
                        
                        // check if there is anything left
                        if (!string.IsNullOrWhiteSpace(currentDN))
                        {
                            if (currentDN.StartsWith("OU=", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // remove OU=
                                currentDN = currentDN.Substring("OU=".Length);

                                // This is an ordinal, case-sensitive comparison, unlike the
                                // case-insensitive OU= prefix test above.
                                if (currentDN == Name)
                                {
                                    isTopLevel = true;
                                }
                            }
                        }
                    }
                }

                return isTopLevel;
                #endregion                
            }
        }        
        public string OU
        {
            get { return ou; }
            private set { ou = value; }
        }
        public string TelephoneNumber
        {
            get { return telephoneNumber; }
            private set { telephoneNumber = value; }
        }
        #endregion Accessors
        #region Implement ILocationAttributes
        public string GPLink
        {
            get
            {
                return this.gpLink;
            }
        }

        public string GPOptions
        {
            get
            {
                return this.gpOptions;
            }
        }

        public string City
        {
            get
            {
                return this.city;
            }
        }

        /// <summary>
        /// The only location property with a public setter. It stays null until a co value is read,
        /// because the constructor does not set it.
        /// </summary>
        public string Country
        {
            get
            {
                return this.country;
            }
            set
            {
                this.country = value;
            }
        }

        public string CountryAbbrevation
        {
            get
            {
                return this.countryAbbrevation;
            }
        }

        public int CountryCode
        {
            get
            {
                return this.countryCode;
            }
        }

        public string PhysicalDeliveryOfficeName
        {
            get
            {
                return this.physicalDeliveryOfficeName;
            }
        }

        public string PostalCode
        {
            get
            {
                return this.postalCode;
            }
        }

        public string StateAbbreviation
        {
            get
            {
                return this.stateAbbreviation;
            }
        }

        /// <summary>
        /// Passes the stored street through CustomExtensions.RemoveControlCharacters on every read;
        /// the field itself is not changed.
        /// </summary>
        public string Street
        {
            get
            {
                return CustomExtensions.RemoveControlCharacters(this.street);
            }
        }
        #endregion

        /// <summary>
        /// Runs once. The unit's own names come first, including the short forms l, st, c and co,
        /// and then the base list is appended.
        /// </summary>
        static OUProperties()
        {
            ObjectCategoryShortName = "organizationalUnit";

            var tempList = new List<string>();
            tempList.AddRange(new string[] {
                "businessCategory",
                "c",
                "co",
                "countryCode",
                "description",
                "gpLink",
                "gpOptions",
                "physicalDeliveryOfficeName",
                "street",
                "l",
                "ou",
                "postalCode",
                "st",
                "telephoneNumber"
            });

            tempList.AddRange(ADBaseObjectProperties.AttributesToGet);
            AttributesToGet = tempList.ToArray();
            tempList = null;
        }

        /// <summary>
        /// Gives the string fields empty defaults, so the properties and BusinessInfo show empty
        /// text before loading. The country and countryCode fields keep null and 0.
        /// </summary>
        public OUProperties()
        {
            this.gpLink = String.Empty;
            this.gpOptions = String.Empty;
            BusinessCategory = String.Empty;
            Description = String.Empty;
            OU = String.Empty;
            TelephoneNumber = String.Empty;
            this.physicalDeliveryOfficeName = String.Empty;
            this.street = String.Empty;
            this.city = String.Empty;
            this.stateAbbreviation = String.Empty;
            this.countryAbbrevation = String.Empty;
            this.postalCode = String.Empty;
        }
        
        /// <summary>
        /// Null input is ignored. ProcessResults must run after the base fills Attributes and
        /// before the frame check below may clear it.
        /// </summary>
        public override void GetLdapProperties(System.DirectoryServices.DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null) return;

            base.GetLdapProperties(directoryEntry);
            ProcessResults();

            // set Attributes to null if not in the 1st parent method
            var stackTrace = new System.Diagnostics.StackTrace();
            // Keeps Attributes when the caller is another GetLdapProperties, such as a derived
            // override still reading it. Otherwise the outermost call drops the map.
            if (stackTrace != null && !String.Equals(stackTrace.GetFrames()[1].GetMethod().Name, stackTrace.GetFrames()[0].GetMethod().Name))
                Attributes = null;
        }

        public override void GetLdapProperties(System.DirectoryServices.SearchResult result)
        {
            // An empty or whitespace Path counts as no result.
            if (result == null || String.IsNullOrWhiteSpace(result.Path)) return;

            base.GetLdapProperties(result);
            ProcessResults();

            // set Attributes to null if not in the 1st parent method
            var stackTrace = new System.Diagnostics.StackTrace();
            if (stackTrace != null && !String.Equals(stackTrace.GetFrames()[1].GetMethod().Name, stackTrace.GetFrames()[0].GetMethod().Name))
                Attributes = null;
        }

        public override void GetLdapProperties(List<string> ldifOutput)
        {
            if (ldifOutput == null) return;

            base.GetLdapProperties(ldifOutput);
            ProcessResults();

            // set Attributes to null if not in the 1st parent method
            var stackTrace = new System.Diagnostics.StackTrace();
            if (stackTrace != null && !String.Equals(stackTrace.GetFrames()[1].GetMethod().Name, stackTrace.GetFrames()[0].GetMethod().Name))
                Attributes = null;
        }

        /// <summary>
        /// Base processing runs first, then the first value of each present attribute is copied;
        /// absent attributes keep the constructor defaults. A countryCode that Convert.ToInt32
        /// cannot convert throws. Every error here is logged to debug output with time and thread
        /// id, then rethrown.
        /// </summary>
        protected override void ProcessResults()
        {
            base.ProcessResults();
            try
            {
                // evaluate results                
                if (Attributes.ContainsKey("description")) Description = Attributes["description"][0].ToString();
                if (Attributes.ContainsKey("physicalDeliveryOfficeName")) this.physicalDeliveryOfficeName = Attributes["physicalDeliveryOfficeName"][0].ToString();
                if (Attributes.ContainsKey("street")) this.street = Attributes["street"][0].ToString();
                if (Attributes.ContainsKey("l")) this.city = Attributes["l"][0].ToString();
                if (Attributes.ContainsKey("st")) this.stateAbbreviation = Attributes["st"][0].ToString();
                if (Attributes.ContainsKey("postalCode")) this.postalCode = Attributes["postalCode"][0].ToString();
                if (Attributes.ContainsKey("c")) this.countryAbbrevation = Attributes["c"][0].ToString();
                if (Attributes.ContainsKey("co")) this.country = Attributes["co"][0].ToString();
                if (Attributes.ContainsKey("countryCode")) this.countryCode = Convert.ToInt32(Attributes["countryCode"][0]);
                if (Attributes.ContainsKey("businessCategory")) BusinessCategory = Attributes["businessCategory"][0].ToString();
                if (Attributes.ContainsKey("telephoneNumber")) TelephoneNumber = Attributes["telephoneNumber"][0].ToString();
                if (Attributes.ContainsKey("gpLink")) this.gpLink = Attributes["gpLink"][0].ToString();
                if (Attributes.ContainsKey("gpOptions")) this.gpOptions = Attributes["gpOptions"][0].ToString();
                if (Attributes.ContainsKey("ou")) OU = Attributes["ou"][0].ToString();

                // True only when the object category DN starts with CN=Organizational-Unit,
                // ignoring letter case.
                IsValid = !String.IsNullOrWhiteSpace(ObjectCategory) && ObjectCategory.StartsWith("CN=Organizational-Unit,", StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(String.Format("{0}  [ThreadID: {1}]  {2} Error: {3}",
                    DateTime.Now.TimeOfDay.ToString(),
                    System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(),
                    CustomExtensions.CurrentMethodName(),
                    CustomExtensions.VerboseExceptionString(ex)));
                
                throw;
            }
        }
    }
}
