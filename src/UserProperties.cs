using System;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Class to extend the UserGroupComputerProperties class for user accounts.
    /// </summary>
    [Serializable]
    public class UserProperties : UserGroupComputerProperties
    {
        /// <summary>
        /// The LDAP Object Category of a user.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "person";
    }
}
