/*
 * Drives a whole FBX import through static state. Load_FBX checks the file, parses it, sets the
 * global unit scale from its units, opens a project and one scene part named after the file, adds
 * a home viewpoint when the project lacks one, walks every node below the root to export it, then
 * closes scene and project. Progress lives in the shared ProgressBar, whose element total is
 * counted before the walk and advanced once per entered node. The walk pairs each ExportNode with
 * a DoneEntity on leave and polls cancellation from the progress bar; the result stays S_NO_DATA
 * unless meshes were produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto.db;
using vim;
using vim.Vimexp2;
using ralveto;
using amazon.lib;
using FbxWrapper;
using Evvirel;
using System.Windows.Media.Media3D;
using vimexp;
using Matrix4 = FbxWrapper.Matrix4;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;
using Vector3d = vim.Vector3d;

namespace ImportFBX
{
    static class vizFBX_Loader
    {
        /// <summary>
        /// Static state set by Load_FBX; each call overwrites it, and the nested Export reads pb
        /// from here.
        /// </summary>
        internal static ProgressBar pb;
        private static vimexp.Project m_vib_project;
        public static FBX_Scene m_scene;
        public static FbxWrapper.Scene m_model;
        public static string m_fbx_path;
        public static vimexp.Guid Fake_color;
        private static FBX_SceneDesc sceneDesc;


        public static amazon.lib.ResultInfo Load_FBX(vim.ExportArgs exportArgs, string fbx_file_path, Evvirel.ProgressBar _pb)
        {
            pb = _pb;

            pb.Step(0.10f, "Parse the FBX file in progress...");

            // A missing file fails before the scene, project or model are touched; only pb has
            // been set.
            if (!System.IO.File.Exists(fbx_file_path))
                return new amazon.lib.ResultInfo(Result.E_FAIL, "Scene file doesn't exist : " + fbx_file_path);

            m_fbx_path = fbx_file_path;
            m_scene = null;
            m_vib_project = null;
            string cur_model_name = System.IO.Path.GetFileName(fbx_file_path);

            ImportEntityExport nodesEntities = null;


            // Becomes Ok only if the scene recorded at least one mesh, so a file holding only
            // empty nodes reports no data.
            var result = new amazon.lib.ResultInfo(Result.S_NO_DATA, null);
            try
            {
                using (var importStopwatch = new ralveto.Utils.LogStopwatch("Loading FBX"))
                {
                    Log.Write("model: '" + fbx_file_path + "'");
                    try
                    {
                        // A null import returns E_FAIL; the finally block still runs, but scene
                        // and project are still null, so nothing is closed.
                        m_model = FbxWrapper.Scene.Import(fbx_file_path);
                        if(m_model == null)
                        {
                            var r = new amazon.lib.ResultInfo(amazon.lib.Result.E_FAIL, "Error parsing FBX file");
                            result = r;
                            return r;
                        }
                        sceneDesc = new FBX_SceneDesc(m_model);
                        var unitScale = sceneDesc.GetUnitScale();
                        // The unit scale is set globally before any geometry is converted.
                        ralveto.Utils.SetUnitScale(unitScale);

                        // The lambda stores the ImportEntityExport built for the project's storage
                        // in nodesEntities, which the CreateScenePart callback below relies on.
                        m_vib_project = vimexp.Project.OpenProject(
                            new vimexp.Project.ExportContext
                            {
                                AuthoringToolName = "FBX 2018",
                                CadModelFilePath = fbx_file_path,
                                CadModelName = cur_model_name,
                                ExportArgs = exportArgs,
                                SceneDesc = sceneDesc.data,
                            },
                            storage => nodesEntities = ImportEntityExport.Create(storage));
                        if (m_vib_project == null)
                        {
                            var r = new amazon.lib.ResultInfo(Result.E_FAIL, "FBX import: can't open Daltalia Project. Operation aborted"); result = r;
                            return r;
                        }

                        Transform_d m_cadModelTransform = Transform_d.CreateIdentity();
                        // The scene part key is a hash of the file name only, so same-named files
                        // in different folders get the same key.
                        var scene_hash = Hash.Long(cur_model_name).ToString();

                        // Uses an identity model transform; the callback attaches the file name
                        // and path attributes to the scene node.
                        var m_sceneStorage = m_vib_project.CreateScenePart(scene_hash, fbx_file_path, null,
                            m_cadModelTransform, cur_model_name, null,
                            node_id => nodesEntities.ExportDocAttributes(node_id, fbx_file_path));

                        m_scene = new FBX_Scene(m_sceneStorage, m_vib_project, sceneDesc, exportArgs.export_params.render_appearance);
                        m_sceneStorage.node.display_name = cur_model_name;
                        // Ends the current entity in the project's nodesEntities before any node
                        // is walked.
                        m_vib_project.nodesEntities.DoneEntity();
                        m_scene.SceneDesc = sceneDesc;


                        VSHEETS pl = new VSHEETS(m_vib_project);
                        bool bExportHomePoint = false;
                        // Only a project without a home viewpoint gets one: orthogonal, at the
                        // origin, looking +Y with +Z up; its camera is refitted from the bounding
                        // box later.
                        if (!m_vib_project.HasHomeViewpoint)
                        {
                            var v5 = new vim.SViewPoint5Import
                            {
                                guid = "home view point",
                                name = "current view",
                                camera = new vim.CameraTransform5
                                {
                                    position = new vim.Vector3d(),
                                    forward = new vim.Vector3() { x = 0, y = 1, z = 0 },
                                    up = new vim.Vector3() { x = 0, y = 0, z = 1 },
                                    viewToWorldScale = 1.0f,
                                    fov = 45.0f,
                                    type = vim.CameraTransform5.CameraType.Orthogonal,
                                },
                                owningSourceId = m_scene.SceneName

                            };
                            v5.SetBindingData(m_scene.BindData);

                            // The later refit writes viewpoints[0], so this must be the first
                            // viewpoint added to pl.
                            pl.Viewpoints5.homeGuid = v5.guid;
                            pl.Add(v5);
                            bExportHomePoint = true;
                        }
                        // Set before the walk, because camera nodes add their viewpoints through
                        // planesExp as a VSHEETS.
                        m_vib_project.planesExp = pl;

                        try
                        {
                            pb.m_current_element = 0;
                            // Counts the root plus all descendants, e.g. a root with two children
                            // and one grandchild gives 4, although the walk starts from the root's
                            // children.
                            pb.m_elements_count = GetElementsCount(m_model.RootNode, 0);

                            //create the fake material

                            var fake_mat = new FBX_Material();
                            m_scene.Add(fake_mat);
                            Fake_color = fake_mat.Id;

                            //Recursive export of elements
                            Export export = new Export(m_scene);
                            // The walk starts from the root's children; the root node itself is
                            // not exported.
                            export.ExportModelItems(m_model.RootNode);

                            //BBox and home
                            try
                            {
                                using (var bbxStopwatch = new ralveto.Utils.LogStopwatch("ComputeBBox", null, true, true))
                                {
                                    // The model's bounding box is computed only after all nodes
                                    // are exported.
                                    m_model.ComputeBBox();
                                }

                                var sceneBBox = new BoundingBoxXYZ();
                                {
                                    var min = new Vector3d();
                                    var max = new Vector3d();

                                    min.x = m_model.Min.X;
                                    min.y = m_model.Min.Y;
                                    min.z = m_model.Min.Z;

                                    max.x = m_model.Max.X;
                                    max.y = m_model.Max.Y;
                                    max.z = m_model.Max.Z;

                                    sceneBBox.minPt = min;
                                    sceneBBox.maxPt = max;


                                }
                                Log.Write($"sceneBox: {sceneBBox} ({sceneDesc.data.units}) (from model)");

                                // Only a home viewpoint created above is refitted; an existing one
                                // is left as it was.
                                if (bExportHomePoint)
                                {
                                    m_vib_project.planesExp.Viewpoints5.viewpoints[0].camera =
                                        vimexp.Utils.CameraTransformFromSceneBox(sceneBBox, unitScale);
                                }

                            }
                            catch (Exception e)
                            {
                                //oops, failed on bbox.. no worries, ignore

                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception during setup or the walk returns a failure; the
                            // finally block still closes scene and project, passing true for the
                            // failure flag.
                            importStopwatch.ExceptionWasThrown = true;
                            Log.WriteError("On import FBX exception", e);


                            result = amazon.lib.ResultInfo.FromException(e, "FBX import");
                            return result;
                        }
                        if (m_scene.stats.meshes > 0)
                        {
                            result = amazon.lib.ResultInfo.Ok;
                        }

                    }
                    catch (System.Exception e)
                    {
                        importStopwatch.ExceptionWasThrown = true;
                        Log.WriteError("LoadFBX", e);
                        result = amazon.lib.ResultInfo.FromException(e, "FBX import");
                        return result;
                    }
                    finally
                    {
                        ResultInfo subr;

                        // Scene closes before project; a close failure replaces an Ok result but
                        // never hides an earlier error.
                        if (m_scene != null) //scene may be null even if object is instantiated
                        {
                            subr = m_scene.Close(!result.IsOk);
                            if (result.IsOk && !subr.IsOk)
                                result = subr;
                        }
                        if (m_vib_project != null)
                        {
                            subr = m_vib_project.Close(!result.IsOk, exportArgs.export_params.model3d);
                            if (result.IsOk && !subr.IsOk)
                                result = subr;
                        }

                        importStopwatch.ExtInfo = result.ToString();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Catches what escapes the inner handlers, such as an exception thrown while
                // closing in the finally block.
                return amazon.lib.ResultInfo.FromException(ex, "Export 3D");
            }
            return result;
        }

        /// <summary>
        /// Preorder count threading a running total: each call adds one for its node, then passes
        /// the sum through each child; e.g. root, child, grandchild gives 1, 2, 3.
        /// </summary>
        static int GetElementsCount(SceneNode node, int count)
        {
            count++;

            foreach (var ch in node.ChildNodes)
            {
                count = GetElementsCount(ch, count);
            }
            return count;
        }

        public sealed class ModelItemTreeTraverser : TreeTraverser<SceneNode>
        {
            public ModelItemTreeTraverser(IEnumerable<SceneNode> source)
                : base(source)
            {
            }

            /// <summary>
            /// Children come from ChildNodes, the same relation GetElementsCount walks, so the
            /// count covers every entered node.
            /// </summary>
            protected override IEnumerable<SceneNode> GetChildren(SceneNode item)
            {
                return item.ChildNodes;
            }
        }

        private class Export
        {
            internal Export(FBX_Scene scene)
            {
                CurrentScenePart = scene;
            }

            internal void ExportModelItems(SceneNode node)
            {
                // Enter exports the node and advances progress; leave closes its entity, so
                // ExportNode and DoneEntity calls nest like the tree. IsUserCancelled is the
                // cancel check given to Traverse.
                var traverser = new ModelItemTreeTraverser(node.ChildNodes);
                traverser.OnNodeEnter += ProcessModelItem;
                traverser.OnNodeLeave += DoneWithModelItem;
                traverser.Traverse(IsUserCancelled);
            }

            private FBX_Scene CurrentScenePart { get; set; }

            private bool IsUserCancelled()
            {
                return pb.isCanceled;
            }

            private bool ProcessModelItem(SceneNode modelItem)
            {
                pb.m_current_element++;
                // Fraction of the counted total, e.g. element 3 of 4 steps to 0.75; the total is
                // at least 1 because the root is counted.
                pb.Step((pb.m_current_element / (float)pb.m_elements_count), "Processing elements...");
                return ExportModelItem(modelItem);
            }

            private bool ExportModelItem(SceneNode modelItem)
            {
                // A false result counts a new node, true a repeated instance.
                if (!CurrentScenePart.ExportNode(modelItem))
                {
                    CurrentScenePart.stats.nodes++;
                }
                else
                {
                    CurrentScenePart.stats.instance_repeat++;
                }
                return true;
            }

            private void DoneWithModelItem()
            {
                CurrentScenePart.DoneEntity();
            }
        }
    }
}
