// Stand-in for Windows Search (Microsoft.Search.Interop), which these machines lack: a
// process-wide crawl scope, a query helper that writes the SQL that the OLE DB stand-in
// (OleDb.cs) runs, and the index itself, read from the disk at query time.
// Setting: SEARCHLOCAL_INDEXED_FOLDERS, the default crawl scope (else the user profile folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Providers.Helpers;

namespace Microsoft.Search.Interop
{
    public class CSearchManager
    {
        public CSearchCatalogManager GetCatalog(string catalogName)
        {
            if (catalogName != "SystemIndex")
            {
                throw new ArgumentException("No catalog named " + catalogName);
            }
            return new CSearchCatalogManager();
        }
    }

    public class CSearchManagerClass : CSearchManager
    {
    }

    public class CSearchCatalogManager
    {
        public CSearchCrawlScopeManager GetCrawlScopeManager()
        {
            return new CSearchCrawlScopeManager();
        }

        public CSearchQueryHelper GetQueryHelper()
        {
            return new CSearchQueryHelper();
        }
    }

    /// <summary>
    /// Include rules, one folder each. A manager edits its own copy; SaveAll makes it the one the
    /// whole process uses. Null stands for the default scopes.
    /// </summary>
    public class CSearchCrawlScopeManager
    {
        private static List<string> s_savedRules = null;
        private static readonly object s_lock = new object();
        private List<string> m_rules = null;

        public CSearchCrawlScopeManager()
        {
            lock (s_lock)
            {
                m_rules = (s_savedRules == null) ? null : new List<string>(s_savedRules);
            }
        }

        internal static List<string> SavedRules()
        {
            lock (s_lock)
            {
                return (s_savedRules == null) ? DefaultScopes() : new List<string>(s_savedRules);
            }
        }

        private static List<string> DefaultScopes()
        {
            string folders = Environment.GetEnvironmentVariable("SEARCHLOCAL_INDEXED_FOLDERS");
            if (String.IsNullOrEmpty(folders))
            {
                return new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
            }
            return folders.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Takes a "file:///" URL of a folder, with or without a closing separator.
        /// </summary>
        public void AddUserScopeRule(string url, int fInclude, int fOverrideChildren, uint fFollowFlags)
        {
            string folder = url.Substring("file:///".Length).TrimEnd('\\');
            List<string> rules = m_rules ?? DefaultScopes();
            rules.Remove(folder);
            if (fInclude != 0)
            {
                rules.Add(folder);
            }
            m_rules = rules;
        }

        public void SaveAll()
        {
            lock (s_lock)
            {
                s_savedRules = (m_rules == null) ? null : new List<string>(m_rules);
            }
        }

        public int IncludedInCrawlScope(string path)
        {
            return (m_rules ?? DefaultScopes()).Any(folder => IsAtOrUnder(path, folder)) ? 1 : 0;
        }

        internal static bool IsAtOrUnder(string path, string folder)
        {
            string trimmedFolder = folder.TrimEnd('/', '\\');
            return path.TrimEnd('/', '\\') == trimmedFolder ||
                path.StartsWith(trimmedFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }
    }

    public class CSearchQueryHelper
    {
        public string QuerySelectColumns { get; set; }

        /// <summary>
        /// Added after the helper's own condition; it begins with AND, and may be null.
        /// </summary>
        public string QueryWhereRestrictions { get; set; }

        public string ConnectionString
        {
            get { return "Provider=Search.CollatorDSO;Extended Properties='Application=Windows'"; }
        }

        /// <summary>
        /// Each word must be in the file name; the words go in as literals with quotes doubled.
        /// </summary>
        public string GenerateSQLFromUserQuery(string userQuery)
        {
            IEnumerable<string> conditions = userQuery.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => "CONTAINS(System.FileName, '" + word.Replace("'", "''") + "')");
            return "SELECT " + QuerySelectColumns + " FROM SystemIndex WHERE " +
                String.Join(" AND ", conditions) + " " + QueryWhereRestrictions;
        }
    }

