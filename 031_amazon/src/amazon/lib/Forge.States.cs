/*
 * Nested helper types for Forge: a result holder for a multi-file download task, an authenticated
 * request runner with retries, and the state used to garbage-collect the local Forge cache.
 * TokenRequestState gets a token, sends the request built by makeArgs, and either retries or calls
 * answer once. The GC classes share one fileMap of cached files on disk, keyed by
 * cache.ForgeFileName. The Keep* methods, including KeepMarkerFiles, remove the entries that must
 * survive, so they have to run before CollectFiles, which judges and may delete every entry still
 * left. CleanFolders prunes cached folder rows separately.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace amazon.lib
{
	public partial class Forge
	{
		#region tasks

		public partial class TaskDownloadFilesMAO
		{
			/// <summary>
			/// Pairs the project a download ran for with the outcome reported for it.
			/// </summary>
			public struct Res
			{
				public ralveto.Project project;
				public ResultInfo resInfo;
			}

			private enum ResCheck
			{
				Ok,
				Exit,
				Skip,
				Retry
			}
		}

		#endregion

		/// <summary>
		/// One cached file on disk with the project, file and version ids it belongs to. The
		/// thumbnail flag picks which open date CollectFiles uses for age checks.
		/// </summary>
		private class GCItem
		{
			public FileInfo file;
			public string project_id;
			public string file_id;
			public string version_id;
			public bool thumbnail;
		}

		/// <summary>
		/// Carries the caller's callbacks and a retry count through the token fetch and the web
		/// call. The request delegate is the entry point that every retry goes back through.
		/// </summary>
		private sealed class TokenRequestState
		{
			public Action<ResultInfo, string> answer;
			public ralveto.Project project;
			public Func<Web.SendRequestAsyncArgs, Web.SendRequestAsyncArgs> makeArgs;
			public Action<string> request;
			/// <summary>
			/// Shared by the 401 and 429 branches, so together they allow at most five retries per
			/// state object.
			/// </summary>
			public int retryCounter;
			/// <summary>
			/// Cached so each 429 reschedule reuses one delegate instead of creating a new one.
			/// </summary>
			public Action retryRequest;
			public Action<ResultInfo, string> tokenAnswer;


			/// <summary>
			/// Creates the OnToken callback once and reuses it on later retries. requestToken hands
			/// it the token or a failure.
			/// </summary>
			internal void Request(string prev_token)
			{
				Forge.requestToken(prev_token, this.tokenAnswer ?? (this.tokenAnswer = new Action<ResultInfo, string>(this.OnToken)));
			}


			/// <summary>
			/// Sends the real request once a token arrives. A token failure goes straight to answer
			/// with a null body, and a disposed project cancels the request before anything is
			/// sent.
			/// </summary>
			internal void OnToken(ResultInfo resInfo, string token)
			{
				if (!resInfo.IsOk)
				{
					this.answer.Invoke(resInfo, null);
					return;
				}
				if (this.project != null && this.project.IsDisposed)
				{
					this.answer.Invoke(new ResultInfo(Result.RequestCanceled, "Project disposed", null), null);
					return;
				}
				// makeArgs gets args that already hold the bearer header and returns the args
				// actually sent, so it can fill in the request itself.
				Web.SendRequestAsyncArgs sendRequestAsyncArgs = new Web.SendRequestAsyncArgs
				{
					metadata = new NameValueCollection()
				};
				sendRequestAsyncArgs.metadata.Add("Authorization", string.Format("Bearer {0}", token));
				sendRequestAsyncArgs = this.makeArgs.Invoke(sendRequestAsyncArgs);
				// Timed only for the log lines in the callback.
				Stopwatch _sw = Stopwatch.StartNew();
				Web.SendRequestInvoke(sendRequestAsyncArgs, delegate(Exception ex, IWebRequestWrap wrap, bool asSync)
				{
					long elapsedMilliseconds = _sw.ElapsedMilliseconds;
					// The project can be disposed while the request is in flight, so this is
					// checked again before any retry or answer.
					if (this.project != null && this.project.IsDisposed)
					{
						this.answer.Invoke(new ResultInfo(Result.RequestCanceled, "Project disposed", null), null);
						return;
					}
					if (ex != null)
					{
						// A 401 means the token was rejected; passing it as prev_token lets
						// requestToken refresh it. This retry counts against the same limit of 5
						// as the 429 retries, so a token that keeps failing ends the loop too.
						if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.Unauthorized && this.retryCounter++ < 5)
						{
							Log.Write("Forge.ReTry : {0} {1}ms", new object[]
							{
								sendRequestAsyncArgs.requestString,
								elapsedMilliseconds
							});
							this.request(token);
							return;
						}
						// The counter is incremented before the delay is computed, so the first
						// 429 retry asks GetRetryTimeout for attempt 1. The retry runs later
						// through the main-thread queue and passes a null token. After five
						// attempts, a 429 falls through to the generic error path.
						if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == (HttpStatusCode)429)
						{
							if (this.retryCounter++ < 5)
							{
								float retryTimeout = Forge.GetRetryTimeout(this.retryCounter);
								Log.Write("Forge.ReTry (429) : {0} after {1}s", new object[]
								{
									sendRequestAsyncArgs.requestString,
									retryTimeout
								});
								vim.MainThreadActions.Add(retryTimeout, this.retryRequest ?? (this.retryRequest = delegate()
								{
									this.request(null);
								}));
								return;
							}
						}
						// An unchanged resource is reported as SkipByGroups with no body, not as
						// an error.
						if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.NotModified)
						{
							Log.Write("Forge.NotModified : {0} {1}ms", new object[]
							{
								sendRequestAsyncArgs.requestString,
								elapsedMilliseconds
							});
							this.answer.Invoke(new ResultInfo(Result.SkipByGroups, null, null), null);
							return;
						}
						// Every other failure is mapped through ProcessAsyncExceptionInfo. The log
						// shows its info text, or the result code when the text is empty.
						ResultInfo resultInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);
						Log.Write("Forge.Error : {0} {1} {2}ms", new object[]
						{
							sendRequestAsyncArgs.requestString,
							string.IsNullOrEmpty(resultInfo.info) ? resultInfo.res.ToString() : resultInfo.info,
							elapsedMilliseconds
						});
						this.answer.Invoke(resultInfo, null);
						return;
					}
					this.answer.Invoke(ResultInfo.Ok, wrap.Response);
				});
			}
		}

		/// <summary>
		/// Settings and inputs shared by all per-project cache passes. res collects surviving files
		/// with their last-open time when EnableMaxTempSize is on.
		/// </summary>
		private sealed class GCState
		{
			public vim.LoadFullCahceAndGCSettings settings;
			public List<ralveto.Project.IContent> all_content;
			public List<ralveto.Project.GCLastOpenFile> res;
		}

		/// <summary>
		/// GC state for one project's cache. fileMap starts with candidate files, and the Keep*
		/// methods remove the ones to keep.
		/// </summary>
		private sealed class GCCacheState
		{
			public string _project_id;
			public ralveto.Project.CDEsCache cache;
			public Dictionary<string, Forge.GCItem> fileMap;
			public Forge.GCState gc;


			/// <summary>
			/// Needs this project's cached top-folder answer, and returns SkipByGroups without it.
			/// It then checks every cached folder row of any project. Only folders that are no
			/// longer reachable, or are too old, are deleted. It returns Ok only if at least one
			/// row was deleted.
			/// </summary>
			internal ResultInfo CleanFolders(SQLiteConnection dbc)
			{
				Forge.AnswerTopFolders answerTopFolders = null;
				ralveto.Project.CDEsCache.forgeTopFolders forgeTopFolders = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>()
				where row.project_id == this._project_id
				select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeTopFolders>();
				if (forgeTopFolders != null && !string.IsNullOrEmpty(forgeTopFolders.body))
				{
					answerTopFolders = new Forge.AnswerTopFolders(forgeTopFolders.body);
				}
				if (answerTopFolders == null)
				{
					return new ResultInfo(Result.SkipByGroups, null, null);
				}
				List<ralveto.Project.CDEsCache.forgeFolderInfo> forge_folders_info = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>("SELECT f.project_id AS project_id, f.folder_id AS folder_id FROM forgeFolderInfo f", new object[0]);
				if (forge_folders_info == null || forge_folders_info.Count == 0)
				{
					return new ResultInfo(Result.SkipByGroups, null, null);
				}
				// Seeded with the top folders and extended as folders are proven reachable, so
				// each parent chain is resolved once.
				HashSet<string> valid_folder_ids = new HashSet<string>();
				foreach (Forge.FolderInfo folderInfo in answerTopFolders.folders)
				{
					if (!valid_folder_ids.Contains(folderInfo.id))
					{
						valid_folder_ids.Add(folderInfo.id);
					}
				}
				bool removed = false;
				Func<string, string, bool> checkFolder = null;
				// Example: folder C has parent B, B has parent A, and A is a top folder. Checking
				// C recurses into B, then A. A is valid, so B and then C are added and true comes
				// back. If the chain ends in a null parent or a missing row, the folder is treated
				// as unreachable.
				checkFolder = delegate(string project_id, string folder_id)
				{
				// Rows of other projects are not checked for reachability. They are only aged out,
				// and when EnableRemoveBySyncOpenDate is off they are left alone.
				if (project_id != _project_id)
				{
					if (this.gc.settings.cde.EnableRemoveBySyncOpenDate)
					{
						ralveto.Project.CDEsCache.forgeFolderInfo forgeFolderInfo = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>()
						where row.project_id == project_id && row.folder_id == folder_id
						select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeFolderInfo>();
						if (forgeFolderInfo != null)
						{
							DateTime updated_at = forgeFolderInfo.updated_at;
							TimeSpan timeSpan = DateTime.UtcNow - updated_at;
							// With RemoveBySyncOpenDateDays = 30, a row last updated 31 days ago
							// is deleted, and one updated 30 days ago stays.
							if (timeSpan.TotalDays > this.gc.settings.cde.RemoveBySyncOpenDateDays)
							{
								removed = true;
								dbc.Delete(forgeFolderInfo, null);
							}
						}
						ralveto.Project.CDEsCache.forgeFolderContents forgeFolderContents = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>()
						where row.project_id == project_id && row.folder_id == folder_id
						select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeFolderContents>();
						if (forgeFolderContents != null)
						{
							DateTime updated_at = forgeFolderContents.updated_at;
							TimeSpan timeSpan = DateTime.UtcNow - updated_at;
							if (timeSpan.TotalDays > this.gc.settings.cde.RemoveBySyncOpenDateDays)
							{
								removed = true;
								dbc.Delete(forgeFolderContents, null);
							}
						}
					}
					return true;
				}
				if (valid_folder_ids.Contains(folder_id))
				{
					return true;
				}
				ralveto.Project.CDEsCache.forgeFolderInfo folderRow = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>()
				where row.project_id == project_id && row.folder_id == folder_id
				select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeFolderInfo>();
				// A folder with no cached info row, or an empty body, returns false but deletes
				// nothing, and that false also condemns its children.
				if (folderRow != null && !string.IsNullOrEmpty(folderRow.body))
				{
					Forge.AnswerFolderInfo answerFolderInfo = new Forge.AnswerFolderInfo(folderRow.body);
					if (answerFolderInfo.folder.parent_folder_id != null && checkFolder(project_id, answerFolderInfo.folder.parent_folder_id))
					{
						valid_folder_ids.Add(folder_id);
						return true;
					}
					removed = true;
					dbc.Delete(folderRow, null);
					ralveto.Project.CDEsCache.forgeFolderContents forgeFolderContents = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>()
					where row.project_id == project_id && row.folder_id == folder_id
					select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeFolderContents>();
					if (forgeFolderContents != null)
					{
						dbc.Delete(forgeFolderContents, null);
					}
					return false;
				}
				return false;
				};
				// The row list was loaded before any deletion. A folder already deleted during an
				// earlier recursion finds no row here and returns false.
				foreach (ralveto.Project.CDEsCache.forgeFolderInfo folderRow in forge_folders_info)
				{
					checkFolder(folderRow.project_id, folderRow.folder_id);
				}
				if (!removed)
				{
					return new ResultInfo(Result.SkipByGroups, null, null);
				}
				return ResultInfo.Ok;
			}


			/// <summary>
			/// Protects files referenced by open content. For each non-empty path linked to this
			/// provider, the current version is read from the cached item info. Both the file key
			/// and the thumbnail key are removed from fileMap. The link's own ProjectId is used,
			/// not _project_id.
			/// </summary>
			internal ResultInfo KeepContentFiles(SQLiteConnection dbc)
			{
				foreach (ralveto.Project.IContent content in this.gc.all_content)
				{
					int pathCount = content.Pathes();
					for (int i = 0; i < pathCount; i++)
					{
						if (!content.IsEmpty(i))
						{
							ralveto.Project.CDELink cdelinkByIndex = content.GetCDELinkByIndex(i);
							// The double negative means the provider equals ExternalServiceName.
							if (cdelinkByIndex != null && !(cdelinkByIndex.Provider != ExternalServiceName) && !string.IsNullOrEmpty(cdelinkByIndex.ProjectId) && !string.IsNullOrEmpty(cdelinkByIndex.FileId))
							{
								ralveto.Project.CDEsCache.forgeItemInfo forgeItemInfo = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>()
								where row.project_id == cdelinkByIndex.ProjectId && row.item_id == cdelinkByIndex.FileId
								select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeItemInfo>();
								if (forgeItemInfo != null && !string.IsNullOrEmpty(forgeItemInfo.body))
								{
									Forge.AnswerItemInfo answerItemInfo = new Forge.AnswerItemInfo(forgeItemInfo.body);
									string key = this.cache.ForgeFileName(cdelinkByIndex.ProjectId, cdelinkByIndex.FileId, answerItemInfo.item.version.id, false);
									if (this.fileMap.ContainsKey(key))
									{
										this.fileMap.Remove(key);
									}
									key = this.cache.ForgeFileName(cdelinkByIndex.ProjectId, cdelinkByIndex.FileId, answerItemInfo.item.version.id, true);
									if (this.fileMap.ContainsKey(key))
									{
										this.fileMap.Remove(key);
									}
								}
							}
						}
					}
				}
				return ResultInfo.Ok;
			}


			/// <summary>
			/// Starts from this project's folders flagged mao and walks their cached contents
			/// recursively. The current file and thumbnail of every listed item are kept.
			/// checked_folder_ids stops repeated visits and cycles. A subfolder with no cached
			/// contents ends that branch.
			/// </summary>
			internal ResultInfo KeepMaoFolderFiles(SQLiteConnection dbc)
			{
				List<ralveto.Project.CDEsCache.forgeFolderInfo> maoFolders = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM forgeFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.project_id == ?", new object[]
				{
					true,
					this._project_id
				});
				if (maoFolders != null && maoFolders.Count > 0)
				{
					HashSet<string> checked_folder_ids = new HashSet<string>();
					Action<string> checkFolder = null;
					checkFolder = delegate(string folder_id)
					{
					if (checked_folder_ids.Contains(folder_id))
					{
						return;
					}
					checked_folder_ids.Add(folder_id);
					ralveto.Project.CDEsCache.forgeFolderContents forgeFolderContents = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>()
					where row.project_id == this._project_id && row.folder_id == folder_id
					select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeFolderContents>();
					if (forgeFolderContents != null && !string.IsNullOrEmpty(forgeFolderContents.body))
					{
						Forge.AnswerFolderContents answerFolderContents = new Forge.AnswerFolderContents(forgeFolderContents.body, false);
						if (answerFolderContents.items != null)
						{
							foreach (Forge.ItemInfo itemInfo in answerFolderContents.items)
							{
								string key = this.cache.ForgeFileName(this._project_id, itemInfo.id, itemInfo.version.id, false);
								if (this.fileMap.ContainsKey(key))
								{
									this.fileMap.Remove(key);
								}
								key = this.cache.ForgeFileName(this._project_id, itemInfo.id, itemInfo.version.id, true);
								if (this.fileMap.ContainsKey(key))
								{
									this.fileMap.Remove(key);
								}
							}
						}
						if (answerFolderContents.folders != null)
						{
							foreach (Forge.FolderInfo folderInfo in answerFolderContents.folders)
							{
								checkFolder(folderInfo.id);
							}
						}
					}
					};
					foreach (ralveto.Project.CDEsCache.forgeFolderInfo forgeFolderInfo in maoFolders)
					{
						checkFolder(forgeFolderInfo.folder_id);
					}
				}
				return ResultInfo.Ok;
			}


			/// <summary>
			/// Keeps items that are individually flagged mao, but only where they appear in the
			/// cached contents of this project's non-mao folders. The version comes from that
			/// listing. Only direct contents are scanned, and nothing happens unless both queries
			/// return rows.
			/// </summary>
			internal ResultInfo KeepMaoFiles(SQLiteConnection dbc)
			{
				List<ralveto.Project.CDEsCache.forgeItemInfo> maoFileRows = dbc.Query<ralveto.Project.CDEsCache.forgeItemInfo>("SELECT file_info.item_id AS item_id FROM forgeItemInfo file_info WHERE file_info.mao == ? AND file_info.project_id == ?", new object[]
				{
					true,
					this._project_id
				});
				if (maoFileRows != null && maoFileRows.Count > 0)
				{
					List<ralveto.Project.CDEsCache.forgeFolderInfo> nonMaoFolders = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM forgeFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.project_id == ?", new object[]
					{
						false,
						this._project_id
					});
					if (nonMaoFolders != null && nonMaoFolders.Count > 0)
					{
						HashSet<string> mao_files = new HashSet<string>();
						foreach (ralveto.Project.CDEsCache.forgeItemInfo forgeItemInfo in maoFileRows)
						{
							mao_files.Add(forgeItemInfo.item_id);
						}
						Action<string> checkFolder = delegate(string folder_id)
						{
						ralveto.Project.CDEsCache.forgeFolderContents forgeFolderContents = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>()
						where row.project_id == this._project_id && row.folder_id == folder_id
						select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeFolderContents>();
						if (forgeFolderContents != null && !string.IsNullOrEmpty(forgeFolderContents.body))
						{
							Forge.AnswerFolderContents answerFolderContents = new Forge.AnswerFolderContents(forgeFolderContents.body, false);
							if (answerFolderContents.items != null)
							{
								foreach (Forge.ItemInfo itemInfo in answerFolderContents.items)
								{
									if (mao_files.Contains(itemInfo.id))
									{
										string key = this.cache.ForgeFileName(this._project_id, itemInfo.id, itemInfo.version.id, false);
										if (this.fileMap.ContainsKey(key))
										{
											this.fileMap.Remove(key);
										}
										key = this.cache.ForgeFileName(this._project_id, itemInfo.id, itemInfo.version.id, true);
										if (this.fileMap.ContainsKey(key))
										{
											this.fileMap.Remove(key);
										}
									}
								}
							}
						}
						};
						foreach (ralveto.Project.CDEsCache.forgeFolderInfo forgeFolderInfo in nonMaoFolders)
						{
							checkFolder(forgeFolderInfo.folder_id);
						}
					}
				}
				return ResultInfo.Ok;
			}


			/// <summary>
			/// Judges every entry left in fileMap. A file is deleted if its item info is missing or
			/// has a null body, if its version is no longer current, if it is larger than the size
			/// limit (for example 100 MB, which is 104,857,600 bytes), or if it is older than the
			/// age limit. Otherwise it may be recorded in gc.res.
			/// </summary>
			internal ResultInfo CollectFiles(SQLiteConnection dbc)
			{
				foreach (KeyValuePair<string, Forge.GCItem> keyValuePair in this.fileMap)
				{
					Forge.GCItem value = keyValuePair.Value;
					bool shouldDelete = false;
					ralveto.Project.CDEsCache.forgeItemInfo forgeItemInfo = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>()
					where row.project_id == value.project_id && row.item_id == value.file_id
					select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeItemInfo>();
					if (forgeItemInfo == null || forgeItemInfo.body == null)
					{
						shouldDelete = true;
					}
					else
					{
						Forge.AnswerItemInfo answerItemInfo = new Forge.AnswerItemInfo(forgeItemInfo.body);
						if (answerItemInfo.item.version.id != value.version_id)
						{
							shouldDelete = true;
						}
						else if (this.gc.settings.cde.EnableMaxFileSize && value.file.Length > this.gc.settings.cde.MaxFileSizeMB * 1024L * 1024L)
						{
							shouldDelete = true;
						}
						else if (this.gc.settings.cde.EnableRemoveBySyncOpenDate)
						{
							DateTime dateTime;
							// Thumbnails age from thumbnail_opened_at. When RemoveBySyncOpenDate
							// is 1, files age from opened_at. Otherwise they age from the later of
							// opened_at and synced_at.
							if (value.thumbnail)
							{
								dateTime = forgeItemInfo.thumbnail_opened_at;
							}
							else if (this.gc.settings.cde.RemoveBySyncOpenDate == 1)
							{
								dateTime = forgeItemInfo.opened_at;
							}
							else
							{
								dateTime = ((forgeItemInfo.opened_at > forgeItemInfo.synced_at) ? forgeItemInfo.opened_at : forgeItemInfo.synced_at);
							}
							TimeSpan timeSpan = DateTime.UtcNow - dateTime;
							if (timeSpan.TotalDays > this.gc.settings.cde.RemoveBySyncOpenDateDays)
							{
								shouldDelete = true;
							}
						}
					}
					if (shouldDelete)
					{
						// A failed delete is logged and the loop goes on, so the file stays on
						// disk.
						try
						{
							value.file.Delete();
						}
						catch (Exception ex)
						{
							Log.Write(ex.ToString());
						}
					}
					else if (this.gc.settings.cde.EnableMaxTempSize)
					{
						// opened_at is recorded for thumbnails too.
						this.gc.res.Add(new ralveto.Project.GCLastOpenFile
						{
							last_open = forgeItemInfo.opened_at,
							file = value.file
						});
					}
				}
				return ResultInfo.Ok;
			}
		}

		/// <summary>
		/// Uses the shared fileMap of a GCCacheState to protect files linked from markers.
		/// </summary>
		private sealed class GCMarkersState
		{
			public List<vim.Marker> markers;
			public Forge.GCCacheState cacheState;


			/// <summary>
			/// For each marker link to this provider, the current file and thumbnail keys are
			/// removed from fileMap. If UnloadClosedIssuesContent is set and the marker is closed,
			/// the main file is deleted from disk right away. Its key is still removed, so
			/// CollectFiles will not see it again. The thumbnail is kept either way.
			/// </summary>
			internal ResultInfo KeepMarkerFiles(SQLiteConnection dbc)
			{
				foreach (vim.Marker marker in this.markers)
				{
					vim.Marker.CDELinks cde_links = marker.cde_links;
					if (cde_links != null && cde_links.items != null)
					{
						using (List<vim.Marker.CDELink>.Enumerator enumerator2 = cde_links.items.GetEnumerator())
						{
							while (enumerator2.MoveNext())
							{
								vim.Marker.CDELink cdelink = enumerator2.Current;
								if (cdelink != null && !(cdelink.Provider != ExternalServiceName) && !string.IsNullOrEmpty(cdelink.ProjectId) && !string.IsNullOrEmpty(cdelink.FileId))
								{
									ralveto.Project.CDEsCache.forgeItemInfo forgeItemInfo = (from row in dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>()
									where row.project_id == cdelink.ProjectId && row.item_id == cdelink.FileId
									select row).FirstOrDefault<ralveto.Project.CDEsCache.forgeItemInfo>();
									if (forgeItemInfo != null && !string.IsNullOrEmpty(forgeItemInfo.body))
									{
										Forge.AnswerItemInfo answerItemInfo = new Forge.AnswerItemInfo(forgeItemInfo.body);
										string key = this.cacheState.cache.ForgeFileName(cdelink.ProjectId, cdelink.FileId, answerItemInfo.item.version.id, false);
										if (this.cacheState.fileMap.ContainsKey(key))
										{
											if (this.cacheState.gc.settings.UnloadClosedIssuesContent && marker.Status == vim.Marker.StatusEnum.Closed)
											{
												Forge.GCItem gc_item = this.cacheState.fileMap[key];
												try
												{
													gc_item.file.Delete();
												}
												catch (Exception ex)
												{
													Log.Write(ex.ToString());
												}
											}
											this.cacheState.fileMap.Remove(key);
										}
										key = this.cacheState.cache.ForgeFileName(cdelink.ProjectId, cdelink.FileId, answerItemInfo.item.version.id, true);
										if (this.cacheState.fileMap.ContainsKey(key))
										{
											this.cacheState.fileMap.Remove(key);
										}
									}
								}
							}
						}
					}
				}
				return ResultInfo.Ok;
			}
		}
	}
}
