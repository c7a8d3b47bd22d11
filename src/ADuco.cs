/*
 * Declares read-only and read-write property contracts for directory object data. The groups are
 * account state and timestamps, Exchange recipient, distribution-list, extension and mailbox
 * attributes, group-policy links, postal location and telephone numbers. Only IADUserComputer and
 * the ExchangeActiveSyncDevices property have setters, so implementers are free to fill the other
 * members however they choose, as long as they expose them through getters. Multi-valued directory
 * attributes are typed as List<string> and single-valued ones as string, int, bool or DateTime.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security;


namespace Evledex.ActiveDirectory
{
  /// <summary>
  /// Every member here is read-write except IsAccountDisabled, so callers can both populate and
  /// read account state through this one contract.
  /// </summary>
  public interface IADUserComputer
  {
    /// <summary>
    /// The timestamp properties are nullable, so an implementer can report an attribute that has no
    /// value as null instead of a placeholder date.
    /// </summary>
    DateTime? AccountExpires { get; set; }
    DateTime? BadPasswordTime { get; set; }
    DateTime? LastLogon { get; set; }
    DateTime? LastLogonTimeStamp { get; set; }
    DateTime? PwdLastSet { get; set; }
    /// <summary>
    /// Typed as the same flags enum that UserAccountMethods combines and clears with bitwise
    /// operators, so individual bits can be tested with HasFlag or masks.
    /// </summary>
    ADDataAccess.UserAccountControlFlags UserAccountControl { get; set; }

    int PrimaryGroupID { get; set; }
    /// <summary>
    /// Unlike the timestamps above, LastActivity is not nullable, so implementers must supply some
    /// DateTime even when no activity is recorded.
    /// </summary>
    DateTime LastActivity { get; set; }
    List<string> ServicePrincipalName { get; set; }
    List<string> MSDSAllowedToDelegateTo { get; set; }
    ADDataAccess.SupportedEncryptionTypeFlags MSDSSupportedEncryptionTypes { get; set; }

    /// <summary>
    /// Read-only through this interface, so it cannot be set independently of the other account
    /// properties.
    /// </summary>
    bool IsAccountDisabled { get; }

  } // public interface IADUserComputer

  /// <summary>
  /// All members are getters only; implementers populate them internally and callers only read
  /// them.
  /// </summary>
  public interface IExchangeBaseAttributes
  {
    string AltRecipient { get; }
    string LegacyExchangeDN { get; }
    string MailNickname { get; }
    string MapiRecipient { get; }
    bool MSExchHideFromAddressLists { get; }
    /// <summary>
    /// Uses the System.DirectoryServices access-rule and security types, so callers can inspect
    /// mailbox permissions with the standard ActiveDirectorySecurity API.
    /// </summary>
    List<ActiveDirectoryAccessRule> MSExchMailboxExplicitAccessRules { get; }
    ActiveDirectorySecurity MSExchMailboxSecurityDescriptor { get; }
    List<string> ProxyAddresses { get; }
    /// <summary>
    /// Exposes the same proxy addresses as one string alongside the list form above, for callers
    /// that need a single value.
    /// </summary>
    string ProxyAddressesDelimited { get; }
    string ShowInAddressBook { get; }
    string TargetAddress { get; }
  } // public interface IExchangeBaseAttributes

  public interface IExchangeDistributionListAttributes
  {
    List<string> AuthOrig { get; }
    List<string> DLMemRejectPerms { get; }
    List<string> DLMemSubmitPerms { get; }
    string MSExchExpansionServerName { get; }
    List<string> MSExchRequireAuthToSendTo { get; }
    List<string> UnAuthOrig { get; }
  } // public interface IExchangeDistributionListAttributes

  /// <summary>
  /// Numbered attributes 16 through 45 are single-valued strings, while the five custom attributes
  /// at the end are multi-valued lists.
  /// </summary>
  public interface IExchangeExtensionAttributes
  {
    string MSExchExtensionAttribute16 { get; }
    string MSExchExtensionAttribute17 { get; }
    string MSExchExtensionAttribute18 { get; }
    string MSExchExtensionAttribute19 { get; }
    string MSExchExtensionAttribute20 { get; }
    string MSExchExtensionAttribute21 { get; }
    string MSExchExtensionAttribute22 { get; }
    string MSExchExtensionAttribute23 { get; }
    string MSExchExtensionAttribute24 { get; }
    string MSExchExtensionAttribute25 { get; }
    string MSExchExtensionAttribute26 { get; }
    string MSExchExtensionAttribute27 { get; }
    string MSExchExtensionAttribute28 { get; }
    string MSExchExtensionAttribute29 { get; }
    string MSExchExtensionAttribute30 { get; }
    string MSExchExtensionAttribute31 { get; }
    string MSExchExtensionAttribute32 { get; }
    string MSExchExtensionAttribute33 { get; }
    string MSExchExtensionAttribute34 { get; }
    string MSExchExtensionAttribute35 { get; }
    string MSExchExtensionAttribute36 { get; }
    string MSExchExtensionAttribute37 { get; }
    string MSExchExtensionAttribute38 { get; }
    string MSExchExtensionAttribute39 { get; }
    string MSExchExtensionAttribute40 { get; }
    string MSExchExtensionAttribute41 { get; }
    string MSExchExtensionAttribute42 { get; }
    string MSExchExtensionAttribute43 {get; }
    string MSExchExtensionAttribute44 { get; }
    string MSExchExtensionAttribute45 { get; }
    List<string> MSExchExtensionCustomAttribute1 { get; }
    List<string> MSExchExtensionCustomAttribute2 { get; }
    List<string> MSExchExtensionCustomAttribute3 { get; }
    List<string> MSExchExtensionCustomAttribute4 { get; }
    List<string> MSExchExtensionCustomAttribute5 { get; }
  } // public interface IExchangeExtensionAttributes

  /// <summary>
  /// Quota and limit values are plain int and MSExchLitigationHoldDate is a non-nullable DateTime,
  /// so an absent attribute cannot be reported as null through this contract.
  /// </summary>
  public interface IExchangeMailboxAttributes
  {
    string HomeMDB { get; }
    string HomeMTA { get; }
    int MDBOverHardQuotaLimit { get; }
    int MDBOverQuotaLimit { get; }
    int MDBStorageQuota { get; }
    int MDBUnreadLimit { get; }
    bool MDBUseDefaults { get; }
    string MSExchHomeServerName { get; }
    DateTime MSExchLitigationHoldDate { get; }
    string MSExchLitigationHoldOwner { get; }
    ADDataAccess.MSExchangeOMAWirelessEnableFlags MSExchOmaAdminWirelessEnable { get; } // Enabled Disabled
    List<string> MSExchOmaAdminExtendedSettings { get; }
    List<string> ProtocolSettings { get; }

    /// <summary>
    /// The only member in this interface with a setter, so device information can be assigned after
    /// the other mailbox attributes are read.
    /// </summary>
    ExchangeActiveSyncDevicesProperties ExchangeActiveSyncDevices { get; set; }
  } // public interface IExchangeMailboxAttributes

  /// <summary>
  /// Both group-policy values are kept as raw strings.
  /// </summary>
  public interface IGroupPolicyAttributes
  {
    string GPLink { get; }
    string GPOptions { get; }
  } // public interface IGroupPolicyAttributes

  /// <summary>
  /// State and country are exposed as abbreviations rather than full names.
  /// </summary>
  public interface ILocationAttributes
  {
    string PhysicalDeliveryOfficeName { get; }
    string Street { get; }
    string City { get; }
    string StateAbbreviation { get; }
    string PostalCode { get; }
    string CountryAbbrevation { get; }
  } // public interface ILocationAttributes

  /// <summary>
  /// Each phone type has a primary value and, for most types, an Other counterpart, all as plain
  /// strings.
  /// </summary>
  public interface ITelephoheAttributes
  {
    string HomePhone { get; }
    string OtherHomePhone { get; }
    string IpPhone { get; }
    string OtherIpPhone { get; }
    string Mobile { get; }
    string OtherMobile { get; }
    string PrimaryInternationalISDNNumber { get; }
    string Pager { get; }
    string OtherPager { get; }
    string TelephoneNumber { get; }
    string OtherTelephone { get; }
  } // public interface ITelephoheAttributes
} // namespace Evledex.ActiveDirectory
