using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Search.Interop;
using System.Data.OleDb;
using Providers;

namespace SearchLocal
{
	/// <summary>
	/// Asks the system search index ("SystemIndex") over OLE DB, and can also watch several extra
	/// folders for changes.
	/// </summary>
	class WDSSearch : BaseLocalSearch
	{
		private List<FileSystemWatcher> m_FolderWatchers = new List<FileSystemWatcher>();

		public WDSSearch(LocalProvider provider, ISearchFolder searchScope)
			: base(provider, searchScope)
		{
		}


		/// <summary>
		/// Watchers are made here, but they only raise events once ListenForChanges(true) has
		/// attached the handlers and turned them on.
		/// </summary>
		public WDSSearch(LocalProvider provider, ISearchFolder searchScope, List<ISearchFolder> listenFolders)
			: base(provider, searchScope)
		{
			CreateFolderWatchers(listenFolders);
		}


		protected override void Start()
		{
			m_includeFilterList = GetFilterListByFileExtensions();
			m_includeIfNotTheseFilterList = GetFilterIfNotTheseListByFileExtensions();

			ISearchFolder oldSavedFolderObjectForCleanup = null;

			// Unlike SlowSearch, network folders are swapped for a provider folder here as well.
			if (m_searchScope != null && !(m_searchScope is MyComputerFolder))
			{
				IProvider provider = SearchProviders.Instance.LocalSearchProvider;
				if (provider != null)
				{
					oldSavedFolderObjectForCleanup = m_searchScope;
					m_searchScope = provider.GetFolder(m_searchScope.Path);
				}
			}

			if (!m_bIsRefreshing)
				Results.Clear();

			m_nNumToBuffer = 1;
			Progress = 0.0;

			List<ISearchResultViewModel> results = new List<ISearchResultViewModel>();

			//*****************************************************************
			// Create search connection
			CSearchManager manager = new CSearchManager();
			CSearchCatalogManager catalogManagerIndex = manager.GetCatalog("SystemIndex");
			CSearchCrawlScopeManager crawlScopeManager = catalogManagerIndex.GetCrawlScopeManager();

			// Adds the searched folders that the crawl scope does not hold yet as rules and saves
			// them into the shared index catalogue; the user's own rules are left as they are.
			if (MultipleSearchFolders != null && MultipleSearchFolders.Count > 0)
			{
				foreach (ISearchFolder folder in MultipleSearchFolders)
				{
					if (crawlScopeManager.IncludedInCrawlScope(folder.Path) == 0)
					{
						crawlScopeManager.AddUserScopeRule("file:///" + folder.Path + "\\", 1, 1, 0);
					}
				}
			}
			else if (m_searchScope != null && !(m_searchScope is MyComputerFolder) &&
				crawlScopeManager.IncludedInCrawlScope(m_searchScope.Path) == 0)
			{
				crawlScopeManager.AddUserScopeRule("file:///" + m_searchScope.Path + "\\", 1, 1, 0);
			}
			crawlScopeManager.SaveAll();

			CSearchQueryHelper queryHelper = catalogManagerIndex.GetQueryHelper();
			queryHelper.QuerySelectColumns = "System.ItemUrl,";
			queryHelper.QuerySelectColumns += "System.FileName";


			//*****************************************************************
			// Create and execute our query

			// 70 is max number of ors we can use. Group ones into OR batches
			// and then combine them for the actual WHERE expression.
			// This allows us to do a "IncludedExtensions* = "ext1" OR
			// IncludedExtensions = ext2", etc, in one search

			// One batch per 70 extensions, and one when there are none.
			string[] whereCommands = new string[Math.Max(1, (m_includeFilterList.Count + 69) / 70)];

			if (MultipleSearchFolders != null && MultipleSearchFolders.Count > 0)
			{
				// Setup where statement with each search scope
				for (int i = 0; i < whereCommands.Length; i++)
				{
					bool bFirstRun = true;

					// This clause and the one in the else branch both begin with AND, because they
					// are added to the restrictions the query helper builds itself.
					whereCommands[i] = " AND (";

					foreach (ISearchFolder searchScope in MultipleSearchFolders)
					{
						if (!bFirstRun)
						{
							whereCommands[i] += " OR ";
						}

						whereCommands[i] += "scope='file:" + EscapeSqlLiteral(searchScope.Path) + "'";
						bFirstRun = false;
					}

					whereCommands[i] += ")";
				}
			}
			else if (m_searchScope != null && !(m_searchScope is MyComputerFolder))
			{
				// Setup where statement with each search scope
				for (int i = 0; i < whereCommands.Length; i++)
				{
					whereCommands[i] = "AND scope='file:" + EscapeSqlLiteral(m_searchScope.Path) + "'";
				}
			}

			// Restrict each batch to its group of file extensions
			for (int i = 0; i < whereCommands.Length; i++)
			{
				if (m_includeFilterList != null && m_includeFilterList.Count > 0)
				{
					whereCommands[i] += " AND (";
					int nCount = 0;

					// Batch i covers the filter indexes from i*70 up to but not including
					// (i+1)*70.
					for (int nFilter = i * 70;
							nFilter < Math.Min((i + 1) * 70, m_includeFilterList.Count); nFilter++)
					{
						if (nCount > 0)
						{
							whereCommands[i] += " OR";
						}

						whereCommands[i] += " SYSTEM.FILEEXTENSION='"
							+ EscapeSqlLiteral(m_includeFilterList[nFilter]) + "'";

						nCount++;
					}

					whereCommands[i] += ")";
				}
			}

			string strQuery = "";

			if (Tokens != null)
			{
				foreach (string strToken in Tokens)
				{
					strQuery += (strToken + " ");
				}
			}

			// When there are no tokens nothing is asked of the index and the search ends here,
			// after the crawl scopes were already changed.
			if (String.IsNullOrEmpty(strQuery))
			{
				Progress = 100.0;
				if (oldSavedFolderObjectForCleanup != null)
				{
					m_searchScope.Dispose();
					m_searchScope = oldSavedFolderObjectForCleanup;
				}
				StartListening();
				return;
			}

			if (IncludeFolders && IsBrowsing)
			{
				AddSubfolders(results);
			}


			foreach (string whereCommand in whereCommands)
			{
				queryHelper.QueryWhereRestrictions = whereCommand;
				string strSQL = queryHelper.GenerateSQLFromUserQuery(strQuery);

				// Each batch opens its own connection, which is closed when the batch ends, also when
				// the batch reads no rows or fails.
				using (OleDbConnection connection = new OleDbConnection(queryHelper.ConnectionString))
				{
					connection.Open();

					// Want all results for browse list, not just folders
					// See AddSubfolders
					if (!IsBrowsing || !(m_searchScope is MyComputerFolder))
					{
						bool bDoingIfNotTheseFilter = (m_includeIfNotTheseFilterList.Count > 0);

						// Get a command object to walk the result of the query.
						OleDbCommand command = new OleDbCommand(strSQL, connection);

						// Execute query
						OleDbDataReader reader = command.ExecuteReader();

						// Go through results
						while (reader.Read())
						{
							if (CancellationPending)
							{
								break;
							}

							try
							{
								// Get data out of row
								string itemUrl = reader.GetString(0);			// URI
								string fileName = reader.GetString(1);			// Filename

								// Parse to get path from URI
								var uri = new Uri(itemUrl);
								string localPath = uri.LocalPath;

								// file names do not contain wildcards, so this won't match e.g. "*.*"
								if (!Recursive &&
									string.Compare(localPath,
									Path.Combine(m_searchScope.Path, fileName), true) != 0)
								{
									continue;
								}

								// Skip directories, they are added seperately and already taken care of
								// This speeds up search by not pulling back directory information unnecessarily
								// We already populate results this way in browse mode as well, so this isn't a problem
								if (IncludeFolders && IsBrowsing && Directory.Exists(localPath))
								{
									continue;
								}

								string shortcutTargetPath = null;
								if (CanAddSearchResult(localPath, bDoingIfNotTheseFilter, ref shortcutTargetPath))
								{
									results.Add(new FileSystemItemViewModel(localPath, shortcutTargetPath));
								}

								// Provide feedback on progress and provide partial results
								if (UpdateUI(ref results))
								{
									break;
								}

								// Each hit closes 1/20 of the gap to 95%, so progress moves from 0 to
								// 4.75 to about 9.26 and never reaches 95 until it is set to 100.
								Progress += ((95.0 - Progress) / 20.0);
							}
							catch (Exception)
							{
							}
						}

						// Close up
						reader.Close();
						connection.Close();
					}
				}
			}


			if (m_bIsRefreshing && !CancellationPending)
			{
				for (int i = Results.Count - 1; i >= 0; i--)
				{
					int nFoundIndex = results.FindIndex(itemToMatch => (itemToMatch.URI == Results[i].URI));

					if (nFoundIndex == -1)
					{
						Results.RemoveAt(i);
					}
					else
					{
						// Remove item and add to end. This way things that are already there don't cause flickering.
						results.RemoveAt(nFoundIndex);
					}
				}
			}

			if (results.Count > 0 && !CancellationPending)
			{
				Results.AddRange(results);
			}

			Progress = 100.0;

			if (oldSavedFolderObjectForCleanup != null)
			{
				m_searchScope.Dispose();
				m_searchScope = oldSavedFolderObjectForCleanup;
			}

			StartListening();
		}

