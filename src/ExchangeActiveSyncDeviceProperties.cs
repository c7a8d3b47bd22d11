using System;
using System.DirectoryServices;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Typed view of one mobile-device object synchronised with the mail system.
    /// </summary>
    [Serializable]
    public class ExchangeActiveSyncDeviceProperties : ADBaseObjectProperties
    {
        /// <summary>
        /// DateTime.MinValue means "not read or not parsed". The public properties turn it into
        /// null.
        /// </summary>
        private DateTime msExchFirstSyncTime;
        private DateTime msExchLastUpdateTime;

        // Gets the EAS version that the mobile device supports.
        public string MSExchDeviceEASVersion { get; private set; }
        // Gets the friendly name of the mobile device.
        public string MSExchDeviceFriendlyName { get; private set; }
        // Gets the ID of the mobile device.
        public string MSExchDeviceID { get; private set; }
        // Gets the International Mobile Equipment Identity (IMEI) of the mobile device.
        public string MSExchDeviceIMEI { get; private set; }
        // Gets the mobile network operator of the mobile device.
        public string MSExchDeviceMobileOperator { get; private set; }
        // Gets the model of the mobile device.
        public string MSExchDeviceModel { get; private set; }
        // Gets the operating system of the computer that connects to Exchange Server.
        public string MSExchDeviceOS { get; private set; }
        // Gets the language of the device's operating system.
        public string MSExchDeviceOSLanguage { get; private set; }
        // Gets the telephone number of the mobile device.
        public string MSExchDeviceTelephoneNumber { get; private set; }
        // Gets the type of the device.
        public string MSExchDeviceType { get; private set; }
        // Gets the user agent for the mobile device.
        public string MSExchDeviceUserAgent { get; private set; }
        // Gets the display name for the user who owns a mobile device.
        public string MSExchUserDisplayName { get; private set; }
        // Gets the exact date and Time (including year, month, day, hour, minute, and second) that the device connected to Exchange Server for the first time.
        public DateTime? MSExchFirstSyncTime { get { return msExchFirstSyncTime != DateTime.MinValue ? (DateTime?)msExchFirstSyncTime : null; } }
        // Gets the exact date and time (including year, month, day, hour, minute, and second) that the Update-ActiveSyncDevice cmdlet was run.
        public DateTime? MSExchLastUpdateTime { get { return msExchLastUpdateTime != DateTime.MinValue ? (DateTime?)msExchLastUpdateTime : null; } }
        // Gets the Exchange versions number of the ms-Exch-Active-Device-Sync.
        public Int64 MSExchVersion { get; private set; }

        public static readonly string ObjectCategoryShortName = "msExchActiveSyncDevice";

        /// <summary>
        /// Text properties start empty, so absent attributes never surface as null.
        /// </summary>
        public ExchangeActiveSyncDeviceProperties()
        {
            MSExchDeviceEASVersion = string.Empty;
            MSExchDeviceFriendlyName = string.Empty;
            MSExchDeviceID = string.Empty;
            MSExchDeviceIMEI = string.Empty;
            MSExchDeviceMobileOperator = string.Empty;
            MSExchDeviceModel = string.Empty;
            MSExchDeviceOS = string.Empty;
            MSExchDeviceOSLanguage = string.Empty;
            MSExchDeviceTelephoneNumber = string.Empty;
            MSExchDeviceType = string.Empty;
            MSExchDeviceUserAgent = string.Empty;
            MSExchUserDisplayName = string.Empty;
        }

        /// <summary>
        /// Same rule as the other property classes: Attributes is cleared only when the caller is
        /// not another GetLdapProperties.
        /// </summary>
        public override void GetLdapProperties(DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null) return;

            base.GetLdapProperties(directoryEntry);
            ProcessResults();

            StackTrace callStack = new StackTrace();
            if (callStack != null && !string.Equals(callStack.GetFrames()[1].GetMethod().Name, callStack.GetFrames()[0].GetMethod().Name))
            {
                //free memory if this method was called from within this class to another method
                //  if this method was called outside this class, free memory outside this class, not here
                Attributes = null;
            }
        }

        /// <summary>
        /// A null result, or one with a blank path, leaves the object unchanged.
        /// </summary>
        public override void GetLdapProperties(SearchResult result)
        {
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
            // The base class has to fill Attributes first; every read below depends on it.
            base.ProcessResults();
            try
            {
                if (Attributes.ContainsKey("msExchDeviceEASVersion")) MSExchDeviceEASVersion = Attributes["msExchDeviceEASVersion"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceFriendlyName")) MSExchDeviceFriendlyName = Attributes["msExchDeviceFriendlyName"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceID")) MSExchDeviceID = Attributes["msExchDeviceID"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceIMEI")) MSExchDeviceIMEI = Attributes["msExchDeviceIMEI"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceMobileOperator")) MSExchDeviceMobileOperator = Attributes["msExchDeviceMobileOperator"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceModel")) MSExchDeviceModel = Attributes["msExchDeviceModel"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceOS")) MSExchDeviceOS = Attributes["msExchDeviceOS"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceOSLanguage")) MSExchDeviceOSLanguage = Attributes["msExchDeviceOSLanguage"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceTelephoneNumber")) MSExchDeviceTelephoneNumber = Attributes["msExchDeviceTelephoneNumber"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceType")) MSExchDeviceType = Attributes["msExchDeviceType"][0].ToString();

                if (Attributes.ContainsKey("msExchDeviceUserAgent")) MSExchDeviceUserAgent = Attributes["msExchDeviceUserAgent"][0].ToString();

                if (Attributes.ContainsKey("msExchUserDisplayName")) MSExchUserDisplayName = Attributes["msExchUserDisplayName"][0].ToString();

                //first sync time is stored as string, not datetime object
                if (Attributes.ContainsKey("msExchFirstSyncTime"))
                {
                    // Tries a general parse first. A failed TryParse writes MinValue into the
                    // field, so the property reads null unless the fallback succeeds.
                    if (!DateTime.TryParse(Attributes["msExchFirstSyncTime"][0].ToString(), out msExchFirstSyncTime))
                    {
                        //perform hard convert
                        if (Attributes["msExchFirstSyncTime"][0].ToString().Length >= 14)
                        {
                            // AssumeUniversal treats the digits as UTC, and the result comes back
                            // converted to local time.
                            if (!DateTime.TryParseExact(Attributes["msExchFirstSyncTime"][0].ToString().Substring(0, 14), "yyyyMMddHHmmss", new System.Globalization.CultureInfo(System.Globalization.CultureInfo.InvariantCulture.ToString()), System.Globalization.DateTimeStyles.AssumeUniversal, out msExchFirstSyncTime))
                            {
                                // A value that cannot be parsed is only logged, not thrown, so the
                                // rest of the object still loads.
                                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} warning: unable to parse datetime for msExchFirstSyncTime: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), Attributes["msExchFirstSyncTime"][0].ToString()));
                            }
                        }
                    }
                }
                //last update time is stored as string, not datetime object
                if (Attributes.ContainsKey("msExchLastUpdateTime"))
                {
                    // Same two-step parse as the first sync time: a general parse first, then the
                    // 14-digit prefix, read as UTC.
                    if (!DateTime.TryParse(Attributes["msExchLastUpdateTime"][0].ToString(), out msExchLastUpdateTime))
                    {
                        //perform hard convert
                        if (Attributes["msExchLastUpdateTime"][0].ToString().Length >= 14)
                        {
                            if (!DateTime.TryParseExact(Attributes["msExchLastUpdateTime"][0].ToString().Substring(0, 14), "yyyyMMddHHmmss", new System.Globalization.CultureInfo(System.Globalization.CultureInfo.InvariantCulture.ToString()), System.Globalization.DateTimeStyles.AssumeUniversal, out msExchLastUpdateTime))
                            {
                                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} warning: unable to parse datetime for msExchLastUpdateTime: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), Attributes["msExchLastUpdateTime"][0].ToString()));
                            }
                        }
                    }
                }

                if (Attributes.ContainsKey("msExchVersion")) MSExchVersion = Convert.ToInt64(Attributes["MSExchVersion"][0]);

                // IsValid is set only when no attribute conversion above threw.
                IsValid = (!string.IsNullOrWhiteSpace(ObjectCategory) && ObjectCategory.StartsWith("CN=ms-Exch-Active-Sync-Device,", StringComparison.CurrentCultureIgnoreCase));
            }

            catch (Exception x)
            {
                // The error is logged with its thread id and then rethrown unchanged.
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), x.VerboseExceptionString()));

                throw;
            }
        }
    }
}