    /// <summary>
    /// The index: the files and folders under the saved crawl scope, read when a query runs.
    /// </summary>
    internal static class SystemIndex
    {
        private static readonly Regex s_statement = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+SystemIndex\s+WHERE\s+(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // A term's literal, or any other literal, which is skipped whole
        private static readonly Regex s_term = new Regex(
            @"(?:(?<key>scope|SYSTEM\.FILEEXTENSION)\s*=\s*|(?<key>CONTAINS)\(System\.FileName,\s*)'(?<value>(?:[^']|'')*)'|'(?:[^']|'')*'",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// One row per item under any of the scope terms (deep), with any of the extension terms
        /// and every word in its name, holding the selected columns.
        /// </summary>
        internal static List<string[]> Query(string sql)
        {
            Match statement = s_statement.Match(sql);
            if (!statement.Success)
            {
                throw new ArgumentException("Not a query of SystemIndex: " + sql);
            }
            string[] columns = statement.Groups[1].Value.Split(',').Select(column => column.Trim()).ToArray();

            Dictionary<string, List<string>> terms = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            {
                { "scope", new List<string>() }, { "SYSTEM.FILEEXTENSION", new List<string>() }, { "CONTAINS", new List<string>() }
            };
            foreach (Match term in s_term.Matches(statement.Groups[2].Value))
            {
                if (term.Groups["key"].Success)
                {
                    terms[term.Groups["key"].Value].Add(term.Groups["value"].Value.Replace("''", "'"));
                }
            }
            List<string> scopes = terms["scope"].Select(scope => scope.Substring("file:".Length)).ToList();
            List<string> extensions = terms["SYSTEM.FILEEXTENSION"];
            Regex name = new Regex(ThreadedSearch.NamePattern(terms["CONTAINS"]), RegexOptions.IgnoreCase);

            List<string[]> rows = new List<string[]>();
            foreach (string path in Items(scopes))
            {
                string extension = File.Exists(path) ? Path.GetExtension(path) : "";
                if ((extensions.Count == 0 || extensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) &&
                    name.IsMatch(Path.GetFileName(path)))
                {
                    rows.Add(columns.Select(column => Column(column, path)).ToArray());
                }
            }
            return rows;
        }

        private static string Column(string column, string path)
        {
            switch (column.ToUpperInvariant())
            {
                case "SYSTEM.ITEMURL":
                    return new Uri(path).AbsoluteUri;
                case "SYSTEM.FILENAME":
                    return Path.GetFileName(path);
            }
            throw new ArgumentException("No column named " + column);
        }

        private static List<string> Items(List<string> scopes)
        {
            List<string> included = CSearchCrawlScopeManager.SavedRules();
            // Walk only what lies in both the crawl scope and the query's scopes
            IEnumerable<string> roots = included;
            if (scopes.Count > 0)
            {
                roots = scopes.Where(scope => included.Any(folder => CSearchCrawlScopeManager.IsAtOrUnder(scope, folder)))
                    .Concat(included.Where(folder => scopes.Any(scope => CSearchCrawlScopeManager.IsAtOrUnder(folder, scope))))
                    .Distinct();
            }

            List<string> items = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (string root in roots)
            {
                Walk(root, items, seen);
            }
            return items;
        }

        private static void Walk(string folder, List<string> items, HashSet<string> seen)
        {
            string[] entries;
            try
            {
                entries = Directory.GetFileSystemEntries(folder);
            }
            catch (Exception)
            {
                return; // unreadable
            }
            foreach (string entry in entries)
            {
                if (!seen.Add(entry))
                {
                    continue;
                }
                items.Add(entry);
                // Links to folders are not followed, so a loop can't trap the walk
                if (Directory.Exists(entry) && (File.GetAttributes(entry) & FileAttributes.ReparsePoint) == 0)
                {
                    Walk(entry, items, seen);
                }
            }
        }
    }
}
