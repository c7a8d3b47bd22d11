/*
 * Creates organizational units in Active Directory and finds the OU that holds a given object. The
 * DN-based CreateOU walks up the path and creates any missing parent OUs first. It then binds to
 * the nearest existing parent and passes the bare name to the name-and-parent overload, which adds
 * and commits the child. GetParentOU resolves a domain from its NetBIOS, DNS or distinguished name
 * and searches for the object. It reads properties only when the object's parent is an OU.
 * Directory work in both paths runs as a callback inside ConnectionManager.DirectoryServerHandler,
 * with a MethodParameters instance carrying the inputs.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;

namespace Evledex.ActiveDirectory
{
    public class OUMethods
    {
        public DirectoryEntry CreateOU(string ouDN)
        {
            Debug.WriteLine($"{DateTime.Now.TimeOfDay.ToString()}  [ThreadID: {System.Threading.Thread.CurrentThread.ManagedThreadId.ToString()}]  {CustomExtensions.CurrentMethodName()} OU DN: {ouDN ?? "NULL"}");

            // The prefix test is case-sensitive, so "ou=Sales,..." is rejected here even though
            // later checks ignore case; a null or blank DN skips this check.
            if (!string.IsNullOrWhiteSpace(ouDN) && !ouDN.StartsWith("OU="))
                throw new ApplicationException($"Incorrect OU DN Format: {ouDN ?? "NULL"}");

            string adjustedBindPath;

            // First check if the OU already exists. If so, simply return the object!
            if (ADDataAccess.ObjectExists(ouDN))
            {
                // An existing OU is bound and returned rather than added again, so repeated calls
                // with the same DN yield the same object.
                adjustedBindPath = ADDataAccess.GetAdjustedBindPath(ouDN, ADDataAccess.PartitionScope.LocalPartition, true);
                return new DirectoryEntry(adjustedBindPath);
            }

            string parentDN = ADDataAccess.GetParentDN(ouDN);

            DirectoryEntry parentDirectoryEntry = null;

            // Recursion climbs to the first existing ancestor, then creates each missing level on
            // the way back down; for OU=A,OU=B,DC=x with B missing, B is created first and its
            // entry becomes A's parent.
            if (parentDN.StartsWith("OU=", StringComparison.CurrentCultureIgnoreCase) && !ADDataAccess.ObjectExists(parentDN))
                // Parent OU does not exist, so we should create that first!
                parentDirectoryEntry = CreateOU(parentDN);
            else
            {
                // Parent of this OU could be another OU or it could be directly under Domain Root.
                if (parentDN.StartsWith("OU=", StringComparison.CurrentCultureIgnoreCase) || parentDN.StartsWith("DC=", StringComparison.CurrentCultureIgnoreCase))
                {
                    // A parent starting with anything else, such as CN=, leaves
                    // parentDirectoryEntry null, which raises the exception further down.
                    adjustedBindPath = ADDataAccess.GetAdjustedBindPath(parentDN, ADDataAccess.PartitionScope.LocalPartition, true);
                    parentDirectoryEntry = new DirectoryEntry(adjustedBindPath);
                }
            }

            // Takes the first RDN value: "OU=Sales,OU=East,DC=corp,DC=local" becomes
            // "Sales,OU=East,..." and is cut at the first ",OU=" to give "Sales"; with no parent
            // OU it is cut at ",DC=", and with neither the method returns null.
            string ou = ouDN.Substring("OU=".Length);

            if (ou.ToUpper().Contains(",OU="))
                ou = ou.Substring(0, ou.IndexOf(",OU=", StringComparison.CurrentCultureIgnoreCase));
            else
            {
                if (ou.ToUpper().Contains(",DC="))
                    ou = ou.Substring(0, ou.IndexOf(",DC=", StringComparison.CurrentCultureIgnoreCase));
                else
                    return null;
            }

            if (parentDirectoryEntry == null)
                throw new ApplicationException($"Parent is not an OU or domain: {parentDN}");

            return CreateOU(ou, parentDirectoryEntry);

        }
        /// <summary>
        /// To Create an OU with OU Name and Parent DirectoryEntry as parameter
        /// </summary>
        public DirectoryEntry CreateOU(string name, DirectoryEntry parentDirectoryEntry)
        {
            Debug.WriteLine($"{DateTime.Now.TimeOfDay.ToString()}  [ThreadID: {System.Threading.Thread.CurrentThread.ManagedThreadId.ToString()}]  {CustomExtensions.CurrentMethodName()} Name: {name ?? "NULL"} Parent location DN: {(parentDirectoryEntry != null ? parentDirectoryEntry.Path : "NULL")}");

            // Accepts "Sales" or "OU=Sales" in any case, so the RDN built below never becomes
            // "OU=OU=Sales".
            if (name.StartsWith("OU=", StringComparison.CurrentCultureIgnoreCase))
                name = name.Substring("OU=".Length);

            MethodParameters methodParameters = new MethodParameters { ServerNameOrAdjustedBindPath = null, ObjectName = name, ObjectDirectoryEntry = parentDirectoryEntry };

            return ConnectionManager.DirectoryServerHandler(ref methodParameters, x =>
            {
                methodParameters.ServerNameOrAdjustedBindPath = parentDirectoryEntry.Path;

                // Children.Add only stages the object locally; CommitChanges writes it to the
                // directory, and without it the returned entry would not exist on the server.
                DirectoryEntry createdOU = methodParameters.ObjectDirectoryEntry.Children.Add($"OU={name}", "organizationalUnit");
                createdOU.CommitChanges();
                return createdOU;

            });
        }
        /// <summary>
        /// Derives the domain from the object's own DN and searches for that exact DN, so the
        /// caller supplies no domain or filter.
        /// </summary>
        public OUProperties GetParentOU(string objectDN)
        {
            string domain = ADDataAccess.GetDomainDNFromDN(objectDN);
            return GetParentOU(domain, "distinguishedName=" + ADDataAccess.ADSearchFilterEncode(objectDN));
        }
        /// <summary>
        /// Returns null when nothing matches, the entry has no parent, or the parent is not an
        /// organizationalUnit, such as a CN= container; throws only when the domain cannot be
        /// resolved.
        /// </summary>
        public OUProperties GetParentOU(string domain, string filter)
        {
            Debug.WriteLine($"{DateTime.Now.TimeOfDay.ToString()}  [ThreadID: {System.Threading.Thread.CurrentThread.ManagedThreadId.ToString()}]  {CustomExtensions.CurrentMethodName()} for domain: {(string.IsNullOrWhiteSpace(domain) ? "NULL" : domain)}");

            // Normalize input for comparison to Active Directory domain values
            DomainConfiguration domainInfo = ADDataAccess.ADDomainInfo.Where(x => string.Equals(x.NetbiosDomainName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            // Falls back from NetBIOS to DNS to distinguished name, ignoring case, so "CORP",
            // "corp.local" and "DC=corp,DC=local" all resolve; the first match wins.
            if (domainInfo == null) domainInfo = ADDataAccess.ADDomainInfo.Where(x => string.Equals(x.DNSDomainName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (domainInfo == null) domainInfo = ADDataAccess.ADDomainInfo.Where(x => string.Equals(x.DistinguishedName, domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (domainInfo == null || string.IsNullOrWhiteSpace(domainInfo.DistinguishedName))
                throw new ApplicationException($"Information not found for domain: {(domain ?? "NULL")}");

            MethodParameters methodParameters = new MethodParameters { ServerNameOrAdjustedBindPath = null, Filter = filter, DomainInfo = domainInfo };

            return ConnectionManager.DirectoryServerHandler(ref methodParameters, x =>
            {
                SearchResult searchResult = ADDataAccess.GetObjectProperties(methodParameters.DomainInfo.DistinguishedName, null, methodParameters.Filter, ADDataAccess.PartitionScope.GlobalCatalog);

                // Check if object exists
                if (searchResult == null)
                    return null;

                methodParameters.ServerNameOrAdjustedBindPath = searchResult.Path;

                DirectoryEntry entry = searchResult.GetDirectoryEntry();

                if (entry == null || entry.Parent == null)
                    return null;

                // The parent's schema class, not its DN prefix, decides whether it counts as an
                // OU.
                if (!String.Equals(entry.Parent.SchemaClassName, "organizationalUnit", StringComparison.CurrentCultureIgnoreCase))
                    return null;

                OUProperties ouProperties = new OUProperties();
                // Properties come from the parent entry, not from the object that matched the
                // filter.
                ouProperties.GetLdapProperties(entry.Parent);

                return ouProperties;
            });
        }
    }
}
