using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;


namespace Evledex.ActiveDirectory
{

    public class GroupMethods
    {
        /// <summary>
        /// Create a group
        /// </summary>
        /// <param name="ouDN">New group will be created in this OU</param>
        /// <param name="samAccountName">New group's sAMAccountName</param>
        /// <param name="displayName">New group's displayName</param>
        /// <param name="groupType"></param>
        /// <returns>Newly created group properties</returns>
        public GroupProperties CreateGroup(string ouDN, string samAccountName, string displayName, ADDataAccess.GroupTypeFlags groupType)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} OU DN: {3} samAccountName: {4} DisplayName: {5} GroupType: {6}",
            DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(),
            ouDN == null ? "NULL" : ouDN, samAccountName == null ? "NULL" : samAccountName, displayName == null? "NULL" : displayName, groupType));


            // The whitespace checks run before Trim is called below, so every Trim call works on a
            // non-null value.
            if (string.IsNullOrWhiteSpace(ouDN) || string.IsNullOrWhiteSpace(samAccountName) || string.IsNullOrWhiteSpace(displayName))
            {
                throw new ApplicationException(string.Format("Parameter(s) not specified.  ouDN: {0} samAccountName: {1} displayName: {2}", (ouDN == null ? "NULL" : ouDN), (samAccountName == null ? "NULL" : samAccountName), (displayName == null ? "NULL" : displayName)));
            }


            if (IsGroupSamAccountNameValid(samAccountName) == false)
            {
                throw new System.InvalidOperationException(string.Format("samAccountName invalid: {0}", samAccountName));
            }


            var methodParameters = new MethodParameters {
                OUDN = ouDN.Trim(),
                SamAccountName = samAccountName.Trim(),
                DisplayName = displayName.Trim(),
                GroupType = groupType
            };


            // The handler receives methodParameters by reference. The lambda writes the bind path
            // it used into that object, so the handler can see which server or path was involved.
            var result = ConnectionManager.DirectoryServerHandler<MethodParameters, GroupProperties>(ref methodParameters, (x) => {

                methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath(methodParameters.OUDN, ADDataAccess.PartitionScope.LocalPartition);

                if (ADDataAccess.ObjectExists(methodParameters.ServerNameOrAdjustedBindPath) == false)
                {
                    throw new ApplicationException(string.Format("Path does not exist: {0}", methodParameters.ServerNameOrAdjustedBindPath));
                }

                using (var ouDirectoryEntry = new DirectoryEntry(methodParameters.ServerNameOrAdjustedBindPath))
                {

                    // The RDN is CN=samAccountName, so the common name always equals the
                    // sAMAccountName. The display name is stored only in displayName.
                    using (var directoryEntry = ouDirectoryEntry.Children.Add(string.Format("CN={0}", methodParameters.SamAccountName.Trim()), "group"))
                    {
                        directoryEntry.Properties["sAMAccountName"].Add(methodParameters.SamAccountName);
                        // The flags are converted to uint and then to int, so flag combinations
                        // with the high bit set, such as security groups, are stored as negative
                        // 32-bit values, as the groupType attribute expects.
                        directoryEntry.Properties["groupType"].Value = (int)((uint)methodParameters.GroupType);
                        directoryEntry.Properties["displayName"].Value = methodParameters.DisplayName;

                        directoryEntry.CommitChanges();
                        // The cache is refreshed after the commit so that GetLdapProperties reads
                        // values the server assigned, not just the three that were set here.
                        directoryEntry.RefreshCache();

                        var group = new GroupProperties();
                        group.GetLdapProperties(directoryEntry);

                        return group;
                    }

                }

            });


            return result;

        }


        /// <summary>
        /// Create a mail-enabled group
        /// </summary>
        /// <param name="ouDN">New group will be created in this OU</param>
        /// <param name="samAccountName">New group's sAMAccountName</param>
        /// <param name="displayName">New group's displayName</param>
        /// <param name="groupType"></param>
        /// <param name="emailAddress"></param>
        /// <returns>Groupt properties or NULL if group is not created or does not exist.</returns>
        public GroupProperties CreateMailEnabledGroup(string ouDN, string samAccountName, string displayName, ADDataAccess.GroupTypeFlags groupType, string emailAddress)
        {

            var result = CreateGroup(ouDN, samAccountName, displayName, groupType);

            // The group is created and committed first. If either mail update fails, the group
            // remains in the directory without its mail attributes.
            ADDataAccess.UpdateStringAttribute(result.DN, "mail", emailAddress);
            ADDataAccess.UpdateStringAttribute(result.DN, "proxyAddresses", emailAddress);

            // The group is read again so that the returned object includes the mail values written
            // after creation.
            return result.Refresh<GroupProperties>();

        }



        /// <summary>
        /// Gets groups the object is a member of.  Can be user, group, or any other object with memberOf attribute.
        /// </summary>
        /// <param name="objectDN">Object to search for.</param>
        /// <returns>List with all the groups the object is a direct member of.  If no results returned, list will be empty</returns>
        public List<string> GetMemberOf(string objectDN)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), objectDN));


            if (string.IsNullOrWhiteSpace(objectDN))
            {
                throw new ApplicationException("Parameter not specified:  dn");
            }


            var methodParameters = new MethodParameters {
                ObjectDN = ADDataAccess.GetDNFromLdapDN(objectDN.Trim()),
                DomainDN = ADDataAccess.GetDomainDNFromDN(ADDataAccess.GetDNFromLdapDN(objectDN.Trim()))
            };

            var result = ConnectionManager.DirectoryServerHandler<MethodParameters, List<string>>(ref methodParameters, (x) => {

                methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath(methodParameters.ObjectDN, ADDataAccess.PartitionScope.LocalPartition);

                if (ADDataAccess.ObjectExists(methodParameters.ServerNameOrAdjustedBindPath) == false)
                {
                    throw new ApplicationException(string.Format("Path does not exist: {0}", methodParameters.ServerNameOrAdjustedBindPath));
                }

                var groupDNs = new List<string>();

                var filter = string.Format("distinguishedName={0}", ADDataAccess.ADSearchFilterEncode(methodParameters.ObjectDN));
                const string PropertyToGet = "memberOf";  // https://msdn.microsoft.com/en-us/library/ms677099(v=vs.85).aspx

                var searchResults = ADDataAccess.GetObjects(methodParameters.DomainDN, new string[] { PropertyToGet }, filter, ADDataAccess.PartitionScope.LocalPartition);

                foreach (var searchResult in searchResults)
                {
                    // The path of the last search result is kept in the parameters, which the
                    // connection handler receives by reference.
                    methodParameters.ServerNameOrAdjustedBindPath = searchResult.Path;

                    for (int i = 0; i < searchResult.Properties[PropertyToGet].Count; i++)
                    {
                        var groupDN = searchResult.Properties[PropertyToGet][i].ToString();
                        // The pattern is "DC=" followed by the excluded domain name, matched
                        // anywhere in the DN and without regard to case. Any regex metacharacters
                        // in the name take effect.
                        if (ADDataAccess.ExcludedDomains.Any(excludedDomain => System.Text.RegularExpressions.Regex.IsMatch(groupDN, string.Format("DC={0}", excludedDomain), RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled) == true))
                        {
                        }
                        else
                        {
                            groupDNs.Add(groupDN);
                        }
                    }
                }

                return groupDNs;

            });


            return result;

        }


        /// <summary>
        /// Gets ALL groups the user is a member of by enumerating all member's memberOf attribute, recursively.
        /// </summary>
        /// <remarks>
        /// Only returns groups that are contained in Active Directory Domain Services Domain Info.  See ADDataAccess.GetADDomainConfigBase(ADSearchLdapBindMode.ADSISearcher).
        /// ADUC Shortcut "Enterprise Admins" group shows up in memberOf but it is NOT actually a member of "Enterprise Admins
        /// </remarks>
        /// <param name="objectDN">Object to search for.</param>
        /// <returns>List with all direct and indirect groups the objectDN is a member of.  If no results returned, list will be empty</returns>
        public List<GroupProperties> GetAllGroupMemberships(string objectDN)
        {
            return GetAllGroupMemberships(objectDN, null);
        }



        /// <summary>
        /// Gets ALL groups the user is a member of by enumerating all member's memberOf attribute, recursively.
        /// </summary>
        /// <remarks>
        /// Only returns groups that are contained in Active Directory Domain Services Domain Info.  See ADDataAccess.GetADDomainConfigBase(ADSearchLdapBindMode.ADSISearcher).
        /// ADUC Shortcut "Enterprise Admins" group shows up in memberOf but it is NOT actually a member of "Enterprise Admins
        /// </remarks>
        /// <param name="objectDN">Object to search for.</param>
        /// <param name="groups">Optional: List with all direct and indirect groups the objectDN is a member of</param>
        /// <param name="recursionDepth">Optional. Pass 0 or do not pass in. Tracks recursion depth.  Will not search indefinitely.</param>
        /// <returns>List with all direct and indirect groups the objectDN is a member of.  If no results returned, list will be empty</returns>
        public List<GroupProperties> GetAllGroupMemberships(string objectDN, List<GroupProperties> groups, int recursionDepth = 0)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}] {2} dn: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(objectDN) ? "NULL" : objectDN));

            recursionDepth++;

            if (groups == null)
            {
                groups = new List<GroupProperties>();
            }

            // recursionDepth is increased before this comparison. A top-level call therefore runs
            // at depth 1, and nesting stops being expanded once the depth reaches
            // MaxGroupSearchRecursionDepth.
            if (recursionDepth < ADDataAccess.MaxGroupSearchRecursionDepth)
            {
                foreach(var group in GetDirectGroupMemberships(objectDN))
                {
                    // A group that is already in the list is neither added again nor descended
                    // into. This ends cycles in nested membership and makes each group appear
                    // once.
                    if (!groups.Any(x => x.DN == group.DN))
                    {
                        groups.Add(group);
                        // The shared list is filled in place, and the return value of this
                        // recursive call is not needed.
                        GetAllGroupMemberships(group.DN, groups, recursionDepth);
                    }
                }

            }
            else
            {
                System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}] {2} dn: {3}; not searching for memberships due to search due to max recursion depth has been reached: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(objectDN) ? "NULL" : objectDN,  ADDataAccess.MaxGroupSearchRecursionDepth));
            }

            return groups;

        }


        /// <summary>
        /// Searches groupDN to get child groups.  Child groups are groups that are a member of this group.
        /// </summary>
        /// <param name="groupDN"></param>
        /// <returns></returns>
        public async Task<ConcurrentDictionary<string, int>> GetChildGroupDNsAsync(string groupDN)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(groupDN) ? "NULL" : groupDN));

            // Common properties
            System.DateTime startTime = System.DateTime.UtcNow;
            var childGroupDNs = new ConcurrentDictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);  // Dictionary key is group DN, value is memberType
            var tasks = new ConcurrentBag<Task>();  // List of all the child group searches
            TimeSpan taskSchedulerIdleTimeout = TimeSpan.FromSeconds(25);
            TimeSpan taskSchedulerTimeout = TimeSpan.FromMinutes(10);

            // The token is cancelled ten minutes after creation. Tasks that have not started by
            // then never run. Tasks already running are not interrupted by this.
            using (var cts = new CancellationTokenSource(taskSchedulerTimeout))
            {

                // The search starts at recursion depth 0 with this group's own domain DN. That
                // sends it straight to the per-group branch instead of the forest-wide fan-out.
                var criteria = new ChildGroupDNSearchCriteria(groupDN, ADDataAccess.GetDomainDNFromDN(groupDN), childGroupDNs, 0, tasks, cts);

                var result = await Task.Run(async () => {

                    // StartNew with an async lambda returns a Task<Task>. Awaiting it gives back
                    // the inner task, which is the task that finishes only when the root search
                    // finishes.
                    var task = await Task.Factory.StartNew(async (x) => await GetChildGroupDNsAsync(criteria), groupDN, cts.Token);
                    tasks.Add(task);

                    var taskCount = tasks.Count;

                    while (true)
                    {

                        System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Waiting for {3} of {4} tasks to complete...", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), tasks.Where(x => !(x.Status == TaskStatus.RanToCompletion)).Count().ToString(), tasks.Count));

                        // WaitAll only waits for the tasks that were in the bag when it was
                        // called. Searches started by those tasks while they ran are added later,
                        // so the count check below decides whether another round of waiting is
                        // needed.
                        Task.WaitAll(tasks.ToArray());


                        // Make sure the number of tasks is not changing.  The task list could change during the Task.WaitAll() When the task finished it could
                        // have launched child group search tasks
                        if (tasks.Count == taskCount)
                        {
                            // The loop exits only when no new task was added during the last wait.
                            // Otherwise it sleeps for the idle timeout and checks again, so every
                            // pass after the first adds at least 25 seconds.
                            break;
                        }

                        System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Previous Task Count: {3}. Current Task Count: {4} Waiting 10 seconds...", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), taskCount, tasks.Count));

                        taskCount = tasks.Count;
                        await Task.Delay(taskSchedulerIdleTimeout);  // Wait to ensure no additional tasks were launched

                    }

                    System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} finished getting child group DN's for DN: {3}. Child groups found: {4} Time required: {5} tasks count: {6}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), groupDN == null ? "NULL" : groupDN, childGroupDNs.Count.ToString(), DateTime.UtcNow.Subtract(startTime), tasks.Count));


                    return childGroupDNs;

                });

                return result;

            }

        }


        /// <summary>
        /// Gets child group DN's based on search criteria.
        /// </summary>
        /// <param name="childGroupDNSearchCriteria">Contains search criteria to perform the Active Directory search</param>
        public async Task GetChildGroupDNsAsync(ChildGroupDNSearchCriteria childGroupDNSearchCriteria)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3} domain DN: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), childGroupDNSearchCriteria == null || childGroupDNSearchCriteria.GroupDN == null ? "NULL" : childGroupDNSearchCriteria.GroupDN, childGroupDNSearchCriteria == null || childGroupDNSearchCriteria.DomainDN == null ? "NULL" : childGroupDNSearchCriteria.DomainDN));


            if (childGroupDNSearchCriteria == null || string.IsNullOrWhiteSpace(childGroupDNSearchCriteria.GroupDN))
            {
                return;
            }

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} recursion depth: {3} process thread count: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), childGroupDNSearchCriteria.CurrentRecursionDepth.ToString(), System.Diagnostics.Process.GetCurrentProcess().Threads.Count));


            if (string.IsNullOrWhiteSpace(childGroupDNSearchCriteria.DomainDN))
            {

                // If a domain DN is not specified in the search criteria, do a forest wide search
                foreach (var domainDN in ADDataAccess.ADDomainInfo.Select(x => x.DistinguishedName))
                {
                    var newChildGroupDNSearchCriteria = new ChildGroupDNSearchCriteria(childGroupDNSearchCriteria.GroupDN, domainDN, childGroupDNSearchCriteria.ChildGroupDNs, childGroupDNSearchCriteria.CurrentRecursionDepth, childGroupDNSearchCriteria.Tasks, childGroupDNSearchCriteria.CTS);
                    // Each per-domain search gets its own criteria but shares the result
                    // dictionary, the task bag and the cancellation source. Results from every
                    // domain therefore collect in one place.
                    var task = await Task.Factory.StartNew(async (x) => await GetChildGroupDNsAsync(newChildGroupDNSearchCriteria), newChildGroupDNSearchCriteria.GroupDN, newChildGroupDNSearchCriteria.CTS.Token, TaskCreationOptions.AttachedToParent, TaskScheduler.Current);
                    childGroupDNSearchCriteria.Tasks.Add(task);
                }

            }
            else if (childGroupDNSearchCriteria.CurrentRecursionDepth > ADDataAccess.MaxGroupSearchRecursionDepth)
            {
                // Cancel this search recursion due to too many recursions can cause overlow exceptions
                var message = string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3} Canceling search due to GroupSearchRecursionDepth: {4} exceeds MaxGroupSearchRecursionDepth: {5}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), childGroupDNSearchCriteria.GroupDN, childGroupDNSearchCriteria.CurrentRecursionDepth, ADDataAccess.MaxGroupSearchRecursionDepth);
                throw new ApplicationException(message);
            }
            else
            {

                // Get the passed in group information
                string[] propertiesToGet = new string[] { "distinguishedName", "groupType" };

                await Task.Run(() => {

                    var filter = string.Format("(&(objectCategory=Group)(distinguishedName={0}))", ADDataAccess.ADSearchFilterEncode(childGroupDNSearchCriteria.GroupDN));
                    var groups = ADDataAccess.GetADObjectProperties<GroupProperties>(childGroupDNSearchCriteria.DomainDN, propertiesToGet, filter, ADDataAccess.PartitionScope.LocalPartition);

                    // The target group must resolve to exactly one object in its domain. Zero or
                    // several matches throw an exception, and in the async version that faults the
                    // task.
                    if (groups == null || groups.Count != 1)
                    {
                        // If we don't find the group, something's wrong 
                        throw new System.ApplicationException(string.Format("Unable to locate one group for DN: {0}.  Group count returned: {1}", childGroupDNSearchCriteria.GroupDN, groups == null ? "NULL" : groups.Count.ToString()));
                    }

                    int memberType = 0;
                    GroupProperties group = groups.First();

                    // Determine if group is builtin, local/builtin, or global, universal, or local, we want to get the members of Global and builtin groups
                    // https://msdn.microsoft.com/en-us/library/aa772305(v=vs.85).aspx
                    var builtinGroup = group.GroupType.HasFlag(ADDataAccess.GroupTypeFlags.BuiltIn);

                    // Only Local and BuiltIn groups have their member DNs read directly. All other
                    // scopes are searched through the Global Catalog by memberOf.
                    if (group.GroupType.HasFlag(ADDataAccess.GroupTypeFlags.Local) || builtinGroup == true)
                    {
                        // Child groups will be in the "member" property.  GroupProperites.GetGroupMembers() can only get the member DN's for Local groups
                        if (group.GetGroupMemberDNs() == true)
                        {
                            foreach (var memberDN in group.Member.Keys)
                            {
                                // Get each child group
                                var childFilter = string.Format("(&(objectCategory=Group)(distinguishedName={0}))", ADDataAccess.ADSearchFilterEncode(memberDN));
                                var childDomainDN = ADDataAccess.GetDomainDNFromDN(memberDN);
                                var childGroups = ADDataAccess.GetADObjectProperties<GroupProperties>(childDomainDN, propertiesToGet, childFilter, ADDataAccess.PartitionScope.LocalPartition);

                                // A member DN that does not resolve to exactly one group is not a
                                // group (for example a user), so it is skipped without recursing.
                                if (childGroups == null || childGroups.Count != 1)
                                {
                                    // No group returned
                                    continue;
                                }
                                else
                                {
                                    // Found child group
                                    var childGroup = childGroups.Single();

                                    if (childGroupDNSearchCriteria.ChildGroupDNs.ContainsKey(memberDN) == false)
                                    {
                                        // Add it or update value if it already exists
                                        childGroupDNSearchCriteria.ChildGroupDNs.AddOrUpdate(memberDN, 0, (key, oldValue) => memberType);
                                    }
                                    else
                                    {
                                        System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} ChildGroupDNs already contains DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), memberDN));
                                        continue;
                                    }


                                    // Recursively search child groups
                                    var newChildGroupDNSearchCriteria = new ChildGroupDNSearchCriteria(memberDN, ADDataAccess.GetDomainDNFromDN(memberDN), childGroupDNSearchCriteria.ChildGroupDNs, childGroupDNSearchCriteria.CurrentRecursionDepth, childGroupDNSearchCriteria.Tasks, childGroupDNSearchCriteria.CTS);
                                    childGroupDNSearchCriteria.Tasks.Add(Task.Factory.StartNew(async (x) => await GetChildGroupDNsAsync(newChildGroupDNSearchCriteria), newChildGroupDNSearchCriteria.GroupDN, newChildGroupDNSearchCriteria.CTS.Token, TaskCreationOptions.AttachedToParent, TaskScheduler.Current).Unwrap());

                                }

                            }
                        }

                    }
                    else
                    {
                        // Global scope group:  save these results so we can continue to recurse.
                        var memberOfFilter = string.Format("(&(objectCategory=group)(memberOf={0}))", ADDataAccess.ADSearchFilterEncode(group.DN));
                        // The Global Catalog search from the forest root finds child groups in
                        // every domain. It only returns groups whose memberOf attribute is
                        // replicated there.
                        var childGroups = ADDataAccess.GetADObjectProperties<GroupProperties>(ADDataAccess.ForestRootDN, propertiesToGet, memberOfFilter, ADDataAccess.PartitionScope.GlobalCatalog);

                        if (childGroups == null || childGroups.Count == 0)
                        {
                            return;  // No results
                        }

                        foreach (var childGroup in childGroups)
                        {

                            if (childGroupDNSearchCriteria.ChildGroupDNs.ContainsKey(childGroup.DN) == false)
                            {
                                // Add it or update value if it already exists
                                childGroupDNSearchCriteria.ChildGroupDNs.AddOrUpdate(childGroup.DN, 0, (key, oldValue) => memberType);
                            }
                            else
                            {
                                System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} ChildGroupDNs already contains DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), childGroup.DN));
                                continue;
                            }


                            // Recursively search child groups
                            var newChildGroupDNSearchCriteria = new ChildGroupDNSearchCriteria(childGroup.DN, ADDataAccess.GetDomainDNFromDN(childGroup.DN), childGroupDNSearchCriteria.ChildGroupDNs, childGroupDNSearchCriteria.CurrentRecursionDepth, childGroupDNSearchCriteria.Tasks, childGroupDNSearchCriteria.CTS);
                            childGroupDNSearchCriteria.Tasks.Add(Task.Factory.StartNew(async (x) => await GetChildGroupDNsAsync(newChildGroupDNSearchCriteria), newChildGroupDNSearchCriteria.GroupDN, newChildGroupDNSearchCriteria.CTS.Token, TaskCreationOptions.AttachedToParent, TaskScheduler.Current).Unwrap());

                        }
                    }

                });

            }

        }


        /// <summary>
        /// Searches groupDN to get child groups.  Child groups are groups that are a member of this group.
        /// </summary>
        /// <param name="groupDN">DN of the group to search child groups for</param>
        /// <returns></returns>
        public ConcurrentDictionary<string, int> GetChildGroupDNs(string groupDN)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(groupDN) == true ? "NULL" : groupDN));

            System.DateTime startTime = System.DateTime.UtcNow;

            var childGroupDNs = new ConcurrentDictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

            // The synchronous version passes no task bag and no cancellation source. It runs
            // depth-first on the calling thread and shares one dictionary across the whole
            // recursion.
            var criteria = new ChildGroupDNSearchCriteria(groupDN, ADDataAccess.GetDomainDNFromDN(groupDN), childGroupDNs, 0, null, null);
            GetChildGroupDNs(criteria);

            return criteria.ChildGroupDNs;

        }


        /// <summary>
        /// Gets child group DN's based on search criteria.
        /// </summary>
        /// <param name="childGroupDNSearchCriteria">Contains search criteria to perform the Active Directory search</param>
        /// <returns></returns>
        public void GetChildGroupDNs(ChildGroupDNSearchCriteria childGroupDNSearchCriteria)
        {


            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3} domain DN: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), childGroupDNSearchCriteria == null || childGroupDNSearchCriteria.GroupDN == null ? "NULL" : childGroupDNSearchCriteria.GroupDN, childGroupDNSearchCriteria == null || childGroupDNSearchCriteria.DomainDN == null ? "NULL" : childGroupDNSearchCriteria.DomainDN));

            if (childGroupDNSearchCriteria == null || string.IsNullOrWhiteSpace(childGroupDNSearchCriteria.GroupDN))
            {
                return;
            }

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} recursion depth: {3} process thread count: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), childGroupDNSearchCriteria.CurrentRecursionDepth.ToString(), System.Diagnostics.Process.GetCurrentProcess().Threads.Count));


            if (string.IsNullOrWhiteSpace(childGroupDNSearchCriteria.DomainDN))
            {

                // If a domain DN is not specified in the search criteria, do a forest wide search
                foreach (var domainDN in ADDataAccess.ADDomainInfo.Select(x => x.DistinguishedName))
                {
                    var newChildGroupDNSearchCriteria = new ChildGroupDNSearchCriteria(childGroupDNSearchCriteria.GroupDN, domainDN, childGroupDNSearchCriteria.ChildGroupDNs, childGroupDNSearchCriteria.CurrentRecursionDepth, childGroupDNSearchCriteria.Tasks, childGroupDNSearchCriteria.CTS);
                    GetChildGroupDNs(newChildGroupDNSearchCriteria);
                }

            }
            else if (childGroupDNSearchCriteria.CurrentRecursionDepth > ADDataAccess.MaxGroupSearchRecursionDepth)
            {
                // Cancel this search recursion due to too many recursions can cause overlow exceptions
                var message = string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3} Canceling search due to GroupSearchRecursionDepth: {4} exceeds MaxGroupSearchRecursionDepth: {5}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), childGroupDNSearchCriteria.GroupDN, childGroupDNSearchCriteria.CurrentRecursionDepth, ADDataAccess.MaxGroupSearchRecursionDepth);
                // The recursion depth is never increased by the recursive calls in this method, so
                // this check only fires if a caller passes a depth above the maximum.
                throw new ApplicationException(message);
            }
            else
            {

                // Get the passed in group information
                string[] propertiesToGet = new string[] { "distinguishedName", "groupType" };
                var filter = string.Format("(&(objectCategory=Group)(distinguishedName={0}))", ADDataAccess.ADSearchFilterEncode(childGroupDNSearchCriteria.GroupDN));
                var groups = ADDataAccess.GetADObjectProperties<GroupProperties>(childGroupDNSearchCriteria.DomainDN, propertiesToGet, filter, ADDataAccess.PartitionScope.LocalPartition);

                if (groups == null || groups.Count != 1)
                {
                    // If we don't find the group, something's wrong 
                    throw new System.ApplicationException(string.Format("Unable to locate one group for DN: {0}.  Group count returned: {1}", childGroupDNSearchCriteria.GroupDN, groups == null ? "NULL" : groups.Count.ToString() ));
                }

                int memberType = 0;
                GroupProperties group = groups.First();

                // Determine if group is builtin, local/builtin, or global, universal, or local, we want to get the members of Global and builtin groups
                // https://msdn.microsoft.com/en-us/library/aa772305(v=vs.85).aspx
                var builtinGroup = group.GroupType.HasFlag(ADDataAccess.GroupTypeFlags.BuiltIn);

                if (group.GroupType.HasFlag(ADDataAccess.GroupTypeFlags.Local) || builtinGroup == true)
                {
                    // Child groups will be in the "member" property.  GroupProperites.GetGroupMembers() can only get the member DN's for Local groups
                    if (group.GetGroupMemberDNs() == true)
                    {
                        foreach (var memberDN in group.Member.Keys)
                        {
                            // Get each child group
                            var childFilter = string.Format("(&(objectCategory=Group)(distinguishedName={0}))", ADDataAccess.ADSearchFilterEncode(memberDN));
                            var childDomainDN = ADDataAccess.GetDomainDNFromDN(memberDN);
                            var childGroups = ADDataAccess.GetADObjectProperties<GroupProperties>(childDomainDN, propertiesToGet, childFilter, ADDataAccess.PartitionScope.LocalPartition);
                            
                            if (childGroups == null || childGroups.Count != 1)
                            {
                                // No group returned
                                continue;
                            }
                            else
                            {
                                // Found child group
                                var childGroup = childGroups.Single();

                                if (childGroupDNSearchCriteria.ChildGroupDNs.ContainsKey(memberDN) == false)
                                {
                                    // Add it or update value if it already exists
                                    childGroupDNSearchCriteria.ChildGroupDNs.AddOrUpdate(memberDN, 0, (key, oldValue) => memberType);
                                }
                                else
                                {
                                    System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} ChildGroupDNs already contains DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), memberDN));
                                    continue;
                                }


                                // Recursively search child groups
                                var newChildGroupDNSearchCriteria = new ChildGroupDNSearchCriteria(memberDN, ADDataAccess.GetDomainDNFromDN(memberDN), childGroupDNSearchCriteria.ChildGroupDNs, childGroupDNSearchCriteria.CurrentRecursionDepth, childGroupDNSearchCriteria.Tasks, childGroupDNSearchCriteria.CTS);
                                GetChildGroupDNs(newChildGroupDNSearchCriteria);


                            }

                        }
                    }

                }
                else
                {
                    // Global scope group:  save these results so we can continue to recurse.
                    var memberOfFilter = string.Format("(&(objectCategory=group)(memberOf={0}))", ADDataAccess.ADSearchFilterEncode(group.DN));
                    var childGroups = ADDataAccess.GetADObjectProperties<GroupProperties>(ADDataAccess.ForestRootDN, propertiesToGet, memberOfFilter, ADDataAccess.PartitionScope.GlobalCatalog);

                    if (childGroups == null || childGroups.Count == 0)
                    {
                        return;  // No results
                    }


                    foreach (var childGroup in childGroups)
                    {

                        if (childGroupDNSearchCriteria.ChildGroupDNs.ContainsKey(childGroup.DN) == false)
                        {
                            // Add it or update value if it already exists
                            childGroupDNSearchCriteria.ChildGroupDNs.AddOrUpdate(childGroup.DN, 0, (key, oldValue) => memberType);
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} ChildGroupDNs already contains DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), childGroup.DN));
                            continue;
                        }


                        // Recursively search child groups
                        var newChildGroupDNSearchCriteria = new ChildGroupDNSearchCriteria(childGroup.DN, ADDataAccess.GetDomainDNFromDN(childGroup.DN), childGroupDNSearchCriteria.ChildGroupDNs, childGroupDNSearchCriteria.CurrentRecursionDepth, childGroupDNSearchCriteria.Tasks, childGroupDNSearchCriteria.CTS);
                        GetChildGroupDNs(newChildGroupDNSearchCriteria);

                    }
                }

            }

        }


        /// <summary>
        /// Gets groups the object is a direct member of.  Can be user, group, or any other object with memberOf attribute.
        /// </summary>
        /// <remarks>
        /// Only returns groups that are contained in Active Directory Domain Services Domain Info.  See ADDataAccess.GetADDomainConfigBase(ADSearchLdapBindMode.ADSISearcher).
        /// ADUC Shortcut "Enterprise Admins" group shows up in memberOf but it is NOT actually a member of "Enterprise Admins
        /// </remarks>
        /// <param name="objectDN">Object to search for.</param>
        /// <returns>List with all the groups the object is a direct member of.  If no results returned, list will be empty</returns>
        public List<GroupProperties> GetDirectGroupMemberships(string objectDN)
        {


            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}] {2} dn: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(objectDN) ? "NULL" : objectDN));


            var groups = new List<GroupProperties>();

            var groupDNs = GetMemberOf(objectDN);

            int counter = 0;  // Tracks how many group DN's have been searched

            // Get group details
            string[] propertiesToGet = null;
            do
            {

                // Take the next subset of group DN's
                var subsetGroupDNList = groupDNs.Skip(counter).Take(ADDataAccess.MaxValRange).ToList();

                if (subsetGroupDNList.Count == 0)
                {
                    break;
                }



                // Search for groups
                string filter = "(|";  // each group is its own independent filter component

                foreach (var groupDN in subsetGroupDNList)
                {
                    filter += string.Format("(distinguishedName={0})", ADDataAccess.ADSearchFilterEncode(groupDN));
                }
                filter += ")";


                // A null property list is passed here, which under the documented convention of
                // GetGroupMemberDetailsAsync requests all properties. The Global Catalog search
                // covers groups in every domain of the forest.
                var groupsFound = ADDataAccess.GetADObjectProperties<GroupProperties>(ADDataAccess.ForestRootDN, propertiesToGet, filter, ADDataAccess.PartitionScope.GlobalCatalog);

                
                
                // Add to list
                foreach (var group in groupsFound)
                {
                    groups.Add(group);
                }
                
                
                // Iterate
                counter += subsetGroupDNList.Count;

            }
            while (counter < groupDNs.Count);


            return groups;

        }


        /// <summary>
        /// Gets details for each of the group members. The results are returned as a  dictionary with the member DN as a key and the member's details as a value
        /// </summary>
        /// <param name="groupDN">dn of group to search membership for</param>
        /// <returns>Dictionary:  key: member DN; value: data object with member details cast at  T level</returns>
        public async Task<Dictionary<string,T>> GetGroupMemberDetailsAsync<T>(string groupDN) where T : ADBaseObjectProperties, new()
        {
            return await GetGroupMemberDetailsAsync<T>(groupDN, null);
        }


        /// <summary>
        /// Gets details for each of the group members. The results are returned as a  dictionary with the member DN as a key and the member's details as a value
        /// </summary>
        /// <param name="groupDN">dn of group to search membership for</param>
        /// <param name="propertiesToGet">Specify the properties to get.  For best performance specify only one parameter.  Specify a NULL array to get all properties.</param>
        /// <returns>Dictionary:  key: member DN; value: data object with member details cast at T level</returns>
        public async Task<Dictionary<string, T>> GetGroupMemberDetailsAsync<T>(string groupDN, string[] propertiesToGet) where T:ADBaseObjectProperties, new()
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(groupDN) ? "NULL" : groupDN));


            if (string.IsNullOrWhiteSpace(groupDN))
            {
                throw new ApplicationException("Parameter not specified:  groupDN");
            }


            var result = await Task.Run(() => {


                var startTime = DateTime.UtcNow;

                var groupMemberDetails = new Dictionary<string, T>(StringComparer.CurrentCultureIgnoreCase);
                var groupMemberDNs = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                // The results are gathered recursively, so the member set includes members of
                // child groups and the child group DNs themselves.
                GetGroupMemberDNs(groupDN, groupMemberDNs, true);  // member DNs may be indirectly reachable via member of a child LOCAL group

                try
                {

                    // Get group member details
                    var tasks = new List<Task>();

                    foreach (var memberDN in groupMemberDNs.Keys)
                    {
                        tasks.Add(GetGroupMemberDetails(memberDN, groupMemberDetails, propertiesToGet));
                    }

                    System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3}; waiting for {4} tasks to complete", System.DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), groupDN, tasks.Count));

                    // One lookup task runs per member DN, all at the same time, with no limit on
                    // how many run at once.
                    Task.WaitAll(tasks.ToArray());

                    foreach (var task in tasks)
                    {
                        // Faulted lookups are only written to the debug log. A member whose lookup
                        // failed is simply missing from the result and nothing is thrown.
                        if (task.IsFaulted && task.Exception != null)
                        {
                            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3}; Exception: {4}", System.DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), task.Exception.VerboseExceptionString()));
                        }
                    }

                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Exception: {3}", System.DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), ex.VerboseExceptionString()));
                    throw;
                }
                finally
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} finished getting member details for group DN: {3}. Member count: {4} Time required: {5}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), groupDN, groupMemberDetails.Count.ToString(), DateTime.UtcNow.Subtract(startTime)));
                }


                return groupMemberDetails;
            });

            return result;

        }


        /// <summary>
        /// Gets details for the specified group DN.  Thread Safe.
        /// </summary>
        /// <typeparam name="T">Type of T must be derived from ADBaseObjectProperties and have a default constructor.</typeparam>
        /// <param name="groupMemberDN">Specify the group DN to get the members from.</param>
        /// <param name="groupMemberDetails">The results are added to this dictionary object.  If a member is already present in the dictionary object it is not added.  Dictionary object key is the member's DN; value is the data object cast at level T</param>
        private async Task GetGroupMemberDetails<T>(string groupMemberDN, Dictionary<string, T> groupMemberDetails) where T : ADBaseObjectProperties, new()
        {
            await GetGroupMemberDetails(groupMemberDN, groupMemberDetails, null);
        }


        /// <summary>
        /// Gets details for the specified group DN.  Thread Safe.
        /// </summary>
        /// <typeparam name="T">Type of T must be derived from ADBaseObjectProperties and have a default constructor.</typeparam>
        /// <param name="groupMemberDN">Specify the group DN to get the members from.</param>
        /// <param name="groupMemberDetails">The results are added to this dictionary object.  If a member is already present in the dictionary object it is not added.  Dictionary object key is the member's DN; value is the data object cast at level T</param>
        /// <param name="propertiesToGet">Specify the properties to get.  For best performance specify only one parameter.  Specify a NULL array to get all properties.</param>
        private async Task GetGroupMemberDetails<T>(string groupMemberDN, Dictionary<string, T> groupMemberDetails, string[] propertiesToGet) where T : ADBaseObjectProperties, new()
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} groupMember DN: {3}; groupMemberDetails count: {4}", System.DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(groupMemberDN) ? "NULL" : groupMemberDN, groupMemberDetails == null ? "NULL" : groupMemberDetails.Count.ToString()));


            if (string.IsNullOrWhiteSpace(groupMemberDN))
            {
                throw new ApplicationException("Parameter not specified:  dn");
            }

            // Replacing a null dictionary with a local one means the results are thrown away,
            // because the caller still holds null.
            if (groupMemberDetails == null) groupMemberDetails = new Dictionary<string, T>();


            await Task.Run(() => {

                // This early check avoids a directory query for a DN that has already been loaded.
                // The check is repeated before Add because another task may insert the same DN in
                // between.
                lock (groupMemberDetails) { if (groupMemberDetails.ContainsKey(groupMemberDN)) return; }

                var domainDN = ADDataAccess.GetDomainDNFromDN(groupMemberDN);
                var groupMembers = ADDataAccess.GetADObjectProperties<T>(domainDN, propertiesToGet, string.Format("distinguishedName={0}", ADDataAccess.ADSearchFilterEncode(groupMemberDN)), ADDataAccess.PartitionScope.LocalPartition);

                if (groupMembers != null && groupMembers.Count == 1)
                {
                    // One member result found
                    var member = groupMembers.First();
                    lock (groupMemberDetails) { if (groupMemberDetails.ContainsKey(groupMemberDN) == false) groupMemberDetails.Add(groupMemberDN, member); }

                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Warning: results not found for groupMemberDN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), groupMemberDN));
                }

            });

        }


        /// <summary>
        /// Gets the DN of the specified group's direct members. This may return objects other than users.  Thread Safe.
        /// </summary>
        /// <param name="groupDN">dn of group to search membership for</param>
        /// <returns>Dictionary:  key: member DN; value: num (not used, just an empty value).  Empty count means no results were found.</returns>
        public async Task<Dictionary<string, int>> GetGroupMemberDNsAsync(string groupDN)
        {

            var result = await Task.Run(() => {

                return GetGroupMemberDNs(groupDN);
            });


            return result;
        }


        /// <summary>
        /// Gets the DN of the specified group's direct members. This may return objects other than users.  Thread safe.  Can get nested groups.  Can get nested group members in the child LOCAL groups.  Will not return the group specified in groupDN in the dictionary results.
        /// </summary>
        /// <param name="groupDN">dn of group to search membership for</param>
        /// <param name="recursive">If true, recursively search for group members by enumerating all LOCAL groups</param>
        /// <returns>Dictionary:  key: member DN; value: num (not used, just an empty value).  Empty count means no results were found.</returns>
        public async Task<Dictionary<string, int>> GetGroupMemberDNsAsync(string groupDN, bool recursive)
        {

            var result = await Task.Run(() => {

                var memberDns = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                GetGroupMemberDNs(groupDN, memberDns, recursive);

                return memberDns;
            });


            return result;
        }



        /// <summary>
        /// Gets the DN of the specified group's direct members. This may return objects other than users.  Thread safe.
        /// </summary>
        /// <param name="groupDN">dn of group to search membership for</param>
        /// <returns>Dictionary:  key: member DN; value: num (not used, just an empty value).  Empty count means no results were found.</returns>
        public Dictionary<string, int> GetGroupMemberDNs(string groupDN)
        {
            Dictionary<string, int> groupMemberDNs = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            GetGroupMemberDNs(groupDN, groupMemberDNs, false);

            return groupMemberDNs;
        }



        /// <summary>
        /// Gets the DN of the specified group's direct members.  This may return objects other than users.
        /// </summary>
        /// <param name="groupDN">dn of group to search membership for</param>
        /// <param name="groupMemberDNs">Adds results to this dictionary object skipping items that are already contained in the dictionary, recursively searching through LOCAL groups. Key is the DN of the member.  Thread safe</param>
        /// <param name="recursive">If true, recursively search for group members by enumerating all LOCAL groups</param>
        public void GetGroupMemberDNs(string groupDN, Dictionary<string, int> groupMemberDNs, bool recursive)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3} recursive: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(groupDN) ? "NULL" : groupDN, recursive));


            // DEBUG
            var startTime = DateTime.UtcNow;

            if (string.IsNullOrWhiteSpace(groupDN))
            {
                throw new ArgumentNullException("groupDN");
            }


            if (groupMemberDNs == null) groupMemberDNs = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

            var childLocalGroups = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            // The group itself is seeded into the set so that its own direct members are read in
            // the loop below. It is removed from the results at the end.
            childLocalGroups.Add(groupDN, 2);

            if (recursive == true)
            { 
                // Get child LOCAL groups.  LOCAL groups are the ONLY group type that members can be listed as direct members.  So we only have to worry about local groups
                var childGroups = this.GetChildGroupDNs(groupDN);

                if (childGroups != null)
                {
                    foreach (var key in childGroups.Keys)
                    {
                        if (!childLocalGroups.ContainsKey(key))
                        {
                            childLocalGroups.Add(key, 2);
                        }
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} null results returned for DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(groupDN) ? "NULL" : groupDN));
                }
            }

            // Add the child groups to the results, excluding the group itself
            foreach(var childLocalGroupDN in childLocalGroups.Keys)
            {
                // Only add if not already added
                lock (groupMemberDNs) { if (!groupMemberDNs.ContainsKey(childLocalGroupDN) && !(string.Equals(childLocalGroupDN, groupDN, StringComparison.OrdinalIgnoreCase))) 
                { 
                    groupMemberDNs.Add(childLocalGroupDN, 2); 
                } }
            }


            foreach (var item in childLocalGroups)
            {

                var methodParameters = new MethodParameters { ObjectDN = ADDataAccess.GetDNFromLdapDN(item.Key) };

                var result = ConnectionManager.DirectoryServerHandler<MethodParameters, Dictionary<string, int>>(ref methodParameters, (x) => {

                    methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath(methodParameters.ObjectDN, ADDataAccess.PartitionScope.LocalPartition);

                    if (ADDataAccess.ObjectExists(methodParameters.ServerNameOrAdjustedBindPath) == false)
                    {
                        throw new ApplicationException(string.Format("Path does not exist: {0}", methodParameters.ServerNameOrAdjustedBindPath));
                    }

                    const string PropertyToGet = "member";

                    var searchResult = ADDataAccess.GetObjectProperties(item.Key, new string[] { PropertyToGet }, ADDataAccess.PartitionScope.LocalPartition);
                    if (searchResult != null)
                    {
                        using (var groupDirectoryEntry = searchResult.GetDirectoryEntry())
                        {
                            return GetGroupMemberDNs(groupDirectoryEntry);
                        }
                    }
                    else
                    {
                        return null;
                    }

                });



                if (result != null)
                {

                    // Set the member type
                    var memberType = item.Key.Equals(groupDN, StringComparison.OrdinalIgnoreCase) ? 0 : 1;   // 0 if the member belongs directly to groupDN, otherwise it was found in a child group

                    // Add
                    foreach (var group in result)
                    {
                        lock (groupMemberDNs)
                        {
                            if (!groupMemberDNs.ContainsKey(group.Key))
                            {
                                groupMemberDNs.Add(group.Key, memberType);
                            } 
                        }
                    }
                }
            }


            // Make sure the group that we get the members for is NOT included in the groupMemberDNs
            if (groupMemberDNs != null)
            {
                lock (groupMemberDNs)
                {
                    // The group can show up in its own member list through a nested loop. Removing
                    // it at the end keeps the method's rule that groupDN is never returned.
                    if (groupMemberDNs.ContainsKey(groupDN))
                    {
                        groupMemberDNs.Remove(groupDN);
                    }
                }
            }


            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} finished getting group member DN's for DN: {3}. Group members found: {4} Time required: {5}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ToString(), CustomExtensions.CurrentMethodName(), groupDN == null ? "NULL" : groupDN, groupMemberDNs.Count.ToString(), DateTime.UtcNow.Subtract(startTime)));


        }


        /// <summary>
        /// Gets the DN of the specified group's direct members. This may return objects other than users.
        /// </summary>
        /// <remarks>
        /// See  http://searchsoa.techtarget.com/podcast/PowerShell-guru-explains-why-grabbing-AD-group-memberships-can-hang-address-books
        /// and http://blogs.msdn.com/b/staceyw/archive/2008/06/10/attributescopedquery-in-active-directory-admt-and-rsat-3-0.aspx
        /// We cannot use AttributeScopedQuery in System.DirectoryServices.
        /// </remarks>
        /// <param name="groupDirectoryEntry">DirectoryEntry object of group from Active Directory.  This is the object returned by GetGroupPrincipal().GetUnderlyingObject()</param>
        /// <returns>Dictionary:  key: member DN; value: num (not used, just an empty value).</returns>
        public Dictionary<string, int> GetGroupMemberDNs(System.DirectoryServices.DirectoryEntry groupDirectoryEntry)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName()));


            // A null entry gives null instead of an empty dictionary. GetGroupMemberDNs(string,
            // ...) relies on this and skips null results.
            if (groupDirectoryEntry == null) return null;

            var groupMemberDNs = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);

            // A group with no members has no "member" attribute at all, so an empty dictionary is
            // returned before any ranged read is made.
            if (groupDirectoryEntry.Properties.Contains("member") == false) return groupMemberDNs;


            int start = 0;
            // Range ends are inclusive, so a window of MaxValRange values runs from start to
            // MaxValRange - 1. For example, with MaxValRange 1500 the first request is
            // member;Range=0-1499.
            int end = ADDataAccess.MaxValRange - 1;
            // Each window moves forward by only 90% of MaxValRange, so consecutive windows overlap
            // by this many values. For example, with MaxValRange 1500, skip is 150 and the second
            // window is 1350-2849. The ContainsKey check drops the values that are read twice.
            int skip = (int)(ADDataAccess.MaxValRange * 0.1);


            string[] propertiesToGet = new string[] { "" };

            do
            {
                propertiesToGet[0] = string.Format("member;Range={0}-{1}", start, end);
                // Loading only the ranged attribute replaces the cached "member" values with this
                // window's values, so each pass reads just one slice.
                groupDirectoryEntry.RefreshCache(propertiesToGet);


                for (int i = 0; i < groupDirectoryEntry.Properties["member"].Count; i++)
                {


                    var memberDN = groupDirectoryEntry.Properties["member"][i].ToString();

                    // Members whose DN contains "DC=" followed by an excluded domain name are left
                    // out. This is a plain substring test and is case-sensitive, unlike the regex
                    // test in GetMemberOf.
                    if (ADDataAccess.ExcludedDomains.Any(x => memberDN.Contains("DC=" + x) == true))
                    {
                    }
                    else if (!groupMemberDNs.ContainsKey(memberDN)) groupMemberDNs.Add(memberDN, 0);

                }


                // Both ends move by the same amount, so every window after the first keeps the
                // full size of MaxValRange values.
                start += ADDataAccess.MaxValRange - skip;
                end += ADDataAccess.MaxValRange - skip;


            } while (!(groupDirectoryEntry.Properties["member"].Count < ADDataAccess.MaxValRange));


            return groupMemberDNs;
        }



        /// <summary>
        /// Gets the group principal for the specified group SAM Account Name in each domain of the forest.
        /// </summary>
        /// <param name="groupSamAccountName">SAM Account Name of the group</param>
        /// <returns>One result per domain.  If no group name is specified, nothing is returned</returns>
        public IEnumerable<GroupPrincipal> GetGroupPrincipal(string groupSamAccountName)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), groupSamAccountName == null ? "NULL" : groupSamAccountName));

            if (string.IsNullOrWhiteSpace(groupSamAccountName))
            {
                yield break;
            }

            foreach (var domainDN in ADDataAccess.ADDomainInfo.Select(x => x.DistinguishedName))
            {

                var groupPrincipal = GetGroupPrincipal(domainDN, groupSamAccountName);
                yield return groupPrincipal;

            }
        }


        /// <summary>
        /// Gets the group UserPrincipal object for the specified domain and group SAM Account Name.  Note: this method uses a round-robin DC
        /// </summary>
        /// <param name="domain">Domain to query</param>
        /// <returns>UserPrincipal object</returns>
        public GroupPrincipal GetGroupPrincipal(string domain, string groupSamAccountName)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} domain: {3} group: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(domain) ? "NULL" : domain, string.IsNullOrWhiteSpace(groupSamAccountName) ? "NULL" : groupSamAccountName));


            if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(groupSamAccountName))
            {
                throw new ApplicationException(string.Format("Parameter(s) not specified:  domain: {0} groupSamAccountName: {1}", (domain == null ? "NULL" : domain), (groupSamAccountName == null ? "NULL" : groupSamAccountName)));
            }


            // Get the domain info
            var domainInfo = ADDataAccess.ADDomainInfo.Where(x => string.Equals(x.DistinguishedName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            // User may input NetbiosDomainName, so check that
            if (domainInfo == null) domainInfo = ADDataAccess.ADDomainInfo.Where(x => string.Equals(x.NetbiosDomainName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();


            if (domainInfo == null)
            {
                throw new ApplicationException(string.Format("Domain not found: {0}", domain));
            }


            // Query the group
            var methodParameters = new MethodParameters { DomainInfo = domainInfo, SamAccountName = groupSamAccountName.Trim() };

            var result = ConnectionManager.DirectoryServerHandler<MethodParameters, GroupPrincipal>(ref methodParameters, (x) => {

                var availableDC = ConnectionManager.RandomDC(methodParameters.DomainInfo.NetbiosDomainName);
                methodParameters.ServerNameOrAdjustedBindPath = availableDC.DNSName;

                GroupPrincipal group = null;

                // The context is not disposed here, because the returned GroupPrincipal still
                // depends on it.
                var domainContext = new PrincipalContext(ContextType.Domain, availableDC.DNSName, methodParameters.DomainInfo.DistinguishedName);
                group = GroupPrincipal.FindByIdentity(domainContext, IdentityType.SamAccountName, methodParameters.SamAccountName);

                return group;

            });


            return result;

        }


        /// <summary>
        /// Gets the NetBIOS domain and SAM account names of the users that are members of the specified group, recursively.
        /// </summary>
        /// <remarks>
        /// See  http://searchsoa.techtarget.com/podcast/PowerShell-guru-explains-why-grabbing-AD-group-memberships-can-hang-address-books
        /// and http://blogs.msdn.com/b/staceyw/archive/2008/06/10/attributescopedquery-in-active-directory-admt-and-rsat-3-0.aspx
        /// We cannot use AttributeScopedQuery in System.DirectoryServices.  BUG:  AccountManagement.GetMembers(WITH RECURSIVE = FALSE) will return members of UNIVERSAL GROUPS.  It should not.
        /// </remarks>
        /// <param name="domain">Domain to query</param>
        /// <returns></returns>
        public List<string> GetGroupPrincipals(string domain, string rolename)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName()));


            if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(rolename))
            {
                throw new ApplicationException(string.Format("Parameter(s) not specified:  domain: {0} rolename: {1}", (domain == null ? "NULL" : domain), (rolename == null ? "NULL" : rolename)));
            }


            // Get the domain info
            var domainInfo = ADDataAccess.ADDomainInfo.Where(x => string.Equals(x.DistinguishedName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            // User may input NetbiosDomainName, so check that
            if (domainInfo == null) domainInfo = ADDataAccess.ADDomainInfo.Where(x => string.Equals(x.NetbiosDomainName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();


            if (domainInfo == null)
            {
                throw new ApplicationException(string.Format("Domain not found: {0}", domain));
            }


            // Get the group members
            var methodParameters = new MethodParameters { DomainInfo = domainInfo, SamAccountName = rolename.Trim() };

            var result = ConnectionManager.DirectoryServerHandler<MethodParameters, List<string>>(ref methodParameters, (x) => {

                var availableDC = ConnectionManager.RandomDC(methodParameters.DomainInfo.NetbiosDomainName);
                methodParameters.ServerNameOrAdjustedBindPath = availableDC.DNSName;

                var sAMAccountNames = new List<string>();

                using (var domainContext = new PrincipalContext(ContextType.Domain, availableDC.DNSName))
                {

                    using (var groupPrincipal = GroupPrincipal.FindByIdentity(domainContext, IdentityType.SamAccountName, methodParameters.SamAccountName))
                    {
                        if (groupPrincipal == null)
                        {
                            throw new ApplicationException(string.Format("Group not found: {0}", methodParameters.SamAccountName));
                        }

                        // GetMembers(true) expands nested groups. Only UserPrincipal members are
                        // kept, and users whose DNS domain is not in ADDomainInfo are skipped
                        // without notice.
                        using (var searchResult = groupPrincipal.GetMembers(true)) // get recursively
                        {

                            foreach (Principal p in searchResult)
                            {

                                // The last server the results came from is kept in the parameters
                                // for the connection handler.
                                methodParameters.ServerNameOrAdjustedBindPath = p.Context.ConnectedServer;

                                var principal = (p as UserPrincipal);

                                if (principal != null)
                                {
                                    System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} User: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), principal.DistinguishedName));


                                    // Get the domain config object for the group member to determine NetBIOS domain name from DNS domain
                                    var memberDomainInfo = ADDataAccess.ADDomainInfo.Where(y => string.Equals(y.DNSDomainName, principal.Context.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                                    if (memberDomainInfo != null)
                                    {
                                        sAMAccountNames.Add(string.Format("{0}\\{1}", memberDomainInfo.NetbiosDomainName, principal.SamAccountName));
                                    }
                                }
                            }
                        }
                    }
                }


                return sAMAccountNames;
            });


            return result;

        }



        /// <summary>
        /// Gets active directory tokenGroups attribute where user is a member.
        /// </summary>
        /// <param name="dn">DN of User, group, or principal</param>
        /// <returns>All security identifiers belonging to the tokenGrops attribute</returns>
        /// <OutputType>System.Security.Principal.SecurityIdentifier</OutputType>
        public IdentityReferenceCollection GetTokenGroups(string dn)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName()));


            if (string.IsNullOrWhiteSpace(dn))
            {
                throw new ApplicationException("Parameter not specified: dn");
            }


            var methodParameters = new MethodParameters { ObjectDN = dn };

            var result = ConnectionManager.DirectoryServerHandler<MethodParameters, IdentityReferenceCollection>(ref methodParameters, (x) => {

                // A missing object gives null, not an exception. GetTokenGroupsSIDs turns that
                // null into an empty array.
                if (ADDataAccess.ObjectExists(methodParameters.ObjectDN) == false) return null;

                var searchResult = ADDataAccess.GetObjectProperties(methodParameters.ObjectDN, new string[] { "distinguishedName" }, ADDataAccess.PartitionScope.LocalPartition);
                methodParameters.ServerNameOrAdjustedBindPath = searchResult.Path;

                var tokenGroups = new IdentityReferenceCollection();

                using (var directoryEntry = searchResult.GetDirectoryEntry())
                {
                    // tokenGroups is a constructed attribute, so it must be requested by name in
                    // RefreshCache before it can be read.
                    directoryEntry.RefreshCache(new string[] { "tokenGroups" });

                    foreach (var sID in directoryEntry.Properties["tokenGroups"])
                    {
                        // https://msdn.microsoft.com/en-us/library/system.security.principal.securityidentifier(v=vs.100).aspx
                        tokenGroups.Add(new SecurityIdentifier((byte[])sID, 0));
                    }
                }

                return tokenGroups;
            });


            return result;
        }


        /// <summary>
        /// Gets active directory tokenGroups attribute where user is a member.
        /// </summary>
        /// <param name="domain">Domain of user, group, or principal</param>
        /// <param name="securityPrincipal">Name (Active Directory BUILTIN groups only) or SamAccountName (all other objects) of User, group, or principal.  Can be a user, group, or any principal (computer, service account, etc.)</param>
        /// <returns>All security identifiers belonging to the tokenGrops attribute, or 0 length array if the security principal is not found.</returns>
        public SecurityIdentifier[] GetTokenGroupsSIDs(string domain, string securityPrincipal)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} for domain: {3} securityPrincipal: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), domain == null ? "NULL" : domain, securityPrincipal == null ? "NULL" : securityPrincipal));


            if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(securityPrincipal))
            {
                throw new ApplicationException(string.Format("Parameter(s) not specified:  domain: {0} securityPrincipal: {1}", (domain == null ? "NULL" : domain), (securityPrincipal == null ? "NULL" : securityPrincipal)));
            }


            // Get the domain info
            var domainInfo = ADDataAccess.ADDomainInfo.Where(x => string.Equals(x.DistinguishedName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            // User may input NetbiosDomainName, so check that
            if (domainInfo == null) domainInfo = ADDataAccess.ADDomainInfo.Where(x => string.Equals(x.NetbiosDomainName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();


            if (domainInfo == null)
            {
                throw new ApplicationException(string.Format("Domain not found: {0}", domain));
            }


            var users = ADDataAccess.GetADObjectProperties<UserProperties>(domainInfo.DistinguishedName, new string[] { }, "samAccountName=" + ADDataAccess.ADSearchFilterEncode(securityPrincipal), ADDataAccess.PartitionScope.LocalPartition);
            // Zero matches or several matches both give an empty array, so an ambiguous name
            // returns no SIDs instead of an error.
            if (users == null || users.Count != 1) return (new SecurityIdentifier[0]);  // No results found

            return GetTokenGroupsSIDs(users.First().DN);

        }


        /// <summary>
        /// Gets active directory tokenGroups attribute where user is a member.
        /// </summary>
        /// <param name="dn">DN of user, group, or principal</param>
        /// <returns>All security identifiers belonging to the tokenGrops attribute</returns>
        public SecurityIdentifier[] GetTokenGroupsSIDs(string dn)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2}",  DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName()));


            var tokenGroups = GetTokenGroups(dn);
            if (tokenGroups == null) return (new SecurityIdentifier[0]);  // Object not found

            // Read through the indexer: Mono's IdentityReferenceCollection has no enumerator.
            var securityIdentifiers = Enumerable.Range(0, tokenGroups.Count).Select(i => tokenGroups[i].Translate(typeof(SecurityIdentifier)) as SecurityIdentifier).ToArray();

            return securityIdentifiers;
        }


        /// <summary>
        /// Validates whether the requested account name is valid.
        /// https://msdn.microsoft.com/en-us/library/ms679636
        /// </summary>
        /// <param name="samAccountName"></param>
        /// <returns>True if user SAM Account Name is compliant, false otherwise</returns>
        public bool IsGroupSamAccountNameValid(string samAccountName)
        {

            // The name must be 1 to 64 characters long and must not start or end with a period or
            // a space. The character rules are applied afterwards by the regex. A null name makes
            // this line throw.
            bool requestedAccountNameIsValid = samAccountName.Length > 0 && samAccountName.Length <= 64
                && !samAccountName.StartsWith(".") && !samAccountName.EndsWith(".")
                && !samAccountName.StartsWith(" ") && !samAccountName.EndsWith(" ");
            
            if (requestedAccountNameIsValid == true)
            {
                requestedAccountNameIsValid = Regex.IsMatch(samAccountName, ADDataAccess.SamAccountNameDoesNotContainInvalidCharactersFilter, RegexOptions.Compiled);
            }

            return requestedAccountNameIsValid;
        }



        /// <summary>
        /// Adds user, group, group member to group.
        /// </summary>
        /// <param name="groupDN">Group DN to add</param>
        /// <param name="memberDN">Group DN to add to group (this can be a user or group)</param>
        /// <returns>True if succeeded, false otherwise</returns>
        public bool AddMemberToGroup(string groupDN, string memberDN)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3} member DN: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), groupDN == null ? "NULL" : groupDN, memberDN == null ? "NULL" : memberDN));


            var newMemberDNs = new List<string>();
            newMemberDNs.Add(memberDN);

            return AddMembersToGroup(groupDN, newMemberDNs);

        }



        /// <summary>
        /// Adds members to the specified group.  If the members are already in the group, the members will not be re-added to the group.  Uses optimized multi-valued single add list that avoids individual member "add" for each member
        /// </summary>
        /// <param name="groupDN">Group DN to add</param>
        /// <param name="memberDN">Group DN to add to group (this can be a user or group)</param>
        /// <returns>True if succeeded, false otherwise</returns>
        public bool AddMembersToGroup(string groupDN, List<string> memberDNs)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} for group DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), groupDN == null ? "NULL" : groupDN));


            if (string.IsNullOrWhiteSpace(groupDN) || memberDNs == null || memberDNs.Count == 0)
            {
                throw new ApplicationException(string.Format("Parameter(s) not specified: groupDN: {0} memberDNs count: {1}", (groupDN == null ? "NULL" : groupDN), (memberDNs == null ? "NULL" : memberDNs.Count.ToString())));
            }


            var methodParameters = new MethodParameters {
                ObjectDN = groupDN.Trim(),
                GroupMemberDNsToAdd = memberDNs,
                ExistingGroupMemberDNs = this.GetGroupMemberDNs(groupDN)
            };

            var result = ConnectionManager.DirectoryServerHandler<MethodParameters, bool>(ref methodParameters, (x) => {

                methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath(methodParameters.ObjectDN, ADDataAccess.PartitionScope.LocalPartition);

                if (ADDataAccess.ObjectExists(methodParameters.ServerNameOrAdjustedBindPath) == false)
                {
                    return false;
                }

                using (var groupDirectoryEntry = new DirectoryEntry(methodParameters.ServerNameOrAdjustedBindPath))
                {
                    return AddMembersToGroup(groupDirectoryEntry, methodParameters.GroupMemberDNsToAdd, methodParameters.ExistingGroupMemberDNs);
                }


            });

            return result;

        }


        /// <summary>
        /// Adds the member to the specified directory entry object.
        /// </summary>
        /// <param name="groupDirectoryEntry">Active Directory DirectoryEntry to add member to</param>
        /// <param name="newMemberDNs">List of DN's to add to the group.  dn is a dn to add</param>
        /// <param name="existingMemberDNs">List of DN's of existing group members.  If a dn is already present in existingMemberDNs, the DN will NOT be added (result will be success)</param>
        /// <returns>True if success, false if fails</returns>
        private bool AddMembersToGroup(DirectoryEntry groupDirectoryEntry, List<string> newMemberDNs, Dictionary<string, int> existingMemberDNs)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName()));


            if (groupDirectoryEntry == null || newMemberDNs == null || existingMemberDNs == null)
            {
                throw new ApplicationException(string.Format("Parameter(s) not specified: groupDirectoryEntry: {0} newMemberDNs count: {1} existingMemberDNs count: {2}", (groupDirectoryEntry == null ? "NULL" : groupDirectoryEntry.Path), (newMemberDNs == null ? "NULL" : newMemberDNs.Count.ToString()), (existingMemberDNs == null ? "NULL" : existingMemberDNs.Count.ToString())));
            }


            int counter = 0;  // Tracks how many member DN's have been processed; changes are committed every MaxValRange members

            do
            {

                // Values are added in batches of at most MaxValRange, with one commit per batch.
                // For example, 3200 new members give commits after 1500, 3000 and 3200.
                for (int i = 0; i < ADDataAccess.MaxValRange && counter < newMemberDNs.Count; i++, counter++)
                {
                    // The DN is normalised before the membership test, so an input given as an
                    // LDAP path still matches a stored DN.
                    var newMemberDN = ADDataAccess.GetDNFromLdapDN(newMemberDNs[counter]);

                    // If the group member DN does not exist add it
                    if (!existingMemberDNs.ContainsKey(newMemberDN))
                    {
                        groupDirectoryEntry.Properties["member"].Add(newMemberDN);
                    }

                }


                // A batch in which every DN already existed still calls CommitChanges, even though
                // nothing was added.
                groupDirectoryEntry.CommitChanges();
                groupDirectoryEntry.RefreshCache();


            }
            while (counter < newMemberDNs.Count);


            return true;

        }



        /// <summary>
        /// Removes all members out of groupDN.
        /// </summary>
        /// <param name="groupDN"></param>
        /// <returns>Returns TRUE if success, FALSE if fails</returns>
        private bool RemoveAllMembersFromGroup(string groupDN)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} for DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), string.IsNullOrWhiteSpace(groupDN) ? "NULL" : groupDN));


            if (string.IsNullOrWhiteSpace(groupDN))
            {
                throw new ApplicationException("Parameter not specified: groupDN");
            }


            var methodParameters = new MethodParameters { ObjectDN = groupDN.Trim() };

            var result = ConnectionManager.DirectoryServerHandler<MethodParameters, bool>(ref methodParameters, (x) => {

                methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath(methodParameters.ObjectDN, ADDataAccess.PartitionScope.LocalPartition);

                if (ADDataAccess.ObjectExists(methodParameters.ServerNameOrAdjustedBindPath) == false)
                {
                    return false;
                }


                using (var groupDirectoryEntry = new DirectoryEntry(methodParameters.ServerNameOrAdjustedBindPath))
                {
                    if (groupDirectoryEntry.Properties.Contains("member") == true)
                    {
                        // Setting the attribute to an empty array clears every value in one
                        // commit. The Contains test skips the commit for a group that already has
                        // no members.
                        groupDirectoryEntry.Properties["member"].Value = new string[] { };
                        groupDirectoryEntry.CommitChanges();
                        groupDirectoryEntry.RefreshCache();
                    }

                    return true;
                }


            });


            return result;
        }



        /// <summary>
        /// Removes user, group, group member from group.
        /// </summary>
        /// <param name="groupDN">Group DN to remove member from</param>
        /// <param name="memberDN">Member DN to remove from group member list</param>
        /// <returns>True if succeeded, false otherwise</returns>
        public bool RemoveMemberFromGroup(string groupDN, string memberDN)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} group DN: {3} member DN: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), groupDN == null ? "NULL" : groupDN, memberDN == null ? "NULL" : memberDN));


            var oldMemberDNs = new List<string>();
            oldMemberDNs.Add(memberDN);

            return RemoveMembersFromGroup(groupDN, oldMemberDNs);
        }



        /// <summary>
        /// Removes members from the specified group.  Uses optimized multi-valued group remove list that avoids individual member "remove" for each member.  Any member DN's that are not found in the group will be ignored and operation is successful
        /// </summary>
        /// <remarks>
        /// DirectoryEntry error information (remove test case)
        /// http://intermediatetechnology.wordpress.com/2008/07/02/error-while-trying-to-delete-a-value-in-system-directoryservices-for-windows-server-2008/
        /// </remarks>
        /// <param name="groupDN">Group DN to remove member from</param>
        /// <param name="memberDN">Group DN to remove from group (this can be a user or group)</param>
        /// <returns>True if succeeded, false otherwise</returns>
        public bool RemoveMembersFromGroup(string groupDN, List<string> memberDNsToRemove)
        {

            System.Diagnostics.Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} groupDN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), groupDN == null ? "NULL" : groupDN));


            if (string.IsNullOrWhiteSpace(groupDN) || memberDNsToRemove == null || memberDNsToRemove.Count == 0)
            {
                throw new ApplicationException(string.Format("Parameter(s) not specified: groupDN: {0} memberDNs count: {1}", (groupDN == null ? "NULL" : groupDN), (memberDNsToRemove == null ? "NULL" : memberDNsToRemove.Count.ToString())));
            }


            var methodParameters = new MethodParameters {
                ObjectDN = groupDN.Trim(),
                GroupMemberDNsToRemove = memberDNsToRemove,
                ExistingGroupMemberDNs = this.GetGroupMemberDNs(groupDN)
            };

            var result = ConnectionManager.DirectoryServerHandler<MethodParameters, bool>(ref methodParameters, (x) => {

                methodParameters.ServerNameOrAdjustedBindPath = ADDataAccess.GetAdjustedBindPath(methodParameters.ObjectDN, ADDataAccess.PartitionScope.LocalPartition);

                if (ADDataAccess.ObjectExists(methodParameters.ServerNameOrAdjustedBindPath) == false)
                {
                    return false;
                }

                using (var groupDirectoryEntry = new DirectoryEntry(methodParameters.ServerNameOrAdjustedBindPath))
                {

                    foreach (var groupMemberDN in methodParameters.GroupMemberDNsToRemove)
                    {
                        var existingMemberDN = ADDataAccess.GetDNFromLdapDN(groupMemberDN);
                        // Only DNs that are currently direct members are removed. Others are
                        // ignored, and the method still returns true.
                        if (methodParameters.ExistingGroupMemberDNs.ContainsKey(existingMemberDN) == true)
                        {  // Only remove the member object DN if it exists
                            groupDirectoryEntry.Properties["member"].Remove(existingMemberDN);  // http://intermediatetechnology.wordpress.com/2008/07/02/error-while-trying-to-delete-a-value-in-system-directoryservices-for-windows-server-2008/
                        }

                    }

                    // All removals go to the server in one commit, so a group with hundreds of
                    // matches sends one modify request.
                    groupDirectoryEntry.CommitChanges();
                    groupDirectoryEntry.RefreshCache();


                    return true;
                }


            });


            return result;
        }

    }


}
