using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using Cyrofen.Utilities;
using Providers;
using System.Windows;
using System.Diagnostics;
using System.Security.Permissions;
using PeldavelInterop;
using Microsoft.VisualBasic.FileIO;

namespace SearchLocal
{
    public class LocalProvider : BaseProvider, IWindowsDesktopSearch, ITemplateProvider
    {
        private RootFolder m_RootFolder = new RootFolder();
        private List<string> m_TemplateTypes = null; // cache once only
        private List<string> m_TemplateIndustries = null; // cache once only
        /// <summary>
        /// Per-file metadata cache keyed by the exact path string, so paths that differ only in
        /// case get separate entries.
        /// </summary>
        private Dictionary<string, CachedMetaData> m_FileToMetadata = null; // file-names to CachedMetaData caching
        private volatile bool m_bReadMetaData = false;

        public LocalProvider()
        {
            // Initialize our root folder
            //
            RootFolder = m_RootFolder;

            // Bind to a changed event
            //
            m_RootFolder.PropertyChanged += new PropertyChangedEventHandler(OnRootFolderChanged);
        }

        // interface implementation from IProvider
        //
        public override Guid Guid
        {
            // Fixed identity; ConstructItem(model) rejects items whose ProviderID differs, so
            // changing it orphans existing items.
            get { return new Guid("6253a437-710e-4bda-9e51-052b9f3f41c1"); }
        }

        public override string FeatureID
        {
            get { return "LocalProvider"; }
        }

        public override bool IsDefaultChecked
        {
            get { return false; }
        }

        public override bool IsAvailable
        {
            get { return true; }
            set {  /* do nothing */ }
        }

        public override bool IsLibrary
        {
            get { return false; }
        }

        public override bool SupportsChildFolders
        {
            get { return true; }
        }

        public override bool SupportsEditProperties
        {
            get { return true; }
        }

        public double FileFormatVersionSupported { get; set; }

        public override bool InitializeRootPath(string path)
        {
            // This provider does not support setting of path of root folder
            //
            return false;
        }

        // Delegate implementations
        //
        private void OnRootFolderChanged(object sender, PropertyChangedEventArgs e)
        {
            // Event change recieved from RootFolder property changed.
            // Notify outside that Provider has changed so that re-binding can occur
            //
            NotifyPropertyChanged("RootFolder");
        }

        public override ISearch NewSearch(ISearchFolder searchScope, bool bSearching)
        {
            // check if search target is a shortcut...since provider will use a folder/libraryl
            string targetPath = FileUtils.GetShortCutTargetPath(searchScope.Path);

            if (targetPath != null)
            {
                // it is a shortcut
                searchScope = GetFolder(targetPath); // get the folder
            }

            // The index is used only for a non-network scope, only when searching, and only when
            // the folder is indexed; every other case falls back to a scan.
            if (!(searchScope is NetworkFolder))    // WDS doesn't support UNC path ATM?
            {
                if (bSearching && IsFolderIndexed(searchScope))
                {
                    return new WDSSearch(this, searchScope);
                }
            }

            return new SlowSearch(this, searchScope);
        }

        private bool IsFolderIndexed(ISearchFolder folder)
        {
            try
            {
                Microsoft.Search.Interop.CSearchManager manager = new Microsoft.Search.Interop.CSearchManagerClass();
                Microsoft.Search.Interop.CSearchCatalogManager catalog = manager.GetCatalog("SystemIndex");
                Microsoft.Search.Interop.CSearchCrawlScopeManager scopeman = catalog.GetCrawlScopeManager();

                //
                // Special case for My Computer search scope: this special ISearchFolder isn't checkable for inclusion
                // in the Crawling scope, but IN REALITY it is indexed by WDS!
                // Same for Windows fonts folder: special case!
                //
                if (folder == null || folder is MyComputerFolder ||
                    (scopeman.IncludedInCrawlScope(folder.Path) != 0 &&
                    folder.Path != FontUtils.WindowsFontDir))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Do nothing -> means WDS is not installed. Fall through and return false
            }
            return false;
        }
        public override ISearchFolder GetFolder(string path)
        {
            return new FileSystemFolder(path);
        }

