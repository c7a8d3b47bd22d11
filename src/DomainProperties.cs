/*
 * Reads a domain object's directory attributes into typed, read-only properties. Either
 * GetLdapProperties overload has the base class load the raw Attributes dictionary. ProcessResults
 * then copies each attribute that is present into its property, turning tick intervals into
 * TimeSpan values and the creation time into a local DateTime, and sets IsValid from the object
 * category. After that, Attributes is released unless the caller is itself a GetLdapProperties
 * method, so a nested override can still read it. Any conversion error is written to debug output
 * and rethrown.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Security.Principal;

namespace Evledex.ActiveDirectory
{
    [Serializable]
    public class DomainProperties : ADBaseObjectProperties, IGroupPolicyAttributes
    {
        /// <summary>
        /// Short object category name for domain objects, usable in an objectCategory= filter the
        /// way the device container class builds one for devices.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "domainDNS";

        /// <summary>
        /// Backing fields for GPLink and GPOptions; they start as empty strings and keep that value
        /// when the attribute is absent.
        /// </summary>
        private string gpLink;
        private string gpOptions;

        public DateTime CreationTime { get; private set; }
        public string DC { get; private set; }
        /// <summary>
        /// Alias of MSDSBehaviorVersion; both hold msDS-Behavior-Version cast to the enum, or the
        /// enum's zero value when the attribute was not read.
        /// </summary>
        public ADDataAccess.MSDSBehaviorVersionDefinition DomainFunctionalLevel { get { return MSDSBehaviorVersion; } }
        public Int64 ForceLogoff { get; private set; }
        public string FSMORoleOwner { get; private set; }
        public ADDataAccess.InstanceTypeFlags InstanceType { get; private set; }
        public TimeSpan LockoutDuration { get; private set; }
        public TimeSpan LockoutObservationWindow { get; private set; }
        public Int32 LockoutThreshold { get; private set; }
        public TimeSpan MaxPasswordAge { get; private set; }
        public TimeSpan MinPasswordAge { get; private set; }
        public Int32 MinPasswordLength { get; private set; }
        public ADDataAccess.MSDSBehaviorVersionDefinition MSDSBehaviorVersion { get; private set; }
        public Int32 MSDSMachineAccountQuota { get; private set; }
        public Int32 MSDSNcType { get; private set; }       
        public Int32 PasswordHistoryLength { get; private set; }

        public string GPLink { get { return gpLink; } }
        public string GPOptions { get { return gpOptions; } }

        public DomainProperties()
        {
            // Of the string properties, only DC and the two group policy fields start empty; the
            // others stay null until their attribute is read.
            DC = string.Empty;

            this.gpLink = string.Empty;
            this.gpOptions = string.Empty;
        }

        public override void GetLdapProperties(DirectoryEntry directoryEntry)
        {
            // A null entry leaves every property at its default and IsValid untouched.
            if (directoryEntry == null) return;

            // Order matters: the base call fills Attributes, ProcessResults reads it, and only
            // after that may Attributes be dropped.
            base.GetLdapProperties(directoryEntry);
            ProcessResults();

            StackTrace callStack = new StackTrace();
            // Frame 0 is this method and frame 1 is its caller. When a derived override named
            // GetLdapProperties calls down here, the names match and Attributes is kept for that
            // override's own processing; any other caller gets Attributes set to null.
            if (callStack != null && !string.Equals(callStack.GetFrames()[1].GetMethod().Name, callStack.GetFrames()[0].GetMethod().Name))
            {
                //free memory if this method was called from within this class to another method
                //  if this method was called outside this class, free memory outside this class, not here
                Attributes = null;
            }
        }

        public override void GetLdapProperties(SearchResult result)
        { 
            // A null result or one with a blank path is skipped, with nothing read.
            if (result == null || string.IsNullOrWhiteSpace(result.Path)) return;

            base.GetLdapProperties(result);
            ProcessResults();
            
            StackTrace callStack = new StackTrace();
            if (callStack != null && !string.Equals(callStack.GetFrames()[1].GetMethod().Name, callStack.GetFrames()[0].GetMethod().Name))
            {
                //free memory if this method was called from within this class to another method
                //  if this method was called outside this class, free memory outside this class, not here
                Attributes = null;
            }
        }

        protected override void ProcessResults()
        {
            base.ProcessResults();
            try
            {
                // the time the domain object was created
                if (Attributes.ContainsKey("creationTime")) CreationTime = DateTime.FromFileTime(Convert.ToInt64(Attributes["creationTime"][0].ToString()));

                // Only the first value of each attribute is used; a missing key leaves the
                // property at its constructor or type default.
                if (Attributes.ContainsKey("dc")) DC = Attributes["dc"][0].ToString();

                if (Attributes.ContainsKey("forceLogoff")) ForceLogoff = Convert.ToInt64(Attributes["forceLogoff"][0]);

                // name of FSMO role owner
                if (Attributes.ContainsKey("fSMORoleOwner")) FSMORoleOwner = Attributes["fSMORoleOwner"][0].ToString();

                if (Attributes.ContainsKey("gpLink")) gpLink = Attributes["gpLink"][0].ToString();

                if (Attributes.ContainsKey("gpOptions")) gpOptions = Attributes["gpOptions"][0].ToString();

                // The integer is cast straight to the flags enum, so bits that have no named flag
                // are kept as they are.
                if (Attributes.ContainsKey("instanceType")) InstanceType = (ADDataAccess.InstanceTypeFlags)Convert.ToInt32(Attributes["instanceType"][0]);

                // The directory stores these intervals as negative counts of 100-nanosecond ticks.
                // Duration() makes them positive: -18000000000 ticks becomes 30 minutes. The minimum
                // value, which means never, is read as TimeSpan.MaxValue.
                if (Attributes.ContainsKey("lockoutDuration")) LockoutDuration = TimeSpan.FromTicks(Math.Max(Convert.ToInt64(Attributes["lockoutDuration"][0]), -TimeSpan.MaxValue.Ticks)).Duration();

                // Duration() turns the negative tick count positive; for example, -18000000000
                // ticks gives a 30-minute window.
                if (Attributes.ContainsKey("lockOutObservationWindow")) LockoutObservationWindow = TimeSpan.FromTicks(Convert.ToInt64(Attributes["lockOutObservationWindow"][0])).Duration();

                if (Attributes.ContainsKey("lockoutThreshold")) LockoutThreshold = Convert.ToInt32(Attributes["lockoutThreshold"][0]);

                // Clamped like lockoutDuration, so the minimum value becomes TimeSpan.MaxValue;
                // -36288000000000 ticks reads as 42 days.
                if (Attributes.ContainsKey("maxPwdAge")) MaxPasswordAge = TimeSpan.FromTicks(Math.Max(Convert.ToInt64(Attributes["maxPwdAge"][0]), -TimeSpan.MaxValue.Ticks)).Duration();

                // A value of zero ticks stays TimeSpan.Zero.
                if (Attributes.ContainsKey("minPwdAge")) MinPasswordAge = TimeSpan.FromTicks(Convert.ToInt64(Attributes["minPwdAge"][0])).Duration();

                if (Attributes.ContainsKey("minPwdLength")) MinPasswordLength = Convert.ToInt32(Attributes["minPwdLength"][0]);

                // friendly name of domain level functionality
                if (Attributes.ContainsKey("msDS-Behavior-Version")) MSDSBehaviorVersion = (ADDataAccess.MSDSBehaviorVersionDefinition)Convert.ToInt32(Attributes["msDS-Behavior-Version"][0]);

                if (Attributes.ContainsKey("ms-DS-MachineAccountQuota")) MSDSMachineAccountQuota = Convert.ToInt32(Attributes["ms-DS-MachineAccountQuota"][0]);

                if (Attributes.ContainsKey("msDS-NcType")) MSDSNcType = Convert.ToInt32(Attributes["msDS-NcType"][0]);

                // number of passwords to store in history
                if (Attributes.ContainsKey("pwdHistoryLength")) PasswordHistoryLength = Convert.ToInt32(Attributes["pwdHistoryLength"][0]);

                // Validity rests only on the inherited ObjectCategory starting with CN=Domain-DNS,
                // with case ignored. It is set last, so a throw in any conversion above leaves
                // IsValid as it was.
                IsValid = (!string.IsNullOrWhiteSpace(ObjectCategory) && ObjectCategory.StartsWith("CN=Domain-DNS,", StringComparison.CurrentCultureIgnoreCase));
            }

            catch (Exception exGetADObject)
            {
                // Logs the time of day, thread id, method name and exception details, then
                // rethrows with the original stack so callers still see the failure.
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), exGetADObject.VerboseExceptionString()));

                throw;
            }
        }

        [DebuggerStepThrough]
        public override string ToString()
        {
            // Shows the dc value, or N/A when it is null, empty or whitespace.
            string result = DC;
            if (string.IsNullOrWhiteSpace(result)) result = "N/A";
            return result;
        }
    }
}
