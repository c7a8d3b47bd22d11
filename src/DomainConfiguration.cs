using System;
using System.Collections.Generic;

namespace Evledex.ActiveDirectory
{
    /// <summary>
    /// One domain of the forest: its names and the DNS host names of its domain controllers.
    /// </summary>
    [Serializable]
    public class DomainConfiguration
    {
        public string NetbiosDomainName { get; set; }
        public string DNSDomainName { get; set; }
        public string DistinguishedName { get; set; }
        public List<string> DomainControllers { get; set; } = new List<string>();
    }
}
