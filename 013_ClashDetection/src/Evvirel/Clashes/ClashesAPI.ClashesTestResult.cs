/*
 * Groups a test result's clashes and saves the result. Run works inside one database transaction:
 * it prepares a MetadataContext and the customization, tests the clashes, then groups them.
 * Regroup prepares in the same way, groups again, and only then commits through flushChanges.
 * Grouping first deletes automatic, unreviewed groups that have no issue. It collects the free
 * clashes into one starting list and, in a regroup, computes their location metadata. Each
 * grouping rule then splits every current list in turn. The helpers share the context's
 * dictionaries and isInCluster list, and each helper clears them before returning, so every call
 * starts empty.
 */
using amazon.lib;
using aux;
using SQLite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;
using vim;
using Vector3 = UnityEngine.Vector3;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult : IClashesTestResult
        {
            /// <summary>
            /// Only the metadata kinds named in clashMetadata are filled in, or every kind when
            /// CollectAll is set. A kind that is requested but not valid in the context ends up
            /// null. Each lookup uses clash.Center, and its time in whole milliseconds is added to
            /// the matching runStat counter, so very fast lookups add 0.
            /// </summary>
            private void computeClashMetadata(Clash clash, MetadataContext context, SClashesTestClashMetadata clashMetadata, RunTestStat runStat)
            {
                var watchType = Stopwatch.StartNew();
                // In a test run every field is reset first, so a kind that is not requested this
                // time is null rather than keeping a value from an earlier run. In a regroup only
                // the requested kinds are reset, and the others keep their stored values.
                if(context.IsRunTest)
                {
                    clash.Level = null;
                    clash.Room = null;
                    clash.Zone = null;
                    clash.Area = null;
                    clash.Space = null;
                    clash.GridsInProximity = null;
                    clash.ClosestGrid = null;
                }
                if(clashMetadata.IsLevel || clashMetadata.CollectAll)
                {
                    clash.Level = null;
                    if (context.IsValid(SClashesTestGrouping.TypeEnum.Level))
                    {
                        var watchTypeSub = Stopwatch.StartNew();
                        // Only the height clash.Center.y and the context's level link ids take
                        // part in the lookup. When GetLevels returns false, Level stays null.
                        if (SceneBuilder.Instance.GetLevels(context.LinkIdLevels, clash.Center.y, out var levelInside, out var levelAbove))
                        {
                            SceneBuilder.LevelMem levelToMetadata = null;
                            // Either order falls back to the other level when the first choice is
                            // null. Example: a clash between the floors of levels 1 and 2 has
                            // inside = level 1 and above = level 2, so it gets level 2 with
                            // IsUseLevelAboveClash set and level 1 without it.
                            if (context.IsUseLevelAboveClash)
                            {
                                levelToMetadata = levelAbove ?? levelInside;
                            }
                            else
                            {
                                levelToMetadata = levelInside ?? levelAbove;
                            }
                            // Only the level name is stored, and it is null when neither level was
                            // found. String grouping later uses this name as its key.
                            clash.Level = levelToMetadata?.name;
                        }
                        watchTypeSub.Stop();
                        runStat.debugMetadataElapsed_Levels += watchTypeSub.ElapsedMilliseconds;
                    }
                }
                if(clashMetadata.IsRoom || clashMetadata.CollectAll)
                {
                    clash.Room = null;
                    if (context.IsValid(SClashesTestGrouping.TypeEnum.Room))
                    {
                        var watchTypeSub = Stopwatch.StartNew();
                        // Rooms, zones, areas and spaces follow the same pattern. The name of the
                        // region containing the centre is stored, or null when no region contains
                        // it.
                        var room = SceneBuilder.Instance.FindRoomByPoint(clash.Center);
                        clash.Room = room?.Name;
                        watchTypeSub.Stop();
                        runStat.debugMetadataElapsed_Rooms += watchTypeSub.ElapsedMilliseconds;
                    }
                }
                if(clashMetadata.IsZone || clashMetadata.CollectAll)
                {
                    clash.Zone = null;
                    if (context.IsValid(SClashesTestGrouping.TypeEnum.Zone))
                    {
                        var watchTypeSub = Stopwatch.StartNew();
                        var zone = SceneBuilder.Instance.FindZoneByPoint(clash.Center);
                        clash.Zone = zone?.Name;
                        watchTypeSub.Stop();
                        runStat.debugMetadataElapsed_Zones += watchTypeSub.ElapsedMilliseconds;
                    }
                }
                if(clashMetadata.IsArea || clashMetadata.CollectAll)
                {
                    clash.Area = null;
                    if (context.IsValid(SClashesTestGrouping.TypeEnum.Area))
                    {
                        var watchTypeSub = Stopwatch.StartNew();
                        var area = SceneBuilder.Instance.FindAreaByPoint(clash.Center);
                        clash.Area = area?.Name;
                        watchTypeSub.Stop();
                        runStat.debugMetadataElapsed_Areas += watchTypeSub.ElapsedMilliseconds;
                    }
                }
                if(clashMetadata.IsSpace || clashMetadata.CollectAll)
                {
                    clash.Space = null;
                    if (context.IsValid(SClashesTestGrouping.TypeEnum.Space))
                    {
                        var watchTypeSub = Stopwatch.StartNew();
                        var space = SceneBuilder.Instance.FindSpaceByPoint(clash.Center);
                        clash.Space = space?.Name;
                        watchTypeSub.Stop();
                        runStat.debugMetadataElapsed_Spaces += watchTypeSub.ElapsedMilliseconds;
                    }
                }
                if(clashMetadata.IsGrid || clashMetadata.CollectAll)
                {
                    clash.GridsInProximity = null;
                    clash.ClosestGrid = null;
                    if (context.IsValid(SClashesTestGrouping.TypeEnum.Grid))
                    {
                        var watchTypeSub = Stopwatch.StartNew();
                        // The grid cache and the proximity settings come from the context.
                        // prepareContextAndCustomForRunOrRegroup fills them only when grid
                        // metadata is requested or CollectAll is set.
                        clash.GridsInProximity = SceneBuilder.Instance.FindGridsByPoint(clash.Center, context.GridsIntersectionCache, context.GridsStoreInProximity, context.GridsProximityValue, out var closestGrid);
                        clash.ClosestGrid = closestGrid;
                        watchTypeSub.Stop();
                        runStat.debugMetadataElapsed_Grids += watchTypeSub.ElapsedMilliseconds;
                    }
                }
                // The total also covers the resets and the skipped kinds, so it can be larger than
                // the sum of the per-kind counters.
                watchType.Stop();
                runStat.debugMetadataElapsed_Total += watchType.ElapsedMilliseconds;
            }
            
            /// <summary>
            /// Only the Brand_ManufacturerCode type produces a real key: the first entity id
            /// collected from the clash. Any other type, or a clash with no collected objects,
            /// gives EntityID(-1, -1), so all such clashes share one bucket when grouped.
            /// </summary>
            private EntityID getClashEntityId(MetadataContext context, ref SClashesTestGrouping.Item groupingItem, Clash clash)
            {
                switch((SClashesTestGrouping.TypeEnum)groupingItem.Type)
                {
                    case SClashesTestGrouping.TypeEnum.Brand_ManufacturerCode:
                        List<EntityID> allObjects = new List<EntityID>();
                        // The selection chooses between FirstObject and Geometry, and between the
                        // true and false variant of each. Any other value behaves like AllFirst.
                        switch(groupingItem.Selection.Select)
                        {
                            case SGroupingSelection.AllFirst: clash.FirstObject(false, allObjects); break;
                            case SGroupingSelection.IntersectedFirst: clash.FirstObject(true, allObjects); break;
                            case SGroupingSelection.AllGeometry: clash.Geometry(false, allObjects); break;
                            case SGroupingSelection.IntersectedGeometry: clash.Geometry(true, allObjects); break;
                            default: clash.FirstObject(false, allObjects); break;
                        }
                        
                        if (allObjects.Count > 0)
                        {
                            return allObjects[0];
                        }

                        break;
                    default:
                        break;
                }

                return new EntityID(-1, -1);
            }
            
            /// <summary>
            /// Returns the metadata value stored by computeClashMetadata for the rule's type. Grid
            /// uses the closest grid's ToString. Types without stored metadata return null.
            /// </summary>
            private string getClashMetadata(MetadataContext context, ref SClashesTestGrouping.Item groupingItem, Clash clash)
            {
                switch((SClashesTestGrouping.TypeEnum)groupingItem.Type)
                {
                    case SClashesTestGrouping.TypeEnum.Grid: return clash.ClosestGrid?.ToString();
                    case SClashesTestGrouping.TypeEnum.Level: return clash.Level;
                    case SClashesTestGrouping.TypeEnum.Room: return clash.Room;
                    case SClashesTestGrouping.TypeEnum.Zone: return clash.Zone;
                    case SClashesTestGrouping.TypeEnum.Area: return clash.Area;
                    case SClashesTestGrouping.TypeEnum.Space: return clash.Space;
                    default: break;
                }

                return null;
            }

            /// <summary>
            /// Splits lst into buckets keyed by getClashEntityId and appends each bucket to result.
            /// Example: clashes A, B and C with keys X, Y and X give [A, C] and [B]. Bucket order
            /// follows the dictionary's enumeration order, not the order of the clashes.
            /// </summary>
            private void groupindByEntityIdKey(MetadataContext context, SClashesTestGrouping.Item groupingItem, List<Clash> lst, List<List<Clash>> result)
            {
                foreach(var clash in lst)
                {
                    var entityID = getClashEntityId(context, ref groupingItem, clash);
                    if (context.groupsByEntityID.TryGetValue(entityID, out var findedListOfClashes))
                    {
                        findedListOfClashes.Add(clash);
                    }
                    else
                    {
                        context.groupsByEntityID.Add(entityID, new List<Clash>(){clash});
                    }
                }

                foreach(var groupList in context.groupsByEntityID.Values)
                {
                    result.Add(groupList);
                }
                // The same dictionary serves every list in resultGroups. Without clearing it,
                // clashes from one list would be merged into the buckets of the next, and would be
                // appended a second time.
                context.groupsByEntityID.Clear();
            }

            private void groupindByStringKey(MetadataContext context, SClashesTestGrouping.Item groupingItem, List<Clash> lst, List<List<Clash>> result)
            {
                foreach(var clash in lst)
                {
                    var metadataValue = getClashMetadata(context, ref groupingItem, clash);
                    // A null key is not allowed in a Dictionary, so a missing value becomes the
                    // empty string. All clashes without a level, room or other value therefore
                    // form one group.
                    if(metadataValue == null)
                    {
                        metadataValue = String.Empty;
                    }

                    if (context.groupsByString.TryGetValue(metadataValue, out var findedListOfClashes))
                    {
                        findedListOfClashes.Add(clash);
                    }
                    else
                    {
                        context.groupsByString.Add(metadataValue, new List<Clash>(){clash});
                    }
                }


                foreach(var groupList in context.groupsByString.Values)
                {
                    result.Add(groupList);
                }

                context.groupsByString.Clear();
            }

            /// <summary>
            /// Groups clashes by a Guid read from a property of each clash's head object. Empty or
            /// unparseable values map to Guid.Empty and fall into one bucket. A clash with no head
            /// object, or a failed lookup, stops the method at once with an error.
            /// </summary>
            private async Task<ResultInfo> groupindByPropertyKeyAsync(MetadataContext context, SClashesTestGrouping.Item groupingItem, Attrib attrib, List<Clash> lst, List<List<Clash>> result)
            {
                // Yields once so the caller gets control back before the loop.
                await Task.Yield();

                foreach(var clash in lst)
                {
                    // The property of the clash's B object, read as groupByProperty reads it.
                    List<EntityID> head = new List<EntityID>(1);
                    clash.FirstObject(true, head);
                    // When head is empty no lookup is made and values stays null, which leads to
                    // the error branch below.
                    var values = head.Count > 0 ? await SceneProps.Instance.GetQuickAttribValuesAsync(head, new List<AttribBase> { attrib }, false, (AttribBase.FlagsEnum)groupingItem.Property.Condition.Flags, null, 0d, true) : null;
                    if (values != null && values.Result == SceneBuilder.TreeModelResult.OK)
                    {
                        // Only the first property of the first returned item is read. A missing
                        // item, property or string gives null, and that null is grouped under
                        // Guid.Empty.
                        string valEntity = values.Items.Count > 0 && values.Items[0].Props.Count > 0 ? values.Items[0].Props[0].Value?.String : null;
                        Guid metadataValue = Guid.Empty;
                        if (!string.IsNullOrEmpty(valEntity))
                        {
                            // When TryParse fails it sets metadataValue to Guid.Empty, so the
                            // clash is still grouped, under the empty Guid, after the log line.
                            if (!Guid.TryParse(valEntity, out metadataValue))
                            {
                                Log.Write("groupindByPropertyKeyAsync: can't parse guid - {0}", valEntity);
                            }
                        }
                        // group by Guid.Empty is ok
                        if (context.groupsByPropertyGuid.TryGetValue(metadataValue, out var findedListOfClashes))
                        {
                            findedListOfClashes.Add(clash);
                        }
                        else
                        {
                            context.groupsByPropertyGuid.Add(metadataValue, new List<Clash>(){clash});
                        }
                    }
                    else
                    {
                        return ResultInfo.Err("can't get entity property - {0}", attrib.name);
                    }
                }

                foreach(var groupList in context.groupsByPropertyGuid.Values)
                {
                    result.Add(groupList);
                }

                context.groupsByPropertyGuid.Clear();

                return ResultInfo.Ok;
            }

            /// <summary>
            /// The groups that are kept are left untouched. The free clashes are split by each rule
            /// in turn, and each final list becomes a new named group. Progress runs from 0 to 0.5
            /// while metadata is computed in a regroup, then across the rules up to 0.9, and is set
            /// to 1 at the end.
            /// </summary>
            private async Task<ResultInfo> groupingClashesAsync(MetadataContext context, SClashesTestCustomization custom, ProgressData progress)
            {
                RunTestStat runStat = progress.stats;

                progress.grouping_Progress = 0.0f;
                var watchGlobal = Stopwatch.StartNew();
                var grouping = custom.Grouping;

                List<List<Clash>> resultGroups;

                List<Group> groupsForDestroy = null;
                // The candidates are gathered first and removed in a single call after this loop,
                // so the enumeration of groups.Values is finished before anything is removed.
                foreach (var group in groups.Values)
                {
                    // Only automatic groups that are not linked to an issue and not yet reviewed
                    // are rebuilt. Manual groups, reviewed groups and groups with an issue stay as
                    // they are.
                    if (group.IssueGUID == Guid.Empty && group.ReviewStatus == ClashReviewStatus.NOT_REVIEWED && group.IsManual == false)
                    {
                        groupsForDestroy ??= new List<Group>();
                        groupsForDestroy.Add(group);
                    }
                }
                if(groupsForDestroy != null)
                {
                    removeGroups(groupsForDestroy, true);
                }

                resultGroups = new List<List<Clash>>();
                List<Clash> allClashes = new List<Clash>();
                foreach(var clash in this.clashes.Values)
                {
                    // Only clashes with no group, no issue and no review take part. Clashes still
                    // holding a GroupGUID stay in their groups.
                    if (clash.GroupGUID == Guid.Empty && clash.IssueGUID == Guid.Empty && clash.ReviewStatus == ClashReviewStatus.NOT_REVIEWED)
                    {
                        allClashes.Add(clash);
                    }
                }
                // Returning here skips both the final progress value of 1 and the total grouping
                // time.
                if (allClashes.Count == 0)
                {
                    return ResultInfo.Ok;
                }
                resultGroups.Add(allClashes);

                float metadataProgressPersents = 0.0f;
                // The last tenth of the progress is kept for naming the groups. Example with 4
                // rules, before the third rule: a regroup shows 0.5 + 0.4 * 2/4 = 0.7, and a run
                // shows 0 + 0.9 * 2/4 = 0.45.
                float namingComputePersents = 0.1f;

                // Metadata is computed here only when regrouping. In a test run this loop is
                // skipped, and the rules read whatever metadata the clashes already hold.
                if(!context.IsRunTest)
                {
                    metadataProgressPersents = 0.5f;
                    var lst = resultGroups[0];
                    int counter = 0;
                    foreach(var clash in lst)
                    {
                        computeClashMetadata(clash, context, custom.ClashMetadata, runStat);
                        counter++;
                        // Example: after 50 of 200 clashes the progress is 50/200 * 0.5 = 0.125.
                        progress.grouping_Progress = (float)counter / lst.Count;
                        progress.grouping_Progress *= metadataProgressPersents;
                    }
                }

                // With no rules, nothing below runs, and the free clashes are left with no group.
                if(grouping.Items?.Count > 0)
                {
                    int rulesCount = grouping.Items.Count;
                    int rulesCounter = 0;
                    foreach (var groupingItem in grouping.Items)
                    {
                        progress.grouping_Progress = metadataProgressPersents + (1.0f - metadataProgressPersents - namingComputePersents) * ((float)rulesCounter/ (float)rulesCount);

                        // Each rule splits every current list on its own terms, so clashes
                        // separated by an earlier rule never meet again in a later one.
                        var new_all = new List<List<Clash>>();
                        
                        // A rule whose type is not in validMetadata leaves resultGroups unchanged.
                        // It still counts toward the progress.
                        if(context.validMetadata.Contains(groupingItem.Type))
                        {
                            var watchType = Stopwatch.StartNew();
                            switch((SClashesTestGrouping.TypeEnum)groupingItem.Type)
                            {
                                case SClashesTestGrouping.TypeEnum.Brand_ManufacturerCode:
                                    foreach(var lstItem in resultGroups)
                                    {
                                        groupindByEntityIdKey(context, groupingItem, lstItem, new_all);
                                    }
                                    resultGroups = new_all;
                                    break;
                                case SClashesTestGrouping.TypeEnum.Level:
                                case SClashesTestGrouping.TypeEnum.Grid:
                                case SClashesTestGrouping.TypeEnum.Room:
                                case SClashesTestGrouping.TypeEnum.Zone:
                                case SClashesTestGrouping.TypeEnum.Area:
                                case SClashesTestGrouping.TypeEnum.Space:
                                    foreach(var lstItem in resultGroups)
                                    {
                                        groupindByStringKey(context, groupingItem, lstItem, new_all);
                                    }
                                    resultGroups = new_all;
                                    break;
                                case SClashesTestGrouping.TypeEnum.Proximity:
                                    foreach(var lstItem in resultGroups)
                                    {
                                        groupingByBroximity(context, groupingItem, lstItem, new_all);
                                    }
                                    resultGroups = new_all;
                                    break;
                                case SClashesTestGrouping.TypeEnum.ChainedProximity:
                                    foreach(var lstItem in resultGroups)
                                    {
                                        groupingByChainedBroximity(context, groupingItem, lstItem, new_all);
                                    }
                                    resultGroups = new_all;
                                    break;
                                case SClashesTestGrouping.TypeEnum.Property:
                                    // A Property rule without a condition leaves the groups
                                    // unchanged. An error from groupByProperty ends the whole
                                    // grouping, and the callers then call LoadAll.
                                    if(groupingItem.Property.Condition != null)
                                    {
                                        var attrib = groupingItem.Property.Condition.GetAttrib();
                                        foreach(var lstItem in resultGroups)
                                        {
                                            var res = await groupByProperty(context, lstItem, groupingItem, attrib, new_all);
                                            if(!res.IsOk)
                                            {
                                                return res;
                                            }
                                        }
                                        resultGroups = new_all;
                                    }
                                    break;
                            }
                            watchType.Stop();
                            // A line naming the rule type and its time in milliseconds is appended
                            // to the debug text for each rule that was applied.
                            runStat.debugGroupingsString += $"\n grouping {EnumUtil.FromInt(groupingItem.Type, SClashesTestGrouping.TypeEnum.end)}  {watchType.ElapsedMilliseconds} ms";
                        }
                        rulesCounter++;
                    }

                    foreach(var group in resultGroups)
                    {
                        // Naming needs the whole list and the grouping rules. A naming failure
                        // returns at once, so groups already created in this loop stay in memory.
                        var resAndStr = await makeGroupName(group, grouping);
                        var res = resAndStr.Item1;
                        if(!res.IsOk)
                        {
                            return res;
                        }
                        string name = resAndStr.Item2;
                        var newGroup = createGroup(name, false);
                        foreach(var clash in group)
                        {
                            // Setting GroupGUID marks these clashes as grouped, so the next
                            // regroup does not pick them up unless their group is removed.
                            clash.GroupGUID = newGroup.GUID;
                        }

                        // groupExts is filled only when it exists at this point. Run sets it to
                        // null once it finishes.
                        if (groupExts != null)
                        {
                            var groupExt = new GroupExt(newGroup);
                            foreach (var clash in group)
                            {
                                groupExt.clashes.Add(clash.GUID, clash);
                            }
                            groupExts.Add(newGroup.GUID, groupExt);
                        }
                    }
                }
                watchGlobal.Stop();
                runStat.debugGroupingTotalElasped = watchGlobal.ElapsedMilliseconds;
                progress.grouping_Progress = 1.0f;

                return ResultInfo.Ok;
            }

            /// <summary>
            /// Builds chains in rounds, in the manner of a breadth-first search. Starting from each
            /// clash not yet clustered, it adds every unclustered clash within Distance of a clash
            /// added in the previous round, as long as the chain's bounding span stays under
            /// MaxChainLength. Each round compares every frontier clash with every clash.
            /// </summary>
            private void groupingByChainedBroximity(MetadataContext context, SClashesTestGrouping.Item item, List<Clash> allClashes, List<List<Clash>> resultGroups)
            {
                // The flag list is shared through the context to avoid reallocating it. It is
                // filled with one false per clash and emptied again at the end.
                if(context.isInCluster == null)
                {
                    context.isInCluster = new List<bool>(allClashes.Count);
                }
                else
                {
                    context.isInCluster.Clear();
                }
                var isInCluster = context.isInCluster;

                for (int i = 0; i < allClashes.Count; i++)
                {
                    isInCluster.Add(false);
                }

                float distance = item.ChainedProximity.Distance; // max distance between nodes
                float sqrDistance = distance * distance;
                
                // Both limits are squared so they can be compared with sqrMagnitude without taking
                // a square root.
                var maxChainLength = item.ChainedProximity.MaxChainLength; // max distance between first and last node
                float sqrMaxChainLength = maxChainLength * maxChainLength;
                
                // Edges are keyed by the candidate's index, so a clash reachable from several
                // frontier clashes is added once, through its shortest link.
                var edges = new Dictionary<int, Edge>(); // Int = index clash
                var nodes = new List<int>();
                for (int i = 0; i < allClashes.Count; i++)
                {
                    if (isInCluster[i])
                    {
                        continue;
                    }

                    var clustered = new List<Clash>();

                    nodes.Clear();
                    nodes.Add(i);

                    var startDistBoundingBox = allClashes[i].Center;
                    var endDistBoundingBox = startDistBoundingBox;
                    clustered.Add(allClashes[i]);
                    isInCluster[i] = true;

                    while (nodes.Count > 0)
                    {
                        for (int k = 0; k < nodes.Count; k++)
                        {
                            int au = nodes[k];
                            var p = allClashes[au].Center;
                            for (int j = 0; j < allClashes.Count; j++)
                            {
                                if(isInCluster[j])
                                {
                                    continue;
                                }
                                var l = allClashes[j].Center;
                                // The candidate's centre is folded into the two tracked corners by
                                // SectionBoxHelper. When the span between the resulting corners
                                // reaches MaxChainLength, the candidate is skipped for this
                                // frontier clash.
                                var startDistPlus = SectionBoxHelper.Increase(startDistBoundingBox, l);
                                var endDistMinus = SectionBoxHelper.Decrease(endDistBoundingBox, l);
                                var diffBetweenChainNodes = startDistPlus - endDistMinus;
                                if(diffBetweenChainNodes.sqrMagnitude >= sqrMaxChainLength)
                                {
                                    continue;
                                }

                                var diff = l - p;

                                // The cheap per-axis test comes before the squared length. Example
                                // with Distance 2: the difference (1.5, 1.5, 0) passes the box
                                // test, but its squared length is 4.5, which is not under 4, so no
                                // edge is made.
                                if (Mathf.Abs(diff.x) <= distance && Mathf.Abs(diff.y) <= distance && Mathf.Abs(diff.z) <= distance)
                                {
                                    float distSqr = diff.sqrMagnitude;
                                    if (distSqr < sqrDistance)
                                    {
                                        var newEdge = new Edge(au, j, distSqr);
                                        if (edges.TryGetValue(newEdge.indx2, out var oldEdge))
                                        {
                                            if(newEdge.sqrDistance < oldEdge.sqrDistance)
                                            {
                                                edges[newEdge.indx2] = newEdge;
                                            }
                                        }
                                        else
                                        {
                                            edges[newEdge.indx2] = newEdge;
                                        }
                                        // The corners grow as soon as a link is found, even though
                                        // the clash joins only after the round. Later candidates
                                        // in the same round are tested against the larger span.
                                        startDistBoundingBox = startDistPlus;
                                        endDistBoundingBox = endDistMinus;
                                    }
                                }
                            } 
                        }
                        // The next frontier is exactly the set of clashes added in this round. The
                        // chain ends when a round adds none.
                        nodes.Clear();
                        foreach(var edge in edges.Values)
                        {
                            clustered.Add(allClashes[edge.indx2]);
                            isInCluster[edge.indx2] = true;
                            nodes.Add(edge.indx2);
                        }
                        edges.Clear();
                    }
                    resultGroups.Add(clustered);
                }
                context.isInCluster.Clear();
            }

            /// <summary>
            /// Greedy clustering that depends on the order of the clashes. Each unprocessed clash
            /// starts a group and scans only the clashes after it. TryMergeClusters accepts a clash
            /// while moving the cluster position and shrinking the remaining distance budget, so a
            /// clash taken by an earlier group is never reconsidered.
            /// </summary>
            private void groupingByBroximity(MetadataContext context, SClashesTestGrouping.Item item, List<Clash> lst, List<List<Clash>> result)
            {
                if(context.isInCluster == null)
                {
                    context.isInCluster = new List<bool>(lst.Count);
                }
                else
                {
                    context.isInCluster.Clear();
                }
                var isProcessed = context.isInCluster;

                for(int i = 0; i < lst.Count; i++)
                {
                    isProcessed.Add(false);
                }

                // The same Distance serves as the radius of every test and as the starting budget
                // of each new cluster.
                float clusterRadius = item.Proximity.Distance; // Max distance between nodes

                for (int i = 0; i < lst.Count; i++)
                {
                    if(isProcessed[i])
                    {
                        continue;
                    }

                    var clash1 = lst[i];
                    var newGroup = new List<Clash>();
                    newGroup.Add(clash1);

                    // Initializing the remaining distance budget for the new cluster
                    var clusterPos = clash1.Center;
                    float distLeft = clusterRadius;

                    for (int j = i + 1; j < lst.Count; j++)
                    {
                        if(isProcessed[j])
                        {
                            continue;
                        }
                        var clash2 = lst[j];

                        // Try to add clash2 to the cluster (prolonging the segmen)
                        if (TryMergeClusters(ref clusterPos, ref distLeft, clash2, clusterRadius))
                        {
                            // Mark as processed and add to group
                            isProcessed[j] = true;
                            newGroup.Add(clash2);
                        }
                    }
                    result.Add(newGroup);
                }
                context.isInCluster.Clear();
            }

            // Return true if clash2 can be included into the current cluster
            private bool TryMergeClusters(ref Vector3 clusterPos, ref float distLeft, Clash b, float clusterRadius)
            {
                var posB = b.Center;
                var diff = posB - clusterPos;

                // Early AABB check (filter by box)
                if (Mathf.Abs(diff.x) <= clusterRadius &&
                    Mathf.Abs(diff.y) <= clusterRadius &&
                    Mathf.Abs(diff.z) <= clusterRadius)
                {
                    var dist = diff.magnitude;

                    // Check: Can we even reach node B from A? (if we can't cover the gap, it's not the same group)
                    if (dist <= distLeft + clusterRadius)
                    {
                        if(distLeft > dist + clusterRadius)
                        {
                            distLeft -= dist;
                            clusterPos = posB;
                        }
                        else
                        {
                            // When dist + distLeft is under the radius, b is accepted and nothing
                            // changes. Example: radius 10, budget 4, dist 3 gives 7 < 10.
                            // Otherwise the budget becomes (distLeft + radius - dist) / 2. This
                            // value stays between 0 and the radius, because dist never exceeds
                            // distLeft + radius here.
                            if(!(clusterRadius > dist + distLeft))
                            {
                                float err = (dist + distLeft - clusterRadius) * 0.5f;
                                distLeft -= err;
                                // A clash at exactly the cluster position has no direction, so the
                                // position is not moved. Dividing by zero would fill it with NaN.
                                if (dist != 0.0f)
                                {
                                    var dir = diff / dist;
                                    clusterPos += dir * err;
                                }
                            }
                        }
                        
                        return true; // Successfully merged
                    }
                }
                return false; // No need to waste resources on calculations
            }

            /// <summary>
            /// A test run validates the naming settings. A regroup replaces the metadata selection
            /// with a new SClashesTestClashMetadata before validateClashMetadata and
            /// createMetadataContext run. Zones are refreshed, and the grid cache and proximity
            /// settings are built, only when that kind is requested or CollectAll is set.
            /// </summary>
            private async Task<(ResultInfo, MetadataContext, SClashesTestCustomization)> prepareContextAndCustomForRunOrRegroup(CancellationToken cancellationToken, bool isRunTest)
            {
                var custom = ClashesAPI.Instance.currentCustomization.body;

                if(isRunTest)
                {
                    validateClashNaming(ref custom);
                }
                else
                {
                    custom.ClashMetadata = new SClashesTestClashMetadata();
                }
                validateClashMetadata(ref custom);

                var context = createMetadataContext(isRunTest, ref custom);

                if(custom.ClashMetadata.IsZone || custom.ClashMetadata.CollectAll)
                {
                    var res = await SceneBuilder.Instance.UpdateZonesAsync(cancellationToken, true);
                    // Only cancellation ends preparation early. Any other result from
                    // UpdateZonesAsync is not checked, and preparation goes on.
                    if(res.res == Result.Cancelled)
                    {
                        return (res, context, custom);
                    }
                }
                if(custom.ClashMetadata.IsGrid || custom.ClashMetadata.CollectAll)
                {
                    var gridModels = ClashesAPI.Instance.currentCustomization.GridModels;
                    context.GridsIntersectionCache = SceneBuilder.Instance.GenerateGridsIntersectionCache(gridModels);
                    // Grid models that carry link ids supply their own proximity settings.
                    // Otherwise the global grid settings are used.
                    bool isGridModelsWithLinks = gridModels.LinkIdNameds != null;
                    context.GridsStoreInProximity = isGridModelsWithLinks ? gridModels.IsStoreGridIntersectionsInProximity : global::project.settings.VisualTabModelImpl.Instance.Grids.IsStoreGridIntersectionsInProximity;
                    context.GridsProximityValue = isGridModelsWithLinks ? gridModels.ProximityOfGridIntersections : global::project.settings.VisualTabModelImpl.Instance.Grids.ProximityOfGridIntersections;
                }

                return (ResultInfo.Ok, context, custom);
            }

            /// <summary>
            /// The preparation, the clash test and the grouping all run inside
            /// try_transaction_commit_async. Stats are stored only on success. Textures and
            /// groupExts are always released afterwards, and any failure triggers LoadAll. The
            /// total time is recorded on every path that reaches the end.
            /// </summary>
            public async Task<ResultInfo> Run(CancellationToken cancellationToken, ProgressData progress, bool isRunAndSyncOperation)
            {
                RunTestStat runStat = progress.stats;

                var watchGlobal = Stopwatch.StartNew();

                ResultInfo res = await try_transaction_commit_async(async (dbc) => 
                {
                    var (res, context, custom) = await prepareContextAndCustomForRunOrRegroup(cancellationToken, true);
                    if(!res.IsOk)
                    {
                        return res;
                    }

                    // A limit of zero or less is replaced by 1000, with a warning.
                    if (custom.ClashesLimit.Limit > 0)
                    {
                        progress.testing_ClashesLimit = custom.ClashesLimit.Limit;
                    }
                    else
                    {
                        Log.Warning("Invalid clashes limit input (must be bigger then 0). Use default 1000 clashes");
                        progress.testing_ClashesLimit = 1000;
                    }

                    {
                        var watch = Stopwatch.StartNew();
                        res = await testingClashesAsync(cancellationToken, progress, context, dbc);
                        watch.Stop();
                        runStat.debugClashingElapsed = watch.ElapsedMilliseconds;
                    }
                    if(res.IsOk)
                    {
                        // Grouping runs only after a successful test, inside the same transaction
                        // as the test.
                        res = await groupingClashesAsync(context, custom, progress);
                    }

                    context.Dispose();

                    return res;
                }, false);
                if(res.IsOk)
                {
                    var lastStat = computeStat(true);
                    res = ClashesAPI.Instance.SetCurrentTestStats(lastStat, true);
                }
                DestroyTextures();
                groupExts = null;
                if(!res.IsOk)
                {
                    LoadAll();
                }
                watchGlobal.Stop();
                runStat.debugTotalRunElapsed = watchGlobal.ElapsedMilliseconds;

                return res;
            }

            /// <summary>
            /// The pair's centre is always stored as the absolute position. When the head object
            /// has a transform, the centre and each contact are also stored in that object's local
            /// frame through the inverse transform, and the clash is bound to the head. Otherwise
            /// the bind copies the absolute centre, the binding is EntityID.Empty and the contacts
            /// keep only Abs. A pair without contacts leaves Contacts null.
            /// </summary>
            private void setClashContacts(Clash clash, SceneBuilder.ClashesPair pair)
            {
                clash.internal_body.Center.Abs = pair.center;
                var head = pair.Head(false);
                if (SceneBuilder.Instance.project.bind3D.GetTransform(head, out var xform, false))
                {
                    clash.internal_body.Center.Bind = xform.TransformPointInv(pair.center);
                    clash.setBind(head);
                    if (pair.contacts?.Count > 0)
                    {
                        clash.internal_body.Contacts = new List<SCenter>(pair.contacts.Count);
                        foreach (var center in pair.contacts)
                        {
                            clash.internal_body.Contacts.Add(new SCenter() { Abs = center, Bind = xform.TransformPointInv(center) });
                        }
                    }
                    else
                    {
                        clash.internal_body.Contacts = null;
                    }
                }
                else
                {
                    clash.internal_body.Center.Bind = clash.internal_body.Center.Abs;
                    clash.setBind(EntityID.Empty);
                    if (pair.contacts?.Count > 0)
                    {
                        clash.internal_body.Contacts = new List<SCenter>(pair.contacts.Count);
                        foreach (var center in pair.contacts)
                        {
                            clash.internal_body.Contacts.Add(new SCenter() { Abs = center });
                        }
                    }
                    else
                    {
                        clash.internal_body.Contacts = null;
                    }
                }
            }

            /// <summary>
            /// Compares only absolute positions, within 0.001 per call to Vector3d.IsEquals, and
            /// ignores the bound positions. Contacts must match one for one in the same order, so
            /// the same points in another order count as different. Missing and empty contact lists
            /// are treated alike.
            /// </summary>
            private bool isEqualsClashContacts(Clash clash, SceneBuilder.ClashesPair pair)
            {
                double epsilon = 0.001;
                if (!Vector3d.IsEquals(clash.internal_body.Center.Abs, pair.center, epsilon))
                {
                    return false;
                }
                if (clash.internal_body.Contacts?.Count > 0)
                {
                    if (pair.contacts?.Count > 0)
                    {
                        int internalCount = clash.internal_body.Contacts.Count;
                        if (internalCount != (pair.contacts?.Count ?? 0))
                        {
                            return false;
                        }
                        for (int i = 0; i < internalCount; i++)
                        {
                            if (!Vector3d.IsEquals(clash.internal_body.Contacts[i].Abs, pair.contacts[i], epsilon))
                            {
                                return false;
                            }
                        }

                        return true;
                    }

                    return false;
                }
                else
                {
                    if (pair.contacts?.Count > 0)
                    {
                        return false;
                    }

                    return true;
                }
            }

            /// <summary>
            /// Unlike Run, the grouping happens outside any transaction. The changes are written by
            /// flushChanges in a single commit only after the stats have been stored. Any failure
            /// calls LoadAll, and success logs the elapsed milliseconds.
            /// </summary>
            public async Task<ResultInfo> Regroup(CancellationToken cancellationToken, ProgressData progress)
            {
                RunTestStat runStat = progress.stats;

                var watch = Stopwatch.StartNew();
                var (res, context, custom) = await prepareContextAndCustomForRunOrRegroup(cancellationToken, false);
                if(!res.IsOk)
                {
                    return res;
                }

                this.internal_body.LastError = null;

                await Task.Yield();

                // The stat counters are seeded with the clash and group counts from before
                // grouping changes them.
                runStat.Setup(clashes.Count, groups.Count, 0, progress.testing_ClashesLimit, 1);
                
                // The context was built for a regroup, so this call also computes metadata for
                // every free clash.
                res = await groupingClashesAsync(context, custom, progress);
                if (res.IsOk)
                {
                    var lastStat = computeStat(false);
                    res = ClashesAPI.Instance.SetCurrentTestStats(lastStat, false);
                    if(res.IsOk)
                    {
                        res = await try_transaction_commit_async((dbc) =>
                        {
                            flushChanges(dbc);
                            return Task.FromResult(ResultInfo.Ok);
                        });
                    }
                }
                DestroyTextures();
                if (!res.IsOk)
                {
                    LoadAll();
                }
                else
                {
                    Log.Write("Run cluster inelapsed {0} ms", watch.ElapsedMilliseconds);
                }

                return res;
            }

            /// <summary>
            /// Clashes and groups with db_id 0 are inserted, and existing rows are updated only
            /// when changed is set. Removed ids are then deleted and their lists cleared, and the
            /// last clash number is written last. All of this goes through the connection the
            /// caller supplies.
            /// </summary>
            private void flushChanges(SQLiteConnection dbc)
            {
                foreach (var kv in this.clashes)
                {
                    var clash = kv.Value;
                    if (clash.internal_body.db_id == 0)
                    {   // new test result
                        // A newly inserted row already holds the current body, so its changed flag
                        // is cleared rather than causing an update.
                        clash.internal_body.changed = false;

                        var dbClash = new dbClash();
                        dbClash.body = SClash.SerializeToBytes(clash.body);
                        dbc.Insert(dbClash);
                        // The id read from dbClash after Insert becomes db_id, so later flushes
                        // take the update path for this clash instead of inserting it again.
                        clash.internal_body.db_id = dbClash.id;
                    }
                    else
                    {   // update changed
                        if (clash.internal_body.changed)
                        {
                            var dbClash = new dbClash();
                            dbClash.id = clash.internal_body.db_id;
                            dbClash.body = SClash.SerializeToBytes(clash.body);
                            dbc.Update(dbClash);
                            clash.internal_body.changed = false;
                        }
                    }
                }
                foreach (var kv in groups)
                {
                    var group = kv.Value;
                    if (group.internal_body.db_id == 0)
                    {   // new test result
                        group.internal_body.changed = false;

                        var dbGroup = new ClashesAPI.ClashesTestResult.dbGroup();
                        // Groups follow the same insert-or-update rule as clashes, using SGroup
                        // serialization.
                        dbGroup.body = SGroup.SerializeToBytes(group.body);
                        dbc.Insert(dbGroup);
                        group.internal_body.db_id = dbGroup.id;
                    }
                    else
                    {   // update changed
                        if (group.internal_body.changed)
                        {
                            var dbGroup = new ClashesAPI.ClashesTestResult.dbGroup();
                            dbGroup.id = group.internal_body.db_id;
                            dbGroup.body = SGroup.SerializeToBytes(group.body);
                            dbc.Update(dbGroup);
                            group.internal_body.changed = false;
                        }
                    }
                }

                // Deletions run after the inserts and updates on the same connection. The lists
                // are emptied so that the next flush does not delete the same ids again.
                foreach (var id in clashesRemoved)
                {
                    dbc.Delete<ClashesAPI.ClashesTestResult.dbClash>(id);
                }
                clashesRemoved.Clear();

                foreach (var id in groupsRemoved)
                {
                    dbc.Delete<ClashesAPI.ClashesTestResult.dbGroup>(id);
                }
                groupsRemoved.Clear();

                // The counter row is updated on every flush, whether or not any clash changed.
                dbc.Update(new ClashesAPI.ClashesTestResult.ParamAsLong() { id = 2, value = lastClashNumber });
            }
        }
    }
}
