/*
 * Loads an Exchange ActiveSync device container and the device objects beneath it.
 * GetLdapProperties has the base class read the container's attributes. ProcessResults then copies
 * the version and the deleted-object count and runs a second directory search for child device
 * objects, each built as an ExchangeActiveSyncDeviceProperties. IsValid is set from the
 * container's object category, and Attributes is released unless a GetLdapProperties override made
 * the call.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    [Serializable]
    public class ExchangeActiveSyncDevicesProperties : ADBaseObjectProperties
    {
        /// <summary>
        /// Set to an empty list by the constructor; each device search replaces the whole list
        /// rather than adding to it.
        /// </summary>
        public List<ExchangeActiveSyncDeviceProperties> Devices { get; private set; }
        public Int32 MSExchObjectsDeletedThisPeriod { get; private set; }
        public Int64 MSExchVersion { get; private set; }

        public static readonly string ObjectCategoryShortName = "msExchActiveSyncDevices";

        public ExchangeActiveSyncDevicesProperties()
        {
            Devices = new List<ExchangeActiveSyncDeviceProperties>();
        }

        /// <summary>
        /// Builds the filter objectCategory=msExchActiveSyncDevice and searches with this
        /// container's DN in the local partition; calling it again refreshes Devices.
        /// </summary>
        public void GetExchangeActiveSyncDevices()
        {
            string ldapFilter = "objectCategory=" + ExchangeActiveSyncDeviceProperties.ObjectCategoryShortName;
            Devices = ADDataAccess.GetADObjectProperties<ExchangeActiveSyncDeviceProperties>(DN, null, ldapFilter, ADDataAccess.PartitionScope.LocalPartition);
        }

        public override void GetLdapProperties(DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null) return;

            base.GetLdapProperties(directoryEntry);
            ProcessResults();

            StackTrace callStack = new StackTrace();
            // The caller's name matches only when a derived GetLdapProperties override calls down,
            // and then Attributes is kept for it.
            if (callStack != null && !string.Equals(callStack.GetFrames()[1].GetMethod().Name, callStack.GetFrames()[0].GetMethod().Name))
            {
                //free memory if this method was called from within this class to another method
                //  if this method was called outside this class, free memory outside this class, not here
                Attributes = null;
            }
        }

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
            base.ProcessResults();
            try
            {
                // Gets the Exchange version number.
                if (Attributes.ContainsKey("msExchVersion")) MSExchVersion = Convert.ToInt64(Attributes["MSExchVersion"][0]);
                // Absent keys leave these counts at zero.
                if (Attributes.ContainsKey("msExchObjectsDeletedThisPeriod")) MSExchObjectsDeletedThisPeriod = Convert.ToInt32(Attributes["msExchObjectsDeletedThisPeriod"][0]);

                // Runs on every load, so loading a container costs one extra directory query. It
                // runs before IsValid is set, so a failed device search is rethrown below and
                // IsValid stays unchanged.
                GetExchangeActiveSyncDevices();

                // The container counts as valid only if its category starts with
                // CN=ms-Exch-Active-Sync-Devices, with case ignored.
                IsValid = (!string.IsNullOrWhiteSpace(ObjectCategory) && ObjectCategory.StartsWith("CN=ms-Exch-Active-Sync-Devices,", StringComparison.CurrentCultureIgnoreCase));
            }

            catch (Exception x)
            {
                // Logs the failure with thread and method context, then rethrows it to the caller.
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), x.VerboseExceptionString()));

                throw;
            }
        }
    }
}
