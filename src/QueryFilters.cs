/*
 * Holds ready-made LDAP filter strings for common directory queries, set when an instance is
 * constructed.
 */
namespace Evledex.ActiveDirectory
{
    public class QueryFilters
    {
        /// <summary>
        /// The OID is the LDAP bitwise-AND matching rule, so these filters match accounts whose
        /// userAccountControl has the given bit set, whatever the other bits are.
        /// </summary>
        public readonly string AccountLockedOut = "(&(objectCategory=person)(objectClass=user)(userAccountControl:1.2.840.113556.1.4.803:=16))";
        /// <summary>
        /// These two embed the ADDataAccess flag values as wildcard substrings of CN and have no
        /// enclosing parentheses.
        /// </summary>
        public readonly string ConflictFlagObjects = $"CN=*{ADDataAccess.ConflictFlag}*";
        public readonly string DeletedObjects = $"CN=*{ADDataAccess.TombstoneFlag}*";
        public readonly string DisabledAccounts = "(&(objectCategory=person)(objectClass=user)(userAccountControl:1.2.840.113556.1.4.803:=2))";
        public readonly string DomainControllers = "(&(objectCategory=computer)(primaryGroupId=516))";
        public readonly string ExchangeMailboxHolder = "(&(homeMDB=*)(mailNickname=*))";
        public readonly string GlobalCatalogServers = "(&(objectCategory=nTDSDSA)(options:1.2.840.113556.1.4.803:=1))";
        public readonly string MustChangePassword = "(&(objectCategory=person)(objectClass=user)(pwdLastSet=0))";
        public readonly string PasswordNeverExpires = "(&(objectCategory=person)(objectClass=user)(userAccountControl:1.2.840.113556.1.4.803:=65536))";
        public readonly string SecurityGroupFilter;
        public readonly string SmartCardRequiredAccounts = "(&(objectCategory=person)(objectClass=user)(userAccountControl:1.2.840.113556.1.4.803:=262144))";
        public readonly string UserAccounts = "(&(objectCategory=person)(objectClass=user))";


        /// <summary>
        /// Matches groups whose groupType equals any one of four exact values; the interpolated
        /// negatives print as signed decimals, e.g. groupType=-2147483643.
        /// </summary>
        public QueryFilters() => SecurityGroupFilter = $"(&(objectCategory=group)(|(groupType={-2147483643})(groupType={-2147483644})(groupType={-2147483646})(groupType={-2147483640})))";
    }
}
