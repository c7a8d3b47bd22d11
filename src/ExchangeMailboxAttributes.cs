using System;
using System.Collections.Generic;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Exchage 2007 mailbox attributes
    /// </summary>
    [Serializable]
    public class ExchangeMailboxAttributes : IExchangeMailboxAttributes
    {
        /// <summary>
        /// Names of the directory attributes to request for this class. ProcessResults reads its
        /// values by name.
        /// </summary>
        public static readonly string[] AttributesToGet = { "homeMDB", "homeMTA", "mdbOverHardQuotaLimit", "mdbOverQuotaLimit", "mdbStorageQuota", "mdbUnreadLimit", "mdbUseDefaults", "msExchHomeServerName", "msExchLitigationHoldDate", "msExchLitigationHoldOwner", "msExchOmaAdminExtendedSettings", "msExchOmaAdminWirelessEnable", "protocolSettings", "exchangeActiveSyncDevices" };

        private string homeMDB; // homeMDB
        private string homeMTA; // homeMTA
        /// <summary>
        /// Quota fields are not set in the constructor. They stay 0 unless a value is read.
        /// </summary>
        private int mdbOverHardQuotaLimit; // mdbOverHardQuotaLimit
        private int mdbOverQuotaLimit; // mdbOverQuotaLimit
        private int mdbStorageQuota; // mdbStorageQuota
        private int mdbUnreadLimit; // mdbUnreadLimit
        private bool mdbUseDefaults; // mdbUseDefaults
        private string msExchHomeServerName; // msExchHomeServerName
        /// <summary>
        /// This keeps its default, DateTime.MinValue, when the attribute is absent.
        /// </summary>
        private DateTime msExchLitigationHoldDate;
        private string msExchLitigationHoldOwner;
        private List<string> msExchOmaAdminExtendedSettings; // msExchOmaAdminExtendedSettings
        private ADDataAccess.MSExchangeOMAWirelessEnableFlags msExchOmaAdminWirelessEnable; // msExchOmaAdminWirelessEnable
        /// <summary>
        /// This stays null until ProcessResults assigns it.
        /// </summary>
        private List<string> protocolSettings; // protocolsettings
        /// <summary>
        /// This is filled only through the public setter, never by ProcessResults.
        /// </summary>
        private ExchangeActiveSyncDevicesProperties exchangeActiveSyncDevices; // Exchange AS Devices and filtering settings

        /// <summary>
        /// Property HomeMDB = AD attribute "homeMDB"
        /// </summary>
        public string HomeMDB { get { return this.homeMDB; } }

        /// <summary>
        /// Property HomeMTA = AD attribute "homeMTA"
        /// </summary>
        public string HomeMTA { get { return this.homeMTA; } }

        /// <summary>
        /// Property MDBOverHardQuotaLimit = AD attribute "mdbOverHardQuotaLimit"
        /// </summary>
        public int MDBOverHardQuotaLimit { get { return this.mdbOverHardQuotaLimit; } }

        /// <summary>
        /// Property MDBOverQuotaLimit = AD attribute "mdbOverQuotaLimit"
        /// </summary>
        public int MDBOverQuotaLimit { get { return this.mdbOverQuotaLimit; } }

        /// <summary>
        /// Property MDBStorageQuota = AD attribute "mdbStorageQuota"
        /// </summary>
        public int MDBStorageQuota { get { return this.mdbStorageQuota; } }

        /// <summary>
        /// Property MDBUnreadLimit = AD attribute "mdbUnreadLimit"
        /// </summary>
        public int MDBUnreadLimit { get { return this.mdbUnreadLimit; } }

        /// <summary>
        /// Property MDBUseDefaults = AD attribute "mdbUseDefaults"
        /// </summary>
        public bool MDBUseDefaults { get { return this.mdbUseDefaults; } }

        /// <summary>
        /// Property MSExchHomeServerName = AD attribute "msExchHomeServerName"
        /// </summary>
        public string MSExchHomeServerName { get { return this.msExchHomeServerName; } }

        /// <summary>
        /// Property MSExchLitigationHoldDate = AD attribute "msExchLitigationHoldDate"
        /// </summary>
        public DateTime MSExchLitigationHoldDate { get { return this.msExchLitigationHoldDate; } }

        /// <summary>
        /// Property MSExchLitigationHoldOwner = AD attribute "msExchLitigationHoldOwner"
        /// </summary>
        public string MSExchLitigationHoldOwner { get { return this.msExchLitigationHoldOwner; } }

        /// <summary>
        /// Property MSExchOmaAdminExtendedSettings = AD attribute "msExchOmaAdminExtendedSettings"
        /// </summary>
        public List<string> MSExchOmaAdminExtendedSettings { get { return this.msExchOmaAdminExtendedSettings; } }

        /// <summary>
        /// Property MSExchOmaAdminWirelessEnable = AD attribute "msExchOmaAdminWirelessEnable"
        /// </summary>
        public ADDataAccess.MSExchangeOMAWirelessEnableFlags MSExchOmaAdminWirelessEnable { get { return this.msExchOmaAdminWirelessEnable; } }

        /// <summary>
        /// Property ProtocolSettings = AD attribute "protocolSettings"
        /// </summary>
        public List<string> ProtocolSettings { get { return this.protocolSettings; } }

        /// <summary>
        /// Property ExchangeActiveSyncDevices = AD attribute "exchangeActiveSyncDevices"
        /// </summary>
        public ExchangeActiveSyncDevicesProperties ExchangeActiveSyncDevices
        {
            get { return this.exchangeActiveSyncDevices; }
            set { this.exchangeActiveSyncDevices = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ExchangeMailboxAttributes()
        {
            // The empty defaults mean callers get "" rather than null for these strings.
            this.homeMDB = String.Empty;
            this.homeMTA = String.Empty;
            this.msExchHomeServerName = String.Empty;
            // Disabled is the default when the attribute is absent.
            this.msExchOmaAdminWirelessEnable = ADDataAccess.MSExchangeOMAWirelessEnableFlags.Disabled;
            this.msExchOmaAdminExtendedSettings = new List<string>();
            this.msExchLitigationHoldOwner = String.Empty;
        }

        /// <summary>
        /// Function that processes and sets the class variables from results
        /// </summary>
        public void ProcessResults(Dictionary<string, object[]> attributes)
        {
            if (attributes.ContainsKey("homeMDB"))
                this.homeMDB = attributes["homeMDB"][0].ToString(); // homeMDB
            if (attributes.ContainsKey("homeMTA"))
                this.homeMTA = attributes["homeMTA"][0].ToString(); // homeMTA
            // Convert.ToInt32 throws if the value is not numeric or does not fit in 32 bits.
            if (attributes.ContainsKey("MDBOverHardQuotaLimit"))
                this.mdbOverHardQuotaLimit = Convert.ToInt32(attributes["MDBOverHardQuotaLimit"][0]);
            if (attributes.ContainsKey("MDBOverQuotaLimit"))
                this.mdbOverQuotaLimit = Convert.ToInt32(attributes["MDBOverQuotaLimit"][0]);
            if (attributes.ContainsKey("MDBStorageQuota"))
                this.mdbStorageQuota = Convert.ToInt32(attributes["MDBStorageQuota"][0]);
            if (attributes.ContainsKey("MDBUnreadLimit"))
                this.mdbUnreadLimit = Convert.ToInt32(attributes["MDBUnreadLimit"][0]);
            if (attributes.ContainsKey("MDBUseDefaults"))
                this.mdbUseDefaults = Convert.ToBoolean(attributes["MDBUseDefaults"][0]);
            if (attributes.ContainsKey("msExchHomeServerName"))
                this.msExchHomeServerName = attributes["msExchHomeServerName"][0].ToString(); // msExchHomeServerName
            if (attributes.ContainsKey("msExchOmaAdminWirelessEnable"))
                this.msExchOmaAdminWirelessEnable = (ADDataAccess.MSExchangeOMAWirelessEnableFlags)Convert.ToInt32(attributes["msExchOmaAdminWirelessEnable"][0]);
            // Both lists are replaced by what the helper returns, including the empty list set in
            // the constructor.
            this.protocolSettings = ADDataAccess.GetMultiValuedAttribute<string>("protocolSettings", attributes);
            this.msExchOmaAdminExtendedSettings = ADDataAccess.GetMultiValuedAttribute<string>("msExchOmaAdminExtendedSettings", attributes);
            if (attributes.ContainsKey("msExchLitigationHoldOwner"))
                this.msExchLitigationHoldOwner = attributes["msExchLitigationHoldOwner"][0].ToString(); // msExchLitigationHoldOwner
            if (attributes.ContainsKey("msExchLitigationHoldDate"))
                DateTime.TryParse(attributes["msExchLitigationHoldDate"][0].ToString(), out this.msExchLitigationHoldDate); // msExchLitigationHoldDate
        }
    }
}