		/// <summary>
		/// Doubles single quotes so a path or extension cannot end the SQL string literal; null
		/// passes through unchanged.
		/// </summary>
		private static string EscapeSqlLiteral(string value)
		{
			if (value == null)
			{
				return null;
			}

			return value.Replace("'", "''");
		}

		protected void StartListening()
		{
			try
			{
				if (m_FolderWatcher.Path != "")
				{
					m_FolderWatcher.EnableRaisingEvents = true;
				}
			}
			catch (Exception)
			{
			}

			// Turn on folder watchers; one that fails is reported and the others still go on
			foreach (FileSystemWatcher watcher in m_FolderWatchers)
			{
				try
				{
					if (watcher.Path != "")
					{
						watcher.EnableRaisingEvents = true;
					}
				}
				catch (Exception err)
				{
					System.Console.Error.WriteLine(err.ToString());
				}
			}
		}

		private void AddSubfolders(List<ISearchResultViewModel> results)
		{
			foreach (ISearchFolder item in m_searchScope.Subfolders)
			{
				string shortcutTargetPath = null;
				if (CanAddSearchResult(item.Path, false, ref shortcutTargetPath))
				{
					results.Add(new FileSystemItemViewModel(item.Path, shortcutTargetPath));
				}
			}
		}

		/// <summary>
		/// Only folders that exist get a watcher. A null or empty list keeps the watchers already
		/// made; any other list replaces them.
		/// </summary>
		protected void CreateFolderWatchers(List<ISearchFolder> listenFolders)
		{
			if (listenFolders != null && listenFolders.Count > 0)
			{
				m_FolderWatchers.Clear();

				// Multiple listeners for each folder specified
				foreach (ISearchFolder folder in listenFolders)
				{
					try
					{
						if (folder != null)
						{
							try
							{
								// Ensure the folder exists before starting out, or exception
								var dirInfo = new DirectoryInfo(folder.Path);
								if (!dirInfo.Exists)
								{
									continue;
								}

								FileSystemWatcher watcher = new System.IO.FileSystemWatcher();
								watcher.IncludeSubdirectories = Recursive;
								watcher.Path = folder.Path;
								// An empty filter watches every file.
								watcher.Filter = "";
								watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
								m_FolderWatchers.Add(watcher);
							}
							catch (System.Security.SecurityException)
							{
							}
							catch (ArgumentException)
							{
								// Specified path invalid, skip
							}
							catch (System.IO.PathTooLongException)
							{
							}
						}
					}
					catch (Exception err)
					{
						System.Console.Error.WriteLine(err.ToString());
					}
				}
			}
		}

