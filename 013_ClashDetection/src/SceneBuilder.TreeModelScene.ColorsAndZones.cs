/*
 * Colors the given entities through the scene's items and keeps the zones state in step with the
 * current zones search set. ColorsSetAsync works on a pool thread. It marks each requested entity
 * in its database connection's selection bits, tagging them with a fresh clashes revision. It then
 * has every item fill one shared colour map, and clears the selection afterwards whatever the
 * outcome. zonesUpdateInternalAsync runs the zones update for the current search set reference and
 * records the result in the outer builder's fields.
 */
using amazon.lib;
using static ralveto.Project.Props5;
using FTS;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using UnityEngine;
using System.Threading;
using project;
using project.settings;
using static ralveto.Project.Props5.Search;
using vim;
using System.Linq;
using Unity.Mathematics;
using ralveto;
using ralveto.db;

public sealed partial class SceneBuilder
{
    partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {
        public async Task<(TreeModelResult result, Dictionary<EntityID, Color32> data)> ColorsSetAsync(List<EntityID> entityes, TreeModelCancelToken token, double timeout_sec)
        {
            // A null list gives UnexpectedError with a null map, while an empty list gives
            // UnexpectedError with an empty map, so callers can tell the two apart.
            if (null == entityes)
                return (TreeModelResult.UnexpectedError, null);
            if (0 == entityes.Count)
                return (TreeModelResult.UnexpectedError, new Dictionary<EntityID, Color32>(1));

            // request_start is paired with request_end in the finally block, so it is released on
            // success, cancel and exception alike.
            request_start(token, timeout_sec);
            return await Task.Run(() =>
            {
                var chl = new Dictionary<EntityID, Color32>(entityes.Count);
                try
                {
                    if (false == smartSelection.Empty)
                        unSelectedAll(); // чтоб не делалось для всех объектов. 

                    // A fresh revision lets each connection's selection bits be reset lazily, on
                    // the first entity that touches it, instead of clearing every connection up
                    // front. Connections with no requested entity keep their older revision tag.
                    incClashesRevision();
                    var clashes_rev = clashesRevision;
                    foreach (var e in entityes)
                    {
                        var ef = TryGetFactory(e);
                        // Entities whose factory is not a DBConnection are skipped without any
                        // error.
                        if (ef is DBConnection dbc)
                        {
                            var sa = dbc.IsSelectedStates;
                            if (sa.Revision != clashes_rev)
                            {
                                sa.Reset();
                                sa.Revision = clashes_rev;
                            }
                            sa.Set(e.IdInFactory, true);
                        }
                    }

                    foreach (var item in items)
                    {
                        item.getColors(chl, clashes_rev);
                    }
                    // Cancellation is checked only once, after all items have run, so a cancelled
                    // request still returns the filled map.
                    return (userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK, chl);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    return (TreeModelResult.UnexpectedError, null);
                }
                finally
                {
                    // Runs on every path, so the temporary selection used for colouring never
                    // outlives this call.
                    unSelectedAll();
                    request_end();
                }
            });
        }

        async Task<ResultInfo> zonesUpdateInternalAsync(bool Internal, CancellationToken cancellationToken)
        {
            if (false == Internal)
            {
                // Only external calls hook the token; cancelling it resets the SQLite async
                // connection pool.
                cancellationToken.Register(() =>
                {
                    Log.DebugWrite($"cancellationToken Register {THIS.project.Name} {Thread.CurrentThread.ManagedThreadId}");

                    SQLite.SQLiteAsyncConnection.ResetPool();
                });
            }

            var setRef = VisualTabModelImpl.Instance.Zones.SearchSetRef;
            var rez = await updateZonesAsync(setRef, Internal);
            // On success the set reference is stored, the error is cleared and the API changes
            // counter is recorded. On Cancel only the error is cleared, and the stored reference
            // and counter stay as they were. Any other failure records the reference as the error
            // and also stores the counter.
            if (rez.IsOk)
            {
                THIS.zonesSearchSetRefEror = null;
                THIS.zonesSearchSetRef = setRef;
                THIS.zonesCacheSearchSetsApiChangesCounter = vim.Marker.api.SearchSets.ChangesCounter;
            }
            else if (rez.res == amazon.lib.Result.Cancel)
            {
                THIS.zonesSearchSetRefEror = null;
            }
            else
            {
                THIS.zonesSearchSetRefEror = setRef;
                THIS.zonesCacheSearchSetsApiChangesCounter = vim.Marker.api.SearchSets.ChangesCounter;
            }

            return rez;
        }

        struct MergeVO
        {
            public VOCursor prev;
            public VOCursor cur;
            public ConditionEqualsContext equalsContext;
        }

        enum RoomDataErrorCode
        {
            None,
            EmptyEntityID,
            DBConnectionIsNull,
            ObjectsNotFound,
            InstanceCadPartRegularIsNotReachable,
            ObjectRegularIsNull,
            LevelNotFound,
            RoomNumberError,
        }
    }
}
