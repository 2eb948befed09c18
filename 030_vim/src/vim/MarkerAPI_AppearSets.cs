/*
 * Holds the appear sets loaded for one project and keeps them in step with the cache reached
 * through THIS.cache.appearsets. Local edits (Change, Delete, Reorder, SetHome) check their input,
 * have the cache apply the change, update list, map, orderMap or home_GUID, post an event and call
 * tryStartUpload. Results from elsewhere come in through RemoteAppearSetOperation, which builds an
 * AppearSetOperation and either queues it while a list sync is running or passes it to
 * endOperation, which hands it to an end* handler by operation code. Import and export move sets
 * and their order through a file. DownloadAllStoragesAsync walks the loaded sets and can ask the
 * caller to retry, skip or stop after each failed download.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace vim
{
    public partial class MarkerAPI
    {

        public partial class AppearSetsAPI
        {

            /// <summary>
            /// The owning MarkerAPI is kept in THIS, and every project, cache and read-only lookup
            /// in this class goes through it.
            /// </summary>
            protected internal AppearSetsAPI(MarkerAPI api) 
            {
                THIS = api;
            }

            /// <summary>
            /// list and map hold the same instances: every add puts a set into both and every
            /// delete takes it out of both. list keeps arrival order and is what
            /// DownloadAllStoragesAsync walks, while map gives lookup by GUID.
            /// </summary>
            private List<AppearSet> list = new List<AppearSet>();
            private Dictionary<Guid, AppearSet> map = new Dictionary<Guid, AppearSet>();
            /// <summary>
            /// Maps GUID to order position; endReorder replaces its whole content and Reorder sends
            /// it to the cache.
            /// </summary>
            private Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();
            /// <summary>
            /// Guid.Empty means no home set is chosen.
            /// </summary>
            private Guid home_GUID = Guid.Empty;


            // - add

            private void endAdd(List<AppearSet> out_sets)
            {
                // Applies an incoming Add result. A set whose GUID is not in map becomes an
                // addition unless existLog finds a Delete entry for its guid. A set already in map
                // is merged as an edit instead, so a repeated Add acts as an update.
                if (out_sets == null || out_sets.Count == 0) return;
                // Both lists stay null until something is found, so a null list later means there
                // is nothing of that kind to apply or report.
                List<AppearSet> added = null;
                List<AppearSet> modified = null;

                foreach(AppearSet set in out_sets)
                {
                    if(!map.ContainsKey(set.GUID))
                    {
                        if (!THIS.cache.appearsets.existLog(set.guid, AppearSetOperation.Code.Delete, false))
                        {
                            if (added == null) added = new List<AppearSet>(out_sets.Count);
                            added.Add(set);
                        }
                    }
                    else
                    {
                        // встречал включения set с пустым guid - пропускаем
                        if (set.GUID != Guid.Empty)
                        {
                            if (modified == null) modified = new List<AppearSet>(out_sets.Count);
                            modified.Add(set);
                        }
                    }                    
                }

                if (added != null) // попали на случай изменения с пустым AppearSet.GUID (проверка на null, тк при нулевом размере новый массив не создается)
                {
                    foreach (var s in added)
                    {
                        map.Add(s.GUID, s);
                        list.Add(s);

                        // Each new set is placed in map and list before the cache's EndAdd sees
                        // it. Link status is refreshed for the whole batch before the single Add
                        // event is posted.
                        THIS.cache.appearsets.EndAdd(s);
                    }
                    RefreshLinkFoundStatus(added, false);
                    postEvent(AppearSetOperation.Code.Add, added);
                }

                if (modified != null) // попали на случай изменения с пустым AppearSet.GUID (проверка на null, тк при нулевом размере новый массив не создается)
                {
                    // Only the sets that _endChanged returns from Merge are refreshed and
                    // reported; a null result means that nothing merged.
                    var modif = _endChanged(modified);
                    if (modif != null)
                    {
                        RefreshLinkFoundStatus(modif, false);
                        postEvent(AppearSetOperation.Code.Edit, modif);
                    }
                }
            }

            // - change

            public ResultInfo Change(List<AppearSet> _sets)
            {
                // Permission is checked before any filtering, so a refused call changes nothing
                // and posts nothing.
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0) return new ResultInfo(Result.WrongParameters);

                var resPermision = checkPermision(_sets);
                if (!resPermision.IsOk) return resPermision;

                // подготавливаем _sets - оставляем только объекты, которые существуют в THIS.list и уникальны в GUID
                var sets = new List<AppearSet>(_sets.Count);
                var uniqueGUIDs = new List<AppearSet>();
                // Keeps the first set for each GUID and drops sets with an empty GUID or a GUID
                // that is not loaded. Example: [A, B (not loaded), A, Empty] becomes [A].
                foreach (var a in _sets)
                {
                    // встречал включения set с пустым guid - пропускаем
                    if (a.GUID == Guid.Empty) continue;

                    // обновляем только загружанные данные
                    if (!map.ContainsKey(a.GUID)) continue;

                    // исключаем дубликаты
                    if (uniqueGUIDs.Find(pr => pr.GUID == a.GUID) != null) continue;
                    uniqueGUIDs.Add(a);
                    sets.Add(a);
                }
                if (sets.Count == 0) return new ResultInfo(Result.NoChanges);

                // The cache applies the change and returns the sets it changed. An empty return
                // gives NoChanges with no event and no upload.
                var out_sets = THIS.cache.appearsets.Change(sets);
                if (out_sets.Count == 0) return new ResultInfo(Result.NoChanges);

                RefreshLinkFoundStatus(out_sets, false);  // вызов для отработки изменения вида или имени перехода (только для этого туда сюда ссылки = due to opt-out behaviour). Данные actual.

                postEvent(AppearSetOperation.Code.Edit, out_sets);

                // An upload is tried only after a successful local change; Delete, Reorder and
                // SetHome do the same.
                tryStartUpload();

                return ResultInfo.Ok;
            }


            private void endChange(List<AppearSet> out_sets)
            {
                // Remote edits may name sets that are not loaded here. Those sets are left out,
                // because _endChanged reads map[GUID] directly and would throw
                // KeyNotFoundException for them.
                if (out_sets == null || out_sets.Count == 0) return;

                List<AppearSet> _out_sets = new List<AppearSet>(out_sets.Count);

                // операция редактирования представлений (изменения визуального образа, что бы это не значило) выполняются с другой стороны, и пришедший список представлений может содержать элементы не загруженные локально.
                foreach (AppearSet set in out_sets)
                {
                    if (!map.ContainsKey(set.GUID)) continue;

                    _out_sets.Add(set);
                }

                var modified = _endChanged(_out_sets);

                if (modified != null)
                {
                    RefreshLinkFoundStatus(modified, false);  // вызов для отработки изменения вида или имени перехода (только для этого туда сюда ссылки = due to opt-out behaviour). Данные actual.
                    postEvent(AppearSetOperation.Code.Edit, modified);
                }
            }

            private List<AppearSet> _endChanged(List<AppearSet> new_list)
            {
                // Precondition: every GUID in new_list is present in map. Merge receives the
                // incoming set and the stored one, and each non-null result is collected. The
                // method returns null rather than an empty list when nothing merged, and its
                // callers test for null.
                List<AppearSet> modified = null;

                foreach (AppearSet n_set in new_list)
                {
                    var set = THIS.cache.appearsets.Merge(n_set, map[n_set.GUID]);
                    if (set != null)
                    {
                        if (modified == null) modified = new List<AppearSet>(new_list.Count);
                        modified.Add(set);
                    }
                }

                return modified;
            }

            // - delete

            public ResultInfo Delete(List<AppearSet> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0) return new ResultInfo(Result.WrongParameters);

                var resPermision = checkPermision(_sets);
                if (!resPermision.IsOk) return resPermision;

                var sets = new List<AppearSet>(_sets.Count);
                // A HashSet removes duplicate GUIDs; as in Change, the first occurrence wins and
                // empty or unloaded GUIDs are skipped.
                var uniqueGUIDs = new HashSet<Guid>();
                foreach (var a in _sets)
                {
                    // встречал включения set с пустым guid - пропускаем
                    if (a.GUID == Guid.Empty) continue;

                    // удаляем только загружанные данные
                    if (!map.ContainsKey(a.GUID)) continue;

                    // исключаем дубликаты
                    if (uniqueGUIDs.Contains(a.GUID)) continue;
                    uniqueGUIDs.Add(a.GUID);
                    sets.Add(a);
                }
                if (sets.Count == 0) return new ResultInfo(Result.NoChanges);

                // The cache delete runs first, and map and list change only after it succeeds, so
                // a failed delete leaves local state as it was.
                var res = THIS.cache.appearsets.Delete(sets);
                if (!res.IsOk) return res;

                // based MarkersChanged.CanApply logic. (может рассинхронизация когда cache.appearsets.Delete вернул результат, но операцию отменили сразу до выполнения).

                foreach(var s in sets)
                {
                    // The stored instance taken from map is removed from list, not the caller's
                    // object, which may be a different instance carrying the same GUID.
                    var map_s = map[s.GUID];
                    map.Remove(s.GUID);
                    list.Remove(map_s);
                }

                // The Delete event carries the caller's filtered objects, not the stored
                // instances.
                postEvent(AppearSetOperation.Code.Delete, sets);

                tryStartUpload();

                return ResultInfo.Ok;
            }
            private void endDelete(List<AppearSet> out_sets)
            {
                // Applies an incoming Delete. GUIDs that are not loaded are ignored, and nothing
                // is posted when none match. Each matched stored instance leaves map and list
                // before the cache's EndDelete, and then one Delete event covers them all.
                if (out_sets == null || out_sets.Count == 0) return;

                List<AppearSet> deleted = null;

                foreach (AppearSet set in out_sets)
                {
                    if (map.ContainsKey(set.GUID))
                    {
                        if (deleted == null) deleted = new List<AppearSet>(out_sets.Count);
                        deleted.Add(map[set.GUID]);
                    }
                }

                if (deleted == null) return;

                foreach (var d in deleted)
                {
                    map.Remove(d.GUID);
                    list.Remove(d);

                    THIS.cache.appearsets.EndDelete(d);
                }

                postEvent(AppearSetOperation.Code.Delete, deleted);
            }

            // - set order

            public bool Reorder()
            {
                // Sends the current orderMap to the cache without changing it. The method returns
                // false when there is no project or the cache refuses; only success posts the
                // reorder event and tries an upload.
                if (THIS.projectReference == null) return false;

                if (!THIS.cache.appearsets.Reorder(orderMap)) return false;

                postEventReorder();

                tryStartUpload();

                return true;
            }
            private void endReorder(List<AppearSetOrder.Item> out_orders)
            {
                if (out_orders == null || out_orders.Count == 0) return;


                // Duplicate GUIDs keep their first order. Example: items (A,1), (A,5), (B,2) give
                // {A:1, B:2}.
                var sets_order = new Dictionary<Guid, int>(out_orders.Count);

                // защита от повторов
                foreach (AppearSetOrder.Item o in out_orders)
                    if (!sets_order.ContainsKey(o.GUID))
                        sets_order.Add(o.GUID, o.Order);

                // The cache must accept the order before orderMap is replaced; if it refuses, the
                // local order stays as it was and no event is posted.
                if (!THIS.cache.appearsets.EndReorder(sets_order)) return;

                orderMap.Clear();
                foreach (var p in sets_order)
                    orderMap.Add(p.Key, p.Value);

                postEventReorder();
            }

            // - set home

            public ResultInfo SetHome(Guid home)
            {
                if (THIS.projectReference == null) return new ResultInfo(Result.WrongParameters);

                // Asking for the current home returns NoChanges before any permission check.
                if (home == home_GUID) return new ResultInfo(Result.NoChanges);

                var resHome = checkPermisionHome();
                if (!resHome.IsOk) return resHome;

                // Guid.Empty clears the home and skips the loaded-set and sharing checks.
                if (home != Guid.Empty)
                {
                    var set = GetLoaded(home);
                    if (set == null) return new ResultInfo(Result.WrongParameters);

                    // для проектов в облаке точка входа безусловно должна быть открыта всем
                    if (isCloudProject())
                    {
                        // In a cloud project the home set must be shared with Everyone. The share
                        // is changed on the stored instance through Change, which also posts an
                        // Edit event and tries an upload; if Change fails, the old share is put
                        // back and its error is returned.
                        if (set.share != AppearSet.ShareEnum.Everyone)
                        {
                            var oldShare = set.share;

                            set.share = AppearSet.ShareEnum.Everyone;
                            var res2 = Change(new List<AppearSet>() { set });
                            if (!res2.IsOk)
                            {
                                set.share = oldShare;
                                return res2;
                            }
                        }
                    }
                }

                // home_GUID is stored and announced only after the cache accepts the new home.
                var resSetHome = THIS.cache.appearsets.SetHome(home);
                if (!resSetHome.IsOk) return resSetHome;


                home_GUID = home;

                postEventHome(home_GUID);

                tryStartUpload();

                return ResultInfo.Ok;
            }

            private void endHome(string home)
            {            
                // Runs when either the incoming home or the current home is non-empty, so a null
                // or empty home with no current home does nothing. The comparison is by text, and
                // Guid.ToString produces lowercase hyphenated form, so an incoming string in
                // another case or format counts as different. The new value is read back from the
                // cache with GetHomeGuid, not parsed from the string.
                if (string.IsNullOrEmpty(home) == false ||
                    home_GUID != Guid.Empty)
                {
                    if (home_GUID.ToString() != home)
                    {
                        THIS.cache.appearsets.EndHome(home);

                        home_GUID = THIS.cache.appearsets.GetHomeGuid();

                        postEventHome(home_GUID);
                    }
                }
            }



            // ==========================================================================

            public void RemoteAppearSetOperation(AppearSetOperation.Code code, string sJsonAttribs, string sJsonOrders, string home, bool exist_home)
            {
                // Remote operations are ignored when there is no project or the API is read-only.
                if (THIS.projectReference == null || THIS.IsReadOnly()) return;

                AppearSetOperation op = new AppearSetOperation();

                op.projectReference = THIS.projectReference;
                op.projectUUID = THIS.project.Params.uuid;
                op.code = code;

                // A parse failure is logged and the operation is still delivered with whatever
                // fields were filled before the exception, for example out_sets set but out_orders
                // still unset.
                try
                {
                    if (!string.IsNullOrEmpty(sJsonAttribs))
                        op.out_sets = AppearSet.ListFromJsonString(sJsonAttribs);

                    if (!string.IsNullOrEmpty(sJsonOrders))
                    {
                        // The orders argument is decoded with FromBase64String, not parsed as JSON
                        // text.
                        var order = AppearSetOrder.FromBase64String(sJsonOrders);
                        if (order != null)
                            op.out_orders = order.Items;
                    }

                    // exist_home separates "no home information" from "home cleared", since home
                    // itself may be empty.
                    if (exist_home)
                    {
                        op.exist_out_home_guid = true;
                        op.out_home_guid = home;
                    }
                }
                catch (Exception e)
                {
                    Log.Write (string.Format("RemoteAppearSetOperation: {0}, attribs:{1}, order:{2}", code, sJsonAttribs, sJsonOrders));
                    Log.Write(e.ToString());
                }

                // While syncList_execute is set, operations are queued in cacheOpInExecSyncList
                // instead of being applied; otherwise they are applied at once with an Ok result.
                if (syncList_execute)
                {
                    if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<AppearSetOperation>();
                    cacheOpInExecSyncList.Add(op);
                }
                else endOperation(ResultInfo.Ok, op);
            }

            private void endOperation(ResultInfo res, AppearSetOperation op)
            {
                // Results for a project reference other than the current one are dropped;
                // object.Equals also handles null on either side.
                if (!object.Equals(THIS.projectReference, op.projectReference)) return;

                // A non-zero db_request_id marks an operation tracked by the cache, and it is
                // removed there whether or not it succeeded; the remote operations built above
                // never set it.
                if (op.db_request_id != 0) THIS.cache.appearsets.RemoveOperation(res, op);

                if (res.IsOk)
                {
                    switch(op.code)
                    {
                        case AppearSetOperation.Code.Add   : endAdd(op.out_sets); break;
                        case AppearSetOperation.Code.Edit  :
                        // Visibility results are merged in the same way as edits.
                        case AppearSetOperation.Code.Visibility: endChange(op.out_sets); break;
                        case AppearSetOperation.Code.Delete: endDelete(op.out_sets); break;
                        case AppearSetOperation.Code.Reorder: endReorder(op.out_orders); break;
                        case AppearSetOperation.Code.Home   : endHome(op.out_home_guid); break;
                    }


                    // Reported errors trigger a full SyncList, but not while a sync is already
                    // running.
                    if (op.exist_errors && !syncList_execute)
                    {
                        Log.Write("AppearSet.endOperation exist errors, try sync");
                        this.SyncList(null, false);
                    }
                }
                else
                {
                    Log.Write(string.Format("AppearSet.endOperation {0} result: {1}", op.code, res.ToString()));
                }
            }


            // - import

            public ResultInfo Import (string filePath, out List<AppearSet> sets, out Dictionary<Guid, int> orderMap)
            {
                // Both out values are set to null first so that every return path leaves them
                // defined. orderMap stays null when the file holds no order items.
                sets = null;
                orderMap = null;
                try
                {
                    using (FileStream file = File.OpenRead(filePath))
                    {
                        AppearSetFile pfile = Cache.AppearSets.Load(file);

                        sets = pfile.Sets;
                        if (pfile.Order != null && pfile.Order.Items != null && pfile.Order.Items.Count > 0)
                        {
                            orderMap = new Dictionary<Guid, int>(pfile.Order.Items.Count);
                            foreach (var item in pfile.Order.Items)
                            {
                                // Empty and repeated GUIDs are skipped, so the first order for
                                // each GUID wins.
                                if (item.GUID == Guid.Empty || orderMap.ContainsKey(item.GUID)) continue;

                                orderMap.Add(item.GUID, item.Order);
                            }
                        }
                    }
                }
                catch (IOException ioe) 
                { 
                    // IOException maps to IOError and any other exception to UnexpectedError, with
                    // the exception attached.
                    return new ResultInfo(Result.IOError, ioe.Message, ioe);
                }
                catch (Exception e)
                {
                    return new ResultInfo(Result.UnexpectedError, e.Message, e);
                }

                return ResultInfo.Ok;
            }

            // - export

            async public Task<ResultInfo> ExportAsync(string filePath, List<AppearSet> _sets, Dictionary<Guid, int> orderMap, CancellationToken cancellationToken)
            {
                try
                {
                    using (FileStream file = File.Create(filePath))
                    {

                        AppearSetOrder presetsOrder = null;
                        // An order block is written only when orderMap has entries; otherwise
                        // Order is saved as null.
                        if (orderMap != null && orderMap.Count > 0)
                        {
                            presetsOrder = new AppearSetOrder() { Items = new List<AppearSetOrder.Item>(orderMap.Count) };

                            foreach (var item in orderMap)
                            {
                                presetsOrder.Items.Add(new AppearSetOrder.Item() { GUID = item.Key, Order = item.Value });
                            }
                        }


                        List<AppearSet> sets = new List<AppearSet>(_sets.Count);
                        foreach (var _set in _sets)
                        {
                            // Every set being exported must be loaded here; one unknown GUID stops
                            // the export with WrongParameters.
                            if (!map.ContainsKey(_set.GUID))
                            {
                                Log.Write("AppearSets.Export: set " + _set.guid + " not found, cancel export");
                                return new ResultInfo(Result.WrongParameters);
                            }

                            // The set is copied so that visual_operations can be attached without
                            // changing the caller's object.
                            AppearSet set = new AppearSet();
                            set.set(_set);

                            // Each set's visual operations are fetched with the cancellation
                            // token, and the first failure is returned as is.
                            var resSet = await GetVOAsync(_set, cancellationToken);
                            if (!resSet.Item1.IsOk) return resSet.Item1;

                            set.visual_operations = resSet.Item2;

                            sets.Add(set);
                        }

                        // The file content is written only after every set has been copied and
                        // filled.
                        AppearSetFile pfile = new AppearSetFile() { Sets = sets, Order = presetsOrder };
                        Cache.AppearSets.Save(file, pfile);
                    }
                }
                catch (IOException ioe)
                {
                    return new ResultInfo(Result.IOError, ioe.Message, ioe);
                }
                catch (Exception e)
                {
                    return new ResultInfo(Result.UnexpectedError, e.Message, e);
                }

                return ResultInfo.Ok;
            }

            async public void RequestExport(string filePath, List<AppearSet> sets, Dictionary<Guid, int> orderMap, CancellationToken cancellationToken, Action<ResultInfo> answer)
            {
                // A fire-and-forget wrapper: the result goes to answer, and an exception thrown by
                // answer is logged instead of escaping the async void method.
                var resResult = await ExportAsync(filePath, sets, orderMap, cancellationToken);

                if (answer != null)
                {
                    try
                    {
                        answer(resResult);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                    }
                }
            }

            // - download all storages

            async public Task<ResultInfo> DownloadAllStoragesAsync (Action<MarkerAPI, ResultInfo, Action<bool?>> requestSkip, ralveto.ProgressAsyncInterface progress)
            {
                // cancel_request and tcs_current are read and written only under tcs_access,
                // because the caller's answer and the cancel listener can run on other threads.
                bool cancel_request = false;
                object tcs_access = new object();
                TaskCompletionSource<bool?> tcs_current = null;
                // Turns the callback-style requestSkip into an awaitable task. Once cancellation
                // has been requested, it returns false at once without asking the caller;
                // otherwise it registers its TaskCompletionSource as the current one and waits for
                // the caller's answer.
                Func<ResultInfo, Task<bool?>> requestSkipAsync = (ResultInfo resInfo) =>
                {
                    var tcs = new TaskCompletionSource<bool?>();
                    lock(tcs_access)
                    {
                        if (cancel_request)                        
                        {
                            tcs.SetResult(false);
                            return tcs.Task;
                        }

                        tcs_current = tcs;
                    }

                    requestSkip(THIS, resInfo, (bool? skip) =>
                    {
                        lock(tcs_access)
                        {
                            // The answer is applied only if this request is still current, so an
                            // answer that comes after cancellation is ignored.
                            if (tcs_current == tcs)
                            {
                                tcs_current = null;
                                tcs.TrySetResult(skip);
                            }
                        }
                    });

                    return tcs.Task;
                };

                CancellationTokenSource cancellationTokenSource = null;
                if (progress != null)
                {
                    cancellationTokenSource = new CancellationTokenSource();
                    // Cancelling stops the running download through the token, marks the request
                    // cancelled and answers any pending skip question with false, so the loop can
                    // finish.
                    progress.AddCancelRequestListener(() => 
                    {
                        lock(tcs_access)
                        {
                            cancellationTokenSource.Cancel();
                            cancel_request = true;
                            if (tcs_current != null)
                            {
                                tcs_current.TrySetResult(false);
                                tcs_current = null;
                            }
                        }
                    });
                    progress.set(0);
                }

                ResultInfo result = ResultInfo.Ok;
                // Iterates a copy of the list, so sets added or removed during the awaits do not
                // break the enumeration.
                foreach (AppearSet mss in new List<AppearSet>(list))
                {
                    // Retries the same set while the caller answers null. An answer of true skips
                    // the set and keeps result Ok, and false stops with the download error.
                    // Without requestSkip, the first failure stops the loop. Example: fail, null,
                    // fail, true retries once and then moves on.
                    while (true)
                    {
                        ResultInfo resDownload = await THIS.cache.appearsets.DownloadStorage (THIS, mss, cancellationTokenSource?.Token ?? CancellationToken.None);
                        // Cancellation is checked after each download and reported as UserCancel
                        // even if that download succeeded.
                        if (progress != null && progress.isCancelRequest())
                        {
                            result = new ResultInfo(Result.UserCancel);
                            break;
                        }

                        if (!resDownload.IsOk)
                        {
                            if (requestSkip != null)
                            {
                                bool? skip = await requestSkipAsync(resDownload);
                                if (skip == false) 
                                {
                                    result = resDownload;
                                    break;
                                }
                                else if (skip == true) 
                                {
                                    break;
                                }
                            }
                            else
                            {
                                result = resDownload;
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (!result.IsOk)
                    {
                        break;
                    }
                }

                // The progress is completed and TaskEnded is set on every exit, including failure
                // and cancellation.
                if (progress != null)
                {
                    progress.set(1f);
                    progress.TaskEnded = true;
                }

                return result;
            }

            async public void RequestDownloadAllStorages(Action<MarkerAPI, ResultInfo, Action<bool?>> requestSkip, ralveto.ProgressAsyncInterface progress, Action<ResultInfo> answer)
            {
                // As with RequestExport, exceptions from answer are logged and do not escape the
                // async void method.
                var result = await DownloadAllStoragesAsync(requestSkip, progress);

                if (answer != null)
                {
                    try
                    {
                        answer(result);
                    }
                    catch (System.Exception e)
                    {
                        Log.Write(e.ToString());
                    }
                }
            }
        }
    }
}
