/*
 * Applies edits, merges, deletions and reorders of favorite attributes to a local SQLite cache.
 * When THIS.UseLog is set, it also queues matching entries in the FavoriteAttribLog table. Each
 * write runs in a lambda passed to THIS.try_transaction_commit, which hands it the connection and
 * expects a ResultInfo back. Log entries are grouped by request_id: an entry whose request_id
 * equals its own id starts a group, and later entries in the same call may reuse that value. The
 * End* methods write no new log entries, RemoveOperation drops one group by request_id, and the
 * display order is kept in a single dbFavoriteOrder row with id 1.
 */
using amazon.lib;
using ralveto;
using System;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            public partial class FavoriteAttribs
            {
                /// <summary>
                /// Overwrites each cached row whose guid matches a view attribute and returns the
                /// attributes that had a row. Guids with no row are skipped without error. An
                /// attribute is returned even when its new bytes equal the stored ones, because
                /// only the logging step compares bytes. When no guid matched, the lambda reports
                /// NoChanges.
                /// </summary>
                public List<FavoriteAttrib> Change(List<FavoriteAttrib> view_fas)
                {
                    List<FavoriteAttrib> changedList = new List<FavoriteAttrib>(view_fas.Count);
                    // Returns before any database access, so a closed cache looks the same to the
                    // caller as a list with no matching rows.
                    if (!IsOpen) return changedList;

                    ResultInfo res = THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        foreach (FavoriteAttrib view_fa in view_fas)
                        {
                            dbFavoriteAttrib row = dbc.Table<dbFavoriteAttrib>().Where(row => row.guid == view_fa.guid).FirstOrDefault();
                            dbFavoriteAttrib new_row = null;
                            if (row != null)
                            {
                                // Kept before the overwrite because new_row is the same object as
                                // row, so row.favorite no longer holds the old bytes once the next
                                // lines run.
                                byte[] old_favorite = row.favorite;

                                new_row = row;
                                new_row.favorite = FavoriteAttrib.SerializeToBytes(view_fa);
                                // The row is written before any logging, so the cache holds the
                                // new value whether or not UseLog is set.
                                dbc.Update(new_row);
                                if (THIS.UseLog)
                                {
                                    FavoriteAttrib old_fa = FavoriteAttrib.Deserialize(old_favorite);
                                    // A share change gets its own Visibility entry. old_favorite is
                                    // then re-serialized with the new share value, so the check
                                    // below sees only the other differences. A share-only change
                                    // therefore logs Visibility and no Edit.
                                    if (old_fa.share != view_fa.share)
                                    {
                                        dbFavoriteAttribLog dbo = new dbFavoriteAttribLog
                                        {
                                            guid = new_row.guid,
                                            favorite = new_row.favorite,
                                            op = (int)FavoriteAttribOperation.Code.Visibility,
                                            request_id = 0
                                        };
                                        dbc.Insert(dbo);
                                        // The autoincrement id is only known after Insert, so a
                                        // second Update is needed to make request_id equal the id.
                                        // This puts the Visibility entry in a group of its own.
                                        dbo.request_id = dbo.id;
                                        dbc.Update(dbo);
                                        old_fa.share = view_fa.share;
                                        old_favorite = FavoriteAttrib.SerializeToBytes(old_fa);
                                    }

                                    // When share and another field both changed, this branch adds
                                    // an Edit entry after the Visibility one, so one call yields
                                    // two entries with separate request ids.
                                    if (!Utils.IsEquals(new_row.favorite, old_favorite))
                                    {
                                        // 失敗しても続ける
                                        clearLogChanged(dbc, view_fa, FavoriteAttribOperation.Code.Edit);

                                        // The Edit entry carries the full serialized value as
                                        // stored in the row, not just the changed fields, and like
                                        // the Visibility entry it forms its own group.
                                        dbFavoriteAttribLog dbo = new dbFavoriteAttribLog
                                        {
                                            guid = new_row.guid,
                                            favorite = new_row.favorite,
                                            op = (int)FavoriteAttribOperation.Code.Edit,
                                            request_id = 0
                                        };
                                        dbc.Insert(dbo);
                                        dbo.request_id = dbo.id;
                                        dbc.Update(dbo);
                                    }
                                }
                                changedList.Add(view_fa);
                            }
                        }
                        return changedList.Count > 0 ? ResultInfo.Ok : new ResultInfo(Result.NoChanges, null);
                    });

                    return changedList;
                }

                /// <summary>
                /// Stores new_fa over the cached row that matches view_fa.guid and copies it into
                /// view_fa through set, then returns view_fa. Returns null when no row exists or
                /// when new_fa serializes to exactly the bytes already stored. No log entry is
                /// written.
                /// </summary>
                public FavoriteAttrib Merge(FavoriteAttrib new_fa, FavoriteAttrib view_fa)
                {
                    THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        dbFavoriteAttrib row = dbc.Table<dbFavoriteAttrib>().Where(row => row.guid == view_fa.guid).FirstOrDefault();
                        if(row != null)
                        {
                            byte[] new_bin = FavoriteAttrib.SerializeToBytes( new_fa );
                            bool ef = Utils.IsEquals( new_bin, row.favorite );
                            if(ef)
                            {
                                // view_fa is a captured parameter, so assigning null inside the
                                // lambda changes the value returned after the call.
                                view_fa = null;
                            }
                            else
                            {
                                view_fa.set( new_fa );
                                row.favorite = new_bin;
                                dbc.Update( row );
                            }
                        }
                        else
                        {
                            view_fa = null;
                        }
                        return view_fa != null ? ResultInfo.Ok : new ResultInfo( Result.NoChanges, null );
                    });
                    return view_fa;
                }

                /// <summary>
                /// Removes each cached row whose guid matches. When clearLogDeleted returns false
                /// and UseLog is set, it also queues a Delete entry that carries only the guid.
                /// Guids with no row are skipped, and the transaction's ResultInfo is returned.
                /// </summary>
                public ResultInfo Delete(List<FavoriteAttrib> view_fas)
                {
                    if(!IsOpen) return new ResultInfo( Result.UnexpectedError, "CacheFavoriteAttribs is closed" );

                    return THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        // Delete entries are batched. The first entry of a batch takes its own id
                        // as request_id, later ones reuse it, and after PAGE_SIZE entries the key
                        // resets to 0. For example, with a PAGE_SIZE of 200, 450 logged deletes
                        // make three groups of 200, 200 and 50.
                        long db_request_id = 0;
                        int db_count = 0;
                        foreach (FavoriteAttrib view_fa in view_fas)
                        {
                            var row = dbc.Table<dbFavoriteAttrib>().Where(row => row.guid == view_fa.guid).FirstOrDefault();
                            if (row != null)
                            {
                                // The row is removed before clearLogDeleted runs, and that call's
                                // result decides whether a Delete entry is still needed.
                                dbc.Delete<dbFavoriteAttrib>(row.id);

                                // clearLogDeleted is evaluated first, so it runs even when UseLog
                                // is false.
                                if (!clearLogDeleted( dbc, view_fa ) && THIS.UseLog)
                                {
                                    dbFavoriteAttribLog dbo = new dbFavoriteAttribLog
                                    {
                                        guid = row.guid,
                                        op = (int)FavoriteAttribOperation.Code.Delete,
                                        request_id = db_request_id
                                    };
                                    dbc.Insert(dbo);
                                    if (db_request_id == 0)
                                    {
                                        db_request_id = dbo.id;
                                        dbo.request_id = db_request_id;
                                        dbc.Update(dbo);
                                    }
                                    db_count++;
                                    if (db_count >= PAGE_SIZE)
                                    {
                                        db_count = 0;
                                        db_request_id = 0;
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }
                
                /// <summary>
                /// Calls clearLogDeleted for set, then deletes every cache row with its guid by
                /// SQL, writing no new log entry.
                /// </summary>
                public void EndDelete(FavoriteAttrib set)
                {
                    THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        // logを削除してからデータベースから削除
                        clearLogDeleted( dbc, set );
                        long ret = dbc.ExecuteScalar<long>("DELETE FROM FavoriteAttrib WHERE guid == ?", set.guid);

                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// Saves the order through reorder. Only when that returns true and UseLog is set
                /// does it replace any pending Reorder entries with one new entry. Returns false,
                /// logging nothing, when reorder returns false.
                /// </summary>
                public bool Reorder(Dictionary<Guid, int> viewMap)
                {
                    if(!reorder(viewMap)) return false;

                    if (THIS.UseLog)
                    {
                        THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) => {
                            clearLogReorder(dbc);
                            if (THIS.UseLog)
                            {
                                // Row 1 is read back rather than rebuilt from viewMap, so the log
                                // entry holds exactly the bytes reorder stored in that row.
                                dbFavoriteOrder row = dbc.Find<dbFavoriteOrder>(1);

                                dbFavoriteAttribLog dbo = new dbFavoriteAttribLog
                                {
                                    order = row.order,
                                    op = (int)FavoriteAttribOperation.Code.Reorder,
                                    request_id = 0
                                };
                                dbc.Insert(dbo);
                                dbo.request_id = dbo.id;
                                dbc.Update(dbo);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    return true;
                }

                /// <summary>
                /// Compares map with the stored order and rewrites order row 1 only when they
                /// differ. The lambda's result is reduced to IsOk, so a NoChanges outcome returns
                /// whatever IsOk reports for it.
                /// </summary>
                private bool reorder(Dictionary<Guid, int> map)
                {
                    return THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        dbFavoriteOrder row = dbc.Find<dbFavoriteOrder>(1);

                        if (row != null)
                        {
                            FavoriteAttribOrder order = FavoriteAttribOrder.Deserialize(row.order);
                            // The orders count as equal when the counts match and each stored
                            // item's GUID maps to the same Order in map. For example, stored A→0,
                            // B→1 with map {A:0, B:1} is left alone, while {A:1, B:0} is
                            // rewritten. A missing row or null Items always leads to a rewrite.
                            if (order.Items != null && map.Count == order.Items.Count)
                            {
                                bool ef = true;
                                foreach (FavoriteAttribOrder.Item item in order.Items)
                                {
                                    int order_;
                                    if (map.TryGetValue(item.GUID, out order_))
                                    {
                                        if (item.Order != order_)
                                        {
                                            ef = false;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        ef = false;
                                        break;
                                    }
                                }
                                if (ef) return new ResultInfo(Result.NoChanges, null);
                            }
                        }

                        FavoriteAttribOrder new_order;
                        {
                            new_order = new FavoriteAttribOrder
                            {
                                Items = new List<FavoriteAttribOrder.Item>(),
                            };
                            // Items are added in the dictionary's enumeration order, and positions
                            // come only from each item's Order value. update_guid is called on
                            // every item before it is added.
                            foreach (KeyValuePair<Guid, int> kv in map)
                            {
                                FavoriteAttribOrder.Item item = new FavoriteAttribOrder.Item()
                                {
                                    GUID = kv.Key,
                                    Order = kv.Value
                                };
                                item.update_guid();
                                new_order.Items.Add(item);
                            }
                        }

                        dbFavoriteOrder new_row = new dbFavoriteOrder
                        {
                            id = 1,
                            order = FavoriteAttribOrder.SerializeToBytes( new_order )
                        };
                        // Insert is used when row 1 did not exist and Update otherwise, always
                        // with the fixed id 1.
                        if (row == null)
                            dbc.Insert(new_row);
                        else
                            dbc.Update(new_row);

                        return ResultInfo.Ok;
                    }).IsOk;
                }
                
                /// <summary>
                /// Stores the order the same way as Reorder but writes no log entry.
                /// </summary>
                public bool EndReorder(Dictionary<Guid, int> map)
                {
                    return reorder(map);
                }


                /// <summary>
                /// Deletes every FavoriteAttribLog entry whose request_id equals op.db_request_id,
                /// which removes one whole queued group at once.
                /// </summary>
                public void RemoveOperation(ResultInfo res, FavoriteAttribOperation op)
                {
                    THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        long ret = dbc.ExecuteScalar<long>("DELETE FROM FavoriteAttribLog WHERE request_id == ?", op.db_request_id);
                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// Keeps the owning cache in THIS, and every database call in this class goes
                /// through it.
                /// </summary>
                public FavoriteAttribs(MarkerAPI.Cache cache)
                {
                    THIS = cache;
                }
            }
        }
    }
}
