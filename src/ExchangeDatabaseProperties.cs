using System;
using System.DirectoryServices;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Typed view of a mail database object, with its owning server and version.
    /// </summary>
    [Serializable]
    public class ExchangeDatabaseProperties : ADBaseObjectProperties
    {
        // Gets the display name of a database.
        public string AdminDisplayName { get; private set; }
        // Gets the address attribute used to determine the database's ship path from outside the local routing group.
        public string LegacyExchangeDN { get; private set; }
        // Gets whether Exchange requires that deleted database files be restored or allows the database files to be deleted.
        public Int32 DeletedItemFlags { get; private set; }
        /// <summary>
        /// MSExchVersion defaults to 0, so this is also true when the msExchVersion attribute is
        /// absent.
        /// </summary>
        public bool IsExchange2003 { get { return this.MSExchVersion == 0; } }
        public bool IsExchange2007 { get { return this.MSExchVersion == 4535486012416; } }
        public bool IsExchange2010 { get { return this.MSExchVersion == 44220983382016; } }
        // Gets the database's cluster name and database name.
        public string MSExchMasterServerOrAvailabilityGroup { get; private set; }
        // Gets the Exchange server that owns the database.
        public string MSExchOwningServer { get; private set; }
        // Gets the Exchange versions number of the database.
        public Int64 MSExchVersion { get; private set; }

        public static readonly string ObjectCategoryShortName = "msExchPrivateMDB";

        /// <summary>
        /// Text properties start empty, so absent attributes never read as null.
        /// </summary>
        public ExchangeDatabaseProperties()
        {
            AdminDisplayName = string.Empty;
            LegacyExchangeDN = string.Empty;            
            MSExchMasterServerOrAvailabilityGroup = string.Empty;
            MSExchOwningServer = string.Empty;
        }

        /// <summary>
        /// Attributes is cleared after processing unless the caller is another GetLdapProperties.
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
            // The base class must fill Attributes and ObjectCategory before the reads below.
            base.ProcessResults();
            try
            {
                // Only the first value is taken. A missing attribute keeps its default.
                if (Attributes.ContainsKey("adminDisplayName")) AdminDisplayName = Attributes["adminDisplayName"][0].ToString();

                if (Attributes.ContainsKey("legacyExchangeDN")) LegacyExchangeDN = Attributes["legacyExchangeDN"][0].ToString();

                if (Attributes.ContainsKey("deletedItemFlags")) DeletedItemFlags = Convert.ToInt32(Attributes["deletedItemFlags"][0]);

                if (Attributes.ContainsKey("msExchMasterServerOrAvailabilityGroup")) MSExchMasterServerOrAvailabilityGroup = Attributes["msExchMasterServerOrAvailabilityGroup"][0].ToString();

                if (Attributes.ContainsKey("msExchOwningServer")) MSExchOwningServer = Attributes["msExchOwningServer"][0].ToString();

                if (Attributes.ContainsKey("msExchVersion")) MSExchVersion = Convert.ToInt64(Attributes["msExchVersion"][0]);

                // Reached only when every conversion above succeeded. Failures are logged and
                // rethrown.
                IsValid = (!string.IsNullOrWhiteSpace(ObjectCategory) && ObjectCategory.StartsWith("CN=ms-Exch-Private-MDB,", StringComparison.CurrentCultureIgnoreCase));
            }

            catch (Exception x)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), x.VerboseExceptionString()));

                throw;
            }
        }
    }
}
