using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// One step of a child group search: the group, its domain, and what the whole search shares.
    /// </summary>
    public class ChildGroupDNSearchCriteria
    {
        public string GroupDN { get; private set; }
        public string DomainDN { get; private set; }
        /// <summary>
        /// The child groups found so far, shared by every step; key: group DN.
        /// </summary>
        public ConcurrentDictionary<string, int> ChildGroupDNs { get; private set; }
        public int CurrentRecursionDepth { get; private set; }
        /// <summary>
        /// The tasks of an async search; null for a synchronous one.
        /// </summary>
        public ConcurrentBag<Task> Tasks { get; private set; }
        public CancellationTokenSource CTS { get; private set; }

        public ChildGroupDNSearchCriteria(string groupDN, string domainDN, ConcurrentDictionary<string, int> childGroupDNs, int currentRecursionDepth, ConcurrentBag<Task> tasks, CancellationTokenSource cts)
        {
            GroupDN = groupDN;
            DomainDN = domainDN;
            ChildGroupDNs = childGroupDNs;
            CurrentRecursionDepth = currentRecursionDepth;
            Tasks = tasks;
            CTS = cts;
        }
    }
}
