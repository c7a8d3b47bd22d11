using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Threading;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// Base of the typed directory objects: holds the raw attributes that GetLdapProperties
    /// reads, and the properties every object has.
    /// </summary>
    [Serializable]
    public class ADBaseObjectProperties
    {
        /// <summary>
        /// Attributes that every derived list of attributes to get includes.
        /// </summary>
        public static readonly string[] AttributesToGet = new string[] { "distinguishedName", "objectCategory", "name", "description", "instanceType" };

        /// <summary>
        /// The attributes read, by name in any case; cleared once the outermost GetLdapProperties
        /// has processed them.
        /// </summary>
        public Dictionary<string, object[]> Attributes { get; set; }

        public string DN { get; protected set; }
        public string ObjectCategory { get; protected set; }
        public string Name { get; protected set; }
        public string Description { get; protected set; }
        /// <summary>
        /// Distinguished name of the object's domain.
        /// </summary>
        public string Domain { get; protected set; }
        /// <summary>
        /// NetBIOS name of the object's domain.
        /// </summary>
        public string DomainCN { get; protected set; }
        /// <summary>
        /// True when the object read is of the class's kind.
        /// </summary>
        public bool IsValid { get; protected set; }

        public ADBaseObjectProperties()
        {
            DN = string.Empty;
            ObjectCategory = string.Empty;
            Name = string.Empty;
            Description = string.Empty;
            Domain = string.Empty;
            DomainCN = string.Empty;
        }

        private void SetAttributes(IEnumerable<string> names, Func<string, IEnumerable<object>> values, string path)
        {
            Attributes = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);

            foreach (var name in names)
            {
                Attributes[name] = values(name).ToArray();
            }

            if (!Attributes.ContainsKey("distinguishedName"))
            {
                Attributes["distinguishedName"] = new object[] { ADDataAccess.GetDNFromLdapDN(path) };
            }
        }

        /// <summary>
        /// Fills Attributes from a directory entry.
        /// </summary>
        public virtual void GetLdapProperties(DirectoryEntry directoryEntry)
        {
            if (directoryEntry == null) return;

            SetAttributes(directoryEntry.Properties.PropertyNames.Cast<string>(), x => directoryEntry.Properties[x].Cast<object>(), directoryEntry.Path);
        }

        /// <summary>
        /// Fills Attributes from a search result.
        /// </summary>
        public virtual void GetLdapProperties(SearchResult result)
        {
            if (result == null) return;

            SetAttributes(result.Properties.PropertyNames.Cast<string>(), x => result.Properties[x].Cast<object>(), result.Path);
        }

        /// <summary>
        /// Fills Attributes from the LDIF lines of one object: "name: value", "name:: base64"
        /// (decoded: text when it is UTF-8 without control characters, else the bytes), folded
        /// lines joined; the "dn:" line gives the DN.
        /// </summary>
        public virtual void GetLdapProperties(List<string> ldifOutput)
        {
            if (ldifOutput == null) return;

            var lines = new List<string>();

            foreach (var line in ldifOutput)
            {
                if (line.StartsWith(" ") && lines.Count > 0)
                    lines[lines.Count - 1] += line.Substring(1);
                else if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                    lines.Add(line);
            }

            var values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

            foreach (var line in lines)
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;

                var name = line.Substring(0, colon);
                var base64 = line.Length > colon + 1 && line[colon + 1] == ':';
                var text = line.Substring(colon + (base64 ? 2 : 1)).TrimStart(' ');
                var value = base64 ? FromLdifBase64(text) : text;

                if (string.Equals(name, "dn", StringComparison.OrdinalIgnoreCase)) name = "distinguishedName";

                if (!values.ContainsKey(name)) values[name] = new List<object>();
                values[name].Add(value);
            }

            SetAttributes(values.Keys, x => values[x], null);
        }

        /// <summary>
        /// Decodes an LDIF Base64 value: the text when the bytes are strict UTF-8 without control
        /// characters, else the bytes, as a directory read gives binary values.
        /// </summary>
        private static object FromLdifBase64(string base64)
        {
            var bytes = base64.FromBase64();
            try
            {
                var text = new UTF8Encoding(false, true).GetString(bytes);
                if (!text.Any(char.IsControl)) return text;
            }
            catch (DecoderFallbackException)
            {
            }
            return bytes;
        }

        /// <summary>
        /// Reads the base properties from Attributes.
        /// </summary>
        protected virtual void ProcessResults()
        {
            try
            {
                if (Attributes.ContainsKey("distinguishedName") && Attributes["distinguishedName"].Length > 0 && Attributes["distinguishedName"][0] != null)
                {
                    DN = Attributes["distinguishedName"][0].ToString();
                    Domain = ADDataAccess.GetDomainDNFromDN(DN);
                    DomainCN = ADDataAccess.GetDomainNetBiosName(DN) ?? string.Empty;
                }

                if (Attributes.ContainsKey("objectCategory")) ObjectCategory = Attributes["objectCategory"][0].ToString();
                if (Attributes.ContainsKey("name")) Name = Attributes["name"][0].ToString();
                if (Attributes.ContainsKey("description")) Description = Attributes["description"][0].ToString();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} Error: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), ex.VerboseExceptionString()));
                throw;
            }
        }

        /// <summary>
        /// Reads the same object again by its DN.
        /// </summary>
        /// <returns>The object as read now, or null when it no longer exists.</returns>
        public T Refresh<T>() where T : ADBaseObjectProperties, new()
        {
            Debug.WriteLine(string.Format("{0}  [ThreadID: {1}]  {2} DN: {3}", DateTime.Now.TimeOfDay.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(), CustomExtensions.CurrentMethodName(), DN));

            return ADDataAccess.GetADObjectProperties<T>(Domain, null, string.Format("distinguishedName={0}", ADDataAccess.ADSearchFilterEncode(DN)), ADDataAccess.PartitionScope.LocalPartition).FirstOrDefault();
        }
    }
}
