// Stands in for System.DirectoryServices' DirectorySearcher, SearchResult, SearchResultCollection
// and SearchScope (Windows ADSI) on Mono, over Novell.Directory.Ldap.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    /// <summary>The scope of a directory search.</summary>
    public enum SearchScope
    {
        /// <summary>The search root only.</summary>
        Base = 0,
        /// <summary>The direct children of the search root.</summary>
        OneLevel = 1,
        /// <summary>The search root and everything below it.</summary>
        Subtree = 2
    }

    /// <summary>Searches the directory below a DirectoryEntry.</summary>
    public class DirectorySearcher : IDisposable
    {
        /// <summary>A searcher with the given root, filter, attributes (none: all) and scope.</summary>
        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            SearchRoot = searchRoot;
            Filter = filter;
            if (propertiesToLoad != null)
            {
                PropertiesToLoad.AddRange(propertiesToLoad);
            }
            SearchScope = scope;
        }

        /// <summary>Where the search starts.</summary>
        public DirectoryEntry SearchRoot { get; set; }

        /// <summary>The LDAP filter; one without outer parentheses is wrapped.</summary>
        public string Filter { get; set; } = "(objectClass=*)";

        /// <summary>The attributes to return; empty means all.</summary>
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        /// <summary>The search scope.</summary>
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;

        /// <summary>The page size of a paged search; 0 searches without paging.</summary>
        public int PageSize { get; set; }

        /// <summary>The first match, or null when none.</summary>
        public SearchResult FindOne()
        {
            return Find(1).FirstOrDefault();
        }

        /// <summary>All matches.</summary>
        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Find(0));
        }

        /// <summary>Releases the searcher.</summary>
        public void Dispose()
        {
        }

        private List<SearchResult> Find(int sizeLimit)
        {
            var root = AdsPath.Parse(SearchRoot.Path);
            string filter = string.IsNullOrWhiteSpace(Filter) ? "(objectClass=*)" : Filter.Trim();
            if (!filter.StartsWith("(", StringComparison.Ordinal))
            {
                filter = "(" + filter + ")";
            }
            string[] attrs = LdapServer.Request(PropertiesToLoad.Cast<string>());
            return LdapServer.Run(root, c =>
            {
                var found = LdapServer.Search(c, root.DN, (int)SearchScope, filter, attrs.Length == 0 ? null : attrs, sizeLimit, sizeLimit == 1 ? 0 : PageSize);
                var schema = LdapServer.Syntaxes(c);
                return found.Select(e => new SearchResult(root.Make(e.DN), e, schema)).ToList();
            });
        }
    }

    /// <summary>One object found by a DirectorySearcher.</summary>
    public class SearchResult
    {
        internal SearchResult(string path, LdapEntry entry, Dictionary<string, string> schema)
        {
            Path = path;
            Properties = new ResultPropertyCollection();
            foreach (LdapAttribute a in entry.getAttributeSet())
            {
                Properties.Add(a.Name, LdapServer.Values(a, schema));
            }
        }

        /// <summary>The ADSI path of the object, on the search root's scheme and server.</summary>
        public string Path { get; }

        /// <summary>The returned attributes.</summary>
        public ResultPropertyCollection Properties { get; }

        /// <summary>A DirectoryEntry bound to the object.</summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(Path);
        }
    }

    /// <summary>The results of DirectorySearcher.FindAll.</summary>
    public class SearchResultCollection : IEnumerable<SearchResult>, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        /// <summary>Enumerates the results.</summary>
        public IEnumerator<SearchResult> GetEnumerator()
        {
            return results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return results.GetEnumerator();
        }

        /// <summary>Releases the results.</summary>
        public void Dispose()
        {
        }
    }
}
