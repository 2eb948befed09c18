/*
 * Runs an IFC model import into a project. DoExport creates a runner, Init opens the project and
 * one scene part for the model file, the scene exports its content, and CreateViewPoint adds a
 * home view fitted to the scene bounds. Close runs afterwards in every case, finishing the scene
 * and committing or cleaning up the project depending on cancellation or failure. The current
 * scene, model and progress bar live in static members, which is how grid parsing reaches the
 * scene through GetScene during an export.
 */
using System;
using amazon.lib;
using System.IO;
using Evvirel;
using vim;
using vimexp;
using ralveto;
using static ralveto.Utils;
using Project = vimexp.Project;
using Vector3d = vim.Vector3d;

namespace ImportIFC
{
    class Export
    {
        /// <summary>
        /// Set by Init and read through GetScene. It stays null if Init fails before the scene is
        /// created, and Close then reports Interrupted.
        /// </summary>
        private static Scene CurrentScenePart { get; set; }
        ExportArgs exportArgs;
        private static IFCModel m_model;
        Project m_project;
        IFCEntityExport nodes_entities;
        public static ProgressBar exportProgress;
        private Export(ExportArgs axport_args, IFCModel model)
        {
            exportArgs = axport_args;
            m_model = model;
        }

        public static Scene GetScene()
        {
            return CurrentScenePart;
        }

        public static IFCModel GetIfcMOdel()
        {
            return m_model;
        }
        /// <summary>
        /// The previous scene's node is taken before clearing so that the new scene part is created
        /// relative to it. Each node created in the scene gets its entity attributes written
        /// through nodes_entities, which the OpenProject callback builds from the project storage.
        /// </summary>
        void Init()
        {
            var previousNode = CurrentScenePart?.Node;
            CurrentScenePart = null;
            IFCSceneDesc _sceneDesc = new IFCSceneDesc(m_model);
            Project.ExportContext export_context = new Project.ExportContext
            {
                AuthoringToolName = "IFC Import",
                CadModelFilePath = m_model.FilePath,
                CadModelName = Path.GetFileName(m_model.FilePath),
                ExportArgs = exportArgs,
                SceneDesc = _sceneDesc.data,
                SiteLocation = new SiteLocation()
                {
                    Longitude = 0,
                    Latitude = 0,
                    Elevation = 0,
                    Angle = 0
                }
            };

            m_project = Project.OpenProject(export_context, storage =>
                nodes_entities = IFCEntityExport.Create(storage)
            );

            // The id is a hash of the file name, so the same file name yields the same id.
            var instance_id = Hash.Long(export_context.CadModelName).ToString();

            CurrentScenePart = new Scene(m_project.CreateScenePart(instance_id, export_context.CadModelName, previousNode,
                Transform_d.CreateIdentity(), export_context.CadModelName, null, nodeId =>
            {
                nodes_entities.ExportEntityAttributes(nodeId, m_model);
            }), m_model);

            // Positionings are computed in the scene's unit scale and stored before entity export
            // is marked done.
            m_project.nodesEntities.SavePositioningsToDb(m_model.GetAvailablePositionings(CurrentScenePart.SceneDesc.GetUnitScale()));
            m_project.nodesEntities.DoneEntity();
        }

        /// <summary>
        /// Rotation matrix for an angle in radians about a unit-length axis (x, y, z). For axis (0,
        /// 0, 1) and angle π/2: cos is 0 and sin is 1, so BasisX = (0, -1, 0), BasisY = (1, 0, 0)
        /// and BasisZ = (0, 0, 1).
        /// </summary>
        public static Transform_d FromAxisAngle(double x, double y, double z, double angle)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double sinX = 1 - cos;

            double xy = x * y * sinX;
            double xz = x * z * sinX;
            double yz = y * z * sinX;

            double x_sin = x * sin;
            double y_sin = y * sin;
            double z_sin = z * sin;

