using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Runs directory operations and picks the domain controllers they go to.
    /// </summary>
    public static class ConnectionManager
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// A domain controller chosen for an operation.
        /// </summary>
        public class AvailableDC
        {
            public string DNSName { get; set; }
        }

        /// <summary>
        /// Runs the operation. When it fails, traces the server or path that the operation
        /// recorded in the parameters and rethrows.
        /// </summary>
        public static TResult DirectoryServerHandler<TParam, TResult>(ref TParam methodParameters, Func<TParam, TResult> operation) where TParam : MethodParameters
        {
            try
            {
                return operation(methodParameters);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} server or path: {3} Error: {4}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), methodParameters == null || methodParameters.ServerNameOrAdjustedBindPath == null ? "NULL" : methodParameters.ServerNameOrAdjustedBindPath, ex.VerboseExceptionString()));
                throw;
            }
        }

        /// <summary>
        /// Picks one of the domain's controllers at random.
        /// </summary>
        public static AvailableDC RandomDC(string netbiosName)
        {
            Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} domain: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), netbiosName ?? "NULL"));

            var domain = ADDataAccess.ADDomainInfo.FirstOrDefault(x => string.Equals(x.NetbiosDomainName, netbiosName, StringComparison.OrdinalIgnoreCase));

            if (domain == null || domain.DomainControllers.Count == 0)
            {
                throw new ApplicationException(string.Format("No domain controller found for domain: {0}", netbiosName ?? "NULL"));
            }

            lock (random)
            {
                return new AvailableDC { DNSName = domain.DomainControllers[random.Next(domain.DomainControllers.Count)] };
            }
        }
    }
}
