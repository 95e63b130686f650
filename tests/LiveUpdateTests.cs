/*
 * Checks that a search listening for changes keeps its results in step with the disk. A changed
 * file raises a Thumbnail notice, and created, deleted and renamed files and a folder moved in are
 * reflected in the results. Nothing changes once listening stops. Each change waits for its
 * expected list through Change before the next one starts.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Providers;
using Xunit;

namespace SearchLocal.Tests
{
    /// <summary>
    /// The results follow the disk while the search listens for changes.
    /// </summary>
    public class LiveUpdateTests
    {
        [Fact]
        public void ResultsFollowTheDiskWhileListeningAndANewFolderBringsARefresh()
        {
            // The files go outside the index, so the search walks the disk.
            string folder = Host.Folder(false, "report-old.txt", "report-gone.txt", "report-changed.txt");
            LocalProvider provider = Host.Provider();
            ISearch search = provider.NewSearch(provider.GetFolder(folder), true);
            search.Tokens = Host.List("report");
            search.FilterListByFileExtensions = Host.List(".txt");
            search.Recursive = true;
            // Listening is turned on before Run starts the search.
            search.ListenForChanges(true);
            Host.Run(search);
            string found = "report-changed.txt,report-gone.txt,report-old.txt";
            Assert.Equal(found, Host.Found(search, folder));

            bool bThumbnail = false;
            ISearchResultViewModel changed = search.Results.Single(result => result.URI.EndsWith("changed.txt"));
            ((INotifyPropertyChanged)changed).PropertyChanged += (sender, e) => bThumbnail |= e.PropertyName == "Thumbnail";
            File.AppendAllText(changed.URI, "more");
            // Appending to a found file is expected to notify Thumbnail on that result, not to
            // change the list.
            Assert.True(Host.WaitFor(() => bThumbnail, 5000));

            // One change at a time: Mono's watcher raises its events on several threads at once
            Change(search, folder, () => File.WriteAllText(Path.Combine(folder, "report-new.txt"), ""),
                "report-changed.txt,report-gone.txt,report-new.txt,report-old.txt");
            Change(search, folder, () => File.Delete(Path.Combine(folder, "report-gone.txt")),
                "report-changed.txt,report-new.txt,report-old.txt");
            Change(search, folder, () => File.Move(Path.Combine(folder, "report-old.txt"), Path.Combine(folder, "report-renamed.txt")),
                "report-changed.txt,report-new.txt,report-renamed.txt");
            // A folder moved in brings no event for what it holds: the refresh finds it
            string moved = Host.Folder(false, "report-moved.txt");
            found = "moved/report-moved.txt,report-changed.txt,report-new.txt,report-renamed.txt";
            Change(search, folder, () => Directory.Move(moved, Path.Combine(folder, "moved")), found);

            search.ListenForChanges(false);
            File.WriteAllText(Path.Combine(folder, "report-late.txt"), "");
            // WaitFor with a condition that never holds just pumps the Dispatcher for a second,
            // giving any late event time to arrive.
            Host.WaitFor(() => false, 1000);
            // report-late.txt was written while not listening, so the list must stay as it was.
            Assert.Equal(found, Host.Found(search, folder));

            // Listening again, asked twice, brings each change once
            search.ListenForChanges(true);
            search.ListenForChanges(true);
            // report-back.txt must appear once, although listening was asked for twice.
            Change(search, folder, () => File.WriteAllText(Path.Combine(folder, "report-back.txt"), ""),
                "moved/report-moved.txt,report-back.txt,report-changed.txt,report-new.txt,report-renamed.txt");
        }

        private static void Change(ISearch search, string folder, Action change, string found)
        {
            change();
            // Passing the current list as the message shows what was found when the wait runs out.
            Assert.True(Host.WaitFor(() => Host.Found(search, folder) == found, 5000), Host.Found(search, folder));
        }
    }
}
