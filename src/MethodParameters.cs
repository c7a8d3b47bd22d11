/*
 * Holds the inputs for directory operations in one mutable object that a caller fills in before
 * passing it on. Each property is a plain get/set pair over its own private field, with no
 * validation, conversion or change notification, so whatever is assigned comes back unchanged.
 * Only the constructors set anything beyond the language defaults: PartitionScope starts at
 * LocalPartition and DestroyIntermediateResults starts at true. The string-argument constructor
 * chains to the parameterless one before it stores BaseDN, and any member left unassigned keeps
 * its default: null for strings, collections and objects, and false for flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Principal;
using System.DirectoryServices;
using static Evledex.ActiveDirectory.ADDataAccess;

namespace Evledex.ActiveDirectory
{
    public class MethodParameters
    {
        /// <summary>
        /// Each field backs exactly one property, and nothing else in the class reads or writes it,
        /// so a property and its field always hold the same value.
        /// </summary>
        private ActiveDirectoryAccessRule accessRule;
        private string attributeName;
        private string baseDN;
        private bool cacheResults;
        private string createdAccountDN;
        private bool destroyIntermediateResults;
        private DomainConfiguration domainInfo;
        private bool deleteCriticalSystemObject;
        private bool deleteChildren;
        private string destinationLocationDN;
        private bool disableCriticalSystemObject;
        private string displayName;
        private string domainDN;
        private string domainNetbiosName;
        private string emailAddress;
        /// <summary>
        /// The setter keeps the caller's dictionary instance rather than building a new one, so
        /// lookups use whatever key comparer that dictionary was created with.
        /// </summary>
        private Dictionary<string, int> existingGroupMemberDNs;
        private string filter;
        private List<string> groupMemberDNsToAdd;
        private List<string> groupMemberDNsToRemove;
        private GroupTypeFlags groupType;
        private IdentityReference identity;
        /// <summary>
        /// Nullable so that "no value" (null) stays distinct from an explicit 0; reading .Value
        /// while it is null throws InvalidOperationException.
        /// </summary>
        private Nullable<int> integerAttributeValue;
        private string objectDN;
        /// <summary>
        /// DirectoryEntry is disposable, but this class has no Dispose and never releases it, so
        /// the code that created the entry still has to dispose it.
        /// </summary>
        private DirectoryEntry objectDirectoryEntry;
        private string objectName;
        private string ouDN;
        /// <summary>
        /// Stores a reference to the caller's SecureString, so if that instance is disposed
        /// elsewhere, reading its contents through this property fails.
        /// </summary>
        private SecureString password;
        private string[] propertiesToGet;
        private PartitionScope partitionScope;
        private string samAccountName;
        private string serverNameOrAdjustedBindPath;
        private string sourceObjectDN;
        private string stringAttributeValue;
        private bool trimStringProperties;
        public ActiveDirectoryAccessRule AccessRule
        {
            set
            {
                this.accessRule = value;
            }
            get
            {
                return this.accessRule;
            }
        }
        public string AttributeName
        {
            set
            {
                this.attributeName = value;
            }
            get
            {
                return this.attributeName;
            }
        }
        public string BaseDN
        {
            set
            {
                this.baseDN = value;
            }
            get
            {
                return this.baseDN;
            }
        }
        public bool CacheResults
        {
            set
            {
                this.cacheResults = value;
            }
            get
            {
                return this.cacheResults;
            }
        }
        public string CreatedAccountDN
        {
            set
            {
                this.createdAccountDN = value;
            }
            get
            {
                return this.createdAccountDN;
            }
        }
        public bool DestroyIntermediateResults
        {
            set
            {
                this.destroyIntermediateResults = value;
            }
            get
            {
                return this.destroyIntermediateResults;
            }
        }
        public DomainConfiguration DomainInfo
        {
            set
            {
                this.domainInfo = value;
            }
            get
            {
                return this.domainInfo;
            }
        }
        public bool DeleteCriticalSystemObject
        {
            set
            {
                this.deleteCriticalSystemObject = value;
            }
            get
            {
                return this.deleteCriticalSystemObject;
            }
        }
        public bool DeleteChildren
        {
            set
            {
                this.deleteChildren = value;
            }
            get
            {
                return this.deleteChildren;
            }
        }
        public string DestinationLocationDN
        {
            set
            {
                this.destinationLocationDN = value;
            }
            get
            {
                return this.destinationLocationDN;
            }
        }
        public bool DisableCriticalSystemObject
        {
            set
            {
                this.disableCriticalSystemObject = value;
            }
            get
            {
                return this.disableCriticalSystemObject;
            }
        }
        public string DisplayName
        {
            set
            {
                this.displayName = value;
            }
            get
            {
                return this.displayName;
            }
        }
        public string DomainDN
        {
            set
            {
                this.domainDN = value;
            }
            get
            {
                return this.domainDN;
            }
        }
        public string DomainNetbiosName
        {
            set
            {
                this.domainNetbiosName = value;
            }
            get
            {
                return this.domainNetbiosName;
            }
        }
        public string EmailAddress
        {
            set
            {
                this.emailAddress = value;
            }
            get
            {
                return this.emailAddress;
            }
        }
        /// <summary>
        /// The getter returns the stored dictionary itself, so a change made through it is seen by
        /// every other holder of this object or of the same dictionary.
        /// </summary>
        public Dictionary<string, int> ExistingGroupMemberDNs
        {
            set
            {
                this.existingGroupMemberDNs = value;
            }
            get
            {
                return this.existingGroupMemberDNs;
            }
        }
        public string Filter
        {
            set
            {
                this.filter = value;
            }
            get
            {
                return this.filter;
            }
        }
        /// <summary>
        /// Both member lists are kept by reference and may be null; this class makes no check for
        /// duplicates within a list or for the same DN appearing in both the add and remove lists.
        /// </summary>
        public List<string> GroupMemberDNsToAdd
        {
            set
            {
                this.groupMemberDNsToAdd = value;
            }
            get
            {
                return this.groupMemberDNsToAdd;
            }
        }
        public List<string> GroupMemberDNsToRemove
        {
            set
            {
                this.groupMemberDNsToRemove = value;
            }
            get
            {
                return this.groupMemberDNsToRemove;
            }
        }
        public GroupTypeFlags GroupType
        {
            set
            {
                this.groupType = value;
            }
            get
            {
                return this.groupType;
            }
        }
        public IdentityReference Identity
        {
            set
            {
                this.identity = value;
            }
            get
            {
                return this.identity;
            }
        }
        public Nullable<int> IntegerAttributeValue
        {
            set
            {
                this.integerAttributeValue = value;
            }
            get
            {
                return this.integerAttributeValue;
            }
        }
        public string ObjectDN
        {
            set
            {
                this.objectDN = value;
            }
            get
            {
                return this.objectDN;
            }
        }
        public DirectoryEntry ObjectDirectoryEntry
        {
            set
            {
                this.objectDirectoryEntry = value;
            }
            get
            {
                return this.objectDirectoryEntry;
            }
        }
        public string ObjectName
        {
            set
            {
                this.objectName = value;
            }
            get
            {
                return this.objectName;
            }
        }
        public string OUDN
        {
            set
            {
                this.ouDN = value;
            }
            get
            {
                return this.ouDN;
            }
        }
        public SecureString Password
        {
            set
            {
                this.password = value;
            }
            get
            {
                return this.password;
            }
        }
        /// <summary>
        /// The array is stored as given, so later writes to its elements by the caller show up
        /// through this property, and an empty array and null remain different values.
        /// </summary>
        public string[] PropertiesToGet
        {
            set
            {
                this.propertiesToGet = value;
            }
            get
            {
                return this.propertiesToGet;
            }
        }
        /// <summary>
        /// The property has the same name as its type; C# resolves PartitionScope.LocalPartition in
        /// the constructor to the enum member, because a member whose name matches its type may be
        /// used that way.
        /// </summary>
        public PartitionScope PartitionScope
        {
            set
            {
                this.partitionScope = value;
            }
            get
            {
                return this.partitionScope;
            }
        }
        public string SamAccountName
        {
            set
            {
                this.samAccountName = value;
            }
            get
            {
                return this.samAccountName;
            }
        }
        public string ServerNameOrAdjustedBindPath
        {
            set
            {
                this.serverNameOrAdjustedBindPath = value;
            }
            get
            {
                return this.serverNameOrAdjustedBindPath;
            }
        }
        public string SourceObjectDN
        {
            set
            {
                this.sourceObjectDN = value;
            }
            get
            {
                return this.sourceObjectDN;
            }
        }
        public string StringAttributeValue
        {
            set
            {
                this.stringAttributeValue = value;
            }
            get
            {
                return this.stringAttributeValue;
            }
        }
        public bool TrimStringProperties
        {
            set
            {
                this.trimStringProperties = value;
            }
            get
            {
                return this.trimStringProperties;
            }
        }
        /// <summary>
        /// Goes through the property setters; because those only store the value, the result is the
        /// same as writing the fields directly.
        /// </summary>
        public MethodParameters()
        {
            // Replaces the enum's zero default, so a new instance reports LocalPartition unless
            // the caller sets another scope.
            this.PartitionScope = PartitionScope.LocalPartition;
            // This is the only flag that starts true, while every other boolean starts false, so a
            // caller who wants intermediate results kept must set this to false explicitly.
            this.DestroyIntermediateResults = true;
        }
        /// <summary>
        /// this() runs before this body, so the PartitionScope and DestroyIntermediateResults
        /// defaults are already in place when BaseDN is stored.
        /// </summary>
        public MethodParameters(string baseDN) : this()
        {
            // The argument is stored without a null or format check; passing null gives the same
            // BaseDN as the parameterless constructor.
            this.BaseDN = baseDN;
        }
    }
}
