/*
 * Exports the open Navisworks document into a project. DoExportAsync moves the work onto the
 * plug-in's dispatcher. DoExport then opens the project and exports the levels, one scene per
 * model through ExportModel, the viewpoints and a preview. In every outcome it hands the project
 * and the scenes made so far to Close. The progress bar carries both the step count and the cancel
 * flag, and it receives the final result in DoExport's finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using amazon.lib;
using Autodesk.Navisworks.Api;
using vim;
using vimexp;
using static ralveto.Utils;
using Project = vimexp.Project;

namespace Evvirel
{
    /// <summary>
    /// The export driver: opens the project, writes one scene part per model of the active document (its items'
    /// hierarchy, properties, meshes and materials through NavisworksScene), the levels of its grids, the saved
    /// viewpoints and a preview, closes the project and answers the request through the progress bar.
    /// </summary>
    public static class NavisExport
    {
        /// <summary>
        /// Runs the export on the plug-in's dispatcher (Navisworks' UI thread, where its API may be called).
        /// </summary>
        public static Task DoExportAsync(ExportArgs exportArgs, ProgressBar pb)
        {
            // With no dispatcher the export runs on a thread-pool task instead.
            var dispatcher = NavisToEvvirel.InternalInstance?.dispatcher;
            if (dispatcher == null)
                return Task.Run(() => DoExport(exportArgs, pb));
            // The completion source turns the queued call into a task that completes when DoExport
            // returns and faults with DoExport's exception.
            var done = new TaskCompletionSource<bool>();
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try
                {
                    DoExport(exportArgs, pb);
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }));
            return done.Task;
        }

        static void DoExport(ExportArgs exportArgs, ProgressBar pb)
        {
            // Stays Ok unless something fails; Close keeps an earlier failure ahead of its own
            // results.
            var result = ResultInfo.Ok;
            Project project = null;
            var scenes = new List<NavisworksScene>();
            bool cancel = false;
            using (new LogStopwatch("NavisExport.DoExport", null, false, false, 10))
            {
                try
                {
                    var doc = Application.ActiveDocument;
                    if (doc == null || doc.IsClear)
                    {
                        // The early return still runs the finally block. No project is open, so
                        // only the stats are written and the bar ends with this error.
                        result = new ResultInfo(Result.Error, "Nothing to export: no model is open");
                        return;
                    }

                    // Global state is reset and set up for this run before the project opens; the
                    // three out values of SetEvvirelSchedulerView are not needed.
                    ExportStats.Reset();
                    vimexp.Utils.UnitInfo.Create<Utils.UnitInfo>();
                    var options = new ExportOptionsProvider { RenderAppearance = exportArgs.export_params.render_appearance, ExportLines = exportArgs.export_params.lines };
                    ViewPoints.SetEvvirelSchedulerView(exportArgs.export_params.view, out _, out _, out _);

                    // Assigned by the factory callback that OpenProject invokes with its storage,
                    // so it is set only once OpenProject has run that callback.
                    EntityExport rootEntities = null;
                    project = Project.OpenProject(new Project.ExportContext
                    {
                        AuthoringToolName = Application.Version.RuntimeProductName,
                        CadModelFilePath = doc.FileName,
                        CadModelName = Path.GetFileName(doc.FileName),
                        ExportArgs = exportArgs,
                        SceneDesc = SceneDesc.NewSceneDesc().data,
                        SiteLocation = Utils.GetSiteLocation()
                    }, storage => rootEntities = new EntityExport(storage), new NavisworksLinkMergeFactory());

                    var levels = NavisworksLevels.Export(pb);
                    // One step per descendant item of every model. Hidden subtrees are never
                    // stepped, so the bar can stop below Maximum.
                    pb.Maximum = doc.Models.Sum(m => m.RootItem.Descendants.Count());
                    pb.Value = 0;
                    pb.Begin("Export of the model started");

                    if (exportArgs.export_params.model3d)
                    {
                        foreach (Model model in doc.Models)
                        {
                            // A cancel also stops at model boundaries; scenes already made stay in
                            // the list, so Close still handles them.
                            if (pb.isCanceled)
                                break;
                            scenes.Add(ExportModel(project, rootEntities, model, options, levels, pb));
                        }

                        // Viewpoints are exported only when no cancel came. With model3d off,
                        // neither models nor viewpoints are written, but the preview still is.
                        if (!pb.isCanceled)
                        {
                            var vsheets = new VSHEETS(project);
                            ViewPoints.Export(vsheets, pb, exportArgs.export_params.views);
                            project.planesExp = vsheets;
                        }
                    }

                    Utils.CreatePreview(project);
                    // A cancel from the bar is recorded so that Close closes the project as
                    // cancelled.
                    cancel = pb.isCanceled;
                }
                catch (Exception e)
                {
                    Log.WriteError("NavisExport", e);
                    result = new ResultInfo(Result.ExceptionFail, e.Message);
                    // An exception closes the project as cancelled, and its message becomes the
                    // result.
                    cancel = true;
                }
                finally
                {
                    // Close runs for success, cancel and failure alike, whenever a project was
                    // opened.
                    if (project != null)
                        result = Close(project, scenes, cancel, exportArgs, pb, result);
                    ExportStats.Write();
                    pb.End(result, "Navisworks");
                }
            }
        }

        /// <summary>
        /// One scene part for the model: its root item is the part's node, and the items under it are its
        /// entities; hidden items are left out.
        /// </summary>
        static NavisworksScene ExportModel(Project project, EntityExport rootEntities, Model model, ExportOptionsProvider options, NavisworksLevels levels, ProgressBar pb)
        {
            var root = model.RootItem;
            // The name falls back to the file name. The scene id hashes the file name (or the name
            // when there is no file name) with seed 0, so the same file gives the same id across
            // exports.
            var name = root.DisplayName ?? Path.GetFileName(model.FileName);
            var sceneId = vim.Hash.Long(model.FileName ?? name, 0).ToString();
            var scene = new NavisworksScene(
                project.CreateScenePart(
                    sceneId,
                    model.SourceFileName ?? model.FileName,
                    null,
                    Transform_d.CreateIdentity(),
                    name,
                    NavisworksLinkMerger.GetLeafModelMergeData(root, new[] { NavisworksLinkMerger.GetNameForPath(root) }, root.IsHidden),
                    id => rootEntities.ExportCategoryAttributes(id, name, "Model")),
                root, null, options);
            project.nodesEntities.DoneEntity();

            // Levels are matched by the root's InstanceHashCode; a model with no grid levels gets
            // none stored.
            var levelDefs = levels.GetLevelsByModelId(root.InstanceHashCode, out var gridSystemName);
            if (levelDefs != null)
                scene.StoreLevels(gridSystemName, levelDefs);

            var traverser = new ModelItemTreeTraverser(root.Children);
            // Returning false leaves a hidden item out; visible items are written and counted on
            // the bar.
            traverser.OnNodeEnter += item =>
            {
                if (item.IsHidden)
                    return false;
                scene.ExportModelItem(item, out _);
                pb.PerformStep(item.DisplayName);
                return true;
            };
            // Each entered item gets DoneEntity when the traverser leaves it.
            traverser.OnNodeLeave += () => scene.DoneEntity();
            // Traversal stops as soon as the bar reports a cancel.
            traverser.Traverse(() => pb.isCanceled);
            return scene;
        }

        /// <summary>
        /// A scene that fails to close makes the project close as cancelled; the first failure is the result.
        /// </summary>
        static ResultInfo Close(Project project, List<NavisworksScene> scenes, bool cancel, ExportArgs exportArgs, ProgressBar pb, ResultInfo result)
        {
            using (new LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close", null, true, true, 10))
            {
                foreach (var scene in scenes)
                {
                    try
                    {
                        // Done is called before Close for every scene.
                        scene.Done();
                        var rc = scene.Close(cancel);
                        if (result.IsOk && !rc.IsOk)
                            result = rc;
                    }
                    catch (Exception e)
                    {
                        if (result.IsOk)
                            result = new ResultInfo(Result.ExceptionFail, e.Message);
                        // After an exception, the remaining scenes and the project close with
                        // cancel set.
                        cancel = true;
                    }
                }
                // The bar receives commit messages only while project.Close runs.
                project.OnProgress += pb.updateCommitSceneMsg;
                var res = project.Close(cancel, exportArgs.export_params.model3d);
                project.OnProgress -= pb.updateCommitSceneMsg;
                // The first non-Ok result wins, so an error from DoExport or from a scene is kept
                // over the project's own result. For example, if scene 2 fails and the project
                // closes Ok, scene 2's error is returned.
                if (result.IsOk && !res.IsOk)
                    result = res;
                return result;
            }
        }
    }
}
