/*
 * Reconciles clash-detection results with their linked issue markers in the tracker.
 * changeExistingIssuesInIT walks the stored clashes and then the groups. For each item it finds
 * the loaded marker through IssueGUID and chooses an action. It then updates the marker's status,
 * clash data, viewpoint and screenshot, and collects the items whose action removes them; these
 * are dropped and the changes flushed once at the end. changeLostIssuesIfApplicable makes a
 * similar pass over all loaded markers to handle lost ones. The static helpers compare a clash's
 * remembered issue status with the marker's current status to detect a manual close or reopen, and
 * the nested types hold SQLite rows, grouping caches, edges and an order-independent clash key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using @async;

namespace Evvirel.Clashes
{

    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult : IClashesTestResult
        {
            /// <summary>
            /// Returns the most recent status-change comment that closed the linked marker by hand,
            /// but only when the marker is now ManualyClosed and the clash's remembered status was
            /// not. On that path PrevIssueStatusExtend takes the marker's current status and
            /// runLogger.changed is raised so the caller flushes. In every other case it returns
            /// null and changes nothing: an empty IssueGUID, an unloaded marker, or no matching
            /// comment.
            /// </summary>
            internal static vim.Marker.Comment _logStatusReopenInTracker(ClashesAPI.IClashBase clashBase, ref IssueStatusLog runLogger)
            {
                // An empty GUID means the clash has no linked issue, so there is no marker to
                // inspect.
                if (clashBase.IssueGUID != Guid.Empty)
                {
                    vim.Marker exists;
                    // GetLoaded gives null when the marker isn't loaded, and such clashes are
                    // skipped rather than treated as closed.
                    if ((exists = vim.Marker.api.GetLoaded(clashBase.IssueGUID)) != null)
                    {
                        vim.Marker.StatusExt expectedStatus = new vim.Marker.StatusExt(vim.Marker.StatusEnum.Closed, false);
                        if (clashBase.PrevIssueStatusExtend != vim.Marker.StatusExt.ManualyClosed && exists.StatusExtend == vim.Marker.StatusExt.ManualyClosed)
                        {
                            // binary search not work, from last to first
                            vim.Marker.Comment lastRelatedComment = null;
                            for (int i = exists.Comments.Count - 1; i >= 0; --i)
                            {
                                vim.Marker.Comment comment = exists.Comments[i];
                                // A comment matches only if it is a DiffComment whose Fields bit
                                // mask includes the Status flag and whose new state is
                                // ManualyClosed; when New is null the ?. comparison is false.
                                if (comment is vim.Marker.DiffComment diff && ((long)diff.Fields & (long)vim.Marker.Field.Status) != 0 && diff.New?.StatusExtend == vim.Marker.StatusExt.ManualyClosed)
                                {
                                    lastRelatedComment = comment;
                                    break;
                                }
                            }
                            // With no matching comment the remembered status is left alone, so the
                            // same check runs again on the next pass.
                            if (lastRelatedComment != null)
                            {
                                // the issue status closed manually later after it closed by runtest execution
                                clashBase.PrevIssueStatusExtend = exists.StatusExtend;
                                runLogger.changed = true;
                                return lastRelatedComment;
                            }
                        }
                    }
                }
                return null;
            }
            /// <summary>
            /// Detects the reverse change: the clash remembered ManualyClosed but the marker now
            /// has another status. It then stores that status as PrevIssueStatusExtend, raises
            /// runLogger.changed and returns true. It returns false with no change otherwise,
            /// including when the marker is missing. Once the new status is stored, the same reopen
            /// is not reported again.
            /// </summary>
            internal static bool _logStatusManualyReopenInTracker(ClashesAPI.IClashBase clashBase, ref IssueStatusLog runLogger)
            {
                if (clashBase.IssueGUID != Guid.Empty)
                {
                    vim.Marker exists;
                    if ((exists = vim.Marker.api.GetLoaded(clashBase.IssueGUID)) != null)
                    {
                        if (clashBase.PrevIssueStatusExtend == vim.Marker.StatusExt.ManualyClosed && exists.StatusExtend != vim.Marker.StatusExt.ManualyClosed)
                        {
                            // the issue status reopened manually after it was closed manually
                            clashBase.PrevIssueStatusExtend = exists.StatusExtend;
                            runLogger.changed = true;
                            return true;
                        }
                    }
                }
                return false;
            }
            /// <summary>
            /// Pairs a group with its member clashes keyed by Guid. changeExistingIssuesInIT
            /// derives the group's status and RClash from these clashes and removes them together
            /// with the group.
            /// </summary>
            private struct GroupExt
            {
                public ClashesAPI.Group group { get; }
                public Dictionary<Guid, ClashesAPI.Clash> clashes { get; }
                public GroupExt(ClashesAPI.Group group)
                {
                    this.group = group;
                    this.clashes = new Dictionary<Guid, ClashesAPI.Clash>();
                }
            }
            /// <summary>
            /// ParamAsInt, ParamAsLong and ParamAsBlob all map to the same Param table with the
            /// same id key, so a row's value can be read or written as an int, a long or a byte
            /// array depending on which class the query uses.
            /// </summary>
            [SQLite.Table("Param")]
            public class ParamAsInt
            {
                [SQLite.PrimaryKey] public int id { get; set; }
                public int value { get; set; }
            }
            [SQLite.Table("Param")]
            public class ParamAsLong
            {
                [SQLite.PrimaryKey] public int id { get; set; }
                public long value { get; set; }
            }
            [SQLite.Table("Param")]
            public class ParamAsBlob
            {
                [SQLite.PrimaryKey] public int id { get; set; }
                public byte[] value { get; set; }
            }
            /// <summary>
            /// Clash rows keep each clash as one opaque byte[] body under an auto-incremented id;
            /// dbGroup does the same for groups in ClashesGroup.
            /// </summary>
            [SQLite.Table("Clash")]
            public class dbClash
            {
                [SQLite.PrimaryKey, SQLite.AutoIncrement] public long id { get; set; }
                public byte[] body { get; set; }
            }
            [SQLite.Table("ClashesGroup")]
            public class dbGroup
            {
                [SQLite.PrimaryKey, SQLite.AutoIncrement] public long id { get; set; }
                public byte[] body { get; set; }
            }
            
            /// <summary>
            /// Per-run state for grouping clashes by metadata. It holds lookup maps from a property
            /// value (entity ID, string, long or property Guid) to the clashes that share it, the
            /// groupNoProp list, and the grid-intersection and cluster caches.
            /// </summary>
            internal class MetadataContext
            {
                public bool IsRunTest;

                /// <summary>
                /// Holds SClashesTestGrouping.TypeEnum values cast to int for IsValid, so it must
                /// be assigned before IsValid is called or the lookup throws on null.
                /// </summary>
                public HashSet<int> validMetadata;

                public Dictionary<ralveto.Project.Props5.EntityID, List<ClashesAPI.Clash>> groupsByEntityID;
                public Dictionary<string, List<ClashesAPI.Clash>> groupsByString;
                public Dictionary<long, List<ClashesAPI.Clash>> groupsByLong;
                public List<ClashesAPI.Clash> groupNoProp;
                /// <summary>
                /// Only this map is created up front; the others stay null until assigned, which is
                /// why Dispose reaches them through ?.
                /// </summary>
                public Dictionary<Guid, List<ClashesAPI.Clash>> groupsByPropertyGuid = new Dictionary<Guid, List<ClashesAPI.Clash>>();

                public List<global::SceneBuilder.GridIntersection> GridsIntersectionCache;
                public List<bool> isInCluster;

                public ralveto.Project.Props5.EntityID LinkIdLevels;

                public bool IsUseLevelAboveClash;

                public bool GridsStoreInProximity;
                public float GridsProximityValue;


                public bool IsValid(SClashesTestGrouping.TypeEnum type)
                {
                    return validMetadata.Contains((int)type);
                }

                /// <summary>Drops the grouping and grid caches once the run that built them has ended.</summary>
                public void Dispose()
                {
                    // The maps are cleared rather than nulled, so any other reference to the same
                    // instances sees them empty; the lists and caches are released by nulling.
                    groupsByEntityID?.Clear();
                    groupsByString?.Clear();
                    groupsByLong?.Clear();
                    groupsByPropertyGuid?.Clear();
                    groupNoProp = null;
                    GridsIntersectionCache = null;
                    isInCluster = null;
                }
            }
            /// <summary>
            /// Links two items by index and stores the squared distance between them, so distances
            /// can be compared without taking a square root.
            /// </summary>
            private struct Edge
            {
                public int indx1, indx2;
                public float sqrDistance;

                public Edge(int indx1, int indx2, float sqrDistance)
                {
                    this.indx1 = indx1;
                    this.indx2 = indx2;
                    this.sqrDistance = sqrDistance;
                }
            }
            /// <summary>
            /// Order-independent key for a pair of items, each given by a factory id and an id
            /// within that factory. The constructor puts the pair in a fixed order, so (A,B) and
            /// (B,A) give equal values and equal hashes and duplicate pairs collapse in sets or
            /// dictionaries.
            /// </summary>
            internal struct ClashSorted : IEquatable<ClashSorted>
            {
                public ulong ItemAFactoryId;
                public ulong ItemAInFactoryId;
                public ulong ItemBFactoryId;
                public ulong ItemBInFactoryId;

                public bool Equals(ClashSorted other)
                {
                    return other.ItemAFactoryId == ItemAFactoryId
                        && other.ItemAInFactoryId == ItemAInFactoryId
                        && other.ItemBFactoryId == ItemBFactoryId
                        && other.ItemBInFactoryId == ItemBInFactoryId;
                }
                /// <summary>
                /// Folds in the low and then the high 32-bit half of each of the four ids in turn,
                /// multiplying by 16777619 between steps. It reads exactly the fields that Equals
                /// compares, so equal keys always hash alike.
                /// </summary>
                public override int GetHashCode()
                {
                    return
                        (((((((unchecked((int)2166136261 * 16777619) ^ (int)(ItemAFactoryId & 0xFFFFFFFF)) * 16777619 ^ (int)(ItemAFactoryId >> 32 & 0xFFFFFFFF)) * 16777619
                        ^ (int)(ItemAInFactoryId & 0xFFFFFFFF)) * 16777619 ^ (int)(ItemAInFactoryId >> 32 & 0xFFFFFFFF)) * 16777619
                        ^ (int)(ItemBFactoryId & 0xFFFFFFFF)) * 16777619 ^ (int)(ItemBFactoryId >> 32 & 0xFFFFFFFF)) * 16777619
                        ^ (int)(ItemBInFactoryId & 0xFFFFFFFF)) * 16777619 ^ (int)(ItemBInFactoryId >> 32 & 0xFFFFFFFF);
                }
                public ClashSorted(ulong itemAFactoryId, ulong itemAInFactoryId, ulong itemBFactoryId, ulong itemBInFactoryId)
                {
                    // With the same factory, only the in-factory ids are ordered, smaller first;
                    // for example (7,9,7,4) becomes A=(7,4), B=(7,9).
                    if (itemAFactoryId == itemBFactoryId)
                    {
                        this.ItemAFactoryId = this.ItemBFactoryId = itemAFactoryId;
                        if (itemAInFactoryId < itemBInFactoryId)
                        {
                            this.ItemAInFactoryId = itemAInFactoryId;
                            this.ItemBInFactoryId = itemBInFactoryId;
                        }
                        else
                        {
                            this.ItemAInFactoryId = itemBInFactoryId;
                            this.ItemBInFactoryId = itemAInFactoryId;
                        }
                    }
                    else if (itemAFactoryId < itemBFactoryId)
                    {
                        this.ItemAFactoryId = itemAFactoryId;
                        this.ItemAInFactoryId = itemAInFactoryId;
                        this.ItemBFactoryId = itemBFactoryId;
                        this.ItemBInFactoryId = itemBInFactoryId;
                    }
                    else
                    {
                        // With different factories, the item with the smaller factory id becomes A
                        // and keeps its own in-factory id; for example (5,1,3,9) becomes A=(3,9),
                        // B=(5,1).
                        this.ItemAFactoryId = itemBFactoryId;
                        this.ItemAInFactoryId = itemBInFactoryId;
                        this.ItemBFactoryId = itemAFactoryId;
                        this.ItemBInFactoryId = itemAInFactoryId;
                    }
                }
            }

            /// <summary>
            /// Applies the automation rules to the markers of all clashes and then all groups of
            /// this result. perform returns true for Remove and AutoCloseRemove, and those items
            /// are collected and removed only after both loops, so neither collection changes while
            /// it is being enumerated. Changes are flushed once, and a failed flush result is
            /// returned unchanged.
            /// </summary>
            public async Task<amazon.lib.ResultInfo> changeExistingIssuesInIT(CancellationToken cancellationToken, ProgressData progress, bool isRunAndSyncOperation, bool isClashDetectionRun)
            {
                // The disposer sets progress to 1 on every exit, including an early return after a
                // failed flush or an exception.
                using var dispose = new aux.ActionDisposer(() => progress.changeExistingIssuesInIT_Progress = 1);
                progress.changeExistingIssuesInIT_Progress = 0;

                SClashesTestIssueAutomation automation = Instance.currentCustomization.IssueAutomation;
                var viewSettings = Instance.currentCustomization.IssueViewSettings;
                RunTestStat stat = progress.stats;
                ralveto.Project.Props5.EntityID? useLevels = global::ClashHelper.GetLevelsIdToUse(Instance.currentCustomization);

                bool changed = false;

                var autoIssueClashesDict = clashes;
                // The denominator counts clashes plus groups, so progress reaches 1 after the last
                // group; when both are empty, neither loop runs and no division happens.
                long sumClashesnGroupCount = autoIssueClashesDict.Values.Count + groupExts.Values.Count;
                long cnt = 0;

                // parse clasher
                List<Clash> removeClashes = null;
                foreach (var kv in autoIssueClashesDict)
                {
                    var clashBase = kv.Value;
                    // Items with no issue or no loaded marker get null and are skipped, but they
                    // still count toward progress.
                    if (getActionForIssuesGroup(clashBase, clashBase.Status, out vim.Marker m) is IssueActionEnum act)
                    {
                        // Remove needs no new clash data, so building the RClash is skipped for
                        // it.
                        vim.Marker.RClash newRClash = act != IssueActionEnum.Remove ? clashBase.NewRClash(viewSettings.ClashColorSelectionA, viewSettings.ClashColorSelectionB, viewSettings.ClashColorResolvedIgnored, automation.IsAddClashNumberToIssueName, out _) : null;
                        if (await perform(act, m, newRClash, clashBase))
                        {
                            if (removeClashes == null)
                            {
                                removeClashes = new List<Clash>();
                            }
                            removeClashes.Add(clashBase);
                        }
                    }
                    cnt++;
                    progress.changeExistingIssuesInIT_Progress = ((float)cnt) / sumClashesnGroupCount;
                }

                // parse groups
                List<Group> removeGroups = null;
                foreach (GroupExt groupExt in groupExts.Values)
                {
                    ClashesAPI.Group clashGroup = groupExt.group;
                    // A group's status is derived from its member clashes, and the action is
                    // chosen from that derived status.
                    ClashStatus nextGroupStatus = clashGroup.GetClashStatus(groupExt.clashes.Values);
                    if (getActionForIssuesGroup(clashGroup, nextGroupStatus, out vim.Marker m) is IssueActionEnum act)
                    {
                        vim.Marker.RClash newRClash = act != IssueActionEnum.Remove ? clashGroup.NewRClash(groupExt.clashes.Values, viewSettings.ClashColorSelectionA, viewSettings.ClashColorSelectionB, viewSettings.ClashColorResolvedIgnored, automation.IsAddClashNumberToIssueName, out _) : null;
                        if (await perform(act, m, newRClash, clashGroup))
                        {
                            if (removeGroups == null)
                                removeGroups = new List<Group>();
                            removeGroups.Add(clashGroup);
                            if (removeClashes == null)
                                removeClashes = new List<Clash>();
                            // When a group is removed, its member clashes are removed with it.
                            removeClashes.AddRange(groupExt.clashes.Values);
                        }
                    }
                    cnt++;
                    progress.changeExistingIssuesInIT_Progress = ((float)cnt) / sumClashesnGroupCount;
                }
                if (removeClashes != null)
                {
                    this.removeClashes(removeClashes);
                    changed = true;
                }
                if (removeGroups != null)
                {
                    this.removeGroups(removeGroups, false);
                    changed = true;
                }
                // changed is set only by removals; marker edits are made through vim.Marker.api
                // inside perform.
                if (changed)
                {
                    amazon.lib.ResultInfo flushResult = flushChanges();
                    if (!flushResult.IsOk)
                    {
                        return flushResult;
                    }
                }
                // finish
                return amazon.lib.ResultInfo.Ok;

                // Returns null and sets m to null when the item has no issue or its marker isn't
                // loaded; otherwise it hands back the marker and the action that
                // GetActionForIssuesGroup picks for the given status.
                IssueActionEnum? getActionForIssuesGroup(IClashBase clashBase, ClashStatus clashStatus, out vim.Marker m)
                {
                    if (clashBase.IssueGUID != Guid.Empty)
                    {
                        if ((m = vim.Marker.api.GetLoaded(clashBase.IssueGUID)) != null)
                        {
                            return GetActionForIssuesGroup(clashStatus, m);
                        }
                    }
                    m = null;
                    return null;
                }

                // Applies one action to marker m, and Remove returns true at once without touching
                // the marker. Other actions set the status: Reopen makes it open, AutoCloseRemove
                // makes it closed, and None leaves it alone. rclash is replaced if it differs, and
                // the viewpoint and screenshot are refreshed when the Should* checks ask for it.
                // The result is true only for AutoCloseRemove, so that item is removed only after
                // its marker has been closed.
                async Task<Boolean> perform(IssueActionEnum act, vim.Marker m, vim.Marker.RClash rclash, IClashBase clashBase)
                {
                    bool removeIssue = false;
                    if (act == IssueActionEnum.Remove)
                    {
                        return true;
                    }
                    else
                    {
                        // changedRclash uses the screenshot-oriented comparison and drives both
                        // refresh decisions; whether rclash itself is replaced is decided by
                        // IsEquals further down.
                        bool changedRclash = !vim.Marker.RClash.IsEqualsForScreenshot(m.rclash, rclash);
                        bool needUpdateScreenshot = ShouldUpdateScreenshot(m, viewSettings.SyncUpdateScreenshot, changedRclash, isRunAndSyncOperation, isClashDetectionRun);
                        bool needUpdateViewpoint = ShouldUpdateViewpoint(viewSettings.SyncUpdateView, changedRclash);

                        vim.Marker.StatusExt? newStatusExt = null;
                        switch (act)
                        {
                            case IssueActionEnum.Reopen:
                                newStatusExt = new vim.Marker.StatusExt(vim.Marker.StatusEnum.Open, true);
                                stat.reopenedIssuesCount++;
                                break;
                            case IssueActionEnum.AutoCloseRemove:
                                newStatusExt = new vim.Marker.StatusExt(vim.Marker.StatusEnum.Closed, true);
                                removeIssue = true;
                                stat.closedIssuesCount++;
                                break;
                            case IssueActionEnum.None:
                                break;
                        }

                        var changedMarker = false;
                        if (newStatusExt is vim.Marker.StatusExt statusExt)
                        {
                            stat.anyIssueStatusChanged = true;
                            m.StatusExtend = statusExt;
                            changedMarker = true;
                        }
                        // anyIssueStatusChanged is raised for an rclash-only change as well.
                        if (!vim.Marker.RClash.IsEquals(m.rclash, rclash))
                        {
                            stat.anyIssueStatusChanged = true;
                            m.rclash = rclash;
                            changedMarker = true;
                        }

                        if (needUpdateScreenshot || needUpdateViewpoint)
                        {
                            // If fetching the 3D parameters fails, the viewpoint and screenshot
                            // stay as they were, but status and rclash edits are still saved by
                            // Change below.
                            var (result, p3d) = await GetClash3DParams(cancellationToken, rclash, viewSettings, needUpdateScreenshot, useLevels, progress, clashBase);
                            if (result.IsOk)
                            {
                                if (needUpdateViewpoint)
                                {
                                    // only changed 1 value
                                    changedMarker = true;
                                    // Only the camera and section cuts come from p3d; the marker's
                                    // own bind3d is passed back unchanged.
                                    m.visual_operations = p3d.visual_operations;
                                    m.Set(m.bind3d, p3d.camera, p3d.sectioncuts, null, true, null); // image_min can be null we not set image_full until create comment
                                }
                                if (needUpdateScreenshot)
                                {
                                    // markup
                                    await AsyncUtil.SynchronizationContextUI; // ChangeSnapshot synchronizes
                                    vim.Marker.api.ChangeSnapshot(m, p3d.snapshot.Data_original, p3d.snapshot.Data_small, p3d.snapshot.sub_markups_type, vim.SMarkerOperation.Src.Regular, false, true);

                                    // The markups comment is linked to the snapshot file just
                                    // stored on the marker and flagged as a sync comment, then
                                    // stamped with a creation time and attached.
                                    p3d.markupsComment.set_sub_markups(m.snapshot.Filename);
                                    p3d.markupsComment.SetIsRClashSync();

                                    var lst = new List<vim.Marker.Comment>() { p3d.markupsComment };

                                    vim.Marker.api.UpdateCreatedTime(lst);
                                    vim.Marker.api.AddComments(m, lst, vim.SMarkerOperation.Src.Regular);
                                    // clear every thing if UI synchronization required
                                    changedMarker = false;
                                }
                            }
                            // Resetting p3d drops the references to the snapshot data once it has
                            // been used.
                            p3d = default; // clear data;
                        }
                        // After a successful screenshot update changedMarker has been reset, so
                        // Change is not called even if status or rclash were set earlier;
                        // otherwise the edits are committed on the UI context.
                        if (changedMarker)
                        {
                            await AsyncUtil.SynchronizationContextUI;
                            vim.Marker.api.Change(m, vim.SMarkerOperation.Src.Regular);
                        }
                    }
                    return removeIssue;
                }
            }
            /// <summary>
            /// Scans every loaded marker and skips those that isLostNotClosed rejects;
            /// _logStatusLostInTracker handles the rest on the UI context. runLogger is passed by
            /// ref, so its changed flag builds up across markers. Changes are flushed once, only if
            /// some marker set that flag, and a failed flush is returned.
            /// </summary>
            public async Task<amazon.lib.ResultInfo> changeLostIssuesIfApplicable(ProgressData progress)
            {
                List<vim.Marker> ms;
                vim.Marker.api.GetAllLoaded(out ms);
                IssueStatusLog runLogger = new IssueStatusLog
                {
                    progress = progress,
                    changed = false
                };
                foreach (vim.Marker m in ms)
                {
                    if (!isLostNotClosed(m))
                    {
                        continue;
                    }
                    // The switch to the UI context happens only for markers that are about to be
                    // handled.
                    await AsyncUtil.SynchronizationContextUI;
                    _logStatusLostInTracker(m, ref runLogger);
                }
                if (runLogger.changed)
                {
                    amazon.lib.ResultInfo flushResult = flushChanges();
                    if (!flushResult.IsOk)
                    {
                        return flushResult;
                    }
                }
                return amazon.lib.ResultInfo.Ok;
            }
        }
    }
}