        /// <summary>
        /// Create an item given a local file path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override ISearchResultViewModel ConstructItem(string path, string name, AssetType assetType, 
            string description, 
            string websiteUrl, 
            string badgeId, 
            bool bIsComp, 
            string smallImageUrl, 
            string largeImageUrl, 
            List<Tuple<string, string>> unknownAttributes)
        {
            FileSystemItem item = null;

            //
            // differenciator between folder and file: if the given path exists as a directory, we create a FileSystemFolder
            // last user doesn' have his connection working, but path exists => we don't know; default to a FileSystemItem instead
            //
            if (System.IO.Directory.Exists(path))
            {
                item = new FileSystemFolder(path);
            }
            else
            {
                item = new FileSystemItem(path);
            }

            if (item == null)
                return null;

            // Give the unknown attributes with which to work
            item.UnknownAttributes = unknownAttributes;

            // Create our view model with the unknown attributes in hand...
            return new FileSystemItemViewModel(item);
        }

        /// <summary>
        /// From a model (most likely from clipboard), create a viewmodel if matching
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public override ISearchResultViewModel ConstructItem(ISearchResultItem model)
        {
            FileSystemItem item = model as FileSystemItem;

            if (item == null || item.ProviderID != Guid)
                return null;

            return new FileSystemItemViewModel(item);
        }

        // interface implementation from IWindowsDesktopSearch
        // 
        public bool IsActive
        {
            get
            {
                try
                {
                    Microsoft.Search.Interop.CSearchManager manager = new Microsoft.Search.Interop.CSearchManagerClass();
                    if (manager != null)
                        return true;
                }
                catch (Exception)
                {
                    // do nothing...WDS might not even be installed...
                    // result is false, i.e not installed or disabled
                }
                return false;
            }
        }

        public void Configure()
        {
            Process.Start("rundll32.exe", "shell32.dll,Control_RunDLL srchadmin.dll");
        }

        public void Download(string appLangDir)
        {
            string url = "http://apps.example/redirect?_redirect=command&app=cdgs&version=x5&function=msds&lang=" + appLangDir;
            Process.Start(new ProcessStartInfo(url));
        }

        // interface implementation from ITemplateProvider 
        //
        public List<string> GetTemplateTypes()
        {
            // this call is non-blocking...join/wait for caching to be ready 
            // since it might have already finished, no need to wait...
            if (!m_bReadMetaData)
            {
                // The cheap flag check outside the lock skips the lock on most calls; the flag is
                // set only once the lists are filled, and ReadMetaData checks it again, so it runs
                // only once.
                lock (this)
                {
                    ReadMetaData();
                }
            }

            return m_TemplateTypes;
        }

        public List<string> GetTemplateIndustries()
        {
            // this call is non-blocking...join/wait for caching to be ready 
            // since it might have already finished, no need to wait...
           if (!m_bReadMetaData)
           {
               lock (this)
               {
                   ReadMetaData();
               }
           }
           return m_TemplateIndustries;
        }

        public CachedMetaData GetCachedMetaData(string filePath)
        {
            // this call is non-blocking only if the cache has already been read & cached
            if (!m_bReadMetaData)
            {
                lock (this)
                {
                    ReadMetaData();
                }
            }

            CachedMetaData metaData = null;
            
            // if m_FileToMetadata[filePath] exists, then we have cached info =>
            // => speedup the query, as this is faster than FillContainer/CdrContainer properties!
            //
            lock (m_FileToMetadata)
            {
                if (m_FileToMetadata.TryGetValue(filePath, out metaData))
                {
                    return metaData;
                }
            }
            
            // return our metadata object with our results
            return CacheFileMetadata(filePath);
        }

