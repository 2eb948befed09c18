/*
 * Keeps an in-memory list and GUID map of MarkerSearchSet nodes for the open project, mirroring
 * THIS.cache.searchsets. OpenProject fills both from the cache. Lookups resolve a set by GUID or
 * by hashed path and name, and GetSetAsync builds a proto set by recursively resolving the sets
 * that a set refers to. For cloud projects, SyncList pulls all sets from the server through one or
 * more callbacks, adding new sets, editing known ones and deleting those the server did not
 * return. After that, uploadStep sends logged operations one at a time. quick_tick is a revision
 * counter; bumping it invalidates the path hashes cached on each set.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ralveto.Utils;
using System.Threading;

namespace vim
{
    public partial class MarkerAPI
    {
        #region SearchSets
        /// <summary>
        /// Marker searchsets collective object
        /// </summary>
        public partial class SearchSetsAPI
        {
            /// <summary>
            /// Owning MarkerAPI. Most members read THIS.projectReference and treat null as "no
            /// project open".
            /// </summary>
            private MarkerAPI THIS;

            /// <summary>
            /// True while a GetAll sync is in flight. It blocks new syncs (which get Conflict) and
            /// uploads, and is cleared only by a callback that has sync_complete set.
            /// </summary>
            private bool syncList_execute = false;
            /// <summary>
            /// Set once SyncList gets past the project check, even if it then fails as offline.
            /// OnConnectionEstablished resyncs only when this is true.
            /// </summary>
            private bool syncList_executed = false;
            /// <summary>
            /// Operations that are finished with an Ok result once a sync completes. Reset to null
            /// after every completed sync and on CloseProject.
            /// </summary>
            private List<MarkerSearchSetOperation> cacheOpInExecSyncList = null;
            /// <summary>
            /// Operation currently being uploaded. While it is non-null, IsUploading returns true
            /// and uploadStep will not start another one.
            /// </summary>
            private MarkerSearchSetOperation upload_op = null;
            /// <summary>
            /// Revision compared against each set's quik.tick. RefreshSearchSetsBrokenStatus and
            /// endAdd increment it, which forces quickUpdate to rebuild cached paths and hashes.
            /// </summary>
            private long quick_tick;

            #region ev-callbacks
            /// <summary>
            /// Sync system events
            /// </summary>
            private void sendSynced()
            {
                // OnSynced is raised only when the owner exists and its enable_events is true.
                if (THIS?.enable_events != true) return;
                // The delegate is copied to a local first, so an unsubscribe between the null
                // check and the call cannot cause a null invocation.
                var callback = OnSynced;
                if (callback == null) return;
                try
                {
                    // A subscriber's exception is logged and swallowed, so it never reaches the
                    // sync callback that raised it.
                    callback();
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
            }


            public event Action OnSynced;

            /// <summary>
            /// Add events system events
            /// </summary>
            /// <param name="code"></param>
            /// <param name="list"></param>
            private void sendEvent(MarkerSearchSetOperation.Code code, List<MarkerSearchSet> list)
            {
                // OnAdded is the default handler. Edit selects OnChanged, Delete selects
                // OnDeleted, and any other code, GetAll included, goes to OnAdded.
                var callback = OnAdded;
                if (code == MarkerSearchSetOperation.Code.Edit) callback = OnChanged;
                else if (code == MarkerSearchSetOperation.Code.Delete) callback = OnDeleted;
                // The counter is bumped before the enable_events check, so ChangesCounter also
                // counts changes made while events are suppressed.
                chagesCounter++;
                if (THIS?.enable_events != true) return; // don't send event it useless for internal operation
                if (callback == null) return;
                try
                {
                    callback(list);
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex.ToString());
                }
            }

            public event Action<List<MarkerSearchSet>> OnAdded;
            public event Action<List<MarkerSearchSet>> OnDeleted;
            public event Action<List<MarkerSearchSet>> OnChanged;

            /// <summary>
            /// Get change counter. Changes means Add, Change, Delete events.
            /// </summary>
            public int ChangesCounter => chagesCounter;
            private int chagesCounter = 0;
            #endregion

            #region work
            /// <summary>
            /// Get <see cref="MarkerSearchSet"/> from internal collection by GUID
            /// </summary>
            /// <param name="GUID"></param>
            /// <returns></returns>
            public MarkerSearchSet GetLoaded(Guid GUID)
            {
                // With no project open the lookup returns null regardless of the map contents.
                if (THIS.projectReference == null) return null;
                MarkerSearchSet outObj;
                map.TryGetValue(GUID, out outObj);
                return outObj;
            }

            /// <summary>
            /// Get all exist <see cref="MarkerSearchSet"/> from internal collection
            /// </summary>
            /// <param name="result">Callback function of results</param>
            public void GetAllLoaded(out List<MarkerSearchSet> result)
            {
                if (THIS.projectReference == null)
                {
                    result = new List<MarkerSearchSet>();
                    return;
                }
                // Returns a new list so callers cannot change the internal collection. The
                // MarkerSearchSet objects in it are the stored instances.
                result = new List<MarkerSearchSet>(list);
            }

            /// <summary>
            /// Get <see cref="MarkerSearchSet"/> from internal collection by GUID
            /// </summary>
            /// <param name="ssSetRef">SearchSetRef object of searchset, GUID, name and path</param>
            /// <param name="searchByPathAndName">search by name and path if there is not an GUID</param>
            /// <returns></returns>
            public MarkerSearchSet GetLoaded(Evvirel.Clashes.SSearchSetRef ssSetRef, bool searchByPathAndName = true)
            {
                // Converts the clash search-set reference into a SetRef built from its GUID and
                // path, then uses the SetRef lookup.
                var setRef = new ralveto.Project.Props5.Search.SetRef(ssSetRef.GUID, ssSetRef.path);
                return GetLoaded(setRef, searchByPathAndName);
            }

            /// <summary>
            /// Get <see cref="MarkerSearchSet"/> from internal collection by SetRef
            /// </summary>
            /// <param name="setRef">SetRef object of searchset, GUID, name and path</param>
            /// <param name="searchByPathAndName">search by name and path if there is not an GUID</param>
            /// <returns></returns>
            public MarkerSearchSet GetLoaded(ralveto.Project.Props5.Search.SetRef setRef, bool searchByPathAndName = true)
            {
                if (THIS.projectReference == null || setRef == null) return null;
                MarkerSearchSet mss_finded;

                // The GUID match always wins. Path and name matching runs only when the GUID is
                // unknown, the path is non-empty and searchByPathAndName is true.
                map.TryGetValue(setRef.GUID, out mss_finded);
                if (mss_finded == null && setRef.Path != null && setRef.Path.Count > 0 && searchByPathAndName)
                {
                    var path = setRef.Path;
                    // The full path is hashed by feeding each segment, root first, into a state
                    // seeded with 0. This matches how quik.hash_path is stored for each set, and
                    // quickUpdate refreshes that value just before the comparison. The first set
                    // with an equal hash is returned.
                    var state = Hash.Reset(0); foreach (var item in path) state.Update(item);
                    var hash = state.Get();
                    foreach (var mss in this.list)
                    {
                        quickUpdate(mss);
                        if (hash == mss.quik.hash_path)
                            return mss;
                    }
                    // Second fallback: only the last path segment, the set's name, is hashed. It
                    // matches only when exactly one set has that name hash. For example, with path
                    // [A, B, Report] and two sets named Report in different folders, the second
                    // hit clears the candidate and null is returned.
                    var hash_string = Hash.Long(path[path.Count - 1], 0);
                    MarkerSearchSet mss_name_finded = null;
                    foreach (var mss in this.list)
                    {
                        quickUpdate(mss);
                        if (hash_string == mss.quik.hash_name)
                        {
                            // is founded similar path, but we have double case
                            if (mss_name_finded != null)
                            {
                                mss_name_finded = null;
                                break;
                            }
                            mss_name_finded = mss;
                        }
                    }
                    mss_finded = mss_name_finded;
                }
                return mss_finded;
            }

            /// <summary>
            /// Get status of link by SetRef
            /// </summary>
            /// <param name="setRef">SetRef object of searchset, GUID, name and path</param>
            /// <returns>Status</returns>
            public ralveto.Project.Props5.Search.LinkFoundStatusEnum GetLinkFoundStatus(ralveto.Project.Props5.Search.SetRef setRef)
            {
                // Resolves with the path and name fallback enabled. An unresolved reference gives
                // NotFound, the three error statuses map one to one, and any other status,
                // including Ok, gives Ok.
                MarkerSearchSet mss = GetLoaded(setRef, true);
                if (mss != null)
                {
                    switch (mss.Status)
                    {
                        case MarkerSearchSet.SearchSetStatus.BrokenLink: return ralveto.Project.Props5.Search.LinkFoundStatusEnum.Broken;
                        case MarkerSearchSet.SearchSetStatus.RecursiveLink: return ralveto.Project.Props5.Search.LinkFoundStatusEnum.Recursive;
                        case MarkerSearchSet.SearchSetStatus.LinkFromSharedToPersonal: return ralveto.Project.Props5.Search.LinkFoundStatusEnum.SharedToPersonal;
                    }
                    return ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok;
                }
                return ralveto.Project.Props5.Search.LinkFoundStatusEnum.NotFound;
            }

            /// <summary>
            /// Assign new GUID for this <see cref="MarkerSearchSet"/>
            /// </summary>
            /// <param name="mss">MarkerSearchSet object</param>
            public void AssignNewGuid(MarkerSearchSet mss)
            {
                // Throws if mss is the very instance stored under its GUID, because the map key
                // would no longer match the set's GUID. A different object that shares the GUID is
                // allowed through.
                if (GetLoaded(mss.GUID) == mss) throw new ArgumentException("Unsupported operation");
                mss.AssignNewGuid();
            }

            /// <summary>
            /// Get state ID - unique VERSION of current collection of <see cref="MarkerSearchSet"/> paths and names.
            /// </summary>
            public long StateRevision { get { return quick_tick; } }


            /// <summary>
            /// Update hash path and name for <see cref="MarkerSearchSet"/>
            /// </summary>
            /// <param name="mss">MarkerSearchSet object that is stored in API</param>
            private void quickUpdate(MarkerSearchSet mss)
            {
                // The cached path and hashes are reused until quick_tick changes.
                if (mss.quik.tick == quick_tick) return;
                var path = new List<string>();
                path.Add(mss.Name);
                MarkerSearchSet now = mss;
                // Walks parent GUIDs upward, collecting names leaf first. It stops at a parent
                // that is not loaded, at a parent whose ParentGUID is empty (the root), or after
                // 100 steps, which bounds the walk if parents form a cycle.
                for (int i = 0; i < 100; i++)
                {
                    now = GetLoaded(now.ParentGUID);
                    if (now == null)
                    {
                        break;
                    }
                    path.Add(now.Name);
                    if (now.ParentGUID == Guid.Empty)
                    {
                        break;
                    }
                }
                // Reversed to root-first order. For example, set C under B under root A collects
                // [C, B, A] and stores [A, B, C].
                path.Reverse();
                mss.quik.Update(quick_tick, path);
            }

            /// <summary>
            /// The returned SetRef carries the GUID plus the root-first name path, the same shape
            /// that GetLoaded's path fallback hashes.
            /// </summary>
            public ralveto.Project.Props5.Search.SetRef GetSetRef(MarkerSearchSet mss)
            {
                if (THIS.projectReference == null) return null;
                quickUpdate(mss);
                return new ralveto.Project.Props5.Search.SetRef(mss.GUID, mss.quik.path);
            }


            private async Task<ResultInfo> getSetAsync(MarkerSearchSet mss, GetSetContext context, bool handleSearchSetErrors)
            {
                // Only Node roles carry a proto set. Any other role is rejected before any
                // download.
                if (THIS.projectReference == null) return new ResultInfo(Result.UnexpectedError, "project closed", null);
                if (mss.Role != MarkerSearchSet.NodeRole.Node) return new ResultInfo(Result.WrongParameters, "MarkerSearchSet role != Node", null);
                // context.setLoaded holds the GUIDs on the current recursion chain. Meeting one of
                // them again means the references form a cycle, so recurses_loop is flagged and
                // the load fails.
                if (handleSearchSetErrors && context.setLoaded.Contains(mss.GUID))
                {
                    Log.Write("MarkerSearchSet '" + mss.GUID.ToString() + "' recurses loop");
                    context.recurses_loop = true;
                    return new ResultInfo(Result.UnexpectedError, "MarkerSearchSet '" + mss.GUID.ToString() + "' recurses loop", null);
                }
                context.setLoaded.Add(mss.GUID);

                // The set's storage must be downloaded before its proto set can be read.
                // Cancellation flows through the context token.
                var resDownload = await THIS.cache.searchsets.DownloadStorage(THIS, mss, context.cancellationToken);
                if (!resDownload.IsOk) return resDownload;

                SearchProto.Set proto_set = THIS.cache.searchsets.GetProtoSet(mss, true);
                if (proto_set == null) return new ResultInfo(Result.SQLError, "MarkerSearchSet '" + mss.GUID.ToString() + "' not loaded", null);
                // When handling is enabled, each condition token that references another set is
                // resolved by GUID only, since false disables the path fallback. The referenced
                // set is loaded recursively, and its proto set, left in context.proto_set by the
                // nested call, is written into the token. This inlines the whole reference tree
                // into the outer proto set.
                if (handleSearchSetErrors && proto_set.expression != null)
                {
                    foreach (var token in proto_set.expression)
                    {
                        if (token.type == (int)SearchProto.Set.TokenEnum.Condition && token.condition?.set_cond?.set_ref != null)
                        {
                            var setRef = new ralveto.Project.Props5.Search.SetRef(token.condition.set_cond.set_ref);
                            MarkerSearchSet new_mms = GetLoaded(setRef, false);
                            if (new_mms == null)
                            {
                                Log.Write("MarkerSearchSet '" + setRef.ToString() + "' not found");
                                return new ResultInfo(Result.MissingObject, "MarkerSearchSet '" + setRef.ToString() + "' not found", null);
                            }
                            ResultInfo resGetSet = await getSetAsync(new_mms, context, handleSearchSetErrors);
                            if (!resGetSet.IsOk) return resGetSet;
                            token.condition.set_cond.set = context.proto_set;
                        }
                    }
                }
                // The GUID leaves the chain once all its references are resolved, so a set
                // referenced twice from different branches is not taken for a loop.
                context.setLoaded.Remove(mss.GUID);
                // Written last, so after the outermost call returns Ok, context.proto_set holds
                // the root set's proto set.
                context.proto_set = proto_set;
                return ResultInfo.Ok;
            }

            /// <summary>
            /// result.set is built whenever context.proto_set is non-null. A nested call that
            /// succeeded before a later failure can leave it set, so callers should check
            /// result.result first.
            /// </summary>
            public async Task<GetSetResult> GetSetAsync(MarkerSearchSet mss, CancellationToken cancellationToken, bool handleSearchSetErrors = true)
            {
                var result = new GetSetResult { result = ResultInfo.Ok };
                var context = new GetSetContext();
                context.cancellationToken = cancellationToken;
                var res = result.result = await getSetAsync(mss, context, handleSearchSetErrors);
                if (context.proto_set != null) result.set = new ralveto.Project.Props5.Search.Set(context.proto_set);
                return result;
            }

            /// <summary>
            /// Callback form with reference resolution and loop detection enabled.
            /// </summary>
            public async Task RequestGetSet(MarkerSearchSet mss, CancellationToken cancellationToken, Action<ResultInfo, ralveto.Project.Props5.Search.Set> answer)
            {
                var res = await GetSetAsync(mss, cancellationToken, handleSearchSetErrors: true);
                answer?.Invoke(res.result, res.set);
            }

            /// <summary>
            /// Callback form with handling disabled. The set's own proto set is returned without
            /// resolving or checking its references.
            /// </summary>
            public async Task RequestGetSetUnhandled(MarkerSearchSet mss, CancellationToken cancellationToken, Action<ResultInfo, ralveto.Project.Props5.Search.Set> answer)
            {
                var res = await GetSetAsync(mss, cancellationToken, handleSearchSetErrors: false);
                answer?.Invoke(res.result, res.set);
            }
            #endregion

            #region cloud
            /// <summary>
            /// Is projects collection for cloud synchronized active
            /// </summary>
            /// <returns></returns>
            private bool isCloudProject()
            {
                // Dereferences projectReference, so callers must already have checked that a
                // project is open.
                return THIS.projectReference.IsCloudProject();
            }

            /// <summary>
            /// Open and init MarkersAPI collection for Project
            /// </summary>
            protected internal void OpenProject()
            {
                // Resetting first keeps map.Add below from throwing on keys left over from a
                // previous project.
                CloseProject();

                // make searchset api
                var list_differ = THIS.cache.searchsets.GetAll();
                foreach (var ss in list_differ)
                {
                    list.Add(ss);
                    map.Add(ss.GUID, ss);
                }
                // refresh broken status
                RefreshSearchSetsBrokenStatus();
            }

            /// <summary>
            /// Close current collection
            /// </summary>
            protected internal void CloseProject()
            {
                list.Clear();
                map.Clear();
                syncList_execute = false;
                syncList_executed = false;
                cacheOpInExecSyncList = null;
                upload_op = null;
            }


            public bool IsSyncingList() { return syncList_execute; }


            public bool IsUploading() { return upload_op != null; }

            /// <summary>
            /// Flush operation of Markers API
            /// </summary>
            /// <param name="operation"></param>
            private void uploadStep(MarkerSearchSetOperation operation)
            {
                // The callback is ignored if a different project has been opened since the request
                // was sent.
                THIS.web.SearchSetsOperationExec(operation, (res, op) =>
                {
                    if (!object.Equals(THIS.projectReference, op.projectReference)) return;

                    // The in-flight markers are cleared whatever the result, so a later uploadStep
                    // can pick up the log again.
                    THIS.cache.searchsets.execute_request_id = 0;
                    upload_op = null;


                    // Ok, WrongParameters and AccessDenied finish the operation through
                    // endOperation and chain to the next logged one. Any other result stops the
                    // chain until uploadStep is called again.
                    if (res.res == Result.Ok || res.res == Result.WrongParameters || res.res == Result.AccessDenied)
                    {
                        endOperation(res, op);
                        uploadStep();
                    }
                });
            }

            private async void uploadStep()
            {
                // Nothing starts if marker operations are disabled, an upload is already running,
                // or a list sync is in progress. Only one operation is in flight at a time.
                if (!THIS.web.MarkerOperationEnabled()) return;
                if (upload_op != null || syncList_execute) return;
                upload_op = THIS.cache.searchsets.getLogFirst();
                if (upload_op == null) return;

                var operation = upload_op;
                // execute_request_id marks the operation's database request as being executed
                // until the server answer or a failed storage upload clears it.
                THIS.cache.searchsets.execute_request_id = operation.db_request_id;
                operation.projectReference = THIS.projectReference;
                operation.projectUUID = THIS.project.Params.uuid;

                // Storage bodies that are logged but not yet uploaded are sent first. After each
                // await the project is rechecked, and the method quietly stops if it changed.
                foreach (var mss in operation.in_sets)
                {
                    if (mss.dbBodyLog != null && mss.dbBodyLog.storages_uploaded == false && mss.dbBodyLog.storages != null)
                    {
                        var resUpload = await THIS.web.UploadProjectStorageAsync(THIS.project, mss.name_storages, mss.dbBodyLog.storages);
                        if (!object.Equals(THIS.projectReference, operation.projectReference)) return;
                        // A failed storage upload resets the in-flight state and stops without
                        // sending the operation. It is not retried until uploadStep runs again.
                        if (!resUpload.IsOk)
                        {
                            THIS.cache.searchsets.execute_request_id = 0;
                            upload_op = null;
                            return;
                        }
                    }
                }
                uploadStep(operation);
            }

            private void tryStartUpload()
            {
                // Local projects keep their changes in the local cache only and never upload.
                if (isCloudProject()) uploadStep();
            }
            #endregion

            #region sync
            /// <summary>
            /// Handle connection event
            /// </summary>
            protected internal void OnConnectionEstablished()
            {
                // A reconnect is ignored while a sync is running, and also when SyncList has never
                // run, in which case the detached state is kept.
                if (syncList_execute) return;
                // original state is a detach, keep detach
                if (!syncList_executed) return;
                SyncList(null);
            }


            /// <summary>
            /// Handle result event
            /// </summary>
            /// <param name="res"></param>
            /// <param name="answer"></param>
            private void doSyncListEvent(ResultInfo res, Action<ResultInfo> answer)
            {
                // The caller's callback is optional. Its exceptions are logged so they cannot
                // break the sync state handling around it.
                if (answer != null)
                {
                    try { answer(res); }
                    catch (Exception ex)
                    {
                        Log.Write("{0}", ex.ToString());
                    }
                }
            }

            /// <summary>
            /// Synchronize collections of database with server
            /// </summary>
            /// <param name="answer">Callback function of results</param>
            /// <param name="detach">When connection lost or unauthorized, API doesn't handle any changes and doesn't notify events. 
            /// You can detach it to not send any request on server and get empty result on pulling events.
            /// You can attach this option to continue handling.
            /// 'answer' is executing when detach=false.
            /// </param>
            public void SyncList(Action<ResultInfo> answer, bool detach = false)
            {
                // Captured by the response callback and built on the first successful response. It
                // then persists across every callback of this sync, so a GUID returned in any
                // response is removed from the deletion candidates.
                Dictionary<Guid, MarkerSearchSet> existMap = null;

                if (THIS.projectReference == null) return;

                // A second request during a running sync is answered at once with Conflict and
                // does not start a new request.
                if (syncList_execute)
                {
                    doSyncListEvent(new ResultInfo(Result.Conflict, null, null), answer);
                    return;
                }
                // Marked before the online check, so a sync that fails as offline is still retried
                // by OnConnectionEstablished.
                syncList_executed = true;
                var isOnline = (detach || GlobalConfig.IsDoNotDisturbMode) ? THIS.web.MarkerWebOperationEnabled() : THIS.web.MarkerOperationEnabled();
                if (isOnline == false)
                {
                    doSyncListEvent(new ResultInfo(Result.Offline, null, null), answer);
                    return;
                }

                // Local projects have nothing to pull, so the sync succeeds at once without a
                // server request.
                if (isCloudProject() == false)
                {
                    doSyncListEvent(ResultInfo.Ok, answer);
                    return;
                }

                var operation = new MarkerSearchSetOperation
                {
                    projectReference = THIS.projectReference,
                    projectUUID = THIS.project.Params.uuid,
                    code = MarkerSearchSetOperation.Code.GetAll,
                };
                syncList_execute = true;

                THIS.web.SearchSetsOperationExec(operation, (res, op) =>
                {
                    if (!object.Equals(THIS.projectReference, op.projectReference)) return;

                    // The server callback can fire several times for one sync. Only the one with
                    // sync_complete ends the in-flight state.
                    if (op.sync_complete) syncList_execute = false;

                    if (res.IsOk)
                    {
                        var cache = THIS.cache.searchsets;
                        if (existMap == null)
                        {
                            existMap = new Dictionary<Guid, MarkerSearchSet>(list.Count);
                            foreach (var loaded in list)
                            {
                                // Sets with a pending local Add in the operation log are left out.
                                // They are not yet on the server, so their absence from the server
                                // answer must not delete them.
                                if (cache.existLog(loaded.guid, MarkerSearchSetOperation.Code.Add, true) == false) existMap.Add(loaded.GUID, loaded);
                            }
                        }

                        if (op.out_sets != null)
                        {
                            // edit operations
                            foreach (var synced in op.out_sets)
                            {
                                // Every GUID the server returns is no longer a deletion candidate.
                                // endAdd then adds the unknown sets and treats the known ones as
                                // edits.
                                if (existMap.ContainsKey(synced.GUID)) existMap.Remove(synced.GUID);
                            }
                            endAdd(op.out_sets);
                        }

                        if (op.sync_complete)
                        {
                            // On the final callback, the sets still in existMap are the ones the
                            // server did not return, so they are removed locally.
                            if (existMap.Count > 0)
                            {
                                var delete = new List<MarkerSearchSet>();
                                foreach (var item in existMap) delete.Add(item.Value);
                                endDelete(delete);
                            }
                            if (cacheOpInExecSyncList != null)
                            {
                                foreach (var item in cacheOpInExecSyncList) endOperation(ResultInfo.Ok, item);
                            }
                        }
                    }

                    // Runs on the final callback even when the result is an error. It clears the
                    // cached operations, raises OnSynced, answers the caller and resumes
                    // uploading, which syncList_execute had been blocking.
                    if (op.sync_complete)
                    {
                        cacheOpInExecSyncList = null;
                        sendSynced();
                        doSyncListEvent(res, answer);
                        uploadStep();
                    }
                });
            }
            #endregion

            /// <summary>
            /// Check permissions for action with a list of MarkerSearchSet objects
            /// </summary>
            /// <returns>Result status and description</returns>
            private ResultInfo checkPermision(List<MarkerSearchSet> sets, MarkerSearchSet set, bool isDelete = false)
            {
                // check home.. find root home folder
                MarkerSearchSet home = set;
                // Walks up to 100 parents to find the root folder. Each parent is looked up first
                // in the loaded map and then in the batch being checked, so a new folder and its
                // children can be added together.
                for (int i = 0; i < 100; i++)
                {
                    if (home.ParentGUID == Guid.Empty)
                    {
                        break; // is root 
                    }
                    // select home folder
                    MarkerSearchSet m_home = GetLoaded(home.ParentGUID);
                    // try search in new list if incrediblely change in operation
                    if (m_home == null) m_home = sets.FirstOrDefault(s => s.GUID == home.ParentGUID);
                    home = m_home;
                    if (home == null) // not found in internal collection
                    {
                        // For deletes, a missing ancestor is not an error. For any other action it
                        // gives WrongParameters.
                        if (isDelete) return ResultInfo.Ok;
                        return new ResultInfo(Result.WrongParameters, "Root folder not found", null);
                    }
                }
                // A local project may not put sets under a root folder shared with Everyone.
                if (isCloudProject() == false)
                {
                    // local project
                    if (home.share == MarkerSearchSet.ShareEnum.Everyone)
                    {
                        return new ResultInfo(Result.AccessDenied, null, null);
                    }
                }
                else
                {
                    // In a cloud project, a user without the ManageSearchSets permission is denied
                    // when either the root as given or its stored database copy is shared with
                    // Everyone. This covers an edit that changes a folder's share.
                    if (THIS.cache.IsEnable(null, Marker.OP.ManageSearchSets, false, false) == false)
                    {
                        if (home.share == MarkerSearchSet.ShareEnum.Everyone) // target folder is shared
                        {
                            return new ResultInfo(Result.AccessDenied, null, null);
                        }
                        var home_db = THIS.cache.searchsets.Get(home.GUID);
                        if (home_db != null && home_db.share == MarkerSearchSet.ShareEnum.Everyone) // sugested update folder is shared
                        {
                            return new ResultInfo(Result.AccessDenied, null, null);
                        }
                    }
                }

                return ResultInfo.Ok;
            }

            /// <summary>
            /// Checks each set in turn and returns the first failure. An empty list passes.
            /// </summary>
            private ResultInfo checkPermision(List<MarkerSearchSet> sets, bool isDelete = false)
            {
                foreach (var set in sets)
                {
                    var res = checkPermision(sets, set, isDelete);
                    if (res.IsOk == false) return res;
                }

                return ResultInfo.Ok;
            }

            #region changes
            /// <summary>
            /// Refresh error status for internal collection of <see cref="MarkerSearchSet"/>.
            /// </summary>
            /// <param name="result">List of changed sets</param>
            /// <returns></returns>
            internal List<MarkerSearchSet> RefreshSearchSetsBrokenStatus(List<MarkerSearchSet> result = null)
            {
                // The public entry bumps quick_tick first, which invalidates every cached path
                // hash before the statuses are recomputed.
                quick_tick++;
                return refreshSearchSetsBrokenStatus(result);
            }

            private List<MarkerSearchSet> refreshSearchSetsBrokenStatus(List<MarkerSearchSet> result = null)
            {
                //check: broke links, and recurse link
                if (list == null) return null;
                // When the caller passes a list, changed sets are appended to it without
                // duplicates and that same list is returned. With no list passed, null means
                // nothing changed.
                bool addIfExist = result != null;
                foreach (var ss in list)
                {
                    if (IsStatusChanged(ss))
                    {
                        if (result == null) result = new List<MarkerSearchSet>();
                        if (!addIfExist || !result.Contains(ss)) result.Add(ss);
                    }
                }

                return result;
            }


            /// <summary>
            /// Check status has change
            /// </summary>
            /// <param name="set"></param>
            /// <param name="status"></param>
            /// <param name="statusPath"></param>
            private bool IsStatusChanged(MarkerSearchSet set, MarkerSearchSet.SearchSetStatus status, List<Guid> statusPath)
            {
                if (set.Status != status) return true;
                // Compares the old status and path with the recomputed ones. An empty new path and a
                // null path count as unchanged.
                if ((set.StatusPath == null || set.StatusPath.Count == 0) && statusPath == null) return false;
                if ((set.StatusPath == null || statusPath == null || set.StatusPath.Count != statusPath.Count)) return true;
                // Paths of equal length are compared element by element, so the same GUIDs in a
                // different order count as a change.
                for (int i = 0; i < statusPath.Count; i++)
                {
                    if (set.StatusPath[i] != statusPath[i]) return true;
                }
                return false;
            }

            /// <summary>
            /// Check status has change
            /// </summary>
            /// <param name="markerSearchSet"></param>
            private bool IsStatusChanged(MarkerSearchSet markerSearchSet)
            {
                // The old status and path are saved and the set is reset to Ok with no path.
                // IsLinkBroken then writes the new status for the first failing reference, and the
                // result compares the new status against the saved one.
                var status = markerSearchSet.Status;
                var statusPath = markerSearchSet.StatusPath;
                markerSearchSet.Status = MarkerSearchSet.SearchSetStatus.Ok;
                markerSearchSet.StatusPath = null;
                if (markerSearchSet.Refs == null || markerSearchSet.Refs.Count == 0)
                    return IsStatusChanged(markerSearchSet, status, statusPath);

                // The path starts with the set's own GUID, so a reference chain that leads back to
                // the set is reported as recursive.
                var currentPath = new List<Guid>() { markerSearchSet.GUID };
                foreach (var link in markerSearchSet.Refs)
                {
                    // Checking stops at the first reference that fails, so only one status and
                    // path are recorded per set.
                    if (IsLinkBroken(markerSearchSet, link, currentPath)) return IsStatusChanged(markerSearchSet, status, statusPath);
                }
                return IsStatusChanged(markerSearchSet, status, statusPath);
            }

            /// <summary>
            /// Helper for IsLinkBroken function
            /// </summary>
            /// <param name="mss"></param>
            /// <returns></returns>
            private MarkerSearchSet.ShareEnum RootShare(MarkerSearchSet mss)
            {
                // Climbs through the map by reassigning mss and returns the root folder's share. A
                // missing parent, or more than 100 levels, gives Personal.
                for (int i = 0; i < 100; i++)
                {
                    if (mss.ParentGUID == Guid.Empty)
                    {
                        return mss.share; // is root 
                    }
                    if (map.TryGetValue(mss.ParentGUID, out mss) == false)
                    {
                        return MarkerSearchSet.ShareEnum.Personal; // incredibly and unexpected
                    }
                }
                return MarkerSearchSet.ShareEnum.Personal;
            }

            /// <summary>
            /// Recursive search for broken link or recurse link
            /// </summary>
            /// <param name="markerSearchSet"></param>
            /// <param name="link"></param>
            /// <param name="currentPath"></param>
            private bool IsLinkBroken(MarkerSearchSet markerSearchSet, Guid link, List<Guid> currentPath)
            {
                // A link already on the current chain closes a cycle. The status path records the
                // chain up to that point.
                if (currentPath.Contains(link))
                {
                    // FIND A  RECURSE LINK
                    setStatus(MarkerSearchSet.SearchSetStatus.RecursiveLink);
                    return true;
                }

                if (map.ContainsKey(link) == false)
                {
                    // FIND A  BROKEN LINK

                    // quick cache for speed optimization.
                    if (markerSearchSet.StatusBrokenLink == null || markerSearchSet.StatusBrokenLink.GUID != link)
                    {
                        markerSearchSet.StatusBrokenLink = null;
                        var last_ss = map[currentPath.Last()];
                        SearchProto.Set.Token tok_bl;
                        var proto_set = THIS.cache.searchsets.GetProtoSet(last_ss, false);
                        tok_bl = proto_set?.expression?.FirstOrDefault(c => c.condition?.set_cond?.set_ref != null &&
                                                                             new ralveto.Project.Props5.Search.SetRef(c.condition.set_cond.set_ref).GUID == link);
                        if (tok_bl != null) markerSearchSet.StatusBrokenLink = new ralveto.Project.Props5.Search.SetRef(tok_bl.condition.set_cond.set_ref);
                    }

                    setStatus(MarkerSearchSet.SearchSetStatus.BrokenLink);
                    return true;
                }

                // A set whose root is shared with Everyone may not depend on a set whose root is
                // personal. The source side is always the starting set, even deep in the chain.
                if (RootShare(markerSearchSet) == MarkerSearchSet.ShareEnum.Everyone && RootShare(map[link]) == MarkerSearchSet.ShareEnum.Personal)
                {
                    setStatus(MarkerSearchSet.SearchSetStatus.LinkFromSharedToPersonal);
                    return true;
                }

                // A target with no references ends this branch as healthy.
                if (map.TryGetValue(link, out var link_ss) == false || link_ss.Refs == null) return false;

                // Depth-first search: the link is pushed, its references are checked, and it is
                // popped after the loop when none of them fail.
                currentPath.Add(link);
                foreach (var next_link in link_ss.Refs)
                {
                    if (IsLinkBroken(markerSearchSet, next_link, currentPath)) return true;
                }
                currentPath.Remove(link);
                return false;

                // setStatus copies currentPath, so later pushes and pops do not change the stored
                // path.
                void setStatus(MarkerSearchSet.SearchSetStatus status)
                {
                    markerSearchSet.Status = status;
                    markerSearchSet.StatusPath = new List<Guid>(currentPath);
                }
            }
            #endregion

            #region edit
            /// <summary>
            /// Add nodes 
            /// </summary>
            /// <param name="_sets">List of <see cref="MarkerSearchSet"/></param>
            /// <returns></returns>
            public ResultInfo Add(List<MarkerSearchSet> _sets)
            {
                ResultInfo res;
                // The local list shadows the field, which is reached as this.list below.
                List<MarkerSearchSet> list, refresh_statuses;
                List<MarkerSearchSet> recheck;

                // check params
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                    return new ResultInfo(Result.WrongParameters, null, null);

                // check permission
                res = checkPermision(_sets);
                if (res.IsOk == false) return res;

                list = new List<MarkerSearchSet>(_sets.Count);
                recheck = new List<MarkerSearchSet>();
                // filter to local the guid already exist elements in collection
                foreach (var set in _sets)
                {
                    // Sets with an empty GUID, sets already loaded, and repeats within the batch
                    // are skipped silently. A Node without a proto set rejects the whole call
                    // before anything is stored.
                    if (set.GUID == Guid.Empty) { /*do nothing */ }
                    else if (map.ContainsKey(set.GUID)) { /*do nothing */ } // is already in collection
                    else if (recheck.Find(pr => pr.GUID == set.GUID) != null) { /*do nothing */ } // is already in local collection
                    else if (set.Role == MarkerSearchSet.NodeRole.Node && set.proto_set == null)
                    {
                        return new ResultInfo(Result.WrongParameters, null, null);
                    }
                    else
                    {
                        recheck.Add(set);
                        list.Add(set);
                    }
                }
                // When every input was skipped, NoChanges is returned and nothing is stored.
                if (list.Count == 0) return new ResultInfo(Result.NoChanges, null, null);

                // prepare
                list.ForEach(x => x.UpdateRefs());
                // local base
                res = THIS.cache.searchsets.Add(list);
                // If the cache write fails, the in-memory collections stay untouched.
                if (res.IsOk == false) return res;

                // cache
                foreach (var x in list)
                {
                    map.Add(x.GUID, x);
                    this.list.Add(x);
                }

                // Bumps quick_tick and rechecks every set, since a new set can repair or break
                // links held by existing ones.
                refresh_statuses = RefreshSearchSetsBrokenStatus();
                
                // Add is raised before Edit, so subscribers know about the new sets before
                // statuses that refer to them change.
                sendEvent(MarkerSearchSetOperation.Code.Add, list);
                if (refresh_statuses != null) sendEvent(MarkerSearchSetOperation.Code.Edit, refresh_statuses);

                THIS.AppearSets.RefreshLinkFoundStatus(null, true);

                // Cloud projects start sending the logged Add right away. Local projects stop
                // here.
                tryStartUpload();

                return ResultInfo.Ok;
            }

            private void endAdd(List<MarkerSearchSet> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0) return;

                List<MarkerSearchSet> list_add = null;
                List<MarkerSearchSet> list_edit = null;
                foreach (var mss_cloud in out_sets)
                {
                    // An unknown server set is added unless a local Delete for it is still
                    // pending, so a local deletion is not undone by the sync.
                    if (map.ContainsKey(mss_cloud.GUID) == false)
                    {
                        if (THIS.cache.searchsets.existLog(mss_cloud.guid, MarkerSearchSetOperation.Code.Delete, false) == false)
                        {
                            if (list_add == null) list_add = new List<MarkerSearchSet>(out_sets.Count);
                            list_add.Add(mss_cloud);
                        }
                    }
                    else if (mss_cloud.GUID != Guid.Empty)
                    {
                        if (list_edit == null) list_edit = new List<MarkerSearchSet>(out_sets.Count);
                        list_edit.Add(mss_cloud);
                    }
                }
                if (list_add != null || list_edit != null)
                {
                    // quick_tick is bumped once for the whole batch, invalidating cached paths
                    // before the statuses are recomputed.
                    quick_tick++;
                    if (list_add != null)
                    {
                        foreach (var set in list_add)
                        {
                            map.Add(set.GUID, set);
                            list.Add(set);
                            set.UpdateRefs();
                            // Each server set is registered in memory and then marked as added in
                            // the cache, so it is not treated as a pending local change.
                            THIS.cache.searchsets.EndAdd(set);
                        }

                        var refresh_statuses = refreshSearchSetsBrokenStatus(null);

                        sendEvent(MarkerSearchSetOperation.Code.Add, list_add);
                        if (refresh_statuses != null) sendEvent(MarkerSearchSetOperation.Code.Edit, refresh_statuses);
                    }
                    if (list_edit != null)
                    {
                        var changed_sets = _endChanged(list_edit);
                        if (changed_sets != null)
                        {
                            // Status changes are merged into changed_sets without duplicates, so a
                            // single Edit event covers both content and status changes.
                            refreshSearchSetsBrokenStatus(changed_sets);
                            sendEvent(MarkerSearchSetOperation.Code.Edit, changed_sets);
                        }
                    }
                    THIS.AppearSets.RefreshLinkFoundStatus(null, true);
                }
            }
            #endregion
        }
        #endregion
    }
}
