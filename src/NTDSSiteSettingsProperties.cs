/*
 * Loads an NTDS site settings object (category nTDSSiteSettings) from Active Directory and exposes
 * its instance type, inter-site topology generator and raw schedule. A GetLdapProperties overload
 * fills the base attribute map, and ProcessResults copies the needed entries into fields and sets
 * IsValid. The map is then dropped unless the call came from another GetLdapProperties method.
 * SiteProperties creates instances of this class on demand through its NTDSSiteSettings property.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evledex.ActiveDirectory
{
    [Serializable()]
    public class NTDSSiteSettingsProperties : ADBaseObjectProperties
    {
        /// <summary>
        /// All Attributes we want to gather.
        /// </summary>
        public static readonly string[] AttributesToGet;

        /// <summary>
        /// Object Category of interest without Domain information.
        /// </summary>
        public static readonly string ObjectCategoryShortName;

        // attributes
        ADDataAccess.InstanceTypeFlags instanceType;
        string interSiteTopologyGenerator;
        /// <summary>
        /// Holds the bytes of the first schedule value, kept undecoded. Stays null when the
        /// attribute is absent.
        /// </summary>
        byte[] schedule;

        #region Accessors
        public ADDataAccess.InstanceTypeFlags InstanceType
        {
            get { return instanceType; }
            private set { instanceType = value; }
        }
        public string InterSiteTopologyGenerator
        {
            get { return interSiteTopologyGenerator; }
            private set { interSiteTopologyGenerator = value; }
        }
        public byte[] Schedule
        {
            get { return schedule; }
            private set { schedule = value; }
        }
    #endregion Accessors

        /// <summary>
        /// Runs once per type. The class's own names come first and the base list is appended, so
        /// one search fetches both.
        /// </summary>
        static NTDSSiteSettingsProperties()
        {
            // NTDS-Site-Settings attributes we need to get
            ObjectCategoryShortName = "nTDSSiteSettings";

            var tempList = new List<string>();
            tempList.AddRange(new string[] {
                "cn",
                "interSiteTopologyGenerator",
                "name",
                "schedule"
            });

            tempList.AddRange(ADBaseObjectProperties.AttributesToGet);
            AttributesToGet = tempList.ToArray();
            tempList = null;
        }

        /// <summary>
        /// Only InterSiteTopologyGenerator gets a default here. Schedule stays null and
        /// InstanceType keeps its zero value until loaded.
        /// </summary>
        public NTDSSiteSettingsProperties()
        {
            InterSiteTopologyGenerator = String.Empty;
        }

        /// <summary>
        /// Null input is ignored. Otherwise the base map is filled before ProcessResults reads it.
        /// </summary>
        public override void GetLdapProperties(System.DirectoryServices.DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null) return;

            base.GetLdapProperties(directoryEntry);
            ProcessResults();

            // set Attributes to null if not in the 1st parent method
            var stackTrace = new System.Diagnostics.StackTrace();
            // Frames 0 and 1 are this method and its caller. A caller with the same name means an
            // outer GetLdapProperties still needs Attributes, so only the outermost call clears
            // it.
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
        /// Base processing runs first. A schedule value that is not a byte array makes the cast
        /// throw. Like any error here, it is logged to debug output and rethrown.
        /// </summary>
        protected override void ProcessResults()
        {
            base.ProcessResults();
            try
            {
                // evaluate results
                if (Attributes.ContainsKey("schedule")) Schedule = (byte[])Attributes["schedule"][0];
                // instanceType is requested by the base attribute list, since this class does
                // not ask for it.
                if (Attributes.ContainsKey("instanceType")) InstanceType = (ADDataAccess.InstanceTypeFlags)Convert.ToInt32(Attributes["instanceType"][0]);
                // Stores the string form of the first value only.
                if (Attributes.ContainsKey("interSiteTopologyGenerator")) InterSiteTopologyGenerator = Attributes["interSiteTopologyGenerator"][0].ToString();

                // True only for an object category DN beginning with CN=NTDS-Site-Settings,
                // compared without regard to letter case.
                IsValid = !String.IsNullOrWhiteSpace(ObjectCategory) && ObjectCategory.StartsWith("CN=NTDS-Site-Settings,", StringComparison.CurrentCultureIgnoreCase);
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
        /// Shows the DN, or N/A when the DN is blank.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public override string ToString()
        {
            string returnValue = this.DN;
            if (String.IsNullOrWhiteSpace(returnValue)) returnValue = "N/A";

            return returnValue;
        }
    }
}
