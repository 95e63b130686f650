// The start: plays the part of the desktop asset browser that loads SearchLocal (the browser is
// not rebuilt) and prints what a search of the local disk finds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Providers;
using SearchLocal;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Options may come before, between or after the folder and the words, since the loop
        /// treats any argument that is not an option as positional.
        /// </summary>
        private const string Usage = "usage: Example.exe FOLDER [WORD...] [--include .a,.b] [--all-but .c,.d]\n" +
            "       [--recursive] [--folders] [--browse] [--watch SECONDS]";

        [STAThread]
        static int Main(string[] args)
        {
            string folder = null;
            List<string> words = new List<string>();
            List<string> include = new List<string>();
            // The default excludes .tmp files, and --all-but replaces the whole list. Empty
            // entries are dropped, so --all-but "" yields an empty list that excludes nothing.
            List<string> allBut = new List<string> { ".tmp" };
            bool bRecursive = false, bIncludeFolders = false, bBrowse = false;
            int nWatchSeconds = 0;
            // Any exception here ends in the usage message and exit code 2. That includes an
            // option given without its value, where args[++i] runs past the end, and a --watch
            // value that int.Parse rejects.
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--include": include = args[++i].Split(',').ToList(); break;
                        case "--all-but": allBut = args[++i].Split(',').Where(ext => ext != "").ToList(); break;
                        case "--recursive": bRecursive = true; break;
                        case "--folders": bIncludeFolders = true; break;
                        case "--browse": bBrowse = true; break;
                        case "--watch": nWatchSeconds = int.Parse(args[++i]); break;
                        // The first non-option argument is the folder and every later one is a
                        // search word. For example, "C:\Art red* --recursive blue" gives the
                        // folder C:\Art and the words red* and blue.
                        default:
                            if (folder == null)
                                folder = args[i];
                            else
                                words.Add(args[i]);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                folder = null;
            }
            if (folder == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            LocalProvider provider = new LocalProvider();
            SearchProviders.Instance.LocalSearchProvider = provider;
            Console.WriteLine("Root folder:");
            foreach (ISearchFolder top in provider.RootFolder.Subfolders)
            {
                Console.WriteLine("  " + top.GetType().Name + " " + top.Path);
            }

            // The second argument is true only when at least one word was given.
            ISearch search = provider.NewSearch(provider.GetFolder(folder), words.Count > 0);
            search.Tokens = words;
            search.FilterListByFileExtensions = include;
            search.FilterIfNotTheseListByFileExtensions = allBut;
            search.Recursive = bRecursive;
            search.IncludeFolders = bIncludeFolders;
            // With no words the search is always a browse, whatever --browse says.
            search.IsBrowsing = bBrowse || words.Count == 0;
            search.ListenForChanges(true);
            search.Search();

            // BaseLocalSearch's debounce timer ticks on this thread's Dispatcher
            RunDispatcherUntil(() => !search.Running);
            PrintResults(search);
            if (nWatchSeconds > 0)
            {
                DateTime end = DateTime.Now.AddSeconds(nWatchSeconds);
                // The wait lasts at least the given number of seconds and also until no search is
                // running. Because the check happens only on the 100 ms ticks, it can end up to
                // about 100 ms late.
                RunDispatcherUntil(() => DateTime.Now >= end && !search.Running);
                Console.WriteLine("After watching for " + nWatchSeconds + " s:");
                PrintResults(search);
            }
            // Listening is switched off before Dispose, mirroring the ListenForChanges(true) call
            // made before the search started.
            search.ListenForChanges(false);
            search.Dispose();
            return 0;
        }

        /// <summary>
        /// Pushes a nested dispatcher frame, so this thread keeps handling its queued work and
        /// timers while it waits. The condition is first checked at the first 100 ms tick, never at
        /// once, and the method does not return until the condition is true.
        /// </summary>
        private static void RunDispatcherUntil(Func<bool> done)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer poll = new DispatcherTimer();
            poll.Interval = TimeSpan.FromMilliseconds(100);
            poll.Tick += delegate
            {
                if (done())
                    frame.Continue = false;
            };
            poll.Start();
            Dispatcher.PushFrame(frame);
            // Stopping the poll keeps it from ticking inside later frames.
            poll.Stop();
        }

        private static void PrintResults(ISearch search)
        {
            Console.WriteLine(search.GetType().Name + ": " + search.Results.Count + " result(s)");
            // The foreach casts each result to FileSystemItemViewModel, so a result of any other
            // type throws InvalidCastException.
            foreach (FileSystemItemViewModel result in search.Results)
            {
                // A result that is not a shortcut prints only its URI, and a shortcut adds " -> "
                // and its target.
                Console.WriteLine("  " + result.URI + (result.ShortcutTarget == null ? "" : " -> " + result.ShortcutTarget));
            }
        }
    }
}
