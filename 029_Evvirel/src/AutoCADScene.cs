/*
 * Turns AutoCAD drawing entities into scene meshes and node records. Each export path opens an
 * entry with the entity exporter, builds or fills a Cmesh, stores its materials to get a skin id,
 * adds the mesh to get a mesh id, and records NodeData keyed by the hash of the entity's handle
 * value. ExportCurve sends common curve types to dedicated Cmesh builders and falls back to the
 * entity's own drawing callbacks. SceneDesc sets the default camera and units. ExportStats
 * collects timing counters and logs throughput in ranges; init must run first because it creates
 * the stopwatch that step reads.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using vimexp;
using static vimexp.Project;
using amazon.lib;
using vim.Vimexp2;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Arc = Autodesk.AutoCAD.DatabaseServices.Arc;

namespace Evvirel
{
    public partial class AutoCADScene : Scene
    {
        /// <summary>
        /// Per-scene entity exporter built from the scene's entity storage; it is set to null by
        /// Done, so no export can run on this scene afterwards.
        /// </summary>
        private AutoCADEntityExport _entityExport;
        private string sceneName = "Unknown";

        /// <summary>
        /// Holds the elevation helper from the last qualifying TinSurface, or null.
        /// </summary>
        public AnaliticElevation m_AE;

        /// <summary>
        /// A missing bounding box is created first, so bbox is never null after construction.
        /// </summary>
        public AutoCADScene(Project.SceneStorageDesc sc) : base(sc, true)
        {
            if (sc.node.aabb == null)
            {
                sc.node.aabb = new vim.BoundingBoxXYZ();
            }

            bbox = sc.node.aabb;
            _entityExport = new AutoCADEntityExport(sc.EntityStorage);
            sceneName = sc.node.DisplayName;
            m_sceneDesc = Evvirel.SceneDesc.NewSceneDesc();
        }

        public AutoCADEntityExport GetSceneEntity()
        {
            return _entityExport;
        }

        /// <summary>
        /// The storage call returns an instance index, which is then bound to entityIdx with a
        /// fixed third argument of 0.
        /// </summary>
        public void AddNodeData(int entityIdx, NodeData nodeData)
        {
            var instIdx = NodeDataStorage.AddNodeDataAndInstance(entityIdx, nodeData);
            NodeDataStorage.AddNodeInstance(entityIdx, instIdx, 0);
        }

        /// <summary>
        /// Only a TinSurface changes m_AE; any other entity leaves it untouched. A TinSurface that
        /// does not use surface elevation clears an earlier helper instead of keeping it.
        /// </summary>
        private void CollecteAnalysisElevation(Autodesk.AutoCAD.DatabaseServices.Entity entity)
        {
            if (entity is TinSurface)
            {
                this.m_AE = new AnaliticElevation(entity as TinSurface);
                if(this.m_AE.isUseSurfaceElevation == false )
                {
                    this.m_AE = null;  
                }
            }
        }

        private readonly Dictionary<int, int> _nodeDataIdByInstanceHash = new Dictionary<int, int>();

        /// <summary>
        /// Builds one mesh from the active point cloud file, using both source points and voxels,
        /// with identity transforms on the node.
        /// </summary>
        public void ExportPartOfPointCloud(PointCloudEx pcex)
        {
            var entityId = _entityExport.StartEntity(pcex);
            PushEntity();

            var mesh = new Cmesh(pcex.ActiveFileName, MeshDesc.PointCloudSource.UseSourceAndVoxels);
            var skinId = mesh.StoreMaterials();
            var meshId = Add(mesh);
            var nodeData = new NodeData
            {
                meshId = meshId,
                meshCount = 1,
                skinId = skinId,
                geometryTransform = vim.Transform_d.CreateIdentity(),
                transform = vim.Transform_d.CreateIdentity(),
            };
            // The node key is the hash of the entity's handle value, so each point cloud entity
            // maps to a single key.
            AddNodeData(pcex.Id.Handle.Value.GetHashCode(), entityId, nodeData);

            DoneEntity(-1);
            return;
        }

        /// <summary>
        /// The incoming entityId is replaced by the id that StartEntity returns.
        /// </summary>
        public void ExportBlockReference(Color br_color, int entityId, Entity entity)
        {
            entityId = _entityExport.StartEntity(entity);
            PushEntity();

            // Geometry comes from the entity's own WorldDraw through EvvirelWorldDraw, which
            // receives the colour and the new entity id.
            entity.WorldDraw(new EvvirelWorldDraw(br_color, entityId, entity));

            var nodeData = new NodeData();
            // The node keeps whatever transform is on top of the transform stack at this point.
            nodeData.transform = TransformStack.GetCurrentTransform();
            Export.GetScene().AddNodeData(entity.Id.Handle.Value.GetHashCode(), entityId, nodeData);

            _entityExport.DoneEntity();
        }

        /// <summary>
        /// Line-like curves go to matching Cmesh builders; each adds a material from the curve and
        /// colour just before its geometry. When mesh is null these curves are skipped without
        /// output.
        /// </summary>
        public void ExportCurve(Curve curve, int entityId, Color br_color, Cmesh mesh)
        {
            if (curve is Polyline3d)
            {
                Polyline3d newPloy3d = curve as Polyline3d;

                if (mesh != null)
                {
                    MaterialDesc material = new MaterialDesc(curve, br_color, ObjectId.Null);
                    mesh.AddMaterial(material);

                    mesh.AddPolyline3D(newPloy3d);
                }
                return;
            }
            else if (curve is Polyline)
            {
                Polyline newPloy = curve as Polyline;
                if (mesh != null)
                {
                    MaterialDesc material = new MaterialDesc(curve, br_color, ObjectId.Null);
                    mesh.AddMaterial(material);
                    mesh.AddPolyline(newPloy);
                }
                return;
            }
            else if (curve is Line)
            {
                Line newLine = curve as Line;
                if (mesh != null)
                {
                    MaterialDesc material = new MaterialDesc(curve, br_color, ObjectId.Null);
                    mesh.AddMaterial(material);
                    mesh.AddLine(newLine);
                }
                return;
            }
            else if (curve is Circle)
            {
                Circle newCicle = curve as Circle;
                if (mesh != null)
                {
                    MaterialDesc material = new MaterialDesc(curve, br_color, ObjectId.Null);
                    mesh.AddMaterial(material);
                    mesh.AddCircle(newCicle);
                }
                return;
            }
            else if (curve is Arc)
            {
                Arc newArc = curve as Arc;
                if (mesh != null)
                {
                    MaterialDesc material = new MaterialDesc(curve, br_color, ObjectId.Null);
                    mesh.AddMaterial(material);
                    mesh.AddArc(newArc);
                }
                return;
             }

            // Curves not handled above reach this fallback. Any exception is traced and swallowed,
            // so one bad curve does not stop the export.
            try
            {
                // Splines produce no geometry here.
                if (curve is Spline)
                {
                    return;
                }
                // The position count before drawing shows whether ViewportDraw emitted anything.
                // If it emitted nothing, for example the count stays at 120, WorldDraw is tried as
                // a second route.
                var count0 = mesh.Positions.Count;

                curve.ViewportDraw(new EvvirelViewportDraw(br_color, entityId, curve, mesh));

                if (count0 == mesh.Positions.Count)
                {                    
                    curve.WorldDraw(new EvvirelWorldDraw(br_color, entityId, curve, mesh));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("ExportCurve export exception: {0}, stacktrace: {1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Materials are stored before the mesh is added, so the node can refer to both the skin id
        /// and the mesh id.
        /// </summary>
        private void ExportRutine(Cmesh mesh, int entityId, Entity entity = null)
        {
            var skinId = mesh.StoreMaterials();
            var meshId = Add(mesh);
            var nodeData = new NodeData
            {
                meshId = meshId,
                meshCount = 1,
                skinId = skinId,
                geometryTransform = vim.Transform_d.CreateIdentity(),
                transform = vim.Transform_d.CreateIdentity()
            };
            nodeData.transform = vim.Transform_d.CreateIdentity();
            AddNodeData(entity.Id.Handle.Value.GetHashCode(), entityId, nodeData);
        }

        /// <summary>
        /// Opens the object read-only in the shared export transaction. Objects that are not
        /// entities are skipped, and the result is true in every case.
        /// </summary>
        public bool EntityExport(ObjectId id)
        {
            Entity entity = Export.m_transaction.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity != null)
            {
                ExportAutoCADEntity(entity);
            }
            return true;
        }

        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }
    }

    class SceneDesc : SceneDescriptor
    {
        public static SceneDesc NewSceneDesc()
        {
            var sc = new SceneDesc();
            return sc;
        }

        /// <summary>
        /// Camera at the origin looking along +X, with +Y up.
        /// </summary>
        public SceneDesc()
        {
            //AutoCAD uses Y-up
            data.cam_pos = new vim.Vector3 { x=0.0f, y=0.0f, z=0.0f };
            data.cam_up = new vim.Vector3 { x=0.0f, y=1.0f, z=0.0f }; ;
            data.cam_dir = new vim.Vector3 { x=1.0f, y=0.0f, z=0.0f }; ;
            data.location = new ProjectLocation { Angle = 0.0 };

            // UnitInfo is created before Get is called, so the units come from that instance.
            vimexp.Utils.UnitInfo.Create<Utils.UnitInfo>();
            data.units = vimexp.Utils.UnitInfo.Get().units;
        }
    }

    static class ExportStats
    {
        static int _num;
        static int _last_n;
        static int _step;
        internal static Stopwatch _sw;
        static long _tot_time;

        internal static long tm_props;
        internal static long tm_mats;
        internal static long tm_meshes;
        internal static long tm_meshes_triangle;
        internal static long tm_meshes_point;
        internal static long tm_meshes_lines;
        internal static long num_modelitems;
        internal static long num_modelitems_withmesh;

        /// <summary>
        /// Resets the counters and splits the expected count into about 20 log ranges. For max_step
        /// 1000, _step is 50; for any max_step under 20, integer division gives 0, which is raised
        /// to 1.
        /// </summary>
        internal static void init(int max_step)
        {
            tm_props = 0;
            tm_mats = 0;
            tm_meshes = 0;
            tm_meshes_triangle = 0;
            tm_meshes_point = 0;
            _tot_time = 0;
            _num = _last_n = 0;
            _step = max_step / 20;
            if (_step == 0)
            {
                _step = 1;
            }
            _sw = System.Diagnostics.Stopwatch.StartNew();
        }

        /// <summary>
        /// step(-1) forces a last log entry, which also adds the elapsed time since the previous
        /// entry to _tot_time before the totals are printed.
        /// </summary>
        internal static void finish()
        {
            step(-1);
            Log.Write("Timings:");
            Log.Write("  Props : {0}", ralveto.Utils.MillisecToString(ExportStats.tm_props));
            Log.Write("  Mats  : {0}", ralveto.Utils.MillisecToString(ExportStats.tm_mats));
            {
                var mesh_timing = string.Format("  Mesh  : {0} / {1} (triangles)",
                    ralveto.Utils.MillisecToString(ExportStats.tm_meshes),
                    ralveto.Utils.MillisecToString(ExportStats.tm_meshes_triangle));

                if (ExportStats.tm_meshes_point > 0)
                {
                    mesh_timing += string.Format(" / {0} (point)",
                        ralveto.Utils.MillisecToString(ExportStats.tm_meshes_point));
                }

                if (ExportStats.tm_meshes_lines > 0)
                {
                    mesh_timing += string.Format(" / {0} (lines)",
                        ralveto.Utils.MillisecToString(ExportStats.tm_meshes_lines));
                }

                Log.Write(mesh_timing);
            }
            // Other is total logged time minus mesh, property and material time.
            Log.Write("  Other : {0}", ralveto.Utils.MillisecToString(
                _tot_time - (ExportStats.tm_meshes + ExportStats.tm_props + ExportStats.tm_mats)));
            Log.Write("  {0} of {1} items",
                ExportStats.num_modelitems_withmesh, ExportStats.num_modelitems);

        }

        /// <summary>
        /// Positive n adds to the processed count. A log entry is written when more than 30 s have
        /// passed since the last entry, on the final call (n == -1), while nothing has been logged
        /// yet (_last_n == 0), or when more than _step new items arrived within 20 s.
        /// </summary>
        internal static void step(int n)
        {
            if (n > 0)
            {
                _num += n;
            }
            var ms = 30 * 1000;
            var max_best_range = 20 * 1000;
            var ms0 = _sw.ElapsedMilliseconds;
            if (_step > 0)
            {
                if (ms0 > ms || n == -1 || _last_n == 0 || ((_num- _last_n) > _step && ms0 < max_best_range))
                {
                    _tot_time += ms0;
                    // Rates are items per second over the interval and over the total. For
                    // example, 120 new items in 4000 ms give 1000*120/4000 = 30/s. A zero time
                    // gives 0 rather than dividing by zero.
                    long rate = ms0 != 0 ? 1000*(_num- _last_n) / ms0 : 0;
                    long avg_rate = _tot_time != 0 ? 1000*_num / _tot_time : 0;
                    _last_n = _num;
                    // The range index is (_last_n+1)/_step. With _last_n 120 and _step 50 it is
                    // 121/50 = 2.
                    Log.Write("range : {0}, {1}/s, avg:{2}/s", (_last_n+1) / _step,
                        ralveto.Utils.ShortNum(rate), ralveto.Utils.ShortNum(avg_rate));
                    // The stopwatch restarts so that the next elapsed time covers only the new
                    // interval, and a garbage collection runs at each log point.
                    _sw = System.Diagnostics.Stopwatch.StartNew();
                    GC.Collect();
                }
            }
        }
    }
}
