using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using System.Linq;
using Providers;
using Providers.Helpers;
using Cyrofen.Utilities;
using System.IO;

namespace SearchLocal
{
    /// <summary>
    /// Base for local searches: keeps the scope folder and the extension filters, buffers results
    /// into the shared list, and keeps them current from file system events while the scope is
    /// watched.
    /// </summary>
    abstract class BaseLocalSearch : ThreadedSearch, ITemplateSearch
    {
        protected ISearchFolder m_searchScope = null;
        protected List<string> m_includeFilterList = null;  // 'include' FileExtension filter list
        protected List<string> m_includeIfNotTheseFilterList = null;  // 'include if not these' FileExtension filter list
        /// <summary>
        /// Batch size before results are pushed to the list; it starts at 1 so the first hits show
        /// at once, and UpdateUI enlarges it.
        /// </summary>
        protected int m_nNumToBuffer = 1;
        /// <summary>
        /// Set by OnSearch and OnRefresh before Start runs, so UpdateUI knows whether to push
        /// batches or only count them.
        /// </summary>
        protected bool m_bIsRefreshing = false;

        public BaseLocalSearch(LocalProvider provider, ISearchFolder searchScope)
        {
            m_searchScope = searchScope;
            this.Provider = provider;
        }

        ~BaseLocalSearch()
        {
        }

        // interface implementation from ISearch
        //
        public override bool CanAcceptFileDrops
        {
            get { return true; }
        }

        public override bool CanAcceptFolderDrops
        {
            get { return true; }
        }

        public override ISearchFolder Scope
        {
            get { return m_searchScope; }
        }

        // interface implementation from ITemplateSearch
        //
        public string TemplateType { get; set; }
        public string TemplateIndustry { get; set; }
        public SearchSource Sources { get; set; }

        public LocalProvider Provider { get; set; }

        // FileSystemWatcher => to be able to hook up events about file/folder changes
        //
        protected FileSystemWatcher m_FolderWatcher = new FileSystemWatcher();
        public override void ListenForChanges(bool bWatch)
        {
            FileSystemFolder folder = m_searchScope as FileSystemFolder;
            // Only an existing file system folder that supports change listening is watched; any
            // other scope leaves the watcher as it is.
            if (folder == null || !folder.IsListenForFolderChangesSupported || !Directory.Exists(m_searchScope.Path))
            {
                // do nothing
            }
            else if (bWatch)
            {
                // Set up watching from the scope folder
                //
                if (!m_FolderWatcher.EnableRaisingEvents)
                {
                    // Guarded by EnableRaisingEvents, which this branch turns on, so a repeated
                    // call does not attach the handlers twice.
                    m_FolderWatcher.Path = m_searchScope.Path;
                    m_FolderWatcher.Filter = "";
                    // Subfolders are watched only when the search itself is recursive, so events
                    // match what a search would find.
                    m_FolderWatcher.IncludeSubdirectories = Recursive;
                    m_FolderWatcher.NotifyFilter = NotifyFilters.FileName |
                                                   NotifyFilters.DirectoryName |
                                                   NotifyFilters.LastWrite;
                    // Add event handlers.
                    m_FolderWatcher.Changed += new FileSystemEventHandler(OnChanged);
                    m_FolderWatcher.Created += new FileSystemEventHandler(OnCreated);
                    m_FolderWatcher.Deleted += new FileSystemEventHandler(OnDeleted);
                    m_FolderWatcher.Renamed += new RenamedEventHandler(OnRename);
                    m_FolderWatcher.Error   += new ErrorEventHandler(OnError);
                    m_FolderWatcher.EnableRaisingEvents = true;
                }
            }
            else
            {
                // Stop watching
                //
                m_FolderWatcher.Changed -= new FileSystemEventHandler(OnChanged);
                m_FolderWatcher.Created -= new FileSystemEventHandler(OnCreated);
                m_FolderWatcher.Deleted -= new FileSystemEventHandler(OnDeleted);
                m_FolderWatcher.Renamed -= new RenamedEventHandler(OnRename);
                m_FolderWatcher.Error   -= new ErrorEventHandler(OnError);
                m_FolderWatcher.EnableRaisingEvents = false;
            }
        }


