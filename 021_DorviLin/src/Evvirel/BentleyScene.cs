/*
 * Converts the elements of one MicroStation DgnModel into meshes and nodes of an exported scene.
 * In ExportElementsCollection, elements are grouped under a level entity and filtered by type.
 * Each one is then faceted through a native helper, and each ElementProcessor mesh it produces
 * becomes its own entity and node. Point clouds take another path: a native routine feeds chunks
 * of points to a static callback. The callback adds each chunk to the scene returned by
 * Export.instance.GetCurrentScene(), using the static progress bar and chunk counter. Done clears
 * the entity exporter, so the export calls must finish before it.
 */
using Bentley.DgnPlatformNET.Elements;
using Bentley.DgnPlatformNET;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System;
using vimexp;
using vim.Vimexp2;
using Guid = System.Guid;

namespace Evvirel
{
    public class BentleyScene : Scene
    {
        private BentleyEntityExport _entityExport;
        /// <summary>
        /// Static, so the static callback can reach it; each new scene replaces the one shared by
        /// all instances.
        /// </summary>
        private static ProgressBar pb;
        /// <summary>
        /// Reset by ExportPointCloudElement and raised once per callback call; it is used only in
        /// progress text.
        /// </summary>
        private static int m_part_of_pq;
        private string sceneName;
        public string m_docId;
        public DgnModel _model;
        //the point cloud query use in call back of point cloud privew;
        public PointCloudQuery m_pq;

        public override string SceneName => this.sceneName;

        public BentleyScene(
          Project.SceneStorageDesc sc,
          string scene_name,
          string docId,
          ProgressBar _pb,
          DgnModel model)
          : base(sc, true)
        {
            this._model = model;
            this.m_docId = docId;
            // A missing bounding box is created here, so bbox, assigned below, holds the storage
            // node's box object rather than null.
            if (sc.node.aabb == null)
                sc.node.aabb = new vim.BoundingBoxXYZ();
            this.sceneName = scene_name;
            this.bbox = sc.node.aabb;
            pb = _pb;
            this._entityExport = new BentleyEntityExport(sc.EntityStorage);
            // The callback later reads m_UorPerStorage from this scene description.
            this.m_sceneDesc = Evvirel.SceneDesc.NewSceneDesc(model);
        }

        public bool ExportElementsCollection(
      IEnumerable<Element> elements_collection,
      LevelHandle lhandle)
        {
            // An empty collection starts no entity and returns false.
            if (elements_collection.Any<Bentley.DgnPlatformNET.Elements.Element>())
            {
                // A null level handle yields an entity named "Level 0"; every exported element of
                // this collection is added while this entity is open.
                int entity = lhandle == null ? this._entityExport.StartEntity("Level 0") : this._entityExport.StartEntity(lhandle);
                this.PushEntity();
                foreach (Bentley.DgnPlatformNET.Elements.Element element in elements_collection)
                {
                    // Only point cloud elements and arcs, lines, ellipses and curves pass; other
                    // elements are skipped and take no progress step.
                    if ((element is PointCloudElement || element.ElementType == MSElementType.Arc || element.ElementType == MSElementType.Line || element.ElementType == MSElementType.Ellipse || element.ElementType == MSElementType.Curve) && element.ElementType != MSElementType.BsplineCurve)
                    {
                        // A true result from PerformStep is treated as cancellation: the level
                        // entity is closed and true is returned, while a finished loop returns
                        // false.
                        if (pb.PerformStep(string.Format("Export: {0}", (object)element.TypeName)))
                        {
                            this._entityExport.DoneEntity();
                            return true;
                        }
                        // An invalid element still uses up a progress step.
                        if (element.IsValid)
                            this.ExportGraphicElement(element);
                    }
                }
                this._entityExport.DoneEntity();
            }
            return false;
        }

        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool ElementToApproximateFacets(IntPtr elementH);
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetPointCloudBuffer(IntPtr elementRef, IntPtr callback);

