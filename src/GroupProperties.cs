using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Class to extend the UserGroupComputerProperties class with the properties of a group.
    /// </summary>
    [Serializable]
    public class GroupProperties : UserGroupComputerProperties
    {
        /// <summary>
        /// The LDAP Object Category of a group.
        /// </summary>
        public static readonly string ObjectCategoryShortName = "group";

        /// <summary>
        /// Scope and kind of the group, from the "groupType" attribute.
        /// </summary>
        public ADDataAccess.GroupTypeFlags GroupType { get; private set; }

        /// <summary>
        /// The group's member DNs (key) as GetGroupMemberDNs() read them last.
        /// </summary>
        public Dictionary<string, int> Member { get; private set; }

        public GroupProperties()
        {
            Member = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Reads the group's direct member DNs into Member.
        /// </summary>
        /// <returns>True when the group has members.</returns>
        public bool GetGroupMemberDNs()
        {
            Member = new GroupMethods().GetGroupMemberDNs(DN);
            return Member.Count > 0;
        }

        protected override void ProcessResults()
        {
            base.ProcessResults();

            try
            {
                // groupType is a signed 32-bit value; the security bit makes it negative.
                if (Attributes.ContainsKey("groupType")) GroupType = (ADDataAccess.GroupTypeFlags)(uint)Convert.ToInt32(Attributes["groupType"][0]);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), ex.VerboseExceptionString()));
                throw;
            }
        }
    }
}
