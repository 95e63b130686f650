/*
 * Tests the local provider beyond searching. It covers the top folders of its root, the rebuild of
 * My Computer when a disc is mounted, and subtype and template filters read from zip metadata. It
 * also covers the template lists and how files add to them, items built from paths or models, and
 * deletion. Each test sets the environment values it needs and registers a new provider through
 * Host.Provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Providers;
using Xunit;

namespace SearchLocal.Tests
{
    /// <summary>
    /// The provider itself: its root folder, file metadata, items and deletion.
    /// </summary>
    public class ProviderTests
    {
        [Fact]
        public void RootFolderListsTheTopFoldersAndADiscChangeRebuildsMyComputer()
        {
            string profile = Host.Folder(false), shared = Host.Folder(false);
            Environment.SetEnvironmentVariable("USERPROFILE", profile);
            // The shared folder setting depends on the OS major version: ALLUSERSPROFILE before 6,
            // PUBLIC from 6 on.
            Environment.SetEnvironmentVariable(Environment.OSVersion.Version.Major < 6 ? "ALLUSERSPROFILE" : "PUBLIC", shared);
            LocalProvider provider = Host.Provider();
            List<ISearchFolder> top = provider.RootFolder.Subfolders.ToList();
            // The first three top folders come in this order: desktop, profile, shared. My
            // Computer and the network folder follow.
            Assert.Equal(new[] { Environment.GetFolderPath(Environment.SpecialFolder.Desktop), profile, shared },
                top.Take(3).Select(folder => folder.Path));
            Assert.IsType<MyComputerFolder>(top[3]);
            Assert.IsType<NetworkFolder>(top[4]);

            string disc = Host.Folder(false);
            Assert.DoesNotContain(disc, top[3].Subfolders.Select(folder => folder.Path));
            bool bNotified = false;
            provider.PropertyChanged += (sender, e) => bNotified |= e.PropertyName == "RootFolder";
            // A 4 MB ext2 image is loop-mounted on the empty folder, which adds a ready drive. The
            // test expects a RootFolder notice and the folder among the subfolders of the same
            // top[3] object.
            Host.Shell("truncate -s 4M " + disc + ".img && mkfs.ext2 -q -F " + disc + ".img && mount -o loop " + disc + ".img " + disc);
            try
            {
                Assert.True(Host.WaitFor(() => bNotified, 5000));
                Assert.Contains(disc, top[3].Subfolders.Select(folder => folder.Path));
            }
            finally
            {
                // Unmounting in finally leaves no mount behind when an assertion fails.
                Host.Shell("umount " + disc);
            }
        }

        [Fact]
        public void SubtypeFilterKeepsOnlyTheChosenFills()
        {
            string folder = Host.Folder(false, "plain.txt");
            foreach (string type in new[] { "bitmapTile", "vectorTile", "fountain" })
            {
                // Each .fill is a zip whose fill.properties names its type.
                Host.Zip(Path.Combine(folder, type + ".fill"), "fill.properties", "type=" + type);
            }
            ISearch search = Host.Search(folder, null, s =>
            {
                s.FilterListByFileExtensions = Host.List(".fill", ".txt");
                // Only bitmapTile and fountain are chosen. plain.txt is expected to be left out,
                // although .txt is on the extension list.
                s.SubTypeFilterList = new List<AssetSubType> { AssetSubType.BitmapFillTile, AssetSubType.FountainFill };
            });

            Assert.Equal("bitmapTile.fill,fountain.fill", Host.Found(search, folder));
        }

        [Fact]
        public void TemplateFilterKeepsMatchingDocumentsAndTheirMetadataIsReadOnce()
        {
            // With FR set, Title is expected to be the Title.FR value.
            Environment.SetEnvironmentVariable("SEARCHLOCAL_APP_LANG", "FR");
            string folder = Host.Folder(false);
            string brochure = Host.Zip(Path.Combine(folder, "brochure.cdr"), "document.properties", "NumPages=2",
                "PageSizeName=A4", "PageWidth=210.5", "Template_Type=Brochure", "Template_Category=retail",
                "Title.EN=Spring sale", "Title.FR=Soldes");
            Host.Zip(Path.Combine(folder, "menu.cdr"), "document.properties", "Template_Type=menu", "Template_Category=hospitality");
            Host.Zip(Path.Combine(folder, "flyer.cdr"), "document.properties", "Template_Type=flyer", "Template_Category=retail");
            ISearch search = Host.Search(folder, null, s =>
            {
                s.FilterListByFileExtensions = Host.List(".cdr");
                ((ITemplateSearch)s).TemplateType = "brochure";
                ((ITemplateSearch)s).TemplateIndustry = "hospitality";
            });
            // Type and industry match ignoring case, and either one suffices. brochure matches by
            // type and menu by industry, while flyer matches neither.
            Assert.Equal("brochure.cdr,menu.cdr", Host.Found(search, folder));

            LocalProvider provider = Host.Provider();
            CachedMetaData metaData = provider.GetCachedMetaData(brochure);
            Assert.Equal(2, metaData.NumPages);
            Assert.Equal("A4", metaData.PageSizeName);
            // PageWidth 210.5 must come back as the number from the text.
            Assert.Equal(210.5, metaData.PageWidth);
            Assert.Equal("Soldes", metaData.Title);
            // A second call must hand back the same object, not read the zip again.
            Assert.Same(metaData, provider.GetCachedMetaData(brochure));
        }

        [Fact]
        public void TemplateListsFollowTheApplicationAndTakeWhatFilesAddOnce()
        {
            Environment.SetEnvironmentVariable("SEARCHLOCAL_APP_FOLDER", "/opt/app/DrawHome");
            // Under DrawHome the type list is expected to hold brochure.
            Assert.Contains("brochure", Host.Provider().GetTemplateTypes());

            Environment.SetEnvironmentVariable("SEARCHLOCAL_APP_FOLDER", "/opt/app/Designer");
            LocalProvider provider = Host.Provider();
            // Under Designer the types are these four, in this order.
            Assert.Equal(new[] { "general standards", "iso", "ansi", "din" }, provider.GetTemplateTypes());
            string folder = Host.Folder(false);
            foreach (string name in new[] { "a.cdr", "b.cdr" })
            {
                // Reading a file's metadata is what adds its type and industry to the lists.
                provider.GetCachedMetaData(Host.Zip(Path.Combine(folder, name), "document.properties", "Template_Type=Banner", "Template_Category=Civil"));
            }
            // Civil from the files is added once, lowercased, after the four built-in industries.
            Assert.Equal("architectural,electrical,general,mechanical,civil", String.Join(",", provider.GetTemplateIndustries()));
            // Banner likewise appears just once, as banner.
            Assert.Single(provider.GetTemplateTypes(), "banner");
            // The setting is cleared so later tests see no application folder.
            Environment.SetEnvironmentVariable("SEARCHLOCAL_APP_FOLDER", null);
        }

        [Fact]
        public void ConstructedItemsAreFoldersOrFilesAndOnlyThisProvidersModelsAreTaken()
        {
            string folder = Host.Folder(false, "a.txt");
            LocalProvider provider = Host.Provider();
            List<Tuple<string, string>> attributes = new List<Tuple<string, string>> { Tuple.Create("rating", "5") };

            Assert.IsType<FileSystemFolder>(Construct(provider, folder, attributes).Model);
            // A folder path gives a FileSystemFolder model, and a file path gives a FileSystemItem
            // that keeps the given attributes list itself.
            FileSystemItem file = Assert.IsType<FileSystemItem>(Construct(provider, Path.Combine(folder, "a.txt"), attributes).Model);
            Assert.Same(attributes, file.UnknownAttributes);

            Assert.Equal(file.Path, provider.ConstructItem(file).URI);
            // A model with another ProviderID gives null, while this provider's own model rebuilds
            // an item with the same path.
            Assert.Null(provider.ConstructItem(new FileSystemItem(file.Path) { ProviderID = Guid.NewGuid() }));
        }

        [Fact]
        public void DeleteItemsRemovesFilesAndFoldersAndSkipsOnesThatFail()
        {
            string folder = Host.Folder(false, "a.txt", "sub/b.txt");
            LocalProvider provider = Host.Provider();
            SearchList<ISearchResultViewModel> items = new SearchList<ISearchResultViewModel>();
            foreach (string name in new[] { "a.txt", "missing.txt", "sub" })
            {
                items.Add(Construct(provider, Path.Combine(folder, name), null));
            }

            // missing.txt fails and is skipped, so two deletions count: a.txt, and sub with b.txt
            // inside. That leaves the folder empty.
            Assert.Equal(2, provider.DeleteItems(items));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        private static ISearchResultViewModel Construct(LocalProvider provider, string path, List<Tuple<string, string>> attributes)
        {
            // Every item is built as a Fill asset with the other fields null or false; only the
            // path, name and attributes vary.
            return provider.ConstructItem(path, Path.GetFileName(path), AssetType.Fill, null, null, null, false, null, null, attributes);
        }
    }
}
