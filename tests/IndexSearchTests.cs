/*
 * Runs searches on folders made under Host.IndexedRoot, which Host puts in
 * SEARCHLOCAL_INDEXED_FOLDERS and so in the default crawl scope of CSearchCrawlScopeManager. These
 * searches are expected to be WDSSearch, whose rows SystemIndex.Query reads from the disk. The
 * tests check recursion, extension lists longer than one batch, and quotes inside literals. They
 * also check searches over several folders with the crawl scope those searches leave behind, and
 * the provider's status and Configure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Search.Interop;
using Providers;
using Xunit;

namespace SearchLocal.Tests
{
    /// <summary>
    /// The Windows Search query (WDSSearch) and the provider's Windows Search status, and the
    /// rules they rest on.
    /// </summary>
    public class IndexSearchTests
    {
        [Fact]
        public void SearchInsideTheIndexReadsTheMatchingFilesFromTheIndex()
        {
            string folder = Host.Folder(true, "report.txt", "report.md", "sub/report2.txt", "notes.txt");

            ISearch search = Host.Search(folder, "report", s => { });
            Assert.Equal("WDSSearch", search.GetType().Name);
            // Without Recursive only the top folder counts. report.md fails the .txt filter,
            // notes.txt lacks the word, and sub/report2.txt lies deeper.
            Assert.Equal("report.txt", Host.Found(search, folder));

            search = Host.Search(folder, "report", s => s.Recursive = true);
            Assert.Equal("report.txt,sub/report2.txt", Host.Found(search, folder));

            ISearchFolder scope = new FileSystemFolder(folder);
            // An empty word string still makes a search, not a browse, since Host passes words !=
            // null. With no tokens no row is expected, yet the search must end at 100 and keep the
            // very scope object given.
            search = Host.Search(scope, "", s => s.Recursive = true);
            Assert.Equal(0, search.Results.Count);
            Assert.Equal(100.0, search.Progress);
            Assert.Same(scope, search.Scope);
        }

        [Fact]
        public void ExtensionsGoToTheQueryInBatchesOf70()
        {
            string folder = Host.Folder(true, "report.e3", "report.e72", "report.e99");
            // The list runs from .e0 to .e74, and .e72 lies past the first 70. It is found only if
            // the extensions beyond the first batch reach the query too; .e99 is on no list.
            ISearch search = Host.Search(folder, "report", s => s.FilterListByFileExtensions =
                Enumerable.Range(0, 75).Select(n => ".e" + n).ToList());

            Assert.Equal("report.e3,report.e72", Host.Found(search, folder));

            search = Host.Search(folder, "report", s => s.FilterListByFileExtensions =
                Enumerable.Range(0, 70).Select(n => ".e" + n).ToList());
            // With exactly 70 extensions, .e72 is no longer listed.
            Assert.Equal("report.e3", Host.Found(search, folder));
        }

        [Fact]
        public void QuotesInFoldersAndWordsStayInsideTheirLiterals()
        {
            string folder = Path.Combine(Host.Folder(true, "it's/o'neil report.txt", "it's/neil.txt"), "it's");
            // GenerateSQLFromUserQuery doubles the quote in o'neil, and s_term reads a literal
            // with doubled quotes whole and halves them. The folder it's and the word therefore
            // keep their quotes, and neil.txt, lacking o'neil, is left out.
            ISearch search = Host.Search(folder, "o'neil", s => { });

            Assert.Equal("o'neil report.txt", Host.Found(search, folder));
        }

        [Fact]
        public void SeveralFoldersAreAddedToTheCrawlScopeAndQueriedTogether()
        {
            string first = Host.Folder(true, "report-1.txt"), second = Host.Folder(false, "report-2.txt");
            // report-3.txt is indexed but lies outside both search folders, so it must not be
            // found.
            Host.Folder(true, "report-3.txt");
            // A folder that the user put in the crawl scope stays there
            string users = Host.Folder(false);
            CSearchCrawlScopeManager scopes = new CSearchManager().GetCatalog("SystemIndex").GetCrawlScopeManager();
            scopes.AddUserScopeRule("file:///" + users + "\\", 1, 1, 0);
            scopes.SaveAll();
            ISearch search = Host.Search(first, "report", s =>
            {
                s.Recursive = true;
                s.MultipleSearchFolders = new List<ISearchFolder> { new FileSystemFolder(first), new FileSystemFolder(second) };
            });

            Assert.Equal("WDSSearch", search.GetType().Name);
            // SystemIndex.Items walks only query scopes that lie in the saved rules. For
            // report-2.txt to be found from its unindexed folder, the search must therefore add
            // that folder first.
            Assert.Equal("report-1.txt,report-2.txt", Host.Found(search, null));
            // The rule saved before the search must survive whatever scope the search saves.
            Assert.Equal(1, new CSearchManager().GetCatalog("SystemIndex").GetCrawlScopeManager().IncludedInCrawlScope(users));
        }

        [Fact]
        public void WindowsSearchIsActiveAndConfigureOpensTheIndexingOptionsPanel()
        {
            string log = Path.Combine(Host.Folder(false), "panel.log");
            Environment.SetEnvironmentVariable("SEARCHLOCAL_PANEL_LOG", log);
            LocalProvider provider = Host.Provider();

            Assert.True(provider.IsActive);
            provider.Configure();
            // Configure is expected to write the command it runs to the log named by
            // SEARCHLOCAL_PANEL_LOG, but not at once, hence the wait.
            Assert.True(Host.WaitFor(() => File.Exists(log), 5000));
            Assert.Contains("shell32.dll,Control_RunDLL srchadmin.dll", File.ReadAllText(log));
        }
    }
}
