using System;
using System.DirectoryServices;
using System.Diagnostics;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// This class contains all the attributes for the Infrastructure Master FSMO role.
    /// </summary>
    [Serializable]
    public class InfrastructureManagerProperties : ADBaseObjectProperties
    {
        /// <summary>
        /// The LDAP Object Category that represents the default object for the Infrastructure Manager
        /// FSMO role.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "infrastructureUpdate";

        /// <summary>
        /// Gets or sets the distinguished name of the Active Directory Domain Services server object
        /// acting as the Infrastructure Master. Takes the form of a distinguished name for the
        /// "fSMORoleOwner" attribute. Indexed in the global catalog.
        /// </summary>
        /// <value>
        /// The distinguished name of the Active Directory Domain Services server.
        /// </value>
        public string FSMORoleOwner { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InfrastructureManagerProperties" /> class.
        /// </summary>
        public InfrastructureManagerProperties()
            : base()
        {
            // Starts empty so the owner is never null when fSMORoleOwner is not returned.
            this.FSMORoleOwner = string.Empty;
        }

        /// <summary>
        /// Retrieve object information from a <see cref="System.DirectoryServices.DirectoryEntry" />
        /// result.
        /// </summary>
        /// <param name="directoryEntry">The result from a DirectoryEntry object.</param>
        /// <returns>Data from the DirectoryEntry object based on the specified type.</returns>
        public override void GetLdapProperties(DirectoryEntry directoryEntry)
        {
            // Nothing is read from a null entry; all defaults stay.
            if (directoryEntry == null)
                return;

            // call base to populate shared attributes
            base.GetLdapProperties(directoryEntry);

            // call to process results
            ProcessResults();

            // Attributes are cleared only at the outermost call, so a derived override that calls
            // base can still read them.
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
            // A result with no path is treated as absent and skipped.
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

            // Failures are written to the debug output and rethrown with the original stack.
            try
            {
                // Takes the first value only, the distinguished name of the current role holder.
                if (this.Attributes.ContainsKey("fSMORoleOwner"))
                    this.FSMORoleOwner = this.Attributes["fSMORoleOwner"][0].ToString();

                // The category must start with the Infrastructure-Update relative name, compared
                // without case; a blank category is never valid.
                this.IsValid = !string.IsNullOrWhiteSpace(this.ObjectCategory) && this.ObjectCategory.StartsWith("CN=Infrastructure-Update,", StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), ex.VerboseExceptionString()));
                throw;
            }
        }
    }
}
