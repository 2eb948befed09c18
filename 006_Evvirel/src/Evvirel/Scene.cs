/*
 * Walks Inventor part, assembly and drawing documents and turns their visible surface bodies into
 * meshes, materials and entity nodes in a vimexp scene. SceneDesc runs first: its constructor sets
 * the static unit scale and, from the active view's camera, the up axis, and these statics are
 * read by other exporters. The Scene export methods feed bodies to ExportSurfaceBody, directly for
 * parts and through the recursive ExportComponentOccurrence for assembly and drawing occurrences.
 * A progress step that reports cancellation makes the recursion return false up to the caller.
 * Done must come last, because it drops the entity exporter that every export uses.
 */
using System;
using Inventor;
using amazon.lib;
using System.Windows.Forms;
using vim;
using vimexp;
using static Evvirel.Export;

namespace Evvirel
{
    /// <summary>
    /// Which model axis points up on screen. SceneDesc.SetCoordinateSystem decides between Z and Y.
    /// </summary>
    public enum INV_CoordSystem
    {
        X_UP,
        Y_UP,
        Z_UP
    }

    public class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        /// <summary>
        /// The coordinate system for which the exported geometry is turned from Z-up to Y-up.
        /// </summary>
        public static class InventorZ_up
        {
            public const INV_CoordSystem Enabled = INV_CoordSystem.Z_UP;
        }

