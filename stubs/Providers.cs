// Stand-in for the host framework's Providers namespace: the part of the desktop asset browser
// that loads this plug-in. The browser itself is not rebuilt; this holds only what SearchLocal
// and the example call, doing the real work on the local disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyrofen.Utilities;

namespace Providers
{
    public enum AssetType { Fill }

    public enum AssetSubType { BitmapFillTile, VectorFillTile, FountainFill }

    public enum MetaDataID { Title }

    public enum SearchSource { }

    public interface ISearchResultItem
    {
    }

    public interface ISearchFolderManipulator
    {
    }

    public interface ISearchFolder : IDisposable
    {
        string Path { get; }
        SearchList<ISearchFolder> Subfolders { get; }
    }

    public interface ISearchResultViewModel
    {
        string URI { get; set; }
        ISearchResultItem Model { get; }
        void UpdateThumbnail();
    }

    public interface ITemplateSearch
    {
        string TemplateType { get; set; }
        string TemplateIndustry { get; set; }
        SearchSource Sources { get; set; }
    }

    /// <summary>
    /// What the host sets on a search and reads back from it.
    /// </summary>
    public interface ISearch : IDisposable
    {
        List<string> Tokens { get; set; }
        List<string> FilterListByFileExtensions { get; set; }
        List<string> FilterIfNotTheseListByFileExtensions { get; set; }
        bool Recursive { get; set; }
        bool IncludeFolders { get; set; }
        bool IsBrowsing { get; set; }
        int MaxNumResultsToGet { get; set; }
        List<AssetSubType> SubTypeFilterList { get; set; }
        List<ISearchFolder> MultipleSearchFolders { get; set; }
        SearchList<ISearchResultViewModel> Results { get; }
        double Progress { get; }
        bool Running { get; }
        bool CanAcceptFileDrops { get; }
        bool CanAcceptFolderDrops { get; }
        ISearchFolder Scope { get; }
        void Search();
        void RefreshSearch();
        void Cancel();
        void ListenForChanges(bool bWatch);
    }

    /// <summary>
    /// A list that the search thread, the file watcher and the host share; a foreach walks a copy.
    /// </summary>
    public class SearchList<T> : IEnumerable<T>
    {
        private readonly List<T> m_items = new List<T>();

        public int Count
        {
            get { lock (m_items) { return m_items.Count; } }
        }

        public T this[int index]
        {
            get { lock (m_items) { return m_items[index]; } }
        }

        public void Add(T item)
        {
            lock (m_items) { m_items.Add(item); }
        }

        public void AddRange(IEnumerable<T> items)
        {
            lock (m_items) { m_items.AddRange(items); }
        }

        public void RemoveAt(int index)
        {
            lock (m_items) { m_items.RemoveAt(index); }
        }

