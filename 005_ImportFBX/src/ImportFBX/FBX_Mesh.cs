/*
 * Turns an FBX mesh into a vMesh made of fan-triangulated indices grouped into per-material
 * surfaces, vertex positions and, on request, texture coordinates. Meshes with more triangles than
 * MeshData.maxFacesPerMesh go to MeshData.SplitMesh with an FBXMeshSource, the object
 * FillSplittedMesh reads its arrays from. For very large meshes the texture coordinates may go to
 * a temporary memory-mapped file, and MMF_Storage later copies that file into the output and
 * deletes it. CreateNewSurface and MergeNewSurface keep meshData.skinMaterials and data.surfaces
 * in step, one material per surface.
 */
using DorviLin;
using FbxWrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Resources;
using amazon.lib;
using vim;
using vim.Vimexp2;
using vimexp;
using Guid = vimexp.Guid;
using SurfaceDef = vimexp.SurfaceDef;

namespace ImportFBX
{
    /// <summary>
    /// Describes a temporary file of num 4-byte values, length bytes read from offset; the FBX_Mesh
    /// constructor fills it and stores it as uvStorage.
    /// </summary>
    internal class MMF_Storage : vMesh.IStorage
    {
        internal string filePath;
        internal Int32 num;
        internal long length;
        internal long offset;

        internal string MapName
        {
            get { return Path.GetFileNameWithoutExtension(filePath); }
        }

