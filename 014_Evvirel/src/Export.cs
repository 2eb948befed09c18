/*
 * Runs one export of the open Tekla model into a vimexp project and keeps the state of that run in
 * static properties. DoExport builds an Export whose Init opens the project and creates the scene
 * part. It then runs the 3D model pass and the sheet pass, each only when the export parameters
 * ask for it. Close later finishes that scene and commits the project. The model pass collects ids
 * of objects in the chosen view or selection, groups assemblies by assembly number, and exports
 * their members. It then exports every collected object grouped by runtime type, gathers reference
 * models, writes grid levels when asked and stores a thumbnail preview. Cancellation is read from
 * the progress bar and passed back as a boolean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using vimexp;
using Tekla.Structures;
using Tekla.Structures.Model;
using amazon.lib;
using Type = System.Type;
using System.Collections.Concurrent;
using System.Threading;

using System.Drawing;
using System.Drawing.Imaging;
using ralveto;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model.UI;
using LocResources;
using DorviLin;
using Project = vimexp.Project;

namespace Evvirel
{
    class Export
    {
        /// <summary>
        /// Reset to a new empty list at the start of each DoExport, then filled during the model
        /// pass and read back through GetReferenceModels.
        /// </summary>
        private static List<ReferenceModel> ReferenceModels { get; set; }
        private static ProgressBar ExportProgress { get; set; }
        private static vim.ExportArgs ExportArgs { get; set; }
        /// <summary>
        /// Set in Init from the scene part node's unique id, cast from the node's value to long.
        /// </summary>
        private static long SceneUniqueId { get; set; }
        public static string SceneName { get; set; }
        private static vimexp.Project Project { get; set; }
        private static TeklaScene CurrentScenePart { get; set; }
        /// <summary>
        /// Hash of the Tekla project GUID; the model pass passes it to the view point export as the
        /// scene id.
        /// </summary>
        private static ulong EvvirelSceneUniqueId { get; set; }
        private static Utils.ExportSettings ExportSettings { get; set; }

        /// <summary>
        /// Created only when grid export is requested, then passed through Grids.GridsExport once
        /// for each horizontal grid plane.
        /// </summary>
        vim.GridDefCollection _grids;

        Model _model;
        /// <summary>
        /// Assigned inside the storage callback given to Project.OpenProject, so it is set only
        /// once Init has opened the project; the scene part's attribute callback relies on it.
        /// </summary>
        TeklaEntityExport _nodesEntities;

        /// <summary>
        /// Private, so instances come only from DoExport; the arguments go into the static property
        /// so the static export helpers and Close can read them later.
        /// </summary>
        private Export(vim.ExportArgs exportArgs)
        {
            ExportArgs = exportArgs;
            _model = new Model();
        }

        /// <summary>
        /// Returns true when the progress bar reports cancellation. Init always runs first. The 3D
        /// pass runs only if model3d is set. The sheet pass is skipped when sheets is not requested
        /// or the 3D pass returned true. After the sheets, the method waits for preview generation
        /// before it reads the cancel flag.
        /// </summary>
        public static bool DoExport(vim.ExportArgs exportArgs, ProgressBar exportProgress)
        {
            ExportProgress = exportProgress;
            ReferenceModels = new List<ReferenceModel>();
            var exp = new Export(exportArgs);

            exp.Init();
           
            var cancelled = false;
            if (exportArgs.export_params.model3d)
            {
                cancelled = exp.ExportModel();
            }

            if (!exportArgs.export_params.sheets || cancelled)
            {
                return exportProgress.isCanceled;
            }

            // Reuses the VSHEETS that the model pass stored in planesExp; a new one is made when
            // the model pass did not run or left another type there.
            var vsheets = Project.planesExp as VSHEETS ?? new VSHEETS(Project);
            var teklaSheets = new Sheets(vsheets, CurrentScenePart.BindData);
            // The sheet export runs on its own thread, but WaitOne blocks this thread until the
            // worker has stored the result in planesExp and signalled, so DoExport stays
            // synchronous.
            using (ManualResetEvent syncEvent = new ManualResetEvent(false))
            {
                Thread t = new Thread(() =>
                {
                    vsheets = teklaSheets.Export(exportArgs.export_params, exportArgs.export_params.model3d);
                    Project.planesExp = vsheets;
                    syncEvent.Set();
                });
                t.Start();
                syncEvent.WaitOne();
            }

            MarkersApp.Instance.Previews_WaitUntilFinished(ExportProgress);
            return exportProgress.isCanceled;
        }

        /// <summary>
        /// Must run before any export step. The order matters: _nodesEntities is assigned by the
        /// OpenProject callback, and the scene part's attribute callback then uses it for each node
        /// it exports.
        /// </summary>
        void Init()
        {
            var scene = new SceneDesc();

            if (_model == null)
                _model = new Model();

            var mInfo = _model.GetInfo();
            var ctx = new Project.ExportContext()
            {
                AuthoringToolName   = TeklaStructuresInfo.GetCurrentProgramVersion(),
                CadModelFilePath    = mInfo.ModelPath,
                CadModelName        = Path.GetFileNameWithoutExtension(mInfo.ModelName),
                ExportArgs          = ExportArgs,
                SceneDesc           = scene.data,
                SiteLocation        = Utils.GetSiteLocation(_model)
            };

            ExportSettings = Utils.ExportSettings.Create();
            TeklaEntityExport.InitUserPropsArray();

            Project = Project.OpenProject(ctx, storage => _nodesEntities = TeklaEntityExport.Create(storage));

            // The scene data path is the hash of the model name in decimal text, so the same model
            // name always yields the same path.
            var sceneDataPath = vim.Hash.Long(mInfo.ModelName, 0).ToString();
            // CurrentScenePart has not been replaced yet, so the parent node passed here is that
            // of the scene part from an earlier run in the same process, or null on the first run.
            var scenePart = Project.CreateScenePart(sceneDataPath, mInfo.ModelPath, CurrentScenePart?.Node, vim.Transform_d.CreateIdentity(), Path.GetFileNameWithoutExtension(mInfo.ModelName), null,
                nodeId => _nodesEntities.ExportEntityAttributes(nodeId, _model));

            SceneUniqueId = (long)scenePart.node.unique_id;
            SceneName = ctx.CadModelName;

            // From here on, GetScene and the static export helpers work on this new scene part.
            CurrentScenePart = new TeklaScene(scenePart);

            EvvirelSceneUniqueId = vim.Hash.Long(_model.GetProjectInfo().GUID, 0);

            // The available positionings are the project base point when one exists, then an
            // identity Origin entry. Custom positionings follow, one per base point, and
            // DoneEntity is called after both lists are saved.
            Project.nodesEntities.SavePositioningsToDb(Utils.GetAvailablePositionings());
            Project.nodesEntities.SaveCustomPositioningsToDb(Utils.GetCustomPositionings());
            Project.nodesEntities.DoneEntity();
        }

        public static TeklaScene GetScene()
        {
            return CurrentScenePart;
        }

        public static List<ReferenceModel> GetReferenceModels()
        {
            return ReferenceModels;
        }

        /// <summary>
        /// Finishes the current scene and closes the project, and returns the first failure seen.
        /// With no scene it returns a CloseProject result and does not close the project. If the
        /// scene close fails or throws, the project close is done as a cancel. The project close
        /// result replaces the collected result only when everything before it succeeded. For
        /// example, a good scene close followed by a failed project close returns the project's
        /// failure.
        /// </summary>
        public static ResultInfo Close(bool isCancel)
        {
            var log_prefix = isCancel ? "Project.Cleanup" : "Project.Close";
            using (new ralveto.Utils.LogStopwatch(log_prefix))
            {
                var project_closed = new ResultInfo(Result.CloseProject);
                var collected_result = project_closed;


                var scene = GetScene();
                if (scene == null)
                    return project_closed;

                collected_result = new ResultInfo(Result.Ok);
                // Done is called on the scene before Close.
                scene.Done();

                try
                {
                    var scene_closed = scene.Close(isCancel);
                    if (scene_closed.IsOk)
                        collected_result = ResultInfo.Ok;
                    else
                    {
                        collected_result = scene_closed;
                        isCancel = true;
                    }
                }
                catch (Exception ex)
                {
                    collected_result = new ResultInfo(Result.UnknownError, ex.Message);
                    isCancel = true;
                }

                // send commit information to progressbar
                Project.OnProgress += ExportProgress.updateCommitSceneMsg;
                ExportProgress.SetInfo(Resources.CommittingScenes);
                project_closed = Project.Close(isCancel, ExportArgs.export_params.model3d);
                if (collected_result.IsOk && !project_closed.IsOk)
                    collected_result = project_closed;
                // The handler is detached after the close, so repeated Close calls do not leave
                // extra subscriptions on the project.
                Project.OnProgress -= ExportProgress.updateCommitSceneMsg;
                return collected_result;
            }
        }

        /// <summary>
        /// Exports the 3D content of the view named in the export parameters. It sets the
        /// representation, writes view points into planesExp and exports phases before collecting
        /// objects. It returns true when an export step reports a stop, and otherwise returns the
        /// progress bar's cancel state after the preview is written.
        /// </summary>
        private bool ExportModel()
        {
            ViewPoints.SetRepresentation(ExportArgs.export_params.view);
            var currentView = ViewPoints.GetView(ExportArgs.export_params.view);

            var vsheets = ViewPoints.ExportViewPoints(ExportArgs.export_params.view, EvvirelSceneUniqueId, Project, ExportArgs.export_params.views, currentView);
            Project.planesExp = vsheets;

            Phases.ExportPhases(_model);

            var selector = new Tekla.Structures.Model.UI.ModelObjectSelector();
            var objEnum = selector.GetSelectedObjects();
            // The current selection is used only when only_selected is set and something is
            // selected; otherwise every object inside the view's work area bounding box is taken.
            if (objEnum.GetSize() == 0 || !ExportArgs.only_selected)
                objEnum = selector.GetObjectsByBoundingBox(currentView.WorkArea.MinPoint, currentView.WorkArea.MaxPoint, currentView);

            var teklaTeklaElementCount = objEnum.GetSize();

            var model = new Model();

            // Every assembly in the model is walked, not only those in the view, and the progress
            // maximum for this phase is the assembly count.
            var allAssemblies = model.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.ASSEMBLY);

            MarkersApp.exportProgress.Value = 0;
            MarkersApp.exportProgress.Maximum = allAssemblies.GetSize();

            ExportProgress.Begin("Creating a hierarchy");

            objEnum.SelectInstances = true;
            var hierarchyObjs = new Dictionary<string, HierarchyObj>();
            var sortedObjects = new Dictionary<Type, List<ModelObject>>();
            var idsInModel = new HashSet<int>();
            // Only the ids are kept; HierarchyObj and SortObjectsByType use this set to limit
            // their work to objects in the view or selection.
            while (objEnum.MoveNext())
            {
                ModelObject obj;
                if ((obj = objEnum.Current) == null) continue;
                idsInModel.Add(obj.Identifier.ID);
            }

            while (allAssemblies.MoveNext())
            {
                if (MarkersApp.exportProgress.PerformStep("Creating assemblies hierarchy"))
                    return ExportProgress.isCanceled;

                var assembly = allAssemblies.Current as Assembly;
                // Assemblies with the same prefix and start number share one HierarchyObj; prefix
                // "B" with start number 1 gives the key "B1".
                var key = assembly.AssemblyNumber.Prefix + assembly.AssemblyNumber.StartNumber;
                if (!hierarchyObjs.TryGetValue(key, out var value))
                    hierarchyObjs.Add(key, new HierarchyObj(assembly, idsInModel));
                else value.Add(assembly, idsInModel);
            }

            MarkersApp.exportProgress.Value = 0;
            // With sheets enabled the maximum gets 20% headroom, rounded up: 100 elements give
            // 120, 0 gives 0.
            MarkersApp.exportProgress.Maximum = ExportArgs.export_params.sheets ? (int)Math.Ceiling(teklaTeklaElementCount * 1.2) : teklaTeklaElementCount;

            ExportProgress.Begin("Start export");

            // Assembly members go first, then all collected objects by type; if either helper
            // returns true, the pass stops and returns the cancel value that helper reported.
            SortObjectsByType(idsInModel, sortedObjects);
            if (ExportAssemblies(hierarchyObjs, out var exportIsCanceled))
                return exportIsCanceled;
            if (ExportSortedObjects(sortedObjects, objEnum, out var exportModelIsCanceled))
                return exportModelIsCanceled;

            // Every ReferenceModel in the model is added here, whether or not it lies in the view.
            objEnum = _model.GetModelObjectSelector().GetAllObjectsWithType(new Type[] { typeof(ReferenceModel) });
            foreach (var item in objEnum)
            {
                ReferenceModels.Add((ReferenceModel)item);
            }

            if (ExportArgs.export_params.grids)
            {
                _grids = new vim.GridDefCollection() { grids = new List<vim.GridDef>() };

                var levels = new List<vim.LevelDef>();
                var types = new Type[] { typeof(GridPlane) };
                objEnum = _model.GetModelObjectSelector().GetAllObjectsWithType(types);
                var levelCounter = 0;
                var scale = SceneDesc.GetScale();
                while (objEnum.MoveNext())
                {
                    var plane = objEnum.Current as GridPlane;
                    // The plane normal is the normalized cross product of the plane's X and Y
                    // axes.
                    Vector planeNormal = plane.Plane.AxisX.Cross(plane.Plane.AxisY).GetNormal();

                    // A plane counts as a level when the Z of its unit normal is within 0.1 of ±1;
                    // a Z of 0.95 passes, 0.85 does not.
                    if (1 - System.Math.Abs(planeNormal.Z) < 0.1)
                    {
                        levelCounter++;
                        // Unlabelled levels are numbered by how many horizontal planes have been
                        // seen so far, for example "Level 3".
                        string levName = !string.IsNullOrEmpty(plane.Label) ? plane.Label : "Level " + levelCounter;
                        // The elevation is the plane origin's Z divided by the scene scale.
                        levels.Add(new vim.LevelDef() { id = levName, name = levName, elevation = (float)(plane.Plane.Origin.Z / scale) });
                        _grids = Grids.GridsExport(plane, _grids);
                    }
                }

                // Levels are stored only when at least one grid definition was produced.
                if (_grids.grids.Count > 0)
                {
                    var levs = new vim.LevelDefCollection() { levels = levels };
                    GetScene()._entityExport.StoreLevels(GetScene().DisplayName, levs, _grids);
                }
            }

            MakePreview(_model);
            return ExportProgress.isCanceled;
        }

        /// <summary>
        /// Writes one entity per non-empty hierarchy group, named from the key and the first
        /// assembly's name. Inside it, a nested entity is written for each assembly group that has
        /// members. Each object is a reinforcement, a part or a bolt array, and is added to the
        /// scene after one progress step. Objects of any other type are skipped. When a progress
        /// step asks to stop, it returns true and puts the cancel state in exportModel; otherwise
        /// it returns false.
        /// </summary>
        static bool ExportAssemblies(Dictionary<string, HierarchyObj> assemblies, out bool exportModel)
        {
            exportModel = false;
            foreach (var item in assemblies.Where(pair => !pair.Value.IsEmpty()))
            {
                var scene = GetScene();
                scene._entityExport.StartEntity(item.Key + "- " + item.Value.Assemblies.Keys.ElementAt(0).Name);
                scene.Push();
                foreach (var assemblyItem in item.Value.GetAssemblies().Where(kap => kap.Value.Count > 0))
                {
                    scene._entityExport.StartEntity(assemblyItem.Key);
                    scene.Push();
                    foreach (var teklaAssemblyElement in assemblyItem.Value)
                    {
                        // Null entries are skipped without taking a progress step.
                        if (teklaAssemblyElement == null)
                            continue;

                        switch (teklaAssemblyElement)
                        {
                            case Reinforcement reinforcement:
                                if (ExportProgress.PerformStep("Export of " + reinforcement.Name))
                                {
                                    exportModel = ExportProgress.isCanceled;
                                    return true;
                                }

                                Log.Write("Reinforcement: {0}", reinforcement.Name);
                                CurrentScenePart.AddReinforcement(reinforcement);
                                break;
                            case Part part:
                                if (MarkersApp.exportProgress.PerformStep("Export of " + part.Name))
                                {
                                    exportModel = ExportProgress.isCanceled;
                                    return true;
                                }

                                Log.Write("Part: {0}", part.Name);
                                CurrentScenePart.AddPart(part);
                                break;
                            case BoltArray boltArray:
                                Log.Write("BoltArray: {0}", boltArray.Identifier);

                                if (MarkersApp.exportProgress.PerformStep("Export of Bolt Array"))
                                {
                                    exportModel = ExportProgress.isCanceled;
                                    return true;
                                }

                                CurrentScenePart.AddBoltArray(boltArray);
                                break;
                        }
                    }
                    scene._entityExport.DoneEntity();
                }

                scene._entityExport.DoneEntity();
            }

            return false;
        }

        /// <summary>
        /// Writes one entity per runtime type, named from the Type. Cancellation is checked before
        /// each object, and each reinforcement, part and bolt array takes one progress step before
        /// it is added. Reference models are only listed, and only when visible; continue moves on
        /// to the next object. Returns true when cancelled or stopped, otherwise false.
        /// </summary>
        static bool ExportSortedObjects(Dictionary<Type, List<ModelObject>> sortedObjects, ModelObjectEnumerator objectEnum, out bool exportIsCanceled)
        {
            exportIsCanceled = false;
            foreach (var item in sortedObjects)
            {
                GetScene()._entityExport.StartEntity(item.Key);
                GetScene().Push();
                foreach (var modelObject in item.Value)
                {
                    if (ExportProgress.isCanceled)
                    {
                        exportIsCanceled = true;
                        return true;
                    }

                    Log.Write("Export for {0} started, guid: {1}", modelObject.GetType().ToString(), modelObject.Identifier.GUID.ToString());

                    if (objectEnum.Current is ReferenceModel referenceModel)
                    {
                        ReferenceModels.Add(referenceModel);
                    }

                    switch (modelObject)
                    {
                        case ReferenceModel refModel:
                            if (refModel.Visibility != ReferenceModel.VisibilityEnum.VISIBLE) continue;
                            ReferenceModels.Add(refModel);
                            break;

                        case Reinforcement reinforcement:
                            if (ExportProgress.PerformStep("Export of " + reinforcement.Name))
                            {
                                exportIsCanceled = ExportProgress.isCanceled;
                                return true;
                            }

                            var rein = reinforcement as Reinforcement;
                            Log.Write("Reinforcement: {0}", rein.Name);
                            CurrentScenePart.AddReinforcement(rein);
                            break;

                        case Part part:
                            if (MarkersApp.exportProgress.PerformStep("Export of " + part.Name))
                            {
                                exportIsCanceled = ExportProgress.isCanceled;
                                return true;
                            }

                            var p = part;
                            Log.Write("Part: {0}", p.Name);
                            CurrentScenePart.AddPart(p);
                            break;

                        case BoltArray boltArray:
                            Log.Write("BoltArray: {0}", boltArray.Identifier);
                            if (MarkersApp.exportProgress.PerformStep("Export of Bolt Array"))
                            {
                                exportIsCanceled = ExportProgress.isCanceled;
                                return true;
                            }
                            CurrentScenePart.AddBoltArray(boltArray);
                            break;
                    }
                }
                GetScene()._entityExport.DoneEntity();
            }

            return false;
        }

        /// <summary>
        /// Resolves each id to a model object, drops ids that no longer resolve, and appends each
        /// object to the list for its runtime type. Parts also bring their bolts into the lists of
        /// the bolts' own types. An exception while reading a part's bolts is logged, and the part
        /// itself stays in the dictionary.
        /// </summary>
        private void SortObjectsByType(IEnumerable<int> idsInModel
            , IDictionary<Type, List<ModelObject>> sortedObjects)
        {
            foreach (var modelObj in idsInModel.Select(id => _model.SelectModelObject(new Identifier(id)))
            .Where(mo => mo != null))
            {
                if (sortedObjects.TryGetValue(modelObj.GetType(), out var list))
                    list.Add(modelObj);
                else sortedObjects.Add(modelObj.GetType(), new List<ModelObject> { modelObj });

                if (!(modelObj is Part part))
                    continue;

                try
                {
                    var bolts = part.GetBolts();
                    while (bolts.MoveNext())
                    {
                        if (bolts.Current == null)
                            continue;

                        if (sortedObjects.TryGetValue(bolts.Current.GetType(), out list))
                            list.Add(bolts.Current);
                        else
                            sortedObjects.Add(bolts.Current.GetType(), new List<ModelObject> { bolts.Current });
                    }
                }
                catch (Exception e)
                {
                    Log.Write("During sorting by TYPE of object exception occured: {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// Uses thumbnail.jpg from the model folder if it exists, otherwise thumbnail.png; if
        /// neither exists, nothing is written. The image is scaled to 694×461, re-encoded as JPEG
        /// in memory and passed to Project.WritePreview. Any exception is logged and not rethrown.
        /// </summary>
        static void MakePreview(Model model)
        {
            try
            {
                if (model == null)
                    return;

                var mInfo = model.GetInfo();

                var idx = Path.Combine(mInfo.ModelPath, "thumbnail.jpg");
                var idxpng = Path.Combine(mInfo.ModelPath, "thumbnail.png");

                if (!File.Exists(idx) && !File.Exists(idxpng))
                {
                    return;
                }

                Bitmap bmp = new Bitmap(Image.FromFile(File.Exists(idx) ? idx : idxpng), 694, 461);
                using (MemoryStream mstream = new MemoryStream())
                {
                    bmp.Save(mstream, ImageFormat.Jpeg);
                    Project.WritePreview(mstream);
                }
            }
            catch (Exception ex)
            {
                SLog.Write("On MakePreview exception: {0}", ex.ToString());
            }
        }
    }

    /// <summary>
    /// Grid definition that carries an origin vector next to the name held by the base type.
    /// </summary>
    class vimGrid : vimexp.GridDef
    {
        public Vector origin { get; set; }

        public vimGrid(string _name, Vector _origin)
        {
            name = _name;
            origin = _origin;
        }
    }
}
