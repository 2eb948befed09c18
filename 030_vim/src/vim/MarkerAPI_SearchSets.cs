/*
 * Keeps the loaded search sets in an ordered list plus a GUID map. Local Change and Delete calls
 * validate, de-duplicate, push to the cache, refresh broken and link status, raise events and
 * start an upload. Remote operations arrive as JSON through RemoteSetsOperation. They are applied
 * at once through endOperation, or queued while a sync-list pass runs; endOperation dispatches to
 * the end handlers and asks for a full SyncList when the payload had parse errors. Import and
 * export go through the cache's search-set file format, and export resolves each node's content
 * with GetSetAsync. NwExchangeStream turns an XML exchange file into per-depth levels, so
 * ImportNwExchange can merge several files and add parents before children.
 */
#define USE_POOL_VARIABLE
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.IO;
using System.Collections;

using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;


namespace vim
{

    public partial class MarkerAPI
    {
        //---------------------------------------------
        //---------------------------------------------
        public partial class SearchSetsAPI
        {
            /// <summary>
            /// list keeps order and map gives GUID lookup; every removal below updates both so they
            /// stay in step.
            /// </summary>
            List<MarkerSearchSet> list = new List<MarkerSearchSet>();
            Dictionary<Guid, MarkerSearchSet> map = new Dictionary<Guid, MarkerSearchSet>();



            //---------------------------------------------

            //---------------------------------------------
            public amazon.lib.ResultInfo Change(List<MarkerSearchSet> _sets)
            {
                // A missing project or a null or empty input is rejected before any permission
                // check.
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                {
                    return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters, null, null);
                }

                // The permission check is called with false here and true in Delete; a failing
                // result is returned unchanged.
                var checkResult = checkPermision(_sets, false);
                if (!checkResult.IsOk) return checkResult;

                List<MarkerSearchSet> new_list = new List<MarkerSearchSet>(_sets.Count);

                List<MarkerSearchSet> copy_list = new List<MarkerSearchSet>();
                // Filters the input: empty GUIDs, sets not loaded in map and repeated GUIDs are
                // skipped, the first occurrence winning; e.g. [A, A, B not loaded] becomes [A].
                foreach (MarkerSearchSet set in _sets)
                {
                    if (set.GUID == Guid.Empty) continue;
                    if (!map.ContainsKey(set.GUID)) continue;
                    if (copy_list.Find(pr => pr.GUID == set.GUID) != null) continue;
                    copy_list.Add(set);
                    new_list.Add(set);
                }
                if (new_list.Count == 0) return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges, null, null);
                // References are refreshed on each set before the cache sees it.
                new_list.ForEach(x => x.UpdateRefs());

                // The cache returns the sets it actually changed; an empty result means no events,
                // no refresh and no upload.
                List<MarkerSearchSet> out_sets = THIS.cache.searchsets.Change(new_list);
                if (out_sets.Count == 0) return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges, null, null);

                // Broken status is refreshed before the Edit event so subscribers see the updated
                // state; link status and upload follow.
                RefreshSearchSetsBrokenStatus(out_sets);
                sendEvent(MarkerSearchSetOperation.Code.Edit, out_sets);
                THIS.AppearSets.RefreshLinkFoundStatus();
                tryStartUpload();

