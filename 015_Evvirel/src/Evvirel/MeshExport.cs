/*
 * Converts one Navisworks geometry instance into up to five meshes, one per topology index, plus a
 * material for each kept fragment. ProcessMesh is the entry point: it sets the flags, resets
 * state, finds the instance's first fragment in the shared fragment collection by binary search on
 * index paths, then runs each fragment through the transform setup, primitive generation into
 * _meshes via the callback listener, surface bookkeeping and optional material creation.
 * ProcessMeshes then optimizes and hashes the non-empty meshes and updates scene statistics.
 * StoreMeshes, StoreMaterials, GetMeshOffset and GetGeometryTransform read the state left by the
 * last ProcessMesh, so they belong between that call and the next one.
 */
using Matrix4 = ralveto.Matrix4;
using SurfaceDef = vimexp.SurfaceDef;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.Interop.ComApi;
using amazon.lib;
using vim.Vimexp2;
using static vimexp.Utils;
using System.Collections.ObjectModel;
using vim;
using vimexp;
using Autodesk.Navisworks.Api;
using Vector3D = Autodesk.Navisworks.Api.Vector3D;
using Vector3d = vim.Vector3d;

namespace Evvirel
{
    /// <summary>
    /// This class will create a MeshList from a Navisworks Model (ModelGeometry object). There is no need to return actual mesh,
    /// because the visitor methods of the scene object tree in Manager will be called after this method returns t Manager itself.
    /// </summary>
    public class MeshExport
    {
        /// <summary>
        /// Size of _meshes and of the stats table; Reset gives each slot i the topology
        /// (TopologyType)i, so topology values index both arrays.
        /// </summary>
        private const int NumTopos = 5;
        /// <summary>
        /// Indexed by topology value: slots 0 and 2 count as triangles, 1 as points, and 3 and 4 as
        /// lines.
        /// </summary>
        private static readonly ExportStats.Subject[] StatsSubjectByTopologyType;
        private readonly NavisworksScene _scenePart;
        /// <summary>
        /// Appends generated points into the same _meshes array after Reset; its Transform and
        /// WorldScale are set per fragment before generation.
        /// </summary>
        private readonly CallbackGeomListener _callbackGeomListener = new CallbackGeomListener();
        private readonly vMesh[] _meshes = new vMesh[NumTopos];
        /// <summary>
        /// Holds one material per kept fragment in processing order, so materials line up with
        /// surfaces.
        /// </summary>
        private readonly List<MaterialDesc>  _skinMaterials = new List<MaterialDesc>();
        private Matrix4 _worldToLocalTransform = new Matrix4();
        /// <summary>
        /// The first fragment's local transform defines the mesh frame; later fragments are
        /// expressed relative to it through _firstFragLocalTransformInv.
        /// </summary>
        private Matrix4 _firstFragLocalTransform;
        private Matrix4 _firstFragLocalTransformInv;
        int OptionsLimitedMeshPrecision;
        private readonly ExportOptionsProvider options;

        /// <summary>
        /// Construct a MeshExport object.
        /// </summary>
        public MeshExport(NavisworksScene scenePart, ExportOptionsProvider optionsProvider)
        {
            _scenePart = scenePart;
            options = optionsProvider;
        }

        static MeshExport()
        {
            StatsSubjectByTopologyType = new[]
            {
                ExportStats.Subject.MeshesTriangles,
                ExportStats.Subject.MeshesPoints,
                ExportStats.Subject.MeshesTriangles,
                ExportStats.Subject.MeshesLines,
                ExportStats.Subject.MeshesLines,
            };
        }

        /// <summary>
        /// Both flags are assigned at the start of every ProcessMesh, before Reset reads
        /// NeedGeneratePrimitives.
        /// </summary>
        private bool NeedGeneratePrimitives { get; set; }
        private bool NeedProcessAppearence { get; set; }

