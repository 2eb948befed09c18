/*
 * Fetches Forge file versions into the project's CDE cache, keeps the per-folder and per-item mao
 * flags in the cache database, and prunes that cache. The download overloads first resolve a
 * version: the tip version comes through RequestItemInfo, and a named version through
 * RequestItemVersions. They then hand it to RequestFileDownloadInt and marshal a single answer.
 * SetMAO, IsFolderMAO and IsFileMAO write and read the mao columns that GC and
 * TaskDownloadFilesMAO consult later. GC first drops cached folder rows that can no longer be
 * reached from the top folders. It then deletes cached files that no content link, marker link or
 * MAO entry protects and that are stale, oversized or of a superseded version.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ralveto;
using vim;

namespace amazon.lib
{
	public partial class Forge
	{
		///////////////////////////////////////////////////////////////////////
		public static void RequestFileDownload(ralveto.Project project, string file_id, string version_id, Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> answer) {
			// Passes a null project id onward and leaves every other option at its default, so the
			// answer comes on the main thread and no size limit applies.
			RequestFileDownload(project, null, file_id, version_id, answer);
		}

		/// <summary>
		/// Downloads the given version of a file of the project's attached Forge project.
		/// </summary>
		public static void RequestFileDownload(ralveto.Project project, VersionInfo version, Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer) {
			// project_id starts null and is handed by reference to checkProjectId. If either check
			// fails, the answer comes at once with no path and no file extras.
			string project_id = null;
			var check = checkProject(project);
			if (check.IsOk)
				check = checkProjectId(project, ref project_id);
			if (!check.IsOk) {
				answer?.Invoke(project, check, null, null);
				return;
			}
			// RequestFileDownloadInt keeps its default of answering on the main thread, so nothing
			// extra is marshalled here.
			RequestFileDownloadInt(project, project_id, version, answer);
		}

		public static void RequestFileDownload(ralveto.Project project, string project_id, string file_id, string version_id, Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> answer,
			ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Regular, bool answerToMainThread = true,
			int timeout = 0, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1L)
		{
			// Every exit of this method goes through doAnswer, which marshals to the main thread
			// at most once. Each inner request below is asked to answer inline, so the callback is
			// never queued twice.
			Action<ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> doAnswer = (resInfo_, path_, file_, file_version_, fileExt_) => {
				if (answer != null) {
					if (answerToMainThread) {
						vim.MainThreadActions.Add(() => {
							answer(project, resInfo_, path_, file_, file_version_, fileExt_);
						});
					} else {
						answer(project, resInfo_, path_, file_, file_version_, fileExt_);
					};
				}
			};

            // With no version id, the tip version from the item info is downloaded. Otherwise the
            // item's version list is fetched and searched for that exact id.
            if (String.IsNullOrEmpty(version_id))
            {
                RequestItemInfo(project, project_id, file_id, (_project, resInfo_1, file) => {
                    // RequestItemInfo may report an error yet still hand back an item read from
                    // the cache. That case carries on. Only an error with no item, or one that
                    // useCache rejects, stops here.
                    if (!resInfo_1.IsOk && (file == null || !useCache(resInfo_1)))
                    {
                        doAnswer(resInfo_1, null, null, null, null);
                        return;
                    }

                    // A hidden item is answered as DOWNLOAD_DELETED and is not downloaded.
                    if (file.item.hidden)
                    {
                        doAnswer(new ResultInfo(Result.DOWNLOAD_DELETED, String.Format("Forge : File '{0}' deleted", file.item.displayName)), null, null, null, null);
                        return;
                    }

                    VersionInfo file_version = file.item.version;
                    if (file_version == null)
                    {
                        string log = String.Format("File '{0}': description not contain versions info", file_id);
                        doAnswer(new ResultInfo(Result.RESPOSE_FORMAT_ERROR, log), null, null, null, null);
                        return;
                    }

                    // A version larger than max_size is skipped before any transfer and answered
                    // Ok with every value null. A negative max_size, such as the default -1, turns
                    // the limit off. Example: max_size 10485760 and storageSize 20000000 answers
                    // Ok with no path.
                    if (max_size >= 0L && file_version.storageSize > max_size)
                    {
                        doAnswer(ResultInfo.Ok, null, null, null, null);
                        return;
                    }

                    // max_size is passed as -1 because it was already checked above.
                    RequestFileDownloadInt(project, project_id, file_version, (_prj, _resInfo, path, fileExt) => {
                        // When the item was taken from the cache after an error, a successful
                        // download still reports that earlier error, so the caller learns the
                        // metadata may be stale.
                        if (_resInfo.IsOk && !resInfo_1.IsOk)
                        {
                            _resInfo = resInfo_1;
                        }
                        doAnswer(_resInfo, path, file.item.id, file_version, fileExt);
                    }, src, false, timeout, progress, numAttemps, priority, -1L);
                }, false /* useCache*/, false /* not answer to MainThread */);
            }
            else
            {
                // No project id is passed to RequestItemVersions, which resolves its own through
                // checkProjectId.
                RequestItemVersions(project, file_id, (_project, resInfo_1, versions) => {
                    if (!resInfo_1.IsOk && (versions == null || !useCache(resInfo_1)))
                    {
                        doAnswer(resInfo_1, null, null, null, null);
                        return;
                    }

                    // A successful answer with no version list is reported as a format error
                    // instead of being dereferenced.
                    if (versions == null || versions.versions == null)
                    {
                        doAnswer(new ResultInfo(Result.RESPOSE_FORMAT_ERROR, "No versions"), null, null, null, null);
                        return;
                    }
                    // Matching is by exact version id, and the first version with that id is used.
                    VersionInfo file_version = versions.versions.Find((VersionInfo ver) => { return ver.id == version_id; });
                    if (file_version == null)
                    {
                        string log = String.Format("File '{0}': can't find versions {1}", file_id, version_id);
                        doAnswer(new ResultInfo(Result.RESPOSE_FORMAT_ERROR, log), null, null, null, null);
                        return;
                    }

                    if (max_size >= 0L && file_version.storageSize > max_size)
                    {
                        doAnswer(ResultInfo.Ok, null, null, null, null);
                        return;
                    }

                    RequestFileDownloadInt(project, project_id, file_version, (_prj, _resInfo, path, fileExt) => {
                        if (_resInfo.IsOk && !resInfo_1.IsOk)
                        {
                            _resInfo = resInfo_1;
                        }
                        // The file id in the answer is taken from the version's item_id, not from
                        // the file_id argument.
                        doAnswer(_resInfo, path, file_version.item_id, file_version, fileExt);
                    }, src, false, timeout, progress, numAttemps, priority, -1L);
                }, false /* useCache*/, false /* not answer to MainThread */);
            }

        }
        /// <summary>
        /// Downloads the file that a marker's CDE link points to. The link's provider must equal
        /// Forge.ExternalServiceName and its project id must pass the checks. RequestFileDownload
        /// then does the work with the link's version id, where an empty id means the tip version.
        /// </summary>
        public static void RequestLinkDownload(ralveto.Project project, vim.Marker.CDELink link, Action<ralveto.Project,
            ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src =
            ralveto.Project.CDELink.FileDownloadSrc.Regular, bool answerToMainThread = true,
            int timeout = 0, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1L)
		{
			// The wrapper has the callback shape RequestFileDownload expects, so it can be passed
			// straight through. It ignores the project it receives, answers with the one given
			// here, and marshals once according to answerToMainThread.
			Action<ralveto.Project, ResultInfo, string, string, VersionInfo, ralveto.Project.CDEsCache.FileExt> doAnswer = (_project, resInfo_, path_, file_, file_version_, fileExt_) => {
				if (answer != null) {
					if (answerToMainThread) {
						vim.MainThreadActions.Add(()=> {
							answer(project, resInfo_, path_, file_, file_version_, fileExt_);
						});
					} else {
						answer(project, resInfo_, path_, file_,  file_version_, fileExt_);
					};
				}
			};

			if (!String.Equals(link.Provider, Forge.ExternalServiceName)) {
				string log = String.Format("Link provider '{0}' != '{1}'", link.Provider, Forge.ExternalServiceName);
				doAnswer(project, new ResultInfo(Result.LINK_NOT_FORGE, log), null, null, null, null);
				return;
			}
			string project_id = link.ProjectId;
			string file_id = link.FileId;
			ResultInfo resInfo = checkProject(project);

			if (!resInfo.IsOk) {
				doAnswer(project, resInfo, null, null, null, null);
				return;
			}

			resInfo = checkProjectId(project, ref project_id);
			if (!resInfo.IsOk) {
				doAnswer(project, resInfo, null, null, null, null);
				return;
			}

			// answerToMainThread is forced to false because doAnswer already marshals. max_size is
			// forwarded so oversized versions are skipped.
			RequestFileDownload(project, project_id, file_id,  link.VersionId, doAnswer, src, false, timeout, progress, numAttemps, priority, max_size);
        }
		///////////////////////////////////////////////////////////////////////
		private static string projectId(ralveto.Project project)
		{
			// Returns null for a missing, disposed or local project, or one without a Forge
			// external link. Every caller treats a null or empty result as nothing to do.
			if (project == null || project.IsDisposed ||
				project.IsLocal || project.Params.ExternalLinks == null || project.Params.ExternalLinks.forge == null) {
				return null;
			}
			return project.Params.ExternalLinks.forge.relatedIdString;
		}
		/// <summary>
		/// Sets the mao flag on every listed folder and file of the linked project in one committed
		/// transaction. An existing cache row is updated; otherwise a bare row holding only the ids
		/// and the flag is inserted. Either list may be null, and a duplicate id just rewrites the
		/// same row. Nothing happens when the project has no Forge id.
		/// </summary>
		public static void SetMAO(
			ralveto.Project project,
			List<string> folders, 	// list of folder_id
			List<string> files,		// list of file_id
			bool value)
		{
			string project_id = projectId(project);
			if (String.IsNullOrEmpty(project_id)) {
				return;
			}
			ralveto.Project.CDEsCache cache = project.cdesCache;
			cache.try_transaction_commit(dbc => {
				if (folders != null) {
					foreach (string folder_id in folders) {
						String id = folder_id;
						ralveto.Project.CDEsCache.forgeFolderInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(r => r.project_id == project_id && r.folder_id == id).FirstOrDefault();
						if (row != null) {
							row.mao = value;
							dbc.Update(row);
						} else {
							row = new ralveto.Project.CDEsCache.forgeFolderInfo(){
								project_id = project_id,
								folder_id = id,
								mao = value
							};
							dbc.Insert(row);
						}
					}
				}
				if (files != null) {
					foreach (string file_id in files)
					{
						String id = file_id;
						ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(r => r.project_id == project_id && r.item_id == id).FirstOrDefault();
						if (row != null)
						{
							row.mao = value;
							dbc.Update(row);
						}
						else
						{
							row = new ralveto.Project.CDEsCache.forgeItemInfo()
							{
								project_id = project_id,
								item_id = id,
								mao = value
							};
							dbc.Insert(row);
						}
					}
				}
				return ResultInfo.Ok;
			});
		}
		/// <summary>
		/// Reads the folder's mao flag inside a rolled-back transaction. An unlinked project, or a
		/// folder with no cached row, gives false.
		/// </summary>
		public static bool IsFolderMAO(
			ralveto.Project project,
			string folder_id)
		{
			bool mao = false;
			string project_id = projectId(project);
			if (!String.IsNullOrEmpty(project_id))
			{
				ralveto.Project.CDEsCache cache = project.cdesCache;
				cache.try_transaction_rollback(dbc => {
					String id = folder_id;
					ralveto.Project.CDEsCache.forgeFolderInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(r => r.project_id == project_id && r.folder_id == id).FirstOrDefault();
					if (row != null)
					{
						mao = row.mao;
					}
					return ResultInfo.Ok;
				});
			}
			return mao;
		}
		/// <summary>
		/// Does the same lookup as IsFolderMAO, but against the item table. An unlinked project or
		/// an uncached item gives false.
		/// </summary>
		public static bool IsFileMAO(
			ralveto.Project project,
			string file_id)
		{
			bool mao = false;
			string project_id = projectId(project);
			if (!String.IsNullOrEmpty(project_id))
			{
				ralveto.Project.CDEsCache cache = project.cdesCache;
				cache.try_transaction_rollback(dbc => {
					String id = file_id;
					ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(r => r.project_id == project_id && r.item_id == id).FirstOrDefault();
					if (row != null)
					{
						mao = row.mao;
					}
					return ResultInfo.Ok;
				}); 
			}
			return mao;
		}
		/// <summary>
		/// Runs TaskDownloadFilesMAO on the thread pool and calls answer from the continuation's
		/// thread, not the main thread. With a null answer nothing is started at all. A fault in
		/// the task surfaces when Result is read, and it is only logged, as is any exception thrown
		/// by answer; in that case answer does not complete.
		/// </summary>
		public static void RequestDownloadFilesMAO(ralveto.Project project,
												   Action<ralveto.Project, ResultInfo> answer,
												   Action<ralveto.Project, string, string, ItemInfo, VersionInfo, ResultInfo, Action<bool?>> requestSkip = null,
												   ProgressAsyncInterface progress = null)
		{
			if (answer == null) {
				return;
			 }

			Task.Run(() => {
				Task<TaskDownloadFilesMAO.Res> task = new TaskDownloadFilesMAO().DoAsync(project, requestSkip, progress);
				task.ContinueWith((t) => {
					try {
						TaskDownloadFilesMAO.Res res = t.Result;
						answer(res.project, res.resInfo);
					} catch (Exception e) {
						Log.Write("{0}", e.ToString());
                    }
                });
            });
		}
		/// <summary>
		/// Prunes the Forge part of the CDE cache. When EnableMaxTempSize is on, it returns the
		/// surviving files with their last-open time. fileMap starts as every parseable cached file
		/// and serves as the list of deletion candidates. Content links, loaded-marker links and
		/// MAO folders and files each remove the entries they protect. Only what is left is tested
		/// for a superseded version, size and age. Any exception is logged and the list built so
		/// far is returned.
		/// </summary>
		public static List<ralveto.Project.GCLastOpenFile> GC(ralveto.Project project, vim.MarkerAPI marker_api, vim.LoadFullCahceAndGCSettings settings, List<ralveto.Project.IContent> all_content)
		{
			List<ralveto.Project.GCLastOpenFile> res = new List<ralveto.Project.GCLastOpenFile>();
			try {
				ralveto.Project.CDEsCache cache = project.cdesCache;

				string _project_id = null;
				ResultInfo resInfo = checkProject(project);
				if (!resInfo.IsOk) {
					// A project that fails either check returns the empty list before anything is
					// touched.
					return res;
				}
				resInfo = checkProjectId(project, ref _project_id);
				if (!resInfo.IsOk) {
					return res;
				}

				// First phase: drop cached folder rows that can no longer be reached from the
				// project's top folders. Without a cached top-folder body nothing is judged, and
				// the phase ends with NO_FEET.
				cache.try_transaction_commit(dbc => {
					AnswerTopFolders topFolder = null;

					ralveto.Project.CDEsCache.forgeTopFolders topFolderRow = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(r => r.project_id == _project_id).FirstOrDefault();
					if (topFolderRow != null && !String.IsNullOrEmpty(topFolderRow.body)) {
						topFolder = new AnswerTopFolders(topFolderRow.body);
					}
					if (topFolder == null) {
						return new ResultInfo(Result.NO_FEET);
					}

					// Only the two key columns are selected. checkFolder reloads the full row when
					// it needs the body.
					List<ralveto.Project.CDEsCache.forgeFolderInfo> folders_info = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>(
						"SELECT f.project_id AS project_id, f.folder_id AS folder_id FROM forgeFolderInfo f"
					);
					if (folders_info == null || folders_info.Count == 0) {
						return new ResultInfo(Result.NO_FEET);
                    }

					// The top folders seed the set of folder ids known to be reachable, and
					// checkFolder adds each folder it proves.
					HashSet<string> valid_folder_ids = new HashSet<string>();
					foreach (FolderInfo top_folder in topFolder.folders) {
						if (!valid_folder_ids.Contains(top_folder.id)) {
							valid_folder_ids.Add(top_folder.id);
						}
					}

					bool removed = false;
					Func<string, string, bool> checkFolder = null;
					// Returns whether folder_id is reachable by walking parent_folder_id up to a
					// known id, recursing and recording each success in valid_folder_ids. Example:
					// top folder A, cached B with parent A, cached C with parent B. checkFolder(C)
					// calls checkFolder(B), which finds A, so B and then C are added. If B's row
					// were missing, checkFolder(B) would return false and C's info and contents
					// rows would be deleted.
					checkFolder = (project_id, folder_id) => {
						// Rows of other projects are never judged by reachability. When date-based
						// removal is enabled, their info and contents rows are deleted separately
						// once updated_at is more than RemoveBySyncOpenDateDays old.
						if (project_id != _project_id) {
							if (settings.cde.EnableRemoveBySyncOpenDate) {
								ralveto.Project.CDEsCache.forgeFolderInfo oldFolderRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(r => r.project_id == project_id && r.folder_id == folder_id).FirstOrDefault();
								if (oldFolderRow != null && (DateTime.UtcNow - oldFolderRow.updated_at).TotalDays > settings.cde.RemoveBySyncOpenDateDays) {
									removed = true;
									dbc.Delete(oldFolderRow);
								}
								ralveto.Project.CDEsCache.forgeFolderContents oldContentsRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(r => r.project_id == project_id && r.folder_id == folder_id).FirstOrDefault();
								if (oldContentsRow != null && (DateTime.UtcNow - oldContentsRow.updated_at).TotalDays > settings.cde.RemoveBySyncOpenDateDays) {
									removed = true;
									dbc.Delete(oldContentsRow);
								}
							}
							return true;
						}

						if (valid_folder_ids.Contains(folder_id)) {
							return true;
						}
						ralveto.Project.CDEsCache.forgeFolderInfo folderRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(r => r.project_id == project_id && r.folder_id == folder_id).FirstOrDefault();
						// A row with no body can't be traced, so it counts as unreachable but is
						// left in place.
						if (folderRow != null && !String.IsNullOrEmpty(folderRow.body)) {
							AnswerFolderInfo folder = new AnswerFolderInfo(folderRow.body);
							// A folder with no parent id, or whose parent chain fails, is deleted
							// together with its cached contents row.
							if (folder.folder.parent_folder_id != null && checkFolder(project_id, folder.folder.parent_folder_id)) {
								valid_folder_ids.Add(folder_id);
								return true;
							}
							removed = true;
							dbc.Delete(folderRow);

							ralveto.Project.CDEsCache.forgeFolderContents row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(r => r.project_id == project_id && r.folder_id == folder_id).FirstOrDefault();
							if (row != null) {
								dbc.Delete(row);
							}
							return false;
						}
						return false;
					};
					foreach (ralveto.Project.CDEsCache.forgeFolderInfo folder_row in folders_info) {
						checkFolder(folder_row.project_id, folder_row.folder_id);
					}
					// NO_FEET is returned when nothing was deleted. Ok is returned only after at
					// least one row was removed.
					if (!removed) {
						return new ResultInfo(Result.NO_FEET);
					}
					return ResultInfo.Ok;
				});

				///////////////////////////////////////////////////////////////
				string cache_folder = Path.Combine(cache.Folder, Forge.ExternalServiceName);
				// With no cache folder for the service there is nothing on disk to prune, and the
				// list is returned empty.
				if (!Directory.Exists(cache_folder)) {
					return res;
				}
				DirectoryInfo dir = new DirectoryInfo(cache_folder);
				FileInfo[] files = dir.GetFiles();
				if (files == null) {
					return res;
				}

				// Keyed by file name. Every entry still here at the last phase is tested for
				// removal.
				Dictionary<string, GCItem> fileMap = new Dictionary<string, GCItem>();
				foreach (FileInfo f in files) {
					string file = f.Name;
					if ((".".Equals(file)) ||
						("..".Equals(file))) {
						continue;
					}
					string project_id = null;
					string file_id = null;
					string version_id = null;
					bool thumbnail = false;
					// A name that ForgeFileNameInfo can't parse back into project, file and
					// version ids is deleted at once. A failed delete is logged and the file is
					// left where it is.
					if (!cache.ForgeFileNameInfo(file, out project_id, out file_id, out version_id, out thumbnail)) {
						try {
							f.Delete();
						} catch (Exception e) {
							Log.Write(e.ToString());
						}
						continue;
					}
					fileMap.Add(file, new GCItem() { file = f, project_id = project_id, file_id = file_id, version_id = version_id, thumbnail = thumbnail });
				}

				// Every Forge link in the project's content protects the cached main file and
				// thumbnail of the item's current version, as recorded in its cached item body. A
				// link whose item has no cached body protects nothing.
				if (all_content != null) {
					cache.try_transaction_rollback(dbc => {
						foreach (ralveto.Project.IContent content in all_content) {
							int pathes = content.Pathes();
							for (int idx = 0; idx < pathes; ++idx) {
								if (content.IsEmpty(idx)) {
									continue;
								}
								ralveto.Project.CDELink link = content.GetCDELinkByIndex(idx);
								if (link == null || !String.Equals(link.Provider, Forge.ExternalServiceName)) {
									continue;
								}
								if (String.IsNullOrEmpty(link.ProjectId) || String.IsNullOrEmpty(link.FileId)) {
									continue;
								}
								ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(r => r.project_id == link.ProjectId && r.item_id == link.FileId).FirstOrDefault();
								if (row == null || String.IsNullOrEmpty(row.body)) {
									continue;
								}
								AnswerItemInfo itemInfo = new AnswerItemInfo(row.body);
								// The name is built from the cached tip version, not from the
								// link's own version id, so an older cached version is not
								// protected here.
								string file = cache.ForgeFileName(link.ProjectId, link.FileId, itemInfo.item.version.id, false);
								if (fileMap.ContainsKey(file)) {
									fileMap.Remove(file);
								}
								file = cache.ForgeFileName(link.ProjectId, link.FileId, itemInfo.item.version.id, true);
								if (fileMap.ContainsKey(file)) {
									fileMap.Remove(file);
								}
							}
						}
						return ResultInfo.Ok;
					});
				}

				// Links on the currently loaded markers protect files in the same way.
				if (marker_api != null && marker_api.IsOpen()) {
					List<Marker> markers;
					marker_api.GetAllLoaded(out markers);
					cache.try_transaction_rollback (dbc => {
						foreach (Marker marker in markers) {
							vim.Marker.CDELinks links = marker.cde_links;
							if (links == null || links.items == null) {
								continue;
							}
							foreach (vim.Marker.CDELink link in links.items) {
								if (link == null || !String.Equals(link.Provider, Forge.ExternalServiceName)) {
									continue;
								}
								if (String.IsNullOrEmpty(link.ProjectId) || String.IsNullOrEmpty(link.FileId)) {
									continue;
								}
								ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(r => r.project_id == link.ProjectId && r.item_id == link.FileId).FirstOrDefault();
								if (row == null || String.IsNullOrEmpty(row.body)) {
									continue;
								}
								AnswerItemInfo itemInfo = new AnswerItemInfo(row.body);
								string file = cache.ForgeFileName(link.ProjectId, link.FileId, itemInfo.item.version.id, false);
								if (fileMap.ContainsKey(file)) {
									// With UnloadClosedIssuesContent on, a closed marker's linked
									// main file is deleted here instead of being protected. Either
									// way it leaves the candidate list, and its thumbnail is still
									// protected.
									if (settings.UnloadClosedIssuesContent &&
										marker.Status == vim.Marker.StatusEnum.Closed) {
										GCItem gcItem = fileMap[file];
										try {
											gcItem.file.Delete();
										} catch (Exception e) {
											Log.Write(e.ToString());
										}
									}
									fileMap.Remove(file);
								}
								file = cache.ForgeFileName(link.ProjectId, link.FileId, itemInfo.item.version.id, true);
								if (fileMap.ContainsKey(file)) {
									fileMap.Remove(file);
								}
							}
						}
						return ResultInfo.Ok;
					});
				}

				// MAO folders and files
				cache.try_transaction_rollback(dbc => {
					// MAO folders protect the tip version of every item below them, recursing
					// through cached contents. checked_folder_ids stops repeat visits and cycles.
					// Only cached contents are followed, so the walk ends at a subfolder with no
					// contents row.
					List<ralveto.Project.CDEsCache.forgeFolderInfo> mao_folders = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>(
																			      "SELECT folder_info.folder_id AS folder_id FROM forgeFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.project_id == ?",
																			      true, _project_id
					);
					if (mao_folders != null && mao_folders.Count > 0) {
						HashSet<string> checked_folder_ids = new HashSet<string>();
						Action<string> checkFolder = null;
						checkFolder = (folder_id) => {
							if (checked_folder_ids.Contains(folder_id)) {
								return;
							}
							checked_folder_ids.Add(folder_id);
							ralveto.Project.CDEsCache.forgeFolderContents row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(r => r.project_id == _project_id && r.folder_id == folder_id).FirstOrDefault();
							if (row != null && !String.IsNullOrEmpty(row.body)) {
								AnswerFolderContents contents = new AnswerFolderContents(row.body, false);
								if (contents.items != null) {
									foreach (ItemInfo item in contents.items) {
										string file = cache.ForgeFileName(_project_id, item.id, item.version.id, false);
										if (fileMap.ContainsKey(file)) {
											fileMap.Remove(file);
										}
										file = cache.ForgeFileName(_project_id, item.id, item.version.id, true);
										if (fileMap.ContainsKey(file)) {
											fileMap.Remove(file);
										}
									}
								}
								if (contents.folders != null) {
									foreach (FolderInfo folder in contents.folders) {
										checkFolder(folder.id);
									}
								}
							}
						};

						foreach (ralveto.Project.CDEsCache.forgeFolderInfo mao_folder in mao_folders) {
							checkFolder(mao_folder.folder_id);
						}
					}
					return ResultInfo.Ok;
				});
				cache.try_transaction_rollback(dbc => {
					// A MAO file is protected only when it appears in the cached contents of a
					// folder whose row has mao false. One not listed under any such folder stays a
					// candidate and faces the checks below. Files under MAO folders were already
					// handled above.
					List<ralveto.Project.CDEsCache.forgeItemInfo> mao_files = dbc.Query<ralveto.Project.CDEsCache.forgeItemInfo>(
																		      "SELECT file_info.item_id AS item_id FROM forgeItemInfo file_info WHERE file_info.mao == ? AND file_info.project_id == ?",
																		      true, _project_id
					);
					if (mao_files != null && mao_files.Count > 0) {
						List<ralveto.Project.CDEsCache.forgeFolderInfo> not_mao_folders = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>(
																				          "SELECT folder_info.folder_id AS folder_id FROM forgeFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.project_id == ?",
																				          false, _project_id
						 );
						if (not_mao_folders != null && not_mao_folders.Count > 0) {
							HashSet<string> mao_files_ids = new HashSet<string>();
							foreach (ralveto.Project.CDEsCache.forgeItemInfo file_row in mao_files)
							{
								mao_files_ids.Add(file_row.item_id);
							}
							Action<string> cmd = null;
							cmd = (folder_id) => {
								ralveto.Project.CDEsCache.forgeFolderContents row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(r => r.project_id == _project_id && r.folder_id == folder_id).FirstOrDefault();
								if (row != null && !String.IsNullOrEmpty(row.body)) {
									AnswerFolderContents contents = new AnswerFolderContents(row.body, false);
									if (contents.items != null) {
										foreach (ItemInfo item in contents.items) {
											if (mao_files_ids.Contains(item.id)) {
												string file = cache.ForgeFileName(_project_id, item.id, item.version.id, false);
												if (fileMap.ContainsKey(file)) {
													fileMap.Remove(file);
												}
												file = cache.ForgeFileName(_project_id, item.id, item.version.id, true);
												if (fileMap.ContainsKey(file)) {
													fileMap.Remove(file);
												}
											}
										}
									}
								}
							};

							foreach (ralveto.Project.CDEsCache.forgeFolderInfo folder in not_mao_folders) {
								cmd(folder.folder_id);
							}
						}
					}
					return ResultInfo.Ok;
				});

				// Last phase: a remaining candidate is deleted when its item has no cached row or
				// body, or its version differs from the cached tip. It is also deleted when it
				// exceeds MaxFileSizeMB or is older than RemoveBySyncOpenDateDays.
				cache.try_transaction_rollback(dbc => {
					foreach (KeyValuePair<string, GCItem> kv in fileMap) {
						GCItem item = kv.Value;
						bool remove = false;
						ralveto.Project.CDEsCache.forgeItemInfo row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(r => r.project_id == item.project_id && r.item_id == item.file_id).FirstOrDefault();

						if (row == null || row.body == null) {
							remove = true;
						} else {
							AnswerItemInfo info = new AnswerItemInfo(row.body);
							if (info.item.version.id != item.version_id) {
								remove = true;
							} else if (settings.cde.EnableMaxFileSize &&
									   item.file.Length > settings.cde.MaxFileSizeMB * 1024 * 1024) {
								remove = true;
							} else if (settings.cde.EnableRemoveBySyncOpenDate) {
								DateTime dt = default(DateTime);
								// Age is measured from thumbnail_opened_at for thumbnails and from
								// opened_at alone when RemoveBySyncOpenDate is 1. Otherwise it is
								// measured from the later of opened_at and synced_at. Example:
								// opened 40 days ago, synced 5 days ago, limit 30: mode 1 deletes
								// the file, any other mode keeps it.
								if (item.thumbnail) {
									dt = row.thumbnail_opened_at;
								} else if (settings.cde.RemoveBySyncOpenDate == 1) {
									dt = row.opened_at;
								} else {
									dt = row.opened_at > row.synced_at ? row.opened_at : row.synced_at;
								}
								if ((DateTime.UtcNow - dt).TotalDays > settings.cde.RemoveBySyncOpenDateDays) {
									remove = true;
								}
							}
						}
						if (remove) {
							try {
								item.file.Delete();
							} catch (Exception e) {
								Log.Write(e.ToString());
							}
							continue;
						}
						// Survivors are reported with opened_at only when EnableMaxTempSize is on;
						// otherwise the returned list stays empty.
						if (settings.cde.EnableMaxTempSize) {
							res.Add(new ralveto.Project.GCLastOpenFile() { last_open = row.opened_at, file = item.file });
						}
					}
					return ResultInfo.Ok;
				});
			} catch (Exception e) {
				Log.Write(e.ToString());
			}
			return res;
		}	
		///////////////////////////////////////////////////////////////////////
		public static AnswerFolderInfo GetCachedFolderByFileId(ralveto.Project project, string file_id)
		{
			// Passes a null project id, so the overload resolves it through checkProjectId.
			return GetCachedFolderByFileId(project, null, file_id);
		}
		///////////////////////////////////////////////////////////////////////
	}
}