            Transform_d new_transform = new Transform_d
            {
                BasisX = new Vector3d { x = (x * x) * sinX + cos, y = xy - z_sin, z = xz + y_sin },
                BasisY = new Vector3d { x = xy + z_sin, y = (y * y) * sinX + cos, z = yz - x_sin },
                BasisZ = new Vector3d { x = xz - y_sin, y = yz + x_sin, z = (z * z) * sinX + cos }
            };
            return new_transform;
        }

        /// <summary>
        /// The result is Interrupted when no scene exists, otherwise the scene's result. The
        /// project's result is used only when the scene succeeded. An exception from the scene
        /// close becomes FatalError and forces the project to close as cancelled.
        /// </summary>
        ResultInfo Close()
        {
            bool cancel = exportProgress.isCanceled;
            using (new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close", null, true, true))
            {
                ResultInfo result = new ResultInfo(Result.Interrupted);
                if (CurrentScenePart == null) return result;
                result = new ResultInfo(Result.UnknownError);
                CurrentScenePart.Done();
                try
                {
                    ResultInfo sceneResult = CurrentScenePart.Close(cancel);
                    if (sceneResult.IsOk) result = ResultInfo.Ok;
                }
                catch (Exception e)
                {
                    result = new ResultInfo(Result.FatalError, e.Message);
                    cancel = true;
                }
                // The progress handler is attached only for the project commit.
                m_project.OnProgress += exportProgress.updateCommitSceneMsg;
                exportProgress.SetInfo(LocResources.Resources.CommittingScenes);
                var projectResult = m_project.Close(cancel, exportArgs.export_params.model3d);
                if (result.IsOk && !projectResult.IsOk) result = projectResult;
                m_project.OnProgress -= exportProgress.updateCommitSceneMsg;
                return result;
            }
        }
        /// <summary>
        /// Returns FatalError with the exception if Init, the scene export or the view creation
        /// throws; otherwise it returns Close's result.
        /// </summary>
        public static ResultInfo DoExport(ExportArgs export_args, ProgressBar _exportProgress, IFCModel model)
        {
            ResultInfo result = new ResultInfo(Result.Interrupted);
            bool failed = false;
            exportProgress = _exportProgress;
            using (new LogStopwatch("DoExport", null, false, false))
            {
                Export runner = new Export(export_args, model);
                try
                {
                    runner.Init();
                    new VSHEETS(runner.m_project);
                    CurrentScenePart.ExportModel(_exportProgress);

                    // The return value is fixed before the finally block runs, so a cancelled
                    // export reports Interrupted even though Close still executes.
                    if (exportProgress.isCanceled) { return result; }
                    runner.CreateViewPoint();
                }
                catch (Exception e)
                {
                    result = new ResultInfo(Result.FatalError, e.Message, e);
                    failed = true;
                    Log.Write("Exception occured during the export: {0}", e.ToString());
                }
                finally
                {
                    ResultInfo closeResult = runner.Close();
                    if (!failed) result = closeResult;
                }
            }
            return result;
        }

        /// <summary>
        /// Adds a home view point framed on the scene's bounding box and bound to the scene, then
        /// installs a new VSHEETS holding it as the project's planesExp.
        /// </summary>
        public void CreateViewPoint()
        {
            VSHEETS sheetsEn = new VSHEETS(m_project);
            SViewPoint5Import home = new SViewPoint5Import();
            home.guid = "home view point";
            home.name = "current view";
            home.camera = vimexp.Utils.CameraTransformFromSceneBox(CurrentScenePart.bbox, CurrentScenePart.SceneDesc.GetUnitScale());
            home.owningSourceId = CurrentScenePart.DisplayName;

            sheetsEn.Viewpoints5.homeGuid = home.guid;
            ((SViewPoint5)home).SetBindingData(CurrentScenePart.BindData);
            sheetsEn.Add(home);
            m_project.planesExp = sheetsEn;

        }
    }
}