        /// <summary>
        /// Combines the fragment's local-to-world matrix with the instance's world-to-local matrix.
        /// When primitives are not generated, only the first fragment after Reset gets here because
        /// of the early return.
        /// </summary>
        private void CreateFragmentTransform(InwOaFragment3 frag)
        {
            if (!NeedGeneratePrimitives && _firstFragLocalTransform != null)
                return;

            // Maybe optimize this? But Navis takes a lot into consideration, including 
            // the .NWD source file type (e.g. .NWD vs. linked .DWG) and any active overrides.
            var fragmentLocalToWorldTransform = Utils.Transform3f_To_Matrix4(frag.GetLocalToWorldMatrix());

            // In order to support instancing, the final transform must incorporate the world to local transform that
            // may be specified by the user, as it defines the origin of the instance.
            var localToLocalTransform = fragmentLocalToWorldTransform * _worldToLocalTransform;

            // Cleared so that the first fragment, and any fragment whose transform equals the
            // first, are emitted untransformed.
            _callbackGeomListener.Transform = null;
            // Unit scale, multiplied by the length of the first row of the world-to-local matrix
            // when one is set.
            _callbackGeomListener.WorldScale = _worldToLocalTransform == null
                ? UnitInfo.Get().scale
                : UnitInfo.Get().scale * new Vector3D(
                                                _worldToLocalTransform._11,
                                                _worldToLocalTransform._12,
                                                _worldToLocalTransform._13).Length;

            if (NeedGeneratePrimitives)
            {
                if (_firstFragLocalTransform == null)
                {
                    // init _firstFragLocalTransform
                    _firstFragLocalTransform = localToLocalTransform;
                    _firstFragLocalTransformInv = new Matrix4(localToLocalTransform);
                    _firstFragLocalTransformInv.inverse();
                }
                else if (_firstFragLocalTransform != localToLocalTransform)
                {
                    // Maps later fragments into the first fragment's frame, so all points of a
                    // mesh share one local space.
                    _callbackGeomListener.Transform = localToLocalTransform * _firstFragLocalTransformInv;
                }
            }
            else
            {
                _firstFragLocalTransform = localToLocalTransform;
            }
        }

        /// <summary>
        /// Charges the elapsed time to the subject listed for this topology.
        /// </summary>
        private void UpdateMeshStats(MeshDesc.TopologyType topology, long startTimeStamp)
        {
            ExportStats.UpdateTiming(StatsSubjectByTopologyType[(int) topology], startTimeStamp);
        }

        /// <summary>
        /// Snapshots each mesh's point count on the stack, lets the listener append points and
        /// report a topology, then takes the difference, e.g. 30 before and 66 after gives 36.
        /// Returns false when no topology was reported or no points were added.
        /// </summary>
        private unsafe bool GeneratePrimitives(InwOaFragment3 frag, out int pointsGenerated, out int numColors, out MeshDesc.TopologyType topology)
        {
            var vp = frag.VertexProps;
            // Normals and texture coordinates are masked out, so only the remaining vertex
            // properties are requested.
            vp = vp & ~nwEVertexProperty.eNORMAL & ~nwEVertexProperty.eTEXTURE;  // ignore normals and textures
            _callbackGeomListener.VertexProps = vp;

            _callbackGeomListener.Topology = null;
            var numPoints = stackalloc int[NumTopos];
            for (var i = 0; i < _meshes.Length; i++)
                numPoints[i] = _meshes[i].NumPoints;
            var stamp = ExportStats.TimeStamp;
            frag.GenerateSimplePrimitives(vp, _callbackGeomListener);
            var curTopolog = _callbackGeomListener.Topology;
            // A missing topology falls back to index 0 for stats and counting.
            topology = curTopolog ?? 0;
            UpdateMeshStats(topology, stamp);
            pointsGenerated = _meshes[(int) topology].NumPoints - numPoints[(int) topology];
            // Colors are counted one per point, only for non-zero topologies and only when color
            // was requested.
            numColors = topology != 0 && (vp & nwEVertexProperty.eCOLOR) != 0 ? pointsGenerated : 0;
            return curTopolog != null && pointsGenerated > 0;
        }

        private void ProcessFragment(InwOaFragment3 frag, MaterialStorage matStorage)
        {
            // Must run before generation because it sets the listener's Transform and WorldScale
            // for this fragment.
            CreateFragmentTransform(frag);
            if (NeedGeneratePrimitives)
            {
                // A fragment without points or a failed surface skips the material too, so
                // materials stay aligned with surfaces.
                if (!GeneratePrimitives(frag, out var numPoints, out var numColors, out var curTopology)
                    || !AddSurface(numPoints, numColors, curTopology))
                {
                    return;
                }
            }

            // add material for first geometry in a fragment only
            if (NeedProcessAppearence && (_skinMaterials.Count == 0 || !options.RenderAppearance))
            {
                // With RenderAppearance on, only the first kept fragment gets a material; with it
                // off, every kept fragment adds one.
                ProcessAppearance(frag, matStorage);
            }
        }

