/*
 * Handles the link between a clash test's results and their issue markers: it previews what a sync
 * would do, runs the sync, and copies manual issue changes back into clash approval state. Clashes
 * are kept in clashes, groups in groups, and each group with its member clashes in groupExts.
 * groupExts is built by makeGroupExts at the start of each public entry point and set back to null
 * before that entry point returns. Issue actions come from the clash or group status compared with
 * the marker's status, and new issues come from the review status. Screenshots reuse two textures
 * that are freed after a sync. Database work runs through a helper that locks the connection and
 * scopes a transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using SQLite;
using UnityEngine;
using vim;
using aux;
using ralveto;

using Log = amazon.lib.Log;
using Stopwatch = System.Diagnostics.Stopwatch;
using Task = System.Threading.Tasks.Task;

namespace Evvirel.Clashes
{
    using Marker = vim.Marker;
    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult
        {
            #region ISSUE

            #region CREATE ISSUE

            /// <summary>
            /// Adds issue statistics into the caller's stat. Every group body is fed to
            /// IssueUpdateStep first, then every clash body. Each body is passed by ref, and stat
            /// is a ref too, so the totals end up in the caller's struct.
            /// </summary>
            private void computeIssuesStat(ref SClashesTestStat stat)
            {
                foreach (var kvpm in groups)
                {
                    var mgroup = kvpm.Value;
                    stat.IssueUpdateStep(ref mgroup.internal_body);
                }
                foreach (var kvpm in clashes)
                {
                    var mclash = kvpm.Value;
                    stat.IssueUpdateStep(ref mclash.internal_body);
                }
            }

            /// <summary>
            /// Adds clash statistics: each clash is fed on its own, then each group is fed with its
            /// member clashes from groupExts. groupExts must already be built by makeGroupExts,
            /// because the second foreach cannot run over a null dictionary.
            /// </summary>
            private void computeClashesStat(ref SClashesTestStat stat)
            {
                foreach (var kvpm in clashes)
                {
                    var mclash = kvpm.Value;
                    stat.ClashesUpdateStep(mclash);
                }
                foreach (var kvpm in groupExts)
                {
                    var mgroupExt = kvpm.Value;
                    stat.ClashesUpdateStep(mgroupExt.group, mgroupExt.clashes.Values);
                }
            }

            /// <summary>
            /// A clash that belongs to a group never gets its own issue, and anything already
            /// linked to an issue never gets another. With reviewedOnly, only APPROVED qualifies.
            /// Otherwise every status except APPROVED_NEW qualifies, so a status other than these
            /// two counts only when reviewedOnly is false.
            /// </summary>
            private bool shouldCreateIssueFromThisGroup(IClashBase clashBase, bool reviewedOnly)
            {
                if (clashBase is Clash mc && mc.GroupGUID != Guid.Empty) return false;
                if (clashBase.IssueGUID != Guid.Empty) return false;
                return reviewedOnly
                    ? clashBase.ReviewStatus == ClashReviewStatus.APPROVED
                    : clashBase.ReviewStatus != ClashReviewStatus.APPROVED_NEW;
            }
            #endregion

            #region CHANGE ISSUE

            /// <summary>
            /// Maps a status and its marker to an action. New with a Closed marker gives Reopen;
            /// New with any other marker gives None. For any other status: Closed and auto-set
            /// gives Remove; Closed, manual and Approved gives None; Closed, manual and any other
            /// status gives AutoCloseRemove.
            /// </summary>
            private IssueActionEnum GetActionForIssuesGroup(ClashStatus clashStatus, Marker m)
            {
                switch (clashStatus)
                {
                    case ClashStatus.New:
                        if (m.Status == Marker.StatusEnum.Closed)
                        {
                            return IssueActionEnum.Reopen;
                        }
                        return IssueActionEnum.None;
                    default:
                        switch (m.Status)
                        {
                            case Marker.StatusEnum.Closed:
                                if (m.StatusIsAuto) return IssueActionEnum.Remove;
                                if (clashStatus == ClashStatus.Approved)
                                {
                                    //do nothing if closed
                                }
                                else
                                {
                                    return IssueActionEnum.AutoCloseRemove;
                                }
                                break;
                            default:
                                // This relies on the numeric order of StatusEnum: any status
                                // ordered before Closed gives AutoCloseRemove, and any status
                                // ordered after Closed falls through to None.
                                if (m.Status < Marker.StatusEnum.Closed) return IssueActionEnum.AutoCloseRemove;
                                break;
                        }
                        break;
                }
                return IssueActionEnum.None;
            }

            /// <summary>
            /// Setting codes: 0 updates the viewpoint only when the clash changed, 1 always updates
            /// it, and any other value never does.
            /// </summary>
            private bool ShouldUpdateViewpoint(int syncUpdateView, bool hasClashChange) =>
                syncUpdateView switch
                {
                    0/*only-changed*/ => hasClashChange,
                    1/*not-include*/ => true,
                    _ => false/*dont-update*/
                };

            /// <summary>
            /// Setting codes: 1 updates unless this is a run-and-sync that also ran detection; 0
            /// updates only on a clash change; 2 needs both a clash change and
            /// IsTryAddMarkupForUpdateClashes; 3 never updates; unknown codes act like 0. The
            /// single &amp; means the marker method is called even when there is no clash change.
            /// </summary>
            private bool ShouldUpdateScreenshot(Marker m, int UpdateScreenshot, bool hasClashChange, bool isRunAndSyncOperation, bool isClashDetectionRun) =>
                UpdateScreenshot switch
                {
                    1 => isRunAndSyncOperation && isClashDetectionRun ? false : true,
                    0/*only-changed*/ => hasClashChange,
                    2/*only-empty*/ => hasClashChange & m.IsTryAddMarkupForUpdateClashes(),
                    3 => false,
                    _ => hasClashChange
                };
            #endregion

            #region Preview Sync

            /// <summary>
            /// Gives the counts shown before a sync and changes no issue. makeGroupExts must run
            /// first, because both the existing-issue scan and the new-issue count read groupExts.
            /// Lost markers that are still open are added to issuesToClose: for example, 3
            /// AutoCloseRemove actions and 2 lost markers report 5.
            /// </summary>
            public SyncPreviewData GetSyncPreviewData()
            {
                makeGroupExts();
                var (toReopen, toClose) = CollectPreviewDataExistingIssues();
                int lost = CountLostNotClosed();

                var automation = ClashesAPI.Instance.currentCustomization.IssueAutomation;

                bool isAutomated = automation.IsSyncAllClashes;
                // A null link in the ?. chain makes the lifted comparison false, so missing
                // automation data or rules counts as no advanced automation.
                bool hasAdvancedIssueAutomation = automation.AdvancedAutomationData?.AdvancedAutomationRules?.Count > 0;

                // In automated mode only the count for all clashes is computed, and both manual
                // fields are zero. In manual mode both the reviewed-only and the all count are
                // computed, and the automated field is zero.
                if (isAutomated)
                {
                    int allCreated = CountNewIssuesWillBe(false);
                    groupExts = null;
                    return new SyncPreviewData
                    {
                        isAutomated = true,
                        hasAdvancedIssueAutomation = hasAdvancedIssueAutomation,
                        WhenAutomatedNewIssues = allCreated,
                        WhenManualNewIssues_ReviewedOnly = 0,
                        WhenManualNewIssues_All = 0,
                        issuesToClose = toClose + lost,
                        issuesToReopen = toReopen,
                    };
                }
                else
                {
                    int reviewedCreated = CountNewIssuesWillBe(true);
                    int allCreated = CountNewIssuesWillBe(false);
                    groupExts = null;
                    return new SyncPreviewData
                    {
                        isAutomated = false,
                        hasAdvancedIssueAutomation = hasAdvancedIssueAutomation,
                        WhenAutomatedNewIssues = 0,
                        WhenManualNewIssues_ReviewedOnly = reviewedCreated,
                        WhenManualNewIssues_All = allCreated,
                        issuesToClose = toClose + lost,
                        issuesToReopen = toReopen,
                    };
                }
            }

            /// <summary>
            /// Counts reopen and close actions for items that already have a loaded marker. Clashes
            /// use their own status; groups get their status from their member clashes through
            /// GetClashStatus.
            /// </summary>
            private (int toReopen, int toClose) CollectPreviewDataExistingIssues()
            {
                int toReopen = 0, toClose = 0;
                IssueActionEnum? check(IClashBase clashBase, ClashStatus clashStatus)
                {
                    // Items with no issue GUID, or whose marker is not loaded, yield null and are
                    // not counted.
                    if (clashBase.IssueGUID != Guid.Empty)
                    {
                        var m = Marker.api.GetLoaded(clashBase.IssueGUID);
                        if (m != null) return GetActionForIssuesGroup(clashStatus, m);
                    }
                    return null;
                }

                void Collect(IssueActionEnum? act)
                {
                    if (act != null)
                    {
                        switch (act.Value)
                        {
                            // Remove and None are not counted in either total.
                            case IssueActionEnum.Remove: break;
                            case IssueActionEnum.Reopen: ++toReopen; break;
                            case IssueActionEnum.AutoCloseRemove: ++toClose; break;
                        }
                    }
                }

                foreach (var clash in this.clashes.Values)
                {
                    var act = check(clash, clash.Status);
                    Collect(act);
                }
                foreach (var exts in groupExts.Values)
                {
                    var group = exts.group;
                    var groupClashStatus = group.GetClashStatus(exts.clashes.Values);
                    var act = check(group, groupClashStatus);
                    Collect(act);
                }
                return (toReopen, toClose);
            }

            /// <summary>
            /// A clash inside a group is rejected by shouldCreateIssueFromThisGroup. A group with
            /// no member clashes in groupExts is skipped before that check runs, so neither adds to
            /// the count.
            /// </summary>
            private int CountNewIssuesWillBe(bool reviewedOnly)
            {
                int createdIssues = 0;
                foreach (var clash in clashes.Values)
                {
                    if (shouldCreateIssueFromThisGroup(clash, reviewedOnly)) ++createdIssues;
                }
                foreach (var exts in groupExts.Values)
                {
                    var group = exts.group;
                    var allclashes = exts.clashes;
                    if (allclashes.Count > 0 && shouldCreateIssueFromThisGroup(group, reviewedOnly)) ++createdIssues;
                }
                return createdIssues;
            }

            /// <summary>
            /// Counts all loaded markers that isLostNotClosed accepts. It does not read groupExts,
            /// so it can run before or after makeGroupExts.
            /// </summary>
            private int CountLostNotClosed()
            {
                int lostNotClosed = 0;
                Marker.api.GetAllLoaded(out var allMarkers);
                foreach (var m in allMarkers)
                {
                    if (isLostNotClosed(m)) ++lostNotClosed;
                }
                return lostNotClosed;
            }

            /// <summary>
            /// A marker is lost when it points at a result of the current test, is not auto-closed,
            /// and its GUID is no longer a key of clashes (single clash) or of groups (group).
            /// Markers of other tests, or without a result link, are never counted.
            /// </summary>
            private bool isLostNotClosed(Marker m)
            {
                // lost and not closed only for not EVVIREL_AUTO issues
                if (m.IsExistRClash() && m.rclash.TestGUID == ClashesAPI.Instance.currentTest.GUID &&
                    m.StatusExtend != Marker.StatusExt.AutoClosed)
                {
                    if (m.rclash.IsSingleClash)
                    {
                        if (!clashes.ContainsKey(m.rclash.GUID)) return true;
                    }
                    else
                    {
                        if (!groups.ContainsKey(m.rclash.GUID)) return true;
                    }
                }
                return false;
            }
            #endregion

            /// <summary>
            /// A matching advanced rule decides first. If it has a CreateIssue action, the result
            /// is true with that action; if not, the result is false with null, so such a rule
            /// stops issue creation.
            /// </summary>
            private static ValueTuple<bool, SAdvancedAutomationActionCreateIssue> GetRuleFromAdvancedAutomation(SClashesTestIssueAutomation automation, AdvancedClashAutomator automator, RAutomatedClash clash)
            {
                (AdvancedClashAutomator.Status status, SAdvancedAutomationRule? rule) = automator.GetClashStatusRule(clash);

                switch (status)
                {
                    case AdvancedClashAutomator.Status.ADVANCED_RULE:
                        if (rule.HasValue && rule.Value.Action.CreateIssue != null)
                        {
                            return (true, rule.Value.Action.CreateIssue);
                        }
                        return (false, null);

                    // DEFAULT_CONDITION, and unexpected statuses after they are logged, fall back
                    // to the default action. The result is true only when that action equals
                    // CREATE_ISSUE, and missing automation data makes the lifted comparison false.
                    case AdvancedClashAutomator.Status.DEFAULT_CONDITION:
                        break;

                    default:
                        Debug.LogError($"Exception: unexpected condition status: {status}");
                        break;
                }

                var action = automation.AdvancedAutomationData?.Action;
                return (action == (int)SAdvancedAutomationDefaultActionType.CREATE_ISSUE, null);
            }

            /// <summary>
            /// Reviewed-only filtering applies only to manual tests. When the test syncs all
            /// clashes, the flag is forced to false whatever the caller passed.
            /// </summary>
            private static bool GetReviewedOnlyForTest(bool reviewedOnlyForManualTest, SClashesTestIssueAutomation automation)
            {
                var result = reviewedOnlyForManualTest;
                if (automation.IsSyncAllClashes == true) result = false;
                return result;
            }
            /// <summary>
            /// Example: clashTextName "Clash", Name "Pipe" and Number 12 give "Clash Pipe [12]"
            /// when numbering is on, and "Clash Pipe" when it is off. A null Name is treated as an
            /// empty string.
            /// </summary>
            private static string GetClashName(string clashTextName, IClashBase clashBase, bool IsAddClashNumberToIssueName)
            {
                var name = clashBase.Name ?? "";
                string result;
                if (IsAddClashNumberToIssueName)
                {
                    var number = clashBase.Number;
                    result = $"{clashTextName} {name} [{number}]";
                }
                else
                {
                    result = clashTextName + " " + name;
                }
                return result;
            }

            /// <summary>
            /// The section box cuts the view only when cutting is requested and a box exists. In
            /// every other case clipping is turned off, so no earlier clipping remains.
            /// </summary>
            private void ApplyBox(Box box, bool cutByBox)
            {
                if (cutByBox && box != null)
                {
                    SectionBoxModel.Instance.SetSectionBox(box, false);
                }
                else
                {
                    SceneBuilder.Instance.DisableClipping(false);
                }
            }

            /// <summary>
            /// Applies isolation and appearance for the clash before a screenshot. Isolation code 0
            /// means ISOLATE, 1 means ISOLATE_IN_TRASPARENCY, and anything else means AS_IS.
            /// </summary>
            private async Task<amazon.lib.Result> ApplyClashAppearance(CancellationToken cancellationToken, ClashHelper.RClashListWrapper wrapper, SClashesTestIssueViewSettings viewSettings)
            {
                var IsolationTypeClash = viewSettings.IssueScreenshotSettings.Isolation switch
                {
                    0 => ClashSettings.Visual.ISOLATE,
                    1 => ClashSettings.Visual.ISOLATE_IN_TRASPARENCY,
                    _ => ClashSettings.Visual.AS_IS
                };
                var removeOverridesOutOfIsolation = false;
                var clashIsolationOP = ClashHelper.GetClashIsolationOperation(wrapper, removeOverridesOutOfIsolation, IsolationTypeClash);

                var screenshotSettings = viewSettings.IssueScreenshotSettings;

                List<SceneBuilder.VisualOperation> clashAppearance;

                // Appearance type 2 loads its operations from an appearance set found by GUID or
                // name. Type 1 adds no operations, and any other type adds one all-white
                // operation.
                if (screenshotSettings.Appearence.Type == 2)
                {
                    var stylatemplate = screenshotSettings.Appearence;

                    var templateObject = HelperV5.FindAppearSetByGuidOrName(stylatemplate.AtGUID, stylatemplate.AtName);

                    if (templateObject != null)
                    {
                        var getAppearanceResult = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancellationToken, templateObject);
                        // Cancellation is checked after the await even when the load succeeded,
                        // and a cancel returns ERROR_CANCELATION in place of the load result.
                        if (getAppearanceResult.resInfo.IsOk && !cancellationToken.IsCancellationRequested)
                        {
                            clashAppearance = getAppearanceResult.visual_operations;
                        }
                        else
                        {
                            if (cancellationToken.IsCancellationRequested) return amazon.lib.Result.ERROR_CANCELATION;
                            return getAppearanceResult.resInfo.res;
                        }
                    }
                    else
                    {
                        // A missing template is logged but does not stop the method. The list
                        // becomes empty further down, so only the isolation operation is applied.
                        Debug.LogError("template is null");
                        clashAppearance = null;
                    }
                }
                else
                {
                    clashAppearance = screenshotSettings.Appearence.Type == 1
                        ? new List<SceneBuilder.VisualOperation>()
                        : new List<SceneBuilder.VisualOperation> { HelperV5.GetColorAllWhiteVOP() };
                }

                if (clashAppearance == null) clashAppearance = new List<SceneBuilder.VisualOperation>();

                // The isolation operation and the list go through RemoveIsolationAndPlaceAsFirst
                // before they are applied. The async tree-model result is then converted to the
                // Result type this class returns.
                HelperV5.RemoveIsolationAndPlaceAsFirst(clashIsolationOP, clashAppearance);
                return HelperV5.TreeModelResult2amazonLibResult(await HelperV5.SetVisualOperationsAsync(cancellationToken, clashAppearance, true));
            }

            /// <summary>
            /// The render texture is created once at native screen size and kept until
            /// DestroyTextures. The readback texture is rebuilt only when the camera area size
            /// changes, and the old one is destroyed first. Each call returns the same shared
            /// Texture2D, so the caller must use its pixels before the next call overwrites them.
            /// </summary>
            private Texture2D TakeScreenShot(UnityEngine.Camera camera)
            {
                var cameraRect = LSingleton<CameraArea>.Instance.GetCurrentRectInScreen_TopY0();
                if (syncRenderTexture == null)
                {
                    syncRenderTexture = TextureHelper.GetRenderTexture("Clash detection renderTexture",
                        true, UnityHelpers.NativeScreenWidth, UnityHelpers.NativeScreenHeight, 24,
                        RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 1, RenderTextureMemoryless.None,
                        VRTextureUsage.None);
                }

                if (syncScreenShot == null || syncScreenShot.width != cameraRect.width || syncScreenShot.height != cameraRect.height)
                {
                    if (syncScreenShot != null)
                    {
                        TextureHelper.DestroyTexture(syncScreenShot);
                    }
                    syncScreenShot = TextureHelper.CreateEmpty("Clash detection texture", cameraRect.width, cameraRect.height, TextureFormat.RGB24, false, false, false);
                    syncScreenShot.filterMode = FilterMode.Point;
                }

                // ReadPixels runs inside the RenderToTarget callback, so it reads from the render
                // target while it is active. For example, an 800x600 camera area at (100,50) is
                // copied to the origin of the 800x600 texture.
                ScreenshotMaker.RenderToTarget(camera, syncRenderTexture, () =>
                {
                    syncScreenShot.ReadPixels(new Rect(cameraRect.x, cameraRect.y, cameraRect.width, cameraRect.height), 0, 0);
                });
                return syncScreenShot;
            }

            /// <summary>
            /// Runs the whole sync on the thread pool in a fixed order: change existing issues,
            /// handle lost issues, create new issues, mark the revision as synced, then store the
            /// stats. A failed step returns at once and skips the later steps. Exceptions become
            /// ERROR_UNKNOW_EXCEPTION, and screenshot requests stay disabled while the task runs.
            /// </summary>
            public async Task<ResultInfo> SyncITAsync(CancellationToken cancellationToken, bool reviewedOnlyForManualTest, ProgressData progress, bool isRunAndSyncOperation)
            {
                DisableScreenshot.EnableRequest = false;
                var res = await Task.Run(async () =>
                {
                    try
                    {
                        // groupExts is built once here and is shared by all steps inside the task.
                        makeGroupExts();

                        progress.state = ProgressState.PROCESSING_ISSUES;

                        var ri = await changeExistingIssuesInIT(cancellationToken, progress, isRunAndSyncOperation, false);
                        if (!ri.IsOk)
                            return ri;

                        ri = await changeLostIssuesIfApplicable(progress);
                        if (!ri.IsOk)
                            return ri;

                        ri = await createIssuesForClashes(cancellationToken, progress, reviewedOnlyForManualTest);
                        if (!ri.IsOk)
                            return ri;

                        ClashesAPI.Instance.currentRevision.internal_body.FillSyncIT();

                        var stat = computeStat(true);
                        ri = ClashesAPI.Instance.SetCurrentTestStats(stat, true);
                        if (!ri.IsOk)
                            return ri;

                        return ResultInfo.Ok;
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        return new ResultInfo(Result.ERROR_UNKNOW_EXCEPTION, e.Message, e);
                    }
                });
                // This cleanup runs after success and after failure: the textures are freed and
                // groupExts is cleared. After any failure other than a user cancel, LoadAll runs.
                DisableScreenshot.EnableRequest = true;
                DestroyTextures();
                groupExts = null;
                if (!res.IsOk && !res.IsUserCancel)
                {
                    LoadAll();
                }
                return res;
            }

            /// <summary>
            /// Frees both capture textures and sets the fields to null, so the next TakeScreenShot
            /// creates fresh ones.
            /// </summary>
            private void DestroyTextures()
            {
                if (syncRenderTexture != null)
                {
                    TextureHelper.ReleaseRenderTexture(syncRenderTexture);
                    syncRenderTexture = null;
                }
                if (syncScreenShot != null)
                {
                    TextureHelper.DestroyTexture(syncScreenShot);
                    syncScreenShot = null;
                }
            }

            // synchronize removed and closed and reopened issues from evvirel-it
            async Task<ResultInfo> syncManualRemovedClosedReopenedIssues(CancellationToken cancellationToken)
            {
                // Polls with Task.Yield until any running marker list sync has finished, and
                // returns cancellation if it is requested while waiting.
                while (Marker.api.IsSyncListExecute)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return new ResultInfo(Result.ERROR_CANCELATION);

                    await Task.Yield();
                }
                // re starts as a non-OK code. If no list sync has run yet, a new one is started
                // below; if the last one failed, it is run again. Only a successful earlier result
                // is reused.
                var re = new ResultInfo(Result.UNKNOWN_ERROR_0 - 1);
                var markers = new List<Marker>();
                if (Marker.api.IsSyncListExecuted)
                {
                    re = Marker.api.SyncListLastResultInfo;
                }
                if (!re.IsOk)
                {
                    re = await Marker.api.SyncListAsync(cancellationToken, false);
                }
                if (!re.IsOk)
                    return re;

                // For a group with a non-zero ProcessState and a loaded marker, appends a
                // "!rcp=<state>" comment at the end of the marker's comments and queues the marker
                // for upload. It then resets the state to 0 and marks the body changed; for
                // example, state 2 adds "!rcp=2". A group without a loaded marker keeps its state.
                void postProcessState_gr(Group group, ref List<Marker> markers)
                {
                    if (group.ProcessState != 0)
                    {
                        if (Marker.api.GetLoaded(group.GUID, out Marker mclash).IsOk)
                        {
                            mclash.CM.AddCommentByIndex(mclash.CM.CommentsCount, $"!rcp={(int)group.ProcessState}");
                            markers.Add(mclash);
                            group.ProcessState = 0;
                            group.internal_body.changed = true;
                        }
                    }
                }
                // Does the same for a single clash: append the "!rcp=<state>" comment, queue the
                // marker, reset the state, mark the body changed.
                void postProcessState(Clash clash, ref List<Marker> markers)
                {
                    if (clash.ProcessState != 0)
                    {
                        if (Marker.api.GetLoaded(clash.GUID, out Marker mclash).IsOk)
                        {
                            mclash.CM.AddCommentByIndex(mclash.CM.CommentsCount, $"!rcp={(int)clash.ProcessState}");
                            markers.Add(mclash);
                            clash.ProcessState = 0;
                            clash.internal_body.changed = true;
                        }
                    }
                }

                foreach (var kvp in this.clashes)
                {
                    postProcessState(kvp.Value, ref markers);
                }
                foreach (var kvp in groups)
                {
                    postProcessState_gr(kvp.Value, ref markers);
                }

                // Only markers that received a comment are uploaded, and when there are none no
                // comment sync is called.
                if (markers.Count > 0)
                {
                    re = await Marker.api.SyncMarkersCommentsAsync(cancellationToken, markers);
                    if (!re.IsOk)
                        return re;
                }
                return ResultInfo.Ok;
            }

            /** check for removed and closed issues and closes clash (refresh) */
            private ResultInfo checkManualRemovedClosedReopenedIssues(CancellationToken cancellationToken)
            {
                // Resets all three approval fields. ApprovedAt set to DateTime.MinValue is the
                // value that findApprovalComment treats as not approved.
                void clearApproved(Clash clash)
                {
                    clash.IsApproved = false;
                    clash.ApprovedByEmail = null;
                    clash.ApprovedAt = DateTime.MinValue;
                }
                // Approval comes back only for a clash that is still clashing and not already
                // approved. Its time and author are taken from the comment.
                void setApproved(Clash clash, Marker.Comment comment)
                {
                    if (clash.IsClashing && !clash.IsApproved)
                    {
                        clash.IsApproved = true;
                        clash.ApprovedAt = comment.Created;
                        clash.ApprovedByEmail = comment.Author;
                    }
                }

                bool changed = false;
                // Updates the stored issue status from the loaded marker and reports whether it
                // changed. Any change also sets the shared changed flag, so FlushChanges runs at
                // the end.
                bool updatePrevIssueStatus(Clash rclash)
                {
                    var old = rclash.PrevIssueStatusExtend;

                    // A missing issue for a single clash counts as manually closed, while a missing
                    // issue for a group counts as auto-closed below; changing either mapping changes which
                    // clashes lose their approval.
                    Marker.api.GetLoaded(rclash.GUID, out Marker newMarker);

                    if (newMarker == null)
                    {
                        rclash.PrevIssueStatusExtend = Marker.StatusExt.ManualyClosed;
                    }
                    else
                    {
                        rclash.PrevIssueStatusExtend = newMarker.StatusExtend;
                    }

                    if (old != rclash.PrevIssueStatusExtend)
                    {
                        changed = true;
                        return true;
                    }
                    return false;
                }
                bool updatePrevIssueStatus_gr(Group group)
                {
                    var old = group.PrevIssueStatusExtend;

                    Marker.api.GetLoaded(group.GUID, out Marker newMarker);

                    if (newMarker == null)
                    {
                        group.PrevIssueStatusExtend = Marker.StatusExt.AutoClosed;
                    }
                    else
                    {
                        group.PrevIssueStatusExtend = newMarker.StatusExtend;
                    }

                    if (old != group.PrevIssueStatusExtend)
                    {
                        changed = true;
                        return true;
                    }
                    return false;
                }


                // Pass 1: a changed issue status removes approval, from the clash itself or from
                // every member clash of the group. A single clash cleared here keeps ApprovedAt at
                // DateTime.MinValue, so pass 2 cannot approve it again in the same run.
                foreach (var rclash in this.clashes)
                {
                    if (updatePrevIssueStatus(rclash.Value))
                    {
                        clearApproved(rclash.Value);
                    }
                }
                foreach (var groupExt in groupExts)
                {
                    if (updatePrevIssueStatus_gr(groupExt.Value.group))
                    {
                        foreach (var kvp in groupExt.Value.clashes)
                        {
                            clearApproved(kvp.Value);
                        }
                    }
                }

                // Pass 2 finds the approval comment by using ApprovedAt as the key into the
                // marker's comments. It returns null when the clash is not approved, the marker is
                // not loaded, no comment has that time, or TryGetMarkupEmail resolves the
                // comment's author.
                Marker.Comment findApprovalComment(Clash rclash)
                {
                    if (rclash.ApprovedAt == DateTime.MinValue)
                        return null;
                    Marker.api.GetLoaded(rclash.GUID, out Marker newMarker);
                    if (newMarker == null)
                        return null;
                    if (!newMarker.CM.Comments.TryGetValue(rclash.ApprovedAt, out var comment))
                        return null;
                    if (MarkupAuthorManager.TryGetMarkupEmail(comment.Author, out var email))
                        return null;

                    return comment;
                }
                Marker.Comment findApprovalComment_gr(Group group)
                {
                    if (group.ApprovedAt == DateTime.MinValue)
                        return null;
                    Marker.api.GetLoaded(group.GUID, out Marker mgroup);
                    if (mgroup == null)
                        return null;
                    if (!mgroup.CM.Comments.TryGetValue(group.ApprovedAt, out var comment))
                        return null;
                    if (MarkupAuthorManager.TryGetMarkupEmail(comment.Author, out var email))
                        return null;

                    return comment;
                }
                foreach (var rclash in this.clashes)
                {
                    var comment = findApprovalComment(rclash.Value);
                    if (comment != null)
                    {
                        setApproved(rclash.Value, comment);
                    }
                }
                // Groups are looked up by the group's own ApprovedAt. Clearing member clashes in
                // pass 1 therefore does not stop the group's comment from approving its clashing,
                // unapproved members again here.
                foreach (var groupExt in groupExts)
                {
                    var comment = findApprovalComment_gr(groupExt.Value.group);
                    if (comment != null)
                    {
                        foreach (var kvp in groupExt.Value.clashes)
                        {
                            setApproved(kvp.Value, comment);
                        }
                    }
                }

                // Pass 3: ProcessState 2 stays only while the loaded marker has a comment starting
                // with MarkupWithoutIssue.TYPE. Otherwise the state resets to 0, the body is
                // marked changed, and the caller clears approval.
                bool dropStaleMarkupState(Clash rclash)
                {
                    if (rclash.ProcessState == 2)
                    {
                        Marker.api.GetLoaded(rclash.GUID, out var m);
                        if (m == null || !m.CM.TryGetComment(out string data) || !data.StartsWith(MarkupWithoutIssue.TYPE))
                        {
                            rclash.ProcessState = 0;
                            rclash.internal_body.changed = true;
                            changed = true;
                            return true;
                        }
                    }
                    return false;
                }

                bool dropStaleMarkupState_gr(Group mgroup)
                {
                    if (mgroup.ProcessState == 2)
                    {
                        Marker.api.GetLoaded(mgroup.GUID, out var m);
                        if (m == null || !m.CM.TryGetComment(out string data) || !data.StartsWith(MarkupWithoutIssue.TYPE))
                        {
                            mgroup.ProcessState = 0;
                            mgroup.internal_body.changed = true;
                            changed = true;
                            return true;
                        }
                    }
                    return false;
                }

                foreach (var rclash in this.clashes)
                {
                    if (dropStaleMarkupState(rclash.Value))
                    {
                        clearApproved(rclash.Value);
                    }
                }

                foreach (var groupExt in groupExts)
                {
                    if (dropStaleMarkupState_gr(groupExt.Value.group))
                    {
                        foreach (var kvp in groupExt.Value.clashes)
                        {
                            clearApproved(kvp.Value);
                        }
                    }
                }

                // Nothing is written when no pass changed anything. Otherwise FlushChanges saves
                // the changes, and its failure is returned.
                if (changed)
                {
                    var re = FlushChanges();
                    if (!re.IsOk)
                        return re;
                }
                return ResultInfo.Ok;
            }
            /// <summary>
            /// Public entry point. It first syncs the marker list and the pending process-state
            /// comments, and only then builds groupExts for the synchronous check. Progress shows
            /// LOADING_ISSUES for the whole call.
            /// </summary>
            public async Task<ResultInfo> CheckManualRemovedClosedReopenedIssues(CancellationToken cancellationToken, ProgressData progress)
            {
                var watchManualReopened = Stopwatch.StartNew();

                progress.state = ProgressState.LOADING_ISSUES;

                var ri = await syncManualRemovedClosedReopenedIssues(cancellationToken);
                if (!ri.IsOk)
                {
                    // The elapsed time is written to the progress stats on this early-return path.
                    watchManualReopened.Stop();
                    progress.stats.debugCheckManualRemovedClosedReopenedIssuesElaspsed = watchManualReopened.ElapsedMilliseconds;

                    return ri;
                }

                makeGroupExts();
                // The check runs on a worker thread and needs groupExts, because every group pass
                // iterates it. groupExts is cleared right after the check.
                var r = await Task.Run(() => checkManualRemovedClosedReopenedIssues(cancellationToken));
                groupExts = null;

                return r;
            }


            /// if isThrow == false then will return error that catched last for users
            private ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false)
            {
                // sqlc is read once, so the null check, the lock and every call below use the same
                // connection even if the field changes meanwhile.
                var my_sqlc = sqlc;

                if (my_sqlc == null)
                {
                    Log.Write("ClashesTest.try_transaction_rollback: closed");
                    Log.Write("{0}", Environment.StackTrace);
                    if (!isThrow)
                        return new ResultInfo(Result.ERROR_UNKNOW_EXCEPTION, "ClashesTest is closed");
                }

                // The lock lets only one caller use the connection at a time. When a transaction
                // is already open, this call neither begins one nor rolls back, and leaves both to
                // the outer owner.
                lock (my_sqlc)
                {
                    bool wasInTran = my_sqlc.IsInTransaction;
                    try
                    {
                        if (!wasInTran)
                            my_sqlc.BeginTransaction();
                        // func's result is returned unchanged. If this call opened the
                        // transaction, the finally block still rolls it back, so func must commit
                        // its own writes for them to stay.
                        return func(my_sqlc);
                    }
                    catch (SQLiteException e)
                    {
                        Log.Write(e.ToString());
                        if (isThrow) throw;
                        // SQLite Interrupt is reported as cancellation. Other SQLite errors map to
                        // UNKNOWN_ERROR_0 - 29, IO errors to -4 and all other exceptions to -3,
                        // each after logging. With isThrow set, the original exception is rethrown
                        // after logging.
                        if (e.Result == SQLite3.Result.Interrupt)
                            return new ResultInfo(Result.ERROR_CANCELATION, e.Result.ToString(), e);
                        return new ResultInfo(Result.UNKNOWN_ERROR_0 - 29, e.Result.ToString(), e);
                    }
                    catch (System.IO.IOException e)
                    {
                        Log.Write(e.ToString());
                        if (isThrow) throw;
                        return new ResultInfo(Result.UNKNOWN_ERROR_0 - 4, null, e);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        if (isThrow) throw;
                        return new ResultInfo(Result.UNKNOWN_ERROR_0 - 3, null, e);
                    }
                    finally
                    {
                        if (!wasInTran)
                        {
                            try
                            {
                                // Rollback errors are ignored, so they cannot replace the result
                                // or exception from the try block.
                                my_sqlc.Rollback();
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                }
            }
            #endregion

        }
    }
}
