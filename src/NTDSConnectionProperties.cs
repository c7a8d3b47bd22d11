/*
 * Loads an nTDSConnection search result into the base record, then marks it valid from its
 * objectCategory DN. GetLdapProperties must run the base load before ProcessResults, because
 * validity reads ObjectCategory. Afterwards the raw Attributes are cleared unless the caller is a
 * method of the same name.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Typed record for an nTDSConnection object; IsValid is true only when the loaded
    /// objectCategory DN begins with "CN=NTDS-Connection,".
    /// </summary>
    [Serializable()]
    public class NTDSConnectionProperties : ADBaseObjectProperties
    {
        /// <summary>
        /// All Attributes we want to gather.
        /// </summary>
        public static readonly string[] AttributesToGet;

        /// <summary>
        /// Object Category of interest without Domain information.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "nTDSConnection";

        /// <summary>
        /// AttributesToGet is a copy of the base list and adds no attributes of its own.
        /// </summary>
        static NTDSConnectionProperties()
        {
            var tempList = new List<string>();
            tempList.AddRange(ADBaseObjectProperties.AttributesToGet);
            AttributesToGet = tempList.ToArray();
        }

        public override void GetLdapProperties(SearchResult result)
        {
            // A null result leaves the object unchanged.
            if (result == null) return;

            base.GetLdapProperties(result);
            ProcessResults();

            var stackTrace = new System.Diagnostics.StackTrace();
            // Frame 0 is this method and frame 1 is its caller. Attributes are kept only when the
            // caller has the same name, such as an override calling base that still needs them.
            if (stackTrace != null && !String.Equals(stackTrace.GetFrames()[1].GetMethod().Name, stackTrace.GetFrames()[0].GetMethod().Name))
                Attributes = null;
        }

        protected override void ProcessResults()
        {
            base.ProcessResults();
            try
            {
                // "CN=NTDS-Connection,CN=Schema,…" gives true, while "CN=Person,…" or a null or
                // blank category gives false.
                IsValid = !String.IsNullOrWhiteSpace(ObjectCategory) && ObjectCategory.StartsWith("CN=NTDS-Connection,", StringComparison.CurrentCultureIgnoreCase);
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
