using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Represents a specific servers ADO properties.
    /// </summary>
    [Serializable]
    public class SiteServer : ADBaseObjectProperties
    {
        /// <summary>
        /// The list of attributes to retrieve for the server object.
        /// </summary>
        public static readonly string[] AttributesToGet;

        /// <summary>
        /// Storage variable for the NTDS Settings object.
        /// </summary>
        private NTDSSettingsProperties ntdsSettings;

        /// <summary>
        /// The Object Category value for the Site Server object.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "server";

        /// <summary>
        /// Initializes static members of the <see cref="SiteServer" /> class.
        /// </summary>
        static SiteServer()
        {
            // The list is built once per type and merged with the base class attributes, so
            // AttributesToGet always holds this class's three names first and then every base
            // name.
            var attributes = new List<string>();

            // add server specific attributes from this class
            attributes.AddRange(new string[] { "cn", "dnsHostName", "serverReference" });

            // get the attributes from the base class
            attributes.AddRange(ADBaseObjectProperties.AttributesToGet);

            // Fixed here as an array; later changes to the base class array after this point are
            // not picked up.
            AttributesToGet = attributes.ToArray();
            attributes = null;
        }

        /// <summary>
        /// Gets or sets the Fully Qualified DNS Host Name of the Server instance object.
        /// </summary>
        public string DnsHostName { get; private set; }

        /// <summary>
        /// Gets or sets the instance type of the Server instance object.
        /// </summary>
        public ADDataAccess.InstanceTypeFlags InstanceType { get; private set; }

        /// <summary>
        /// Gets the properties of the NTDS Settings object for the server.
        /// </summary>
        /// <returns>
        /// The properties of the the NTDS Settings object for the server, or NULL if not found.
        /// </returns>
        public NTDSSettingsProperties NTDSSettings
        {
            // Loaded on first read and cached. When the lookup finds nothing, the field stays null
            // and each later read searches again.
            get
            {
                // if the variable is null, retrieve based on the server's configuration
                if (this.ntdsSettings == null)
                {
                    // only retrieve attributes defined in the NTDS Settings object's properties class
                    GetNTDSSettings();
                }

                return this.ntdsSettings;
            }
        }

        /// <summary>
        /// Gets or sets the server reference that contains the distinguished name of a class object.
        /// </summary>
        public string ServerReference { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SiteServer" /> class.
        /// </summary>
        public SiteServer()
        {
            // set class variables
            this.DnsHostName = string.Empty;
            // Both strings start empty so neither is null when its attribute is missing.
            this.ServerReference = string.Empty;
        }

        /// <summary>
        /// Retrieve object information from a <see cref="System.DirectoryServices.DirectoryEntry" />
        /// result.
        /// </summary>
        /// <param name="directoryEntry">The result from a DirectoryEntry object.</param>
        /// <returns>Data from the DirectoryEntry object based on the specified type.</returns>
        public override void GetLdapProperties(DirectoryEntry directoryEntry)
        {
            // A null entry leaves the defaults in place.
            if (directoryEntry == null)
                return;

            // call base to populate shared attributes
            base.GetLdapProperties(directoryEntry);

            // call to process results
            ProcessResults();

            // Attributes are cleared only when the caller is not a same-named method, so a derived
            // override calling base keeps them.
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
            // A result with a blank path is skipped without reading anything.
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
        /// Retrieve object information from an LDIF text file based on the specified result type.
        /// </summary>
        /// <param name="ldifOutput">The result from an LDIF text file.</param>
        /// <returns>Data from the LDIF text file based on the specified type.</returns>
        public override void GetLdapProperties(List<string> ldifOutput)
        {
            // A null list returns at once; an empty list is still passed to the base class.
            if (ldifOutput == null)
                return;

            // call base to populate shared attributes
            base.GetLdapProperties(ldifOutput);

            // call to process results
            ProcessResults();

            // The same rule as the other overloads: Attributes survive only for a caller that is a
            // same-named override.
            var st = new StackTrace();

            // StackFrame 0 = current method, StackFrame 1 = parent method
            if (st != null && !string.Equals(st.GetFrames()[1].GetMethod().Name, st.GetFrames()[0].GetMethod().Name))
                this.Attributes = null;
        }

        /// <summary>
        /// Get the NTDS settings specific to the directory server.
        /// </summary>
        /// <returns>Any NTDS Site Settings properties from Active Directory.</returns>
        public void GetNTDSSettings()
        {
            // only retrieve attributes defined in the NTDS Settings object's properties class
            var results = Evledex.ActiveDirectory.ADDataAccess.GetADObjectProperties<NTDSSettingsProperties>(this.DN, NTDSSettingsProperties.AttributesToGet, null, ADDataAccess.PartitionScope.LocalPartition);

            // assign the first result returned
            this.ntdsSettings = results.FirstOrDefault<NTDSSettingsProperties>();
        }

        /// <summary>
        /// Iterate over LDAP attributes retrieved and populate local variables.
        /// </summary>
        protected override void ProcessResults()
        {
            // call base to process shared attributes
            base.ProcessResults();

            // Errors are logged to the debug output and rethrown unchanged.
            try
            {
                // Reads dNSHostName, the key spelled with a capital N; this is a different
                // spelling from the dnsHostName in the request list, and the lookup matches only
                // if the dictionary key has exactly this form.
                if (this.Attributes.ContainsKey("dNSHostName"))
                    this.DnsHostName = this.Attributes["dNSHostName"][0].ToString();

                // The raw integer is cast to the flags enum, so combined bits print as a list of
                // flag names and unknown bits stay as a number.
                if (this.Attributes.ContainsKey("instanceType"))
                    this.InstanceType = (ADDataAccess.InstanceTypeFlags)Convert.ToInt32(this.Attributes["instanceType"][0]);

                if (this.Attributes.ContainsKey("serverReference"))
                    this.ServerReference = this.Attributes["serverReference"][0].ToString();
                
                // Valid only when the category starts with the Server relative name, ignoring
                // case; a blank category never counts.
                this.IsValid = !string.IsNullOrWhiteSpace(this.ObjectCategory) && this.ObjectCategory.StartsWith("CN=Server,", StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), ex.VerboseExceptionString()));
                throw;
            }
        }

        /// <summary>
        /// Return a formatted string of the server properties as a string value.
        /// </summary>
        /// <returns>A formatted string of the server properties.</returns>
        public string ToFormattedString()
        {
            // One line per property, each starting with a space so the block indents under a
            // caller's heading.
            var msgSb = new StringBuilder();
            msgSb.AppendLine(string.Format(" Server DN: {0}", this.DN));
            msgSb.AppendLine(string.Format(" Server DNS HostName: {0}", this.DnsHostName));
            msgSb.AppendLine(string.Format(" Server Instance Type: {0}", this.InstanceType.ToString()));
            msgSb.AppendLine(string.Format(" Server Naming Context DN: {0}", this.ServerReference));

            return msgSb.ToString();
        }
    }
}
