/*
 * Turns the clashes and clash groups of a finished test into new issues. Candidates are gathered
 * into one dictionary that maps an automation wrapper to its source clash and 3D binding. Advanced
 * automation rules, when configured, run over those wrappers on the UI context and decide which
 * candidates become issues and which template each one uses. Issues are then created one after
 * another: GetClash3DParams sets up the scene and captures camera, section cuts, visual operations
 * and a screenshot. A marker is then built, registered, linked back to the clash and flushed. The
 * shared progress object carries counters and timing stats through every stage.
 */
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using amazon.lib;
using Debug = UnityEngine.Debug;
using vim;
using System.IO;
using System.Diagnostics;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;
using aux;
using @async;
using static ClashHelper;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult : IClashesTestResult
        {
            /// <summary>
            /// Returns the first non-Ok result it meets and stops there. Issues created before that
            /// point stay created and keep their link back to the clash.
            /// </summary>
            public async Task<amazon.lib.ResultInfo> createIssuesForClashes(System.Threading.CancellationToken cancellationToken, ProgressData progress, bool reviewedOnlyForManualTest)
            {
                // Resets both counters so the planned total and the created count describe only
                // this run.
                progress.toCreateNewIssues = progress.createdNewIssues = 0;
                var automation = ClashesAPI.Instance.currentCustomization.IssueAutomation;
                var viewSettings = ClashesAPI.Instance.currentCustomization.IssueViewSettings;

                var testReviewedOnly = GetReviewedOnlyForTest(reviewedOnlyForManualTest, automation);

                // Built once and shared by every issue that no advanced rule claims.
                var defaultTemplateData = new IssueTemplateData("clash");
                defaultTemplateData.FillClashIssueDataFromSimpleAutomation(automation);

                var useLevels = ClashHelper.GetLevelsIdToUse(ClashesAPI.Instance.currentCustomization);

                // The value keeps the source clash or group next to its bind3d, so the issue GUID
                // and status can be written back to it later.
                Dictionary<RAutomatedClash, (IClashBase, vim.Marker.Bind3d)> toActionCreateNewIssue = new Dictionary<RAutomatedClash, (IClashBase, vim.Marker.Bind3d)>();

                // Single clashes are added first and groups after them, each wrapped in a fresh
                // RAutomatedClash key.
                foreach (var clash in clashes.Values)
                    if (shouldCreateIssueFromThisGroup(clash, testReviewedOnly))
                    {
                        var rclash = clash.NewRClash(viewSettings.ClashColorSelectionA, viewSettings.ClashColorSelectionB,
                            viewSettings.ClashColorResolvedIgnored, automation.IsAddClashNumberToIssueName, out var bind3d);

                        toActionCreateNewIssue[new RAutomatedClash(rclash)] = (clash, bind3d);
                    }

                foreach (var groupExt in groupExts.Values)
                {
                    var group = groupExt.group;
                    // A group with no member clashes is skipped even if it would otherwise
                    // qualify.
                    bool okForAutomation = groupExt.clashes.Count > 0 && shouldCreateIssueFromThisGroup(group, testReviewedOnly);
                    if (okForAutomation)
                    {
                        var rclash = group.NewRClash(groupExt.clashes.Values, viewSettings.ClashColorSelectionA, viewSettings.ClashColorSelectionB,
                            viewSettings.ClashColorResolvedIgnored, automation.IsAddClashNumberToIssueName, out var bind3d);

                        toActionCreateNewIssue[new RAutomatedClash(rclash)] = (group, bind3d);
                    }
                }

                AdvancedClashAutomator advancedAutomator = null;

                // If the automation data or its rule list is null, the lifted comparison is false,
                // so advancedAutomator stays null.
                if (automation.AdvancedAutomationData?.AdvancedAutomationRules?.Count > 0)
                {
                    progress.RunningAdvancedAutomation = true;

                    // Moves to the UI synchronization context before the automator is constructed
                    // and run.
                    await AsyncUtil.SynchronizationContextUI;
                    advancedAutomator = new AdvancedClashAutomator(null);
                    await advancedAutomator.Run(toActionCreateNewIssue.Keys, automation);

                    progress.RunningAdvancedAutomation = false;
                }

                // A first pass counts the planned issues, so progress has its total before any
                // creation starts. It must give the same decisions as the second pass, which calls
                // GetRuleFromAdvancedAutomation again.
                foreach (var x in toActionCreateNewIssue)
                {
                    // Without an automator, every candidate counts as an issue to create.
                    bool createIssue = advancedAutomator == null || GetRuleFromAdvancedAutomation(automation, advancedAutomator, x.Key).Item1;
                    if (createIssue)
                    {
                        progress.toCreateNewIssues++;
                    }
                }

                foreach (KeyValuePair<RAutomatedClash, (IClashBase, vim.Marker.Bind3d)> x in toActionCreateNewIssue)
                {
                    bool createIssue = true;
                    // Stays null when no automator ran, which later selects the default template.
                    SAdvancedAutomationActionCreateIssue rule = null;
                    if (advancedAutomator != null)
                    {
                        (createIssue, rule) = GetRuleFromAdvancedAutomation(automation, advancedAutomator, x.Key);
                    }
                    if (!createIssue)
                    {
                        continue;
                    }

                    var rclash = x.Key.rclash;
                    var bind3d = x.Value.Item2;

                    var clashBase = x.Value.Item1;

                    // Issues are created strictly one at a time, and createdNewIssues counts only
                    // those that succeeded.
                    ResultInfo res = await createIssueForClash(clashBase, rclash, bind3d, rule);
                    if (!res.IsOk) return res;
                    ++progress.createdNewIssues;
                }

                return amazon.lib.ResultInfo.Ok;

                // Uses cancellationToken, viewSettings, useLevels, progress, automation and
                // defaultTemplateData from the enclosing method.
                async Task<ResultInfo> createIssueForClash(IClashBase clashBase, vim.Marker.RClash rclash, vim.Marker.Bind3d bind3d, SAdvancedAutomationActionCreateIssue rule)
                {
                    // Cancellation is checked only before each issue starts. Work already inside
                    // GetClash3DParams relies on the token passed to it.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return new ResultInfo(Result.Cancelled);
                    }

                    // Passing true requests the screenshot and markup comment as well as the view
                    // state.
                    var (res, tmp) = await GetClash3DParams(cancellationToken, rclash, viewSettings, true, useLevels, progress, clashBase);
                    if (!res.IsOk)
                    {
                        return res;
                    }

                    // The test name falls back to an empty string when there is no current test.
                    string title = GetClashName(ClashesAPI.Instance?.currentTest?.Name ?? "", clashBase, automation.IsAddClashNumberToIssueName);
                    var vimMarkerNew = new vim.Marker.NewArgs
                         {title = title,
                         rclash = rclash,
                         reporter = UserInfo.CurrentUserEMail,
                         bind3d = bind3d,
                         camera = tmp.camera,
                         snapshot = tmp.snapshot,
                         visual_operations = tmp.visual_operations,
                        sectioncuts = tmp.sectioncuts};
                    var marker = new vim.Marker(vimMarkerNew);

                    IssueTemplateData issueTemplateData;
                    // A matched rule gets its own template filled from that rule, so the shared
                    // default is never changed.
                    if (rule != null)
                    {
                        issueTemplateData = new IssueTemplateData("clash");
                        issueTemplateData.FillClashIssueFromAdvancedAutomationRule(automation, rule);
                    }
                    else
                    {
                        issueTemplateData = defaultTemplateData;
                    }

                    Markers2.ApplyTemplateDataToVimMarker(issueTemplateData, createdOnTheSheet: false, vim.UserInfo.CurrentUserEMail, marker);

                    // Each new issue starts as Open. The same status object is also stored on the
                    // clash as its previous issue status.
                    var vimMarkerExt = new vim.Marker.StatusExt(vim.Marker.StatusEnum.Open, true);
                    marker.StatusExtend = vimMarkerExt;

                    clashBase.IssueGUID = marker.GUID;
                    clashBase.PrevIssueStatusExtend = vimMarkerExt;

                    // Makes sure the marker registration and inner issue creation below run on the
                    // UI context.
                    await AsyncUtil.SynchronizationContextUI;

                    // A markup comment exists only when a screenshot was taken, so otherwise the
                    // marker is added without one.
                    if (tmp.markupsComment != null)
                        vim.Marker.api.Add(marker, tmp.markupsComment, SMarkerOperation.Src.Regular);
                    else vim.Marker.api.Add(marker, SMarkerOperation.Src.Regular);

                    Singleton<Markers2>.Instance.CreateInnerIssue(marker);

                    progress.stats.createdIssuesCount++;

                    // Flushes after every issue, so each one is saved on its own, and a flush
                    // failure stops the whole loop.
                    res = flushChanges();
                    if (!res.IsOk)
                    {
                        return res;
                    }
                    return amazon.lib.ResultInfo.Ok;
                }
            }

            /// <summary>
            /// Arranges the 3D scene for one clash and captures its state into Params3d. With
            /// fillSnapshotAndMarkup false, snapshot and markupsComment are left unset.
            /// </summary>
            async Task<(ResultInfo, Params3d)> GetClash3DParams(System.Threading.CancellationToken cancellationToken, vim.Marker.RClash rclash, SClashesTestIssueViewSettings viewSettings, bool fillSnapshotAndMarkup, EntityID? useLevels, ProgressData progress, IClashBase clashBase = null)
            {
                ResultInfo res = ResultInfo.Ok;

                Params3d tmp = default;

                var stats = progress.stats;

                await AsyncUtil.SynchronizationContextUI;

                Stopwatch s = Stopwatch.StartNew();

                var wrapper = new ClashHelper.RClashListWrapper(rclash);

                // The screenshot settings mark a side as transparent, so a side is colored only
                // when it is not transparent.
                bool colorA = !viewSettings.IssueScreenshotSettings.TransparentA;
                bool colorB = !viewSettings.IssueScreenshotSettings.TransparentB;

                Camera camera3d = null;
                Box sbox = null;

                // A clash that already has both a camera and a box reuses them. Only the
                // appearance and colors are applied again; box calculation and camera fitting are
                // skipped.
                if (clashBase != null && clashBase.Camera != null && clashBase.Box != null)
                {
                    camera3d = clashBase.Camera;
                    sbox = clashBase.Box;

                    Stopwatch s2 = Stopwatch.StartNew();
                    await ApplyClashAppearance(cancellationToken, wrapper, viewSettings);
                    s2.Stop(); stats.debugElapsedAppearance += s2.ElapsedMilliseconds;

                    s2 = Stopwatch.StartNew();
                    await ClashHelper.ApplyClashesColors(wrapper, colorA, colorB, viewSettings, sbox, cancellationToken);
                    s2.Stop(); stats.debugElapsedColors += s2.ElapsedMilliseconds;

                    s2 = null;
                }
                else
                {
                    // Clears the static counter so the GetAABB time added below belongs only to
                    // this box calculation.
                    SectionBoxHelper.getAABB_Elapsed = 0;
                    Stopwatch s2 = Stopwatch.StartNew();
                    sbox = SectionBoxHelper.CalculateSectionBox(wrapper.wrapper, viewSettings.DefaultBoxSize, useLevels);
                    s2.Stop(); stats.debugElapsedBox += s2.ElapsedMilliseconds;
                    stats.debugElapsedBox_GetAABB += SectionBoxHelper.getAABB_Elapsed;

                    s2 = Stopwatch.StartNew();
                    await ApplyClashAppearance(cancellationToken, wrapper, viewSettings);
                    s2.Stop(); stats.debugElapsedAppearance += s2.ElapsedMilliseconds;

                    s2 = Stopwatch.StartNew();
                    await ClashHelper.ApplyClashesColors(wrapper, colorA, colorB, viewSettings, sbox, cancellationToken);
                    s2.Stop(); stats.debugElapsedColors += s2.ElapsedMilliseconds;

                    s2 = Stopwatch.StartNew();
                    // The camera is fitted to the wrappers inside the computed box, using the
                    // configured zoom factor.
                    camera3d = ClashCameraHelper.GetBestCameraPositionForGroup<ClashHelper.RClashWrapper, ClashHelper.RLowClashWrapper>(wrapper.wrapper, sbox, viewSettings.DefaultZoomFactor);
                    s2.Stop(); stats.debugElapsedCamera += s2.ElapsedMilliseconds;

                    s2 = null;
                }

                // The grid pivot is placed at the box center height.
                if (sbox != null)
                {
                    Singleton<MapGrid3d>.Instance.ApplyPivotPoint(sbox.Center.y);
                }

                // Called on both paths; the IsApplySectionBox setting is passed along with the
                // box.
                ApplyBox(sbox, viewSettings.IssueScreenshotSettings.IsApplySectionBox);

                Singleton<AdvancedCamera>.Instance.FlyCamera(camera3d.Position, camera3d.Forward, camera3d.Up, true, null);
                // The stored camera comes from a raycast on the same position, direction, up
                // vector and field of view used to fly the view camera.
                tmp.camera = Markers2.RaycastAndGetVimCameraTransform(camera3d.Position, camera3d.Forward, camera3d.Up, camera3d.Fov);
                if (sbox != null)
                {
                    tmp.sectioncuts = SectionBoxHelper.GetPlanesFromBox(sbox);
                }

                {
                    // On failure it returns at once, with the camera and section cuts filled but
                    // no visual operations or snapshot.
                    var (visualOperations, visualRes) = await Markers2.GetCurrentVisualOperations(cancellationToken, true, true);
                    if (!visualRes.IsOk)
                    {
                        res = visualRes;
                        return (res, tmp);
                    }
                    tmp.visual_operations = visualOperations;
                }

                if (fillSnapshotAndMarkup)
                {
                    Stopwatch s2 = Stopwatch.StartNew();
                    SceneBuilder.Instance.renderDisableScreenshotRequest(true);
                    // Waits up to two seconds for scene streaming by subtracting each frame's
                    // deltaTime. At about 60 frames per second that is roughly 120 yields. After a
                    // timeout it logs and takes the screenshot anyway.
                    const float waitTimeoutSec = 2.0f;
                    float waitTimeout = waitTimeoutSec;
                    while (waitTimeout >= 0 && SceneBuilder.Instance.SceneStreamingInProgress)
                    {
                        waitTimeout -= Time.deltaTime;
                        await Task.Yield();
                    }
                    if (waitTimeout < 0)
                    {
                        Log.Write($"Skip wait SceneStreamingInProgress after {waitTimeoutSec} sec");
                    }
                    s2.Stop(); stats.debugWaitForRender += s2.ElapsedMilliseconds;

                    Texture2D t2d = null;

                    // The screenshot is taken inside a RenderAllMode scope, which is disposed
                    // right after the capture.
                    using (var x = new SceneBuilder.RenderAllMode())
                    {
                        t2d = TakeScreenShot(UnityHelpers.Camera3d);
                        stats.screenshotsTaken++;
                    }

                    // A null texture leaves snapshot and markupsComment unset, so the caller adds
                    // the marker without a comment.
                    if (t2d != null)
                    {
                        var sp = new SnapshotAndPreview(t2d, false, true);
                        var snapshotStream = new MemoryStream(sp.Snapshot);
                        var previewStream = new MemoryStream(sp.Preview);

                        var newFilename = "snapshot.jpg";
                        var snapshotMarker = new vim.Marker.Snapshot(newFilename, snapshotStream, previewStream, 24);
                        // The filename and sub-markup type are read from the new snapshot and
                        // passed on to build the markup comment.
                        string oldFilename = snapshotMarker?.Filename;
                        int old_sub_markups_type = snapshotMarker?.sub_markups_type ?? 0;

                        tmp.snapshot = snapshotMarker;

                        tmp.markupsComment = Markers2.CreateMarkupComment(sp, null, oldFilename, old_sub_markups_type);
                        (tmp.markupsComment as vim.Marker.Comment).SetIsRClashSync();
                    }

                    s2 = null;
                }

                // The total time includes the streaming wait and the screenshot, not only the
                // appearance steps.
                s.Stop();
                stats.debugElapsedTotalAppearanceAndScreenshot += s.ElapsedMilliseconds;

                return (res, tmp);
            }
        }
    }
}