        /// <summary>
        /// Static, so the most recently constructed SceneDesc, or the last SetCoordinateSystem
        /// call, decides the up axis for all readers.
        /// </summary>
        public static INV_CoordSystem m_inv_coordinate_System;
        /// <summary>
        /// Also static and overwritten by every SceneDesc constructor; sheet export divides by it
        /// when it scales viewports.
        /// </summary>
        public static double m_scale { get; set;  }
        public SceneDesc(ApplicationAddInSite addInSiteObject)
        {
            m_scale = 1.0;
            double inches_to_feet = 3.280839895013123;
            // Without an active document the scale stays at 1 / 3.280839895 ≈ 0.3048, and
            // data.units is left unchanged.
            m_scale = 1.0 / inches_to_feet;
            if (addInSiteObject.Application.ActiveDocument != null)
            {
                data.units = vimexp.Units.CENTIMETERS;
                // With an active document the units are Inventor's centimetres and the scale
                // (centimetres a foot) is 100 / 3.280839895 ≈ 30.48.
                m_scale = 100 / inches_to_feet;
            }
            SetCoordinateSystem(addInSiteObject);
        }
        public static void SetCoordinateSystem(ApplicationAddInSite addInSiteObject)
        {
            Camera cam = (addInSiteObject.Application.ActiveView != null 
                && addInSiteObject.Application.ActiveView.Camera != null) ? 
                addInSiteObject.Application.ActiveView.Camera : null;

            // With no active view or no camera, the system defaults to Z-up.
            if(cam == null)
            {
                m_inv_coordinate_System = INV_CoordSystem.Z_UP;
                return;
            }
            var matrix = SheetsInv.MartixToString(cam.ViewToWorld);
            // Picks whichever of Y and Z dominates the camera's up vector. An up vector of (0,
            // 0.2, 0.9) gives Z_UP, (0, 1, 0.1) gives Y_UP, and a tie gives Z_UP.
            if (Math.Abs(cam.UpVector.Z) < Math.Abs(cam.UpVector.Y))
            {
                m_inv_coordinate_System = INV_CoordSystem.Y_UP;
            }
            else
            {
                m_inv_coordinate_System = INV_CoordSystem.Z_UP;
            }
        }
    }
    class Scene : vimexp.Scene
    {
        InventorEntityExport _entityExport;
        ProgressBar pb;
        public System.Collections.Generic.Dictionary<int, vimexp.Guid> m_mats;

        public Scene(vimexp.Project.SceneStorageDesc sc, SceneDesc sd, ProgressBar _pb) : base(sc, true)
        {
            // Creates the node's box when it is missing, so bbox, taken from the node below, is
            // never null.
            if (sc.node.aabb == null)
            {
                sc.node.aabb = new vim.BoundingBoxXYZ();
            }
            pb = _pb;
            bbox = sc.node.aabb;
            _entityExport = new InventorEntityExport(sc.EntityStorage); 
            m_sceneDesc = sd;
            m_mats = new System.Collections.Generic.Dictionary<int, vimexp.Guid>();
        }
        /// <summary>
        /// Adds one body as a mesh node under the current entity; the mesh is built with the Id of
        /// the material just added.
        /// </summary>
        void ExportSurfaceBody(SurfaceBody sbody, MaterialDesc mat, vim.Transform_d parent_transform)
        {
            // The body's own appearance replaces the passed material when it can be read. If
            // reading it throws, the passed material is kept; with a null argument the body is
            // then skipped.
            try { mat = new MaterialDesc(sbody.Appearance); Add(mat); } catch (Exception e) { }
            if (mat == null) return;
            Mesh m = new Mesh(sbody, mat.Id);
            // Bodies that produce no valid mesh add no entity, node or bounding-box point.
            if (m.isValid)
            {
                // StartEntity and DoneEntity bracket everything added for this body. The node data
                // is keyed by the body's hash code together with this node id.
                int nodeId = _entityExport.StartEntity(sbody);
                PushEntity();
                // The mesh's m_ml part is added first and its id becomes the node's skinId. The
                // geometry transform is identity, so the parent transform alone places the mesh.
                int skinId = Add(m.m_ml);
                var meshTransform = vim.Transform_d.CreateIdentity();
                int meshId = Add(m);
                vimexp.NodeData nd = new vimexp.NodeData
                {
                    meshId = meshId,
                    meshCount = 1,
                    skinId = skinId,
                    geometryTransform = meshTransform,
                    transform = parent_transform
                };
                Evvirel.Export.GetScene().AddNodeData(sbody.GetHashCode(), nodeId, nd);
                // Add bounding box
                AddBBoxPoint(m, nd?.transform);
                _entityExport.DoneEntity();
            }
        }
        /// <summary>
        /// Exports one occurrence and, recursively, its sub-occurrences. It returns false only when
        /// the progress bar reports a cancel. An invisible occurrence is skipped but still counts
        /// as success.
        /// </summary>
        bool ExportComponentOccurrence(ComponentOccurrence co, MaterialDesc mat_parent = null)
        {
            if (co.Visible)
            {
                Matrix transformation = Position.GetDefaultInventorCoordinateSystemInventor(m_appSite);
                transformation.PostMultiplyBy(co.Transformation);
                // The default coordinate system post-multiplied by the occurrence's own transform;
                // it is applied only to the work-surface bodies further down.
                vim.Transform_d r_geom_co_transform = Utils.ConvertTransformToEvvirel(transformation);

                int nodeId = _entityExport.StartEntity(co);
                
                PushEntity();

                // Top-level occurrences use their own appearance, while sub-occurrences receive
                // the parent's material, so one appearance carries down the subtree unless a body
                // supplies its own.
                MaterialDesc mat_new = mat_parent == null ? new MaterialDesc(co.Appearance) : mat_parent;
                Add(mat_new);
                foreach (SurfaceBody sbody in co.SurfaceBodies)
                {
                    try
                    {
                        // Solid bodies are placed with the default coordinate system only. An
                        // exception on one body is logged, and the loop goes on with the next
                        // body.
                        if (sbody.Visible)
                        {
                            var comp_transform = Position.GetDefaultInventorCoordinateSystemInventor(m_appSite);
                            var evvirel_transform = Utils.ConvertTransformToEvvirel(comp_transform);
                            ExportSurfaceBody(sbody, mat_new, evvirel_transform);

                            // A true result from PerformStep means cancel, and the whole export
                            // unwinds through the false return.
                            if (pb.PerformStep(string.Format("Export: {0}", co._DisplayName)))
                            {
                                return false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("During Export surface body exception ocurred: ", e.ToString());
                    }
                }
                // export surface
                try
                {
                    if (co.Definition != null)
                    {
                        if (co.Definition is PartComponentDefinition defPart)
                        {
                            foreach (Inventor.WorkSurface wsurf in defPart.WorkSurfaces)
                            {
                                foreach (Inventor.SurfaceBody sbody in wsurf.SurfaceBodies)
                                {
                                    pb.PerformStep(string.Format("Export: {0}", co._DisplayName));
                                    ExportSurfaceBody(sbody, null, r_geom_co_transform);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write("During Export definition exception ocurred: ", e.ToString());
                }
                try
                {
                    // mat_new is passed down to each child. A false from any child returns false
                    // at once, so a cancel reaches the document-level caller.
                    foreach (ComponentOccurrence subCO in co.SubOccurrences)
                    {
                        if (!ExportComponentOccurrence(subCO, mat_new))
                        {
                            return false;
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.Write("During export ComponentOccurrence: exception occurred" + e.ToString());
                }

                _entityExport.DoneEntity();
            }
            return true;
        }

        /// <summary>
        /// Exports every solid body and work-surface body of each component definition with the
        /// same default coordinate-system transform. Progress results are not checked, so a part
        /// export always runs to the end and returns Ok.
        /// </summary>
        public ResultInfo ExportPartDocument(PartDocument partDoc, ApplicationAddInSite appSite)
        {
            ResultInfo ri = ResultInfo.Ok;
            vim.Transform_d translation_transform = Position.GetDefaultInventorCoordinateSystem(appSite);

            Inventor.ComponentDefinition defin = partDoc.ComponentDefinition as Inventor.ComponentDefinition;
            foreach (Inventor.ComponentDefinition cd in partDoc.ComponentDefinitions)
            {
                foreach (Inventor.SurfaceBody sbody in cd.SurfaceBodies)
                {
                    pb.PerformStep(string.Format("Export: {0}", partDoc.DisplayName));
                    ExportSurfaceBody(sbody, null, translation_transform);
                }
                if (cd is PartComponentDefinition pcd)
                {
                    foreach(Inventor.WorkSurface wsurf in pcd.WorkSurfaces)
                    {
                        foreach (Inventor.SurfaceBody sbody in wsurf.SurfaceBodies)
                        {
                            pb.PerformStep(string.Format("Export: {0}", partDoc.DisplayName));
                            ExportSurfaceBody(sbody, null, translation_transform);
                        }
                    }
                }
            }
            return ri;
        }
        /// <summary>
        /// Starts the recursion at each top-level occurrence of every component definition. A
        /// cancel ends the walk early but is reported as Ok, just like a full run.
        /// </summary>
        public ResultInfo ExportAssemblyDocument(AssemblyDocument assDoc, ApplicationAddInSite appSite)
        {
            ResultInfo ri = ResultInfo.Ok;
            Matrix transformation = Position.GetDefaultInventorCoordinateSystemInventor(appSite);

            var translationMatrix = appSite.Application.TransientGeometry.CreateMatrix();

            Inventor.ComponentDefinitions compDefs = assDoc.ComponentDefinitions;
            foreach (ComponentDefinition cd in compDefs)
            {
                foreach (ComponentOccurrence co in cd.Occurrences)
                {
                    if (!ExportComponentOccurrence(co))
                    {
                        return ResultInfo.Ok; // canceled
                    }
                }
            }

            return ri;
        }
        /// <summary>
        /// Runs the same occurrence walk as for assemblies, driven by the drawing's AutoCAD block
        /// definitions.
        /// </summary>
        public ResultInfo ExportDrawingDocument(DrawingDocument drawDoc, ApplicationAddInSite appSite)
        {
            ResultInfo ri = ResultInfo.Ok;
            vim.Transform_d translation_transform = Position.GetDefaultInventorCoordinateSystem(appSite);
            Matrix transformation = Position.GetDefaultInventorCoordinateSystemInventor(appSite);

            foreach (ComponentDefinition cd in drawDoc.AutoCADBlockDefinitions)
            {
                foreach (ComponentOccurrence co in cd.Occurrences)
                {
                    if (!ExportComponentOccurrence(co))
                    {
                        return ResultInfo.Ok; // canceled
                    }
                }
            }
            return ri;
        }
        public bool HasMeshes()
        {
            return true;
        }

        /// <summary>
        /// Finishes the entity export and clears the field, so it must follow all export calls,
        /// since they use _entityExport.
        /// </summary>
        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }
    }
}
