/*
 * Sets up one output project and scene part for a single RVM file, and keeps that scene in a
 * static property shared with the mesh and loader code. The constructor opens the project, creates
 * the scene part with file-level attributes, and wraps it in a Scene. Close makes sure a view
 * exists, finalises the scene and returns the project's result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using amazon.lib;
using InventorUtils;
using LitJson;
using Evvirel;
using vimexp;
using Path = System.IO.Path;
using Vector3 = vim.Vector3;

namespace ImportRVM
{
    public partial class Export : IProgressBarHolder
    {
        private Scene vimexpScene;
        private static Rules m_renameRules;
        private bool _is_view_set = false;
        private bool _sce_node_not_created = true;

        public static Rules RenameRules
        {
            get => m_renameRules;
            set => m_renameRules = value;
        }

        public static Scene CurrentScenePart
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the innermost open group. With none open the pair is default, so its Key is
        /// null, which RVMEntityExport checks for.
        /// </summary>
        public static KeyValuePair<string, JsonData> GetLastGroupData()
        {
            if (Scene.group_stack.Count > 0)
                return Scene.group_stack.Peek();
            return new KeyValuePair<string, JsonData>();
        }

        public Export(vim.ExportArgs exportArgs, string file, JsonData file_info, JsonData model_info,
            Evvirel.ProgressBar sceneLoadProgress)
        {
            exportProgress = sceneLoadProgress;
            InitVimExportData(exportArgs, file, file_info, model_info);
        }

        /// <summary>
        /// Aims the camera at the current scene's bounding box. Up lies along +Y, scaled by the Y
        /// extent. The view direction is the reverse of a unit side vector built from products of
        /// the extents.
        /// </summary>
        public void CreateViewPoint()
        {
            double 
              x = CurrentScenePart.bbox.maxPt.x - CurrentScenePart.bbox.minPt.x,
              y = CurrentScenePart.bbox.maxPt.y - CurrentScenePart.bbox.minPt.y,
              z = CurrentScenePart.bbox.maxPt.z - CurrentScenePart.bbox.minPt.z;

            vim.Vector3 up_vec = new vim.Vector3();
            up_vec.x = 0;
            up_vec.y = (float)y;
            up_vec.z = 0;

            vim.Vector3 side_vec = new vim.Vector3();
            // Example: extents x=2, y=1, z=4 give (-4, -8, 2) with length sqrt(84) ≈ 9.17, so side
            // ≈ (-0.44, -0.87, 0.22). If two extents are zero, all three products are zero and the
            // components become NaN.
            double sx = -y * z,
              sy = -x * z,
              sz = x * y;
            side_vec.x = (float)(sx / Math.Sqrt(sx * sx + sy * sy + sz * sz));
            side_vec.y = (float)(sy / Math.Sqrt(sx * sx + sy * sy + sz * sz));
            side_vec.z = (float)(sz / Math.Sqrt(sx * sx + sy * sy + sz * sz));

            vim.Vector3 camPos = new vim.Vector3();
            // The camera sits off the max corner, moved along the side vector by the matching
            // extent in X and Z; its Y is (2·maxY − minY) / 2.
            camPos.x = (float)(CurrentScenePart.bbox.maxPt.x + side_vec.x * x);
            camPos.y = (float)((CurrentScenePart.bbox.maxPt.y + CurrentScenePart.bbox.maxPt.y -
              CurrentScenePart.bbox.minPt.y) / 2);
            camPos.z = (float)(CurrentScenePart.bbox.maxPt.z + side_vec.z * z);

            vim.Vector3 camDir = new vim.Vector3
            {
                x = -side_vec.x,
                y = -side_vec.y,
                z = -side_vec.z
            };

            var view = CurrentScenePart.SceneDesc.data;
            view.cam_pos = camPos;
            view.cam_up = up_vec;
            view.cam_dir = camDir;
            // The flag stops Close from recomputing the view after RVMLoader has already called
            // this.
            _is_view_set = true;
        }

        private class VecComparer : IEqualityComparer<Vector3>
        {
            public bool Equals(Vector3 a, Vector3 b)
            {
                return a.x == b.x && a.y == b.y && a.z == b.z;
            }

            /// <summary>
            /// Sums the truncated components, so equal vectors hash equally; (1.2, 2.7, 3.9) gives
            /// 1 + 2 + 3 = 6.
            /// </summary>
            public int GetHashCode(Vector3 x)
            {
                int code = 0;
                unchecked
                {
                    code += (int)x.x;
                    code += (int)x.y;
                    code += (int)x.z;
                }

                return code;
            }
        }

        public void OnCancel()
        {
            logging.Info(m_files[0], "Canceled", (float)exportProgress.Percentage());
            exportProgress.Stop();
        }

        private string outpath;
        private vimexp.Project project;
        private string outPath;
        private vim.ExportArgs m_exportArgs;
        private List<string> m_files;
        public Evvirel.ProgressBar exportProgress { get; set; }
        private readonly Stopwatch m_stopwatch = new Stopwatch();

        private void InitVimExportData(vim.ExportArgs exportArgs, string file, JsonData file_info, JsonData model_info)
        {
            // The scene name is the last underscore part of the file name before its first dot:
            // "plant_area_B12.rvm" gives "B12".
            var splitedName = Path.GetFileName(file).Split('.')[0].Split('_');
            var scene_name = splitedName[splitedName.Length - 1];
            outpath = file;

            RVMEntityExport nodesEntities = null;
            // The storage callback keeps the RVMEntityExport it creates in nodesEntities, which
            // the scene-part callback below uses to write the file's attributes.
            project = vimexp.Project.OpenProject(new vimexp.Project.ExportContext
                {
                    AuthoringToolName = "RVM Import",
                    CadModelFilePath = file,
                    CadModelName = Path.GetFileName(file),
                    ExportArgs = exportArgs,
                    SceneDesc = new SceneDesc().data,
                },
                storage => nodesEntities = RVMEntityExport.Create(storage));
            var scene_desc = project.CreateScenePart(vim.Hash.Long(file).ToString(), file, null, vim.Transform_d.CreateIdentity(), scene_name, null,
                node_id => nodesEntities.ExportEntityAttributes(node_id, file_info, model_info, file));
            // Closes the document entity opened by CreateScenePart before the groups are pushed.
            project.nodesEntities.DoneEntity();
            vimexpScene = new Scene(scene_desc, exportProgress);
            CurrentScenePart = vimexpScene;
        }

        public ResultInfo Close()
        {
            if (!_is_view_set)
                CreateViewPoint();
            // Order: scale the box, finish the entity export, run the base Close(false), then
            // close the project, whose result is returned.
            CurrentScenePart.Close();
            CurrentScenePart.Done();
            CurrentScenePart.Close(false);
            var result = project.Close();
            amazon.lib.Log.Write(outpath + ": Total time: " + m_stopwatch.Elapsed.ToString());
            logging.Info(outpath, "The file is successfully exported", (float)exportProgress.Percentage());
            return result;
        }

        /// <summary>
        /// RenameRules must be set before this is called; the static rules are used as they are.
        /// </summary>
        public static string ConvertNameForExport(string name)
        {
            return m_renameRules.convert(name);
        }
    }
}