        protected override void OnDispose()
        {
            // Detach the watcher handlers first so no event reaches this search once it is being
            // disposed; the watcher itself goes even when the scope folder is gone, and so does a
            // pending refresh.
            ListenForChanges(false);
            m_FolderWatcher.Dispose();
            m_UpdateTimer.Stop();
            base.OnDispose();
        }

        public override void OnSearch(object sender, DoWorkEventArgs e)
        {
            m_bIsRefreshing = false;
            Start();
        }

        public override void OnRefresh(object sender, DoWorkEventArgs e)
        {
            m_bIsRefreshing = true;
            Start();
        }


        protected virtual void Start() // To be overriden
        {
        }

        public bool CanAddSearchResult(string path, bool bIncludeOtherFiles, 
            ref string shortcutTargetPath)
        {
            //
            // Checks if the path is in a hidden folder; if so, reject the file
            //
            string curPath = path;
            string root = Path.GetPathRoot(path);
            try
            {
                // Walks up from the path toward the drive root; a hidden folder anywhere on the
                // way rejects the item. The root is not tested, and an unreadable level counts as
                // a rejection.
                while (curPath != "" && curPath != root)
                {
                    DirectoryInfo dInfo = new DirectoryInfo(curPath);

                    if ((dInfo.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        return false;
                    }

                    curPath = Path.GetDirectoryName(curPath);
                }
            }
            catch (Exception)
            {
                return false;
            }

            // Reset after the hidden check so a rejected path keeps the value the caller passed
            // in.
            shortcutTargetPath = null;
            string extension = Path.GetExtension(path);

            //
            // Shortcut (.lnk): need to resolve the real target path
            //
            if (extension.Equals(".LNK", StringComparison.InvariantCultureIgnoreCase))
            {
                // This exact file name is always rejected, and the match is case sensitive.
                if (System.IO.Path.GetFileName(path) == "target.lnk")
                    return false;

                shortcutTargetPath = FileUtils.GetShortCutTargetPath(path);

                // A shortcut that resolves to nothing keeps its own ".lnk" extension and goes
                // through the file filters below.
                if (shortcutTargetPath != null)
                {
                    // the .lnk points to a folder
                    //
                    if (Directory.Exists(shortcutTargetPath))
                    {
                        // A shortcut to a folder is decided by IncludeFolders alone; the name and
                        // extension filters are not applied to it.
                        return IncludeFolders;
                    }

                    // the .lnk points to a file (or even another .lnk)
                    //
                    extension = Path.GetExtension(shortcutTargetPath);
                }
            }

            //
            // Folder: include it if it's a folder and we include folders
            //
            if (IncludeFolders && Directory.Exists(path))
            {
                shortcutTargetPath = FileUtils.GetShortCutTargetPath(path);
                return true;
            }

            //
            // File: include if it complies with extension  and MetaData filters
            //
            if (((m_includeFilterList.Contains(extension, StringComparer.InvariantCultureIgnoreCase) &&
                 MatchesSubType(path, extension) && MatchesTemplateCategory(path)) ||
                 (bIncludeOtherFiles && 
                 !m_includeIfNotTheseFilterList.Contains(extension, StringComparer.InvariantCultureIgnoreCase))) &&
                 File.Exists(path))
            {
                return true;
            }

            return false;
        }      

        /// <summary>
        /// True when no subtype filter is set; otherwise only .fill files whose cached subtype maps
        /// to a selected subtype pass.
        /// </summary>
        protected bool MatchesSubType(string path, string strExtension)
        {
            if (SubTypeFilterList == null || SubTypeFilterList.Count == 0)
                return true;

            //
            // Only FILL files will return something
            //
            if (strExtension.Equals(".FILL", StringComparison.InvariantCultureIgnoreCase))
            {
                CachedMetaData metaData = Provider.GetCachedMetaData(path);

                if (metaData != null)
                {
                    switch (metaData.AssetSubType)
                    {
                        case "bitmapTile":
                            return SubTypeFilterList.Contains(AssetSubType.BitmapFillTile);
                        case "vectorTile":
                            return SubTypeFilterList.Contains(AssetSubType.VectorFillTile);
                        case "fountain":
                            return SubTypeFilterList.Contains(AssetSubType.FountainFill);
                    }
                }
            }

            return false;
        }

        protected bool MatchesTemplateCategory(string path)
        {
            // With neither a template type nor an industry set, every file passes. With either one
            // set, a match on either passes, so the two filters combine as OR.
            if (String.IsNullOrEmpty(TemplateType) && String.IsNullOrEmpty(TemplateIndustry))
                return true;

            CachedMetaData metaData = Provider.GetCachedMetaData(path);
            if (metaData != null)
            {
                if (!String.IsNullOrEmpty(TemplateType) &&
                    metaData.Template_Type == TemplateType)
                   return true;

                if (!String.IsNullOrEmpty(TemplateIndustry) &&
                    metaData.Template_Industry == TemplateIndustry)
                    return true;
            }

            return false;
        }

        // Update ListView every so often while Searching
        //
        protected bool UpdateUI(ref List<ISearchResultViewModel> results)
        {
            // During a refresh nothing is pushed to Results; the method only reports when the
            // local batch reaches the maximum.
            if (m_bIsRefreshing)
            {
                return (results.Count >= MaxNumResultsToGet);
            }

            // Push when the batch is full or when it would reach the maximum. Once more than 30
            // results are shown, each push adds 250 to the batch size: 1, then 251, then 501, so
            // later pushes happen less often.
            if ((results.Count >= m_nNumToBuffer) ||
                (results.Count + Results.Count >= MaxNumResultsToGet))
            {
                Results.AddRange(results);
                results.Clear();
                if (Results.Count > 30)
                {
                    m_nNumToBuffer += 250; // + 250 v.i.s.
                }

                // True tells the caller to stop because the maximum has been reached.
                return (Results.Count >= MaxNumResultsToGet);
            }
            return false;
        }

        // handle FileSystemWatcher events
        //
        protected void OnDeleted(object source, FileSystemEventArgs e)
        {
            // 
            // Find this result in the Results
            //

            for (int i = Results.Count - 1; i >= 0; i--)
            {
                ISearchResultViewModel SRVM = Results[i];
                if (String.Compare(SRVM.URI, e.FullPath, true) == 0)  // ignore case
                {
                    // A delete event can come for a path that exists again, for example after a
                    // quick replace. In that case the entry is kept and only its picture is
                    // redone.
                    if (!File.Exists(SRVM.URI))
                    {
                        // remove it, as it was not a hit upon Refresh
                        Results.RemoveAt(i);
                    }
                    else
                    {
                        // just refresh the thumbnail
                        SRVM.UpdateThumbnail();
                    }
                    break;  // stop looking :)
                }
            }
        }

        protected void OnChanged(object source, FileSystemEventArgs e)
        {
            //
            // find this result in the Results
            //

            for (int i = Results.Count - 1; i >= 0; i--)
            {
                ISearchResultViewModel SRVM = Results[i];
                if (String.Compare(SRVM.URI, e.FullPath, true) == 0) // ignore case
                {
                    // refresh the thumbnail
                    SRVM.UpdateThumbnail();
                    break;  // stop looking :)
                }
            }
        }

        private bool CheckIfFileMatchesSearchCriteria(string path, ref string shortcutTargetPath)
        {
            if (RegularExp != null && RegularExp.Match(path).Success) // match filename with our pattern (catches if filename start or ends with pattern  
            {
                // examine filter to tell if includeOthers or only a given file-extension
                //
                bool bIncludeOtherFiles = (m_includeIfNotTheseFilterList.Count > 0);

                // Check if this file is already found or needs to be added
                //
                if (CanAddSearchResult(path, bIncludeOtherFiles, ref shortcutTargetPath))
                {
                    return true;
                }
            }
            return false;
        }

        protected void OnCreated(object source, FileSystemEventArgs e)
        {
            string shortcutTargetPath = null;
            if (CheckIfFileMatchesSearchCriteria(e.FullPath, ref shortcutTargetPath))
            {
                Results.Add(new FileSystemItemViewModel(e.FullPath, shortcutTargetPath, null));
            }
            // A new folder may hold matches that no event reports, so a debounced full refresh is
            // scheduled.
            if (Directory.Exists(e.FullPath))
            {
                StartUpdateTimer(); // it's a new folder we need to (re)start searching!
            }
        }

        protected void OnRename(object source, RenamedEventArgs e)
        {
            string shortcutTargetPath = null;
            // The match is checked first, but an existing entry under the old or new name takes
            // priority over adding a new one.
            bool isNewFileAMatch = CheckIfFileMatchesSearchCriteria(e.FullPath, ref shortcutTargetPath);

            // Check if this file is already found for old/new names, or needs to be added
            //
            for (int i = Results.Count - 1; i >= 0; i--)
            {
                ISearchResultViewModel SRVM = Results[i];
                if (String.Compare(SRVM.URI, e.OldFullPath, true) == 0)
                {
                    // Only the URI changes; the entry is kept even if the new name no longer
                    // matches the search.
                    SRVM.URI = e.FullPath; // no need to re-do all the properties...just URI needs to be updated
                    return; // job done!
                }
                else if (String.Compare(SRVM.URI, e.FullPath, true) == 0)
                {
                    return; // job done!
                }
            }

            // file not found in results and new path is a match: let's add it!
            //
            if (isNewFileAMatch)
            {
                Results.Add(new FileSystemItemViewModel(e.FullPath, shortcutTargetPath, null));
            }
        }

        protected void OnError(object source, ErrorEventArgs e)
        {
            Win32Exception win32ex = e.GetException() as Win32Exception;
            // The watcher errors 56 and 1450 occur when a watched share goes away; they are
            // ignored rather than refreshed, since a refresh would keep failing.
            if (win32ex != null && 
              (win32ex.NativeErrorCode == 56  /*ERROR_DEV_NOT_EXIST*/ || 
                win32ex.NativeErrorCode == 1450 /*ERROR_NO_SYSTEM_RESOURCES*/))
            {
                //
                // Issue #96558 - ignore if you are watching a share that became invalid though...
                //
            }
            else
            {
                // Start timer to try to update meta-list
                StartUpdateTimer();
            }
        }

        /// <summary>
        /// Debounce: each call restarts a 500 ms wait, so a burst of events leads to one refresh.
        /// The handler is removed before it is added so it is never attached twice.
        /// </summary>
        private void StartUpdateTimer()
        {
            m_UpdateTimer.Stop();
            m_UpdateTimer.Tick -= new EventHandler(OnTimer);
            m_UpdateTimer.Interval = TimeSpan.FromMilliseconds(500);
            m_UpdateTimer.Tick += new EventHandler(OnTimer);
            m_UpdateTimer.Start();
                
        }
        
        private void OnTimer(object sender, EventArgs e)
        {
            m_UpdateTimer.Stop();
            m_UpdateTimer.Tick -= new EventHandler(OnTimer);

            // While a search is still running, wait another 500 ms instead of refreshing over it.
            if (Running)
            {
                StartUpdateTimer(); // Wait for search to be done
            }
            else
            {
                RefreshSearch(); //Start refreshing now
            }
        }

        System.Windows.Threading.DispatcherTimer m_UpdateTimer = new System.Windows.Threading.DispatcherTimer();

    }
}