        public Dictionary<string, SearchList<ISearchResultViewModel>> CategoryDictionary
        {
            get { return null; } // local provider doesn't provide categories
        }

        public double CategoryCacheProgress
        {
            get { return 100; } // local provider never needs caching!
        }

        // helpers
        //
        private void ReadMetaData()
        {
            // The lists are built once per provider. Later files can still add entries to them
            // through CacheFileMetadata.
            if (m_bReadMetaData)
                return;

            m_TemplateTypes = new List<string>();
            m_TemplateIndustries = new List<string>();
            m_FileToMetadata = new Dictionary<string, CachedMetaData>();

            // Type & Industry List
            //
            string strAppName = Path.GetFileName(AppBoxInfo.GetInstance().AppCurrentLangAppFolder);

            // The type and industry lists depend on the app folder name: these four names get the
            // graphics list, and any other name gets the CAD list.
            bool isGraphics = ((String.Compare(strAppName, "Draw", true) == 0) ||
                            (String.Compare(strAppName, "DrawHome", true) == 0) ||
                            (String.Compare(strAppName, "DrawSE", true) == 0) ||
                            (String.Compare(strAppName, "DrawEssentials", true) == 0));

            if (isGraphics)
            {
                AddCategory("advertisement", false);
                AddCategory("brochure", false);
                AddCategory("business card", false);
                AddCategory("business stationery", false);
                AddCategory("catalog", false);
                AddCategory("certificate", false);
                AddCategory("datasheet", false);
                AddCategory("envelope", false);
                AddCategory("flyer", false);
                AddCategory("greeting card", false);
                AddCategory("letterhead", false);
                AddCategory("menu", false);
                AddCategory("newsletter", false);
                AddCategory("other promotional", false);
                AddCategory("other", false);
                AddCategory("postcard", false);
                AddCategory("poster", false);
                AddCategory("hospitality", true);
                AddCategory("retail", true);
                AddCategory("services", true);
                AddCategory("education", true);
                AddCategory("community", true);
                AddCategory("recreation", true);
                AddCategory("other", true);
            }
            else // CAD
            {
                AddCategory("general standards", false);
                AddCategory("iso", false);
                AddCategory("ansi", false);
                AddCategory("din", false);
                AddCategory("architectural", true);
                AddCategory("electrical", true);
                AddCategory("general", true);
                AddCategory("mechanical", true);
            }

            m_bReadMetaData = true;
        }

