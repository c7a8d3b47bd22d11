using System;
using System.DirectoryServices;
using System.Diagnostics;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// This class contains all the attributes for the RID Manager FSMO role.
    /// </summary>
    [Serializable]
    public class RIDManagerProperties : ADBaseObjectProperties
    {
        /// <summary>
        /// The LDAP Object Category that represents the default object for the RID Manager FSMO role.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "rIDManager";

        /// <summary>
        /// Gets or sets the distinguished name of the Active Directory Domain Services server object
        /// acting as the RID Master. Takes the form of a distinguished name for the "fSMORoleOwner"
        /// attribute. Indexed in the global catalog.
        /// </summary>
        /// <value>
        /// The distinguished name of the Active Directory Domain Services server.
        /// </value>
        public string FSMORoleOwner { get; private set; }

        /// <summary>
        /// Gets or sets the next RID pool allocation for the Active Directory Domain Services server
        /// acting as the RID Master. Takes the form of an integer value for the "rIDAvailablePool"
        /// attribute.
        /// </summary>
        /// <value>
        /// A long value representing the next RID available.
        /// </value>
        public long RIDAvailablePool { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RIDManagerProperties" /> class.
        /// </summary>
        public RIDManagerProperties()
            : base()
        {
            // Starts empty so the owner is never null; RIDAvailablePool keeps 0 until it is read.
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
            // A null entry returns before the base class runs, so no shared attributes are filled
            // either.
            if (directoryEntry == null)
                return;

            // call base to populate shared attributes
            base.GetLdapProperties(directoryEntry);

            // call to process results
            ProcessResults();

            // Attributes are dropped only when the caller is not another method of the same name,
            // which keeps them for a derived override calling base.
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
            // A search result with a blank path is ignored.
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

            // A conversion error is logged with time and thread id and rethrown.
            try
            {
                if (this.Attributes.ContainsKey("fSMORoleOwner"))
                    this.FSMORoleOwner = this.Attributes["fSMORoleOwner"][0].ToString();

                // Convert.ToInt64 takes the raw value as returned; a value that cannot convert to
                // a 64-bit integer throws and reaches the catch.
                if (this.Attributes.ContainsKey("rIDAvailablePool"))
                    this.RIDAvailablePool = Convert.ToInt64(this.Attributes["rIDAvailablePool"][0]);

                // Valid only when the category starts with the RID-Manager relative name, ignoring
                // case; an empty category always gives false.
                this.IsValid = !string.IsNullOrWhiteSpace(this.ObjectCategory) && this.ObjectCategory.StartsWith("CN=RID-Manager,", StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), ex.VerboseExceptionString()));
                throw;
            }
        }
    }
}
