// Stand-in for the host framework's Providers.Helpers.ThreadedSearch (the desktop asset browser
// is not rebuilt): runs a search on a BackgroundWorker and holds what the host sets on it and
// what the search publishes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Cyrofen.Utilities;

namespace Providers.Helpers
{
    public abstract class ThreadedSearch : PropertyChangeNotifier, ISearch
    {
        private BackgroundWorker m_worker = null;
        private volatile bool m_bRunning = false;
        private List<string> m_tokens = null;

        protected ThreadedSearch()
        {
            Results = new SearchList<ISearchResultViewModel>();
            MaxNumResultsToGet = int.MaxValue;
        }

        /// <summary>
        /// The words searched for; setting them builds RegularExp, which stays null while they do.
        /// </summary>
        public List<string> Tokens
        {
            get { return m_tokens; }
            set
            {
                m_tokens = value;
                RegularExp = (value == null) ? null : new Regex(NamePattern(value), RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Matches when every word occurs in the last segment of the path or name it is given.
        /// </summary>
        public Regex RegularExp { get; private set; }

        public List<string> FilterListByFileExtensions { get; set; }
        public List<string> FilterIfNotTheseListByFileExtensions { get; set; }
        public bool Recursive { get; set; }
        public bool IncludeFolders { get; set; }
        public bool IsBrowsing { get; set; }
        public int MaxNumResultsToGet { get; set; }
        public List<AssetSubType> SubTypeFilterList { get; set; }
        public List<ISearchFolder> MultipleSearchFolders { get; set; }
        public SearchList<ISearchResultViewModel> Results { get; private set; }
        public double Progress { get; protected set; }

        public bool Running
        {
            get { return m_bRunning; }
        }

        protected bool CancellationPending
        {
            get { return m_worker != null && m_worker.CancellationPending; }
        }

        public abstract bool CanAcceptFileDrops { get; }
        public abstract bool CanAcceptFolderDrops { get; }
        public abstract ISearchFolder Scope { get; }

        public abstract void ListenForChanges(bool bWatch);
        public abstract void OnSearch(object sender, DoWorkEventArgs e);
        public abstract void OnRefresh(object sender, DoWorkEventArgs e);

        protected virtual void OnDispose()
        {
        }

        public List<string> GetFilterListByFileExtensions()
        {
            return WithDots(FilterListByFileExtensions);
        }

        public List<string> GetFilterIfNotTheseListByFileExtensions()
        {
            return WithDots(FilterIfNotTheseListByFileExtensions);
        }

        public void Search()
        {
            Run(OnSearch);
        }

        public void RefreshSearch()
        {
            Run(OnRefresh);
        }

        public void Cancel()
        {
            if (m_worker != null)
            {
                m_worker.CancelAsync();
            }
        }

        public override void Dispose()
        {
            OnDispose();
            base.Dispose();
        }

        private void Run(DoWorkEventHandler work)
        {
            m_bRunning = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                try
                {
                    work(sender, e);
                }
                catch (Exception err)
                {
                    Console.Error.WriteLine(err.ToString());
                }
                finally
                {
                    m_bRunning = false;
                }
            };
            m_worker = worker;
            worker.RunWorkerAsync();
        }

        private static List<string> WithDots(List<string> extensions)
        {
            if (extensions == null)
            {
                return new List<string>();
            }
            return extensions.Select(extension => extension.StartsWith(".") ? extension : "." + extension).ToList();
        }

        /// <summary>
        /// A pattern that matches when each word occurs, '*' and '?' as wildcards, in the text after
        /// the last path separator.
        /// </summary>
        internal static string NamePattern(IEnumerable<string> words)
        {
            StringBuilder pattern = new StringBuilder(@"(?:^|[\\/])");
            foreach (string word in words)
            {
                string wildcards = Regex.Escape(word).Replace(@"\*", @"[^\\/]*").Replace(@"\?", @"[^\\/]");
                pattern.Append(@"(?=[^\\/]*").Append(wildcards).Append(")");
            }
            return pattern.Append(@"[^\\/]*$").ToString();
        }
    }
}
