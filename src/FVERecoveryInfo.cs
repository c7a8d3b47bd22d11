using System;
using System.DirectoryServices;
using System.Diagnostics;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// This class contains all the attributes for a BitLocker Recovery Information (BLRI) object.
    /// </summary>
    [Serializable]
    public class FVERecoveryInfo : ADBaseObjectProperties
    {
        /// <summary>
        /// The LDAP Object Category that represents the default object for the FVE Recovery component
        /// of the Active Directory directory partition.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "msfve-RecoveryInformation";

        /// <summary>
        /// Gets or sets a byte array containing the BitLocker key information.
        /// </summary>
        /// <value>A byte array.</value>
        public byte[] MSFVEKeyPackage { get; set; }

        /// <summary>
        /// Gets or sets a GUID associated with the recovery password containing the key information for
        /// BitLocker. See the "msFVE-RecoveryPassword" attribute.
        /// </summary>
        /// <value>A GUID object.</value>
        public Guid MSFVERecoveryGuid { get; set; }

        /// <summary>
        /// Gets or sets The recovery password in the BitLocker key information set by the user. May not be set.
        /// </summary>
        /// <value>A string value containing the BitLocker recovery password.</value>
        public string MSFVERecoveryPassword { get; set; }

        /// <summary>
        /// Gets or sets the BitLocker encrypted volume GUID.
        /// </summary>
        /// <value>A GUID object.</value>
        public Guid MSFVEVolumeGuid { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FVERecoveryInfo" /> class.
        /// </summary>
        public FVERecoveryInfo()
            : base()
        {
            // The password starts empty because the attribute may not be present on every recovery
            // record.
            this.MSFVERecoveryPassword = string.Empty;
        }

        /// <summary>
        /// Retrieve object information from a <see cref="System.DirectoryServices.DirectoryEntry" />
        /// result.
        /// </summary>
        /// <param name="directoryEntry">The result from a DirectoryEntry object.</param>
        /// <returns>Data from the DirectoryEntry object based on the specified type.</returns>
        public override void GetLdapProperties(DirectoryEntry directoryEntry)
        {
            // A null entry returns without touching any property.
            if (directoryEntry == null)
                return;

            // call base to populate shared attributes
            base.GetLdapProperties(directoryEntry);

            // call to process results
            ProcessResults();

            // Attributes are released only when this is the outermost GetLdapProperties call, so
            // an override calling through base still has them.
            var st = new StackTrace();

            // StackFrame 0 = current method, StackFrame 1 = parent method
            if (st != null && !string.Equals(st.GetFrames()[1].GetMethod().Name, st.GetFrames()[0].GetMethod().Name))
                this.Attributes = null;
        }

        /// <summary>
        /// Retrieve object information from a <see cref="System.DirectoryServices.SearchResult" />
        /// result.
        /// </summary>
        /// <param name="result">The result from a DirectorySearcher object.</param>
        /// <returns>Data from the SearchResult object based on the specified type.</returns>
        public override void GetLdapProperties(SearchResult result)
        {
            // A result with a blank path is ignored and the defaults remain.
            if (result == null || string.IsNullOrWhiteSpace(result.Path))
                return;

            // call base to populate shared attributes
            base.GetLdapProperties(result);

            // call to process results
            ProcessResults();

            var st = new StackTrace();

            // StackFrame 0 = current method, StackFrame 1 = parent method
            if (st != null && !string.Equals(st.GetFrames()[1].GetMethod().Name, st.GetFrames()[0].GetMethod().Name))
                this.Attributes = null;
        }

        /// <summary>
        /// Iterate over LDAP attributes retrieved and populate local variables.
        /// </summary>
        protected override void ProcessResults()
        {
            // call base to process shared attributes
            base.ProcessResults();

            // Any cast or conversion failure is logged and rethrown, so a record with malformed
            // binary values fails loudly rather than half filled.
            try
            {
                // The key package is kept as the raw byte array returned for the attribute, with
                // no copy or decoding.
                if (this.Attributes.ContainsKey("msFVE-KeyPackage"))
                    this.MSFVEKeyPackage = (byte[])this.Attributes["msFVE-KeyPackage"][0];

                // The stored value is cast to a byte array and handed to the Guid constructor,
                // which needs exactly 16 bytes; any other length throws and lands in the catch
                // below.
                if (this.Attributes.ContainsKey("msFVE-RecoveryGuid"))
                    this.MSFVERecoveryGuid = new Guid((byte[])this.Attributes["msFVE-RecoveryGuid"][0]);

                // Read as text from the first value; when the attribute is absent the empty
                // default stays.
                if (this.Attributes.ContainsKey("msFVE-RecoveryPassword"))
                    this.MSFVERecoveryPassword = this.Attributes["msFVE-RecoveryPassword"][0].ToString();

                // Same 16-byte rule as the recovery GUID; when the attribute is missing the
                // property keeps Guid.Empty.
                if (this.Attributes.ContainsKey("msFVE-VolumeGuid"))
                    this.MSFVEVolumeGuid = new Guid((byte[])this.Attributes["msFVE-VolumeGuid"][0]);

                // Valid only when the category begins with the recovery-information relative name,
                // ignoring case; an empty category gives false.
                this.IsValid = !string.IsNullOrWhiteSpace(this.ObjectCategory) && this.ObjectCategory.StartsWith("CN=ms-FVE-RecoveryInformation,", StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), ex.VerboseExceptionString()));
                throw;
            }
        }
    }
}