		public override void ListenForChanges(bool bWatch)
		{
			base.ListenForChanges(bWatch);

			foreach (FileSystemWatcher watcher in m_FolderWatchers)
			{
				if (bWatch)
				{
					// Ensure the folder exists before starting out, or change watcher won't work
					if (!Directory.Exists(watcher.Path))
					{
						continue;
					}

					// Handlers are only attached while the watcher is off, and the watcher is then
					// turned on, which keeps the same handler from being added twice on repeated calls.
					if (!watcher.EnableRaisingEvents)
					{
						watcher.Changed += new FileSystemEventHandler(OnChanged);
						watcher.Created += new FileSystemEventHandler(OnCreated);
						watcher.Deleted += new FileSystemEventHandler(OnDeleted);
						watcher.Renamed += new RenamedEventHandler(OnRename);
						watcher.Error += new ErrorEventHandler(OnError);
						watcher.EnableRaisingEvents = true;
					}
				}
				else
				{
					watcher.Changed -= new FileSystemEventHandler(OnChanged);
					watcher.Created -= new FileSystemEventHandler(OnCreated);
					watcher.Deleted -= new FileSystemEventHandler(OnDeleted);
					watcher.Renamed -= new RenamedEventHandler(OnRename);
					watcher.Error -= new ErrorEventHandler(OnError);

					watcher.EnableRaisingEvents = false;
				}
			}
		}
	}
}
