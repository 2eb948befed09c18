/*
 * Walks the active Rhino document and fills the base scene with entities, meshes, materials and
 * node data. ExportDocument takes one of two paths: only the selected objects, when that was asked
 * for and something is selected, or every visible top-level layer, recursing into child layers
 * through ExportLayers. Each object goes through ExportHierarhyObjects, which opens an entity,
 * pushes it, adds geometry, material and node data and closes it again, so StartEntity and
 * DoneEntity stay paired. Block instances recurse into their definition objects, and m_definitions
 * caches node data by object id so an object already meshed is reused rather than meshed again.
 * Material choice depends on the display mode that ViewPoints stores.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using vimexp;
using Rhino;

namespace Evvirel
{
    class RhinoScene : vimexp.Scene
    {
        /// <summary>
        /// Filled only when an ordinary object gets a mesh; instance export looks up definition
        /// objects here to reuse their mesh and material node data.
        /// </summary>
        public System.Collections.Generic.Dictionary<System.Guid, vimexp.NodeData> m_definitions;

        bool b_useRenderAppearence = false;

        public RhinoEntityExport _entityExport
        {
            get;
            private set;
        }
        /// <summary>
        /// Collects the full path of every visited layer; it is static, so it is shared by all
        /// RhinoScene instances.
        /// </summary>
        static List<string> names = new List<string>();

        public RhinoScene(vimexp.Project.SceneStorageDesc sc) : base(sc, true)
        {

            // Creates an empty bounding box when the stored node has none, so base.bbox is never
            // set to null.
            if (sc.node.aabb == null) sc.node.aabb = new vim.BoundingBoxXYZ();
            base.bbox = sc.node.aabb;

            _entityExport = new RhinoEntityExport(sc.EntityStorage);
            m_sceneDesc = new SceneDesc();
            m_definitions = new System.Collections.Generic.Dictionary<System.Guid, vimexp.NodeData>();

        }


        public ResultInfo ExportDocument(ExportArgs exportArgs, ProgressBar pb)
        {

            ResultInfo res = ResultInfo.Ok;

            try
            {

                b_useRenderAppearence = exportArgs.export_params.render_appearance;

                Rhino.DocObjects.ObjectEnumeratorSettings enumSettings = new Rhino.DocObjects.ObjectEnumeratorSettings();
                enumSettings.HiddenObjects = false;
                enumSettings.VisibleFilter = true;

                bool selected = false;

                Rhino.DocObjects.Tables.ObjectTable objt = Rhino.RhinoDoc.ActiveDoc.Objects;

                // The selection path needs both conditions; when only_selected is set but nothing
                // is selected, the whole document is exported.
                if (objt.GetSelectedObjects(false, false).Any() && exportArgs.only_selected == true)
                    selected = true;

                // Maximum is the document's total object count, so the selection path or skipped
                // layers can end below full progress.
                pb.Value = 0; pb.Maximum = Rhino.RhinoDoc.ActiveDoc.Objects.Count;
                pb.Begin("Start export");

                if (selected)
                {
                    List<Rhino.DocObjects.RhinoObject> sel = objt.GetSelectedObjects(false, false).ToList();
                    foreach (var obj in sel)
                    {
                        // Cancelled comes only from pb.isCanceled; the export then stops and is
                        // still answered as Ok.
                        if (ExportHierarhyObjects(obj, "", pb) == RetFlags.Cancelled)
                        {
                            //finalize export
                            Log.Write("Export of the scene was aborted.");
                            return ResultInfo.Ok;
                        }
                    }
                    return res;
                }


                List<Rhino.DocObjects.Layer> layers = new List<Rhino.DocObjects.Layer>();

                foreach (var layer in Rhino.RhinoDoc.ActiveDoc.Layers)
                {
                    // Layers whose full path contains a colon are left out of this top-level list;
                    // ExportLayers reaches child layers through GetChildren.
                    if (!layer.IsDeleted && layer.IsVisible && !layer.FullPath.Contains(":"))
                    {
                        layers.Add(layer);
                    }
                }


                foreach (var layer in layers)
                {
                    // The result of each layer is ignored; after a cancel the loop keeps going,
                    // but every later object returns Cancelled at once because pb.isCanceled stays
                    // set.
                    ExportLayers(layer, pb);
                }

            }
            catch (Exception e)
            {
                // The exception is logged and passed on, so the caller answers the export as failed.
                Log.Write("Exception occurred during Rhino export: " + string.Format("{0}", e.ToString()));
                // Rethrown with its original stack after logging, so the caller can answer the
                // export as failed.
                throw;
            }




            return res;
        }

        ResultInfo ExportLayers(Rhino.DocObjects.Layer layer, ProgressBar pb)
        {
            Rhino.DocObjects.ObjectEnumeratorSettings enumSettings = new Rhino.DocObjects.ObjectEnumeratorSettings();
            enumSettings.HiddenObjects = false;
            enumSettings.VisibleFilter = true;

            Rhino.DocObjects.Tables.ObjectTable objt = Rhino.RhinoDoc.ActiveDoc.Objects;

            ResultInfo res = ResultInfo.Ok;

            // A hidden or deleted layer is skipped together with all of its child layers.
            if (!layer.IsVisible || layer.IsDeleted)
                return res;

            Rhino.DocObjects.Layer[] childrens = layer.GetChildren();

            names.Add(layer.FullPath);

            // The filter selects only objects lying directly on this layer; objects on child
            // layers come from the recursion below.
            enumSettings.LayerIndexFilter = layer.LayerIndex;

            List<Rhino.DocObjects.RhinoObject> objLy = objt.GetObjectList(enumSettings).ToList();


            //start layer export
            _entityExport.StartEntity(layer.LayerIndex);

            PushEntity();

            foreach (var obj in objLy)
            {
                if (ExportHierarhyObjects(obj, "", pb) == RetFlags.Cancelled)
                {
                    //finalize export
                    Log.Write("Export of the scene was aborted.");
                    // Closes the layer entity on cancel so StartEntity and DoneEntity stay paired.
                    _entityExport.DoneEntity();
                    return ResultInfo.Ok;
                }
            }

            if (childrens != null)
            {
                foreach (var child in childrens)
                {
                    ExportLayers(child, pb);
                }
            }

            _entityExport.DoneEntity();

            return res;
        }


        RetFlags ExportHierarhyObjects(Rhino.DocObjects.RhinoObject robj, string def_name, ProgressBar pb)
        {
            // Checked before any entity is started, so returning here leaves nothing open.
            if (pb.isCanceled)
            {
                return RetFlags.Cancelled;
            }



            if (robj is Rhino.DocObjects.InstanceObject)
            {
                pb.PerformStep(string.Format("Export of {0}", (string.IsNullOrEmpty(robj.Name))?robj.ObjectType.ToString():robj.Name));
                Rhino.DocObjects.InstanceObject instance = robj as Rhino.DocObjects.InstanceObject;

                //start entity
                int _node = _entityExport.StartEntity(instance);

                PushEntity();




                //transform
                var nodeData = new NodeData()
                {

                    meshId = -1,
                    meshCount = 0,
                    skinId = -1,
                    geometryTransform = vim.Transform_d.CreateIdentity(),
                    transform = PosComponent.GetVIM_Transform(instance.InstanceXform)
                };
                // The node carries only the instance transform and no mesh; its geometry comes
                // from the definition objects exported beneath it.
                AddNodeData(instance.Id.GetHashCode(), (int)_node, nodeData);


                foreach (var obj in instance.InstanceDefinition.GetObjects())
                {
                    NodeData nod_def = null;
                    // A definition object already meshed becomes a new entity that reuses the
                    // cached node data, sharing its mesh and material without creating new ones.
                    if (m_definitions.TryGetValue(obj.Id, out nod_def))
                    {
                        int nn = _entityExport.StartEntity(obj);

                        PushEntity();
                        AddNodeData(obj.Id.GetHashCode(), (int)nn, nod_def);
                        _entityExport.DoneEntity();
                    }
                    else
                    {
                        // The result is ignored, so after a cancel the remaining definition
                        // objects each return at once and the instance still returns Ok.
                        ExportHierarhyObjects(obj, def_name, pb);
                    }
                }

                _entityExport.DoneEntity();

                return RetFlags.Ok;
            }
            else
            {
                pb.PerformStep(string.Format("Export of {0}", (string.IsNullOrEmpty(robj.Name)) ? robj.ObjectType.ToString() : robj.Name));

                //start entity
                int _node = _entityExport.StartEntity(robj);
                PushEntity();

                // Extrusions get render meshes built through RhinoObject.CreateMeshes with default
                // meshing parameters before MeshComponent reads the geometry.
                if (robj.Geometry is Rhino.Geometry.Extrusion)
                {
                    Rhino.Geometry.MeshingParameters mp = new Rhino.Geometry.MeshingParameters();
                    var mhs = robj.CreateMeshes(Rhino.Geometry.MeshType.Render, mp, false);
                }

                MeshComponent meco = new MeshComponent();

                // When no mesh can be made, the entity is still opened and closed but gets no node
                // data and no cache entry.
                if (meco.Create(robj.Geometry))
                {
                    //get material
                    MaterialDesc mater = null;
                    // In the Rendered mode an object's render material comes first, then its own
                    // material, then its layer's material. m_display_mode is null until ViewPoints
                    // has matched a view, and then the layer-source branch below is used.
                    if(ViewPoints.m_display_mode != null && ViewPoints.m_display_mode.EnglishName == "Rendered")
                    {


                        if (robj.RenderMaterial != null)
                        {
                            if (robj.GetMaterial(true) != null)
                            { 
                                mater = new MaterialDesc(robj.GetMaterial(true), robj);
                            }
                            else
                            {
                                mater = new MaterialDesc(robj.RenderMaterial);
                                if (!mater.b_diffuse_found)
                                    mater = new MaterialDesc(robj.GetMaterial(true), robj);
                            }
                        }
                        else if (robj.GetMaterial(true) != null)
                        {
                            mater = new MaterialDesc(robj.GetMaterial(true), robj);
                        }
                        else
                        {

                            var lay_mat = Rhino.RhinoDoc.ActiveDoc.Layers[robj.Attributes.LayerIndex];

                            if (lay_mat.RenderMaterial != null)
                                mater = new MaterialDesc(lay_mat.RenderMaterial);
                            else
                                mater = new MaterialDesc(lay_mat);
                        }
                    }
                    else
                    { 

                        var lay = Rhino.RhinoDoc.ActiveDoc.Layers[robj.Attributes.LayerIndex];

                        // Outside Rendered mode the layer material is used only when the object
                        // takes its material from its layer; otherwise the object's material is
                        // used.
                        if (robj.Attributes.MaterialSource == Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer && lay != null)
                        {

                            if (lay.RenderMaterial != null)
                                mater = new MaterialDesc(lay.RenderMaterial);
                            else
                                mater = new MaterialDesc(lay);
                        }
                        else
                        {

                            mater = new MaterialDesc(robj.GetMaterial(true), robj);
                        }
                    }
                    List<MaterialDesc> skinMats = new List<MaterialDesc>() { mater };

                    // Each object gets its own one-material linker; its index becomes the node's
                    // skinId.
                    int mat_id = StoreMaterial(skinMats);

                    var meshIndex = Add(meco);

                    var nodeData = new NodeData()
                    {
                        meshId = meshIndex,
                        meshCount = 1,
                        skinId = mat_id,
                        geometryTransform = vim.Transform_d.CreateIdentity(),
                        transform = vim.Transform_d.CreateIdentity()
                    };

                    // Dictionary.Add throws on a duplicate id, which the catch in ExportDocument
                    // logs and passes on, so the rest of the export stops and it is answered as failed.
                    m_definitions.Add(robj.Id, nodeData);

                    AddNodeData(robj.Id.GetHashCode(), (int)_node, nodeData);
                }
                _entityExport.DoneEntity();

                return RetFlags.Ok;
               
            }

        }
        /// <summary>
        /// Adds each material to the scene, then a linker over the list, and returns the linker's
        /// index. For one material this adds two items and returns the index of the second.
        /// </summary>
        public int StoreMaterial(List<MaterialDesc> skinMats)
        {
            var materialLinker = new MaterialLinker();

            foreach (var cMat in skinMats)
                Add(cMat);
            materialLinker.SetMaterials(skinMats);
            return Add(materialLinker);
        }

        public void Done()
        {
            // After this, _entityExport is null, so this scene must not export again.
            _entityExport.Done();
            _entityExport = null;
        }
    }
}
