/*
 * Manages filter presets in the local cache: rows of the FilterPreset table, a single order row
 * with id 1, and, when THIS.UseLog is set, changes queued in FilterPresetLog under request_id
 * groups. Change merges each edited preset into its stored copy through Merge, then logs
 * Visibility and Edit entries. Merge also takes incoming presets, but only overwrites fields the
 * view has not changed. Add, Delete and Reorder queue Add, Delete or Reorder entries, while
 * EndAdd, EndDelete and EndReorder make the same table changes without logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using amazon.lib;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            public partial class FilterPresets
            {
                /// <summary>
                /// Deletes queued entries with this guid and op, so the entry about to be written
                /// replaces them. Rows of the request in execute_request_id are kept, because that
                /// request is the one being sent.
                /// </summary>
                private void clearLogChanged(SQLiteConnection dbc, MarkerFilterPreset set, MarkerFilterPresetOperation.Code code)
                {
                    dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog WHERE guid == ? AND request_id != ? AND op == ?", set.guid, execute_request_id, (int)code);
                }
                /// <summary>
                /// Same rule for Reorder entries, so only one pending reorder remains and it holds
                /// the latest full order.
                /// </summary>
                private void clearLogReorder(SQLiteConnection dbc)
                {
                    dbc.ExecuteScalar<long>(string.Format("DELETE FROM FilterPresetLog WHERE request_id != {0} AND op == {1}", execute_request_id, (int)MarkerFilterPresetOperation.Code.Reorder));
                }
                /// <summary>
                /// Reports whether an entry with this guid and op is queued. By default the
                /// executing request is left out; exlude_execute false counts it as well.
                /// </summary>
                public bool existLog(Guid GUID, MarkerFilterPresetOperation.Code code, bool exlude_execute = true)
                {
                    bool exist = false;
                    THIS.try_transaction_rollback((dbc) =>
                    {
                        if (exlude_execute)
                            exist = dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE guid == '{0}' AND request_id != {1} AND op == {2} LIMIT 1)", GUID.ToString(), execute_request_id, (int)code)) == 1;
                        else
                            exist = dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE guid == '{0}' AND op == {1} LIMIT 1)", GUID.ToString(), (int)code)) == 1;

                        return ResultInfo.Ok;
                    }, false);
                    return exist;
                }
                /// <summary>
                /// Reports whether a Reorder entry is waiting to be sent, not counting the executing
                /// request.
                /// </summary>
                public bool existLogReorder()
                {
                    bool exist = false;
                    THIS.try_transaction_rollback((dbc) =>
                    {
                        exist = dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE request_id != {0} AND op == {1} LIMIT 1)", execute_request_id, (int)MarkerFilterPresetOperation.Code.Reorder)) == 1;
                        return ResultInfo.Ok;
                    }, false);
                    return exist;
                }
                /// <summary>
                /// Stores new presets. With logging on, it queues Add entries in pages of at
                /// most PAGE_SIZE rows sharing one request_id. With PAGE_SIZE 50, 120 presets give
                /// requests of 50, 50 and 20 rows.
                /// </summary>
                public void Add(List<MarkerFilterPreset> view_sets)
                {
                    long request_id = 0;
                    int size = 0;

                    THIS.try_transaction_commit((dbc) =>
                    {
                        foreach (MarkerFilterPreset it in view_sets)
                        {
                            Cache.dbFilterPreset dbSet = new Cache.dbFilterPreset();
                            dbSet.Set(it);
                            dbc.Insert(dbSet);

                            if (THIS.UseLog)
                            {
                                Cache.dbFilterPresetLog dbLog = new Cache.dbFilterPresetLog();
                                dbLog.Set(dbSet);

                                dbLog.op = (int)MarkerFilterPresetOperation.Code.Add;
                                dbLog.request_id = request_id;

                                dbc.Insert(dbLog);
                                // The first row of a page is inserted with request_id 0, then
                                // takes its own new id, which the following rows reuse as their
                                // request_id.
                                if (request_id == 0)
                                {
                                    request_id = dbLog.id;
                                    dbLog.request_id = request_id;
                                    dbc.Update(dbLog);
                                }

                                ++size;
                                // Reaching PAGE_SIZE resets both counters, so the next preset
                                // opens a new request.
                                if (size >= PAGE_SIZE)
                                {
                                    size = 0;
                                    request_id = 0;
                                }
                            }

                        }
                        return ResultInfo.Ok;
                    }, false, true);
                }
                /// <summary>
                /// Stores a preset without any log entry, whatever UseLog says. Add is the logging
                /// counterpart.
                /// </summary>
                public void EndAdd(MarkerFilterPreset view_set)
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        Cache.dbFilterPreset dbSet = new Cache.dbFilterPreset();
                        dbSet.Set(view_set);
                        dbc.Insert(dbSet);
                        return ResultInfo.Ok;
                    }, false, true);
                }
                /// <summary>
                /// Applies local edits. Each preset goes through Merge(null, ...), which commits on
                /// its own, and only presets with changed fields are kept. Returns null, not an
                /// empty list, when nothing changed. Logging happens afterwards in one further
                /// transaction.
                /// </summary>
                public List<MarkerFilterPresetChanges> Change(List<MarkerFilterPreset> view_presets)
                {
                    List<MarkerFilterPresetChanges> changedFields = null;
                    MarkerFilterPresetChanges res;
                    foreach (MarkerFilterPreset it in view_presets)
                    {
                        res = Merge(null, it);
                        if (res.Fields != MarkerFilterPreset.Field.None)
                        {
                            if (changedFields == null)
                                changedFields = new List<MarkerFilterPresetChanges>(view_presets.Count);
                            changedFields.Add(res);
                        }
                    }
                    if (THIS.UseLog == true && changedFields != null)
                    {
                        THIS.try_transaction_commit((dbc) =>
                        {
                            foreach (MarkerFilterPresetChanges it in changedFields)
                            {
                                // A Share change becomes a Visibility entry. Older queued
                                // Visibility entries for the preset are cleared first, so only the
                                // newest remains.
                                if ((it.Fields & MarkerFilterPreset.Field.Share) == MarkerFilterPreset.Field.Share)
                                {
                                    clearLogChanged(dbc, it.Preset, MarkerFilterPresetOperation.Code.Visibility);
                                    Cache.dbFilterPresetLog dbLog = new Cache.dbFilterPresetLog();
                                    dbLog.Set(it.Preset);

                                    dbLog.op = (int)MarkerFilterPresetOperation.Code.Visibility;
                                    dbLog.request_id = 0;
                                    dbc.Insert(dbLog);
                                    // Each of these entries is its own request: request_id is set
                                    // to the row id SQLite just assigned.
                                    dbLog.request_id = dbLog.id;
                                    dbc.Update(dbLog);
                                }
                                // Any field other than Share becomes one Edit entry, and older
                                // Edits are not cleared. Renaming and sharing a preset in one call
                                // queues a Visibility entry, then an Edit entry, as two requests.
                                if ((it.Fields & ~MarkerFilterPreset.Field.Share) != 0)
                                {
                                    Cache.dbFilterPresetLog dbLog = new Cache.dbFilterPresetLog();
                                    dbLog.Set(it.Preset);

                                    dbLog.op = (int)MarkerFilterPresetOperation.Code.Edit;
                                    dbLog.request_id = 0;
                                    dbc.Insert(dbLog);
                                    dbLog.request_id = dbLog.id;
                                    dbc.Update(dbLog);
                                }
                            }
                            return ResultInfo.Ok;
                        }, false, true);
                    }
                    return changedFields;
                }
                

                /// <summary>
                /// Merges field by field into the stored copy. With new_preset null, the change is
                /// local: view_preset is the source and every differing field is written. Otherwise
                /// new_preset is an incoming version, and a field is taken only where view_preset
                /// still equals the stored value; it is then copied into both the stored and the
                /// view objects. Fields flags what was taken, and the row is updated only if some
                /// field changed.
                /// </summary>
                public MarkerFilterPresetChanges Merge(MarkerFilterPreset new_preset, MarkerFilterPreset view_preset)
                {
                    MarkerFilterPresetChanges ch = new MarkerFilterPresetChanges
                    {
                        Preset = view_preset,
                        Fields = MarkerFilterPreset.Field.None
                    };
                    bool localChanges = (new_preset == null);
                    if (localChanges == true) new_preset = view_preset;
                    THIS.try_transaction_commit((dbc) =>
                    {
                        bool changed = false;

                        // Looks up the stored row by the guid of new_preset, which for local
                        // changes is view_preset itself.
                        Cache.dbFilterPreset dbFilterPreset = dbc.Table<Cache.dbFilterPreset>().Where(row => row.guid == new_preset.guid).FirstOrDefault();
                        MarkerFilterPreset cloudPreset = MarkerFilterPreset.Deserialize(dbFilterPreset.preset);

                        // Example: the stored Name is "A". An incoming "C" with the view at "A"
                        // updates both to "C". With the view at "B", a local rename that differs
                        // from the stored value, the incoming name is skipped.
                        if (localChanges || view_preset.Name == cloudPreset.Name)
                        {
                            if (cloudPreset.Name != new_preset.Name)
                            {
                                cloudPreset.Name = new_preset.Name;
                                if (localChanges == false)
                                    view_preset.Name = new_preset.Name;
                                ch.Fields |= MarkerFilterPreset.Field.Name;
                                changed = true;
                            }
                        }
                        if (localChanges || view_preset.Share == cloudPreset.Share)
                        {
                            if (cloudPreset.Share != new_preset.Share)
                            {
                                cloudPreset.Share = new_preset.Share;
                                if (localChanges == false)
                                    view_preset.Share = new_preset.Share;
                                ch.Fields |= MarkerFilterPreset.Field.Share;
                                changed = true;
                            }
                        }
                        if (localChanges || MarkerFilterPreset.IsEquals(view_preset.Rules, cloudPreset.Rules))
                        {
                            if (MarkerFilterPreset.IsEquals(cloudPreset.Rules, new_preset.Rules) == false)
                            {
                                // Builds fresh lists of new Rule objects from new_preset's rules,
                                // so the stored and view presets get separate lists and Rule
                                // instances.
                                cloudPreset.Rules = new List<MarkerFilterPreset.Rule>(new_preset.Rules.Count);
                                if (localChanges == false)
                                    view_preset.Rules = new List<MarkerFilterPreset.Rule>(new_preset.Rules.Count);
                                foreach (MarkerFilterPreset.Rule it in new_preset.Rules)
                                {
                                    cloudPreset.Rules.Add(new MarkerFilterPreset.Rule(it));
                                    if (localChanges == false)
                                        view_preset.Rules.Add(new MarkerFilterPreset.Rule(it));
                                }
                                ch.Fields |= MarkerFilterPreset.Field.Rules;
                                changed = true;
                            }
                        }
                        if (localChanges || MarkerFilterPreset.IsEquals(view_preset.Sorting, cloudPreset.Sorting))
                        {
                            if (MarkerFilterPreset.IsEquals(cloudPreset.Sorting, new_preset.Sorting) == false)
                            {
                                cloudPreset.Sorting = MarkerFilterPreset.SortingPreset.New(new_preset.Sorting);
                                if (localChanges == false)
                                    view_preset.Sorting = MarkerFilterPreset.SortingPreset.New(new_preset.Sorting);
                                ch.Fields |= MarkerFilterPreset.Field.Sorting;
                                changed = true;

                            }
                        }

                        if (changed)
                        {
                            dbFilterPreset.Set(cloudPreset);
                            dbc.Update(dbFilterPreset);
                        }

                        // Returns NoChanges when no field moved. ch is returned either way, with
                        // Fields at None in that case.
                        return (changed) ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
                    }, false, true);
                    return ch;
                }
                /// <summary>
                /// Removes presets by guid; presets not found are skipped and not counted. With
                /// UseLog set, a Delete entry is queued unless clearLogDeleted returns true, and
                /// entries are paged by PAGE_SIZE as in Add.
                /// </summary>
                public void Delete(List<MarkerFilterPreset> view_sets)
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        long request_id = 0;
                        int size = 0;

                        foreach (MarkerFilterPreset view_set in view_sets)
                        {
                            Cache.dbFilterPreset dbSet = dbc.Table<Cache.dbFilterPreset>().Where(row => row.guid == view_set.guid).FirstOrDefault();
                            if (dbSet != null)
                            {
                                dbc.Delete<Cache.dbFilterPreset>(dbSet.id);

                                if (THIS.UseLog && !clearLogDeleted(dbc, view_set))
                                {
                                    Cache.dbFilterPresetLog dbLog = new Cache.dbFilterPresetLog();
                                    // dbSet has already been deleted from the table but is still
                                    // in memory, so its columns fill the log row.
                                    dbLog.Set(dbSet);

                                    dbLog.op = (int)MarkerFilterPresetOperation.Code.Delete;
                                    dbLog.request_id = request_id;

                                    dbc.Insert(dbLog);
                                    if (request_id == 0)
                                    {
                                        request_id = dbLog.id;
                                        dbLog.request_id = request_id;
                                        dbc.Update(dbLog);
                                    }

                                    ++size;
                                    if (size >= PAGE_SIZE)
                                    {
                                        size = 0;
                                        request_id = 0;
                                    }

                                }
                            }
                        }
                        return ResultInfo.Ok;
                    }, false, true);
                }
                /// <summary>
                /// Clears queued entries for the preset through clearLogDeleted, then deletes its
                /// row by guid, writing no Delete entry.
                /// </summary>
                public void EndDelete(MarkerFilterPreset set)
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        clearLogDeleted(dbc, set);
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPreset WHERE guid == ?", set.guid);
                        return ResultInfo.Ok;
                    }, false, true);
                }

                /// <summary>
                /// Saves the new order, then, with UseLog set, replaces any queued Reorder entry
                /// with one holding the full saved order. Returns false and logs nothing when
                /// reorder returns false.
                /// </summary>
                public bool Reorder(Dictionary<Guid, int> viewMap)
                {
                    if (reorder(viewMap) == false) return false;

                    if (THIS.UseLog)
                    {
                        THIS.try_transaction_commit((dbc) =>
                        {
                            clearLogReorder(dbc);
                            if (THIS.UseLog)
                            {
                                // Reads back the order row that reorder just wrote, so the log
                                // entry carries exactly the stored bytes.
                                Cache.dbFilterPresetOrder dbOrder = dbc.Find<Cache.dbFilterPresetOrder>(1);
                                Cache.dbFilterPresetLog dbLog = new Cache.dbFilterPresetLog
                                {
                                    order = dbOrder.order,
                                    op = (int)MarkerFilterPresetOperation.Code.Reorder,
                                    request_id = 0
                                };
                                dbc.Insert(dbLog);
                                dbLog.request_id = dbLog.id;
                                dbc.Update(dbLog);
                            }
                            return ResultInfo.Ok;
                        }, false, true);
                    }
                    return true;
                }
                /// <summary>
                /// Stores map as the order row with id 1, inserting it the first time and updating
                /// it afterwards. Returns IsOk of the lambda's result: Ok after writing, or
                /// NoChanges, without writing, when the stored order already equals map.
                /// </summary>
                private bool reorder(Dictionary<Guid, int> map)
                {
                    return THIS.try_transaction_commit((dbc) =>
                    {

                        Cache.dbFilterPresetOrder dbOrder = dbc.Find<Cache.dbFilterPresetOrder>(1);
                        if (dbOrder != null)
                        {
                            MarkerFilterPresetsOrder cloudOrder = MarkerFilterPresetsOrder.Deserialize(dbOrder.order);
                            // Equal means the same count, with every stored GUID found in map with
                            // the same Order. Example: stored a→0, b→1 against map a→0, b→1 is
                            // unchanged, while map a→1, b→0 differs and is written.
                            if (cloudOrder.Items != null && map.Count == cloudOrder.Items.Count)
                            {
                                bool same = true;
                                foreach (MarkerFilterPresetsOrder.Item it in cloudOrder.Items)
                                {
                                    if (map.TryGetValue(it.GUID, out int value))
                                    {
                                        if (it.Order != value)
                                        {
                                            same = false;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        same = false;
                                        break;
                                    }
                                }

                                if (same) return new ResultInfo(Result.NoChanges);
                            }
                        }
                        MarkerFilterPresetsOrder order = new MarkerFilterPresetsOrder
                        {
                            Items = new List<MarkerFilterPresetsOrder.Item>()
                        };
                        // Items are built in the dictionary's enumeration order; the Order values
                        // carry the positions.
                        foreach (KeyValuePair<Guid, int> kvp in map)
                        {
                            MarkerFilterPresetsOrder.Item it = new MarkerFilterPresetsOrder.Item { GUID = kvp.Key, Order = kvp.Value };
                            it.update_guid();
                            order.Items.Add(it);
                        }

                        Cache.dbFilterPresetOrder newOrder = new Cache.dbFilterPresetOrder
                        {
                            id = 1,
                            order = MarkerFilterPresetsOrder.SerializeToBytes(order)
                        };
                        if (dbOrder == null)
                            dbc.Insert(newOrder);
                        else
                            dbc.Update(newOrder);

                        return ResultInfo.Ok;

                    }, false, true).IsOk;
                }
                /// <summary>
                /// Saves the order without touching the log, exactly as reorder does.
                /// </summary>
                public bool EndReorder(Dictionary<Guid, int> map)
                {
                    return reorder(map);
                }
                /// <summary>
                /// Deletes every FilterPresetLog row whose request_id is op.db_request_id, removing
                /// the whole request in one statement.
                /// </summary>
                public void RemoveOperation(ResultInfo res, MarkerFilterPresetOperation op)
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        dbc.ExecuteScalar<long>(string.Format("DELETE FROM FilterPresetLog WHERE request_id == {0}", op.db_request_id));
                        return ResultInfo.Ok;
                    }, false, true);
                }

                /// <summary>
                /// Every method reaches the database, UseLog and the transaction helpers through
                /// this Cache.
                /// </summary>
                public FilterPresets(Cache cache)
                {
                    THIS = cache;
                }
            
            }
        }
    }
}