        //Creates temporary appearance for combining with meshdesc
        private void ProcessAppearance(InwOaFragment3 frag, MaterialStorage matStorage)
        {
            var skin = CreateAppearance(frag, matStorage);
            _skinMaterials.Add(skin);
        }

        private MaterialDesc CreateAppearance(InwOaFragment3 frag, MaterialStorage matStorage)
        {
            // The property store is passed only with RenderAppearance on, so otherwise the
            // material comes from the appearance array and defaults alone.
            return new MaterialDesc((Array)frag.Appearance, options.RenderAppearance ? matStorage : null);
        }

        /// <summary>
        /// Meshes are recreated only when generating primitives; otherwise _meshes keeps earlier
        /// objects, or nulls before the first such call.
        /// </summary>
        private void Reset()
        {
            _firstFragLocalTransform = null;
            _firstFragLocalTransformInv = null;
            _skinMaterials.Clear();

            if (NeedGeneratePrimitives)
            {
                for (var i = 0; i < _meshes.Length; i++)
                {
                    var mesh = new vMesh {data = {topology = (MeshDesc.TopologyType) i}};
                    _meshes[i] = mesh;
                }

                // The listener writes into the very array that AddSurface and ProcessMeshes read.
                _callbackGeomListener.Meshes = _meshes;
            }
        }

        /// <summary>
        /// Create a material for a (combined) mesh based on the materials of their fragments.
        /// </summary>
        public void StoreMaterials(out int skinId)
        {
            // Adds each material and its textures to the scene, links all the materials through
            // one MaterialLinker whose scene id becomes skinId, then clears the list, so a second
            // call links an empty list.
            MaterialLinker linker = new MaterialLinker();

            foreach (MaterialDesc material in _skinMaterials)
            {
                _scenePart.Add(material);

                if (material.bumpTexture != null)
                {
                    _scenePart.Add(material.bumpTexture);
                }

                if (material.diffuseTexture != null)
                {
                    _scenePart.Add(material.diffuseTexture);
                }
            }

            linker.SetMaterials(_skinMaterials);
            skinId = _scenePart.Add(linker);
            _skinMaterials.Clear();
        }

        /// <summary>
        /// Returns the first non-empty mesh in topology order, or null when every mesh is empty or
        /// missing.
        /// </summary>
        internal vMesh GetFirstMesh()
        {
            foreach (var m in _meshes)
            {
                if (m == null || m.NumPoints == 0) continue;
                return m;
            }

            return null;

        }

        /// <summary>
        /// Create the mesh based on geometry created.
        /// </summary>
        public void StoreMeshes(out int meshId, out int meshCount)
        {
            // meshId stays -1 when no mesh has points; otherwise it is the scene id of the first
            // mesh added.
            meshCount = 0;
            meshId = -1;

            foreach (vMesh m in _meshes)
            {
                if (m == null || m.NumPoints == 0) continue;

                int id = _scenePart.Add(m);

                // The post-increment makes only the first stored mesh set meshId.
                if (meshCount++ == 0)
                    meshId = id;
            }
        }

