using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using Providers;

namespace SearchLocal
{
	/// <summary>
	/// Searches by walking folders on disk instead of asking the search index; every scope gets a
	/// share of the 0-100 progress range.
	/// </summary>
	class SlowSearch : BaseLocalSearch
	{
		public SlowSearch(LocalProvider provider, ISearchFolder searchScope)
			: base(provider, searchScope)
		{
		}

		/// <summary>
		/// The single scope stays null here, so Start searches each folder in the list in turn.
		/// </summary>
		public SlowSearch(LocalProvider provider, List<ISearchFolder> searchFolders)
			: base(provider, null)
		{
			this.MultipleSearchFolders = searchFolders;
		}

		protected override void Start()
		{
			m_includeFilterList = GetFilterListByFileExtensions();
			m_includeIfNotTheseFilterList = GetFilterIfNotTheseListByFileExtensions();

			// With no tokens the scope is not swapped and nothing is cleared or searched, so earlier
			// results stay on screen.
			if (Tokens == null)
			{
				return;
			}

			ISearchFolder oldSavedFolderObjectForCleanup = null;

			// Swaps the scope for a fresh folder from the local provider; the swapped-in object is
			// disposed and the caller's object put back at the end of Start. My Computer and
			// network folders keep their own objects.
			if (m_searchScope != null && !(m_searchScope is MyComputerFolder) && !(m_searchScope is NetworkFolder))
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
			List<ISearchResultViewModel> results = new List<ISearchResultViewModel>();

			// A buffer size of 1 means UpdateUI gets its first chance to publish partial results
			// after the first hit.
			m_nNumToBuffer = 1;
			Progress = 0.0;

			if (m_searchScope is NetworkFolder)
			{
				// Put up results after each directory
				if (!Recursive && IsBrowsing)
				{
					IncludeFolders = true;
				}
				RecurseNetworkFolder(m_searchScope, 100, results);
			}
			else if (MultipleSearchFolders != null)
			{
				// Distribute the total progress amount from 0-100% across the search scopes.
				foreach (ISearchFolder folder in MultipleSearchFolders)
				{
					// Each folder gets an equal slice, so with 4 folders each one moves progress
					// by 25%.
					Recurse(folder, 100.0 / MultipleSearchFolders.Count, results);
				}
			}
			else if (m_searchScope != null)
			{
				Recurse(m_searchScope, 100, results);
			}

			// On refresh, items still found are kept where they are and items no longer found are
			// removed, so only new items go to the end. The loop runs backwards so RemoveAt does
			// not shift the indexes still to visit.
			if (m_bIsRefreshing && !CancellationPending)
			{
				for (int i = Results.Count - 1; i >= 0; i--)
				{
					// This is a linear scan per existing result, so refresh time grows with the
					// product of the two counts.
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

			// The watcher is only turned on when it has a path; any failure is swallowed so the
			// search can still finish.
			if (m_FolderWatcher.Path != "")
			{
				try
				{
					m_FolderWatcher.EnableRaisingEvents = true;
				}
				catch (Exception)
				{
				}
			}

			// Dispose the folder made by the provider, not the one the caller owns.
			if (oldSavedFolderObjectForCleanup != null)
			{
				m_searchScope.Dispose();
				m_searchScope = oldSavedFolderObjectForCleanup;
			}
		}

		private void RecurseNetworkFolder(ISearchFolder networkFolder, double dTaskAmount, List<ISearchResultViewModel> results)
		{
			if (CancellationPending)
			{
				return;
			}

			// The "+1" keeps a share for this folder itself, so with 3 subfolders and 100% each
			// share is 25%.
			double totalInc = dTaskAmount / (networkFolder.Subfolders.Count + 1);

			// Show other network folders tied to the current folder if we want them,
			// regardless of recursion of folders list, or if we're searching
			if (IncludeFolders && IsBrowsing)
			{
				// Every subfolder here is cast to FileSystemFolder, so any other kind of folder in
				// the list throws.
				foreach (FileSystemFolder folder in networkFolder.Subfolders)
				{
					if (CancellationPending)
					{
						break;
					}

					results.Add(new FileSystemItemViewModel(folder));
				}
			}

			Progress += totalInc;

			// Traverse each network folder item and drill down into network folders
			// or ComputerFolders when done

			if (CancellationPending)
			{
				return;
			}

			if (Recursive)
			{
				foreach (ISearchFolder item in networkFolder.Subfolders)
				{
					if (CancellationPending)
					{
						break;
					}

					if (item is NetworkFolder)
					{
						RecurseNetworkFolder(item, totalInc, results);
					}
					else
					{
						// Anything else gets normal recursion
						Recurse(item, totalInc, results);
					}
				}
			}
		}

		/// <summary>
		/// For My Computer and network folders the children are listed without filtering by name;
		/// for other folders, subfolder names must match RegularExp.
		/// </summary>
		private void SearchSubfolders(ISearchFolder folder, List<ISearchResultViewModel> results)
		{
			// If this is the mycomputer folder, just turn drive list into search results
			// and forget searching for files/folders here.
			if (folder is MyComputerFolder || folder is NetworkFolder)
			{
				if (IsBrowsing)
				{
					foreach (FileSystemFolder item in folder.Subfolders)
					{
						results.Add(new FileSystemItemViewModel(item));
					}
				}
			}
			else
			{
				if (RegularExp != null)
				{
					// only match folder names, ignore the "parent" folder we're listing children of
					// The UI will show the parent in the breadcrumb above the listview or tree.
					foreach (FileSystemFolder item in folder.Subfolders)
					{
						if (CancellationPending)
						{
							break;
						}

						string folderName = System.IO.Path.GetFileName(item.Path);
						if (!RegularExp.Match(folderName).Success)
						{
							continue;
						}

						results.Add(new FileSystemItemViewModel(item));
					}
				}

				// Add results at appropriate point, check to see if we should bail
				// on a browse view already for responsiveness
				UpdateUI(ref results);
			}
		}

		/// <summary>
		/// Lists subfolders when folders are wanted, then files whose names match the pattern and
		/// pass the extension filters. Any error, including access denied, skips the rest of this
		/// folder without stopping the search.
		/// </summary>
		private void SearchFolder(ISearchFolder folder, List<ISearchResultViewModel> results)
		{
			try
			{
				// Any kind of filtering? Show folders
				if (IncludeFolders)
				{ 
					SearchSubfolders(folder, results);
				}

				// Do search
				if (RegularExp != null)
				{
					// A non-empty exclude list asks CanAddSearchResult to check the exclude rules
					// as well.
					bool bDoingIfNotTheseFilter = (m_includeIfNotTheseFilterList.Count > 0);

					foreach (string fullPath in Directory.GetFiles(folder.Path))
					{
						if (CancellationPending)
						{
							break;
						}

						string fileName = System.IO.Path.GetFileName(fullPath);
						if (!RegularExp.Match(fileName).Success)
						{
							continue;
						}

						string shortcutTargetPath = null;
						if (CanAddSearchResult(fullPath, bDoingIfNotTheseFilter, ref shortcutTargetPath))
						{
							results.Add(new FileSystemItemViewModel(fullPath, shortcutTargetPath));
						}

						// Add results at appropriate point, check to see if we should bail
						// on a browse view already for responsiveness
						if (UpdateUI(ref results))
						{
							break;
						}
					}
				}
			}
			catch (UnauthorizedAccessException)
			{
				// Skip folders we do not have access to
			}
			catch (IOException)
			{
				// Skip anything with IO problems here
			}
			catch (Exception)
			{
				// Skip anything with I/O problems here
			}
		}

		private void Recurse(ISearchFolder folder, double dTaskAmount, List<ISearchResultViewModel> results)
		{
			if (CancellationPending)
			{
				return;
			}

			// Do self
			SearchFolder(folder, results);

			if (CancellationPending)
			{
				return;
			}

			// Progress is split between this folder and each subfolder, so 2 subfolders under 30%
			// gives 10% each.
			int nTotalWork = 1;

			if (Recursive && folder.Subfolders.Count != 0)
			{ 
				nTotalWork += folder.Subfolders.Count;
			}

			double dInc = dTaskAmount / nTotalWork;
			Progress += dInc;

			// Recurse as required
			if (Recursive)
			{
				foreach (ISearchFolder item in folder.Subfolders)
				{
					if (CancellationPending)
					{
						break;
					}

					// In a normal search the cap counts published Results; during a refresh the
					// local list is counted instead.
					if (!m_bIsRefreshing && Results.Count >= MaxNumResultsToGet)
					{
						break;
					}

					// Check results list, not Results, since Results still holds the old hits when refreshing
					if (m_bIsRefreshing && results.Count >= MaxNumResultsToGet)
					{
						break;
					}

					Recurse(item, dInc, results);
				}
			}
		}
	}
}
