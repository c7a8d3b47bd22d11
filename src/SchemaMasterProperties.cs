using System;
using System.DirectoryServices;
using System.Diagnostics;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// This class contains all the attributes for the Schema Master FSMO role.
    /// </summary>
    [Serializable]
    public class SchemaMasterProperties : ADBaseObjectProperties
    {
        /// <summary>
        /// The LDAP Object Category that represents the default object for the Schema Master FSMO role.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "dMD";

        /// <summary>
        /// Gets or sets the distinguished name of the Active Directory Domain Services server object
        /// acting as the Schema Master. Takes the form of a distinguished name for the "fSMORoleOwner"
        /// attribute. Indexed in the global catalog.
        /// </summary>
        /// <value>
        /// The distinguished name of the Active Directory Domain Services server.
        /// </value>
        public string FSMORoleOwner { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SchemaMasterProperties" /> class.
        /// </summary>
        public SchemaMasterProperties()
            : base()
        {
            // Starts empty so the property is never null when the fSMORoleOwner attribute is
            // absent.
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
            // A null entry returns at once, leaving the defaults in place.
            if (directoryEntry == null)
                return;

            // call base to populate shared attributes
            base.GetLdapProperties(directoryEntry);

            // call to process results
            ProcessResults();

            // Attributes is dropped only when the caller is not a same-named override, so a
            // derived class calling base still sees the attribute dictionary afterwards.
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
            // A search result without a path is skipped entirely; no property is changed.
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

            // Errors are logged to the debug output with time and thread id, then rethrown so a
            // partly filled object is never quietly accepted.
            try
            {
                // The first value of fSMORoleOwner is taken as the role owner's distinguished
                // name.
                if (this.Attributes.ContainsKey("fSMORoleOwner"))
                    this.FSMORoleOwner = this.Attributes["fSMORoleOwner"][0].ToString();

                // Valid only when the object category starts with the DMD relative name, compared
                // without regard to case; a blank category is never valid.
                this.IsValid = !string.IsNullOrWhiteSpace(this.ObjectCategory) && this.ObjectCategory.StartsWith("CN=DMD,", StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), ex.VerboseExceptionString()));
                throw;
            }
        }
    }
}
