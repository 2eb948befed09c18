/*
 * Prepares markers for export: parallel workers download each marker's missing remote content into
 * the cache, then the markers that got through are written to a file. DoAsync runs a host loop. It
 * starts a connection-limited number of markerDowloadAsync workers, each on the thread pool with
 * its own ProgressAsync, and reads their messages from one shared BlockingCollection. A worker
 * whose download fails posts a RequestSkip item carrying its private queue, then blocks until the
 * host answers on that queue; the host asks the requestSkip callback or applies a default policy.
 * The first failure or a user cancel stops new workers and cancels running ones. doAnswer then
 * builds the final Res.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;

namespace vim {

	public partial class MarkerAPI {
		// MARK: Export

		public partial class TaskExportFile {

			/// <summary>
			/// Result handed back by DoAsync; err_markers lists markers with at least one failed
			/// item the host chose to skip, and doAnswer makes it an empty list rather than null
			/// when there are none.
			/// </summary>
			public struct Res {
				public MarkerAPI api;
				public ResultInfo resInfo;
				public List<Marker> err_markers;
			}
			/// <summary>
			/// Built up during DoAsync and finished by doAnswer, which is why DoAsync returns this
			/// field on every exit.
			/// </summary>
			private Res task_res = default(Res);

			private class QueueItem {
				/// <summary>
				/// End reports that a worker is done, with its result; UserCancel comes from the
				/// cancel listener; RequestSkip carries a failed download to the host.
				/// </summary>
				public enum Op {
					End,
					UserCancel,
					RequestSkip,
					AnswerSkip,
				}
				public Op op;
				public Operation operation;
				public ResultInfo resInfo;
				/// <summary>
				/// The worker's private queue; the host answers by adding the same item back to it.
				/// </summary>
				public BlockingCollection<QueueItem> src;
				/// <summary>
				/// The host's answer: true skips the failed item and moves on, false stops this
				/// marker's worker, null makes the worker repeat the same download.
				/// </summary>
				public bool? skip = null;
			}

			/// <summary>
			/// Identifies which download failed, so the requestSkip callback can show the marker,
			/// comment or CDE link involved.
			/// </summary>
			public struct Operation {
				public enum Code {
					SyncComments,
					Snapshot,
					SnapshotSmall,
					CDELink,
					Attachment,
					AttachmentSmall,
					VisualOperations,
				}
				public Code code;
				public Marker marker;
				public Marker.Comment comment;
				public Marker.CDELink cde_link;
			}
			
			// Доля прогресса, отводимая на скачивание; остаток уходит на запись файла.
			float progress_download = 1f;

			/// <summary>
			/// Guards tcs_current and cancel_request, which the cancel listener may touch from
			/// another thread while the host awaits a skip answer.
			/// </summary>
			private object tcs_access = new object();

			internal TaskExportFile(MarkerAPI api) { this.api = api; }

			/// <summary>
			/// Markers whose worker ended with success while the overall result was still OK; only
			/// these are exported.
			/// </summary>
			private List<Marker> markers_ok = new List<Marker>();
			/// <summary>
			/// Keyed by marker GUID, so a marker with several skipped items is listed once.
			/// </summary>
			Dictionary<Guid, Marker> errMap = new Dictionary<Guid, Marker>();

			/// <summary>
			/// Fetches one marker's missing pieces in a fixed order: comment sync, small and
			/// original snapshot, visual operations, CDE links, then attachments and previous
			/// snapshots from comments. Each return path posts exactly one End item, which the host
			/// relies on to decrement its active count.
			/// </summary>
			private async Task markerDowloadAsync(Marker m, BlockingCollection<QueueItem> hostQueue, ProgressAsyncInterface progress) {
				// Здесь могут Thread.Sleep т.е алгоритм синхронный, асинхронность только для всяких там Http запросов.
				
				using (var queue = new BlockingCollection<QueueItem>()) {
					// Polls this worker's own progress, which cancelAll cancels; on a cancel it
					// posts End with UserCancel and returns false so the caller returns at once.
					Func<float, bool> checkProgress = (value) => {
						if (progress.isCancelRequest()) {
							hostQueue.Add(new QueueItem { op = QueueItem.Op.End, operation = new Operation { marker = m }, resInfo = new ResultInfo(Result.UserCancel), src = queue });
							return false;
						}
						progress.set(value);
						return true;
					};

					// On a failed result, posts RequestSkip and blocks this thread until the host
					// replies. A false answer is reposted as End carrying the failing result,
					// which makes the host fail the whole export.
					Func<TaskExportFile.Operation.Code, Marker.Comment, ResultInfo, Marker.CDELink, bool?> check = (code, comment, resInfo, cde_link) => {
						if (!resInfo.IsOk) {
							QueueItem q = new QueueItem { op = QueueItem.Op.RequestSkip, operation = new Operation { code = code, marker = m, comment = comment, cde_link = cde_link }, resInfo = resInfo, src = queue };
							hostQueue.Add(q);
							QueueItem a = queue.Take();

							if (a.skip == false) {
								// UserSkip => hostActiveLeft++ => тут надо принудительно завершать нить
								q.op = QueueItem.Op.End;
								hostQueue.Add(q);
								return false;
							}

							return a.skip;
						}

						return true;
						};

					// Syncs comments only when LastRequestOrderComments is behind
					// LastOrderComments; this happens before the comment scan below reads the
					// comment list.
					if (m.LastRequestOrderComments < m.LastOrderComments) {
						bool? skip = null;
						// The retry pattern used for every download: loop while the answer is
						// null, return on false, go on to the next item on true.
						while (skip == null) {
							if (checkProgress(0)==false) return;
							var r2 = await api.SyncCommentsAsync(System.Threading.CancellationToken.None, m);
							skip = check(Operation.Code.SyncComments, null, r2, null);
							if (skip == false) return;
						}
					}

					bool skipContent = false;
					// When full-cache settings exclude closed issues' content, a closed marker
					// gets only the comment sync and then reports End OK.
					if (loadFullCacheSettings != null && !loadFullCacheSettings.LoadClosedIssuesContent && m.Status == Marker.StatusEnum.Closed) skipContent = true;
					if (!skipContent) {
						string str;
						if (m.snapshot != null && !String.IsNullOrEmpty(m.snapshot.Links.Small)) {
							// A cache hit skips the download; the true argument selects the small
							// variant.
							if (!api.getCache().GetSnapshotFile(m, true, out str)) {
								bool? skip = null;
								while (skip == null) {
									if (checkProgress(0.1f)==false) return;
									TaskSnapshotDowload.Res r2 = await api.NewTaskSnapshotDowload().DoAsync(m, true, progress);
									skip = check(Operation.Code.SnapshotSmall, null, r2.resInfo, null);
									if (skip == false) return;
								}
							}
						}
						if (m.snapshot != null && !String.IsNullOrEmpty(m.snapshot.Links.Original)) {
							if (!api.getCache().GetSnapshotFile(m, false, out str)) {
								bool? skip = null;
								while (skip == null) {
									if (checkProgress(0.2f)==false) return;
									TaskSnapshotDowload.Res r2 = await api.NewTaskSnapshotDowload().DoAsync(m, false, progress);
									skip = check(Operation.Code.Snapshot, null, r2.resInfo, null);
									if (skip == false) return;
								}
							}
						}
						if (m.visual_operations!=null && !String.IsNullOrEmpty(m.visual_operations.file_name)) {
							if (!api.getCache().GetVOFile(m, m.visual_operations, out str)) {
								bool? skip = null;
								while (skip == null) {
									if (checkProgress(0.25f)==false) return;
									TaskVisualOperationsDowload.Res r2 = await api.NewTaskVisualOperationsDowload().DoAsync(m, m.visual_operations, progress);
									skip = check(Operation.Code.VisualOperations, null, r2.resInfo, null);
									if (skip == false) return;
								}
							}
						}
						// CDE links are fetched only when the filter is not None; with
						// CurrentIssues a closed marker is left out.
						if (loadFullCacheSettings!=null && loadFullCacheSettings.cde.IssueFilter!=(int)LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.None) {
							bool download_cde = true;
							if (loadFullCacheSettings.cde.IssueFilter == (int)LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.CurrentIssues) download_cde = m.Status != Marker.StatusEnum.Closed;
							if (download_cde) {
								if (m.cde_links != null && m.cde_links.items != null && m.cde_links.items.Count>0) {
									// Iterates over a copy, so the index runs over a fixed list
									// across the awaits.
									List<Marker.CDELink> items = new List<Marker.CDELink>(m.cde_links.items);
									for (int i = 0; i < items.Count; i++) {
										bool? skip = null;
										while (skip == null) {
											if (checkProgress(0.3f)==false) return;
											// The limit is given in megabytes and converted to
											// bytes with long arithmetic; 20 MB becomes
											// 20*1024*1024 = 20971520.
											TaskCDELinkDowload.Res r2 = await api.NewTaskCDELinkDowload().DoAsync(items[i], Project.CDELink.FileDownloadSrc.Sync, progress, loadFullCacheSettings.cde.IssueMaxFileSizeMB*1024L*1024L);
											skip = check(Operation.Code.CDELink, null, r2.resInfo, items[i]);
											if (skip == false) return;
										}
									}
								}
							}
						}

						// Attachment comments need both image sizes; diff comments need the
						// previous snapshot and its visual operations.
						List<Marker.Comment> orderComments = api.GetOrderComments(m);
						if (orderComments != null && orderComments.Count > 0) {
							List<Marker.Comment> comments = new List<Marker.Comment>(orderComments);
							for (int i = 0; i < comments.Count; i++) {
								Marker.Comment c = comments[i];
								if (c is Marker.BaseAttachmentComment) {
									Marker.BaseAttachmentComment ac = (c as Marker.BaseAttachmentComment);
									if (!String.IsNullOrEmpty(ac.Links.Small)) {
										if (!api.getCache().GetAttachmentFile(m, ac, true, out str)) {
											bool? skip = null;
											while (skip == null) {
												if (checkProgress(0.6f)==false) return;
												TaskAttachmentDowload.Res r2 = await api.NewTaskAttachmentDowload().DoAsync(m, ac, true, false, progress);
												skip = check(Operation.Code.AttachmentSmall, c, r2.resInfo, null);
												if (skip == false) return;
											}
										}
									}
									if (!String.IsNullOrEmpty(ac.Links.Original)) {
										if (!api.getCache().GetAttachmentFile(m, ac, false, out str)) {
											bool? skip = null;
											while (skip == null) {
												if (checkProgress(0.6f)==false) return;
												TaskAttachmentDowload.Res r2 = await api.NewTaskAttachmentDowload().DoAsync(m, ac, false, false, progress);
												skip = check(Operation.Code.Attachment, c, r2.resInfo, null);
												if (skip == false) return;
											}
										}
									}
								}
								else if (c is Marker.DiffComment) {
									Marker.DiffComment dc = (c as Marker.DiffComment);
									if (dc.Prev != null && dc.Prev.snapshot != null) {
										if (!api.getCache().GetSnapshotFile(m, dc.Prev.snapshot, true, out str)) {
											bool? skip = null;
											while (skip == null) {
												if (checkProgress(0.6f)==false) return;
												TaskSnapshotDowload.Res r2 = await api.NewTaskSnapshotDowload().doAsync(m, dc.Prev.snapshot, true, progress);
												skip = check(Operation.Code.SnapshotSmall, c, r2.resInfo, null);
												if (skip == false) return;
											}
										}
										if (!api.getCache().GetSnapshotFile(m, dc.Prev.snapshot, false, out str)) {
											bool? skip = null;
											while (skip == null) {
												if (checkProgress(0.6f)==false) return;
												TaskSnapshotDowload.Res r2 = await api.NewTaskSnapshotDowload().doAsync(m, dc.Prev.snapshot, false, progress);
												skip = check(Operation.Code.Snapshot, c, r2.resInfo, null);
												if (skip == false) return;
											}
										}
									}
									if (dc.Prev != null && dc.Prev.visual_operations != null && !String.IsNullOrEmpty(dc.Prev.visual_operations.file_name)) {
										if (!api.getCache().GetVOFile(m, dc.Prev.visual_operations, out str)) {
											bool? skip = null;
											while (skip == null) {
												if (checkProgress(0.6f)==false) return;
												TaskVisualOperationsDowload.Res r2 = await api.NewTaskVisualOperationsDowload().DoAsync(m, dc.Prev.visual_operations, progress);
												skip = check(Operation.Code.VisualOperations, null, r2.resInfo, null);
												if (skip == false) return;
											}
										}
									}
								}
							}
						}
						if (checkProgress(1) == false) return;
					}

					// No src is set because the host never replies to End.
					hostQueue.Add(new QueueItem { op = QueueItem.Op.End, operation = new Operation { marker = m }, resInfo = ResultInfo.Ok });

				}
			}

			/// <summary>
			/// Runs on every exit of DoAsync. A failure that comes with a pending cancel request is
			/// reported as UserCancel, and the overall progress is marked ended at 1.
			/// </summary>
			private void doAnswer(ResultInfo resInfo) {
				if (progress != null) {
					if (progress.isCancelRequest() && !resInfo.IsOk) {
						// Инициатор отмена
						resInfo = new ResultInfo(Result.UserCancel);
					}
					progress.TaskEnded = true;
					progress.set(1);
				}

				task_res = new TaskExportFile.Res {
					api = api,
					resInfo = resInfo
				};
				if (errMap.Count > 0) {
					List<Marker> err_list = new List<Marker>(errMap.Count);
					foreach (var kv in errMap) err_list.Add(kv.Value);
					task_res.err_markers = err_list;
				}
				else {
					task_res.err_markers = new List<Marker>();
				}
			}

			// MARK: async method

			private Task<bool?> requestSkipAsync(Operation operation, ResultInfo resInfo) {
				// Turns the callback-based requestSkip into a task. If a cancel already happened
				// it answers false at once; otherwise the source becomes tcs_current.
				var tcs = new TaskCompletionSource<bool?>();
				lock (tcs_access) {
					if (cancel_request) {
                        tcs.SetResult(false); // Значит user пользователь разорвал подключение.
                        return tcs.Task;
                    }
					tcs_current = tcs;
				}
				requestSkip(api, operation, resInfo, (skip) => {
					lock(tcs_access) {
						// Only the current source is completed, so a late callback after the
						// cancel listener already answered false is ignored.
						if (tcs_current == tcs) {
							tcs_current = null;
							tcs.TrySetResult(skip);
						}
					}
				});
				return tcs.Task;
			}

			/// <summary>
			/// Read once from WorkingFolderDB when loadFullCache is set; while null, closed issues
			/// are not filtered and no CDE links are downloaded.
			/// </summary>
			private LoadFullCahceAndGCSettings loadFullCacheSettings = null;

			/// <summary>
			/// The requestSkip callback receives the api, the failed operation and its result, plus
			/// an Action to call with the answer.
			/// </summary>
			public async Task<Res> DoAsync(List<Marker> markers = null, IEnvBCF envBCF = null, bool asUpdateBCF = false, bool loadFullCache= false, string file_name = null, Action<MarkerAPI, Operation, ResultInfo, Action<bool?>> _requestSkip = null, ProgressAsyncInterface _progress = null) {
				requestSkip = _requestSkip;
				progress = _progress;

				// With a target file, downloading fills 0 to 0.75 of the progress and saving fills
				// the rest; without one, downloading fills all of it.
				if(!String.IsNullOrEmpty(file_name)) progress_download = 0.75f;
				// Инициализация
				if (!api.IsEnable() || api.CurrentProjectReference() == null) {
					doAnswer(new ResultInfo(Result.UnexpectedError));
					return task_res;
				}

				if (markers != null) markers = new List<Marker>(markers);
				else api.GetAllLoaded(out markers);

				// Nothing to do; reported as success without writing a file.
				if (markers.Count == 0) {
					doAnswer(ResultInfo.Ok);
					return task_res;
				}

				if(loadFullCache && loadFullCacheSettings==null) loadFullCacheSettings = WorkingFolderDB.ReadLoadFullCahceAndGCSettings();

				// Set to OK because End handling records an error only while resInfo is still OK.
				task_res.resInfo = ResultInfo.Ok;
				if (api.CurrentProjectReference().IsCloudProject()) {
					if (api.GetWebAPI().MarkerWebOperationEnabled()) {
						// Фаза прогрузки с сервера и кеширования

						int maxItems = System.Net.ServicePointManager.DefaultConnectionLimit / 2; // 2 потока для самого теста.
						if (maxItems < 1) maxItems = 1; // на всякий случай.
						// active counts started workers that have not posted End, and next is the
						// index of the next marker to start. With a connection limit of 10, five
						// workers run at once.
						int active = 0, processed = 0, next = 0;
						bool ending = false;
						List<ProgressAsync> items_progress = new List<ProgressAsync>();

						// Sets ending so no new worker starts and cancels each worker's progress;
						// running workers then post End with UserCancel at their next
						// checkProgress.
						Action cancelAll = () => {
							ending = true;
							foreach (ProgressAsync pro in items_progress) {
								pro.CancelRequest();
							}
						};

						// Disposed when the loop ends; the cancel listener may still add to it
						// afterwards, hence the catch below.
						using (var hostQueue = new BlockingCollection<QueueItem>() ) {
								if (progress != null) {
									// May fire on any thread. It answers a pending skip question
									// with false and posts UserCancel, so the blocked Take in the
									// host loop wakes up.
									progress.AddCancelRequestListener(() => {
										lock(tcs_access) {
											cancel_request = true; // Да нельзя вызывать сразу, так как тут не обязательно main thread.
											if (tcs_current != null) {
												tcs_current.TrySetResult(false);
												tcs_current = null;
											}
										}
										// Это на тот случай если НИТЬ класса TaskExportFile уже не активен и ничего не принимает, а прилетел ответ об отмене
										try {
											hostQueue.Add(new QueueItem { op = QueueItem.Op.UserCancel });
										}
										catch {
											// Ошибку можно игнорировать
										}
									} );
									progress.set(0);
								}

								while (true) {
									// Fills free worker slots; each worker's ProgressAsync is kept
									// in items_progress so cancelAll can reach it.
									while (!ending && active < maxItems && next < markers.Count) {
										ProgressAsync pro = new ProgressAsync(null, false);
										items_progress.Add(pro);
										var m = markers[next]; // Предотвратить ошибку глобального захвата.
										Task.Run(async () => {
											await markerDowloadAsync(m, hostQueue, pro);
										} );
										next++; active++;
									}

									// Exits once every started worker has posted End; after
									// cancelAll this waits for the running ones to drain.
									if (active == 0) break;

									QueueItem msg = hostQueue.Take();
									switch (msg.op) {
										case QueueItem.Op.End: {
											active--;
											processed++;
											// Only the first failure is kept and triggers
											// cancelAll; Ends arriving afterwards, even successful
											// ones, are not added to markers_ok.
											if(task_res.resInfo.IsOk) {
												if (!msg.resInfo.IsOk) {
													task_res.resInfo = msg.resInfo;
													cancelAll();
												}
												else {
													markers_ok.Add(msg.operation.marker);
												}
											}
											
											// With a file name and 4 markers, after 2 Ends the
											// progress is 0.75*2/4 = 0.375.
											if (progress != null) progress.set(progress_download * processed / markers.Count);
											break;
										}
										case QueueItem.Op.UserCancel: {
											if(task_res.resInfo.IsOk) {
												task_res.resInfo = new ResultInfo(Result.UserCancel);
												cancelAll();
											}
											break;
										}
										case QueueItem.Op.RequestSkip: {
											if (requestSkip != null) {
												// Case 1
												bool? skip = await requestSkipAsync(msg.operation, msg.resInfo);
												msg.skip = skip;
											}
											else {
												// Bast practics CASE 1 + automatic default answers in case 2
												switch (msg.operation.code) {
													// For image-like items, a missing or forbidden
													// object is skipped; other errors leave skip null
													// and the worker repeats the download.
													case Operation.Code.Snapshot:
													case Operation.Code.SnapshotSmall:
													case Operation.Code.VisualOperations:
													case Operation.Code.AttachmentSmall:
													case Operation.Code.Attachment: {
														// Шанс что исправится низкий.
														if (msg.resInfo.res == Result.MissingObject || msg.resInfo.res == Result.Forbidden)
															msg.skip = true;
														break;
													}
													case Operation.Code.SyncComments:
													case Operation.Code.CDELink:
													default: {
														// Sync and CDE link failures stop the marker, which
														// ends the whole export with that error.
														msg.skip = false; // Вспомом, что если мы тут оказался, то msg.resInfo.IsOK == false;
														break;
													}
												}
											}
											// A skipped item leaves the marker's data incomplete,
											// so it is listed in err_markers while still counted
											// as OK if its worker ends normally.
											if(msg.skip==true) {
												// эта ошибка означает, что данных нет.
												if(!errMap.ContainsKey(msg.operation.marker.GUID)) errMap.Add( msg.operation.marker.GUID, msg.operation.marker );
											}
											// Hands the answer back to the blocked worker.
											msg.src.Add(msg);
											break;
										}
									}
								}
						}
					}
					else {
						// Without web marker operations there is no download phase; markers are
						// exported as loaded.
						markers_ok = markers;
					}
				}
				else {
					// Non-cloud projects have nothing to fetch; markers go to export as loaded.
					markers_ok = markers;
				}

				// Фаза экспорта
				if (task_res.resInfo.IsOk && !String.IsNullOrEmpty(file_name) && markers_ok.Count>0) {
					// save file
					ResultInfo resInfo = ResultInfo.Ok;
					if (!String.IsNullOrEmpty(file_name)) {
						// Maps the save onto the parent's range from progress_download to 1, and
						// is detached once saving is done.
						ProgressAsyncChildSet progressSave = new ProgressAsyncChildSet(null, false);
						progressSave.SetParent(progress, progress_download, 1);
						if(envBCF!=null) {
							// With a BCF environment the markers are written as BCF, optionally as
							// an update; otherwise the plain Export is used.
							resInfo = await api.ExportToBCFAsync(envBCF, markers_ok, file_name, asUpdateBCF, progressSave);
						}
						else {
							resInfo = api.Export(markers_ok, file_name, progressSave);
						}
						progressSave.SetParent(null, 0, 1);
					}
					// A save failure replaces the OK result before doAnswer finishes it.
					if (!resInfo.IsOk) task_res.resInfo = resInfo;
				}

				// Завершающая фаза.
				doAnswer(task_res.resInfo);
				
				return task_res;
			}

		}
	}

}
