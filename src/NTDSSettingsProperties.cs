/*
 * Loads one NTDS settings object (category nTDSDSA) from Active Directory and exposes its values
 * as typed, read-only properties. A GetLdapProperties overload first fills the base attribute map.
 * ProcessResults then turns the entries into strings, naming-context lists, flag enums, a behavior
 * version and a GUID, and sets IsValid. Connection objects are not loaded with the rest; they are
 * searched for beneath this object's DN the first time NTDSConnections is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evledex.ActiveDirectory
{
    [Serializable()]
    public class NTDSSettingsProperties : ADBaseObjectProperties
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
        string dMDLocation;
        List<string> hasMasterNCs;
        List<string> hasPartialReplicaNCs;
        ADDataAccess.InstanceTypeFlags instanceType;
        Guid invocationId;
        ADDataAccess.MSDSBehaviorVersionDefinition msDSBehaviorVersion;
        /// <summary>
        /// Stays null until NTDSConnections is first read.
        /// </summary>
        List<NTDSConnectionProperties> ntdsConnections;
        ADDataAccess.NTDSSettingsOptionsFlags options;

        #region Accessors       
        public string DMDLocation
        {
            get { return dMDLocation; }
            private set { dMDLocation = value; }
        }
        public List<string> HasMasterNCs
        {
            get { return hasMasterNCs; }
            private set { hasMasterNCs = value; }
        }
        public List<string> HasPartialReplicaNCs
        {
            get { return hasPartialReplicaNCs; }
            private set { hasPartialReplicaNCs = value; }
        }
        public ADDataAccess.InstanceTypeFlags InstanceType
        {
            get { return instanceType; }
            private set { instanceType = value; }
        }
        public Guid InvocationId
        {
            get { return invocationId; }
            private set { invocationId = value; }
        }
        public ADDataAccess.MSDSBehaviorVersionDefinition MSDSBehaviorVersion
        {
            get { return msDSBehaviorVersion; }
            private set { msDSBehaviorVersion = value; }
        }
        /// <summary>
        /// Loads lazily. The first read runs a directory search through GetNTDSConnections. That
        /// method never leaves the field null, so later reads return the cached list without
        /// searching again.
        /// </summary>
        public List<NTDSConnectionProperties> NTDSConnections
        {
            get
            {
                if (ntdsConnections == null)
                {
                    GetNTDSConnections();
                }

                return ntdsConnections;
            }
        }
        public ADDataAccess.NTDSSettingsOptionsFlags Options
        {
            get { return options; }
            private set { options = value; }
        }
        #endregion Accessors

        /// <summary>
        /// Runs once, before the type is first used. The class-specific names come first and the
        /// base class's names are appended, so one search with AttributesToGet also asks for every
        /// base attribute.
        /// </summary>
        static NTDSSettingsProperties()
        {
            // NTDS-DSA attributes we need to get
            ObjectCategoryShortName = "nTDSDSA";

            var tempList = new List<string>();
            tempList.AddRange(new string[] {
                "cn",
                "dMDLocation",
                "hasMasterNCs",
                "hasPartialReplicaNCs",
                "invocationId",
                "msDS-Behavior-Version",
                "msDS-HasDomainNCs",
                "msDS-hasInstantiatedNCs",
                "msDS-hasMasterNCs",
                "options",
                "schedule"
            });

            tempList.AddRange(ADBaseObjectProperties.AttributesToGet);
            AttributesToGet = tempList.ToArray();
            tempList = null;
        }

        /// <summary>
        /// Before any load, the string and list properties are empty rather than null.
        /// </summary>
        public NTDSSettingsProperties()
        {
            DMDLocation = String.Empty;
            HasMasterNCs = new List<string>();
            HasPartialReplicaNCs = new List<string>();
        }

        /// <summary>
        /// Null input is ignored. ProcessResults reads Attributes, so it must run after
        /// base.GetLdapProperties has filled the map.
        /// </summary>
        public override void GetLdapProperties(System.DirectoryServices.DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null) return;

            base.GetLdapProperties(directoryEntry);
            ProcessResults();

            // set Attributes to null if not in the 1st parent method
            var stackTrace = new System.Diagnostics.StackTrace();
            // Frame 0 is this method and frame 1 its caller. When the caller has the same name,
            // for example a derived override calling into this one, Attributes is kept so that
            // caller can still read it. Otherwise this is the outermost load, and the map is
            // dropped once its values have been copied into fields.
            if (stackTrace != null && !String.Equals(stackTrace.GetFrames()[1].GetMethod().Name, stackTrace.GetFrames()[0].GetMethod().Name))
                Attributes = null;
        }

        /// <summary>
        /// A result whose Path is empty or whitespace is treated like null and ignored.
        /// </summary>
        public override void GetLdapProperties(System.DirectoryServices.SearchResult result)
        {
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
        /// Searches beneath this object's DN in the local partition and requests
        /// NTDSConnectionProperties.AttributesToGet.
        /// </summary>
        public void GetNTDSConnections()
        {
            this.ntdsConnections = ADDataAccess.GetADObjectProperties<NTDSConnectionProperties>(this.DN, NTDSConnectionProperties.AttributesToGet, null, ADDataAccess.PartitionScope.LocalPartition);
            
            // always return empty list rather than null
            if (this.ntdsConnections == null) this.ntdsConnections = new List<NTDSConnectionProperties>();
        }

        /// <summary>
        /// Base processing runs first. Each single-valued attribute uses only its first value, and
        /// an absent attribute leaves the field unchanged. Any conversion error is written to debug
        /// output with time and thread id, then rethrown unchanged. Examples are an invocationId
        /// that is not a byte array, or one that is not 16 bytes long.
        /// </summary>
        protected override void ProcessResults()
        {
            base.ProcessResults();
            try
            {
                // evaluate results
                if (Attributes.ContainsKey("dMDLocation")) DMDLocation = Attributes["dMDLocation"][0].ToString();
                HasMasterNCs = ADDataAccess.GetMultiValuedAttribute<string>("hasMasterNCs", Attributes);
                HasPartialReplicaNCs = ADDataAccess.GetMultiValuedAttribute<string>("hasPartialReplicaNCs", Attributes);
                // instanceType is not listed in AttributesToGet here; the base list requests it.
                if (Attributes.ContainsKey("instanceType")) InstanceType = (ADDataAccess.InstanceTypeFlags)Convert.ToInt32(Attributes["instanceType"][0]);
                if (Attributes.ContainsKey("invocationId")) InvocationId = new Guid((byte[])Attributes["invocationId"][0]);
                // The integer is cast to the enum without a range check, so an unlisted version
                // number is kept as its raw value.
                if (Attributes.ContainsKey("msDS-Behavior-Version")) MSDSBehaviorVersion = (ADDataAccess.MSDSBehaviorVersionDefinition)Convert.ToInt32(Attributes["msDS-Behavior-Version"][0]);
                if (Attributes.ContainsKey("options")) Options = (ADDataAccess.NTDSSettingsOptionsFlags)Convert.ToInt32(Attributes["options"][0]);

                // True only when the object category DN begins with CN=NTDS-DSA, in any letter
                // case. An empty category, or a category for another class, gives false.
                IsValid = !String.IsNullOrWhiteSpace(ObjectCategory) && ObjectCategory.StartsWith("CN=NTDS-DSA,", StringComparison.CurrentCultureIgnoreCase);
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
        /// Shows the DN, or N/A when the DN is null, empty or whitespace. The debugger steps over
        /// this method.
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
