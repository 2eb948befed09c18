using System;
using System.IO;
using amazon.lib;
using vim;
using vimexp;
using Loc = LocResources.Resources;

namespace Evvirel
{
    /// <summary>
    /// One export session: Init opens the project and its scene part that the native stream fills
    /// (CurrentScenePart), Close commits them and answers the service through the progress bar.
    /// The document's name and path are static: the host sets them (OnDocumentChanged) between exports.
    /// </summary>
    public class Export
    {
        public static VWScene CurrentScenePart { get; private set; }
        public static string m_scene_name = "Untitled";
        public static string m_file_path = "";

        public Project project;
        private readonly ExportArgs exportArgs;
        private readonly ProgressBar pb;
        private VWEntityExport nodesEntities;

        public Export(ExportArgs export_args, ProgressBar progressBar)
        {
            exportArgs = export_args;
            pb = progressBar;
        }

        /// <summary>
        /// A project that can't be opened ends the export with an error answer, and throws so that
        /// the host is not asked to stream.
        /// </summary>
        public void Init()
        {
            string name = Path.GetFileNameWithoutExtension(m_scene_name);
            var context = new Project.ExportContext
            {
                AuthoringToolName = "Vectorworks",
                CadModelFilePath = m_file_path,
                CadModelName = name,
                ExportArgs = exportArgs,
                SceneDesc = new SceneDesc().data,
                SiteLocation = Utils.GetProjectLocation()
            };
            project = Project.OpenProject(context, storage => nodesEntities = VWEntityExport.Create(storage));
            if (project == null)
            {
                var res = new ResultInfo(Result.Error, "The project can't be opened for export");
                pb.End(res);
                throw new InvalidOperationException(res.info);
            }

            CurrentScenePart = new VWScene(project.CreateScenePart(
                Hash.Long(m_file_path + name).ToString(), m_file_path, null, Transform_d.CreateIdentity(), name, null,
                item_id => nodesEntities.ExportEntityAttributes(item_id, new VW_Project(m_file_path))));
            project.nodesEntities.DoneEntity();
        }

        public void Close(bool isCancel)
        {
            var scene = CurrentScenePart;
            scene.Done();
            ResultInfo res;
            try
            {
                res = scene.Close(isCancel);
            }
            catch (Exception ex)
            {
                res = new ResultInfo(Result.ExceptionFail, ex.Message);
                // Nothing half written is committed.
                isCancel = true;
            }

            project.OnProgress += pb.updateCommitSceneMsg;
            pb.SetInfo(Loc.CommittingScenes);
            var res1 = project.Close(isCancel, exportArgs.export_params.model3d, pb.ProgressAsync);
            if (res.IsOk && !res1.IsOk)
                res = res1;
            project.OnProgress -= pb.updateCommitSceneMsg;
            pb.End(res);
        }
    }
}
