/*
 * Keeps the in-memory appearance sets of the open project (list, map, order and home GUID) in step
 * with the local cache and, for cloud projects, with the server. Local edits such as Add are
 * checked for permission, written to the cache, mirrored in memory, announced through events and
 * then queued for upload. uploadStep sends logged operations one at a time, and SyncList fetches
 * the full server state and reconciles it with what is loaded. These two share syncList_execute
 * and upload_op so that a sync and an upload never run at once. Every event is posted to the main
 * thread and dropped if the project has changed by the time it runs.
 */
using static vim.SMarker;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class AppearSetsAPI
        {
            /// <summary>
            /// Owning API; supplies the project reference, cache, web client and the enable_events
            /// switch read by every method here.
            /// </summary>
            private MarkerAPI THIS;

            /// <summary>
            /// True while a GetAll request from SyncList is in flight; it blocks uploadStep and
            /// makes a second SyncList answer Conflict.
            /// </summary>
            private bool syncList_execute;
            /// <summary>
            /// Set by any SyncList call made with a project open, even one that then fails as
            /// offline, so OnConnectionEstablished knows a resync was wanted.
            /// </summary>
            private bool syncList_executed;
            /// <summary>
            /// Operations buffered while a sync is running; they are replayed after a successful
            /// GetAll and discarded if it fails.
            /// </summary>
            private List<AppearSetOperation> cacheOpInExecSyncList;

            /// <summary>
            /// Logged operation currently being uploaded; non-null means an upload chain is active
            /// and new uploadStep calls return at once.
            /// </summary>
            private AppearSetOperation upload_op;

            public event Action OnSynced;
            public event Action<List<AppearSet>> OnAdded;
            public event Action<List<AppearSet>> OnDeleted;
            public event Action<List<AppearSet>> OnChanged;
            public event Action<Guid> OnHomeChanged;
            public event Action OnReordered;

            /// <summary>
            /// Captures the project reference now, so that a sync result from a project that was
            /// closed or switched before the main-thread action runs is not delivered.
            /// </summary>
            private void postSynced()
            {
                if (!THIS.enable_events || OnSynced == null) return;
                var prjRef = THIS.projectReference;
                MainThreadActions.Add(() =>
                {
                    if (prjRef == THIS.projectReference)
                    {
                        OnSynced();
                    }
                });
            }
            /// <summary>
            /// Edit maps to OnChanged and Delete to OnDeleted; every other code, including GetAll,
            /// falls through to OnAdded.
            /// </summary>
            private void postEvent(AppearSetOperation.Code code, List<AppearSet> list)
            {
                Action<List<AppearSet>> action = OnAdded;
                if (code == AppearSetOperation.Code.Edit)
                    action = OnChanged;
                else if (code == AppearSetOperation.Code.Delete)
                    action = OnDeleted;

                if (!THIS.enable_events || action == null) return;
                var prjRef = THIS.projectReference;
                MainThreadActions.Add(() =>
                {
                    if (prjRef == THIS.projectReference)
                    {
                        action(list);
                    }
                });
            }
            private void postEventReorder()
            {
                if (!THIS.enable_events || OnReordered == null) return;
                var prjRef = THIS.projectReference;
                MainThreadActions.Add(() => {
                    if (prjRef == THIS.projectReference)
                    {
                        OnReordered();
                    }
                });
            }
            private void postEventHome(Guid home_GUID)
            {
                if(!THIS.enable_events || OnHomeChanged == null) return;
                var prjRef = THIS.projectReference;
                MainThreadActions.Add(() =>
                { 
                    if (prjRef == THIS.projectReference)
                    {
                        OnHomeChanged(home_GUID);
                    }
                });
            }
            /// <summary>
            /// Returns null for a closed project, an empty GUID or a GUID that is not loaded.
            /// </summary>
            public AppearSet GetLoaded(Guid GUID)
            {
                if (THIS.projectReference == null || GUID == Guid.Empty)
                    return null;

                AppearSet set;
                map.TryGetValue(GUID, out set);
                return set;
            }
            /// <summary>
            /// Hands back a copy of the loaded list, so the caller may change it without touching
            /// internal state; a closed project yields an empty list.
            /// </summary>
            public void GetAllLoaded(out List<AppearSet> result)
            {
                if (THIS.projectReference == null)
                {
                    result = new List<AppearSet>();
                }
                else
                    result = new List<AppearSet>(list);
            }

            /// <summary>
            /// Returns the live dictionary, not a copy, so edits made by a caller change the order
            /// held here.
            /// </summary>
            public Dictionary<Guid, int> GetOrderMap()
            {
                return orderMap;
            }
            public Guid GetHomeGuid()
            {
                return home_GUID;
            }

            /// <summary>
            /// Refuses the set that GetLoaded returns for its own GUID, since giving it a new GUID
            /// would leave the map entry under the old key pointing at a set with a different GUID.
            /// </summary>
            public void AssignNewGuid(AppearSet mss)
            {
                if (GetLoaded(mss.GUID) == mss)
                    throw new ArgumentException("Unsupported operation"); //cause break map link

                mss.AssignNewGuid();
            }
            /// <summary>
            /// Makes sure the set's storage is downloaded into the cache before reading its visual
            /// operations from there; a failed download returns its result with a null value.
            /// </summary>
            async private Task<(amazon.lib.ResultInfo, SMarker.VisualOperations)> getVOAsync(AppearSet apps, System.Threading.CancellationToken cancellationToken)
            {
                if (THIS.projectReference == null)
                    return (new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, "project closed"), null);

                amazon.lib.ResultInfo res = await THIS.cache.appearsets.DownloadStorage(THIS, apps, cancellationToken);
                if (!res.IsOk)
                    return (res, null);

                VisualOperations vo;
                res = THIS.cache.appearsets.GetVO(apps, out vo);
                return (res, vo);
            }
            async public Task<(amazon.lib.ResultInfo, SMarker.VisualOperations)> GetVOAsync(AppearSet apps, System.Threading.CancellationToken cancellationToken)
            {
                return await getVOAsync(apps, cancellationToken);
            }
            /// <summary>
            /// Callback form of GetVOAsync; the answer is invoked after the await, with no check
            /// that the project is still open.
            /// </summary>
            async public Task RequestVO(AppearSet apps, System.Threading.CancellationToken cancellationToken, Action<amazon.lib.ResultInfo, SMarker.VisualOperations> answer)
            {
                var res = await getVOAsync(apps, cancellationToken);
                answer?.Invoke(res.Item1, res.Item2);
            }

            /// <summary>
            /// A null list means all loaded sets. Only sets whose own refresh reports a change are
            /// collected, and they go out as a single Edit event; with isPostEvent false, statuses
            /// are still refreshed but nothing is collected.
            /// </summary>
            internal void RefreshLinkFoundStatus(List<AppearSet> lst = null, bool isPostEvent = true)
            {
                if (lst == null) lst = list;
                List<AppearSet> aChanged = null;
                foreach (AppearSet ms in lst)
                {
                    if (ms.RefreshLinkFoundStatus(THIS) && isPostEvent)
                    {
                        if (aChanged == null)
                            aChanged = new List<AppearSet>();
                        aChanged.Add(ms);
                    }
                }
                if (aChanged != null)
                    postEvent(AppearSetOperation.Code.Edit, aChanged);
            }
            private bool isCloudProject()
            {
                return THIS.projectReference.IsCloudProject();
            }

            /// <summary>
            /// Clears any previous state first, then loads sets, order and home GUID from the
            /// cache; a duplicate GUID in the cached sets or order items would make Dictionary.Add
            /// throw.
            /// </summary>
            protected internal void OpenProject()
            {
                CloseProject();

                var cache = THIS.cache.appearsets;

                List<AppearSet> alist = cache.GetAll();
                foreach (var mss in alist)
                {
                    list.Add(mss);
                    map.Add(mss.GUID, mss);
                }
                // No events during a bulk load; callers learn of the loaded state by reading it.
                RefreshLinkFoundStatus(list, false);

                var aorders = cache.GetOrder();
                foreach (var item in aorders.Items)
                    orderMap.Add(item.GUID, item.Order);

                home_GUID = cache.GetHomeGuid();
            }
            /// <summary>
            /// Resetting the sync and upload flags lets the next project start clean; callbacks
            /// still in flight for the old project are discarded by their project-reference checks.
            /// </summary>
            protected internal void CloseProject()
            {
                list.Clear(); map.Clear();

                orderMap.Clear();
                syncList_execute = false;
                syncList_executed = false;
                cacheOpInExecSyncList = null;
                upload_op = null;
            }

            public bool IsSyncingList()
            {
                return syncList_execute;
            }
            public bool IsUploading()
            {
                return upload_op != null;
            }
            /// <summary>
            /// Sends one operation and continues the chain from its callback. Ok, WrongParameters
            /// and AccessDenied are all final answers for this operation, so it is finalized
            /// through endOperation and the next queued one is started. Any other result ends the
            /// chain with upload_op cleared, and the next uploadStep call starts it again.
            /// </summary>
            private void uploadStep(AppearSetOperation operation)
            {
                THIS.web.AppearSetsOperationExec(operation, (res, op) => 
                {
                    // A reply for a project that is no longer open must not touch the current
                    // state.
                    if (!object.Equals(THIS.projectReference, op.projectReference))
                        return;

                    THIS.cache.searchsets.execute_request_id = 0;
                    upload_op = null;

                    if (res.res != amazon.lib.Result.Ok
                        && res.res != amazon.lib.Result.WrongParameters 
                        && res.res != amazon.lib.Result.AccessDenied)
                    {
                        //если операция вернула ошибку - значит дальше повторная синхронизация операций выполняться не будет
                    }
                    else
                    {
                        endOperation(res, op);
                        uploadStep();
                    }

                });
            }

            /// <summary>
            /// Takes the first logged operation and stamps it with the current project. Before
            /// sending, it uploads the storage body of any set in the operation whose body is not
            /// yet uploaded. upload_op is set before the first await, so calls made while waiting
            /// return early.
            /// </summary>
            async private void uploadStep()
            {
                if (!THIS.web.MarkerOperationEnabled())
                    return;

                if (upload_op != null || syncList_execute)
                    return;

                upload_op = THIS.cache.appearsets.getLogFirst();
                if (upload_op == null)
                    return;

                var operation = upload_op;
                THIS.cache.searchsets.execute_request_id = operation.db_request_id;

                operation.projectReference = THIS.projectReference;
                operation.projectUUID = THIS.project.Params.uuid;

                if (operation.in_sets != null)
                {
                    foreach (AppearSet mss in operation.in_sets)
                    {
                        if (mss.dbBodyLog != null && !mss.dbBodyLog.storage_uploaded && mss.dbBodyLog.storage != null)
                        { //перед выполнением операции с сетом, требуется его тоже сихродизировать

                            var resUpload = await THIS.web.UploadProjectStorageAsync(THIS.project, mss.dbBodyLog.file_name, mss.dbBodyLog.storage);
                            // The project may have been closed during the await; stop without
                            // touching the new project's state.
                            if (!object.Equals(THIS.projectReference, operation.projectReference))
                                return;

                            // A failed body upload aborts this attempt and clears upload_op; the
                            // operation stays where it was for the next uploadStep call.
                            if (!resUpload.IsOk)
                            {
                                THIS.cache.searchsets.execute_request_id = 0;
                                upload_op = null;
                                amazon.lib.Log.Write("AppearSet.Upload retry by result: " + resUpload.ToString());
                                return;
                            }
                        }
                    }
                }
                uploadStep(operation);
            }
            /// <summary>
            /// Local projects have nothing to upload.
            /// </summary>
            private void tryStartUpload()
            {
                if (isCloudProject())
                    uploadStep();
            }
            /// <summary>
            /// Resyncs after a reconnect only if a sync was requested earlier in this project and
            /// none is running now.
            /// </summary>
            protected internal void OnConnectionEstablished()
            {
                if (syncList_execute)
                    return;

                if (!syncList_executed)
                    return;

                SyncList(null);
            }
            /// <summary>
            /// Exceptions thrown by the caller's callback are logged and swallowed so that the
            /// remaining steps in the sync callback, including restarting uploads, still run.
            /// </summary>
            private void doSyncListEvent(amazon.lib.ResultInfo res, Action<amazon.lib.ResultInfo> answer)
            {
                if (answer != null)
                {
                    try
                    {
                        answer(res);
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write("{0}", e.ToString());
                    }
                }
            }
            /// <summary>
            /// With no project open it returns without ever calling answer. With detach false and
            /// do-not-disturb off, connectivity is judged by MarkerOperationEnabled; otherwise by
            /// MarkerWebOperationEnabled. Local projects answer Ok at once with nothing fetched.
            /// </summary>
            public void SyncList(Action<amazon.lib.ResultInfo> answer, bool detach = false)
            {
                if (THIS.projectReference == null)
                    return;

                if (syncList_execute)
                {
                    doSyncListEvent(new amazon.lib.ResultInfo(amazon.lib.Result.Conflict), answer);
                    return;
                }

                syncList_executed = true;
                var webEnable = !detach && !ralveto.Utils.GlobalConfig.IsDoNotDisturbMode
                    ? THIS.web.MarkerOperationEnabled() : THIS.web.MarkerWebOperationEnabled();
                if (!webEnable)
                {
                    doSyncListEvent(new amazon.lib.ResultInfo(amazon.lib.Result.Offline), answer);
                    return;
                }

                if (!isCloudProject())
                {
                    doSyncListEvent(amazon.lib.ResultInfo.Ok, answer);
                    return;
                }

                var operation = new AppearSetOperation();
                operation.projectReference = THIS.projectReference;
                operation.projectUUID = THIS.project.Params.uuid;
                operation.code = AppearSetOperation.Code.GetAll;
                
                syncList_execute = true;

                Dictionary<Guid, AppearSet> existMap = null;
                THIS.web.AppearSetsOperationExec(operation, (res, op) =>
                {
                    if (!object.Equals(THIS.projectReference, op.projectReference))
                        return;

                    syncList_execute = false;
                    if (res.IsOk)
                    {
                        var cache = THIS.cache.appearsets;

                        // Candidates for remote deletion are the loaded sets without a pending
                        // local Add, since a set not yet uploaded is expected to be missing on the
                        // server.
                        if (existMap == null)
                        {
                            existMap = new Dictionary<Guid, AppearSet>(list.Count);
                            foreach (var from_list in list)
                            {
                                if (!cache.existLog(from_list.guid, AppearSetOperation.Code.Add, true))
                                    existMap.Add(from_list.GUID, from_list);
                            }
                        }
                        if (op.out_sets != null)
                        {
                            foreach (var filter in op.out_sets)
                            {
                                if (existMap.ContainsKey(filter.GUID))
                                    existMap.Remove(filter.GUID);
                            }
                            endAdd(op.out_sets);
                        }
                        // Example: loaded A, B, C, with C pending a local Add, and the server
                        // returns only A. existMap starts as {A, B}, A is removed, and B is
                        // deleted locally.
                        if (existMap.Count > 0)
                        {
                            List<AppearSet> deletes = new List<AppearSet>();
                            foreach (var delet in existMap)
                            {
                                deletes.Add(delet.Value);
                            }
                            endDelete(deletes);
                        }

                        // A pending local reorder wins over the server order until it has been
                        // uploaded.
                        if (!cache.existLogReorder())
                            endReorder(op.out_orders);

                        if (op.exist_out_home_guid)
                        {
                            endHome(op.out_home_guid);
                        }

                        if (cacheOpInExecSyncList != null)
                        {
                            foreach (AppearSetOperation op1 in cacheOpInExecSyncList)
                            {
                                endOperation(amazon.lib.ResultInfo.Ok, op1);
                            }
                        }
                    }
                    // Runs on success and failure alike; postSynced fires even when the fetch
                    // failed, and uploadStep resumes now that syncList_execute is false.
                    cacheOpInExecSyncList = null;
                    postSynced();

                    doSyncListEvent(res, answer);

                    uploadStep();
                });
            }
            /// <summary>
            /// In a local project, sets shared with Everyone are always refused. In a cloud project
            /// without ManageAppearanceTemplates, a set is refused if either the incoming version
            /// or the cached one is shared with Everyone, so such a user can neither create nor
            /// modify a shared set.
            /// </summary>
            private amazon.lib.ResultInfo checkPermision(AppearSet set)
            {
                if (!isCloudProject())
                {//offline
                    if (set.share == AppearSet.ShareEnum.Everyone)
                        return new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied);
                }
                else if (!THIS.cache.IsEnable(null, Marker.OP.ManageAppearanceTemplates, false, false))
                {
                    if (set.share == AppearSet.ShareEnum.Everyone)
                        return new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied);

                    var local = THIS.cache.appearsets.Get(set.GUID);
                    if (local != null && local.share == AppearSet.ShareEnum.Everyone)
                        return new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied);

                }
                return amazon.lib.ResultInfo.Ok;
            }
            /// <summary>
            /// Stops at the first refused set and returns its result.
            /// </summary>
            private amazon.lib.ResultInfo checkPermision(List<AppearSet> sets)
            {
                foreach (var set in sets)
                {
                    var res = checkPermision(set);
                    if (!res.IsOk)
                        return res;
                }
                return amazon.lib.ResultInfo.Ok;
            }
            /// <summary>
            /// Changing the home set needs ManageAppearanceTemplates only in cloud projects.
            /// </summary>
            private amazon.lib.ResultInfo checkPermisionHome()
            {
                if (!isCloudProject())
                    return amazon.lib.ResultInfo.Ok;

                if (!THIS.cache.IsEnable(null, Marker.OP.ManageAppearanceTemplates, false, false))
                {
                    return new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied);
                }
                return amazon.lib.ResultInfo.Ok;
            }

            /// <summary>
            /// Permission is checked for the whole input before filtering, so one refused set
            /// rejects the call. After that, sets with an empty GUID, already loaded or repeated in
            /// the input are skipped. Example: [A, A, B] with B loaded leaves [A].
            /// </summary>
            public amazon.lib.ResultInfo Add(List<AppearSet> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                {
                    amazon.lib.Log.Write("AppearSet.Add result0: WrongParameters");
                    return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);
                }

                var res = checkPermision(_sets);
                if (!res.IsOk)
                {
                    amazon.lib.Log.Write("AppearSet.Add result1: " + res.ToString());
                    return res;
                }

                var real_adds = new List<AppearSet>(_sets.Count);

                List<AppearSet> fail_sets = new List<AppearSet>();
                foreach(var set in _sets)
                {
                    if (set.GUID == Guid.Empty)
                        continue;
                    if (map.ContainsKey(set.GUID))
                        continue;
                    
                    if (fail_sets.Find(pr => pr.GUID == set.GUID) != null)
                        continue;

                    // A set without visual operations aborts the whole call; at this point nothing
                    // has been written yet.
                    if (set.visual_operations == null)
                        return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);

                    // Despite its name, fail_sets holds the sets already accepted and is used only
                    // to skip repeats.
                    fail_sets.Add(set);
                    real_adds.Add(set);
                }
                if (real_adds.Count == 0)
                {
                    amazon.lib.Log.Write("AppearSet.Add result2: NoChanges");
                    return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);
                }

                // The cache is written first; memory and events change only once it succeeds.
                res = THIS.cache.appearsets.Add(real_adds);
                if (!res.IsOk)
                {
                    amazon.lib.Log.Write("AppearSet.Add result3: " + res.ToString());
                    return res;
                }

                foreach (var add in real_adds)
                {
                    map.Add(add.GUID, add);
                    list.Add(add);
                }
                // Statuses are refreshed without an Edit event because the Add event below already
                // carries these sets.
                RefreshLinkFoundStatus(real_adds, false);
                postEvent(AppearSetOperation.Code.Add, real_adds);

                tryStartUpload();

                return amazon.lib.ResultInfo.Ok;
            }
        }
    }
}