        [DllImport("ustation.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool mdlLevel_isUsed(IntPtr model, LevelId levelIdIn, bool inFile);

        /// <summary>
        /// Call back function that adds one chunk of point cloud
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int AddChunkOfPointCloudeDelegat(
            IntPtr pXYZ, // first argument, pointer to XYZ data
            IntPtr pRGB, // second argument, pointer to RGB data
            int size // 3rd argument, amount of points
        );

        /// <summary>
        /// Native code calls this once per chunk; pXYZ holds size*3 doubles and pRGB size*3 bytes.
        /// The return value is 1 if the progress bar was cancelled, else 0.
        /// </summary>
        public static int AddChunkOfPointCloudeCallback(IntPtr pXYZ, IntPtr pRGB, int size)
        {
            try
            {

                m_part_of_pq++;
                pb.SetInfo(string.Format("Export part {0} of PointCloud", (object)m_part_of_pq));

                var scene = Export.GetScene();
                // Coordinates are divided by this factor: with 10000 units per storage unit, x =
                // 25000 becomes 2.5.
                double m_UorPerStorage = ((SceneDesc)scene.SceneDesc).m_UorPerStorage;
                double[] xyzd = new double[size * 3];
                Marshal.Copy(pXYZ, xyzd, 0, size * 3);
                byte[] rbg = new byte[size * 3];
                Marshal.Copy(pRGB, rbg, 0, size * 3);
                Mesh m = new Mesh();
                m.Colors = new List<double>();
                //Calculate the coordinates of each point, looping through in each case
                for (long pointNumber = 0; pointNumber < size; pointNumber++)
                {
                    m.AddPoint(new vimexp.Vector3d(xyzd[pointNumber * 3] / m_UorPerStorage, xyzd[pointNumber * 3 + 1] / m_UorPerStorage, xyzd[pointNumber * 3 + 2] / m_UorPerStorage), true);
                }
                for (long i = 0; i < size * 3; i++)
                {
                    // Colour bytes are scaled to 0..1, so 255 gives 1.0 and 128 about 0.502.
                    m.Colors.Add(rbg[i] / 255.0);
                }
                m.SetUpAsPointCloud();
                m.End();
                // Each chunk gets its own entity, built from the current scene's m_pq, holding one
                // node.
                int entity = Export.instance.GetCurrentScene()._entityExport.StartEntityPQ(Export.instance.GetCurrentScene().m_pq);
                Export.instance.GetCurrentScene().PushEntity();

                int skinId = m.StoreMaterials();

                int meshId = Export.instance.GetCurrentScene().Add(m);

                var nodeData = new NodeData
                {
                    meshId = meshId,
                    meshCount = 1,
                    skinId = skinId,
                    geometryTransform = vim.Transform_d.CreateIdentity(),
                    transform = vim.Transform_d.CreateIdentity()
                };
                nodeData.geometryTransform.Orig = new vim.Vector3d(m.vOffset.x, m.vOffset.y, m.vOffset.z);
                // Chunks have no element id, so the node id is the hash of a new Guid.
                int id = Guid.NewGuid().GetHashCode();
                Export.instance.GetCurrentScene().AddNodeData(id, entity, nodeData);
                Export.instance.GetCurrentScene()._entityExport.DoneEntity();

            }
            catch (Exception ex)
            {
                // An exception is logged and swallowed, and the cancel state is still returned, so
                // one failed chunk does not end the stream.
                DorviLin.SLog.Write("Exception occurred during export point cloud in callback: {0}", ex.Message);
            }
            return pb.isCanceled ? 1 : 0;
        }


        public void ExportPointCloudElement(PointCloudQuery pq)
        {
            try
            {
                // The callback reads m_pq through the current scene, so it must be set before the
                // native call.
                this.m_pq = pq;
                m_part_of_pq = 0;
                AddChunkOfPointCloudeDelegat addChunkOfPointCloudeDelegat = new AddChunkOfPointCloudeDelegat(AddChunkOfPointCloudeCallback);
                var success = GetPointCloudBuffer(((Element)pq).GetNativeElementRef(), Marshal.GetFunctionPointerForDelegate(addChunkOfPointCloudeDelegat));
                // The native side holds only a function pointer, so the delegate is kept reachable
                // until GetPointCloudBuffer returns.
                GC.KeepAlive(addChunkOfPointCloudeDelegat);
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write("Exception occurred during export point cloud: {0}", ex.Message);
            }
        }

        public void ExportGraphicElement(Element element)
        {
            LevelHandle level = element.DgnModel.GetFileLevelCache().GetLevel(element.LevelId, false);
            // Returns early for a hidden level (unless its status equals the code cast here), a
            // non-graphic element or an invisible one.
            if (level.Status != (LevelCacheErrorCode)56 && !level.Display || !element.IsGraphics || element.IsInvisible)
                return;
            ElementProcessor ep = new ElementProcessor(element);
            try
            {
                // If native faceting fails, the element is dropped without a log entry.
                if (!ElementToApproximateFacets(element.GetNativeElementRef()))
                    return;
                ElementGraphicsOutput.Process(element, ep);
            }
            catch (Bentley.Exceptions.EnvironmentalException ex)
            {
                // After a logged EnvironmentalException, the processor is still closed, and its
                // output is added if Close succeeds.
                DorviLin.SLog.Write("Export element type: {0} id: {1} failed", (object)element.TypeName, (object)element.ElementId);
            }
            // A false result from Close means nothing is added to the scene.
            if (!ep.Close())
                return;
            this.AddPieceOfScene(ep);
        }

        public void AddPieceOfScene(ElementProcessor ep)
        {
            // One entity per element, holding a single node for its mesh.
            int entityInd = this._entityExport.StartEntity(ep.m_element);
            this.PushEntity();
            int skinId = ep.m_mesh.StoreMaterials();
            int Id = this.Add(ep.m_mesh);
            NodeData node = new NodeData()
            {
                meshId = Id,
                meshCount = 1,
                skinId = skinId,
                geometryTransform = vim.Transform_d.CreateIdentity(),
                transform = vim.Transform_d.CreateIdentity()
            };
            // The mesh's vOffset becomes the geometry transform's origin, while the node transform
            // stays identity.
            node.geometryTransform.Orig = new vim.Vector3d(ep.m_mesh.vOffset.x, ep.m_mesh.vOffset.y, ep.m_mesh.vOffset.z);
            // The node id is the hash of the element id, so exporting the same element twice gives
            // the same id.
            this.AddNodeData(ep.m_element.ElementId.GetHashCode(), entityInd, node);
            this._entityExport.DoneEntity();
        }

        public void Done()
        {
            // The null check makes a second Done call do nothing.
            BentleyEntityExport entityExport = this._entityExport;
            if (entityExport != null)
                entityExport.Done();
            this._entityExport = null;
        }
    }
}
