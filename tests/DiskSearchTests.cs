/*
 * Runs the disk-walking search end to end through Host, on folders made under Host.Root. That
 * folder lies outside the indexed root that Host puts in SEARCHLOCAL_INDEXED_FOLDERS, so several
 * tests expect a SlowSearch. Each test builds its own tree and lets Host.Search apply the default
 * .txt filter and its setUp. It then waits for the search to end and compares the sorted relative
 * paths that Host.Found returns. The tests cover browsing and hidden folders, the result cap, word
 * and extension matching, shell links, several roots, refresh, the network folder and My Computer.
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
    /// The disk walk (SlowSearch) and the rules it rests on.
    /// </summary>
    public class DiskSearchTests
    {
        [Fact]
        public void BrowsingListsFoldersAndFilteredFilesButNothingInHiddenFolders()
        {
            // Every name here is a file, and d.txt sits in a folder whose name starts with a dot.
            string folder = Host.Folder(false, "a.txt", "b.md", "sub/c.txt", ".hidden/d.txt");
            ISearch search = Host.Search(folder, null, s => { s.IsBrowsing = true; s.IncludeFolders = true; s.Recursive = true; });

            Assert.Equal("SlowSearch", search.GetType().Name);
            string found = Host.Found(search, folder);
            // Found sorts ordinally, and '.' (0x2E) sorts before 'a', so a listed .hidden folder
            // would lead the string. Contains checks only the run from a.txt on. In that run, sub
            // appears because IncludeFolders is set, and b.md is left out by Host's default .txt
            // filter.
            Assert.Contains("a.txt,sub,sub/c.txt", found);
            Assert.DoesNotContain("b.md", found);
            Assert.DoesNotContain("d.txt", found);
            // Progress must stand at 100 once the walk has ended.
            Assert.Equal(100.0, search.Progress);
        }

        [Fact]
        public void ResultsStopAtTheCap()
        {
            // Past 30 results they are pushed in batches, which must stop at the cap too
            string folder = Host.Folder(false, Enumerable.Range(0, 40).Select(n => n + ".txt").Concat(new[] { "sub/x.txt" }).ToArray());
            // There are 41 .txt files, one of them in sub, and the cap is 35. The count must be
            // exactly 35, not the 40 of the top folder or all 41.
            ISearch search = Host.Search(folder, null, s => { s.Recursive = true; s.MaxNumResultsToGet = 35; });

            Assert.Equal(35, search.Results.Count);
        }

        [Fact]
        public void SearchOutsideTheIndexFindsNamesHoldingEveryWord()
        {
            // The words must match in any order and case. alpha.txt lacks beta, beta alpha.png
            // fails the extension list, and the folder alphabet is expected to be left out.
            string folder = Host.Folder(false, "alpha beta.txt", "Beta-Alpha.md", "alpha.txt", "beta alpha.png", "alphabet/");
            // This list replaces Host's .txt default, and "md" without its dot is still expected
            // to match.
            ISearch search = Host.Search(folder, "alpha beta", s => s.FilterListByFileExtensions = Host.List(".txt", "md"));

            Assert.Equal("SlowSearch", search.GetType().Name);
            // Ordinal order puts 'B' (0x42) before 'a' (0x61), so Beta-Alpha.md comes first.
            Assert.Equal("Beta-Alpha.md,alpha beta.txt", Host.Found(search, folder));
        }

        [Fact]
        public void IncludeIfNotTheseTakesEveryOtherExtension()
        {
            string folder = Host.Folder(false, "x.txt", "x.md", "x.png");

            // Host's .txt include list is still set, yet x.md is expected too, because the
            // not-these list takes every extension but .png.
            ISearch search = Host.Search(folder, "x", s => s.FilterIfNotTheseListByFileExtensions = Host.List(".png"));
            Assert.Equal("x.md,x.txt", Host.Found(search, folder));

            // The include list still takes what it names
            search = Host.Search(folder, "x", s => s.FilterListByFileExtensions = s.FilterIfNotTheseListByFileExtensions = Host.List(".png"));
            // With .png on both lists, the include list takes x.png and the other list takes the
            // rest, so all three are found.
            Assert.Equal("x.md,x.png,x.txt", Host.Found(search, folder));
        }

        [Fact]
        public void ShortcutsAreFilteredByTheirTargetsAndAShortcutScopeSearchesItsTarget()
        {
            string target = Host.Folder(false, "doc.txt", "pic.png");
            string folder = Host.Folder(false);
            // Host.Link writes a shell link whose only target data is a LinkInfo local base path.
            Host.Link(Path.Combine(folder, "doc.lnk"), Path.Combine(target, "doc.txt"));
            Host.Link(Path.Combine(folder, "pic.lnk"), Path.Combine(target, "pic.png"));
            Host.Link(Path.Combine(folder, "target.lnk"), Path.Combine(target, "doc.txt"));
            Host.Link(Path.Combine(folder, "dir.lnk"), target);

            ISearch search = Host.Search(folder, null, s => { });
            // Browsing with the .txt filter keeps doc.lnk, while pic.lnk points at a .png and
            // dir.lnk at a folder.
            Assert.Equal("doc.lnk", Host.Found(search, folder));

            search = Host.Search(Path.Combine(folder, "dir.lnk"), "doc", s => { });
            // A scope given as a link path is searched as its target. The URIs therefore lie under
            // target, and Found cuts them against that folder.
            Assert.Equal("doc.txt", Host.Found(search, target));
        }

        [Fact]
        public void AShortcutToAFolderIsTakenByIncludeFoldersAlone()
        {
            string folder = Host.Folder(false);
            Host.Link(Path.Combine(folder, "dir.lnk"), Host.Folder(false));

            // A link to a folder is not taken by a .lnk extension filter, only by IncludeFolders.
            Assert.Equal("", Host.Found(Host.Search(folder, "dir", s => s.FilterListByFileExtensions = Host.List(".lnk")), folder));
            Assert.Equal("dir.lnk", Host.Found(Host.Search(folder, "dir", s => s.IncludeFolders = true), folder));
        }

        [Fact]
        public void SeveralFoldersAreWalkedInOneSearch()
        {
            string first = Host.Folder(false, "report-1.txt"), second = Host.Folder(false, "report-2.txt", "other.txt");
            ISearch search = Host.Search(first, "report", s => s.MultipleSearchFolders =
                new List<ISearchFolder> { new FileSystemFolder(first), new FileSystemFolder(second) });

            Assert.Equal("SlowSearch", search.GetType().Name);
            // Found is given no folder, so it lists bare names from both roots; other.txt lacks
            // the word.
            Assert.Equal("report-1.txt,report-2.txt", Host.Found(search, null));
            Assert.Equal(100.0, search.Progress);
        }

        [Fact]
        public void RefreshKeepsThePlaceOfResultsStillFoundAndAppendsNewOnes()
        {
            string folder = Host.Folder(false, "r1.txt", "r2.txt", "r3.txt", "r4.txt");
            ISearch search = Host.Search(folder, "r", s => { });
            List<string> before = search.Results.Select(result => result.URI).ToList();

            // before holds the URIs in result order, so the second one is deleted whatever its
            // name.
            File.Delete(before[1]);
            string added = Path.Combine(folder, "r5.txt");
            File.WriteAllText(added, "");
            search.RefreshSearch();
            // RefreshSearch returns before the search ends, so the test waits before reading the
            // results.
            Host.Wait(search);

            // The survivors keep their places, and r5.txt, found only by the refresh, goes at the
            // end.
            Assert.Equal(new[] { before[0], before[2], before[3], added }, search.Results.Select(result => result.URI));
        }

        [Fact]
        public void NetworkListsComputersAndSharesAndARecursiveSearchFindsFilesInShares()
        {
            string network = Host.Folder(false, "pc1/share1/report.txt", "pc1/share2/", "pc2/");
            // With this setting pointing at the tree, the test expects pc1 and pc2 to be listed as
            // computers and the folders under pc1 as its shares.
            Environment.SetEnvironmentVariable("SEARCHLOCAL_NETWORK_ROOT", network);
            NetworkFolder neighbourhood = Host.Provider().RootFolder.Subfolders.OfType<NetworkFolder>().Single();

            ISearch search = Host.Search(neighbourhood, null, s => s.IsBrowsing = true);
            // Browsing the neighbourhood lists the computer folders pc1 and pc2.
            Assert.Equal("pc1,pc2", Host.Found(search, network));

            search = Host.Search(neighbourhood.Subfolders[0], null, s => s.IsBrowsing = true);
            Assert.Equal("pc1/share1,pc1/share2", Host.Found(search, network));

            search = Host.Search(neighbourhood, "report", s => s.Recursive = true);
            Assert.Equal("SlowSearch", search.GetType().Name);
            // The recursive search reaches report.txt inside a share and is expected to walk the
            // disk.
            Assert.Equal("pc1/share1/report.txt", Host.Found(search, network));
        }

        [Fact]
        public void MyComputerListsOneFolderPerReadyDriveAndCountsAsIndexed()
        {
            MyComputerFolder myComputer = Host.Provider().RootFolder.Subfolders.OfType<MyComputerFolder>().Single();

            ISearch search = Host.Search(myComputer, null, s => { s.IsBrowsing = true; s.IncludeFolders = true; });
            // The results must match the ready drives one for one, in DriveInfo.GetDrives order.
            Assert.Equal(DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.RootDirectory.FullName),
                search.Results.Select(result => result.URI));

            // A search of My Computer is expected to be a WDSSearch, unlike the recursive network
            // search above.
            Assert.Equal("WDSSearch", Host.Provider().NewSearch(myComputer, true).GetType().Name);
        }
    }
}
