// Stands in for System.DirectoryServices' ActiveDirectorySecurity, ActiveDirectoryAccessRule and
// ActiveDirectoryRights (Windows) on Mono, over System.Security.AccessControl's DirectoryObjectSecurity.
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
    /// <summary>Access rights on directory objects.</summary>
    [Flags]
    public enum ActiveDirectoryRights
    {
        /// <summary>Create children.</summary>
        CreateChild = 0x1,
        /// <summary>Delete children.</summary>
        DeleteChild = 0x2,
        /// <summary>List children.</summary>
        ListChildren = 0x4,
        /// <summary>Validated write.</summary>
        Self = 0x8,
        /// <summary>Read properties.</summary>
        ReadProperty = 0x10,
        /// <summary>Write properties.</summary>
        WriteProperty = 0x20,
        /// <summary>Delete a subtree.</summary>
        DeleteTree = 0x40,
        /// <summary>List the object.</summary>
        ListObject = 0x80,
        /// <summary>Extended right.</summary>
        ExtendedRight = 0x100,
        /// <summary>Delete the object.</summary>
        Delete = 0x10000,
        /// <summary>Read the security descriptor.</summary>
        ReadControl = 0x20000,
        /// <summary>List children and read control.</summary>
        GenericExecute = 0x20004,
        /// <summary>Write properties, validated write, read control.</summary>
        GenericWrite = 0x20028,
        /// <summary>List, read properties, list object, read control.</summary>
        GenericRead = 0x20094,
        /// <summary>Change the DACL.</summary>
        WriteDacl = 0x40000,
        /// <summary>Change the owner.</summary>
        WriteOwner = 0x80000,
        /// <summary>All standard and directory rights.</summary>
        GenericAll = 0xF01FF,
        /// <summary>Synchronize.</summary>
        Synchronize = 0x100000,
        /// <summary>Access the SACL.</summary>
        AccessSystemSecurity = 0x1000000
    }

    /// <summary>The security descriptor of a directory object.</summary>
    public class ActiveDirectorySecurity : DirectoryObjectSecurity
    {
        /// <summary>An empty security descriptor.</summary>
        public ActiveDirectorySecurity()
        {
        }

        /// <summary>The type of the rights enumeration.</summary>
        public override Type AccessRightType
        {
            get { return typeof(ActiveDirectoryRights); }
        }

        /// <summary>The type of the access rules.</summary>
        public override Type AccessRuleType
        {
            get { return typeof(ActiveDirectoryAccessRule); }
        }

        /// <summary>The type of the audit rules.</summary>
        public override Type AuditRuleType
        {
            get { return typeof(ObjectAuditRule); }
        }

        /// <summary>Makes an access rule from an ACE without object type.</summary>
        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            return AccessRuleFactory(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, type, Guid.Empty, Guid.Empty);
        }

        /// <summary>Makes an access rule from an ACE.</summary>
        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type, Guid objectType, Guid inheritedObjectType)
        {
            return new ActiveDirectoryAccessRule(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type);
        }

        /// <summary>Audit rules are not read by this stand-in.</summary>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            throw new NotSupportedException();
        }

        /// <summary>Audit rules are not read by this stand-in.</summary>
        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags, Guid objectType, Guid inheritedObjectType)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>An access rule of a directory object's security descriptor.</summary>
    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid objectType, Guid inheritedObjectType, AccessControlType type)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type)
        {
        }

        /// <summary>The rights the rule grants or denies.</summary>
        public ActiveDirectoryRights ActiveDirectoryRights
        {
            get { return (ActiveDirectoryRights)AccessMask; }
        }
    }
}
