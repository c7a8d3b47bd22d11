/*
 * Loads an Active Directory site object and exposes its location text, instance type and Group
 * Policy link values. A GetLdapProperties overload fills the base attribute map, and
 * ProcessResults copies the needed entries and sets IsValid. Two related views are fetched lazily
 * by searching beneath the site's DN in the local partition: the NTDS site settings object and the
 * site's server objects. ToFormattedString gives a two-line summary of name and DN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Evledex.ActiveDirectory
{
    [Serializable()]
    public class SiteProperties : ADBaseObjectProperties, IGroupPolicyAttributes
    {
        /// <summary>
        /// All Attributes we want to gather.
        /// </summary>
        public static readonly string[] AttributesToGet;

        string gpLink;
        string gpOptions;

        /// <summary>
        /// Object Category of interest.
        /// </summary>
        public static readonly string ObjectCategoryShortName;

        /// <summary>
        /// Stays null until NTDSSiteSettings is first read.
        /// </summary>
        NTDSSiteSettingsProperties ntdsSiteSettings;
        List<SiteServer> siteServers;
        ADDataAccess.InstanceTypeFlags instanceType;
        string location;

        #region Accessors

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
        public ADDataAccess.InstanceTypeFlags InstanceType
        {
            get { return instanceType; }
            private set { instanceType = value; }
        }
        public string Location
        {
            get { return location; }
            private set { location = value; }
        }
        /// <summary>
        /// Searches under this site's DN and keeps the first NTDSSiteSettingsProperties found. If
        /// none is found the field stays null, so the next read searches again.
        /// </summary>
        public NTDSSiteSettingsProperties NTDSSiteSettings
        {
            get
            {
                if (ntdsSiteSettings == null)
                {
                    var tempList = ADDataAccess.GetADObjectProperties<NTDSSiteSettingsProperties>(this.DN, NTDSSiteSettingsProperties.AttributesToGet, null, ADDataAccess.PartitionScope.LocalPartition);
                    ntdsSiteSettings = tempList.FirstOrDefault();
                }

                return ntdsSiteSettings;
            }
        }
        /// <summary>
        /// The first read calls GetSiteServers. That method always stores a list, so later reads
        /// reuse it without searching.
        /// </summary>
        public List<SiteServer> SiteServers
        {
            get
            {
                if (siteServers == null)
                {
                    GetSiteServers();
                }

                return siteServers;
            }
        }
        #endregion Accessors

        /// <summary>
        /// Unlike NTDSSettingsProperties, this list asks for instanceType itself.
        /// ObjectCategoryShortName also supplies the prefix for the IsValid test.
        /// </summary>
        static SiteProperties()
        {
            // Site attributes we need to get
            ObjectCategoryShortName = "Site";

            var tempList = new List<string>();
            tempList.AddRange(new string[] {
                "cn",
                "gpLink",
                "gpOptions",
                "instanceType",
                "location"
            });

            tempList.AddRange(ADBaseObjectProperties.AttributesToGet);
            AttributesToGet = tempList.ToArray();
            tempList = null;
        }

        /// <summary>
        /// Location and the Group Policy strings start empty rather than null.
        /// </summary>
        public SiteProperties()
        {
            Location = String.Empty;
            this.gpLink = String.Empty;
            this.gpOptions = String.Empty;
        }

        public override void GetLdapProperties(System.DirectoryServices.DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null) return;

            base.GetLdapProperties(directoryEntry);
            ProcessResults();

            // set Attributes to null if not in the 1st parent method
            var stackTrace = new System.Diagnostics.StackTrace();
            // Frames 0 and 1 are this method and its caller. Attributes survives only while
            // another GetLdapProperties is still running above this one.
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
        /// Replaces any cached list with a fresh search under the site's DN, so calling it directly
        /// refreshes SiteServers. A null result becomes an empty list.
        /// </summary>
        public void GetSiteServers()
        {
            this.siteServers = ADDataAccess.GetADObjectProperties<SiteServer>(this.DN, SiteServer.AttributesToGet, null, ADDataAccess.PartitionScope.LocalPartition);

            // always return empty list rather than null
            if (this.siteServers == null) this.siteServers = new List<SiteServer>();
        }

        /// <summary>
        /// Base processing runs first, then the first value of each present attribute is copied. An
        /// error is logged to debug output and rethrown.
        /// </summary>
        protected override void ProcessResults()
        {
            base.ProcessResults();
            try
            {
                // evaluate results
                if (Attributes.ContainsKey("gpLink")) this.gpLink = Attributes["gpLink"][0].ToString();                
                if (Attributes.ContainsKey("gpOptions")) this.gpOptions = Attributes["gpOptions"][0].ToString();
                if (Attributes.ContainsKey("instanceType")) InstanceType = (ADDataAccess.InstanceTypeFlags)Convert.ToInt32(Attributes["instanceType"][0]);
                if (Attributes.ContainsKey("location")) Location = Attributes["location"][0].ToString();

                // Builds the prefix CN=Site, from ObjectCategoryShortName and compares it without
                // regard to letter case. Changing that field changes this test.
                IsValid = !String.IsNullOrWhiteSpace(ObjectCategory) && ObjectCategory.StartsWith("CN=" + ObjectCategoryShortName + ",", StringComparison.CurrentCultureIgnoreCase);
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

        /// <summary>
        /// Returns two lines, each ending with Environment.NewLine: "Site Name: " followed by Name,
        /// then "Site DN: " followed by DN.
        /// </summary>
        public string ToFormattedString()
        {
            var sb = new StringBuilder();

            sb.AppendLine(String.Format("Site Name: {0}", this.Name));
            sb.AppendLine(String.Format("Site DN: {0}", this.DN));

            return sb.ToString();
        }
    }
}
