using System;
using System.IO;
using amazon.lib;
using ralveto.db;
using vim;
using vimexp;

namespace MellaLor
{
    /// <summary>
    /// Loads one OBJ file or point cloud into the project named by the export arguments: opens the
    /// project and one scene part named after the file, fills it through Scene (OBJ), ImportLAS or
    /// ImportRCP, adds the home viewpoint, then closes the scene and the project.
    /// </summary>
    public static class ImportOBJ
    {
        /// <summary>
        /// Entity export of the imported file: the scene part's entity gets the file name and path.
        /// </summary>
        public class ImportEntityExport : EntityExport
        {
            public ImportEntityExport(EntityStorage storage) : base(storage)
            {
            }

            internal void ExportDocAttributes(int item_id, string docPathName)
            {
                storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, Path.GetFileName(docPathName));
                storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, docPathName);
            }
        }

        public static ResultInfo LoadOBJ(vim.ExportArgs exportArgs, string path, Evvirel.ProgressBar pb)
        {
            if (!File.Exists(path))
                return new ResultInfo(Result.ScenefileNotFound, "Scene file doesn't exist : " + path);

            string name = Path.GetFileName(path);
            int pointCloudType = ralveto.Utils.PointCloud.GetType(path);
            // OBJ and point clouds carry no units: they are read as metres.
            SceneDesc sceneDesc = new SceneDesc((int)vimexp.Units.METERS);
            double unitScale = sceneDesc.GetUnitScale();
            ralveto.Utils.SetUnitScale(unitScale);

            ImportEntityExport nodesEntities = null;
            vimexp.Project project = vimexp.Project.OpenProject(new vimexp.Project.ExportContext
            {
                AuthoringToolName = "OBJ Import",
                CadModelFilePath = path,
                CadModelName = name,
                ExportArgs = exportArgs,
                SceneDesc = sceneDesc.data,
            }, storage => nodesEntities = new ImportEntityExport(storage));
            if (project == null)
                return new ResultInfo(Result.Failed, "OBJ import: can't open the project");

            Scene scene = null;
            ResultInfo result;
            using (var sw = new ralveto.Utils.LogStopwatch("Loading OBJ"))
            {
                try
                {
                    ulong sceneHash = Hash.Long(name);
                    var part = project.CreateScenePart(sceneHash.ToString(), path, null, Transform_d.CreateIdentity(), name, null,
                        entityId => nodesEntities.ExportDocAttributes(entityId, path));
                    // Closes the scene part's entity before the file's nodes are added.
                    project.nodesEntities.DoneEntity();
                    scene = new Scene(path, part, sceneDesc);

                    if (pointCloudType == 2)
                    {
                        result = ImportLAS.Load(path, scene, pb);
                    }
                    else if (pointCloudType == 1)
                    {
                        result = ImportRCP.Load(path, scene, pb);
                        if (result.IsOk)
                            ImportRCP.ExtractPreview(project, path, Path.Combine(Path.GetTempPath(), "ImportOBJ_" + sceneHash));
                    }
                    else
                    {
                        result = scene.Parse(pb, exportArgs.export_params.render_appearance);
                    }

                    if (result.IsOk)
                        ViewPoint.CreateViewPoint(project, scene, scene.SceneId, sceneHash, unitScale);
                }
                catch (Exception e)
                {
                    sw.ExceptionWasThrown = true;
                    Log.WriteError("LoadOBJ", e);
                    result = ResultInfo.FromException(e, "OBJ import");
                }

                // A failed import closes both as cancelled; a close error is reported only when
                // the import itself succeeded.
                bool cancel = !result.IsOk || pb.isCanceled;
                if (scene != null)
                {
                    var res = scene.Close(cancel);
                    if (result.IsOk && !res.IsOk) result = res;
                }
                var res_prj = project.Close(cancel, exportArgs.export_params.model3d);
                if (result.IsOk && !res_prj.IsOk) result = res_prj;
                sw.ExtInfo = result.ToString();
            }
            return result;
        }
    }
}
