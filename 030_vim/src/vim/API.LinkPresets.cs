/*
 * Keeps the link presets of the open project in memory as a list, a GUID map and an order map, and
 * applies both local edits and results that arrive from outside. Add, Change, Delete and Reorder
 * are permission-checked, written to the cache first, mirrored in memory, announced with sendEvent
 * and followed by tryStartUpload. The end* methods apply returned or remote presets through
 * endOperation, consult the cache's operation log to avoid undoing pending local work, and merge
 * edits through the cache. RemoteLinkPresetOperation parses pushed JSON into an operation and
 * buffers it while a list sync is running. Import and Export read and write presets and order
 * through the cache's file format.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace vim
{
    public partial class MarkerAPI
    {
        public partial class LinkPresetsAPI
        {
            /// <summary>
            /// list keeps presentation order and map gives lookup by GUID; every change here
            /// updates both so they hold the same instances.
            /// </summary>
            private List<LinkPreset> list = new List<LinkPreset>();
            private Dictionary<Guid, LinkPreset> map = new Dictionary<Guid, LinkPreset>();

            /// <summary>
            /// GUID to position map used by Reorder and replaced wholesale by endReorder.
            /// </summary>
            private Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();

            protected internal LinkPresetsAPI(MarkerAPI api)
            {
                THIS = api;
            }
            /// <summary>
            /// Permission is checked on the whole input first. Sets with an empty GUID, already
            /// loaded or repeated in the input are dropped, and an empty remainder gives NoChanges.
            /// Memory is updated only after the cache accepts the adds.
            /// </summary>
            public amazon.lib.ResultInfo Add(List<LinkPreset> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                    return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);

                var res = checkPermision(_sets);
                if (!res.IsOk)
                    return res;

                var real_adds = new List<LinkPreset>(_sets.Count);

                // Holds the presets accepted so far and is used only to skip repeats within the
                // input.
                List<LinkPreset> fail_sets = new List<LinkPreset>();
                foreach (var set in _sets)
                {
                    if (set.GUID == Guid.Empty)
                        continue;
                    if (map.ContainsKey(set.GUID))
                        continue;

                    if (fail_sets.Find(pr => pr.GUID == set.GUID) != null)
                        continue;

                    fail_sets.Add(set);
                    real_adds.Add(set);
                }
                if (real_adds.Count == 0)
                    return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);

                res = THIS.cache.linkpresets.Add(real_adds);
                if (!res.IsOk)
                    return res;

                foreach (var add in real_adds)
                {
                    map.Add(add.GUID, add);
                    list.Add(add);
                }
                sendEvent(LinkPresetOperation.Code.Add, real_adds);

                tryStartUpload();

                return amazon.lib.ResultInfo.Ok;
            }
            /// <summary>
            /// Splits incoming presets into new ones and known ones. An unknown preset is added
            /// only if no local Delete for it is pending, so a remote echo does not resurrect a
            /// preset the user has just removed. Known ones are merged, and only those that the
            /// merge reports as changed produce an Edit event.
            /// </summary>
            private void endAdd(List<LinkPreset> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0)
                    return;

                List<LinkPreset> adds = null;
                List<LinkPreset> changes = null;
                foreach (var set in out_sets)
                {
                    if (!map.ContainsKey(set.GUID))
                    {
                        if (!THIS.cache.linkpresets.existLog(set.guid, LinkPresetOperation.Code.Delete, false))
                        {
                            if (adds == null)
                                adds = new List<LinkPreset>(out_sets.Count);
                            adds.Add(set);
                        }
                    }
                    else if (set.GUID != Guid.Empty)
                    {
                        if (changes == null)
                            changes = new List<LinkPreset>(out_sets.Count);
                        changes.Add(set);
                    }
                }
                if (adds != null)
                {
                    foreach (var add in adds)
                    {
                        map.Add(add.GUID, add);
                        list.Add(add);

                        // Lets the cache record the server-confirmed add for each new preset.
                        THIS.cache.linkpresets.EndAdd(add);
                    }
                    sendEvent(LinkPresetOperation.Code.Add, adds);
                }
                if (changes != null)
                {
                    var newChanges = _endChanged(changes);
                    if (newChanges != null)
                        sendEvent(LinkPresetOperation.Code.Edit, newChanges);
                }

            }
            /// <summary>
            /// Only presets already loaded are considered, each GUID once. Memory is not touched
            /// here; the cache's Change returns the presets it actually changed, and an empty
            /// result counts as NoChanges.
            /// </summary>
            public amazon.lib.ResultInfo Change(List<LinkPreset> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                    return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);

                var res = checkPermision(_sets);
                if (!res.IsOk)
                    return res;

                var real_ups = new List<LinkPreset>(_sets.Count);

                List<LinkPreset> fail_sets = new List<LinkPreset>();
                foreach (var set in _sets)
                {
                    if (set.GUID == Guid.Empty)
                        continue;
                    if (!map.ContainsKey(set.GUID))
                        continue;

                    if (fail_sets.Find(pr => pr.GUID == set.GUID) != null)
                        continue;

                    fail_sets.Add(set);
                    real_ups.Add(set);
                }
                if (real_ups.Count == 0)
                    return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);

                var new_ups = THIS.cache.linkpresets.Change(real_ups);
                if (new_ups.Count == 0)
                    return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);

                sendEvent(LinkPresetOperation.Code.Edit, new_ups);
                tryStartUpload();
                
                return amazon.lib.ResultInfo.Ok;
            }
            /// <summary>
            /// Presets unknown locally are ignored; the rest go through _endChanged so events fire
            /// only for real changes.
            /// </summary>
            private void endChange(List<LinkPreset> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0)
                    return;

                List<LinkPreset> changes = new List<LinkPreset>(out_sets.Count);
                foreach (var set in out_sets)
                {
                    if (map.ContainsKey(set.GUID))
                    {
                        changes.Add(set);
                    }
                }
                var newChanges = _endChanged(changes);
                if (newChanges != null)
                    sendEvent(LinkPresetOperation.Code.Edit, newChanges);

            }
            /// <summary>
            /// Each map[...] lookup needs the GUID to be loaded, which both callers ensure. The
            /// cache's Merge returns a non-null preset when the merge changed something, and those
            /// are gathered for one event; null means nothing changed anywhere.
            /// </summary>
            private List<LinkPreset> _endChanged(List<LinkPreset> new_list)
            {
                List<LinkPreset> local_changes = null;
                foreach (var new_set in new_list)
                {
                    var old_set = THIS.cache.linkpresets.Merge(new_set, map[new_set.GUID]);
                    if (old_set != null)
                    {
                        if (local_changes == null)
                            local_changes = new List<LinkPreset>(new_list.Count);
                        local_changes.Add(old_set);
                    }
                }
                return local_changes;
            }
            /// <summary>
            /// Same filtering as Change, but repeats are tracked with a HashSet. After the cache
            /// accepts the delete, the instance held in the map is removed from the list, since the
            /// caller's object may be a different instance with the same GUID.
            /// </summary>
            public amazon.lib.ResultInfo Delete(List<LinkPreset> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                    return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);

                var res = checkPermision(_sets);
                if (!res.IsOk)
                    return res;

                var real_delets = new List<LinkPreset>(_sets.Count);

                var fail_sets = new HashSet<Guid>();
                foreach (var set in _sets)
                {
                    if (set.GUID == Guid.Empty)
                        continue;
                    if (!map.ContainsKey(set.GUID))
                        continue;
                    if (fail_sets.Contains(set.GUID))
                        continue;

                    fail_sets.Add(set.GUID);
                    real_delets.Add(set);
                }
                if (real_delets.Count == 0)
                    return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);

                res = THIS.cache.linkpresets.Delete(real_delets);
                if (!res.IsOk)
                    return res;

                foreach (var delet in real_delets)
                {
                    var l = map[delet.GUID];
                    map.Remove(delet.GUID);
                    list.Remove(l);
                }
                sendEvent(LinkPresetOperation.Code.Delete, real_delets);

                tryStartUpload();

                return amazon.lib.ResultInfo.Ok;
            }
            /// <summary>
            /// Deletes only loaded presets, using the stored instances, and lets the cache record
            /// each confirmed removal; nothing loaded means no event.
            /// </summary>
            private void endDelete(List<LinkPreset> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0)
                    return;

                List<LinkPreset> deletes = null;
                foreach (var set in out_sets)
                {
                    if (map.ContainsKey(set.GUID))
                    {
                        if (deletes == null)
                            deletes = new List<LinkPreset>(out_sets.Count);
                        deletes.Add(map[set.GUID]);
                    }
                }
                if (deletes == null)
                    return;

                foreach (var delete in deletes)
                {
                    map.Remove(delete.GUID);
                    list.Remove(delete);
                    THIS.cache.linkpresets.EndDelete(delete);
                }
                sendEvent(LinkPresetOperation.Code.Delete, deletes);
            }

            /// <summary>
            /// Hands the order map to the cache as it currently stands; a false result from the
            /// cache means nothing changed, so no event or upload follows.
            /// </summary>
            public bool Reorder()
            {
                if (THIS.projectReference == null)
                    return false;

                if (!THIS.cache.linkpresets.Reorder(orderMap))
                    return false;

                sendEventReorder();

                tryStartUpload();

                return true;
            }
            /// <summary>
            /// The first entry for a GUID wins: [(A,1),(B,2),(A,5)] gives {A:1, B:2}. If the cache
            /// rejects the new order, orderMap stays as it was and no event is sent.
            /// </summary>
            private void endReorder(List<LinkPresetOrder.Item> out_orders)
            {
                if (out_orders == null || out_orders.Count == 0)
                    return;

                Dictionary<Guid, int> map2 = new Dictionary<Guid, int>(out_orders.Count);
                foreach (var it in out_orders)
                    if (!map2.ContainsKey(it.GUID))
                        map2.Add(it.GUID, it.Order);

                if (!THIS.cache.linkpresets.EndReorder(map2))
                    return;

                orderMap.Clear();
                foreach (var it in map2)
                    orderMap.Add(it.Key, it.Value);

                sendEventReorder();
            }

            /// <summary>
            /// Ignored with no project or in read-only mode. A parse error is logged but the
            /// operation still goes ahead with whatever fields were filled, and empty inputs lead
            /// the end* methods to return early. During a list sync it is queued instead of
            /// applied.
            /// </summary>
            public void RemoteLinkPresetOperation(LinkPresetOperation.Code code, string sJsonAttribs, string sJsonOrders)
            {
                if (THIS.projectReference == null || THIS.IsReadOnly())
                    return;

                LinkPresetOperation op = new LinkPresetOperation();
                op.projectReference = THIS.projectReference;
                op.projectUUID = THIS.project.Params.uuid;
                op.code = code;
                try
                {
                    if (!String.IsNullOrEmpty(sJsonAttribs))
                        op.out_presets = LinkPreset.ListFromJsonString(sJsonAttribs);
                    if (!String.IsNullOrEmpty(sJsonOrders))
                    {
                        LinkPresetOrder ord = LinkPresetOrder.FromBase64String(sJsonOrders);
                        if (ord != null)
                            op.out_orders = ord.Items;
                    }
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("RemoteLinkPresetOperation: {0}, attribs:{1}, order:{2}", code, sJsonAttribs, sJsonOrders);
                    amazon.lib.Log.Write(e.ToString());
                }
                if (syncList_execute)
                {
                    if (cacheOpInExecSyncList == null)
                        cacheOpInExecSyncList = new List<LinkPresetOperation>();
                    cacheOpInExecSyncList.Add(op);
                }
                else endOperation(amazon.lib.ResultInfo.Ok, op);
            }
            /// <summary>
            /// A nonzero db_request_id marks an operation from the cache's log, which is then
            /// removed there whatever the result; operations built by RemoteLinkPresetOperation
            /// never set it. Outputs are applied only on success.
            /// </summary>
            private void endOperation(amazon.lib.ResultInfo res, LinkPresetOperation op)
            {
                if (!object.Equals(THIS.projectReference, op.projectReference))
                    return;

                if (op.db_request_id != 0)
                    THIS.cache.linkpresets.RemoveOperation(res, op);

                if (res.IsOk)
                {
                    switch (op.code)
                    {
                        case LinkPresetOperation.Code.Add:
                            endAdd(op.out_presets);
                            break;
                        case LinkPresetOperation.Code.Edit:
                            endChange(op.out_presets);
                            break;
                        case LinkPresetOperation.Code.Delete:
                            endDelete(op.out_presets);
                            break;
                        case LinkPresetOperation.Code.Reorder:
                            endReorder(op.out_orders);
                            break;
                    }
                }
            }
            /// <summary>
            /// Both out values are set before the try so callers see defined values on failure; if
            /// reading fails after the presets are loaded, sets can be non-null while orderMap
            /// stays null. Order entries with an empty or repeated GUID are skipped, and a file
            /// without order entries leaves orderMap null.
            /// </summary>
            public amazon.lib.ResultInfo Import(string filePath, out List<LinkPreset> sets, out Dictionary<Guid, int> orderMap)
            {
                sets = null;
                orderMap = null;

                try
                {
                    using (var fs = File.OpenRead(filePath))
                    {
                        var v = MarkerAPI.Cache.LinkPresets.Load(fs);
                        sets = v.Presets;

                        if (v.Order != null && v.Order.Items != null && v.Order.Items.Count > 0)
                        {
                            orderMap = new Dictionary<Guid, int>(v.Order.Items.Count);
                            foreach (var it in v.Order.Items)
                            {
                                if (it.GUID != Guid.Empty && !orderMap.ContainsKey(it.GUID))
                                    orderMap.Add(it.GUID, it.Order);
                            }
                        }
                    }
                }
                catch (IOException e)
                {
                    return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, e.Message, e);
                }
                catch (Exception e)
                {
                    return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, e.Message, e);
                }

                return amazon.lib.ResultInfo.Ok;
            }
            /// <summary>
            /// File.Create replaces any existing file. A null or empty order map is saved as no
            /// order at all, and the presets are written as given, with no filtering.
            /// </summary>
            public amazon.lib.ResultInfo Export(string filePath, List<LinkPreset> _sets, Dictionary<Guid, int> orderMap)
            {
                try
                {
                    using (var fs = File.Create(filePath))
                    {
                        LinkPresetOrder ord = null;
                        if (orderMap != null && orderMap.Count > 0)
                        {
                            ord = new LinkPresetOrder() { Items = new List<LinkPresetOrder.Item>(orderMap.Count) };
                            foreach (var it in orderMap)
                            {
                                ord.Items.Add(new LinkPresetOrder.Item() { GUID = it.Key, Order = it.Value });
                            }
                        }
                        
                        var value = new LinkPresetFile() { Presets = _sets, Order = ord };

                        MarkerAPI.Cache.LinkPresets.Save(fs, value);
                    }
                }
                catch (IOException e)
                {
                    return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, e.Message, e);
                }
                catch (Exception e)
                {
                    return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, e.Message, e);
                }

                return amazon.lib.ResultInfo.Ok;
            }
        }
    }
}
