/*
 * RootFolder is the read-only top of the local folder tree. It has no path, title or icon and
 * accepts no drops. Its children are a fixed list built on the first read of Subfolders: Desktop,
 * the user profile, a shared profile folder, My Computer and Network. A DiscFinder started in the
 * constructor reports disc changes, and the handler refreshes the My Computer child and raises a
 * Subfolders change, which LocalProvider passes on as a RootFolder change.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Cyrofen.Utilities;
using Providers;
using System.Windows;
using System.Security.Permissions;

namespace SearchLocal
{
    class RootFolder : PropertyChangeNotifier, ISearchFolder
    {
        private SearchList<ISearchFolder> m_subFolders = null;
        private DiscFinder m_DiscFinder = new DiscFinder();

        public RootFolder()
        {
            m_DiscFinder.DiscChanged += new EventHandler<EventArgs>(OnDiscChanged);
            // Subscribing before events start means the first disc change already reaches
            // OnDiscChanged.
            m_DiscFinder.BeginHandlingDiscEvents();
        }

        public string Title
        {
            get { return ""; }
            set { }
        }

        public string FullDisplayName
        {
            get { return this.Path; }
        }

        public string Path
        {
            get { return null; }
        }

        public object Icon
        {
            get { return null; }
        }

        public override string ToString()
        {
            return Title;
        }

        public bool HasChildren
        {
            get { return true; }
        }

        public bool LoadChildrenOnDemand
        {
            get { return false; }
        }

        /// <summary>
        /// Stays false until Subfolders is first read, because the list is built lazily there.
        /// </summary>
        public bool AreChildrenLoaded
        {
            get;
            private set;
        }

        public bool CanAcceptFileDrops
        {
            get { return false; }
        }

        public bool CanAcceptFolderDrops
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// Returns null for every path, so no folder is ever found through the root.
        /// </summary>
        public ISearchFolder FindSubfolder(string path)
        {
            // Avoid resource hungry throw+catch clause, bugz #32396
            return null;
        }

        public ISearchFolderManipulator Manipulator
        {
            get { return null; }
        }

        public ISearchResultItem SearchResultItem
        {
            get { return null; }
        }

        public bool CanInvert
        {
            get { return false; }
        }

        // children folders can be bound afterwards
        //
        public SearchList<ISearchFolder> Subfolders
        {
            get 
            {
                // The list is built only once, and later reads return that same instance.
                if (m_subFolders == null)
                {
                    try
                    {
                        m_subFolders = new SearchList<ISearchFolder>();
                        m_subFolders.Add(new FileSystemFolder(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)));
                        m_subFolders.Add(new FileSystemFolder(Environment.GetEnvironmentVariable("USERPROFILE")));
                        // A major version below 6 uses ALLUSERSPROFILE and anything else uses
                        // PUBLIC, so a version of 6.1 picks PUBLIC.
                        if(Environment.OSVersion.Version.Major < 6)
                        {
                            m_subFolders.Add(new FileSystemFolder(Environment.GetEnvironmentVariable("ALLUSERSPROFILE")));
                        }
                        else
                        {
                            m_subFolders.Add(new FileSystemFolder(Environment.GetEnvironmentVariable("PUBLIC")));
                        }
                        m_subFolders.Add(new MyComputerFolder());
                        m_subFolders.Add(new NetworkFolder());
                    }
                    catch (Exception) { }
                    // If a lookup throws, the list keeps only the folders added before it and is
                    // still marked as loaded, so it is never rebuilt.
                    AreChildrenLoaded = true;
                }
                return m_subFolders;
            }
        }

        private void OnDiscChanged(object sender, EventArgs e)
        {
            // Before the first Subfolders read there is nothing to refresh, but the change below
            // is still raised.
            if (m_subFolders != null)
            {
                foreach (FileSystemFolder folder in m_subFolders)
                {
                    if (folder is MyComputerFolder)
                    {
                        folder.RefreshSubFolders();
                    }
                }
            }
            NotifyPropertyChanged("Subfolders");
        }
    }
}
