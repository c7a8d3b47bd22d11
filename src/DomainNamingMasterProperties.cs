using System;
using System.DirectoryServices;
using System.Diagnostics;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// This class contains all the attributes for the Domain Naming Master FSMO role.
    /// </summary>
    [Serializable]
    public class DomainNamingMasterProperties : ADBaseObjectProperties
    {
        /// <summary>
        /// The LDAP Object Category that represents the default object for the Domain Naming Master
        /// FSMO role.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "crossRefContainer";

        /// <summary>
        /// Gets or sets the distinguished name of the Active Directory Domain Services server object
        /// acting as the Domain Naming Master. Takes the form of a distinguished name for the
        /// "fSMORoleOwner" attribute. Indexed in the global catalog.
        /// </summary>
        /// <value>
        /// The distinguished name of the Active Directory Domain Services server.
        /// </value>
        public string FSMORoleOwner { get; private set; }

        /// <summary>
        /// Gets or sets Specifies the desired behavior for this forest.
        /// </summary>
        /// <value>One of the values from the MSDSBehaviorVersionDefinition enum.</value>
        public ADDataAccess.MSDSBehaviorVersionDefinition MSDSBehaviorVersion { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DomainNamingMasterProperties" /> class.
        /// </summary>
        public DomainNamingMasterProperties()
            : base()
        {
            // Starts empty rather than null so callers can read the owner even when the
            // fSMORoleOwner attribute was never returned.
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
            // A null entry leaves every property at its constructor default and IsValid untouched.
            if (directoryEntry == null)
                return;

            // call base to populate shared attributes
            base.GetLdapProperties(directoryEntry);

            // call to process results
            ProcessResults();

            // Attributes is cleared only when this method was not reached from another method of
            // the same name, that is from a derived override calling down through base. A derived
            // class then still has Attributes to read after this returns, and the outermost call
            // drops them.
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
            // A result with no path is treated like a missing result: nothing is read and the
            // defaults stay.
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

            // Any failure while converting is written to the debug output and then rethrown
            // unchanged, so the caller sees the original exception.
            try
            {
                // Only the first value is used; fSMORoleOwner holds the distinguished name of the
                // owning server's settings object.
                if (this.Attributes.ContainsKey("fSMORoleOwner"))
                    this.FSMORoleOwner = this.Attributes["fSMORoleOwner"][0].ToString();

                // The raw number is cast straight to the enum, so a value the enum does not define
                // is kept as a bare number and is not rejected.
                if (this.Attributes.ContainsKey("msDS-Behavior-Version"))
                    this.MSDSBehaviorVersion = (ADDataAccess.MSDSBehaviorVersionDefinition)Convert.ToInt32(this.Attributes["msDS-Behavior-Version"][0]);

                // The category is matched by the leading relative name of its distinguished name,
                // ignoring case, so any object whose category begins with this prefix counts as
                // valid. An empty or missing category always gives false.
                this.IsValid = !string.IsNullOrWhiteSpace(this.ObjectCategory) && this.ObjectCategory.StartsWith("CN=Cross-Ref-Container,", StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), ex.VerboseExceptionString()));
                throw;
            }
        }
    }
}