        private CachedMetaData CacheFileMetadata(string filePath)
        {
            CachedMetaData metaData;
            try
            {
                // Only zip-based containers are read; any other file gets no metadata and is not
                // cached, so it is read again on the next call.
                if (!ZipContainer.IsZipContainer(filePath))
                    return null;

                // not in cache, we need to create metadata entry, and read all the fields...
                //
                metaData = new CachedMetaData();

                if (FillContainer.IsFillContainer(filePath))
                {
                    using (FillContainer fillFile = new FillContainer(filePath, ZipFileOpenMode.Read))
                    {
                        metaData.AssetType = AssetType.Fill.ToString();
                        metaData.AssetSubType = fillFile.Type.ToString();
                        fillFile.Close();
                    }
                }
                else if (CdrContainer.IsCdrContainer(filePath))
                {
                    using (CdrContainer cdrFile = new CdrContainer(filePath, ZipFileOpenMode.Read))
                    {
                        metaData.AssetType = AssetType.Fill.ToString();
                        metaData.CoreVersion = cdrFile.GetValueMetadata<int>(CdrMetadataProperty.CoreVersion);
                        metaData.NumPages = cdrFile.GetValueMetadata<int>(CdrMetadataProperty.NumPages);
                        metaData.PageDimensions = cdrFile.GetStringMetadata(CdrMetadataProperty.PageDimensions);
                        metaData.PageSizeName = cdrFile.GetStringMetadata(CdrMetadataProperty.PageSizeName);
                        metaData.PageOrientation = cdrFile.GetValueMetadata<int>(CdrMetadataProperty.PageOrientation);
                        metaData.PageWidth = cdrFile.GetValueMetadata<double>(CdrMetadataProperty.PageWidth);
                        metaData.PageHeight = cdrFile.GetValueMetadata<double>(CdrMetadataProperty.PageHeight);
                        // Template strings are stored in lowercase, so template filters must be
                        // compared in lowercase.
                        metaData.Template_Industry = cdrFile.GetStringMetadata(CdrMetadataProperty.Template_Category).ToLower();
                        metaData.Template_Type = cdrFile.GetStringMetadata(CdrMetadataProperty.Template_Type).ToLower();
                        metaData.Template_Sided = cdrFile.GetStringMetadata(CdrMetadataProperty.Template_Sided).ToLower();
                        metaData.Template_Folds = cdrFile.GetStringMetadata(CdrMetadataProperty.Template_Folds).ToLower();
                        PeldavelInterop.MultiLanguageString title = cdrFile.GetMultiLanguageStringMetadata((PeldavelInterop.MetadataProperty)MetaDataID.Title); // get the file's localized title
                        if (title != null)
                        {
                            metaData.Title = title.GetLangString(AppBoxInfo.GetInstance().AppLangDir);
                        }

                        cdrFile.Close();

                        // Add industry info to lists, under the lock that ReadMetaData fills them in
                        lock (this)
                        {
                            AddCategory(metaData.Template_Type, false);
                            AddCategory(metaData.Template_Industry, true);
                        }
                    }
                }

                // cache the meta-data for this file-name
                lock (m_FileToMetadata)
                {
                    // Add it only if it doesn't exist...in case the file was allows added before we cached it
                    //
                    CachedMetaData metaData2;
                    // If another thread has already stored an entry, the existing one is kept and
                    // this copy is simply returned.
                    if (!m_FileToMetadata.TryGetValue(filePath, out metaData2))
                    {
                        m_FileToMetadata.Add(filePath, metaData);
                    }
                }

                // return our metadata object with our results
                return metaData;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Adds a name to the industry or type list once, skipping duplicates with a case-sensitive
        /// match.
        /// </summary>
        private void AddCategory(string name, bool bIndustry)
        {
            if (bIndustry)
            {
                if (!m_TemplateIndustries.Contains(name))
                {
                    m_TemplateIndustries.Add(name);
                }
            }
            else
            {
                if (!m_TemplateTypes.Contains(name))
                {
                    m_TemplateTypes.Add(name);
                }
            }
        }


        public override bool AllowItemsModification
        {
            get { return true; }
        }

        public override bool AllowListingItemProperties
        {
            get { return true; }
        }

        public override bool AllowAddingItemsToFavorites
        {
            get { return true; }
        }

        public override bool AllowFoldersDrag
        {
            get { return true; }
        }

        public override int DeleteItems(SearchList<ISearchResultViewModel> items)
        {
            int nDeletedItems = 0;

            // Each item goes to the recycle bin with the shell dialogs shown. A cancel or any
            // failure skips that item, so the count covers only the items that were deleted.
            foreach (ISearchResultViewModel itemToBeDeleted in items)
            {
                try
                {
                    FileSystemItem fileSystemItemToBeDeleted = itemToBeDeleted.Model as FileSystemItem;
                    if (fileSystemItemToBeDeleted != null)
                    {
                        if (fileSystemItemToBeDeleted is ISearchFolder)
                            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(fileSystemItemToBeDeleted.Path,
                                UIOption.AllDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                        else
                            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(fileSystemItemToBeDeleted.Path,
                                UIOption.AllDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                        ++nDeletedItems;
                    }
                }
                catch (Exception) {}
            }

            return nDeletedItems;
        }
    }
}
