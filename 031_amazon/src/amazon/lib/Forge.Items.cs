/*
 * Requests Forge item, version and folder metadata, and downloads version files and thumbnails
 * into the project's CDE cache. RequestItemInfo writes every successful item body to forgeItemInfo
 * and falls back to that row on errors that useCache accepts; GC and TaskDownloadFilesMAO read the
 * same rows later. Each request sends all its exits through a local doAnswer that either posts to
 * the main thread or answers inline. Callers that chain requests therefore pass false inward and
 * marshal once at the outer level. RequestFileDownloadInt stamps opened_at or synced_at on
 * success, and these are the times GC uses to age files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ralveto;

namespace amazon.lib {
	public partial class Forge
	{
		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// An item with its tip version; the body is cached in forgeItemInfo and read back when
		/// the service can't be reached.
		/// </summary>
		public static void RequestItemInfo(ralveto.Project project, string file_id, Action<ralveto.Project, ResultInfo, AnswerItemInfo> answer, bool from_cache = false, bool answerToMainThread = true) {
			RequestItemInfo(project, null, file_id, answer, from_cache, answerToMainThread);
		}

		public static void RequestItemInfo(ralveto.Project project, string project_id, string file_id, Action<ralveto.Project, ResultInfo, AnswerItemInfo> answer, bool from_cache = false, bool answerToMainThread = true) {
			// All exits pass through here. Unless from_cache is set, a success upserts the item
			// body with a fresh updated_at. An error that useCache accepts swaps in the cached
			// item but keeps the error result, so the caller gets both. The project is checked
			// again because it may have been disposed before the network answer arrived.
			// project_id is captured as a variable, so this sees whatever checkProjectId left in
			// it.
			Action<ResultInfo, AnswerItemInfo> doAnswer = (resInfo, item) => {
				if (isProjectOk(project) && !from_cache) {
					if (resInfo.IsOk) {
						project.cdesCache.try_transaction_commit((dbc) => {
							string body = item.ToJson();
							var row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row_ => row_.project_id == project_id && row_.item_id == file_id).FirstOrDefault();
							if (row != null) {
								row.body = body;
								row.updated_at = DateTime.UtcNow;
								dbc.Update(row);
							} else {
								row = new ralveto.Project.CDEsCache.forgeItemInfo() { project_id = project_id, item_id = file_id, body = body, updated_at = DateTime.UtcNow };
								dbc.Insert(row);
							}
							return ResultInfo.Ok;
						});
					} else if (useCache(resInfo)) {
						project.cdesCache.try_transaction_rollback((dbc) => {
							var row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row_ => row_.project_id == project_id && row_.item_id == file_id).FirstOrDefault();
							if (row != null && !string.IsNullOrEmpty(row.body)) {
								item = new AnswerItemInfo(row.body);
							}
							return ResultInfo.Ok;
						});
					}
				}
				if (answer != null) {
					if (answerToMainThread) {
						vim.MainThreadActions.Add(() => { answer(project, resInfo, item); });
					} else {
						answer(project, resInfo, item);
					}
				}
			};

			ResultInfo checkInfo = checkProject(project);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}
			checkInfo = checkProjectId(project, ref project_id);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			// from_cache answers from the stored row alone, without any request. With no row or an
			// empty body it answers with the transaction's result and a null item.
			if (from_cache) {
				AnswerItemInfo item = null;
				var resInfo2 = project.cdesCache.try_transaction_rollback((dbc) => {
					var row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row_ => row_.project_id == project_id && row_.item_id == file_id).FirstOrDefault();
					if (row != null && !string.IsNullOrEmpty(row.body)) {
						item = new AnswerItemInfo(row.body);
					}
					return ResultInfo.Ok;
				});
				doAnswer(resInfo2, item);
				return;
			}

			// A response body that AnswerItemInfo can't parse is logged and answered as
			// InvalidResponse with a null item.
			requestApi(project, (args) => {
				args.requestString = URL + string.Format("data/v1/projects/{0}/items/{1}", project_id, file_id);
				return args;
			}, (resInfo2, response2) => {
				if (resInfo2.IsOk) {
					try {
						doAnswer(resInfo2, new AnswerItemInfo(response2));
					} catch (Exception ex) {
						Log.Write("Forge.RequestItemInfo.Error: {0} parse response: {1}", ex.Message, response2);
						doAnswer(new ResultInfo(Result.InvalidResponse, "Forge.RequestItemInfo.Error parse response", ex), null);
					}
				} else {
					doAnswer(resInfo2, null);
				}
			});
		}

		///////////////////////////////////////////////////////////////////////
		public static void RequestItemVersions(ralveto.Project project, string file_id, Action<ralveto.Project, ResultInfo, AnswerItemVersions> answer, bool from_cache = false, bool answerToMainThread = false) {
			// Unlike RequestItemInfo, this neither caches nor falls back to the cache, and by
			// default it answers inline instead of on the main thread.
			Action<ResultInfo, AnswerItemVersions> doAnswer = (resInfo, versions) => {
				if (answer != null) {
					if (answerToMainThread) {
						vim.MainThreadActions.Add(() => { answer(project, resInfo, versions); });
					} else {
						answer(project, resInfo, versions);
					}
				}
			};

			ResultInfo checkInfo = checkProject(project);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}
			// The project id here always comes from checkProjectId, because no overload takes one.
			string project_id = null;
			checkInfo = checkProjectId(project, ref project_id);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			requestApi(project, (args) => {
				args.requestString = URL + string.Format("data/v1/projects/{0}/items/{1}/versions", project_id, file_id);
				return args;
			}, (resInfo2, response2) => {
				if (resInfo2.IsOk) {
					try {
						doAnswer(resInfo2, new AnswerItemVersions(response2));
					} catch (Exception ex) {
						Log.Write("Forge.RequestItemVersions.Error: {0} parse response: {1}", ex.Message, response2);
						doAnswer(new ResultInfo(Result.InvalidResponse, "Forge.RequestItemVersions.Error parse response", ex), null);
					}
				} else {
					doAnswer(resInfo2, null);
				}
			});
		}

		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// The folder, then its contents; the answer has the first error, or both.
		/// </summary>
		public static void RequestFolderInfoAndContents(ralveto.Project project, string project_id, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache = false) {
			// Contents are still fetched when the folder request failed but returned a folder from
			// the cache, and the answer then carries the folder's error. Both inner requests
			// answer inline, so doAnswerFolder marshals only once.
			RequestFolderInfo(project, project_id, folder_id, (_project, resInfo, folder) => {
				if (!resInfo.IsOk && folder == null) {
					doAnswerFolder(project, answer, answerToMainThread, resInfo, null, null);
					return;
				}
				RequestFolderContents(project, project_id, folder_id, (_project2, resInfo2, contents) => {
					doAnswerFolder(project, answer, answerToMainThread, resInfo.IsOk ? resInfo2 : resInfo, folder, contents);
				}, false, from_cache);
			}, false, from_cache);
		}

		static void doAnswerFolder(ralveto.Project project, Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> answer, bool answerToMainThread, ResultInfo resInfo, AnswerFolderInfo folder, AnswerFolderContents contents) {
			if (answer == null)
				return;
			if (answerToMainThread) {
				vim.MainThreadActions.Add(() => { answer(project, resInfo, folder, contents); });
			} else {
				answer(project, resInfo, folder, contents);
			}
		}

		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// The cached folder whose cached contents hold the file; null when none does.
		/// </summary>
		public static AnswerFolderInfo GetCachedFolderByFileId(ralveto.Project project, string project_id, string file_id) {
			// The first cached contents row of the project that lists the file decides the result.
			// If that folder has no cached info row, null is returned without looking further.
			// Every contents body is parsed, so the cost grows with the number of cached folders.
			if (!isProjectOk(project))
				return null;
			if (!checkProjectId(project, ref project_id).IsOk)
				return null;
			AnswerFolderInfo folder = null;
			project.cdesCache.try_transaction_rollback((dbc) => {
				foreach (var row in dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(r => r.project_id == project_id)) {
					if (string.IsNullOrEmpty(row.body))
						continue;
					var contents = new AnswerFolderContents(row.body, true);
					if (contents.items.Any(i => i.id == file_id)) {
						string folder_id = row.folder_id;
						var folderRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(r => r.project_id == project_id && r.folder_id == folder_id).FirstOrDefault();
						if (folderRow != null && !string.IsNullOrEmpty(folderRow.body))
							folder = new AnswerFolderInfo(folderRow.body);
						break;
					}
				}
				return ResultInfo.Ok;
			});
			return folder;
		}

		///////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Downloads a version's file from its OSS storage object into the CDE cache
		/// ({cache}/{ExternalServiceName}/{ForgeFileName}); a file already there is a cache hit.
		/// </summary>
		public static void RequestFileDownloadInt(ralveto.Project project, string project_id, VersionInfo version, Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer,
			ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Regular, bool answerToMainThread = true,
			int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1L) {
			// On any success, including a cache hit, the item row is stamped: synced_at for Sync
			// downloads, opened_at for every other source. The stamps are copied into FileExt and
			// marked as UTC. With no item row, FileExt stays null.
			Action<ResultInfo, string> doAnswer = (_resInfo, _path) => {
				ralveto.Project.CDEsCache.FileExt fileExt = null;
				if (isProjectOk(project) && _resInfo.IsOk) {
					project.cdesCache.try_transaction_commit((dbc) => {
						var row = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(r => r.project_id == project_id && r.item_id == version.item_id).FirstOrDefault();
						if (row != null) {
							if (src == ralveto.Project.CDELink.FileDownloadSrc.Sync)
								row.synced_at = DateTime.UtcNow;
							else
								row.opened_at = DateTime.UtcNow;
							dbc.Update(row);
							fileExt = new ralveto.Project.CDEsCache.FileExt() {
								mao = row.mao,
								updated_at = new DateTime(row.updated_at.Ticks, DateTimeKind.Utc),
								synced_at = new DateTime(row.synced_at.Ticks, DateTimeKind.Utc),
								opened_at = new DateTime(row.opened_at.Ticks, DateTimeKind.Utc),
							};
						}
						return ResultInfo.Ok;
					});
				}
				if (answer == null)
					return;
				if (answerToMainThread) {
					vim.MainThreadActions.Add(() => { answer(project, _resInfo, _path, fileExt); });
				} else {
					answer(project, _resInfo, _path, fileExt);
				}
			};

			ResultInfo checkInfo = checkProject(project);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}
			// Without a version id or a storage id there is nothing to fetch, and the answer is
			// ErrorParameter_2.
			if (version == null || string.IsNullOrEmpty(version.id) || string.IsNullOrEmpty(version.storage_id)) {
				doAnswer(new ResultInfo(Result.ErrorParameter_2, "Forge.RequestFileDownload: no storage for the version"), null);
				return;
			}
			// An oversized version answers Ok with a null path, the same skip signal that
			// RequestFileDownload uses.
			if (max_size >= 0L && version.storageSize > max_size) {
				doAnswer(ResultInfo.Ok, null);
				return;
			}

			var cache = project.cdesCache;
			// The cache name depends on project, item and version, so each version is a separate
			// file. An existing file is returned without contacting the service.
			string download_path = System.IO.Path.Combine(cache.Folder, ExternalServiceName, cache.ForgeFileName(project_id, version.item_id, version.id, false));
			try {
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(download_path));
				if (System.IO.File.Exists(download_path)) {
					doAnswer(ResultInfo.Ok, download_path);
					return;
				}
			} catch (Exception ex) {
				doAnswer(RevisionControl.ProcessAsyncExceptionInfo(ex), null);
				return;
			}
			// While offline only cache hits succeed. Anything else answers NoConnected before a
			// token is requested.
			if (!Web.LastConnected) {
				doAnswer(new ResultInfo(Result.NoConnected), null);
				return;
			}

			// urn:adsk.objects:os.object:{bucket}/{object}
			string storage = version.storage_id;
			// Example: storage id "p:q:bk/dir/a.rvt" gives bucket "bk" and object "dir/a.rvt",
			// which is escaped to "dir%2Fa.rvt" in the URL. A value with no slash after the last
			// colon is a format error.
			int colon = storage.LastIndexOf(':');
			string bucketAndObject = colon >= 0 ? storage.Substring(colon + 1) : storage;
			int slash = bucketAndObject.IndexOf('/');
			if (slash < 0) {
				doAnswer(new ResultInfo(Result.RESPOSE_FORMAT_ERROR, "Forge.RequestFileDownload: bad storage id " + storage), null);
				return;
			}
			Web.SendRequestAsyncArgs args = Web.DownloadFileTryArgs();
			args.requestString = URL + string.Format("oss/v2/buckets/{0}/objects/{1}", bucketAndObject.Substring(0, slash), Uri.EscapeDataString(bucketAndObject.Substring(slash + 1)));
			args.metadata = new System.Collections.Specialized.NameValueCollection();
			// The bearer header is added only after requestToken succeeds. Timeout, progress,
			// attempt count and priority are applied to the arguments at the same point.
			requestToken(null, (resInfo, token) => {
				if (!resInfo.IsOk) {
					doAnswer(resInfo, null);
					return;
				}
				args.metadata.Add("Authorization", string.Format("Bearer {0}", token));
				args.timeout = timeout;
				args.progress = progress;
				args.numAttemps = numAttemps;
				args.priority = priority;
				Web.DownloadFileTry(args, download_path, (dresInfo, metadata, sync) => {
					// The path is reported only when the download succeeded.
					doAnswer(dresInfo, dresInfo.IsOk ? download_path : null);
				});
			});
		}

		/// <summary>
		/// Downloads a version's thumbnail (the Model Derivative service's PNG for the version's urn)
		/// into the CDE cache; a thumbnail already there is a cache hit.
		/// </summary>
		public static void RequestThumbnailDownload(ralveto.Project project, VersionInfo version, Action<ralveto.Project, ResultInfo, string> answer, bool answerToMainThread = true) {
			Action<ResultInfo, string> doAnswer = (_resInfo, _path) => {
				if (answer == null)
					return;
				if (answerToMainThread)
					vim.MainThreadActions.Add(() => { answer(project, _resInfo, _path); });
				else
					answer(project, _resInfo, _path);
			};

			string project_id = null;
			ResultInfo checkInfo = checkProject(project);
			if (checkInfo.IsOk)
				checkInfo = checkProjectId(project, ref project_id);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}
			if (version == null || string.IsNullOrEmpty(version.id)) {
				doAnswer(new ResultInfo(Result.ErrorParameter_2, "Forge.RequestThumbnailDownload: no version"), null);
				return;
			}

			var cache = project.cdesCache;
			string download_path = System.IO.Path.Combine(cache.Folder, ExternalServiceName, cache.ForgeFileName(project_id, version.item_id, version.id, true));
			try {
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(download_path));
				// A zero-length thumbnail is not treated as a hit and is fetched again, whereas
				// the main file check accepts any existing file.
				if (System.IO.File.Exists(download_path) && new System.IO.FileInfo(download_path).Length > 0) {
					doAnswer(ResultInfo.Ok, download_path);
					return;
				}
			} catch (Exception ex) {
				doAnswer(RevisionControl.ProcessAsyncExceptionInfo(ex), null);
				return;
			}
			if (!Web.LastConnected) {
				doAnswer(new ResultInfo(Result.NoConnected), null);
				return;
			}

			// The urn is the version id in URL-safe base64 without padding.
			string urn = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(version.id)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			Web.SendRequestAsyncArgs args = Web.DownloadFileTryArgs();
			args.requestString = URL + string.Format("modelderivative/v2/designdata/{0}/thumbnail", urn);
			args.metadata = new System.Collections.Specialized.NameValueCollection();
			requestToken(null, (resInfo, token) => {
				if (!resInfo.IsOk) {
					doAnswer(resInfo, null);
					return;
				}
				args.metadata.Add("Authorization", string.Format("Bearer {0}", token));
				// Unlike file downloads, no timeout, progress, attempt count or item-row stamp is
				// applied here.
				Web.DownloadFileTry(args, download_path, (dresInfo, metadata, sync) => {
					doAnswer(dresInfo, dresInfo.IsOk ? download_path : null);
				});
			});
		}

		///////////////////////////////////////////////////////////////////////
		public partial class TaskDownloadFilesMAO
		{
			/// <summary>
			/// Downloads the tip version of every file marked available offline, and of every file
			/// in a folder so marked (from the cached folder contents). requestSkip may skip a file.
			/// </summary>
			public async Task<Res> DoAsync(ralveto.Project project,
										   Action<ralveto.Project, string, string, ItemInfo, VersionInfo, ResultInfo, Action<bool?>> requestSkip,
										   ProgressAsyncInterface progress) {
				// res starts as Ok. A cancellation or the first failed download replaces that
				// result.
				var res = new Res { project = project, resInfo = ResultInfo.Ok };
				string project_id = null;
				var check = checkProject(project);
				if (check.IsOk)
					check = checkProjectId(project, ref project_id);
				if (!check.IsOk) {
					res.resInfo = check;
					return res;
				}

				var items = new Dictionary<string, ItemInfo>();
				// Each cached contents body of the project is parsed once into contentsOf, and
				// addFolder walks the MAO folders through it. checkedFolders.Add returning false
				// stops repeat visits and cycles. Items are keyed by id, so a file reached twice
				// is downloaded once.
				project.cdesCache.try_transaction_rollback((dbc) => {
					var contentsOf = new Dictionary<string, AnswerFolderContents>();
					foreach (var row in dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(r => r.project_id == project_id))
						if (!string.IsNullOrEmpty(row.body))
							contentsOf[row.folder_id] = new AnswerFolderContents(row.body, false);
					var checkedFolders = new HashSet<string>();
					Action<string> addFolder = null;
					addFolder = (folder_id) => {
						AnswerFolderContents contents;
						if (!checkedFolders.Add(folder_id) || !contentsOf.TryGetValue(folder_id, out contents))
							return;
						foreach (var item in contents.items)
							items[item.id] = item;
						foreach (var folder in contents.folders)
							addFolder(folder.id);
					};
					foreach (var folder in dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(r => r.project_id == project_id && r.mao))
						addFolder(folder.folder_id);
					// A MAO file row is added from its cached item body only when no folder walk
					// already supplied it and a body exists.
					foreach (var file in dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(r => r.project_id == project_id && r.mao)) {
						if (!items.ContainsKey(file.item_id) && !string.IsNullOrEmpty(file.body))
							items[file.item_id] = new AnswerItemInfo(file.body).item;
					}
					return ResultInfo.Ok;
				});

				foreach (var item in items.Values) {
					// Cancellation is checked before each file, so a download already under way
					// finishes first.
					if (progress != null && progress.isCancelRequest()) {
						res.resInfo = new ResultInfo(Result.Cancel);
						break;
					}
					if (requestSkip != null) {
						// The loop waits for requestSkip's callback, which may arrive on any
						// thread. null cancels the whole run, true skips this item and false
						// downloads it.
						var skipAsked = new TaskCompletionSource<bool?>();
						requestSkip(project, project_id, item.id, item, item.version, ResultInfo.Ok, skip => skipAsked.TrySetResult(skip));
						var skip_ = await skipAsked.Task;
						if (skip_ == null) {
							res.resInfo = new ResultInfo(Result.Cancel);
							break;
						}
						if (skip_ == true)
							continue;
					}
					var done = new TaskCompletionSource<ResultInfo>();
					// Each download is awaited before the next one starts. It runs as Sync so
					// synced_at is stamped. item.version_id selects that version; an empty one
					// makes RequestFileDownload fetch the tip from the item info.
					RequestFileDownload(project, project_id, item.id, item.version_id,
						(_project, resInfo, path, file, version, fileExt) => done.TrySetResult(resInfo),
						ralveto.Project.CDELink.FileDownloadSrc.Sync, false, 0, progress);
					var resDownload = await done.Task;
					// Only the first failure is kept, and the remaining items are still tried.
					if (!resDownload.IsOk && res.resInfo.IsOk)
						res.resInfo = resDownload;
				}
				return res;
			}
		}
	}
}
