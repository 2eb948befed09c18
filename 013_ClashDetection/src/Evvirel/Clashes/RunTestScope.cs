// New in the build: written from its callers (ClashesAPI.ClashesTestResult.RunAndGroup's RunTestOperation fills the scope of one test run:
// the metadata context it prepared, and the stored clashes keyed as the run identifies a found pair).
// AddFoundPair takes each pair the scene's clash test finds, FinishRun tidies the result after the test; both follow the
// detection step of ClashesAPI.ClashesTestResult.DoTest's DoTestAsync (its pair accumulator and the cleanup after detection).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using SQLite;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult
        {
            /// <summary>
            /// The detection step of Run: RunTestOperation runs the scene's clash test over the
            /// test's selections, inside Run's transaction. It prepares its own scope, so Run's
            /// metadata context serves the grouping that follows.
            /// </summary>
            private Task<ResultInfo> testingClashesAsync(CancellationToken cancellationToken, ProgressData progress, MetadataContext context, SQLiteConnection dbc)
            {
                return new RunTestOperation { owner = this, cancellationToken = cancellationToken, runStat = progress.stats, progress = progress }.run(dbc);
            }

            internal sealed partial class RunTestScope
            {
                internal MetadataContext context;
                internal Dictionary<ClashSorted, Clash> mapByEvvirelId;

                /// <summary>
                /// One pair found by the test: a stored clash found again is marked found (its ids,
                /// name and contacts refreshed), any other pair becomes a new clash. False for a pair
                /// without ids, one whose clash was already found in this run, or one past the run's
                /// clash limit.
                /// </summary>
                internal bool AddFoundPair(SceneBuilder.ClashesPair pair)
                {
                    ClashesTestResult owner = operation.owner;
                    if (!pair.GetEvvirelIDs(false, out long sceneBindA, out long geometryA, out long firstObjectA))
                        return false;
                    if (!pair.GetEvvirelIDs(true, out long sceneBindB, out long geometryB, out long firstObjectB))
                        return false;

                    ClashSorted key = new ClashSorted((ulong)sceneBindA, (ulong)(custom.Rule.IsCollideAsFirstObject ? firstObjectA : geometryA),
                        (ulong)sceneBindB, (ulong)(custom.Rule.IsCollideAsFirstObject ? firstObjectB : geometryB));
                    Clash clash;
                    bool isExists;
                    // The test calls this from several jobs at once: the map, the found flag and the
                    // clashes are touched under the connection's lock.
                    lock (dbc)
                    {
                        if (operation.progress.testing_ClashesLimit > 0 && operation.progress.progressClashesFound >= operation.progress.testing_ClashesLimit)
                            return false;
                        isExists = mapByEvvirelId.TryGetValue(key, out clash);
                        if (isExists)
                        {
                            if (clash.internal_body.finded)
                                return false;
                            clash.internal_body.finded = true;
                            ref SClash b = ref clash.internal_body;
                            if (b.sceneBindUniqueIdA != (ulong)sceneBindA || b.geometryA_evvirel_id != (ulong)geometryA || b.firstObjectA_evvirel_id != (ulong)firstObjectA
                                || b.sceneBindUniqueIdB != (ulong)sceneBindB || b.geometryB_evvirel_id != (ulong)geometryB || b.firstObjectB_evvirel_id != (ulong)firstObjectB)
                            {
                                b.sceneBindUniqueIdA = (ulong)sceneBindA;
                                b.geometryA_evvirel_id = (ulong)geometryA;
                                b.firstObjectA_evvirel_id = (ulong)firstObjectA;
                                b.sceneBindUniqueIdB = (ulong)sceneBindB;
                                b.geometryB_evvirel_id = (ulong)geometryB;
                                b.firstObjectB_evvirel_id = (ulong)firstObjectB;
                                b.changed = true;
                            }
                        }
                        else
                        {
                            clash = new Clash(new SClash
                            {
                                finded = true,
                                GUID = Guid.NewGuid(),
                                FoundAt = foundAt,
                                sceneBindUniqueIdA = (ulong)sceneBindA,
                                geometryA_evvirel_id = (ulong)geometryA,
                                firstObjectA_evvirel_id = (ulong)firstObjectA,
                                sceneBindUniqueIdB = (ulong)sceneBindB,
                                geometryB_evvirel_id = (ulong)geometryB,
                                firstObjectB_evvirel_id = (ulong)firstObjectB,
                            });
                            mapByEvvirelId.Add(key, clash);
                            owner.clashes.Add(clash.GUID, clash);
                        }
                        operation.progress.progressClashesFound++;
                        if (!isExists)
                            operation.progress.progressNewClashesFound++;
                    }

                    clash.IsClashing = true;
                    clash.IsCollideAsFirstObject = custom.Rule.IsCollideAsFirstObject;
                    if (isExists)
                    {
                        // A name that an issue refers to (the clash's or its group's) is kept.
                        Group g = null;
                        if (clash.IssueGUID == Guid.Empty && (clash.GroupGUID == Guid.Empty || !owner.groups.TryGetValue(clash.GroupGUID, out g) || g.IssueGUID == Guid.Empty))
                        {
                            string name = owner.computeClashName(pair, ref custom);
                            if (!string.Equals(clash.internal_body.Name, name))
                            {
                                clash.internal_body.Name = name;
                                clash.internal_body.changed = true;
                            }
                        }
                        if (!owner.isEqualsClashContacts(clash, pair))
                        {
                            owner.setClashContacts(clash, pair);
                            clash.internal_body.changed = true;
                        }
                    }
                    else
                    {
                        clash.IsNew = true;
                        clash.internal_body.Name = owner.computeClashName(pair, ref custom);
                        owner.setClashContacts(clash, pair);
                    }

                    owner.computeClashMetadata(clash, context, custom.ClashMetadata, operation.runStat);
                    clash.SrcA = global::SceneProps.Instance.GetEvvirelName(pair.Head(false));
                    clash.SrcB = global::SceneProps.Instance.GetEvvirelName(pair.Head(true));
                    return true;
                }

                /// <summary>
                /// After the test: clashes no longer clashing and tied to no issue or group are
                /// removed, unlinked groups lose their members that no longer clash (an emptied group
                /// goes), the new clashes are numbered, and the result and the revision's clash
                /// detection state are written.
                /// </summary>
                internal ResultInfo FinishRun()
                {
                    ClashesTestResult owner = operation.owner;
                    RunTestStat runStat = operation.runStat;
                    try
                    {
                        owner.makeGroupExts();

                        List<Clash> delClashes = new List<Clash>();
                        foreach (Clash clash in owner.clashes.Values)
                        {
                            if (!clash.IsClashing && clash.IssueGUID == Guid.Empty && clash.GroupGUID == Guid.Empty)
                                delClashes.Add(clash);
                        }
                        owner.removeClashes(delClashes);
                        runStat.removedClashesCount += delClashes.Count;

                        List<Group> delGroups = new List<Group>();
                        foreach (GroupExt gx in owner.groupExts.Values)
                        {
                            if (gx.group.IssueGUID != Guid.Empty)
                                continue;
                            delClashes.Clear();
                            foreach (Clash clash in gx.clashes.Values)
                            {
                                if (!clash.IsClashing)
                                    delClashes.Add(clash);
                            }
                            owner.removeClashes(delClashes);
                            runStat.removedClashesCount += delClashes.Count;
                            if (gx.clashes.Count == 0)
                                delGroups.Add(gx.group);
                        }
                        owner.removeGroups(delGroups, false);
                        runStat.removedGroupsCount += delGroups.Count;

                        foreach (Clash clash in owner.clashes.Values)
                        {
                            if (clash.internal_body.Number == 0)
                            {
                                clash.internal_body.Number = ++owner.lastClashNumber;
                                runStat.addedClashesCount++;
                            }
                        }

                        // Written in the run's transaction; the revision records when and from which
                        // scene, selection and rule states this result was computed.
                        owner.flushChanges(dbc);
                        var rev = ClashesAPI.Instance.currentRevision;
                        rev.internal_body.ResultState_GUID = Guid.NewGuid();
                        rev.internal_body.Result3dState_GUID = SceneBuilder.Instance.project.Scene3dState;
                        rev.internal_body.ResultSelectionState_GUID = rev.internal_body.CustomizationSelectionState_GUID;
                        rev.internal_body.ResultRuleState_GUID = rev.internal_body.CustomizationRuleState_GUID;
                        rev.internal_body.FillClashDetect(foundAt);
                        return ClashesAPI.Instance.cache.try_transaction_commit(cdbc =>
                        {
                            ClashesAPI.Instance.cache.Update(ref rev.internal_body);
                            return ResultInfo.Ok;
                        }, false);
                    }
                    finally
                    {
                        context?.Dispose();
                    }
                }
            }
        }
    }
}
