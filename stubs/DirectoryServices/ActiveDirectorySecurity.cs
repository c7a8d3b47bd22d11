// Stands in for System.DirectoryServices' ActiveDirectorySecurity and ActiveDirectoryAccessRule
// (Windows) on Mono, over System.Security.AccessControl's DirectoryObjectSecurity.
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
    /// <summary>The security descriptor of a directory object.</summary>
    public class ActiveDirectorySecurity : DirectoryObjectSecurity
    {
        /// <summary>An empty security descriptor.</summary>
        public ActiveDirectorySecurity()
        {
        }

        /// <summary>The type of the rights (a plain access mask here).</summary>
        public override Type AccessRightType
        {
            get { return typeof(int); }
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
    }

    /// <summary>An access rule of a directory object's security descriptor.</summary>
    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid objectType, Guid inheritedObjectType, AccessControlType type)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type)
        {
        }
    }
}