        public void Clear()
        {
            lock (m_items) { m_items.Clear(); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (m_items) { return m_items.ToList().GetEnumerator(); }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class FileSystemItem : PropertyChangeNotifier, ISearchResultItem
    {
        public FileSystemItem(string path)
        {
            Path = path;
            // The local provider's fixed id
            ProviderID = new Guid("6253a437-710e-4bda-9e51-052b9f3f41c1");
        }

        public string Path { get; private set; }
        public Guid ProviderID { get; set; }
        public List<Tuple<string, string>> UnknownAttributes { get; set; }
    }

    /// <summary>
    /// A folder on disk; its subfolders are listed once, and again after RefreshSubFolders.
    /// </summary>
    public class FileSystemFolder : FileSystemItem, ISearchFolder
    {
        private SearchList<ISearchFolder> m_subFolders = null;

        public FileSystemFolder(string path)
            : base(path)
        {
        }

        public virtual bool IsListenForFolderChangesSupported
        {
            get { return true; }
        }

        public SearchList<ISearchFolder> Subfolders
        {
            get
            {
                if (m_subFolders == null)
                {
                    SearchList<ISearchFolder> subFolders = new SearchList<ISearchFolder>();
                    foreach (string path in ListSubfolderPaths())
                    {
                        subFolders.Add(CreateSubfolder(path));
                    }
                    m_subFolders = subFolders;
                }
                return m_subFolders;
            }
        }

        public void RefreshSubFolders()
        {
            m_subFolders = null;
            NotifyPropertyChanged("Subfolders");
        }

        protected virtual IEnumerable<string> ListSubfolderPaths()
        {
            try
            {
                return Directory.GetDirectories(Path).OrderBy(path => path, StringComparer.Ordinal);
            }
            catch (Exception)
            {
                // A missing, null or unreadable path has no subfolders
                return new string[0];
            }
        }

        protected virtual ISearchFolder CreateSubfolder(string path)
        {
            return new FileSystemFolder(path);
        }
    }

    /// <summary>
    /// My Computer: one folder per ready drive.
    /// </summary>
    public class MyComputerFolder : FileSystemFolder
    {
        public MyComputerFolder()
            : base(null)
        {
        }

        public override bool IsListenForFolderChangesSupported
        {
            get { return false; }
        }

        protected override IEnumerable<string> ListSubfolderPaths()
        {
            return DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.RootDirectory.FullName);
        }
    }

    /// <summary>
    /// The network neighbourhood: its computers are the folders under the root that
    /// SEARCHLOCAL_NETWORK_ROOT names (none when unset), and a computer's shares are its subfolders.
    /// </summary>
    public class NetworkFolder : FileSystemFolder
    {
        private bool m_bIsNeighbourhood = false;

        public NetworkFolder()
            : base(Environment.GetEnvironmentVariable("SEARCHLOCAL_NETWORK_ROOT"))
        {
            m_bIsNeighbourhood = true;
        }

        private NetworkFolder(string computerPath)
            : base(computerPath)
        {
        }

        public override bool IsListenForFolderChangesSupported
        {
            get { return false; }
        }

        protected override ISearchFolder CreateSubfolder(string path)
        {
            return m_bIsNeighbourhood ? new NetworkFolder(path) : new FileSystemFolder(path);
        }
    }

    public class FileSystemItemViewModel : PropertyChangeNotifier, ISearchResultViewModel
    {
        public FileSystemItemViewModel(FileSystemItem item)
            : this(item.Path, null, item)
        {
        }

        /// <summary>
        /// Without a model, a folder path gets a FileSystemFolder and any other a FileSystemItem.
        /// </summary>
        public FileSystemItemViewModel(string path, string shortcutTarget, FileSystemItem model = null)
        {
            URI = path;
            ShortcutTarget = shortcutTarget;
            Model = model ?? (Directory.Exists(path) ? new FileSystemFolder(path) : new FileSystemItem(path));
        }

        public string URI { get; set; }
        public string ShortcutTarget { get; private set; }
        public ISearchResultItem Model { get; private set; }

        public void UpdateThumbnail()
        {
            // The view reads the picture again
            NotifyPropertyChanged("Thumbnail");
        }
    }

    public class CachedMetaData
    {
        public string AssetType { get; set; }
        public string AssetSubType { get; set; }
        public double CoreVersion { get; set; }
        public int NumPages { get; set; }
        public string PageDimensions { get; set; }
        public string PageSizeName { get; set; }
        public int PageOrientation { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public string Template_Industry { get; set; }
        public string Template_Type { get; set; }
        public string Template_Sided { get; set; }
        public string Template_Folds { get; set; }
        public string Title { get; set; }
    }

    public interface IProvider
    {
        ISearchFolder GetFolder(string path);
    }

    public interface IWindowsDesktopSearch
    {
        bool IsActive { get; }
        void Configure();
        void Download(string appLangDir);
    }

    public interface ITemplateProvider
    {
        List<string> GetTemplateTypes();
        List<string> GetTemplateIndustries();
        CachedMetaData GetCachedMetaData(string filePath);
        Dictionary<string, SearchList<ISearchResultViewModel>> CategoryDictionary { get; }
        double CategoryCacheProgress { get; }
    }

    public abstract class BaseProvider : PropertyChangeNotifier, IProvider
    {
        public ISearchFolder RootFolder { get; protected set; }

        public abstract Guid Guid { get; }
        public abstract string FeatureID { get; }
        public abstract bool IsDefaultChecked { get; }
        public abstract bool IsAvailable { get; set; }
        public abstract bool IsLibrary { get; }
        public abstract bool SupportsChildFolders { get; }
        public abstract bool SupportsEditProperties { get; }
        public abstract bool AllowItemsModification { get; }
        public abstract bool AllowListingItemProperties { get; }
        public abstract bool AllowAddingItemsToFavorites { get; }
        public abstract bool AllowFoldersDrag { get; }

        public abstract bool InitializeRootPath(string path);
        public abstract ISearch NewSearch(ISearchFolder searchScope, bool bSearching);
        public abstract ISearchFolder GetFolder(string path);
        public abstract ISearchResultViewModel ConstructItem(string path, string name, AssetType assetType,
            string description, string websiteUrl, string badgeId, bool bIsComp, string smallImageUrl,
            string largeImageUrl, List<Tuple<string, string>> unknownAttributes);
        public abstract ISearchResultViewModel ConstructItem(ISearchResultItem model);
        public abstract int DeleteItems(SearchList<ISearchResultViewModel> items);
    }

    /// <summary>
    /// Where the host registers its providers.
    /// </summary>
    public class SearchProviders
    {
        private static readonly SearchProviders s_instance = new SearchProviders();

        public static SearchProviders Instance
        {
            get { return s_instance; }
        }

        public IProvider LocalSearchProvider { get; set; }
    }
}
