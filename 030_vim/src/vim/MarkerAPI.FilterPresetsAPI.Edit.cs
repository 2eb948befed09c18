/*
 * Keeps the open project's filter presets in a GUID map and an ordered list, applies local add,
 * change, delete and reorder requests to them and to the filter preset cache, and reconciles those
 * entries again when a matching operation is confirmed. Local calls filter their input, write to
 * THIS.cache.filterPresets, raise an event and call tryStartUpload. Confirmed or remote operations
 * reach endOperation, which removes the operation from the cache and dispatches to endAdd,
 * endChange, endDelete or endReorder. Operations received while syncList_execute is set are held
 * in cacheOpInExecSyncList instead of being applied. Import and Export read and write a presets
 * file that may carry an order section.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// Класс-оболочка для обеспечения доступа к функциям API связанным с пресетами фильтра
        /// </summary>
        public partial class FilterPresetsAPI
        {
            /// <summary>
            /// Presets in display order; holds the same instances as map, so removals look up the
            /// map's instance and pass that to list.Remove.
            /// </summary>
            List<MarkerFilterPreset> list = new List<MarkerFilterPreset>();
            /// <summary>
            /// Index of the presets in list by GUID; membership here decides whether Change, Delete
            /// and the end* methods treat a preset as loaded.
            /// </summary>
            Dictionary<Guid, MarkerFilterPreset> map = new Dictionary<Guid, MarkerFilterPreset>();

            /// <summary>
            /// Preset GUID to order position, handed to the cache by Reorder and replaced in full
            /// by endReorder once the cache accepts a confirmed order.
            /// </summary>
            Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();

            /// <summary>
            /// Only stores the owning MarkerAPI; list, map and orderMap start empty.
            /// </summary>
            protected internal FilterPresetsAPI(MarkerAPI api)
            {
                THIS = api;
            }

            /* ================================================================================================================================================
             * LOCAL
             * ================================================================================================================================================
             */

            #region ADD

            public bool Add(List<MarkerFilterPreset> _presets)
            {
                // Rejects the call when no project is open or the batch is null or empty; nothing
                // reaches the cache in that case.
                if (THIS.projectReference == null || _presets == null || _presets.Count == 0)
                {
                    return false;
                }

                var out_presets = new List<MarkerFilterPreset>(_presets.Count);

                // GUIDs already accepted from this batch, so a repeated GUID keeps only its first
                // occurrence.
                var gList = new HashSet<Guid>();

                foreach (MarkerFilterPreset preset in _presets)
                {
                    if (preset.GUID == Guid.Empty) continue;

                    if (gList.Contains(preset.GUID)) continue;

                    // Presets shared with everyone need a cloud project and the
                    // ManageIssueFilterSet permission; without both they are dropped silently
                    // while the rest of the batch still goes through.
                    if (preset.Share == MarkerFilterPreset.ShareEnum.Everyone)
                    {
                        if (!THIS.projectReference.IsCloudProject() || (!THIS.cache.IsEnable(null, Marker.OP.ManageIssueFilterSet)))
                        {
                            continue;
                        }
                    }

                    // A GUID that is already loaded is not added again; existing presets go
                    // through Change.
                    if (this.map.ContainsKey(preset.GUID)) continue;

                    gList.Add(preset.GUID);
                    out_presets.Add(preset);
                }

                // Returns false when every preset was filtered out, for example a batch of two
                // presets with the same GUID that is already in map.
                if (out_presets.Count == 0) return false;

                // The cache receives the accepted presets first; map and list then take the same
                // instances.
                THIS.cache.filterPresets.Add(out_presets);

                foreach (var preset in out_presets)
                {
                    map.Add(preset.GUID, preset);
                    list.Add(preset);
                }

                // Listeners hear only the accepted presets, then tryStartUpload is asked to push
                // the pending operation.
                sendEvent(MarkerFilterPresetOperation.Code.Add, out_presets);

                tryStartUpload();

                return true;
            }

            /// <summary>
            /// Handles a confirmed Add. A preset missing from map is added back unless the cache
            /// still logs a Delete for its GUID, meaning it was removed locally after the add went
            /// out; a preset already in map is merged instead, and only merges that change fields
            /// raise a change event.
            /// </summary>
            private void endAdd(List<MarkerFilterPreset> out_presets)
            {
                if (out_presets == null || out_presets.Count == 0)
                {
                    return;
                }

                List<MarkerFilterPreset> reAdd = null;
                List<MarkerFilterPreset> childAddList = null;

                foreach (MarkerFilterPreset preset in out_presets)
                {
                    if (!this.map.ContainsKey(preset.GUID))
                    {
                        if (THIS.cache.filterPresets.existLog(preset.GUID, MarkerFilterPresetOperation.Code.Delete, false)) continue;

                        if (reAdd == null) reAdd = new List<MarkerFilterPreset>(out_presets.Count);
                        reAdd.Add(preset);
                    }
                    else
                    {
                        if (preset.GUID == Guid.Empty) continue;

                        if (childAddList == null) childAddList = new List<MarkerFilterPreset>(out_presets.Count);
                        childAddList.Add(preset);
                    }
                }

                if (reAdd != null)
                {
                    foreach (MarkerFilterPreset preset in reAdd)
                    {
                        map.Add(preset.GUID, preset);
                        list.Add(preset);
                        // The cache is given a new MarkerFilterPreset built from the preset, while
                        // map and list keep the received instance.
                        THIS.cache.filterPresets.EndAdd(new MarkerFilterPreset(preset));
                    }

                    sendEvent(MarkerFilterPresetOperation.Code.Add, reAdd);
                }

                if (childAddList != null)
                {
                    var listChanged = _endChanged(childAddList);
                    if (listChanged != null) sendEventChanged(listChanged);
                }
            }

            #endregion

            #region CHANGE

            /// <summary>
            /// Changes loaded presets only, with the same empty-GUID and duplicate rules as Add;
            /// the sharing check also looks at the cached version, so moving a preset into or out
            /// of Everyone needs the permission.
            /// </summary>
            public bool Change(List<MarkerFilterPreset> _presets)
            {
                if (THIS.projectReference == null || _presets == null || _presets.Count == 0)
                {
                    return false;
                }

                var out_presets = new List<MarkerFilterPreset>(_presets.Count);

                var gList = new HashSet<Guid>();

                foreach (MarkerFilterPreset preset in _presets)
                {
                    if (preset.GUID == Guid.Empty) continue;

                    if (gList.Contains(preset.GUID)) continue;

                    if (!this.map.ContainsKey(preset.GUID)) continue;

                    var old = THIS.cache.filterPresets.Get(preset.GUID);

                    if (preset.Share == MarkerFilterPreset.ShareEnum.Everyone || old.Share == MarkerFilterPreset.ShareEnum.Everyone)
                    {
                        if (!THIS.projectReference.IsCloudProject() || (!THIS.cache.IsEnable(null, Marker.OP.ManageIssueFilterSet)))
                        {
                            continue;
                        }
                    }

                    gList.Add(preset.GUID);
                    out_presets.Add(preset);
                }

                if (out_presets.Count == 0) return false;

                // The cache applies the changes and returns what changed; null means nothing was
                // applied, so false is returned with no event and no upload.
                var listChanged = THIS.cache.filterPresets.Change(out_presets);

                if (listChanged == null) return false;

                sendEventChanged(listChanged);

                tryStartUpload();

                return true;
            }

            /// <summary>
            /// Handles a confirmed Edit or Visibility operation: presets no longer in map, for
            /// example deleted locally meanwhile, are ignored and the rest are merged.
            /// </summary>
            private void endChange(List<MarkerFilterPreset> out_presets)
            {
                if (out_presets == null || out_presets.Count == 0)
                {
                    return;
                }

                var listConfirm = new List<MarkerFilterPreset>(out_presets.Count);

                foreach (var p in out_presets)
                {
                    if (this.map.ContainsKey(p.GUID))
                    {
                        listConfirm.Add(p);
                        continue;
                    }
                }

                var listChanged = _endChanged(listConfirm);

                if (listChanged != null) sendEventChanged(listChanged);
            }

            /// <summary>
            /// Merges each preset into the instance held in map and keeps only results whose Fields
            /// is nonzero; returns null rather than an empty list when nothing changed. Every
            /// preset must be in map, otherwise the indexer throws KeyNotFoundException.
            /// </summary>
            private List<MarkerFilterPresetChanges> _endChanged(List<MarkerFilterPreset> list)
            {
                List<MarkerFilterPresetChanges> confirmed = null;

                foreach (MarkerFilterPreset preset in list)
                {
                    MarkerFilterPresetChanges op = THIS.cache.filterPresets.Merge(preset, this.map[preset.GUID]);

                    if (op.Fields != 0)
                    {
                        if (confirmed == null) confirmed = new List<MarkerFilterPresetChanges>();
                        confirmed.Add(op);
                    }
                }

                return confirmed;
            }

            #endregion

            #region DELETE

            /// <summary>
            /// Deletes loaded presets; a preset shared with everyone, either in the request or in
            /// the cache, needs a cloud project and ManageIssueFilterSet.
            /// </summary>
            public bool Delete(List<MarkerFilterPreset> _presets)
            {
                if (THIS.projectReference == null || _presets == null || _presets.Count == 0)
                {
                    return false;
                }

                var out_presets = new List<MarkerFilterPreset>(_presets.Count);

                var gList = new HashSet<Guid>();

                foreach (MarkerFilterPreset preset in _presets)
                {
                    if (preset.GUID == Guid.Empty) continue;

                    if (gList.Contains(preset.GUID)) continue;

                    if (!map.ContainsKey(preset.GUID)) continue;

                    var old = THIS.cache.filterPresets.Get(preset.GUID);

                    if (preset.Share == MarkerFilterPreset.ShareEnum.Everyone || old.Share == MarkerFilterPreset.ShareEnum.Everyone)
                    {
                        if (!THIS.projectReference.IsCloudProject() || (!THIS.cache.IsEnable(null, Marker.OP.ManageIssueFilterSet)))
                        {
                            continue;
                        }
                    }

                    gList.Add(preset.GUID);
                    out_presets.Add(preset);
                }

                if (out_presets.Count == 0) return false;

                // The instance from map is removed from list because list holds that instance,
                // which may not be the object the caller passed.
                foreach (MarkerFilterPreset preset in out_presets)
                {
                    MarkerFilterPreset o = map[preset.GUID];
                    map.Remove(preset.GUID);
                    list.Remove(o);
                }

                THIS.cache.filterPresets.Delete(out_presets);

                sendEvent(MarkerFilterPresetOperation.Code.Delete, out_presets);

                tryStartUpload();

                return true;
            }

            /// <summary>
            /// Handles a confirmed Delete: only GUIDs still in map are removed, and the event
            /// carries the loaded instances rather than the received ones.
            /// </summary>
            private void endDelete(List<MarkerFilterPreset> out_presets)
            {
                if (out_presets == null || out_presets.Count == 0)
                {
                    return;
                }

                List<MarkerFilterPreset> deleted = null;

                foreach (MarkerFilterPreset preset in out_presets)
                {
                    if (this.map.ContainsKey(preset.GUID))
                    {
                        if (deleted == null) deleted = new List<MarkerFilterPreset>(out_presets.Count);
                        deleted.Add(map[preset.GUID]);
                        continue;
                    }
                }

                if (deleted == null) return;

                foreach (var o in deleted)
                {
                    map.Remove(o.GUID);
                    list.Remove(o);
                    THIS.cache.filterPresets.EndDelete(o);
                }

                sendEvent(MarkerFilterPresetOperation.Code.Delete, deleted);
            }

            #endregion


            #region REORDER

            /// <summary>
            /// Обновить порядок очереди пресетов фильтра согласно порядку сохраненному в orderMap
            /// </summary>
            /// <returns>true - запрос на обновление выполнен. false - не выполнен</returns>
            public bool Reorder()
            {
                if (THIS.projectReference == null)
                {
                    return false;
                }

                // The cache decides whether the stored orderMap is applied; on false no event is
                // raised and nothing is uploaded.
                if (!THIS.cache.filterPresets.Reorder(this.orderMap))
                {
                    return false;
                }

                sendEventReorder();

                tryStartUpload();

                return true;
            }

            /// <summary>
            /// Applies a confirmed order where the first Order seen per GUID wins, e.g. items
            /// (A,1),(A,3),(B,2) give {A:1, B:2}. The orderMap field is replaced only after the
            /// cache's EndReorder accepts the new map.
            /// </summary>
            private void endReorder(List<MarkerFilterPresetsOrder.Item> out_orders)
            {
                if (out_orders == null || out_orders.Count == 0)
                {
                    return;
                }

                var orderMap = new Dictionary<Guid, int>(out_orders.Count);

                foreach (var i in out_orders) if (!orderMap.ContainsKey(i.GUID)) orderMap.Add(i.GUID, i.Order);

                if (!THIS.cache.filterPresets.EndReorder(orderMap)) return;

                // The local orderMap shadows the field here, hence this.orderMap for the copy.
                this.orderMap.Clear();

                foreach (var i in orderMap) this.orderMap.Add(i.Key, i.Value);

                sendEventReorder();

            }


            #endregion

            #region UPLOAD

            /// <see cref="MarkerAPI.PresetsAPI.RemotePresetsOperation(MarkerPresetOperation.Code, string)"/>
            public void RemoteFilterPresetsOperation(MarkerFilterPresetOperation op)
            {
                // Remote operations are ignored with no project open or in read-only mode. The
                // project reference stamped on op lets endOperation drop it if another project is
                // open by the time it is applied.
                if (THIS.projectReference == null || THIS.IsReadOnly()) return;

                op.projectReference = THIS.projectReference;

                // During a list sync the operation is held back for replay after the sync;
                // otherwise it is applied at once as a successful result.
                if (syncList_execute)
                {
                    if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<MarkerFilterPresetOperation>();
                    cacheOpInExecSyncList.Add(op);
                }
                else
                {
                    endOperation(amazon.lib.ResultInfo.Ok, op);
                }
            }

            private void endOperation(amazon.lib.ResultInfo res, MarkerFilterPresetOperation op)
            {
                // Drops results that belong to a project other than the one now open.
                if (!object.Equals(THIS.projectReference, op.projectReference)) return;

                // The operation is removed from the cache for any result; only a success goes on
                // to update the loaded presets.
                THIS.cache.filterPresets.RemoveOperation(res, op);

                if (res.IsOk)
                {
                    switch (op.code)
                    {
                        case MarkerFilterPresetOperation.Code.Add:
                            endAdd(op.out_presets);
                            break;
                        // Edit and Visibility both reconcile through endChange; other codes only
                        // leave the cache.
                        case MarkerFilterPresetOperation.Code.Edit:
                        case MarkerFilterPresetOperation.Code.Visibility:
                            endChange(op.out_presets);
                            break;
                        case MarkerFilterPresetOperation.Code.Delete:
                            endDelete(op.out_presets);
                            break;
                        case MarkerFilterPresetOperation.Code.Reorder:
                            endReorder(op.out_orders);
                            break;
                    }
                }
            }
            #endregion


            #region IMPORT/EXPORT

            /// <summary>
            /// Загружеает данные для импорта из указанного файла
            /// </summary>
            public amazon.lib.ResultInfo Import(string filePath, out List<MarkerFilterPreset> presets, out Dictionary<Guid, int> orderMap)
            {
                // Both outputs start null, so callers get null on failure and orderMap stays null
                // when the file has no order items.
                presets = null;
                orderMap = null;

                // An IOException becomes an IOError result and any other exception an
                // UnexpectedError result, each carrying the message and the exception; nothing is
                // thrown to the caller.
                try
                {
                    using (var file = File.OpenRead(filePath))
                    {
                        MarkerFilterPresetsFile data = Cache.FilterPresets.Load(file);
                        presets = data.Presets;

                        if (data.PresetsOrder != null && data.PresetsOrder.Items != null)
                        {
                            if (data.PresetsOrder.Items.Count > 0)
                            {
                                orderMap = new Dictionary<Guid, int>(data.PresetsOrder.Items.Count);

                                foreach (var item in data.PresetsOrder.Items)
                                {
                                    // Order items with an empty GUID are skipped and a repeated
                                    // GUID keeps its first Order.
                                    if (item.GUID == Guid.Empty) continue;

                                    if (!orderMap.ContainsKey(item.GUID)) orderMap.Add(item.GUID, item.Order);
                                }
                            }
                        }
                    }
                }
                catch (IOException ex) { return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, ex.Message, ex); }
                catch (Exception ex) { return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, ex.Message, ex); }

                return amazon.lib.ResultInfo.Ok;
            }

            /// <summary>
            /// Сохраняет пресеты и порядок для экспорта в указанный файл
            /// </summary>
            public amazon.lib.ResultInfo Export(string filePath, List<MarkerFilterPreset> presets, Dictionary<Guid, int> orderMap)
            {
                try
                {
                    // File.Create creates the target file or overwrites an existing one.
                    using (var file = File.Create(filePath))
                    {
                        MarkerFilterPresetsOrder order = null;

                        // With a null or empty orderMap, PresetsOrder is left null.
                        if (orderMap != null && orderMap.Count > 0)
                        {
                            order = new MarkerFilterPresetsOrder()
                            {
                                Items = new List<MarkerFilterPresetsOrder.Item>(orderMap.Count)
                            };
                            // Items follow the dictionary's enumeration order; each Order value
                            // carries the position itself.
                            foreach (var pair in orderMap)
                            {
                                order.Items.Add(new MarkerFilterPresetsOrder.Item() { GUID = pair.Key, Order = pair.Value });
                            }
                        }

                        MarkerFilterPresetsFile data = new MarkerFilterPresetsFile() { Presets = presets, PresetsOrder = order };
                        Cache.FilterPresets.Save(file, data);
                    }
                }
                catch (IOException ex) { return new amazon.lib.ResultInfo(amazon.lib.Result.IOError, ex.Message, ex); }
                catch (Exception ex) { return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, ex.Message, ex); }

                return amazon.lib.ResultInfo.Ok;
            }

            #endregion
        }

    }
}
