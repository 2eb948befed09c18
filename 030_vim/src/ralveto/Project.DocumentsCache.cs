/*
 * Keeps an in-memory cache of project documents keyed by external UUID, together with a two-way
 * index between sheets and CDE link keys built as provider plus file id. Add, remove and change
 * events are queued for subscribers through tryAddDocumentsCacheAction. After a sync,
 * DocumentsCacheApplyChangesAfterUpdate queries the SQLite revision tables for content changed
 * since a revision number, refreshes the affected cached documents and rebuilds the lists. Garbage
 * collection deletes side branches and then every unreferenced file in the project folder. Static
 * helpers write content rows together with their Location and UUID rows, and a Notification table
 * is created on first use. Every access here to mapSheet2CDELink and mapCDELink2Sheets happens
 * under a lock on mapSheet2CDELink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using ICSharpCode.SharpZipLib.Zip;

using amazon;
using amazon.lib;

using ralveto;
using ralveto.db;
using vim;

using SQLite;

namespace ralveto
{
    public partial class Project : IDisposable
	{
		#region DocumentsCache

		#region Trumb

		/// <summary>
		/// When the cache is enabled, this sets _trumbChanged and schedules the deferred cache
		/// action only if OnTrumbChanged has a subscriber. The flag is set even when there is no
		/// subscriber.
		/// </summary>
		protected void opTrumbChanged(bool update_viewer_branch_changed = true)
        {
			if (!isDocumentsCacheEnabled()) return;
			if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed();
			_trumbChanged = true;
			if (OnTrumbChanged != null) tryAddDocumentsCacheAction();
        }

        #endregion
        #region HomeViewPointChanged

		/// <summary>
		/// Same pattern as opTrumbChanged, but it sets _documentsCacheHomeViewPointChanged and
		/// checks for an OnHomeViewPointChanged subscriber.
		/// </summary>
		protected void opHomeViewPointChanged(bool update_viewer_branch_changed = true)
        {
			if (!isDocumentsCacheEnabled()) return;
			if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed();
			_documentsCacheHomeViewPointChanged = true;
			if (OnHomeViewPointChanged != null) tryAddDocumentsCacheAction();
        }

        #endregion

        #region DocumentsCache

        /// <summary>
        /// If the UUID is already cached, the first document stays in the cache. The new doc is
        /// still appended to the added list when a subscriber exists. A sheet enters the CDE index
        /// only when its body is a CDE link of the Sheet subtype.
        /// </summary>
        private void documentsCacheAdd(string ExternalUUID, IDocument doc, bool update_viewer_branch_changed = true)
        {
			if (!isDocumentsCacheEnabled()) return;
			if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed();

			if (!documents_cache.ContainsKey(ExternalUUID))
				documents_cache.Add(ExternalUUID, doc);

            if (OnDocumentListAdded != null)
			{
				// The list is created lazily and stays null until the first add that has a
				// subscriber.
				if (_documentsCacheAdded == null)
					_documentsCacheAdded = new List<IDocument>();
				_documentsCacheAdded.Add(doc);
				tryAddDocumentsCacheAction();
			}

			Sheet new_sheet = doc as Sheet;
			if (new_sheet != null && new_sheet.body != null && new_sheet.body.IsCDELink(ContentSubtype.Sheet))
            {
				lock (mapSheet2CDELink)
				{
					CDELink cde = new_sheet.body.GetCDELink(ContentSubtype.Sheet);
					// The key is a plain concatenation, so provider "p" with file id "42" gives
					// "p42". GetSheetsByCDELink and documentsCacheChange build the key the same
					// way, and all three must stay in step.
					string cde_key = cde.Provider + cde.FileId;
					documentCacheSheetCDELinkAdd(ExternalUUID, cde_key);
                }
            }
        }

        /// <summary>
        /// Caller must hold the lock on mapSheet2CDELink. A sheet that is already mapped is left as
        /// it is, even when cde_key differs. For that reason documentsCacheChange removes the old
        /// link before it adds a new one.
        /// </summary>
        private void documentCacheSheetCDELinkAdd(string ExternalUUID, string cde_key)
        {
			if (!mapSheet2CDELink.ContainsKey(ExternalUUID))
            {
				mapSheet2CDELink.Add(ExternalUUID, cde_key);
				HashSet<string> sheets;
				// The reverse set for a key is created the first time a sheet is linked to that
				// key.
				if (!mapCDELink2Sheets.TryGetValue(cde_key, out sheets))
                {
					sheets = new HashSet<string>();
					mapCDELink2Sheets.Add(cde_key, sheets);
                }
				sheets.Add(ExternalUUID);
            }
		}

        /// <summary>
        /// A null document is ignored. Otherwise the document is marked removed before the enabled
        /// check, so it is flagged even while the cache is off.
        /// </summary>
        private void documentsCacheRemove(string ExternalUUID, IDocument idoc, bool update_viewer_branch_changed = true)
        {
			if (idoc == null) return;
			idoc.removed = true;
			if (!isDocumentsCacheEnabled()) return;
			if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(is_viewer_branch_changed());

			if (documents_cache.ContainsKey(ExternalUUID))
				documents_cache.Remove(ExternalUUID);

			if (OnDocumentListRemoved != null)
			{
				if (_documentsCacheRemoved == null)
					_documentsCacheRemoved = new List<IDocument>();
				_documentsCacheRemoved.Add(idoc);
				tryAddDocumentsCacheAction();
			}

			// Every sheet is unlinked without checking its body, because unlinking a sheet that is
			// not mapped changes nothing.
			Sheet old_sheet = idoc as Sheet;
			if (old_sheet != null)
			{
				lock (mapSheet2CDELink)
				{
					documentCacheSheetCDELinkRemove(ExternalUUID);
                }
            }
		}

		/// <summary>
		/// Caller must hold the lock on mapSheet2CDELink. The sheet is dropped from both maps. An
		/// emptied reverse set stays in mapCDELink2Sheets, and GetSheetsByCDELink treats it as no
		/// match. The indexer relies on the add path always creating the reverse entry together
		/// with the forward one.
		/// </summary>
		private void documentCacheSheetCDELinkRemove(string ExternalUUID)
        {
			string cde_key = null;
			if (mapSheet2CDELink.TryGetValue(ExternalUUID, out cde_key))
            {
				mapSheet2CDELink.Remove(ExternalUUID);

				HashSet<string> sheets = mapCDELink2Sheets[cde_key];
				sheets.Remove(ExternalUUID);
			}
        }

		/// <summary>
		/// Queues a DocumentChange with the given fields when a subscriber exists. For a sheet it
		/// then compares the stored CDE key with the one its body now carries and updates the index
		/// to match.
		/// </summary>
		private void documentsCacheChange(string ExternalUUID, IDocument idoc, DocumentChange.Field fields, bool update_viewer_branch_changed = true)
        {
			if (!isDocumentsCacheEnabled()) return;
			if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(is_viewer_branch_changed());

			if (OnDocumentListChanged != null)
			{
				if (_documentsCacheChanged == null)
					_documentsCacheChanged = new List<DocumentChange>();
				_documentsCacheChanged.Add(new DocumentChange() { doc = idoc, fields = fields });
				tryAddDocumentsCacheAction();
			}

			Sheet new_sheet = idoc as Sheet;
			if (new_sheet != null)
			{
				lock (mapSheet2CDELink)
				{
					string cur_cde_key = null;
					mapSheet2CDELink.TryGetValue(ExternalUUID, out cur_cde_key);

					string new_cde_key = null;
					if (new_sheet.body != null && new_sheet.body.IsCDELink(ContentSubtype.Sheet))
					{
						CDELink cde = new_sheet.body.GetCDELink(ContentSubtype.Sheet);
						new_cde_key = cde.Provider + cde.FileId;
					}

					// Example: a sheet mapped to "p42" that now links to "p43" is unlinked and
					// then relinked. If its link was dropped, only the removal runs. When both
					// keys are null they compare equal, so sheets without a link are not touched.
					if (!string.Equals(cur_cde_key, new_cde_key))
					{
						if (!string.IsNullOrEmpty(cur_cde_key))
							documentCacheSheetCDELinkRemove(ExternalUUID);
						if (!string.IsNullOrEmpty(new_cde_key))
							documentCacheSheetCDELinkAdd(ExternalUUID, new_cde_key);
					}
				}
			}
		}

		/// <summary>
		/// Only sheets still present in documents_cache are returned. An unknown key or an emptied
		/// set gives null. A non-empty set whose sheets are all gone from the cache gives an empty
		/// list, so callers must handle both null and empty.
		/// </summary>
		public List<Sheet> GetSheetsByCDELink(string Provider, string FileId)
        {
			string cde_key = Provider + FileId;
			lock(mapSheet2CDELink)
			{
				HashSet<string> sheets = null;
				if (mapCDELink2Sheets.TryGetValue(cde_key, out sheets))
                {
					if (sheets.Count > 0)
                    {
						List<Sheet> list = new List<Sheet>(sheets.Count);
						foreach (string ExternalUUID in sheets)
                        {
							IDocument doc = null;
                            if (documents_cache.TryGetValue(ExternalUUID, out doc))
							{
								Sheet sheet = doc as Sheet;
								if (sheet != null)
									list.Add(sheet);
							}
                        }
						return list;
                    }
                }
			}
			return null;
		}

		/// <summary>
		/// The cache is disabled first, so later add, remove and change calls return early. The
		/// cache is snapshotted and cleared only when OnDocumentListClosed has a subscriber. Any
		/// exception from the handler is logged and does not stop the rest of the close.
		/// </summary>
		public void Prj4_DocumentCacheBeforeCloseProject()
		{
			if (!isDocumentsCacheEnabled()) return;
			documents_cache_enabled = false;

			if (OnDocumentListClosed != null)
            {
				List<IDocument> list = new List<IDocument>(documents_cache.Count);
				foreach (var kv in documents_cache)
					list.Add(kv.Value);
				documents_cache.Clear();
				try
				{
					OnDocumentListClosed.Invoke(list);
				}
				catch (Exception exc)
				{
					Log.Write(exc.ToString());
				}
			}

			// Unregistering the pending main-thread action keeps a queued cache dispatch from
			// running after close.
			if (doDocumentsCacheAction != null)
            {
				MainThreadActions.Rem(doDocumentsCacheAction);
				doDocumentsCacheAction = null;
            }
        }

		/// <summary>
		/// call after synk after rebase
		/// </summary>
		public void DocumentsCacheApplyChangesAfterUpdate(int fromNumber, string exclude = "")
        {
			// fromNumber is the lowest revision number to inspect, and exclude is a revision uuid
			// to leave out of every query. Nothing happens while the cache is disabled or when
			// there is no current revision.
			if (!isDocumentsCacheEnabled()) return;
			if (_currentProjectRev == null) return;

			// With this off, the op* calls below skip do_viewer_branch_changed. It is turned back
			// on after the transaction.
			viewer_branch_changed_enable = false;

			bool editorSettingsChanged = false;
			bool viewerSceneChanged = false;
			bool trumbChanged = false;
			bool homeViewPointChanged = false;
			Dictionary<string, IDocument> changes = new Dictionary<string, IDocument>();
			// Each UUID is recorded once, and only when that document is currently cached. Changes
			// to documents that are not cached are ignored.
			Action<string> addChangedDocument = (string uuid) => {
				if (!changes.ContainsKey(uuid))
				{
					IDocument document = null;
					if (documents_cache.TryGetValue(uuid, out document))
						changes.Add(uuid, document);
				}
			};
			try_transaction_rollback((SQLiteConnection dbc) =>
			{
				var project_rev = currentProjectRev;

				// The comparison runs only while the home_viewpoint_changed parameter is false.
				// Example: with fromNumber 10, the home_viewpoint_uuid of main revision 9 is
				// compared with the current one. If revision 9 does not exist, no change is
				// reported.
				if (!ParamAsBool(ProjectParamType.home_viewpoint_changed))
				{
					int prevNum = fromNumber - 1;
					ProjectRev prev = dbc.Table<ProjectRev>().Where(row => (row.number == prevNum) && (row.branch_type == ProjectBranchType.main)).FirstOrDefault();
					if (prev != null)
						homeViewPointChanged = (!string.Equals(prev.home_viewpoint_uuid, _currentProjectRev.home_viewpoint_uuid));
				}

				// This and the next two queries check for content of one type in main-branch
				// revisions, or in the current revision, numbered at least fromNumber. Because of
				// GROUP BY a row is returned only when some content matched, so any row means
				// changed. The max number is not read.
				var editorSettingsRes = dbc.Query<Responce>("SELECT max(pr.number) AS number " +
					"FROM Content c INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
					"WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type == ? GROUP BY c.content_type",
					ProjectBranchType.main,
					project_rev.id,
					fromNumber,
					exclude,
					ContentType.e_settings);
				if (editorSettingsRes != null && editorSettingsRes.Count > 0)
					editorSettingsChanged = true;

				var trumbRes = dbc.Query<Responce>("SELECT max(pr.number) AS number " +
					"FROM Content c INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
					"WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type == ? GROUP BY c.content_type",
					ProjectBranchType.main,
					project_rev.id,
					fromNumber,
					exclude,
					ContentType.thumb);
				if (trumbRes != null && trumbRes.Count > 0)
					trumbChanged = true;

				var viewerSceneRes = dbc.Query<Responce>("SELECT max(pr.number) AS number " +
					"FROM Content c INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
					"WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type == ? GROUP BY c.content_type",
					ProjectBranchType.main,
					project_rev.id,
					fromNumber,
					exclude,
					ContentType.user_props);
				if (viewerSceneRes != null && viewerSceneRes.Count > 0)
					viewerSceneChanged = true;

				List<Responce> docRes = null;
				string documentContentTable = "DocumentContent";

				// Import branches read document content from a slice table picked by
				// selectSliceDCName instead of DocumentContent.
				if (project_rev.branch_type == ProjectBranchType.import)
					documentContentTable = selectSliceDCName(dbc, project_rev);

				// The maxres subquery finds, per document, the highest matching revision number.
				// The outer join returns the rows for that document at that revision. The four
				// filter parameters appear twice because both levels apply the same filter.
				docRes = dbc.Query<Responce>("SELECT pr.number AS number, d.external_uuid AS external_uuid, d.type as document_type " +
					$" FROM {documentContentTable} dc, " +
					"(SELECT max(Tpr.number) AS number, Td.id as d_id " +
					$"FROM {documentContentTable} Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type == ? OR Tpr.id == ?) AND Tpr.number >= ? AND Tpr.uuid != ? GROUP BY Td.id" +
					") maxres " +
					"INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
					"WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND pr.number = maxres.number AND d.id = maxres.d_id",
					 ProjectBranchType.main, project_rev.id, fromNumber, exclude, ProjectBranchType.main, project_rev.id, fromNumber, exclude);

				if (docRes != null)
				{
					foreach (var dr in docRes)
					{
						addChangedDocument(dr.external_uuid);
						// A changed CAD document also marks the viewer scene as changed.
						if (dr.document_type == DocumentType.cad)
							viewerSceneChanged = true;
					}
				}

				List<Responce> docPartRes = null;
				string documentPartContentTable = "DocumentPartContent";

				if (project_rev.branch_type == ProjectBranchType.import)
					documentPartContentTable = selectSliceDPCName(dbc, project_rev);

				// Same latest-revision query for document parts. Part external UUIDs are looked up
				// in the same documents cache.
				docPartRes = dbc.Query<Responce>("SELECT pr.number AS number, dp.external_uuid AS external_uuid, dp.type AS document_part_type" +
					$" FROM {documentPartContentTable} dpc, " +
					"(SELECT max(Tpr.number) AS number, Tdp.id as dp_id " +
					$"FROM {documentPartContentTable} Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type == ? OR Tpr.id == ?) AND Tpr.number >= ? AND Tpr.uuid != ? GROUP BY Tdp.id" +
					") maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND pr.number = maxres.number AND dp.id = maxres.dp_id",
					 ProjectBranchType.main, project_rev.id, fromNumber, exclude, ProjectBranchType.main, project_rev.id, fromNumber, exclude);
				if (docPartRes != null)
				{
					foreach (var dpr in docPartRes)
					{
						addChangedDocument(dpr.external_uuid);
						// CAD parts and instance CAD parts also mark the viewer scene as changed.
						if (dpr.document_part_type == DocumentPartType.cad_part || dpr.document_part_type == DocumentPartType.instance_cad_part)
							viewerSceneChanged = true;
					}
				}

				// The notifications fire only after every query has run, and none of them marks
				// the viewer branch because that was switched off above.
				if (editorSettingsChanged) opEditorSettingsChanged();
				if (viewerSceneChanged) opViewerSceneChanged(true, true);
				if (trumbChanged) opTrumbChanged();
				if (homeViewPointChanged) opHomeViewPointChanged();

				foreach (var kv in changes)
				{
					IDocument idoc = kv.Value;
					// The refresh happens in place and does not go through documentsCacheChange,
					// so no change entries are queued for these documents.
					idoc.UpdateAfterSynk();      //документы только обновляем внутри
				}

				documents_cache_sheets_valid = false;
				documents_cache_viewpoints_valid = false;

				//сейчас пересобираем списки заново, и сообщаем об этом
				GetFolders();
				GetViewPoints();
				GetListSheets();
				GetTracks();

				return ResultInfo.Ok;
			});

			viewer_branch_changed_enable = true;
		}
		#endregion

		#endregion

		/// <summary>
		/// Deserialized locations are memoized by content_id. A null location is memoized too, so
		/// that id keeps returning null until ClearLinkLocationsDictionary runs.
		/// </summary>
		[Obsolete]
		public LinkLocation GetLinkLocation(Responce responce)
		{
			if (responce == null) return null;
			LinkLocation location;
			int content_id = responce.content_id;
			if (!linkLocationsByContentId.TryGetValue(content_id, out location))
			{
				if (responce.location != null)
					location = LinkLocation.Deserialize(responce.location);
				linkLocationsByContentId[content_id] = location;
			}

			return location;
		}

		/// <summary>
		/// Empties the memo that GetLinkLocation fills.
		/// </summary>
		[Obsolete]
		private void ClearLinkLocationsDictionary()
		{
			linkLocationsByContentId.Clear();
		}

		#region ProjectExternalLinks

		/// <summary>
		/// The new links are stored, persisted and announced only when they differ from the current
		/// ones. Exceptions are logged and not rethrown.
		/// </summary>
		public void onExternalLinksChanged(ProjectExternalLinks externalLinks)
		{
			try
			{
				if (!ProjectExternalLinks.IsEquals(Params.ExternalLinks, externalLinks))
				{
					Params.ExternalLinks = externalLinks;
					updateProjectExternalLinks();
					Log.Write("Project.OnExternalLinksChanged");
					if (OnExternalLinksChanged != null)
						OnExternalLinksChanged(Params.ExternalLinks);
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc.ToString());
			}
		}

		/// <summary>
		/// Saves the links as serialized bytes, or stores null to clear the parameter.
		/// </summary>
		public ResultInfo updateProjectExternalLinks()
		{
			if (Params.ExternalLinks != null)
				return ParamSet(ProjectParamType.external_links, ProjectExternalLinks.SerializeToBytes(Params.ExternalLinks));
			else
				return ParamSet(ProjectParamType.external_links, (byte[])null);
		}

		#endregion

		/// <summary>
		/// The parameter is written only when the value differs. The owner-name method below
		/// follows the same rule.
		/// </summary>
		public void tryUpdateOldCacheLicenceId(int license_id)
        {
			int cur = ParamAsInt(ProjectParamType.license_id);
			if (cur != license_id)
				ParamSet(ProjectParamType.license_id, license_id);
        }

		public void tryUpdateOldCacheOwnerFullName(string ownerFullName)
        {
			string cur = ParamAsString(ProjectParamType.ownerFullName);
			if (cur != ownerFullName)
				ParamSet(ProjectParamType.ownerFullName, ownerFullName);
		}

		/// <summary>
		/// Inside a committed transaction this deletes every branch that is neither main nor
		/// viewer, then runs revisionSlicesGC. If any DeleteBranch fails, it returns SQLError, the
		/// result is false, and Prj4_GC stops before touching files.
		/// </summary>
		protected bool gc_branches()
		{
			return try_transaction_commit((SQLiteConnection dbc) =>
			{
				var board_branches = dbc.Table<ProjectRev>().Where(row => (row.branch_type != ProjectBranchType.main) && (row.branch_type != ProjectBranchType.viewer));
				if (board_branches != null)
				{
					foreach (var board_branch in board_branches)
						if (!DeleteBranch(board_branch))
							return new ResultInfo(Result.SQLError, null);

				}

				revisionSlicesGC(dbc);

				return ResultInfo.Ok;
			}).IsOk;
		}

		/// <summary>
		/// Builds a set of full paths to keep and a set of file names to keep at any depth, then
		/// deletes everything else under the project folder. clear returns true only when nothing
		/// was kept and every deletion succeeded. The parent then removes that emptied directory.
		/// </summary>
		protected void gc_folders(List<IContent> all_content, HashSet<string> excludeDirs)
		{
			HashSet<string> needed_files = new HashSet<string>();
			HashSet<string> needed_file_names = new HashSet<string>();
			// Declared first as null so the lambda can call itself recursively.
			Func<DirectoryInfo, bool> clear = null;
			clear = (DirectoryInfo folder) => {
				bool canBeClear = true;
				var files = folder.GetFiles();
				if (files != null)
				{
					foreach (var file in files)
					{
						string file_name = file.Name;
						if (".".Equals(file_name) || "..".Equals(file_name))
							continue;
						// Both sides are lowercased with the invariant culture, so the path
						// comparison ignores case.
						string file_path = Path.GetFullPath(file.FullName).ToLowerInvariant();
						// A full-path match protects one specific file. The name check protects
						// files such as props.db in any subfolder.
						if (needed_files.Contains(file_path))
						{
							//needed file - do not delete
							canBeClear = false;
						}
						else if (needed_file_names.Contains(file_name.ToLowerInvariant()))
						{
							//needed file - do not delete
							canBeClear = false;
						}
						else
						{
							try
							{
								// The read-only flag is cleared first because Delete fails on
								// read-only files. Any failed delete keeps the folder from being
								// removed.
								if (file.IsReadOnly)
									file.IsReadOnly = false;
								file.Delete();
							}
							catch
							{
								canBeClear = false;
							}
						}
					}
				}
				var dirs = folder.GetDirectories();
				if (dirs != null)
				{
					foreach (var dir in dirs)
					{
						string dir_name = dir.Name;
						if (".".Equals(dir_name) || "..".Equals(dir_name))
							continue;
						// Excluded names are matched with the set's own comparer, which Prj4_GC
						// makes case-insensitive.
						if (excludeDirs != null && excludeDirs.Contains(dir_name))
							continue;
						// Recursion is depth-first. A subfolder is deleted only after its whole
						// subtree has been emptied.
						if (clear(dir))
						{
							try
							{
								dir.Delete();
							}
							catch
							{
								canBeClear = false;
							}
						}
						else
							canBeClear = false;
					}
				}

				return canBeClear;
			};
			try
			{
				// A null content list skips the sweep entirely, so nothing is deleted.
				if (all_content != null)
				{
					// The project databases are kept along with their -shm, -wal and -journal
					// companion files, so an open or mid-transaction database is not removed.
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db5")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db5-shm")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db5-wal")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db5-journal")).ToLowerInvariant());

					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "markers.db")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "markers.db-shm")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "markers.db-wal")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "markers.db-journal")).ToLowerInvariant());

					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "clashes.db")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "clashes.db-shm")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "clashes.db-wal")).ToLowerInvariant());
					needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "clashes.db-journal")).ToLowerInvariant());

					needed_file_names.Add("props.db");
					foreach (var content in all_content)
					{
						int count = content.Pathes();
						for (int i = 0; i < count; ++i)
						{
							// Empty slots and CDE-link slots add nothing to the keep set.
							if (content.IsEmpty(i) || content.IsCDELinkByIndex(i)) continue;
							string path = content.FullLocalPathByIndex(i);
							if (!string.IsNullOrEmpty(path))
							{
								path = Path.GetFullPath(path).ToLowerInvariant();
								if (!needed_files.Contains(path))
									needed_files.Add(path);
							}
						}
					}

					DirectoryInfo project = new DirectoryInfo(Prj4_FolderPath());
					// The return value is discarded, so the project root itself is never deleted.
					clear(project);
				}
            }
			catch (Exception exc)
            {
				Log.Write(exc.ToString());
            }
		}

		/// <summary>
		/// File cleanup runs only after branch cleanup succeeds. The keep set comes from AllContent
		/// at that point, and the .markers and .clashes subtrees are skipped.
		/// </summary>
		public virtual void Prj4_GC()
        {
			if (!gc_branches())
				return;

			List<IContent> all_content = AllContent();

			HashSet<string> excludeDirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			excludeDirs.Add(".markers");
			excludeDirs.Add(".clashes");
			gc_folders(all_content, excludeDirs);
        }

		/// <summary>
		/// Only null counts as empty. A zero-length array still gets a Location row.
		/// </summary>
		private static bool locationIsEmpty(byte[] location)
        {
			return location == null;
        }

		/// <summary>
		/// The Location row is inserted first so its id can be stored in the content row. The
		/// content row then goes to the table matching its runtime type, checked in the order shown
		/// with the first match winning. A UUID row with the same id follows it.
		/// </summary>
		protected static ContentLocation Insert(SQLiteConnection dbc, ContentLocation contentLoc, string content_uuid, byte[] location)
		{
			// Resetting loc_id keeps a reused object from carrying a stale location id.
			contentLoc.loc_id = 0;
			if (!locationIsEmpty(location))
			{
				Location loc = new Location()
				{
					location = location
				};
				dbc.Insert(loc);
				contentLoc.loc_id = loc.id;
			}

			DocumentPartContent documentPartContent = contentLoc as DocumentPartContent;
			if (documentPartContent != null)
			{
				dbc.Insert(documentPartContent);
				dbc.Insert(new DocumentPartContentUUID() { id = documentPartContent.id, uuid = content_uuid });
			}
			else
			{
				DocumentContent documentContent = contentLoc as DocumentContent;
				if (documentContent != null)
				{
					dbc.Insert(documentContent);
					dbc.Insert(new DocumentContentUUID() { id = documentContent.id, uuid = content_uuid });
				}
				else
				{
					db.Content content = contentLoc as db.Content;
					if (content != null)
					{
						dbc.Insert(content);
						dbc.Insert(new ContentUUID() { id = content.id, uuid = content_uuid });
					}
				}
			}

			return contentLoc;
		}

        /// <summary>
        /// Creates a path-type part content row with no location and a fresh 32-hex-digit uuid from
        /// the "N" format.
        /// </summary>
        private static ContentLocation InsertEmptyPartPath(SQLiteConnection dbc, int revisionId, int partId, DocumentContentSubType subType = DocumentContentSubType._default)
        {
			DocumentPartContent contentLoc = new DocumentPartContent()
            {
				type = DocumentContentType.path,
				sub_type = subType,
				document_part_id = partId,
				project_revision_id = revisionId
            };
			return Insert(dbc, contentLoc, Guid.NewGuid().ToString("N"), null);
		}

		/// <summary>
		/// Four cases: no row and data inserts a row; no row and null does nothing; a row and null
		/// deletes it and sets loc_id to 0; a row and data overwrites it, keeping its id. The
		/// content row is then updated so a changed loc_id is saved.
		/// </summary>
		protected static ContentLocation Update(SQLiteConnection dbc, ContentLocation content, byte[] location)
		{
			if (content.loc_id == 0)
			{
				if (!locationIsEmpty(location))
				{
					Location loc = new Location()
					{
						location = location
					};
					dbc.Insert(loc);
					content.loc_id = loc.id;
				}
			}
			else
			{
				if (locationIsEmpty(location))
				{
					dbc.Delete<Location>(content.loc_id);
					content.loc_id = 0;
				}
				else
				{
					Location loc = new Location()
					{
						id = content.loc_id,
						location = location
					};
					dbc.Update(loc);
				}
			}

			DocumentPartContent documentPartContent = content as DocumentPartContent;
			if (documentPartContent != null)
				dbc.Update(documentPartContent);
			else
			{
				DocumentContent documentContent = content as DocumentContent;
				if (documentContent != null)
					dbc.Update(documentContent);
				else
				{
					db.Content contentContent = content as db.Content;
					if (contentContent != null)
						dbc.Update(contentContent);
				}
			}
			return content;
		}

		/// <summary>
		/// A loc_id of 0 returns null without a query, and so does a missing row. When content is a
		/// Responce the bytes are also stored on it, where GetLinkLocation reads them.
		/// </summary>
		public static byte[] ReadLocation(SQLiteConnection dbc, ContentLocation content)
		{
			if (content.loc_id == 0)
				return null;

			byte[] data = null;
			var loc = dbc.Find<Location>(content.loc_id);
			if (loc != null)
				data = loc.location;

			Responce responce = content as Responce;
			if (responce != null)
				responce.location = data;

			return data;
		}

		/// <summary>
		/// Null is ignored. The Location row goes first when loc_id is positive, then the typed
		/// content row and its UUID row, both found by the same id.
		/// </summary>
		protected static void Delete(SQLiteConnection dbc, ContentLocation contentLoc)
		{
			if (contentLoc == null)
				return;

			if (contentLoc.loc_id > 0)
				dbc.Delete<Location>(contentLoc.loc_id);

			DocumentPartContent documentPartContent = contentLoc as DocumentPartContent;
			if (documentPartContent != null)
			{
				int id = documentPartContent.id;
				dbc.Delete<DocumentPartContent>(id);
				dbc.Delete<DocumentPartContentUUID>(id);
			}
			else
			{
				DocumentContent documentContent = contentLoc as DocumentContent;
				if (documentContent != null)
				{
					int id = documentContent.id;
					dbc.Delete<DocumentContent>(id);
					dbc.Delete<DocumentContentUUID>(id);
				}
				else
				{
					db.Content content = contentLoc as db.Content;
					if (content != null)
					{
						int id = content.id;
						dbc.Delete<db.Content>(id);
						dbc.Delete<ContentUUID>(id);
					}
				}
			}
		}


		/// <summary>
		/// A name that already contains ThumbnailDir is returned as it is. Otherwise "a/b.png"
		/// becomes "a/.thumbnails/b.png". For a bare "b.png" the empty directory gives
		/// "/.thumbnails/b.png", and CleanName strips the leading slash.
		/// </summary>
		public static string ToThumbnailName(string name)
		{
			if (name.IndexOf(ThumbnailDir) >= 0)
				return name;
			return ZipEntry.CleanName(Path.GetDirectoryName(name) + "/.thumbnails/" + Path.GetFileName(name));
		}

		/// <summary>
		/// File type 0 keeps nameOrPath unchanged. Other types are prefixed with their ItemsInfo
		/// directory, so ItemsInfo needs an entry for every type value used. CleanName normalizes
		/// the separators.
		/// </summary>
		public static string MakePath(FileType fileType, string nameOrPath)
		{
			string dir = ItemsInfo[(int)fileType].Dir;
			string path = (int)fileType == 0 ? nameOrPath : Path.Combine(dir, nameOrPath);
			return ZipEntry.CleanName(path);
		}

		/// <summary>
		/// Parses the stream from its start as JSON and reads the "cameraStream" array. firstFrame
		/// is element 0 serialized back to JSON. The duration comes from the last element, held in
		/// first_frame, whose "timer" in seconds becomes rounded milliseconds: 2.3456 becomes 2346.
		/// A missing or empty array, or any error, gives 0, and errors are logged.
		/// </summary>
		public static int tryGetTrackDuration(Stream stream, out string firstFrame)
		{
            int res = 0;
            firstFrame = null;
			try
			{
				if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
				var streamReader = new StreamReader(stream);

				LitJson.JsonData track = LitJson.JsonMapper.ToObject(streamReader);
				LitJson.JsonData frames = track["cameraStream"];
				if (frames.IsArray && frames.Count > 0)
				{
					LitJson.JsonData first_frame = frames[frames.Count - 1];
					firstFrame = LitJson.JsonMapper.ToJson(frames[0]);
					double duration = (double)first_frame["timer"];
					res = (int)(1000 * duration + 0.5);
				}
				// The stream is rewound again so the caller can read it from the start.
				if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
			}
			catch (Exception exc)
			{
				Log.Write(exc.ToString());
			}
			return res;
		}

		private bool isExistTableNotification(SQLiteConnection dbc)
		{
			// The name is aliased to author only so the row maps onto Responce. Any returned row
			// means the table exists.
			List<Responce> res = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name='Notification'");
			return res != null && res.Count > 0;
		}

		/// <summary>
		/// The table is created on first use. The note is returned whatever the transaction result
		/// was, so the return value does not show whether it was saved.
		/// </summary>
		public Notification NotificationAdd(Notification.TypeEnum typeEnum, byte[] body)
        {
			Notification note = new Notification()
			{
				created = DateTime.UtcNow,
				uuid = Guid.NewGuid().ToString("N"),
				type = (int)typeEnum,
				body = body
			};

			try_transaction_commit((SQLiteConnection dbc) =>
			{
				if (!isExistTableNotification(dbc))
					dbc.CreateTable<Notification>();
				dbc.Insert(note);
				return ResultInfo.Ok;
			});

			return note;
		}

		public void NotificationForeach(Notification.TypeEnum typeEnum, Action<Notification> item)
        {
			// Rows are streamed lazily with Deferred, so the callback runs while the rolled-back
			// transaction is still open. If the table does not exist, the callback never runs.
			try_transaction_rollback((SQLiteConnection dbc) =>
			{
				if (isExistTableNotification(dbc))
				{
					foreach (Notification note in dbc.Table<Notification>().Where(row => (row.type == (int)typeEnum)).Deferred())
					{
						item(note);
					}
				}
				return ResultInfo.Ok;
			});
		}

		public void NotificationSetReaded(long id, bool readed)
        {
			try_transaction_commit((SQLiteConnection dbc) => {
				if (isExistTableNotification(dbc))
				{
					// The flag is stored as 1 or 0. Like the delete methods below, this is a no-op
					// while the table does not exist.
					dbc.Execute("update \"Notification\" set \"readed\" = ? where \"id\" = ? ", readed ? 1 : 0, id);
				}
				return ResultInfo.Ok;
			});
		}

		public void NotificationDelete(long id)
        {
			try_transaction_commit((SQLiteConnection dbc) => {
				if (isExistTableNotification(dbc))
				{
					dbc.Delete<Notification>(id);
				}
				return ResultInfo.Ok;
			});
        }

		/// <summary>
		/// Deletes every notification of the given type in one statement.
		/// </summary>
		public void NotificationDeleteAll(Notification.TypeEnum typeEnum)
        {
			try_transaction_commit((SQLiteConnection dbc) => {
				if (isExistTableNotification(dbc))
				{
					dbc.Execute("delete from \"Notification\" where \"type\" = ?", (int)typeEnum);
				}
				return ResultInfo.Ok;
			});
		}
	}
}