        /// <summary>
        /// Binary search from index to fragments.Count, which requires fragments ordered by path. A
        /// hit is rounded down to the start of its block of singleInstFragCnt fragments, treating
        /// indexes as 1-based blocks. Failing to find a match throws, which ProcessMesh catches and
        /// logs.
        /// </summary>
        private int FindIndexFirstFragmentOfInstance(InwNodeFragsColl fragments, IList<int> instPathZeroBased, int index, int singleInstFragCnt)
        {
            int GetMedian(int low, int high)
            {
                return low + ((high - low) >> 1);
            }

            var instPathLength = instPathZeroBased.Count;
            int CompareToInstancePath(InwOaPath value)
            {
                Array currArr = (Array)value.ArrayData;
                var fragPathLenth = currArr.Length;

                for (int i = 0, j = 1; i < instPathLength && j < fragPathLenth; i++, j++)
                {
                    int curr = (int) currArr.GetValue(j);   // InwOaPath contains 1-based indexes
                    int to = instPathZeroBased[i] + 1;
                    int cmpRes = curr.CompareTo(to);
                    if (cmpRes != 0)
                    {
                        return cmpRes;
                    }
                }
                // When every shared element matches, the path with more elements compares as
                // greater.
                return fragPathLenth.CompareTo(instPathLength);
            }

            // Starting at the previous instance's index lets consecutive instances skip fragments
            // already passed.
            int lBound = index;
            int uBound = fragments.Count;

            // Inst number comparison alg
            for (; lBound <= uBound;)
            {
                var median = GetMedian(lBound, uBound);
                var comparisonRes = CompareToInstancePath(((InwOaFragment3)fragments[median]).path);

                if (comparisonRes == 0)
                {
                    // E.g. with 4 fragments per instance, median 7 gives (6/4)=1, then 1*4+1=5.
                    median = ((median - 1) / singleInstFragCnt);
                    median = median * singleInstFragCnt + 1;    // First fragment of object
                    return median;
                }
                else if (comparisonRes < 0)
                {
                    lBound = median + 1;
                }
                else
                {
                    uBound = median - 1;
                }
            }

            throw new Exception("Can't find first fragment index for instance");
        }

        /// <summary>
        /// Processes fragCount consecutive fragments starting at startIdx.
        /// </summary>
        private void ProcessFragments(InwNodeFragsColl fragments, MaterialStorage matStorage, int startIdx, int fragCount)
        {
            // this is a instance, so process single
            for (int i = startIdx, endIdx = startIdx + fragCount;
                    i < endIdx;
                    ++i)
            {
                var frag = (InwOaFragment3)fragments[i];
                ProcessFragment(frag, matStorage);
            }
        }

        /// <summary>
        /// Takes the offset of the first non-null mesh, even one with no points; gives zero when
        /// every slot is null.
        /// </summary>
        public Vector3d GetMeshOffset()
        {
            foreach (var m in _meshes)
            {
                if (m == null)
                    continue;
                return (Vector3d)m.vOffset;
            }
            return new Vector3d(0, 0, 0);
        }

        /// <summary>
        /// Calculate geometry transform based on test fragment local to world transformation and offset translation of main mesh data
        /// </summary>
        /// <param name="meshOffset"></param>
        /// <returns></returns>
        public Transform_d GetGeometryTransform(in Vector3d meshOffset)
        {
            // Moves the first fragment's transform origin to the mesh offset mapped through that
            // transform; this needs a prior ProcessMesh so that _firstFragLocalTransform is set.
            var transform = _firstFragLocalTransform.ToTransformD();
            var newOrig = transform.TransformPoint(meshOffset);
            transform.Orig = newOrig;
            return transform;
        }
        /// <summary>
        /// Calls are compiled only in DEBUG builds; it copies the first surface's topology to the
        /// mesh and throws if any surface differs.
        /// </summary>
        [Conditional("DEBUG")]
        private void CheckMeshTopology(vMesh mesh)
        {
            if (mesh.data.surfaces.Count > 0)
            {
                mesh.data.topology = mesh.data.surfaces[0].topology;
            }

            if (mesh.data.surfaces.Count == 1) return;    // no need in the loop

            foreach(SurfaceDef s1 in mesh.data.surfaces)
            {
                if (mesh.data.topology != s1.topology)
                    throw new InvalidOperationException("Diffents topology at surfaces");
            }
        }

        /// <summary>
        /// Skips empty meshes and adds degenerated faces, faces (index count / 3, e.g. 36 gives 12)
        /// and, for point meshes, points to the scene stats. It returns whether any non-empty mesh
        /// has indexes and counts an empty mesh otherwise.
        /// </summary>
        private bool ProcessMeshes()
        {
            bool meshData = false;
            foreach (var m in _meshes)
            {
                if (m.NumPoints == 0)
                    continue;
                _scenePart.stats.geom.degenerated_faces += (ulong)m.OptimizePositions();
                // True when any non-empty mesh has indices.
                meshData |= m.NumPoints > 0 && m.Indexes.Count > 0;

                // Runs after OptimizePositions, so the far-mesh check and the GUID use the
                // optimized positions.
                m.CheckFarMesh(true);
                m.CalculateGuid(OptionsLimitedMeshPrecision);

                _scenePart.stats.geom.faces += (ulong)m.Indexes.Count / 3;
                // count points only for huge point clouds
                if (m.data.topology == MeshDesc.TopologyType.Points)
                    _scenePart.stats.geom.points += (ulong)m.NumPoints;
            }

            if (!meshData)
                _scenePart.stats.empty_meshes++;
            return meshData;
        }

