/*
 * Keeps the open project's presets in memory, mirrors local add, change and delete requests into
 * THIS.cache.presets, and for cloud projects uploads the logged operations one at a time through
 * the web layer. SyncList fetches the full server list, possibly in several batches, then adds,
 * merges and removes presets so the local set matches it, and replays remote operations that
 * arrived meanwhile. Server answers and pushed remote operations both end in endOperation, which
 * removes the operation from the cache and dispatches to endAdd, endChange or endDelete. The
 * syncList_execute flag and upload_op keep a sync and an upload from running together, and
 * listeners are told through OnAdded, OnChanged, OnDeleted and OnSynced.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using amazon.lib;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// Класс-оболочка для обеспечения доступа к функциям API связанным с пресетами
        /// </summary>
        public partial class PresetsAPI
        {
            /// <summary>
            /// Owning MarkerAPI, giving access to the project reference, the cache, the web layer
            /// and the events switch.
            /// </summary>
            MarkerAPI THIS;

            #region Command sqeues
            //Группа методов работающая с последовательностями комманд

            /// <summary>
            /// true - запрос на синхронизацию выполняется
            /// </summary>
            bool syncList_execute = false;
            /// <summary>
            /// Set once SyncList gets past its conflict check, even if it then stops as offline;
            /// OnConnectionEstablished only resyncs when this is set.
            /// </summary>
            bool syncList_executed = false;
            /// <summary>
            /// Список локальных операций, которые были запущены во время выполнения запроса синхронизации. После выполнения синхронизации
            /// они применяются повторно для гарантии целостности изменений
            /// </summary>
            List<MarkerPresetOperation> cacheOpInExecSyncList = null;
            #endregion

            #region Command upload
            //Группа методов работающая с последовательностями комманд

            /// <summary>
            /// Комманда выгрузки на данный момент выполняемая из очереди
            /// </summary>
            MarkerPresetOperation upload_op = null;

            #endregion

            /// <summary>
            /// Raised when a sync's last batch arrives, whether or not it succeeded.
            /// </summary>
            public event Action OnSynced;

            /// <summary>
            /// OnAdded, OnDeleted and OnChanged receive the affected presets; sendEvent picks which
            /// one is raised.
            /// </summary>
            public event Action<List<MarkerPreset>> OnAdded;

            public event Action<List<MarkerPreset>> OnDeleted;

            public event Action<List<MarkerPreset>> OnChanged;

            /// <summary>
            /// Nothing is raised while THIS.enable_events is off, and a handler's exception is
            /// logged instead of rethrown.
            /// </summary>
            private void sendSynced()
            {
                if (!THIS.enable_events || OnSynced == null) return;

                try { OnSynced(); }
                catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
            }

            /// <summary>
            /// Chooses the event by code: Edit goes to OnChanged, Delete to OnDeleted and any other
            /// code to OnAdded; handler exceptions are logged, not rethrown.
            /// </summary>
            private void sendEvent(MarkerPresetOperation.Code code, List<MarkerPreset> list)
            {
                Action<List<MarkerPreset>> eventObj = OnAdded;

                if (code == MarkerPresetOperation.Code.Edit) eventObj = OnChanged;
                else if (code == MarkerPresetOperation.Code.Delete) eventObj = OnDeleted;

                if (!THIS.enable_events || eventObj == null) return;

                try { eventObj(list); }
                catch (Exception ex) { amazon.lib.Log.Write("{0}", ex.ToString()); }
            }

            /// <summary>
            /// Returns null when no project is open or the GUID is not loaded.
            /// </summary>
            public MarkerPreset GetLoaded(Guid GUID)
            {
                if (THIS.projectReference == null) return null;
                MarkerPreset result = null;
                map.TryGetValue(GUID, out result);
                return result;
            }

            /// <summary>
            /// Gives a new list with the loaded presets in their current order, empty when no
            /// project is open, so callers can change it without touching the internal list.
            /// </summary>
            public void GetAllLoaded(out List<MarkerPreset> result)
            {
                if (THIS.projectReference == null)
                {
                    result = new List<MarkerPreset>();
                    return;
                }

                result = new List<MarkerPreset>(list);
            }

            /// <summary>
            /// Starts from a cleared state and fills list and map from the cache's stored presets,
            /// each wrapped in a new MarkerPreset so the collections do not hold the objects the
            /// cache returned.
            /// </summary>
            protected internal void OpenProject()
            {
                CloseProject();

                //загружаем из кэша последнее состояние

                MarkerAPI.Cache.Presets cache = THIS.cache.presets;

                List<MarkerPreset> head = cache.GetAll();

                foreach (MarkerPreset preset in head)
                {
                    MarkerPreset o = new MarkerPreset(preset);
                    list.Add(o);
                    map.Add(o.GUID, o);
                }
            }

            /// <summary>
            /// Clears the loaded presets and all sync and upload state; an answer still in flight
            /// for the old project is dropped by its projectReference check.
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

            #region COMMANDS SEQUENCE

            /// <summary>
            /// true - синхронизация в процессе выполнения
            /// </summary>
            public bool IsSyncingList()
            {
                return syncList_execute;
            }

            /// <summary>
            /// True while an operation sent by uploadStep is waiting for its answer.
            /// </summary>
            public bool IsUploading()
            {
                return (upload_op != null);
            }

            /// <summary>
            /// Sends the first logged operation and, when the result allows it, removes it and
            /// calls itself for the next one. Nothing starts while the marker operation is
            /// disabled, while an upload is running or during a sync.
            /// </summary>
            private void uploadStep()
            {
                if (!THIS.web.MarkerOperationEnabled())
                {
                    return;
                }

                if (upload_op != null || syncList_execute)
                {
                    return;
                }

                upload_op = THIS.cache.presets.getLogFirst();

                if (upload_op == null) //очередь опустела, заканчиваем
                {
                    return;
                }

                MarkerPresetOperation op = upload_op;
                // execute_request_id holds the db_request_id of the entry in flight and is reset
                // to 0 when the answer arrives.
                THIS.cache.presets.execute_request_id = op.db_request_id;

                op.projectReference = THIS.projectReference;

                THIS.web.PresetsOperationExec(op, (res, op2) =>
                {
                    if (!object.Equals(THIS.projectReference, op2.projectReference)) return;

                    THIS.cache.presets.execute_request_id = 0;
                    upload_op = null;

                    // Any result other than the default Result value, WrongParameters or
                    // AccessDenied stops the queue and leaves the operation logged for a later
                    // uploadStep; those three remove it and move on to the next entry.
                    if (res.res != default(Result) && res.res != Result.WrongParameters && res.res != Result.AccessDenied)
                    {
                        //останавливаем обработку очереди
                    }
                    else
                    {
                        //удаляем операцию из очереди
                        endOperation(res, op2);

                        //выполняем следующую комманду
                        uploadStep();
                    }
                });
            }

            /// <summary>
            /// Uploading happens only for cloud projects; callers have already checked that a
            /// project is open.
            /// </summary>
            private void tryStartUpload()
            {
                if (THIS.projectReference.IsCloudProject())
                    uploadStep();
            }

            /// <summary>
            /// Resyncs after a reconnect only if a sync was requested before and none is running
            /// now.
            /// </summary>
            protected internal void OnConnectionEstablished()
            {
                if (syncList_execute || !syncList_executed) return;

                SyncList(null, false);
            }

            /// <summary>
            /// Calls answer when one is given, logging rather than rethrowing any exception it
            /// raises.
            /// </summary>
            private void doSyncListEvent(ResultInfo res, Action<ResultInfo> answer)
            {
                if (answer != null)
                {
                    try
                    {
                        answer(res);
                    }
                    catch (Exception ex)
                    {
                        amazon.lib.Log.Write("{0}", ex.ToString());
                    }
                }
            }

            /// <summary>
            /// Fetches the server's preset list and reconciles the local set with it. answer gets
            /// Conflict if a sync is already running, Offline when the web layer is unavailable, Ok
            /// at once for a non-cloud project, and otherwise the server's result once the last
            /// batch arrives.
            /// </summary>
            public void SyncList(Action<ResultInfo> answer, bool detach = false)
            {
                if (THIS.projectReference == null)
                {
                    return;
                }

                if (syncList_execute) //false запрос еще не выполнялся
                {
                    doSyncListEvent(new ResultInfo(Result.Conflict), answer);
                    return;
                }
                syncList_executed = true;

                // With detach or the global do-not-disturb mode on, availability is checked with
                // MarkerWebOperationEnabled, otherwise with MarkerOperationEnabled.
                bool isWorkMode = (detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode) ? THIS.web.MarkerWebOperationEnabled() : THIS.web.MarkerOperationEnabled();
                if (!isWorkMode)
                {
                    doSyncListEvent(new ResultInfo(Result.Offline), answer);
                    return;
                }

                if (!THIS.projectReference.IsCloudProject())
                {
                    doSyncListEvent(ResultInfo.Ok, answer);
                    return;
                }

                var op = new MarkerPresetOperation()
                {
                    projectReference = THIS.projectReference,
                    code = MarkerPresetOperation.Code.GetAll
                };

                // Set before the request so uploadStep and incoming remote operations wait until
                // the final batch clears it.
                syncList_execute = true;

                // Both are captured by the callback and carry state across the batches of this
                // request.
                Dictionary<Guid, MarkerPreset> existMap = null;
                List<MarkerPreset> addedList = null;

                THIS.web.PresetsOperationExec(op, (res, op2) =>
                {
                    if (!object.Equals(THIS.projectReference, op2.projectReference)) return;

                    // The flag is cleared before the last batch is processed, so endOperation
                    // calls made during the replay see no sync running.
                    if (op2.sync_complete) syncList_execute = false;

                    if (res.IsOk)
                    {
                        MarkerAPI.Cache.Presets cache = THIS.cache.presets;

                        // Built once, on the first successful batch, from all loaded presets
                        // except those the cache still logs as Add, so local additions not yet on
                        // the server are not treated as deleted there.
                        if (existMap == null)
                        {
                            existMap = new Dictionary<Guid, MarkerPreset>(list.Count);
                            foreach (MarkerPreset preset in this.list)
                            {
                                if (!cache.existLog(preset.GUID, MarkerPresetOperation.Code.Add, true))
                                    existMap.Add(preset.GUID, preset);
                            }
                        }

                        // Each batch removes the GUIDs it returned from existMap and appends its
                        // presets to addedList.
                        if (op2.out_presets != null)
                        {
                            foreach (MarkerPreset preset in op2.out_presets)
                            {
                                if (existMap.ContainsKey(preset.GUID)) existMap.Remove(preset.GUID);
                            }

                            if (addedList == null) addedList = new List<MarkerPreset>();
                            addedList.AddRange(op2.out_presets);
                        }

                        // Example: loaded A, B and C with C's Add still logged gives existMap {A,
                        // B}; batches returning A and then D leave existMap {B} and addedList [A,
                        // D], so endAdd merges A and adds D, and endDelete removes B.
                        if (op2.sync_complete)
                        {
                            if (addedList != null) endAdd(addedList);

                            if (existMap.Count > 0)
                            {
                                var deletedList = new List<MarkerPreset>();

                                foreach (KeyValuePair<Guid, MarkerPreset> pair in existMap)
                                {
                                    deletedList.Add(pair.Value);
                                }

                                endDelete(deletedList);
                            }

                            //Повторно выполняем операции по модификации выгруженные во время выполнения запроса синхронизации
                            if (this.cacheOpInExecSyncList != null)
                            {
                                // Remote operations held back during the sync are applied now, on
                                // top of the server's list.
                                foreach (var op3 in cacheOpInExecSyncList)
                                {
                                    endOperation(ResultInfo.Ok, op3);
                                }
                            }
                        }
                    }

                    // Done on the last batch whatever its result: held operations are dropped,
                    // OnSynced and answer are called, and the upload queue is resumed.
                    if (op2.sync_complete)
                    {
                        this.cacheOpInExecSyncList = null;

                        sendSynced();
                        doSyncListEvent(res, answer);

                        //Выполняем выгрузку данных модификации пресетов
                        uploadStep();
                    }
                });

                return;
            }

            #endregion COMMANDS SEQUENCE


            #region ADD

            /// <summary>
            /// Adds new presets; on a cloud project the ManageIssuePreset permission is required
            /// for the whole batch. Presets with an empty or already loaded GUID, a GUID repeated
            /// in the batch, or a Node role with an empty StampAbbr or one taken by an earlier Node
            /// in the batch are skipped.
            /// </summary>
            public bool Add(List<MarkerPreset> _presets)
            {
                if (THIS.projectReference == null || _presets == null || _presets.Count == 0)
                {
                    return false;
                }

                if (THIS.projectReference.IsCloudProject() && !THIS.cache.IsEnable(null, Marker.OP.ManageIssuePreset))
                {
                    return false;
                }

                var out_presets = new List<MarkerPreset>(_presets.Count);

                var nList = new List<MarkerPreset>();

                foreach (MarkerPreset preset in _presets)
                {
                    if (preset.GUID == Guid.Empty) continue;

                    if (map.ContainsKey(preset.GUID)) continue;

                    if (nList.Find(pr => pr.GUID == preset.GUID) != null) continue;

                    // The StampAbbr check here looks only at presets accepted earlier in this
                    // batch.
                    if (preset.Role == MarkerPreset.NodeRole.Node) //мягкая проверка допустимости
                    {
                        if (nList.Find(pr => pr.Role == MarkerPreset.NodeRole.Node && pr.StampAbbr == preset.StampAbbr) != null)
                        {
                            continue;
                        }

                        if (String.IsNullOrEmpty(preset.StampAbbr))
                        {
                            continue;
                        }
                    }

                    nList.Add(preset);
                    out_presets.Add(preset);
                }

                if (out_presets.Count == 0) return false;

                // The cache gets the accepted presets first; map and list then hold the same
                // instances.
                THIS.cache.presets.Add(out_presets);

                foreach (var preset in out_presets)
                {
                    map.Add(preset.GUID, preset);
                    list.Add(preset);
                }

                sendEvent(MarkerPresetOperation.Code.Add, out_presets);

                tryStartUpload();

                return true;
            }

            /// <summary>
            /// Handles a confirmed Add and the full list gathered by SyncList. Unknown presets are
            /// added unless the cache still logs a Delete for them; known ones are merged and
            /// reported through OnChanged only when Merge returns a result.
            /// </summary>
            private void endAdd(List<MarkerPreset> out_presets)
            {
                if (out_presets == null || out_presets.Count == 0)
                {
                    return;
                }

                List<MarkerPreset> reAdd = null;
                List<MarkerPreset> childAddList = null;

                foreach (MarkerPreset preset in out_presets)
                {
                    if (!this.map.ContainsKey(preset.GUID))
                    {
                        if (THIS.cache.presets.existLog(preset.GUID, MarkerPresetOperation.Code.Delete, false)) continue;

                        if (reAdd == null) reAdd = new List<MarkerPreset>(out_presets.Count);
                        reAdd.Add(preset);
                    }
                    else
                    {
                        if (preset.GUID == Guid.Empty) continue;

                        if (childAddList == null) childAddList = new List<MarkerPreset>(out_presets.Count);
                        childAddList.Add(preset);
                    }
                }

                if (reAdd != null)
                {
                    foreach (MarkerPreset preset in reAdd)
                    {
                        map.Add(preset.GUID, preset);
                        list.Add(preset);
                        // The cache is given a new MarkerPreset built from the preset rather than
                        // the instance kept in map and list.
                        THIS.cache.presets.EndAdd(new MarkerPreset(preset));
                    }

                    sendEvent(MarkerPresetOperation.Code.Add, reAdd);
                }

                if (childAddList != null)
                {
                    var listChanged = _endChanged(childAddList);
                    if (listChanged != null) sendEvent(MarkerPresetOperation.Code.Edit, listChanged);
                }
            }


            #endregion


            #region CHANGE

            /// <summary>
            /// Changes loaded presets under the same permission rule as Add. A Node preset with an
            /// empty StampAbbr is skipped; one whose StampAbbr matches another Node preset in the
            /// loaded list or earlier in this batch is rejected and reset.
            /// </summary>
            public bool Change(List<MarkerPreset> _presets)
            {
                if (THIS.projectReference == null || _presets == null || _presets.Count == 0)
                {
                    return false;
                }

                if (THIS.projectReference.IsCloudProject() && !THIS.cache.IsEnable(null, Marker.OP.ManageIssuePreset))
                {
                    return false;
                }

                var out_presets = new List<MarkerPreset>(_presets.Count);

                var nList = new List<MarkerPreset>();
                List<MarkerPreset> nDublicateInPresets = new List<MarkerPreset>();

                foreach (MarkerPreset preset in _presets)
                {
                    if (preset.GUID == Guid.Empty) continue;

                    if (!this.map.ContainsKey(preset.GUID)) continue;

                    if (nList.Find(pr => pr.GUID == preset.GUID) != null) continue;

                    if (preset.Role == MarkerPreset.NodeRole.Node) //мягкая проверка допустимости
                    {
                        // The comparison leaves out the preset object itself, so a loaded instance
                        // passed back with its own StampAbbr does not clash with itself.
                        if (list.Find(pr => (preset != pr) && pr.Role == MarkerPreset.NodeRole.Node && pr.StampAbbr == preset.StampAbbr) != null)
                        {
                            nDublicateInPresets.Add(preset);
                            continue;
                        }
                        if (nList.Find(pr => (preset != pr) && pr.Role == MarkerPreset.NodeRole.Node && pr.StampAbbr == preset.StampAbbr) != null)
                        {
                            nDublicateInPresets.Add(preset);
                            continue;
                        }

                        if (String.IsNullOrEmpty(preset.StampAbbr))
                        {
                            continue;
                        }
                    }

                    nList.Add(preset);
                    out_presets.Add(preset);
                }
                // Rejected presets get their StampAbbr back from the cached version and OnChanged
                // is raised for them, even when nothing else in the batch is accepted.
                if (nDublicateInPresets.Count > 0)
                {
                    foreach (MarkerPreset p in nDublicateInPresets)
                    {
                        MarkerPreset old = THIS.cache.presets.Get(p.GUID);
                        if (old != null)
                            p.StampAbbr = old.stamp_abbr;
                    }

                    sendEvent(MarkerPresetOperation.Code.Edit, nDublicateInPresets);
                }

                if (out_presets.Count == 0) return false;

                // null from the cache means nothing changed: false is returned with no event and
                // no upload.
                var listChanged = THIS.cache.presets.Change(out_presets);

                if (listChanged == null) return false;

                sendEvent(MarkerPresetOperation.Code.Edit, listChanged);

                tryStartUpload();

                return true;
            }

            /// <summary>
            /// Handles a confirmed Edit: presets no longer loaded are ignored and the rest are
            /// merged.
            /// </summary>
            private void endChange(List<MarkerPreset> out_presets)
            {
                if (out_presets == null || out_presets.Count == 0)
                {
                    return;
                }

                var listConfirm = new List<MarkerPreset>(out_presets.Count);

                foreach (var p in out_presets)
                {
                    if (this.map.ContainsKey(p.GUID))
                    {
                        listConfirm.Add(p);
                        continue;
                    }
                }

                var listChanged = _endChanged(listConfirm);

                if (listChanged != null) sendEvent(MarkerPresetOperation.Code.Edit, listChanged);
            }

            /// <summary>
            /// Merges each preset into the loaded instance and collects what Merge returns,
            /// skipping null; returns null when nothing was collected. Each preset must be in map,
            /// or the indexer throws KeyNotFoundException.
            /// </summary>
            private List<MarkerPreset> _endChanged(List<MarkerPreset> list)
            {
                List<MarkerPreset> confirmed = null;

                foreach (MarkerPreset preset in list)
                {
                    MarkerPreset old = this.map[preset.GUID];

                    MarkerPreset op = THIS.cache.presets.Merge(preset, old);
                    if (op != null)
                    {
                        if (confirmed == null) confirmed = new List<MarkerPreset>(list.Count);
                        confirmed.Add(op);
                    }
                }

                return confirmed;
            }

            #endregion


            #region DELETE

            /// <summary>
            /// Deletes loaded presets under the same permission rule as Add; empty, unknown and
            /// repeated GUIDs are skipped.
            /// </summary>
            public bool Delete(List<MarkerPreset> _presets)
            {
                if (THIS.projectReference == null || _presets == null || _presets.Count == 0)
                {
                    return false;
                }

                if (THIS.projectReference.IsCloudProject() && !THIS.cache.IsEnable(null, Marker.OP.ManageIssuePreset))
                {
                    return false;
                }

                var out_presets = new List<MarkerPreset>(_presets.Count);

                var nList = new HashSet<Guid>();

                foreach (MarkerPreset preset in _presets)
                {
                    if (preset.GUID == Guid.Empty) continue;

                    if (nList.Contains(preset.GUID)) continue;

                    if (!map.ContainsKey(preset.GUID)) continue;

                    nList.Add(preset.GUID);
                    out_presets.Add(preset);
                }

                if (out_presets.Count == 0) return false;

                // The instance from map is removed from list, as list holds that instance and not
                // necessarily the caller's object.
                foreach (MarkerPreset preset in out_presets)
                {
                    MarkerPreset o = map[preset.GUID];
                    map.Remove(preset.GUID);
                    list.Remove(o);
                }

                THIS.cache.presets.Delete(out_presets);

                sendEvent(MarkerPresetOperation.Code.Delete, out_presets);

                tryStartUpload();

                return true;
            }

            /// <summary>
            /// Handles a confirmed Delete and the presets SyncList found missing on the server:
            /// only those still loaded are removed and reported, using the loaded instances.
            /// </summary>
            private void endDelete(List<MarkerPreset> out_presets)
            {
                if (out_presets == null || out_presets.Count == 0)
                {
                    return;
                }

                List<MarkerPreset> deleted = null;

                foreach (MarkerPreset preset in out_presets)
                {
                    if (this.map.ContainsKey(preset.GUID))
                    {
                        if (deleted == null) deleted = new List<MarkerPreset>(out_presets.Count);
                        deleted.Add(map[preset.GUID]);
                        continue;
                    }
                }

                if (deleted == null) return;

                foreach (var o in deleted)
                {
                    map.Remove(o.GUID);
                    list.Remove(o);
                    THIS.cache.presets.EndDelete(o);
                }

                sendEvent(MarkerPresetOperation.Code.Delete, deleted);
            }

            #endregion

            #region IMPORT

            /// <summary>
            /// Removes, in place, every Node preset without a StampAbbr. Matches are gathered first
            /// and removed in a second pass, because removing from a List&lt;T&gt; during foreach
            /// throws InvalidOperationException.
            /// </summary>
            private void importCheck(List<MarkerPreset> presets)
            {
                List<MarkerPreset> rem = null;

                foreach (var p in presets)
                {
                    if (p.Role == MarkerPreset.NodeRole.Node && String.IsNullOrEmpty(p.StampAbbr))
                    {
                        if (rem == null) rem = new List<MarkerPreset>();
                        rem.Add(p);
                    }
                }

                if (rem != null)
                {
                    foreach (var p in rem)
                        presets.Remove(p);
                }
            }

            #endregion

            #region UPLOAD

            /// <summary>
            /// Обрабатывает входящий запрос с сервера
            /// </summary>
            public void RemotePresetsOperation(MarkerPresetOperation.Code code, string sJsonPresets)
            {
                // Incoming operations are ignored with no project open or in read-only mode.
                if (THIS.projectReference == null || THIS.IsReadOnly()) return;

                MarkerPresetOperation op = new MarkerPresetOperation();
                op.projectReference = THIS.projectReference;
                op.code = code;

                // The payload is parsed with LitJson; ListFromJson reports entries it could not
                // read through exist_errors, which endOperation later uses to start a full resync.
                LitJson.JsonData jJsonPresets = LitJson.JsonMapper.ToObject(sJsonPresets);
                bool exist_errors;
                op.out_presets = MarkerPreset.ListFromJson(jJsonPresets, out exist_errors);
                op.exist_errors = exist_errors;

                // During a sync the operation is held and replayed after the last batch; otherwise
                // it is applied at once as a success.
                if (syncList_execute)
                {
                    if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<MarkerPresetOperation>();
                    cacheOpInExecSyncList.Add(op);
                }
                else
                {
                    endOperation(ResultInfo.Ok, op);
                }
            }

            private void endOperation(ResultInfo res, MarkerPresetOperation op)
            {
                // Results for a project other than the open one are ignored.
                if (!object.Equals(THIS.projectReference, op.projectReference)) return;

                // The cache drops the operation whatever the result; only a success updates the
                // loaded presets.
                THIS.cache.presets.RemoveOperation(res, op);

                if (res.IsOk)
                {
                    switch (op.code)
                    {
                        case MarkerPresetOperation.Code.Add:
                            endAdd(op.out_presets);
                            break;
                        case MarkerPresetOperation.Code.Edit:
                            endChange(op.out_presets);
                            break;
                        case MarkerPresetOperation.Code.Delete:
                            endDelete(op.out_presets);
                            break;
                    }

                    // Parse errors in a successful operation start a fresh SyncList unless one is
                    // already running.
                    if (op.exist_errors && !this.syncList_execute)
                    {
                        //рассинхронизация данных, пробуем вытянуть заново
                        SyncList(null, false);
                    }
                }
            }

            #endregion
        }
    }
}