        /// <summary>
        /// Writes num as an Int32, then copies the mapped bytes in 64 KiB chunks and deletes the
        /// file; exceptions are logged. Example: length 200000 gives reads of 65536, 65536, 65536
        /// and 3392 bytes, then a zero count flushes the writer and ends the loop.
        /// </summary>
        public void WriteData(BinaryWriter writer)
        {
            writer.Write(num);
            try
            {
                using (var mmf = MemoryMappedFile.CreateFromFile(filePath, FileMode.Open, MapName, length))
                {
                    using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor(offset, length))
                    {
                        bool cont = true;

                        int BUFFERSIZE = 65536;

                        byte[] bytes = new byte[BUFFERSIZE];
                        Int64 RealPos = 0;
                        while (cont)
                        {
                            // No read is made once RealPos reaches length, and that zero count is
                            // what ends the loop.
                            int count = RealPos < length ? accessor.ReadArray(RealPos, bytes, 0, (int)Math.Min(BUFFERSIZE, length - RealPos)) : 0;

                            if (count > 0)
                            {
                                writer.Write(bytes, 0, count);
                                RealPos += count;
                            }
                            else
                            {
                                writer.Flush();
                                cont = false;
                            }
                        }
                    }
                }
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                Log.WriteError("MMF_Storage.WriteData", ex);
            }
        }

    }

    public class FBX_Mesh : vMesh
    {
        public FBX_Mesh() { }

        #region construct
        /// <summary>
        /// Builds the mesh and passes it to createObjectFunc, except when there are no vertices or
        /// the mesh is split; in both cases the constructor returns early and this instance is not
        /// passed on.
        /// </summary>
        public FBX_Mesh(
            FbxWrapper.Mesh fmesh,
            MeshData meshData,
            Guid FakeId,
            List<Guid> mat_guids,
            bool render_appearance,
            Action<vim.Vimexp2.vMesh> createObjectFunc)
        {
            FbxWrapper.Vector3[] verts = fmesh.Vertices;
            if (verts.Length == 0)
            {
                Log.Write("mesh.numVerts = 0");
                return;
            }
            bool canSplit = true;
            // Above one million vertices the steps are logged and timed; otherwise the using
            // statement receives null and does nothing.
            bool largeMesh = verts.Length > 1000000;
            using (!largeMesh ? null : new ralveto.Utils.LogStopwatch("process huge mesh"))
            {

                if (largeMesh)
                    Log.Write("getting indices...");

                FbxWrapper.Polygon[] pols = fmesh.Polygons;
                // No polygons and a vertex count divisible by 3 mean the vertices are read as a
                // plain triangle list with indices 0..n-1 and one FakeId surface, e.g. 9 vertices
                // give 3 faces.
                if (pols.Length == 0 && verts.Length % 3 == 0)
                {
                    Indexes.Capacity = verts.Length;
                    for (int ii = 0; ii < verts.Length; ++ii)
                    {
                        Indexes.Add((uint)ii);
                    }

                    meshData.skinMaterials.Add(FakeId);
                    SurfaceDef sfd = new SurfaceDef();
                    sfd.first_face = 0;
                    sfd.face_count = Indexes.Count / 3;
                    data.surfaces.Add(sfd);
                }
                else
                {
                    // The total corner count sizes Indexes and decides whether splitting is
                    // allowed.
                    int sum = 0;
                    foreach (var fp in pols)
                    {
                        sum += fp.Indices.Length;
                    }

                    // Splitting needs exactly three indices per polygon on the whole, because
                    // FillSplittedMesh sizes Indexes as num_polys * 3.
                    if (pols.Length * 3 != sum)
                    {
                        Log.Write("ACHTUNG!!! pols.Length * 3 != num_indices. Splitting disabled");
                        canSplit = false;
                    }

                    // With too many triangles the mesh goes to SplitMesh, whose progress text and
                    // cancel flag come from vizFBX_Loader.pb, and the constructor stops here.
                    if (canSplit && sum > MeshData.maxFacesPerMesh * 3)
                    {
                        FBXMeshSource ms = new FBXMeshSource()
                        {
                            FakeId = FakeId,
                            fmesh = fmesh,
                            mat_guids = mat_guids,
                            pols = pols,
                            verts = verts
                        };

                        meshData.SplitMesh<FBX_Mesh>(
                            pols.Length,
                            ms,
                            render_appearance,
                            createObjectFunc,
                            (msg) =>
                            {
                                vizFBX_Loader.pb.SetInfo(msg);
                                return vizFBX_Loader.pb.isCanceled;
                            });
                        return;
                    }

                    Indexes.Capacity = sum;

                    for (int ii = 0; ii < pols.Length; ++ii)
                    {
                        var polygon = pols[ii];
                        int material_idx = fmesh.GetMaterialId(ii);
                        // Clamps into [0, mat_guids.Count - 1], e.g. 5 with three materials
                        // becomes 2 and -1 becomes 0; with no materials the value is unused
                        // because FakeId is taken.
                        material_idx = material_idx < 0 ? 0 : (material_idx > mat_guids.Count - 1 ? mat_guids.Count - 1 : material_idx);
                        // The first polygon always opens a surface, and later ones extend the last
                        // surface while their material matches the last recorded one, so materials
                        // A, A, B, A give three surfaces.
                        if (ii == 0)
                            CreateNewSurface(material_idx, mat_guids, FakeId, meshData, polygon);
                        else if (mat_guids.Count == 0 || mat_guids[material_idx] == meshData.skinMaterials.Last())
                            MergeNewSurface(polygon);
                        else
                            CreateNewSurface(material_idx, mat_guids, FakeId, meshData, polygon);
                    }
                }

                if (largeMesh)
                    Log.Write(string.Format("getting {0} verts...", verts.Length));

                // One position per vertex in vertex order, so the polygon indices stored above
                // point straight at these positions.
                GrowPositions(verts.Length);

                foreach (var v in verts)
                    AddPoint(v.X, v.Y, v.Z);


                if (render_appearance)
                {
                    if (largeMesh)
                        Log.Write("getting texCoords...");

                    // Called with null first; the returned count sizes whichever storage is chosen
                    // below.
                    Int64 num_tc = fmesh.GetTexCoords(null);
                    Action getTC = () =>
                    {

                        // Capacity is num_tc * 2 as an Int32, so counts above int.MaxValue / 2
                        // throw instead of overflowing.
                        if (num_tc > Int32.MaxValue / 2)
                        {
                            Log.Write("num tc more than int.MaxValue/2");
                            throw new ArgumentException("num tc more than int.MaxValue/2");
                        }
                        UV0.Capacity = (Int32)num_tc * 2;
                        fmesh.GetTexCoords(UV0);
                    };
                    // The memory-mapped path is taken only when there are texture coordinates, the
                    // mesh is large and the Blender log flag is off; every other case fills UV0 in
                    // memory.
                    if (!(num_tc > 0 && largeMesh && !ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.Blender)))
                    {
                        getTC();
                    }
                    else
                    {
                        Log.Write("use memory map");
                        try
                        {
                            // В этом случае попробуем сделать mmf
                            MMF_Storage mmap = new MMF_Storage();
                            mmap.offset = 0;
                            // Two 4-byte values per coordinate, e.g. 3,000,000 coordinates give
                            // num 6,000,000 and a 24,000,000-byte file.
                            mmap.length = 4 * num_tc * 2;
                            mmap.num = (Int32)num_tc * 2;
                            // GetTempFileName creates an empty file, which CreateFromFile grows to
                            // the given capacity.
                            mmap.filePath = Path.GetTempFileName();
                            using (var mmf = MemoryMappedFile.CreateFromFile(mmap.filePath, FileMode.Open, mmap.MapName, mmap.length))
                            {
                                using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor(mmap.offset, mmap.length))
                                {
                                    fmesh.GetTexCoords(null, accessor);
                                    if (largeMesh)
                                        Log.Write("flushing mmap file...");
                                    accessor.Flush();
                                }
                            }
                            // Set only after the view is flushed and closed; if any step throws,
                            // the coordinates are read into UV0 in memory instead.
                            uvStorage = mmap;
                        }
                        catch (Exception ex)
                        {
                            Log.WriteError("createing uvStorage", ex);
                            Log.Write("try to fill uv in memory..");
                            getTC();
                        }
                    }
                }

                CheckFarMesh(true);

                if (largeMesh)
                    Log.Write("compute guid...");

                CalculateGuid();

                createObjectFunc(this);
            }
        }
        #endregion construct

        /// <summary>
        /// Arrays shared by every split chunk; each chunk reads only its own polygon range.
        /// </summary>
        class FBXMeshSource
        {
            public FbxWrapper.Mesh fmesh;
            public FbxWrapper.Vector3[] verts;
            public FbxWrapper.Polygon[] pols;
            public Guid FakeId;
            public List<Guid> mat_guids;

        }
        /// <summary>
        /// Fills this instance with polygons start_poly up to but not including start_poly +
        /// num_polys, e.g. 1000 and 500 cover 1000..1499, grouping surfaces as the constructor
        /// does. Unlike the constructor it calls AddPoint for every polygon corner instead of once
        /// per vertex, and it reads texture coordinates only for that range.
        /// </summary>
        protected override bool FillSplittedMesh(object meshSrc, MeshSplitInfo msi, bool render_appearance, bool async)
        {
            int start_poly = msi.start_poly;
            int num_polys = msi.num_polys;
            MeshData meshData = msi.meshData;

            int end_poly = start_poly + num_polys;

            Indexes.Capacity = num_polys * 3;

            FBXMeshSource ms = meshSrc as FBXMeshSource;

            var pols = ms.pols;
            var FakeId = ms.FakeId;
            var mat_guids = ms.mat_guids;
            var verts = ms.verts;

            for (int ii = start_poly; ii < end_poly; ++ii)
            {
                var polygon = pols[ii];
                int material_idx = ms.fmesh.GetMaterialId(ii);
                material_idx = material_idx < 0 ? 0 : (material_idx > mat_guids.Count - 1 ? mat_guids.Count - 1 : material_idx);
                if (ii == start_poly)
                    CreateNewSurface(material_idx, mat_guids, FakeId, meshData, polygon);
                else if (mat_guids.Count == 0 || mat_guids[material_idx] == meshData.skinMaterials.Last())
                    MergeNewSurface(polygon);
                else
                    CreateNewSurface(material_idx, mat_guids, FakeId, meshData, polygon);

                foreach (var index in polygon.Indices)
                {
                    var v = verts[index];
                    AddPoint(v.X, v.Y, v.Z, false);
                }
            }

            if (render_appearance)
            {
                ms.fmesh.GetTexCoords(UV0, null, start_poly, end_poly);
            }

            Indexes.Clear();
            return true;
        }



        /// <summary>
        /// Opens a surface at the current triangle count and records its material in
        /// meshData.skinMaterials: the clamped guid, or FakeId when there are no material guids.
        /// Polygons are fan-triangulated from the first corner, so n corners give n - 2 triangles,
        /// e.g. corners 0,1,2,3 give (0,1,2) and (0,2,3); with noIndices the surface has no faces.
        /// </summary>
        public void CreateNewSurface(int matIdx, List<Guid> mat_guids, Guid FakeId, MeshData meshData, FbxWrapper.Polygon polygon, bool noIndices = false)
        {
            if (mat_guids.Count > 0)
                meshData.skinMaterials.Add(mat_guids[matIdx]);
            else
                meshData.skinMaterials.Add(FakeId);

            SurfaceDef curSurf = new SurfaceDef();
            curSurf.first_face = Indexes.Count / 3;
            if (!noIndices)
            {
                for (int ii = 0; ii < polygon.Indices.Length - 2; ++ii)
                {
                    Indexes.Add((uint)polygon.Indices[0]);
                    Indexes.Add((uint)polygon.Indices[ii + 1]);
                    Indexes.Add((uint)polygon.Indices[ii + 2]);
                }
            }
            curSurf.face_count = Indexes.Count / 3 - curSurf.first_face;
            data.surfaces.Add(curSurf);

        }

        /// <summary>
        /// Appends the polygon's fan triangles to the last surface and recomputes its face count,
        /// so a surface must already exist; a polygon with fewer than three corners adds nothing.
        /// </summary>
        public void MergeNewSurface(FbxWrapper.Polygon polygon, bool noIndices = false)
        {
            if (!noIndices)
            {
                for (int ii = 0; ii < polygon.Indices.Length - 2; ++ii)
                {
                    Indexes.Add((uint)polygon.Indices[0]);
                    Indexes.Add((uint)polygon.Indices[ii + 1]);
                    Indexes.Add((uint)polygon.Indices[ii + 2]);
                }
            }
            data.surfaces.Last().face_count = Indexes.Count / 3 - data.surfaces.Last().first_face;
        }
    }
}
