// Test helpers: they play the host's part (register the provider, set a search up, run it to
// its end) on folders made under a temporary folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Providers;
using Xunit;

// The tests share environment settings, the registered provider and the crawl scope
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SearchLocal.Tests
{
    static class Host
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "searchlocal-tests-" + Guid.NewGuid().ToString("N"));
        // The Windows Search stand-in's crawl scope: folders made here are indexed, others are not
        public static readonly string IndexedRoot = Path.Combine(Root, "indexed");

        static Host()
        {
            Environment.SetEnvironmentVariable("SEARCHLOCAL_INDEXED_FOLDERS", IndexedRoot);
            AppDomain.CurrentDomain.DomainUnload += delegate { Directory.Delete(Root, true); };
        }

        /// <summary>
        /// A new folder holding the files named, and the folders named with a closing '/'.
        /// </summary>
        public static string Folder(bool bIndexed, params string[] names)
        {
            string folder = Path.Combine(bIndexed ? IndexedRoot : Root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            foreach (string name in names)
            {
                string path = Path.Combine(folder, name);
                Directory.CreateDirectory(name.EndsWith("/") ? path : Path.GetDirectoryName(path));
                if (!name.EndsWith("/"))
                {
                    File.WriteAllText(path, name);
                }
            }
            return folder;
        }

        public static LocalProvider Provider()
        {
            LocalProvider provider = new LocalProvider();
            SearchProviders.Instance.LocalSearchProvider = provider;
            return provider;
        }

        public static List<string> List(params string[] items)
        {
            return items.ToList();
        }

        /// <summary>
        /// Opens a search as the host does (browsing when words is null), of .txt files unless set up
        /// otherwise, and runs it.
        /// </summary>
        public static ISearch Search(object scope, string words, Action<ISearch> setUp)
        {
            LocalProvider provider = Provider();
            ISearch search = provider.NewSearch(scope as ISearchFolder ?? provider.GetFolder((string)scope), words != null);
            search.Tokens = (words ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            search.FilterListByFileExtensions = List(".txt");
            setUp(search);
            Run(search);
            return search;
        }

        public static void Run(ISearch search)
        {
            search.Search();
            Wait(search);
        }

        public static void Wait(ISearch search)
        {
            Assert.True(WaitFor(() => !search.Running, 20000), "the search did not end");
        }

        /// <summary>
        /// Waits, running this thread's Dispatcher, until done or the time runs out.
        /// </summary>
        public static bool WaitFor(Func<bool> done, int nMilliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer poll = new DispatcherTimer();
            poll.Interval = TimeSpan.FromMilliseconds(20);
            poll.Tick += delegate
            {
                if (done() || watch.ElapsedMilliseconds > nMilliseconds)
                    frame.Continue = false;
            };
            poll.Start();
            Dispatcher.PushFrame(frame);
            poll.Stop();
            return done();
        }

        /// <summary>
        /// The results' paths, sorted, relative to the folder given, or their names without one.
        /// </summary>
        public static string Found(ISearch search, string folder)
        {
            return String.Join(",", search.Results
                .Select(result => folder == null ? Path.GetFileName(result.URI) : result.URI.Substring(folder.Length + 1))
                .OrderBy(path => path, StringComparer.Ordinal));
        }

        /// <summary>
        /// A zip archive holding one entry of the lines given.
        /// </summary>
        public static string Zip(string path, string entryName, params string[] lines)
        {
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
            {
                writer.Write(String.Join("\n", lines));
            }
            return path;
        }

        /// <summary>
        /// A Windows shell link to the target: a header that says it has a LinkInfo, then a
        /// LinkInfo that holds the target as its local base path.
        /// </summary>
        public static void Link(string path, string target)
        {
            byte[] basePath = Encoding.UTF8.GetBytes(target + "\0");
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(0x4C);
                writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                writer.Write(0x2);
                writer.Write(new byte[0x4C - 24]);
                // LinkInfoSize, LinkInfoHeaderSize, LinkInfoFlags, VolumeIDOffset,
                // LocalBasePathOffset, CommonNetworkRelativeLinkOffset, CommonPathSuffixOffset
                foreach (int field in new int[] { 0x1C + basePath.Length + 1, 0x1C, 1, 0, 0x1C, 0, 0x1C + basePath.Length })
                {
                    writer.Write(field);
                }
                writer.Write(basePath);
                writer.Write((byte)0);
            }
        }

        public static void Shell(string command)
        {
            Process process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { UseShellExecute = false });
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, command);
        }
    }
}
