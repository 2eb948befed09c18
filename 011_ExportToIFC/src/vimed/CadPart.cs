/*
 * Reads one converted scene part from its folder storage. Records are stored as runs, each run
 * being an offset and an item count inside a blob. ReadRecords turns these runs into lists of
 * fixed-size structs, and ReadMesh decodes the vertex and index arrays of one fragment. Load
 * drives these in a fixed order for the export handler: first the materials, then every fragment
 * as a mesh with its material attached, and finally the object records together with their count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ExportToIFC;
using vim;
using static ralveto.Project;

namespace vimed
{
    /// <summary>
    /// A converted scene part as the exporter reads it: its materials, fragments (meshes) and objects, from the
    /// record runs of its scene definition (see vim.Storage3Def).
    /// </summary>
    public class CadPart
    {
        public CadPart(Cad cad, ralveto.Project.CadPart cadPartDef, FolderStorage3 storage)
        {
            ProjectCad = cad;
            ProjectCadPart = cadPartDef;
            Storage = storage;
        }

        public Cad ProjectCad { get; }
        public ralveto.Project.CadPart ProjectCadPart { get; }
        public FolderStorage3 Storage { get; }
        public Scene3Def SceneDef => Storage.scene3Def;
        public Object3Def[] Objects { get; private set; } = new Object3Def[0];

        /// <summary>
        /// Feeds the part's meshes to the handler (each with its material), then reads its objects.
        /// </summary>
        public void Load(IExportHandler handler)
        {
            // Materials are read first so that each fragment below can look its material up by
            // index.
            var materials = ReadRecords<Material3Def>(SceneDef.materials).ConvertAll(def => new v5.Material(def, null, null));
            var fragments = ReadRecords<Fragment3Def>(SceneDef.fragments);
            handler.OnSetMeshCount(fragments.Count);
            for (var i = 0; i < fragments.Count; i++)
            {
                var def = fragments[i];
                handler.OnMeshData(new Fragment
                {
                    id = i,
                    material = def.material_index >= 0 && def.material_index < materials.Count ? materials[def.material_index] : null,
                    vertices = ReadMesh(def, out var indices),
                    indices = indices,
                });
            }
            // Objects are read only after every mesh has been handed over, and their count is
            // reported after they are loaded.
            Objects = ReadRecords<Object3Def>(SceneDef.objs).ToArray();
            handler.OnSetObjectsCount(Objects.Length);
        }

        Stream OpenBlob(int blobIndex) => Storage.OpenEntry(SceneDef.blobs[blobIndex].path);

        /// <summary>
        /// Runs are read in list order and their records are appended, so the result holds the
        /// records of all runs concatenated. Each record is Marshal.SizeOf(T) bytes, and the stream
        /// is positioned at the run's offset before reading.
        /// </summary>
        List<T> ReadRecords<T>(List<Storage3Def> runs) where T : struct
        {
            var res = new List<T>();
            var size = Marshal.SizeOf(typeof(T));
            var buffer = new byte[size];
            foreach (var run in runs)
                using (var stream = OpenBlob(run.blob_index))
                {
                    stream.Position = run.offset;
                    for (var i = 0; i < run.items_count; i++)
                    {
                        // A short read means the blob ends inside a run; the exception names the
                        // blob and the record index.
                        if (stream.Read(buffer, 0, size) != size)
                            throw new EndOfStreamException($"blob {run.blob_index}: record {i} of {run.items_count}");
                        // The single buffer is pinned only while PtrToStructure copies one record
                        // out of it, and is then reused for the next record.
                        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                        try { res.Add((T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T))); }
                        finally { handle.Free(); }
                    }
                }
            return res;
        }

        POINT3D[] ReadMesh(Fragment3Def def, out int[] indices)
        {
            using (var stream = OpenBlob(def.storage.blob_index))
            {
                // The mesh data starts tree_len bytes past the fragment's storage offset.
                stream.Position = def.storage.offset + def.tree_len;
                var br = new BinaryReader(stream);
                var vertices = new POINT3D[def.verticesCount];
                for (var i = 0; i < vertices.Length; i++)
                    vertices[i] = new POINT3D(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                indices = new int[def.indicesCount];
                for (var i = 0; i < indices.Length; i++)
                    indices[i] = br.ReadUInt16();
                return vertices;
            }
        }
    }
}
