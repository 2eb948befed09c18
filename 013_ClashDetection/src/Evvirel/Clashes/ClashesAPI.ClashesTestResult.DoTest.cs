/*
 * Runs a clash test against the scene and merges its results into the in-memory clashes and
 * groups, then regroups, numbers and stores them. DoTestAsync works inside one transaction. It
 * drops stale clashes, then lets a per-pair callback match each found pair to a surviving clash by
 * a ClashSorted key or create a new one. It then prunes clashes and groups that stopped clashing,
 * regroups, assigns numbers from lastClashNumber, flushes, updates the current revision and
 * processes issues. DoCWNTestAsync skips the scene test and only regroups and numbers groups; both
 * methods clear groupExts at the end and call LoadAll when any step fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using amazon.lib;
using Newtonsoft.Json;
using SQLite;
using UnityEngine;
using UnityEngine.UI;
using vim;
using System.Threading;
using static SceneBuilder;
using static SceneBuilder.ClashesPair;
using static Evvirel.Clashes.ClashesAPI;
using static Evvirel.Clashes.ClashesAPI.ClashesTestResult;
using ICSharpCode.SharpZipLib.Zip;
using Object = UnityEngine.Object;
using Unity.Mathematics;

namespace Evvirel.Clashes {
    public partial class ClashesAPI {

        public sealed partial class ClashesTestResult : IClashesTestResult {

            /// <summary>
            /// Bundles the camera, snapshot, markup comment, visual operations and section-cut
            /// planes that together make up a 3D view state.
            /// </summary>
            struct Params3d {
                public vim.Marker.CameraTransform camera;
                public vim.Marker.Snapshot snapshot;
                public vim.Marker.MarkupsComment markupsComment;
                public vim.SMarker.VisualOperations visual_operations;
                public List<vim.Marker.Plane> sectioncuts;
            };

            public enum ParamType {
                TestFormat = 1,
                LastClashNumber = 2,
                SIZE = 32,
            };

            enum IssueActionEnum {
                None = 0,
                Reopen = 1,
                AutoCloseRemove = 2,
                Remove = 3,
            };

            /// <summary>
            /// Returns the first failing ResultInfo from context preparation, the scene test,
            /// grouping, the cache update or issue processing, otherwise the result of the stats
            /// update; isRunAndSyncOperation is only passed on to changeExistingIssuesInIT.
            /// </summary>
            public async Task<ResultInfo> DoTestAsync(System.Threading.CancellationToken cancellationToken, ProgressData progress, bool isRunAndSyncOperation) {

                // runStat is the same object as progress.stats, so the counts added below are
                // visible through progress.
                var runStat = progress.stats;

                Stopwatch sw = Stopwatch.StartNew();
                // Everything up to issue processing runs inside this transaction, and dbc also
                // serves as the lock object for the per-pair callback.
                var testResult = await this.try_transaction_commit_async(async dbc => {

                    // The returned custom settings supply the Rule and ClashMetadata that drive
                    // the keys, names and metadata below.
                    var (resA, context, custom) = await this.prepareContextAndCustomForRunOrRegroup(cancellationToken, false);
                    if (!resA.IsOk) {
                        return resA;
                    }

                    // One timestamp is taken before the test so every clash created in this run
                    // gets the same FoundAt.
                    DateTime foundAt = DateTime.UtcNow;

                    // The scene's clash test reads the scene itself; cancelling the task cancels it.
                    var token = new SceneBuilder.TreeModelCancelToken();
                    // Cancel receives the same token that is passed to RunClashesTestAsync, and
                    // the null-conditional calls tolerate a missing instance or tree model.
                    cancellationToken.Register(() => SceneBuilder.Instance?.TreeModel?.Cancel(token));

                    // Seeded with clashes that are not clashing and have neither issue nor group,
                    // then grown with each new clash the callback creates, so a pair reported
                    // twice in one run maps to the same entry.
                    var mapByEvvirelId = new Dictionary<ClashesAPI.ClashesTestResult.ClashSorted,
                        ClashesAPI.Clash>();

                    foreach (var (k, v) in this.clashes) {
                        ClashesAPI.Clash clash = v;
                        if (!clash.IsClashing
                            && clash.IssueGUID == Guid.Empty
                            && clash.GroupGUID == Guid.Empty) {
                            // The key uses firstObject ids when the rule's IsCollideAsFirstObject
                            // is set and geometry ids otherwise; Add throws if two stored clashes
                            // produce the same key.
                            mapByEvvirelId.Add(new ClashesAPI.ClashesTestResult.ClashSorted(
                                clash.internal_body.sceneBindUniqueIdA,
                                custom.Rule.IsCollideAsFirstObject ? clash.internal_body.firstObjectA_evvirel_id : clash.internal_body.geometryA_evvirel_id,
                                clash.internal_body.sceneBindUniqueIdB,
                                custom.Rule.IsCollideAsFirstObject ? clash.internal_body.firstObjectB_evvirel_id : clash.internal_body.geometryB_evvirel_id
                                ), clash);
                        }
                    }

                    // These candidates are removed before the test; a match in the callback puts a
                    // clash back into this.clashes and takes its db_id out of clashesRemoved.
                    this.removeClashes(mapByEvvirelId.Values.ToList());

                    // The callback runs once per reported pair and returns false when a pair's ids
                    // can't be read or its key was already matched in this run, and true
                    // otherwise.
                    var findClashesRes = SceneBuilder.TreeModelResult2ResultInfo(await SceneBuilder.Instance.TreeModel.RunClashesTestAsync(token, custom, progress,
                        (pair) => {

                            // Side A is read with false and side B with true, matching Head(false)
                            // and Head(true) used for SrcA and SrcB.
                            if (!pair.GetEvvirelIDs(false, out long sceneBindA, out long geometryA, out long firstObjectA)) {
                                return false;
                            }
                            if (!pair.GetEvvirelIDs(true, out long sceneBindB, out long geometryB, out long firstObjectB)) {
                                return false;
                            }
                            // Ids arrive as long and are stored as ulong, the type the clash body
                            // fields are compared and assigned with.
                            ulong sceneBindUniqueIdA = (ulong)sceneBindA, geometryA_rzr_id = (ulong)geometryA, firstObjectA_rzr_id = (ulong)firstObjectA;
                            ulong sceneBindUniqueIdB = (ulong)sceneBindB, geometryB_rzr_id = (ulong)geometryB, firstObjectB_rzr_id = (ulong)firstObjectB;

                            var clashSorted = new ClashesAPI.ClashesTestResult.ClashSorted(
                                sceneBindUniqueIdA,
                                custom.Rule.IsCollideAsFirstObject ? firstObjectA_rzr_id : geometryA_rzr_id,
                                sceneBindUniqueIdB,
                                custom.Rule.IsCollideAsFirstObject ? firstObjectB_rzr_id : geometryB_rzr_id
                                );
                            ClashesAPI.Clash clash = null;

                            bool isExists = false;
                            // The lock serializes lookups and inserts on mapByEvvirelId,
                            // this.clashes and clashesRemoved across callback invocations; the
                            // counters and clash updates after it run outside the lock.
                            lock (dbc) {
                                if (mapByEvvirelId.TryGetValue(clashSorted, out var clash_)) {
                                    // finded marks a key already matched in this run, so a second
                                    // pair with the same key is rejected and each key yields one
                                    // clash.
                                    if (clash_.internal_body.finded) {
                                        return false;
                                    }
                                    clash_.internal_body.finded = true;

                                    // The key holds only one of the geometry or firstObject ids
                                    // per side, so a match can still differ in the other ids;
                                    // those are copied over and the clash is flagged changed.
                                    if (clash_.internal_body.sceneBindUniqueIdA != sceneBindUniqueIdA
                                        || clash_.internal_body.geometryA_evvirel_id != geometryA_rzr_id
                                        || clash_.internal_body.firstObjectA_evvirel_id != firstObjectA_rzr_id
                                        || clash_.internal_body.sceneBindUniqueIdB != sceneBindUniqueIdB
                                        || clash_.internal_body.geometryB_evvirel_id != geometryB_rzr_id
                                        || clash_.internal_body.firstObjectB_evvirel_id != firstObjectB_rzr_id
                                        ) {
                                        clash_.internal_body.sceneBindUniqueIdA = sceneBindUniqueIdA;
                                        clash_.internal_body.geometryA_evvirel_id = geometryA_rzr_id;
                                        clash_.internal_body.firstObjectA_evvirel_id = firstObjectA_rzr_id;
                                        clash_.internal_body.sceneBindUniqueIdB = sceneBindUniqueIdB;
                                        clash_.internal_body.geometryB_evvirel_id = geometryB_rzr_id;
                                        clash_.internal_body.firstObjectB_evvirel_id = firstObjectB_rzr_id;

                                        clash_.internal_body.changed = true;
                                    }

                                    clash = clash_;
                                    this.clashes[clash_.internal_body.GUID] = clash_;
                                    this.clashesRemoved.Remove(clash_.internal_body.db_id);

                                    isExists = true;
                                }
                                else {
                                    // A pair with no matching key creates a clash already marked
                                    // finded, so later pairs with the same key hit the duplicate
                                    // check above.
                                    clash = new ClashesAPI.Clash(new SClash {
                                        finded = true,
                                        sceneBindUniqueIdA = sceneBindUniqueIdA,
                                        geometryA_evvirel_id = geometryA_rzr_id,
                                        firstObjectA_evvirel_id = firstObjectA_rzr_id,
                                        sceneBindUniqueIdB = sceneBindUniqueIdB,
                                        geometryB_evvirel_id = geometryB_rzr_id,
                                        firstObjectB_evvirel_id = firstObjectB_rzr_id,
                                    });
                                    mapByEvvirelId.Add(clashSorted, clash);
                                }
                            }

                            progress.progressClashesFound++;
                            if (!isExists) {
                                progress.progressNewClashesFound++;
                            }

                            if (isExists) {
                                if (!clash.IsClashing) {
                                    clash.IsClashing = true;
                                }
                                clash.IsCollideAsFirstObject = custom.Rule.IsCollideAsFirstObject;

                                // The name is recomputed only for a clash with no issue whose
                                // group is absent, unknown to this.groups, or itself without an
                                // issue; a clash tied to an issue keeps its name.
                                bool isAssignClashName = false;
                                if (clash.IssueGUID == Guid.Empty) {
                                    if (clash.GroupGUID == Guid.Empty) {
                                        isAssignClashName = true;
                                    }
                                    else {
                                        if (this.groups.TryGetValue(clash.GroupGUID, out var g)) {
                                            if (g.IssueGUID == Guid.Empty) {
                                                isAssignClashName = true;
                                            }
                                        }
                                        else {
                                            isAssignClashName = true;
                                        }
                                    }
                                }

                                if (isAssignClashName) {
                                    var name_ = this.computeClashName(pair, ref custom);
                                    if (!string.Equals(clash.internal_body.Name, name_)) {
                                        clash.internal_body.Name = name_;
                                        clash.internal_body.changed = true;
                                    }
                                }
                                // Contacts are rewritten only when they differ from the pair, so
                                // unchanged clashes are not marked changed.
                                if (!this.isEqualsClashContacts(clash, pair)) {
                                    this.setClashContacts(clash, pair);
                                    clash.internal_body.changed = true;
                                }
                            }
                            else {
                                clash.internal_body.GUID = Guid.NewGuid();
                                clash.internal_body.Name = this.computeClashName(pair, ref custom);
                                clash.IsCollideAsFirstObject = custom.Rule.IsCollideAsFirstObject;
                                clash.internal_body.FoundAt = foundAt;

                                this.setClashContacts(clash, pair);

                                clash.IsClashing = true;
                                clash.IsNew = true;

                                // A new clash is not marked changed; here the flag is set only on
                                // existing clashes.
                                clash.internal_body.changed = false;

                                lock (dbc) {
                                    this.clashes.Add(clash.internal_body.GUID, clash);
                                }
                            }

                            // Metadata is computed for every accepted pair, new or existing, from
                            // the prepared context and custom.ClashMetadata.
                            this.computeClashMetadata(
                                clash,
                                context,
                                custom.ClashMetadata,
                                runStat);

                            // SrcA and SrcB are refreshed on each match from the names of the
                            // pair's two heads.
                            clash.SrcA = global::SceneProps.Instance.GetEvvirelName(pair.Head(false));
                            clash.SrcB = global::SceneProps.Instance.GetEvvirelName(pair.Head(true));

                            return true;
                        }));

                    if (!findClashesRes.IsOk) {
                        return findClashesRes;
                    }

                    progress.state = ProgressState.GROUPING;

                    // Pruning, grouping, numbering and storing run on a thread-pool task but still
                    // inside the outer transaction, and their result becomes res3.
                    ResultInfo res3 = await Task.Run(async () => {

                        // makeGroupExts runs first because the group pruning and numbering below
                        // iterate groupExts.
                        makeGroupExts();

                        // Clashes that are still not clashing and have no issue or group at this
                        // point were not reported by the test, so they are removed.
                        List<ClashesAPI.Clash> delClashes = new List<ClashesAPI.Clash>();
                        foreach (var (k, v) in this.clashes)
                        {
                            ClashesAPI.Clash clash = v;
                            if (!clash.IsClashing
                                && clash.IssueGUID == Guid.Empty
                                && clash.GroupGUID == Guid.Empty)
                            {
                                delClashes.Add(clash);
                            }
                        }

                        this.removeClashes(delClashes);

                        List<ClashesAPI.Group> delGroups = new List<ClashesAPI.Group>();
                        foreach (var (k, v) in this.groupExts)
                        {
                            var gx = v;
                            // Only groups without an issue are pruned: their non-clashing clashes
                            // are removed, and the group is dropped when gx.clashes is empty after
                            // that.
                            if (gx.group.IssueGUID == Guid.Empty) {
                                delClashes.Clear();
                                foreach (var (k2, v2) in gx.clashes) {
                                    var clash = v2;
                                    if (!clash.IsClashing) {
                                        delClashes.Add(clash);
                                    }
                                }

                                this.removeClashes(delClashes);

                                if (gx.clashes.Count == 0) {
                                    delGroups.Add(gx.group);
                                }
                            }
                        }
                        this.removeGroups(delGroups, false);

                        runStat.removedClashesCount += delClashes.Count;
                        runStat.removedGroupsCount += delGroups.Count;


                        progress.state = ProgressState.GROUPING;
                        // Regrouping runs after pruning so it sees only surviving and new clashes;
                        // grouping_Progress is set to 1 even when grouping fails.
                        var groupRes = await this.groupingClashesAsync(context, custom, progress);
                        progress.grouping_Progress = 1f;
                        if (!groupRes.IsOk) {
                            return groupRes;
                        }

                        // One timestamp is shared by all clashes numbered in this pass.
                        DateTime now = DateTime.UtcNow;
                        int newClashesCount = 0;
                        int newGroupsCount = 0;
                        int newSingleGroupsCount = 0;
                        // A new group (Number 0) takes the next number, followed by its unnumbered
                        // clashes; with lastClashNumber 10, a new group with two new clashes gets
                        // 11, its clashes get 12 and 13, and lastClashNumber ends at 13.
                        foreach (var (k, v) in this.groupExts) {
                            var gx = v;
                            if (gx.group.internal_body.Number == 0) {
                                gx.group.internal_body.Number = ++this.lastClashNumber;
                                newGroupsCount++;
                                foreach (var (k2, v2) in gx.clashes) {
                                    var clash = v2;
                                    if (clash.internal_body.Number == 0) {
                                        clash.internal_body.Number = ++this.lastClashNumber;
                                        newClashesCount++;
                                    }
                                }
                            }
                        }

                        // Clashes still at Number 0 after the group pass, such as ungrouped ones
                        // or ones in already numbered groups, get the next numbers and FoundAt
                        // reset to now; those without a GroupGUID count as new single groups.
                        foreach (var (k, v) in this.clashes) {
                            var clash = v;
                            if (clash.internal_body.Number == 0) {
                                clash.internal_body.FoundAt = now;
                                clash.internal_body.Number = ++this.lastClashNumber;
                                newClashesCount++;
                                if (clash.internal_body.GroupGUID == Guid.Empty) {
                                    newSingleGroupsCount++;
                                }
                            }
                        }

                        runStat.addedClashesCount += newClashesCount;
                        runStat.addedGroupsCount += newGroupsCount;
                        runStat.addedSingleGroupsCount += newSingleGroupsCount;

                        // flushChanges receives dbc so it runs inside the outer transaction, after
                        // all numbers are assigned.
                        this.flushChanges(dbc);

                        var rev = ClashesAPI.Instance.currentRevision;

                        // The revision gets a fresh ResultState_GUID and records the scene's 3D
                        // state and the customization selection and rule states behind this
                        // result, then FillClashDetect is given now.
                        rev.internal_body.ResultState_GUID = Guid.NewGuid();
                        rev.internal_body.Result3dState_GUID = SceneBuilder.Instance.project.Scene3dState;
                        rev.internal_body.ResultSelectionState_GUID = rev.internal_body.CustomizationSelectionState_GUID;
                        rev.internal_body.ResultRuleState_GUID = rev.internal_body.CustomizationRuleState_GUID;
                        
                        rev.internal_body.FillClashDetect(now);

                        // The revision is saved in the cache's own transaction, and a failure
                        // there is returned as res3.
                        var res2 = ClashesAPI.Instance.cache.try_transaction_commit(cdbc => {
                            ClashesAPI.Instance.cache.Update(ref rev.internal_body);
                            return ResultInfo.Ok;
                        }, false);
                        if (!res2.IsOk) {
                            return res2;
                        }

                        progress.state = ProgressState.PROCESSING_ISSUES;

                        // Issue processing is the last step, and its result is the result of the
                        // whole transaction body.
                        ResultInfo res = await this.changeExistingIssuesInIT(
                            cancellationToken, progress, isRunAndSyncOperation, true);

                        return res;
                    });
                    
                    return res3;
                }, false);

                // Stats are computed only on success, and a failure to set them turns testResult
                // into a failure that triggers LoadAll below.
                if (testResult.IsOk) {
                    var stat = this.computeStat(true);
                    testResult = ClashesAPI.Instance.SetCurrentTestStats(stat, true);
                }

                // Cleanup runs on success and failure alike; LoadAll follows any failure because
                // the in-memory clashes, groups and numbers have already been changed by then.
                this.DestroyTextures();
                this.groupExts = null;
                if (!testResult.IsOk) {
                    this.LoadAll();
                }

                sw.Stop();
                // The elapsed time covers the whole run, including the stats update and cleanup.
                runStat.debugTotalRunElapsed = sw.ElapsedMilliseconds;

                return testResult;
            }

            /// <summary>
            /// Regroups existing clashes without running the scene test: grouping, numbering of new
            /// groups only, a flush in its own transaction and a new ResultState_GUID. Unlike
            /// DoTestAsync, it sets no clash numbers, no revision 3D, selection or rule states, and
            /// no issues, and it destroys no textures.
            /// </summary>
            public async Task<ResultInfo> DoCWNTestAsync(ProgressData progress, System.Threading.CancellationToken cancellationToken) {

                var runStat = progress.stats;

                Stopwatch sw = Stopwatch.StartNew();

                var (resA, context, custom) = await this.prepareContextAndCustomForRunOrRegroup(cancellationToken, false);
                if (!resA.IsOk) {
                    return resA;
                }

                ResultInfo res3 = await Task.Run(async () => {
                    
                    makeGroupExts();

                    var groupRes = await this.groupingClashesAsync(context, custom, progress);
                    if (!groupRes.IsOk) {
                        return groupRes;
                    }

                    int newGroupsCount = 0;
                    // Only groups are numbered here; clashes in a new group keep whatever Number
                    // they already have.
                    foreach (var (k, v) in this.groupExts) {
                        var gx = v;
                        if (gx.group.internal_body.Number == 0) {
                            gx.group.internal_body.Number = ++this.lastClashNumber;
                            newGroupsCount++;
                        }
                    }

                    runStat.addedGroupsCount += newGroupsCount;

                    // Unlike DoTestAsync, grouping runs outside any transaction and only the flush
                    // is wrapped in one.
                    var res1 = this.try_transaction_commit(dbc => {
                        this.flushChanges(dbc);
                        return ResultInfo.Ok;
                    }, false);
                    if (!res1.IsOk) {
                        return res1;
                    }

                    var rev = ClashesAPI.Instance.currentRevision;
                    rev.internal_body.ResultState_GUID = Guid.NewGuid();
                    var res2 = ClashesAPI.Instance.cache.try_transaction_commit(cdbc => {
                        ClashesAPI.Instance.cache.Update(ref rev.internal_body);
                        return ResultInfo.Ok;
                    }, false);
                    if (!res2.IsOk) {
                        return res2;
                    }

                    return ResultInfo.Ok;
                });

                // computeStat and SetCurrentTestStats receive false here, whereas DoTestAsync
                // passes true.
                if (res3.IsOk) {
                    var stat = this.computeStat(false);
                    res3 = ClashesAPI.Instance.SetCurrentTestStats(stat, false);
                }

                this.groupExts = null;
                // As in DoTestAsync, LoadAll runs after any failure, including one from
                // SetCurrentTestStats.
                if (!res3.IsOk) {
                    this.LoadAll();
                }

                sw.Stop();
                runStat.debugTotalRunElapsed = sw.ElapsedMilliseconds;

                return res3;
            }
        }
    }
}
