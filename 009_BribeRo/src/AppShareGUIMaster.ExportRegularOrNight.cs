/*
 * Runs the interactive steps of an export from a CAD plugin into the viewer project. These steps
 * ask the plugin for the file description and show the options or night-export dialog, ask whether
 * to export only the selection, and warn when the exported scene lies far from every other scene,
 * when disk space is short or when linked documents are unsaved. They also merge plugin models
 * with project links and pick or create the target cad scene. Each step is a callback method that
 * sends an RPC through appCad and handles the reply inside MainThreadActions.Add. Each has an
 * async wrapper that turns the callback into a Task through a TaskCompletionSource and completes
 * it with UserCancel if the token fires first. The steps share moveImportToViewerArgs
 * (import_local, its export params, answer_export_options), cadScene, _cadMergeData and
 * farSceneOffset; SelectSceneAsync creates _cadMergeData for an existing cad, and merge_scenes
 * later fills its models.
 */
using amazon.lib;
using LocResources;
using DorviLin;
using BribeRo.Tabs;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using ralveto.db;
using vim;
using static BribeRo.MarkersWindow;
using Utils = ralveto.Utils;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        internal partial class ExportRegularOrNight : ExportBase
        {
            /// <summary> Request export options from user
            /// </summary>
            private void requestExportOptions(Action<bool?, bool> answer)
            {
                // initExportParams supplies anyAccess, whose enable3d, enable2d and enableView
                // flags decide below whether viewpoints are gathered and which parts the options
                // dialog offers.
                initExportParams(out var anyAccess);

                SLog.Write("RequestExport.Stage: requestExportOptions");

                // The markers window is disabled from here, before the file-description request
                // goes out to the plugin.
                App.THIS.markersWindow.IsEnabled = false;

                // Later assignments to view, view_uuid, hardcopy_printer_name and views go through
                // exp_prms, and this same value is passed to the options dialog as ExportParams.
                var exp_prms = moveImportToViewerArgs.import_local.export_params;

                // buildViewpoints : if user don't supply own list of viewpoints
                bool get_views = anyAccess.enable3d && (string.IsNullOrEmpty(exp_prms.view) || string.IsNullOrEmpty(exp_prms.view_uuid));
                // Host support overrides the check above: with 3D allowed and no view named,
                // get_views is still false when the host plugin does not support viewpoints, so no
                // wait screen is shown and exp_prms.views is left unchanged.
                if (!vim.HostApp.IsPluginSupportViewpoints((HostApp.Id)moveImportToViewerArgs.import_local.cad_host_app_id))
                {
                    get_views = false;
                }

                if (get_views)
                {
                    // The wait screen appears only when viewpoints will be gathered; otherwise the
                    // request runs with no wait message.
                    App.THIS.markersWindow.show_wait(() => { },
                        MarkersWindow.WaitMessageId.GetViewes, false);
                }

                // requestGetFileDesc - will request view viewpoints too if 'exp_prms
                appCad.rpc.request("rpcRequestGetFileDesc", null, (res, data) => {
                    // The RPC reply is handled through MainThreadActions.Add, so everything below,
                    // including the dialogs, runs as a queued action rather than directly in the
                    // RPC callback.
                    MainThreadActions.Add(() => {
                        // An RPC failure answers next_step true and renew false, so the export
                        // flow moves on without ever showing the options dialog.
                        if (res != RPC.Result.ok)
                        {
                            answer(true, false);
                            return;
                        }

                        vim.FileDesc file_descrip = null;
                        try
                        {
                            // For null data and for an empty array this test is false, so
                            // file_descrip stays null and the check below handles both cases.
                            if (data?.Length > 0)
                            {
                                file_descrip = vim.FileDesc.FromDescrip(ObjectDescripDataSerializer.Deserialize(data));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Deserialization errors are only logged; the null file_descrip then
                            // leads to the same answer as an RPC failure.
                            SLog.Write(ex.ToString());
                        }

                        // With no usable description the flow continues with the stored options
                        // unchanged, exactly like the RPC failure case.
                        if (file_descrip == null)
                        {
                            answer(true, false);
                            return;
                        }

                        // Each field below overwrites import_local only when the description
                        // provides a value, so an empty version keeps the value already stored.
                        if (!string.IsNullOrEmpty(file_descrip.version))
                        {
                            moveImportToViewerArgs.import_local.cad_version = file_descrip.version;
                        }

                        // A missing last_saved or a zero year counts as no save time; otherwise
                        // the time is converted to local time before it is stored.
                        if (file_descrip.last_saved != null && file_descrip.last_saved.year > 0)
                        {
                            moveImportToViewerArgs.import_local.cad_last_saved_at = file_descrip.last_saved.ToDateTime().ToLocalTime();
                        }

                        if (!string.IsNullOrEmpty(file_descrip.cad_name))
                        {
                            moveImportToViewerArgs.import_local.cad_file_name = file_descrip.cad_name;
                            // Only a cad name change is pushed into cadScene through
                            // ImportLocalUpdate; version and save-time changes stay in
                            // import_local alone.
                            cadScene.ImportLocalUpdate(moveImportToViewerArgs.import_local);
                        }

                        // The file's current view always replaces the stored one. For example,
                        // stored view "A" with current view "B" sets view to "B" and marks
                        // view_changed; equal values leave the flag as it was.
                        if (exp_prms.view != file_descrip.current_view)
                        {
                            exp_prms.view = file_descrip.current_view;
                            moveImportToViewerArgs.answer_export_options.view_changed = true;
                        }
                        // The view uuid follows the same rule independently, so a change in either
                        // the name or the uuid is enough to set view_changed.
                        if (exp_prms.view_uuid != file_descrip.current_view_uuid)
                        {
                            exp_prms.view_uuid = file_descrip.current_view_uuid;
                            moveImportToViewerArgs.answer_export_options.view_changed = true;
                        }

                        // The printer is kept only if it is one of printActionsList's names,
                        // otherwise the first name is used. For example, names [P1, P2] with the
                        // file naming P3 give P1. With an empty list the printer is left
                        // untouched.
                        if (printActionsList.Count > 0)
                        {
                            var printer_names = printActionsList.Select(at => at.printActionName).ToList();
                            var prev_hardcopy_printer_name = exp_prms.hardcopy_printer_name;
                            // printer_names[0] is only reached inside the Count > 0 branch, so the
                            // list is known to be non-empty here.
                            exp_prms.hardcopy_printer_name = printer_names.Contains(file_descrip.hardcopy_printer_name) ? file_descrip.hardcopy_printer_name : printer_names[0];
                            // A printer change is reported through the same view_changed flag as a
                            // view change.
                            if (exp_prms.hardcopy_printer_name != prev_hardcopy_printer_name)
                            {
                                moveImportToViewerArgs.answer_export_options.view_changed = true;
                            }
                        }

                        // When the user named no view, views are exported only when the file
                        // description gives viewpoints.
                        if (get_views)
                            exp_prms.views = buildViewpoints(cadScene, file_descrip).Count > 0;

                        // show 'ExportDialogOpts' ICO_OPTS [Additional options...]
                        App.THIS.markersWindow.show_options(new OptionsTabs.ShowArgs { AppCad = appCad, ExportTo = project.Title, ExportParams = exp_prms,
                            Enable3d = anyAccess.enable3d, Enable2d = anyAccess.enable2d, EnableView = anyAccess.enableView, PointCloudType = -1 }, (val, _, relink) => {
                            // The dialog's value becomes next_step, renew is always false in this
                            // flow, and the relink value from the dialog is ignored.
                            answer(val, false);
                        });
                    });
                });
            }

            /// <summary>
            /// Show export options and wait for user action
            /// </summary>
            /// <returns>dialog was accepted</returns>
            private Task<ResultExportOptions> ExportOptionsAsync(CancellationToken cancellationToken)
            {
                // The completion source lets the callback-based requestExportOptions be awaited;
                // the first TrySetResult wins and any later call is ignored.
                var tcs = new TaskCompletionSource<ResultExportOptions>();

                // If the token is already cancelled, Register runs this immediately and the task
                // ends as UserCancel, yet requestExportOptions below is still called and its later
                // answer is discarded.
                cancellationToken.Register(() =>
                {
                    tcs.TrySetResult(new ResultExportOptions() { resExt = App.ResultExt.UserCancel });
                });

                // The answer's two values map directly onto next_step and renew of the result.
                requestExportOptions((next_step, renew) =>
                  tcs.TrySetResult(new ResultExportOptions() { next_step = next_step, renew = renew })
                );

                // The task finishes when the options dialog (or an early failure) answers or when
                // cancellation occurs, whichever comes first.
                return tcs.Task;
            }

            /// <summary>
            /// Request night export options from user
            /// </summary>
            private void requestNightExport(NightExportAnswerDelegate answer)
            {
                // Uses the same access flags as the regular flow; here they are handed to the
                // night dialog.
                initExportParams(out var anyAccess);

                // This stage marker in the log is how the night flow is told apart from the
                // regular options flow.
                SLog.Write("RequestExport.Stage: requestNightExportOptions");

                // The window is disabled before the request, as in the regular flow.
                App.THIS.markersWindow.IsEnabled = false;

                // Unlike the regular flow, the wait screen is shown unconditionally, since no
                // viewpoint check gates it.
                App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.GetViewes, false);

                appCad.rpc.request("rpcRequestGetFileDesc", null, (res, data) => {
                    MainThreadActions.Add(() => {
                        // Failures here answer false for ok, so the night export stops, whereas
                        // the regular options flow continues on failure.
                        if (res != RPC.Result.ok)
                        {
                            answer(false, false);
                            return;
                        }

                        vim.FileDesc file_descrip = null;
                        try
                        {
                            // Null or empty data leaves file_descrip null and leads to the same
                            // stop as an RPC failure.
                            if (data?.Length > 0)
                            {
                                file_descrip = vim.FileDesc.FromDescrip(ObjectDescripDataSerializer.Deserialize(data));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Deserialization errors are logged and then treated as a missing
                            // description.
                            SLog.Write(ex.ToString());
                        }

                        if (file_descrip == null)
                        {
                            // No description means no version to compare, so the night flow ends
                            // with ok false and relink false.
                            answer(false, false);
                            return;
                        }

                        // export_night holds the version identity recorded for the night export,
                        // compared below against the file now open in the CAD.
                        var export_night = moveImportToViewerArgs.import_local.night_scene_export;

                        // Once a version id is recorded, a non-empty and different primary uuid in
                        // the file shows the relink dialog, whose answer goes straight to the
                        // caller. With nothing recorded, the file's id is stored; for example, an
                        // empty stored id and "u1" in the file give "u1" and the flow continues.
                        if (!string.IsNullOrEmpty(export_night.cad_nightworks_version_id))
                        {
                            if (!string.IsNullOrEmpty(file_descrip.version_primary_uuid)
                                && export_night.cad_nightworks_version_id != file_descrip.version_primary_uuid)
                            {
                                // Returning here skips the night dialog entirely; the relink
                                // dialog alone decides the answer.
                                App.THIS.markersWindow.show_relink(MarkersWindow.getLocString("Info_NightExportVersionChanged"), answer.Invoke);
                                return;
                            }
                        }
                        else
                        {
                            // An empty stored id is filled from the description, even when the
                            // description's value is itself empty.
                            export_night.cad_nightworks_version_id = file_descrip.version_primary_uuid;
                        }

                        // The version name is checked the same way as the id, after it, so a name
                        // mismatch is only seen when the ids matched or no id was recorded.
                        if (!string.IsNullOrEmpty(export_night.cad_nightworks_version_name))
                        {
                            if (!string.IsNullOrEmpty(file_descrip.version) && export_night.cad_nightworks_version_name != file_descrip.version)
                            {
                                // A name mismatch opens the same relink dialog with the same
                                // message as an id mismatch.
                                App.THIS.markersWindow.show_relink(MarkersWindow.getLocString("Info_NightExportVersionChanged"), answer.Invoke);
                                return;
                            }
                        }
                        else
                        {
                            // The first night export records the file's version name for later
                            // comparisons.
                            export_night.cad_nightworks_version_name = file_descrip.version;
                        }

                        // The night flow always marks the options as changed, whether or not any
                        // value above was updated.
                        moveImportToViewerArgs.answer_export_options.view_changed = true;

                        // show 'ExportDialogOpts' ICO_OPTS [Additional options...]
                        App.THIS.markersWindow.show_night(new NightTab.ShowNightArgs { appCad = appCad, exportTo = project.Title, night_params = moveImportToViewerArgs.import_local,
                            isLocal = project.IsLocal, enable3d = anyAccess.enable3d, enable2d = anyAccess.enable2d, enableView = anyAccess.enableView }, (ok, _, relink) => answer(ok, relink));
                    });
                });
            }

            /// <summary>
            /// Show export options and wait for user action
            /// </summary>
            /// <returns>dialog was accepted</returns>
            private Task<ResultNightExport> NightExportAsync(CancellationToken cancellationToken)
            {
                // Same pattern as ExportOptionsAsync: whichever of cancellation or the answer
                // comes first sets the result.
                var tcs = new TaskCompletionSource<ResultNightExport>();

                cancellationToken.Register(() =>
                {
                    // Cancellation gives UserCancel with ok and relink left at their defaults.
                    tcs.TrySetResult(new ResultNightExport() { resExt = App.ResultExt.UserCancel });
                });

                // The answer's first value becomes ok and the second becomes relink.
                requestNightExport((close, relink) =>
                  tcs.TrySetResult(new ResultNightExport() { ok = close, relink = relink })
                );

                // Completes after the night dialog, a relink dialog, an early failure or
                // cancellation.
                return tcs.Task;
            }

            /// <summary>
            /// Decides whether only the CAD selection is exported. The answer is (next,
            /// only_selected); every path except the selection dialog answers true and false,
            /// meaning continue with everything.
            /// </summary>
            private void checkExportOnlySelected(ExportParams exportParams, Action<bool, bool> answer)
            {
                // Without 3D model export, selection does not matter and the plugin is not asked.
                if (!exportParams.model3d)
                {
                    answer(true, false);
                    return;
                }

                // The plugin is asked whether anything is selected; its reply is a serialized
                // MsgArg holding a bool.
                appCad.rpc.request("rpcRequestIsSelected", null, (res, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        // An RPC failure continues the export with everything rather than
                        // stopping.
                        if (res != RPC.Result.ok)
                        {
                            answer(true, false);
                            return;
                        }

                        // A null reply skips the dialog and falls through to the final answer.
                        if (data != null)
                        {
                            try
                            {
                                var msgArg = MsgArg.Deserialize(data);
                                // Only a true flag opens the selection dialog, which then supplies
                                // both answer values itself.
                                if (msgArg.asBool.val)
                                {
                                    App.THIS.markersWindow.show_selection(answer);
                                    return;
                                }

                            }
                            catch (Exception ex)
                            {
                                // A malformed reply is logged and handled like "nothing selected".
                                SLog.Write(ex.ToString());
                            }
                        }

                        // Reached when the reply is null, false or malformed.
                        answer(true, false);
                    });
                });
            }

            /// <summary>
            /// Wraps checkExportOnlySelected; a cancelled token gives UserCancel while the plugin
            /// request may still be pending.
            /// </summary>
            private Task<ResultCheckExportOnlySelected> checkExportOnlySelectedAsync(CancellationToken cancellationToken, ExportParams exportParams)
            {
                // The first of the cancellation or the selection answer sets the result.
                var tcs = new TaskCompletionSource<ResultCheckExportOnlySelected>();

                cancellationToken.Register(() =>
                {
                    tcs.TrySetResult(new ResultCheckExportOnlySelected() { resExt = App.ResultExt.UserCancel });
                });

                // next and only_selected are copied into the result unchanged.
                checkExportOnlySelected(exportParams, (next, only_selected) =>
                  tcs.TrySetResult(new ResultCheckExportOnlySelected() { next = next, only_selected = only_selected })
                );

                // The task completes once the selection check answers or is cancelled.
                return tcs.Task;
            }

            /// <summary>
            /// Warns when the scene being exported lies far from every other scene in the project.
            /// It computes the exported scene's center in viewer coordinates, then scans the scenes
            /// of the other cads in the current viewer revision. If any scene lies within the
            /// threshold, or no scene has a box, it answers Continue; otherwise it shows a dialog
            /// naming the nearest one. saveParams passes through unchanged on every path.
            /// </summary>
            private void checkFarScene(ExportParams exportParams, bool saveParams, Action<CheckRes, bool> answer)
            {
                // The stopwatch scope times the whole check for the log.
                using (Utils.LogStopwatch.New("checkFarScene"))
                {

                    // Without scene info in the file description there is no center to compare, so
                    // the check is skipped.
                    if (exportParams.file_descrip?.sceneInfo == null)
                    {
                        SLog.Write("no exportParams.file_descrip.sceneInfo");
                        answer(CheckRes.Continue, saveParams);
                        return;
                    }

                    var exportedCenterViewerCS = new Vector3d();
                    // Both branches of the block below set this offset; it is added later to the
                    // offset shown to the user.
                    Vector3d? exportedRootWorldOffset = null;

                    // cull matrix
                    var cadCSTransform = CoordinateSystem.BuildTransform(cadScene.link?.coordinate_system, false);

                    using (var lap = Utils.LogStopwatch.New("get current cad data"))
                    {
                        // When cadScene already has transform data, only its origin is taken.
                        // Otherwise transform data is rebuilt from exportParams and written into
                        // both cadScene's cad matrix and user matrix, so CombinedMatrix below
                        // reflects it; this changes cadScene itself.
                        if (cadScene.TryGetTransformData(out var cad_xform_data))
                        {
                            exportedRootWorldOffset = cad_xform_data.OriginVector;
                        }
                        else
                        {
                            var data = Project.Cad.TransformData.FromExportParams(exportParams);
                            exportedRootWorldOffset = data.OriginVector;

                            var transform = UnitTransform.DefaultValue;
                            data.FillUnitTransform(ref transform);

                            cadScene.UpdateCadMatrix(transform);
                            cadScene.UpdateUserMatrix(transform);
                        }

                        // The exported center is the description's scene center scaled by
                        // UnitScale, used as a node translation and combined with the
                        // coordinate-system and world transforms; the Orig of that matrix is the
                        // center in viewer coordinates.
                        var cadWCSTransform = cadScene.CombinedMatrix;
                        var scene_center = exportParams.file_descrip.sceneInfo.center;
                        var sceneRootNodeTransform = Utils.BuildNodeTransform(Transform_d.CreateIdentity(), new vim.Vector3d(scene_center.x, scene_center.y, scene_center.z) * cadScene.UnitScale);
                        var cullMatrix = new Transform_d(Utils.BuildSceneWorldMatrix(cadCSTransform, cadWCSTransform, sceneRootNodeTransform), absolute: true, orthoNormalized: false);
                        exportedCenterViewerCS = cullMatrix.Orig;
                    }

                    SLog.Write($"current scene center: {exportedCenterViewerCS} (viewer CS)");
                    // Only cads in the viewer branch at the current project revision number are
                    // compared.
                    var currentViewerBranchRev = project.GetRevision(ProjectBranchType.viewer, project.currentProjectRev.number);

                    var numScenes = 0;
                    // The threshold is in the same feet units that ConvertFromFeets converts from
                    // when the warning is built.
                    var MAX_SCENE_RAD_ft = 100000d;
                    // Stays true until some scene is found within the threshold; a single near
                    // scene ends the scan.
                    var farFromAll = true;
                    // Tracks the smallest distance among far scenes, and nearestSceneCenter tracks
                    // that scene's center for the warning.
                    var minFarDist = double.MaxValue;
                    var nearestSceneCenter = new Vector3d();
                    // The scan reads through the dbc handle given to this callback and returns
                    // ResultInfo.Ok whatever it finds; its findings leave only through the
                    // captured locals.
                    project.try_transaction_rollback(dbc =>
                    {
                        Project.Cad.TransformData cadXformData;

                        foreach (var cad in project.Prj5_GetCadsImportOnlyEnumerator(dbc, currentViewerBranchRev))
                        {
                            // The cad being exported is excluded, otherwise it would always count
                            // as near itself.
                            if (cad.id == cadScene.id)
                                continue;

                            using (var log = Utils.LogStopwatch.New($"cad: '{cad.GetModelName()}'"))
                            {
                                // The hierarchy is loaded before its nodes are traversed below.
                                cad.LoadSceneHierarchyImportOnly();

                                // Each cad's own coordinate-system and world matrices are used,
                                // the same way the exported center was built from cadScene's.
                                Transform_d cadModelMatrix = CoordinateSystem.BuildTransform(cad.link.coordinate_system, false);
                                cad.TryGetTransformData(out cadXformData);
                                var cadWorldMatrix = cad.CombinedMatrix;

                                // The node callback returns true to go on and false once a near
                                // scene is found, and the outer loop also breaks on farFromAll.
                                cad.link.traverseNodes(node =>
                                {
                                    // Nodes with no cad part or no scene definition are skipped.
                                    var asset_def = project.Prj5_GetCadPart(node.ExternalUuid, null);

                                    if (asset_def?.scene_definition == null)
                                        return true;

                                    try
                                    {
                                        // Only the first local path of the scene definition is
                                        // opened; any failure while reading it is logged and the
                                        // node is skipped.
                                        var scene = FolderStorage3.Open(asset_def.scene_definition.FullLocalPathByIndex(0));
                                        var scene_def = scene.scene3Def;

                                        var scene_box = scene_def.scene_box;

                                        Vector3d center = new Vector3d();
                                        Vector3d size = new Vector3d();

                                        // scene_box holds a center in its first three entries and,
                                        // when it has exactly six, a size in the last three. With
                                        // three to five entries the size stays zero; with fewer
                                        // than three the scene is ignored and not counted.
                                        if (scene_box.Count >= 3)
                                        {
                                            center = new Vector3d(scene_box[0], scene_box[1], scene_box[2]);

                                            if (scene_box.Count == 6)
                                                size = new Vector3d(scene_box[3], scene_box[4], scene_box[5]);

                                            // Only scenes with a readable center are counted;
                                            // numScenes stays zero if none were found.
                                            ++numScenes;

                                            // The node's own transform, when present, is applied
                                            // relative to identity to place the scene root.
                                            var parentMatrix = Transform_d.CreateIdentity();
                                            var sceneRootCenterMatrix = parentMatrix;
                                            if (node.transform != null)
                                            {
                                                sceneRootCenterMatrix = Transform_d.RelToAbs(parentMatrix, node.transform);
                                            }

                                            // The scene center goes through the same node and
                                            // world matrix construction as the exported center, so
                                            // both points are in viewer coordinates.
                                            var nodeMatrix = Utils.BuildNodeTransform(sceneRootCenterMatrix, center);
                                            var cullMatrix = new Transform_d(Utils.BuildSceneWorldMatrix(cadModelMatrix, cadWorldMatrix, nodeMatrix), absolute: true, orthoNormalized: false);

                                            // The size vector is brought into viewer coordinates;
                                            // its length is subtracted from the center distance as
                                            // the scene's extent.
                                            size = cullMatrix.TransformVector(size);
                                            var scene_center_ViewerCS = cullMatrix.Orig;

                                            SLog.Write($"scene: '{node.DisplayName}', center:{scene_center_ViewerCS} (viewer CS)");

                                            // If the new scene is too far and it is the nearest scene, we will register it
                                            var olddist = (scene_center_ViewerCS - exportedCenterViewerCS).Lengh() - size.Lengh();
                                            // For example, a center distance of 150000 with size
                                            // length 30000 gives 120000, which is far and may
                                            // become the nearest far scene. A center distance of
                                            // 120000 with the same size gives 90000, which is near
                                            // and ends the scan.
                                            if (olddist > MAX_SCENE_RAD_ft)
                                            {
                                                if (minFarDist > olddist)
                                                {
                                                    minFarDist = olddist;
                                                    nearestSceneCenter = scene_center_ViewerCS;
                                                }
                                            }
                                            else
                                            {
                                                SLog.Write($"near scene found");
                                                farFromAll = false;
                                                return false;
                                            }

                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors reading one scene definition are logged and the
                                        // traversal goes on with the next node.
                                        SLog.Write($"error at scenedef ({ex.Message})");
                                    }

                                    return true;
                                });
                            }

                            // Stops looking at further cads once any near scene has been found.
                            if (!farFromAll)
                                break;
                        }

                        // The callback result is always Ok; the outcome is decided from the
                        // captured locals below.
                        return ResultInfo.Ok;
                    });

                    // If no other scene had a usable box, nothing can be compared and no warning
                    // is shown.
                    if (numScenes == 0)
                    {
                        SLog.Write($"no scenes info");
                        answer(CheckRes.Continue, saveParams);
                        return;
                    }

                    // Any scene within the threshold means the export proceeds without a warning.
                    if (!farFromAll)
                    {
                        answer(CheckRes.Continue, saveParams);
                        return;
                    }

                    // Show warning and get answer from user, he can continue or cancel export
                    var delta = nearestSceneCenter - exportedCenterViewerCS;
                    // The gap to the nearest far scene is mapped through the cad coordinate-system
                    // transform and shifted by the root offset, then converted from feet to the
                    // display units.
                    var offset = cadCSTransform.TransformVector(delta);
                    if (exportedRootWorldOffset.HasValue)
                    {
                        offset += exportedRootWorldOffset.Value;
                    }

                    offset = ImportOptionsTab.ConvertFromFeets(offset);

                    var linealUnits = ImportOptionsTab.GetLinearUnitsCaption();

                    // The distance is converted to display units, truncated to a whole number and
                    // humanized for the message.
                    var dist = ImportOptionsTab.ConvertFromFeets(minFarDist);
                    string warningMsg = string.Format(Resources.SceneIsTooFar,
                        $"~{((long)dist).Humanize()} {linealUnits})",
                        $"{offset} {linealUnits}",
                        Environment.NewLine);

                    // Cleared before the dialog, so farSceneOffset only holds a value when the
                    // user picks Back.
                    farSceneOffset = null;

                    // Cancel stops the export, Back records the offset and returns CheckRes.Back,
                    // and any other choice continues; the button is labelled with
                    // Resources.Proceed.
                    App.THIS.markersWindow.show_retrycancel(warningMsg,
                        (res) => {
                            switch (res)
                            {
                                case OutOfMemoryRes.Cancel:
                                    answer(CheckRes.Cancel, saveParams);
                                    break;
                                case OutOfMemoryRes.Back:
                                    farSceneOffset = offset;
                                    answer(CheckRes.Back, saveParams);
                                    break;
                                default:
                                    answer(CheckRes.Continue, saveParams);
                                    break;
                            }
                        },
                        Resources.Proceed,
                        true);
                }
            }

            /// <summary>
            /// Runs the pre-export checks in order: far scene, then point-cloud support, then disk
            /// space and unsaved linked documents. Any result other than Continue from the
            /// far-scene check is passed straight out, and later checks are skipped.
            /// </summary>
            private void checkBeforeExport(ExportParams exportParams, Action<CheckRes, bool> answer)
            {
                // saveParams starts false here; it only becomes true when the point cloud is
                // dropped below.
                checkFarScene(exportParams, false, (continueExport, saveParams) =>
                {
                    if (continueExport != CheckRes.Continue)
                    {
                        answer(continueExport, saveParams);
                        return;
                    }

                    // With point clouds supported, the remaining checks run with saveParams still
                    // false.
                    if (AppShareGUIMaster.checkPointCloudSupport(appCad, exportParams))
                    {
                        checkExportDiskSizeAndUnsavedChanges(exportParams, false, answer);
                    }
                    else
                    {
                        // When support is missing, the user can cancel or export without the point
                        // cloud.
                        var message = Resources.Warning_PointCloudRecapMissing;
                        var rightBtnTxt = Resources.ExportWithoutPointCloud;
                        App.THIS.markersWindow.show_retrycancel(message, res =>
                        {
                            if (res == OutOfMemoryRes.Cancel)
                            {
                                // BREAK
                                answer(CheckRes.Cancel, false);
                            }
                            else
                            {
                                // Dropping the point cloud changes exportParams, so the remaining
                                // checks run with saveParams true and report that change to the
                                // caller.
                                exportParams.point_cloud = false;
                                checkExportDiskSizeAndUnsavedChanges(exportParams, true, answer);
                            }
                        },
                        rightBtnTxt,
                        false);
                    }

                });
            }

            /// <summary>
            /// Wraps checkBeforeExport; the first of cancellation or the chained answer sets the
            /// result.
            /// </summary>
            private Task<ResultCheckBeforeExport> checkBeforeExportAsync(CancellationToken cancellationToken, ExportParams exportParams)
            {
                var tcs = new TaskCompletionSource<ResultCheckBeforeExport>();

                cancellationToken.Register(() =>
                {
                    tcs.TrySetResult(new ResultCheckBeforeExport() { resExt = App.ResultExt.UserCancel });
                });

                checkBeforeExport(exportParams, (saveChanges, saveParams) =>
                {
                    // The CheckRes from the chain is stored in saveChanges, and saveParams is
                    // passed along with it.
                    tcs.TrySetResult(new ResultCheckBeforeExport() { saveChanges = saveChanges, saveParams = saveParams });
                });

                // The task completes only after every check in the chain has answered, or on
                // cancellation.
                return tcs.Task;
            }

            /// <summary>
            /// Check disk free space and ask user to save his changes before export
            /// </summary>
            /// <param name="answer">
            /// CheckRes.DoSaveChanges - будет по OK - перед экспортом нужно сделать сейв в кадовый храм.
            /// CheckRes.Continue - ничего дополнительно делать не нужно
            /// </param>
            private void checkExportDiskSizeAndUnsavedChanges(ExportParams exportParams, bool saveParams, Action<CheckRes, bool> answer)
            {
                // checkDiskSize returns a message when there is a problem and null when there is
                // none; with a message, the dialog's bool maps to DoSaveChanges when true and
                // Continue when false.
                var errorDataCorrupted = AppShareGUIMaster.checkDiskSize(project.Name, exportParams);
                if (errorDataCorrupted != null)
                {
                    App.THIS.markersWindow.show_disk_space(errorDataCorrupted, (res) =>
                    {
                        answer(res ? CheckRes.DoSaveChanges : CheckRes.Continue, saveParams);
                    });
                    // After the disk-space dialog the unsaved-changes check below is skipped.
                    return;
                }

                // Сheck cad for unsaved changes
                if (exportParams.sheets && exportParams.sheets_from_linked_docs)
                {
                    // The plugin is asked about unsaved changes only when sheets from linked
                    // documents are exported; every other case continues directly.
                    appCad.rpc.request("rpcRequestIsUnsavedChanges", null, (res, data) =>
                    {
                        MainThreadActions.Add(() =>
                        {
                            // Assume that there are no unsaved changes
                            if (res != RPC.Result.ok)
                            {
                                // An RPC failure is handled as if there were no unsaved changes.
                                answer(CheckRes.Continue, saveParams);
                                return;
                            }
                            else if (data == null)
                            {
                                // A null reply is handled the same way as a failure.
                                answer(CheckRes.Continue, saveParams);
                                return;
                            }

                            MsgArg msgArg = MsgArg.Deserialize(data);

                            // The plugin's bool is passed to the dialog, and the user's choice
                            // maps to DoSaveChanges when true and Continue when false.
                            App.THIS.markersWindow.show_mk_cad_not_saved(appCad, saveChanges => answer(saveChanges ? CheckRes.DoSaveChanges : CheckRes.Continue, saveParams), msgArg.asBool);

                        });
                    });
                }
                else
                {
                    // Without linked-document sheets there is nothing to save first.
                    answer(CheckRes.Continue, saveParams);
                }
            }

            /// <summary>
            /// Merge exported scenes with those that live in the evvirel project.
            /// </summary>
            /// <param name="merge_answer">True if user accepted merge operation or no action was required. false if user cancelled the process.</param>
            private void merge_scenes(Action<bool> merge_answer, CancellationToken ct)
            {
                // merge_scenes matches the models reported by the plugin against the links in the
                // project, asking the user only when some links stay unmatched. It answers true to
                // continue and false to stop.
                SLog.Write("RequestExport.Stage: requestGetMergeData");

                // The window is disabled while the merge data is fetched; it is only re-enabled
                // here if the merge dialog is shown.
                App.THIS.markersWindow.IsEnabled = false;

                // The host id is read once, before the callback, and used by FindMatches.
                var cadHostAppId = (HostApp.Id)moveImportToViewerArgs.import_local.cad_host_app_id;

                GetMergeData(appCad, cadMergeData =>
                {
                    // Cancellation, or a markers window that no longer exists, stops the merge
                    // with false.
                    if (ct.IsCancellationRequested || App.THIS.markersWindow == null)
                    {
                        merge_answer(false);
                        return;
                    }

                    // Without a root node there is nothing to match against, so _cadMergeData is
                    // cleared and the export continues.
                    if (cadScene.link?.root == null)
                    {
                        SLog.Write("Merge scenes: No root VimedTreeNode");

                        _cadMergeData = null;
                        merge_answer(true);

                        return;
                    }

                    // When the plugin gives no merge data, _cadMergeData is also cleared and the
                    // export continues.
                    if (cadMergeData == null)
                    {
                        _cadMergeData = null;
                        merge_answer(true);

                        return;
                    }

                    // note that FindMatches might mutate the models in cadScene.
                    // it attempts to preserve hidden_in_viewer state
                    ScenesMerger sceneMerger = cadMergeData == null ? null : ScenesMerger.FindMatches(cadScene, cadMergeData, cadHostAppId);
                    // A dialog is needed only when some cad models have no matching project link.
                    if (sceneMerger != null && sceneMerger.HasUnmatchedLinks)
                    {
                        SLog.Write("Merge scenes: Some cad models are unmatched to evvirel links, showing dialog...");

                        var showArgs = new MergeTab.ShowArgs
                        {
                            evvirelLinks = sceneMerger.EvvirelLinks,
                            cadToEvvirelMap = sceneMerger.Cad2EvvirelMap
                        };

                        // The window is re-enabled so the user can work with the merge dialog.
                        App.THIS.markersWindow.IsEnabled = true;

                        // Declining the dialog answers false, which MergeScenesAsync turns into
                        // UserCancel.
                        App.THIS.markersWindow.show_merge(showArgs, resMergeAccept =>
                        {
                            if (!resMergeAccept)
                            {
                                merge_answer(false);
                                return;
                            }

                            // perform merge with fresh data from the plugin
                            sceneMerger.Merge();
                            // After the merge, the models from the plugin are kept in the shared
                            // _cadMergeData for later export steps.
                            _cadMergeData.models = cadMergeData.models;

                            // Reached only after the user accepted and Merge ran.
                            merge_answer(true);
                        });

                        return;
                    }

                    // When every model matched, the models are stored the same way without asking
                    // the user.
                    _cadMergeData.models = cadMergeData.models;
                    merge_answer(true);

                });
            }

            /// <summary>
            /// Merge exported scenes with those that live in the evvirel project.
            /// </summary>
            private Task<ResultMergeScenes> MergeScenesAsync(CancellationToken cancellationToken)
            {
                // Wraps merge_scenes; the token is also passed in so that the merge callback can
                // stop early.
                var tcs = new TaskCompletionSource<ResultMergeScenes>();

                cancellationToken.Register(() =>
                {
                    // Cancellation through the token gives UserCancel even while GetMergeData is
                    // still pending.
                    tcs.TrySetResult(new ResultMergeScenes() { resExt = App.ResultExt.UserCancel });
                });

                // true becomes a default ResultExt (success) and false becomes UserCancel.
                merge_scenes(result =>
                  tcs.TrySetResult(new ResultMergeScenes() { resExt = (result ? new App.ResultExt() : App.ResultExt.UserCancel) })
                , cancellationToken);

                // The task completes once merge_scenes answers or the token is cancelled.
                return tcs.Task;
            }

            /// <summary>
            /// Request from current CAD to get user specified scene
            /// </summary>
            private void requestSelectScene(AppType cad_app_type, string cad_id, string cad_file_path, string cad_model_name, SelectCadCallback answer)
            {
                // Chooses the cad scene to export into. It answers (result, cad, relink, newCad):
                // an already imported cad is reused directly, otherwise the scene tab is shown, a
                // rights message is shown, or a new cad is created.
                var rev = project.GetRevision(ProjectBranchType.viewer, project.currentProjectRev.number);
                // Candidates are the imported cads of the viewer branch at the current revision.
                var cads = project.Prj5_GetCadsImportOnly(rev);
                if (cads.Count > 0)
                {
                    int numImportedCads = 0;
                    foreach (var cad in cads)
                    {
                        // Cads the user can neither edit nor create 2D for are skipped, both for
                        // counting and for matching.
                        if (!project.IsEnableEdit(cad) && !project.IsEnableCreate2d(cad))
                        {
                            continue;
                        }

                        ++numImportedCads;

                        // A cad that was already imported from the same local file path and model
                        // name is reused without any dialog.
                        if (cad.IsLocalImported(cad_file_path, cad_model_name))
                        {
                            // The reused cad's import location is refreshed with the current host
                            // id, cad id, path and model name.
                            moveImportToViewerArgs.imported_cad_id = cad.id;
                            moveImportToViewerArgs.import_local = cad.import_local;
                            moveImportToViewerArgs.import_local.cad_host_app_id = (int)HostAppId(cad_app_type);
                            moveImportToViewerArgs.import_local.cad_id = cad_id;
                            moveImportToViewerArgs.import_local.cad_file_path = cad_file_path;
                            moveImportToViewerArgs.import_local.model_name = cad_model_name;

                            answer(ResultInfo.Ok, cad, false, false);
                            return;
                        }
                    }

                    // The scene tab is shown when some cad is usable or the user may create
                    // scenes; if cads exist but none is usable and the user cannot create, the
                    // code falls through to the rights message below.
                    if (numImportedCads > 0 || project.IsEnableCreate3d() || project.IsEnableCreate2d())
                    {
                        var args = new SceneTab.ShowArgs
                        {
                            Project = project,
                            CandidateCads = cads,
                            CadAppType = cad_app_type,
                            CadModelName = cad_model_name
                        };

                        // The tab answers relink, a chosen cad or null for a new one, and whether
                        // the user went on.
                        App.THIS.markersWindow.ShowSceneTab(args, (next_step, cad, relink) =>
                        {
                            // Relink is answered with no cad and relink true, whatever else the
                            // tab returned.
                            if (relink)
                            {
                                answer(ResultInfo.Ok, null, true, false);
                                return;
                            }

                            if (next_step)
                            {
                                // A null cad from the tab means the user asked for a new scene;
                                // the statistic records either adding a scene or picking one.
                                bool isNewCad = cad == null;
                                StatActionType statActionType = isNewCad ? StatActionType.AddScene : StatActionType.ScencePicked;
                                Statistic.Add(statActionType);
                                ResultInfo res;

                                if (isNewCad)
                                {
                                    // A creation failure comes back as a DB_Error result with a
                                    // null cad.
                                    res = TryCreateCadScene(cad_app_type, cad_id, cad_file_path, cad_model_name, out cad);
                                }
                                else
                                {
                                    // если есть 'cad', то мы создали ассет, и не нужно его создавать еще раз в GUI
                                    res = ResultInfo.Ok;

                                    moveImportToViewerArgs.imported_cad_id = cad.id;
                                    // An existing cad with no import location gets a new one built
                                    // from the current file and model.
                                    if (moveImportToViewerArgs.import_local == null)
                                    {
                                        moveImportToViewerArgs.import_local = new ImportLocalLocation
                                        {
                                            cad_host_app_id = (int)HostAppId(cad_app_type),
                                            cad_id = cad_id,
                                            cad_file_path = cad_file_path,
                                            model_name = cad_model_name,
                                            commit = true // Import_local_insert_ImportLocal_or_TargetModel_expected => row.commit == true
                                        };
                                    }
                                }

                                // newCad tells SelectSceneAsync whether to skip preparing merge
                                // data.
                                answer(res, cad, false, isNewCad);
                                return;
                            }

                            // Leaving the tab without going on is answered as Ok with no cad, not
                            // as an error.
                            answer(ResultInfo.Ok, null, false, false); // отмена
                        });

                        return;
                    }
                }

                // Reached when there are no cads or none is usable; without any create rights the
                // renew dialog is shown and its choice goes out as the relink flag.
                if (!project.IsEnableCreate3d() && !project.IsEnableCreate2d())
                {
                    var msg = string.Format(Resources.Info_ExportNotEnoughRightsAnything, project.Title);
                    App.THIS.markersWindow.show_renew(msg, (renew) =>
                    {
                        answer(ResultInfo.Ok, null, renew, false);
                    });
                    return;
                }

                // Reached only when the revision has no cads and the user may create scenes, so a
                // new cad is created without a dialog.
                Statistic.Add(StatActionType.AddScene);

                // On failure the DB error result is passed on with no cad and newCad false.
                var res2 = TryCreateCadScene(cad_app_type, cad_id, cad_file_path, cad_model_name, out var cad2);
                if (res2.IsOk)
                {
                    answer(ResultInfo.Ok, cad2, false, true);
                }
                else
                {
                    answer(res2, null, false, false);
                }
            }

            /// <summary>
            /// Request from current CAD to get user specified scene
            /// </summary>
            private Task<ResultSelectScene> SelectSceneAsync(CancellationToken cancellationToken, AppType cad_app_type, string cad_id, string cad_file_path, string cad_model_name)
            {
                // Wraps requestSelectScene. For an existing cad it loads the scene hierarchy and
                // starts a fresh _cadMergeData, which merge_scenes later fills with models; for a
                // new cad _cadMergeData is left as it was.
                var tcs = new TaskCompletionSource<ResultSelectScene>();

                cancellationToken.Register(() =>
                {
                    // A cancelled token gives UserCancel, and any later scene answer is ignored.
                    tcs.TrySetResult(new ResultSelectScene() { resExt = App.ResultExt.UserCancel });
                });

                requestSelectScene(cad_app_type, cad_id, cad_file_path, cad_model_name, (result, cad, relink, newCad) =>
                {
                    if (cad != null)
                        SLog.Write($"  cad '{cad.GetModelName()}' selected");

                    // A new cad has no earlier export to merge with, so only existing cads get
                    // merge data.
                    if (cad != null && !newCad)
                    {
                        cad.LoadSceneHierarchyImportOnly();
                        _cadMergeData = new CadMergeData();

                        // Persistent model data is read only when the host plugin supports
                        // skipping unchanged models.
                        if (vim.HostApp.IsPluginSupportSkipUnchangedModels(_hostAppId))
                            _cadMergeData.modelPersistentData = cad.GetModelsPersistentDataImportOnly();
                    }

                    // The selection's ResultInfo is wrapped in ResultExt together with the cad and
                    // both flags.
                    tcs.TrySetResult(new ResultSelectScene()
                    {
                        resExt = new App.ResultExt(result),
                        cad = cad,
                        relink = relink,
                        newCad = newCad
                    });
                });

                // The task completes when a scene is chosen, creation fails, a dialog answers or
                // the token is cancelled.
                return tcs.Task;
            }

            /// <summary>
            /// Adds a cad named after the file part of the CAD file path and of the model name,
            /// then creates its local import location and makes it the current target; it returns
            /// null if the project could not add the cad.
            /// </summary>
            private ralveto.Project.Cad createCadScene(AppType cad_app_type, string cad_id, string cad_file_path, string model_name)
            {
                var filenameImported = Path.GetFileName(cad_file_path);

                // Path.GetFileName keeps only the last segment, so a model name with a directory
                // part is reduced to its final name.
                var cad = project.Prj4_AddCad(new List<string>() { filenameImported }, Path.GetFileName(model_name));
                if (cad == null)
                {
                    // If the project did not add the cad, no import location is created and
                    // moveImportToViewerArgs is left unchanged.
                    return null;
                }

                // Create new cad scene
                var scene = cad.importLocalCreate((int)HostAppId(cad_app_type), cad_id, cad_file_path, model_name);
                // The new cad and its import location become the current target, as in the reuse
                // paths of requestSelectScene.
                moveImportToViewerArgs.imported_cad_id = cad.id;
                moveImportToViewerArgs.import_local = scene;

                return cad;
            }

            /// <summary>
            /// Turns a null result of createCadScene into a DB_Error ResultInfo, so callers test
            /// IsOk instead of checking for null.
            /// </summary>
            private ResultInfo TryCreateCadScene(AppType cad_app_type, string cad_id, string cad_file_path, string model_name, out Project.Cad cad)
            {
                cad = createCadScene(cad_app_type, cad_id, cad_file_path, model_name);

                if (cad == null)
                {
                    // The cad out value is null on this path.
                    return new ResultInfo(Result.DB_Error, "Can't create cad scene");
                }

                return ResultInfo.Ok;
            }
        }
    }
}