        public bool ProcessMesh(ModelGeometry geometry, InwNodeFragsColl fragments, MaterialStorage matStorage, Matrix4 worldToLocalTransform, bool needProcessPrimitives, bool needProcessAppearance, int prevInstFragIdx,
                                bool ExportLines, out int nextInstFragIdx)  
        {
            nextInstFragIdx = 0;
            NeedGeneratePrimitives = needProcessPrimitives;
            NeedProcessAppearence = needProcessAppearance;
            // Reset must follow the flag assignments because it reads NeedGeneratePrimitives; the
            // world-to-local matrix is set after it for the fragments' transforms.
            Reset();
            _worldToLocalTransform = worldToLocalTransform;
            _callbackGeomListener.ExportPoints = geometry.PrimitiveTypes == PrimitiveTypes.Points;
            _callbackGeomListener.OptionsExportLines = ExportLines;

            bool hasMeshData = false;

            try
            {
                Collection<int> actualInstPath = Autodesk.Navisworks.Api.Application.ActiveDocument.Models.CreateIndexPath(geometry.Item);

                var fragCount = geometry.FragmentCount;
                // The instance's fragment count doubles as the block size for rounding to its
                // first fragment.
                var firstFragIdx = FindIndexFirstFragmentOfInstance(fragments, actualInstPath, prevInstFragIdx, fragCount);
                // Handed back to the caller as the lower search bound for the next instance.
                nextInstFragIdx = firstFragIdx + 1;

                ProcessFragments(fragments, matStorage, firstFragIdx, fragCount);

                // Without primitive generation the result is true without any mesh processing; any
                // exception above is logged and returns false.
                hasMeshData = !needProcessPrimitives || ProcessMeshes();
            }
            catch (Exception exc)
            {
                Log.WriteError("CreateMesh", exc);
            }

            return hasMeshData;
        }

        /// <summary>
        /// Appends a surface record for the points the last fragment added. Triangle surfaces have
        /// points/3 faces, and other topologies count as one face, e.g. 36 points give 12 faces.
        /// </summary>
        bool AddSurface(int numPoints, int numColors, MeshDesc.TopologyType topology)
        {
            try
            {
                vMesh m = _meshes[(int)topology];
                MeshDesc desc = m.data;

                if (desc.surfaces.Count == 0)
                {
                    // first surface
                    if (m.NumPoints == 0) return false;
                    // The first surface counts faces from the whole mesh, which after Reset holds
                    // only this fragment's points.
                    var numTris = topology == MeshDesc.TopologyType.Triangles ? m.NumPoints / 3 : 1;
                    SurfaceDef surface = new SurfaceDef
                    {
                        first_face = 0,
                        face_count = numTris,
                        topology = topology,
                        startPointIndex = 0,
                        numPoints = numPoints,
                        numColors = numColors
                    };
                    desc.surfaces.Add(surface);
                }
                else
                {
                    // second and further surfaces
                    SurfaceDef sd = desc.surfaces[desc.surfaces.Count - 1];
                    // Later surfaces continue where the previous one ended, e.g. previous start 0
                    // with 36 points and 12 faces gives start 36 and first face 12.
                    var pointIndex = sd.startPointIndex + sd.numPoints;
                    var numTris = topology == MeshDesc.TopologyType.Triangles ? numPoints / 3 : 1;

                    // A triangle fragment with fewer than 3 points gives no surface, so
                    // ProcessFragment also skips its material.
                    if (numTris == 0)
                        return false;

                    SurfaceDef surface = new SurfaceDef
                    {
                        first_face = sd.first_face + sd.face_count,
                        face_count = numTris,
                        startPointIndex = pointIndex,
                        topology = topology,
                        numPoints = numPoints,
                        numColors = numColors
                    };
                    desc.surfaces.Add(surface);
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Add Surface", e);
                return false;
            }

            return true;
        }
    }
}