                return amazon.lib.ResultInfo.Ok;
            }
            //---------------------------------------------
            //---------------------------------------------
            void endChange(List<MarkerSearchSet> out_sets)
            {
                // Applies edits that came from remote; sets whose GUID is not loaded locally are
                // ignored.
                if (out_sets == null || out_sets.Count == 0) return;

                List<MarkerSearchSet> new_list = new List<MarkerSearchSet>(out_sets.Count);
                foreach (MarkerSearchSet set in out_sets)
                {
                    if (map.ContainsKey(set.GUID))
                    {
                        new_list.Add(set);
                    }
                }

                // _endChanged returns null when nothing merged, which skips the refresh and the
                // events.
                var changed_sets = _endChanged(new_list);
                if (changed_sets != null)
                {
                    RefreshSearchSetsBrokenStatus(changed_sets);
                    sendEvent(MarkerSearchSetOperation.Code.Edit, changed_sets);
                    THIS.AppearSets.RefreshLinkFoundStatus();
                }
            }
            /// <summary>
            /// Merges each incoming set into its loaded copy through the cache. The map indexer
            /// throws for an unknown GUID, so callers must pass only loaded sets. The result list
            /// is created only on the first change, so the method gives null rather than an empty
            /// list.
            /// </summary>
            List<MarkerSearchSet> _endChanged(List<MarkerSearchSet> new_list)
            {
                new_list.ForEach(x => x.UpdateRefs());
                List<MarkerSearchSet> changed_list = null;
                foreach (MarkerSearchSet new_set in new_list)
                {
                    var changed_set = THIS.cache.searchsets.Merge(new_set, map[new_set.GUID]);
                    if (changed_set != null)
                    {
                        if (changed_list == null) changed_list = new List<MarkerSearchSet>(new_list.Count);
                        changed_list.Add(changed_set);
                    }
                }
                return changed_list;
            }

            //---------------------------------------------
            //---------------------------------------------
            public amazon.lib.ResultInfo Delete(List<MarkerSearchSet> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                {
                    return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters, null, null);
                }
                // true selects the delete variant of the permission check.
                var checkResult = checkPermision(_sets, true);
                if (!checkResult.IsOk) return checkResult;

                List<MarkerSearchSet> new_list = new List<MarkerSearchSet>(_sets.Count);

                // Same filtering as Change, with a HashSet for the duplicate test.
                HashSet<Guid> copy_list = new HashSet<Guid>();
                foreach (MarkerSearchSet set in _sets)
                {
                    if (set.GUID == Guid.Empty) continue;
                    if (!map.ContainsKey(set.GUID)) continue;
                    if (copy_list.Contains(set.GUID)) continue;
                    copy_list.Add(set.GUID);
                    new_list.Add(set);
                }
                if (new_list.Count == 0) return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges, null, null);

                // The cache delete runs first; if it fails, its result is returned and list and
                // map stay untouched.
                var res = THIS.cache.searchsets.Delete(new_list);
                if (!res.IsOk) return res;

                foreach (MarkerSearchSet set in new_list)
                {
                    // The instance stored in map is removed from list, since the caller's object
                    // may be a different instance with the same GUID.
                    MarkerSearchSet loaded = map[set.GUID];
                    map.Remove(set.GUID);
                    list.Remove(loaded);
                }
                // The no-argument refresh returns a list or null; a non-null list is reported as
                // edited after the delete event.
                List<MarkerSearchSet> out_sets2 = RefreshSearchSetsBrokenStatus();

                sendEvent(MarkerSearchSetOperation.Code.Delete, new_list);
                if (out_sets2 != null) sendEvent(MarkerSearchSetOperation.Code.Edit, out_sets2);
                THIS.AppearSets.RefreshLinkFoundStatus();

                tryStartUpload();

                return amazon.lib.ResultInfo.Ok;
            }
            //---------------------------------------------
            //---------------------------------------------
            void endDelete(List<MarkerSearchSet> out_sets)
            {
                // Remote delete: collects the locally loaded instances for the incoming GUIDs and
                // returns if none are loaded.
                if (out_sets == null || out_sets.Count == 0) return;

                List<MarkerSearchSet> loaded_list = null;
                foreach (MarkerSearchSet set in out_sets)
                {
                    if (map.ContainsKey(set.GUID))
                    {
                        if (loaded_list == null) loaded_list = new List<MarkerSearchSet>(out_sets.Count);
                        loaded_list.Add(map[set.GUID]);
                    }
                }
                if (loaded_list == null) return;

                // Local collections are cleared before the cache is told about each deletion.
                foreach (MarkerSearchSet set in loaded_list)
                {
                    map.Remove(set.GUID);
                    list.Remove(set);
                }

                foreach (MarkerSearchSet set in loaded_list)
                {
                    THIS.cache.searchsets.EndDelete(set);
                }

                var new_sets = RefreshSearchSetsBrokenStatus();

                sendEvent(MarkerSearchSetOperation.Code.Delete, loaded_list);
                if (new_sets != null) sendEvent(MarkerSearchSetOperation.Code.Edit, new_sets);
                THIS.AppearSets.RefreshLinkFoundStatus();
            }

            //---------------------------------------------
            //---------------------------------------------
            public void RemoteSetsOperation(MarkerSearchSetOperation.Code code, string sJsonPresets)
            {
                // read only
                if (THIS.projectReference == null || THIS.IsReadOnly()) return;

                // The operation is stamped with the current project so endOperation can drop it if
                // the project has changed by then.
                var op = new MarkerSearchSetOperation();
                op.projectReference = THIS.projectReference;
                op.projectUUID = THIS.project.Params.uuid;
                op.code = code;
                
                var json = LitJson.JsonMapper.ToObject(sJsonPresets);
                // Parse problems in individual entries are reported through the out flag; the flag
                // is kept so endOperation can request a full resync.
                op.out_sets = MarkerSearchSet.ListFromJson(json, out bool isErrorOccurred);
                op.exist_errors = isErrorOccurred;
                
                // While a sync-list pass runs, operations are parked in cacheOpInExecSyncList,
                // created on first use, instead of being applied.
                if (syncList_execute)
                {
                    if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<MarkerSearchSetOperation>();
                    cacheOpInExecSyncList.Add(op);
                }
                else
                {
                    endOperation(amazon.lib.ResultInfo.Ok, op);
                }
            }



            //---------------------------------------------
            //---------------------------------------------
            void endOperation(amazon.lib.ResultInfo res, MarkerSearchSetOperation op)
            {
                // Results for another project are discarded; object.Equals also handles a null
                // reference on either side.
                if (!object.Equals(THIS.projectReference, op.projectReference)) return;
                // flush database
                if (op.db_request_id != 0)
                    THIS.cache.searchsets.RemoveOperation(res, op);

                // A failed result applies nothing, and codes other than Add, Edit and Delete are
                // ignored.
                if (res.IsOk)
                {
                    switch (op.code)
                    {
                        case MarkerSearchSetOperation.Code.Add: endAdd(op.out_sets); break;
                        case MarkerSearchSetOperation.Code.Edit: endChange(op.out_sets); break;
                        case MarkerSearchSetOperation.Code.Delete: endDelete(op.out_sets); break;
                    }
                    // check for errors
                    if (op.exist_errors && !syncList_execute)
                    {
                        // Entries that failed to parse are recovered with a full list sync, unless
                        // one is already running.
                        SyncList(null);
                    }
                }
            }


            //---------------------------------------------
            //---------------------------------------------
            protected internal SearchSetsAPI(MarkerAPI api)
            {

                // Stores the owner whose project, cache and flags every method reads.
                THIS = api;
            }


            #region === Import / Export ===
            //---------------------------------------------
            /// <summary>import from file
            /// </summary>
            public amazon.lib.ResultInfo Import(string filePath, out List<MarkerSearchSet> sets)
            {
                // sets stays null on any failure; IOException maps to IOError and everything else
                // to UnexpectedError.
                sets = null;
                try
                {
                    // The file stream is disposed once loading ends.
                    using (var fs = File.OpenRead(filePath))
                    {
                        MarkerSearchSetFile file = Cache.SearchSets.Load(fs);
                        sets = file.Sets;
                    }
                }
                catch (IOException e) { return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, e.Message, e); }
                catch (Exception e) { return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, e.Message, e); }

                return amazon.lib.ResultInfo.Ok;
            }

            /// <summary>import from memory stream
            /// </summary>
            public amazon.lib.ResultInfo Import(System.IO.Stream fileStream, out List<MarkerSearchSet> sets)
            {
                // The stream is not disposed here; the caller keeps ownership of it.
                sets = null;
                try
                {
                    MarkerSearchSetFile file = Cache.SearchSets.Load(fileStream);
                    sets = file.Sets;
                }
                catch (IOException e) { return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, e.Message, e); }
                catch (Exception e) { return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, e.Message, e); }

                return amazon.lib.ResultInfo.Ok;
            }

            /// <summary>export sets to file
            /// </summary>
            public async Task<amazon.lib.ResultInfo> ExportAsync(string filePath, List<MarkerSearchSet> _sets, CancellationToken cancellationToken)
            {
                try
                {
                    // A null _sets throws inside the try and comes back as UnexpectedError.
                    var sets = new List<MarkerSearchSet>(_sets.Count);
                    foreach (var _set in _sets)
                    {
                        // Only the header is copied. Node sets also get their content loaded and
                        // stored as proto_set, while folders are written header-only. The first
                        // failed load returns at once, before any file is created.
                        var set = new MarkerSearchSet();
                        set.headerSet(_set);
                        if (set.Role == MarkerSearchSet.NodeRole.Node)
                        {
                            var resSet = await GetSetAsync(_set, cancellationToken, false);
                            if (!resSet.result.IsOk) return resSet.result;

                            set.proto_set = resSet.set.create(true);
                        }
                        sets.Add(set);
                    }
                    // File.Create overwrites an existing file at the path.
                    using (var file = File.Create(filePath))
                    {
                        var pfile = new MarkerSearchSetFile();
                        pfile.Sets = sets;
                        Cache.SearchSets.Save(file, pfile);
                    }
                }
                catch (IOException e) { return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, e.Message, e); }
                catch (Exception e) { return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, e.Message, e); }

                return amazon.lib.ResultInfo.Ok;
            }
            /// <summary>export sets to file async
            /// </summary>
            public async void RequestExport(string filePath, List<MarkerSearchSet> sets, CancellationToken cancellationToken, Action<amazon.lib.ResultInfo> answer)
            {
                // async void wrapper: ExportAsync already turns its exceptions into a result, and
                // an exception from answer is logged.
                var result = await ExportAsync(filePath, sets, cancellationToken);

                if (answer != null)
                {
                    try { answer(result); }
                    catch (System.Exception e) { amazon.lib.Log.Write(e.ToString()); }
                }
            }
            #endregion

            /// <summary>
            /// Pairs a lookup result with the resolved set; set is meaningful only when result is
            /// ok.
            /// </summary>
            public struct GetSetResult
            {
                public amazon.lib.ResultInfo result;
                public ralveto.Project.Props5.Search.Set set;
            }

            private class GetSetContext
            {
                public SearchProto.Set proto_set;

                public bool recurses_loop = false;

                public CancellationToken cancellationToken = CancellationToken.None;

                public ralveto.Project.Props5.Search.SetRef not_found_set = null;

                public HashSet<Guid> setLoaded = new HashSet<Guid>();

            }
            #region === Nw Exchange ====
            /// <summary>
            /// Deserializes the whole exchange file in the constructor; on any failure the error is
            /// logged and exchange stays null. result[i] collects the sets found at nesting depth
            /// i.
            /// </summary>
            private class NwExchangeStream
            {
                private List<List<MarkerSearchSet>> result;
                private NwExchange.exchange exchange;
                private int depth;

                public NwExchangeStream(string filename)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(NwExchange.exchange));
                    try
                    {
                        using (FileStream fileIO = new FileStream(filename, FileMode.Open, FileAccess.Read))
                        {
                            // DTDs are ignored and no resolver is set, so external references in
                            // the file are not loaded.
                            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                            using (var reader = XmlReader.Create(fileIO, settings))
                            {
                                exchange = serializer.Deserialize(reader) as NwExchange.exchange;
                            }
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        if (ex.InnerException is XmlException ie)
                            amazon.lib.Log.Write(filename + ": import aborted. There are syntax errors in imported file.\nReason: " + ie.Message);
                        else
                            amazon.lib.Log.Write(filename + ": import aborted. Invalid operation.\nReason: " + ex.Message);
                    }
                    catch (Exception e)
                    {
                        amazon.lib.Log.Write(filename + " import aborted. Unexpected exception occured.\n" + e.Message);
                    }
                    depth = 0;
                }

                public List<List<MarkerSearchSet>> ToMarkerSearchSetTree()
                {
                    // Null when deserialization failed or the file has no items.
                    if (exchange?.Items == null) return null;

                    result = new List<List<MarkerSearchSet>>();

                    // The lists returned by the Process* methods are enumerated only to drive the
                    // lazy iterators. AddToResult fills result by depth as a side effect.
                    foreach (var item in exchange.Items)
                    {
                        IEnumerable<MarkerSearchSet> sets = null;
                        if (item is NwExchange.findspec findspec)
                        {
                            sets = ProcessFindspec(findspec, null);
                        }
                        else if (item is NwExchange.selectionsets selectionSets)
                        {
                            sets = ProcessSelectionSets(selectionSets, null);
                        }
                        // The Process methods are lazy iterators; without this enumeration nothing
                        // would be added to result.
                        sets.ToList();
                    }

                    return (result.Count > 0) ? result : null;
                }

                /// <summary>
                /// Grows result with empty lists up to the current depth; e.g. depth 2 on an empty
                /// result adds three lists, then appends to result[2].
                /// </summary>
                private void AddToResult(MarkerSearchSet set)
                {
                    while (result.Count < depth + 1)
                    {
                        result.Add(new List<MarkerSearchSet>());
                    }
                    result[depth].Add(set);
                }

                /// <summary>
                /// Builds a node set from the find spec, defaulting the name to "Imported
                /// Conditions". update_GUID runs after parent_guid is assigned, as ImportNwExchange
                /// does again when it reparents. The set is added to result only when the iterator
                /// is enumerated.
                /// </summary>
                private IEnumerable<MarkerSearchSet> ProcessFindspec(NwExchange.findspec findspec, MarkerSearchSet parent, string name = null)
                {
                    var searchSet = new ralveto.Project.Props5.Search.Set(findspec);
                    var markerSearchSet = new MarkerSearchSet(MarkerSearchSet.NodeRole.Node, name ?? "Imported Conditions")
                    {
                        proto_set = searchSet.create(true),
                        parent_guid = parent?.guid
                    };
                    markerSearchSet.update_GUID();
                    AddToResult(markerSearchSet);
                    yield return markerSearchSet;
                }
                private IEnumerable<MarkerSearchSet> ProcessSelectionSets(NwExchange.selectionsets selectionSets, MarkerSearchSet parent)
                {
                    // Items here keep the caller's parent and depth; only view folders go deeper.
                    if (selectionSets?.Items == null) yield break;

                    foreach (var selectionSetItem in selectionSets.Items)
                    {
                        IEnumerable<MarkerSearchSet> sets = null;
                        if (selectionSetItem is NwExchange.viewfolder innerViewFolder)
                        {
                            sets = ProcessViewFolder(innerViewFolder, parent);
                        }
                        else if (selectionSetItem is NwExchange.selectionset innerSelectionSet)
                        {
                            sets = ProcessFindspec(innerSelectionSet.findspec, parent, innerSelectionSet.name);
                        }
                        foreach (var set in sets) yield return set;
                    }
                }

                /// <summary>
                /// Null-guarded wrapper that turns one selection set into a node under parent.
                /// </summary>
                private IEnumerable<MarkerSearchSet> ProcessSelectionSet(NwExchange.selectionset selectionSet, MarkerSearchSet parent)
                {
                    if (selectionSet == null) yield break;

                    IEnumerable<MarkerSearchSet> sets = ProcessFindspec(selectionSet.findspec, parent, selectionSet.name);
                    foreach (var set in sets) yield return set;
                }

                /// <summary>
                /// Adds the folder at the current depth, then raises depth for its children; e.g. a
                /// root folder lands at 0, its sets at 1, and a nested folder's sets at 2. depth is
                /// shared mutable state, so this holds only because each iterator is run to
                /// completion in order.
                /// </summary>
                private IEnumerable<MarkerSearchSet> ProcessViewFolder(NwExchange.viewfolder viewfolder, MarkerSearchSet parent)
                {
                    if (viewfolder == null) yield break;

                    var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, viewfolder.name)
                    {
                        parent_guid = parent?.guid
                    };

                    folder.update_GUID();
                    AddToResult(folder);
                    // Children are added one level deeper.
                    depth++;

                    // An empty folder ends here after undoing the increment.
                    if (viewfolder.Items == null) { depth--; yield break; }

                    foreach (var viewfolderItem in viewfolder.Items)
                    {
                        IEnumerable<MarkerSearchSet> sets = null;
                        if (viewfolderItem is NwExchange.viewfolder innerViewFolder)
                        {
                            sets = ProcessViewFolder(innerViewFolder, folder);
                        }
                        else if (viewfolderItem is NwExchange.selectionset innerSelectionSet)
                        {
                            sets = ProcessFindspec(innerSelectionSet.findspec, folder, innerSelectionSet.name);
                        }
                        foreach (var set in sets) yield return set;
                    }
                    // Restores the depth that was raised for this folder's children.
                    depth--;
                }
            }

            #endregion
            #region === same code, but using Task ====


            //---------------------------------------------
            /// <summary>import from nwExchange files
            /// </summary>
            public async Task<List<MarkerSearchSet>> ImportNwExchange(IEnumerable<string> filenames, MarkerSearchSet parent = null)
            {
                // Parses every file on the thread pool in parallel; each NwExchangeStream has its
                // own state, so no state is shared between tasks.
                try
                {
                    var tasks = new List<Task<List<List<MarkerSearchSet>>>>();
                    foreach (var filename in filenames)
                    {
                        tasks.Add(Task.Factory.StartNew(() =>
                        {
                            var exchangeStream = new NwExchangeStream(filename);
                            return exchangeStream.ToMarkerSearchSetTree();
                        }));
                    }

                    var lists = await Task.WhenAll(tasks);
                    // A file is dropped if its tree is null or holds a null level or set.
                    var successedLists = lists.Where(outer => outer != null && outer.All(inner => inner != null && inner.All(mss => mss != null))).ToArray();
                    if (successedLists == null || !successedLists.Any()) return null;

                    // Level i joins each file's depth-i list in file order; e.g. files with 2 and
                    // 3 levels give max 3, and level 2 comes only from the second file. Each level
                    // is added before the next, so parents exist before their children.
                    var max = successedLists.Max(x => x.Count);
                    var result = new List<MarkerSearchSet>();
                    for (int i = 0; i < max; i++)
                    {
                        var level = new List<MarkerSearchSet>();
                        for (int j = 0; j < successedLists.Length; j++)
                        {
                            if (i < successedLists[j].Count)
                            {
                                level.AddRange(successedLists[j][i]);
                            }
                        }
                        // Top-level sets without a parent are moved under the given parent and
                        // their GUID is recomputed.
                        if (i == 0 && parent != null)
                        {
                            level.ForEach(x =>
                            {
                                if (x.parent_guid == null)
                                {
                                    x.parent_guid = parent?.guid;
                                    x.update_GUID();
                                }
                            });
                        }
                        Add(level);
                        result.AddRange(level);
                    }
                    return (result.Count > 0) ? result : null;
                }
                catch (Exception ex)
                {
                    // Any exception is logged and null returned, though levels added earlier stay
                    // added.
                    amazon.lib.Log.Write($"Error occured in {nameof(ImportNwExchange)}: {ex.Message}");
                    return null;
                }
            }
            #endregion
            #region === Download Storages ===
            //---------------------------------------------
            //---------------------------------------------
            public async Task<amazon.lib.ResultInfo> DownloadAllStoragesAsync(Action<MarkerAPI, amazon.lib.ResultInfo, Action<bool?>> requestSkip, ralveto.ProgressAsyncInterface progress)
            {
                // The flag and the pending prompt are shared by the download loop, the skip
                // callback and the cancel listener, all guarded by tcs_access.
                bool cancel_request = false;
                object tcs_access = new object();
                TaskCompletionSource<bool?> tcs_current = null;

                // Turns the callback-based skip prompt into a Task; if cancellation was already
                // requested, it answers false without prompting.
                Func<amazon.lib.ResultInfo, Task<bool?>> requestSkipAsync = resInfo =>
                {
                    var tcs = new TaskCompletionSource<bool?>();

                    lock (tcs_access)
                    {
                        if (cancel_request)
                        {
                            tcs.SetResult(false);
                            return tcs.Task;
                        }
                        tcs_current = tcs;
                    }

                    requestSkip(THIS, resInfo, skip =>
                    {
                        lock (tcs_access)
                        {
                            // The prompt is completed only if it is still current; the cancel
                            // listener may already have resolved and cleared it.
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
                    // Cancel cancels the token, sets the flag and resolves a pending prompt with
                    // false, so the loop stops waiting.
                    progress.AddCancelRequestListener(() => {
                        lock (tcs_access)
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




                var result = amazon.lib.ResultInfo.Ok;

                // Iterates a snapshot because list may change during the awaits.
                foreach (var _mss in list.ToList())
                {
                    if (_mss.Role == MarkerSearchSet.NodeRole.Node)
                    {
                        // Retry loop per node. A failed download asks the user: false stops with
                        // that failure, true skips the node, and null downloads the same node
                        // again.
                        while (true)
                        {
                            var resDownload = await THIS.cache.searchsets.DownloadStorage(THIS, _mss, cancellationTokenSource?.Token ?? CancellationToken.None);
                            // Cancellation is checked after every download, whatever its outcome,
                            // and ends with UserCancel.
                            if (progress != null && progress.isCancelRequest())
                            {
                                result = new amazon.lib.ResultInfo(amazon.lib.Result.UserCancel, null, null);
                                break;
                            }

                            if (!resDownload.IsOk)
                            {
                                if (requestSkip != null)
                                {
                                    var skip = await requestSkipAsync(resDownload);
                                    if (skip == false)
                                    {
                                        result = resDownload;
                                        break;
                                    }
                                    if (skip == true)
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
                    }

                    // The first non-ok result ends the whole pass.
                    if (!result.IsOk)
                    {
                        break;
                    }
                }
                // Progress is always closed at 1 and marked ended, even after failure or cancel.
                if (progress != null)
                {
                    progress.set(1);
                    progress.TaskEnded = true;
                }
                return result;
            }

            /// <summary>
            /// async void wrapper around DownloadAllStoragesAsync; an exception thrown by answer is
            /// logged.
            /// </summary>
            public async void RequestDownloadAllStorages(Action<MarkerAPI, amazon.lib.ResultInfo, Action<bool?>> requestSkip, ralveto.ProgressAsyncInterface progress, Action<amazon.lib.ResultInfo> answer)
            {
                var result = await DownloadAllStoragesAsync(requestSkip, progress);
                if (answer != null)
                {
                    try
                    {
                        answer(result);
                    }
                    catch (System.Exception e)
                    {
                        amazon.lib.Log.Write(e.ToString());
                    }
                }
            }


            #endregion
        }


    }
}
