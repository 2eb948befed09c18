/*
 * Helpers that write values to a BinaryWriter for the export format, plus MeshData, which tracks a
 * mesh with its extra-mesh count, offset and skin materials and splits a large mesh into parts.
 * Counts and lengths go out as 32-bit ints before their items, and strings as a byte count
 * followed by UTF-8 without a byte order mark. SplitMesh builds each part's face range up front,
 * fills the parts in parallel through vMesh.CreateSplittedMesh, and afterwards merges each part's
 * skin materials into this MeshData.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using vimexp;

namespace vim.Vimexp2
{
    using Vector3d = vimexp.Vector3d;
    internal static class Utils
    {
        /// <summary>
        /// Writes the 16 bytes of Guid.ToByteArray, whose first three fields are little-endian,
        /// with no length prefix.
        /// </summary>
        public static void WriteGuide(System.Guid guid, BinaryWriter writer)
        {
            var bytes = guid.ToByteArray();
            writer.Write(bytes);
        }
        /// <summary>
        /// !!! writer is not flushed 
        /// </summary>
        public static void WriteFloatArray(float[] arr, int count, BinaryWriter writer)
        {
            // Writes the first count values with no length prefix; a count above arr.Length throws
            // IndexOutOfRangeException. WriteDoubleArray follows the same rule.
            for (var i = 0; i < count; i++)
                writer.Write(arr[i]);
        }

        public static void WriteDoubleArray(double[] arr, int count, BinaryWriter writer)
        {
            for (var i = 0; i < count; i++)
                writer.Write(arr[i]);
        }

        /// <summary>
        /// Return byte length of str encoded in UTF-8
        /// </summary>
        public static int GetStringLengt(string str)
        {
            // Null counts as 0. The result equals the byte count WriteString puts before the text;
            // for example, "é" gives 2.
            if (str == null)
                return 0;
            return EncodingUTF8.GetBytes(str).Length;
        }

        /// <summary>
        /// Copies the values' raw bytes into buf and writes up to buf.Length bytes at a time; T
        /// must be a primitive type for Buffer.BlockCopy. Example: 5 uints with elemSize 4 and an
        /// 8-byte buf give total 20 and writes of 8, 8 and 4 bytes, then c reaches 0 and the loop
        /// ends.
        /// </summary>
        private static void bufferedWrite<T>(BinaryWriter writer, IList<T> array, int elemSize, byte[] buf) where T : struct
        {
            bool haveMore = true;
            int index = 0;
            int total = array.Count * elemSize;
            while (haveMore)
            {
                int c;
                if (index + buf.Length < total)
                    c = buf.Length;
                else
                    c = total - index;
                if (c > 0)
                {
                    System.Buffer.BlockCopy(array.ToArray(), index, buf, 0, c);
                    writer.Write(buf, 0, c);
                    index += c;
                }
                else
                    haveMore = false;
            }
        }

        /// <summary>
        /// A null string is written as empty, so the reader always finds a length, here 0.
        /// </summary>
        public static void WriteString(string str, BinaryWriter writer)
        {
            if (str == null)
                str = string.Empty;
            var bytes = EncodingUTF8.GetBytes(str);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static readonly System.Text.UTF8Encoding EncodingUTF8 = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// Both paths write the same bytes: the count, then each value as 4 bytes.
        /// </summary>
        public static void WriteListUint(IList<uint> array, BinaryWriter writer, byte[] buf = null)
        {
            writer.Write(array.Count);

            if (buf != null)
                bufferedWrite(writer, array, 4, buf);
            else
                foreach (var v in array)
                    writer.Write(v);
        }

        /// <summary>
        /// buf is ignored, and each double is narrowed to float.
        /// </summary>
        public static void WriteListDoubleToFloat(IList<double> array, BinaryWriter writer, byte[] buf = null)
        {
            writer.Write(array.Count);

            foreach (var v in array)
                writer.Write((float) v);
        }

        public static void WriteListDoubleToFloat(List<vimexp.Vector3d> array, BinaryWriter writer, byte[] buf = null)
        {
            // The prefix counts floats, not vectors: 2 vectors write 6 followed by 6 floats.
            writer.Write(array.Count * 3);
            for (int i = 0; i < array.Count; i++)
            {
                writer.Write((float) array[i].x);
                writer.Write((float) array[i].y);
                writer.Write((float) array[i].z);
            }
        }

        /// <summary>
        /// Writes count and then the sequence 0..count-1 as uints; count 3 gives 3, 0, 1, 2. A
        /// count of 0 or less writes only the count.
        /// </summary>
        public static void WriteIndexArray(int count, BinaryWriter writer)
        {
            writer.Write(count);
            for (uint i = 0; i < count; i++)
                writer.Write(i);
        }

        /// <summary>
        /// Null writes a count of 0; otherwise it writes the count, then the uint key and the
        /// string for each entry.
        /// </summary>
        public static void WriteDescriptor(Dictionary<uint, string> props, BinaryWriter writer)
        {
            if (props == null)
            {
                writer.Write(0);
            }
            else
            {
                writer.Write(props.Count);
                foreach (var pair in props)
                {
                    writer.Write(pair.Key);
                    WriteString(pair.Value, writer);
                }
            }
        }

        public static void WriteDescriptor(Dictionary<string, uint> props, BinaryWriter writer)
        {
            if (props == null)
            {
                writer.Write(0);
            }
            else
            {
                writer.Write(props.Count);
                foreach (var pair in props)
                {
                    // Uint first, then string, which gives the same entry layout as the other
                    // overload even though key and value are swapped.
                    writer.Write(pair.Value);
                    WriteString(pair.Key, writer);
                }
            }
        }

        /// <summary>
        /// The same reference, or both null, counts as equal; otherwise lengths must match and each
        /// pair may differ by at most eps.
        /// </summary>
        public static bool is_equalF(float[] a1, float[] a2, float eps = 0.000001f)
        {
            if (a1 == a2)
                return true;
            if (a1 == null || a2 == null || a1.Length != a2.Length)
                return false;

            for (int i = 0; i < a1.Length; i++)
            {
                if (System.Math.Abs(a1[i] - a2[i]) > eps)
                    return false;
            }

            return true;
        }

        public static bool is_equalD(double[] a1, double[] a2, double eps = 0.000001f)
        {
            if (a1 == a2)
                return true;
            if (a1 == null || a2 == null || a1.Length != a2.Length)
                return false;

            for (int i = 0; i < a1.Length; i++)
            {
                if (System.Math.Abs(a1[i] - a2[i]) > eps)
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Gathers what belongs to one source mesh: the main vMesh, how many extra meshes were added,
    /// the first usable offset and the skin materials in order.
    /// </summary>
    public class MeshData
    {
        public int numExtraMeshes = 0;
        public virtual vMesh mesh { get; set; }
        public System.Nullable<Vector3d> vOffset { get; private set; }
        public readonly List<vimexp.Guid> skinMaterials = new List<vimexp.Guid>();
        /// <summary>
        /// Stays -1 until AddMesh stores the first mesh's InstanceId.
        /// </summary>
        public int meshId = -1;

        public bool HasMaterials
        {
            get { return skinMaterials.Count != 0; }
        }

        /// <summary>
        /// Extra meshes plus one when a main mesh is set.
        /// </summary>
        public int MeshesCount
        {
            get
            {
                int r = this.numExtraMeshes;
                if (this.mesh != null)
                    ++r;
                return r;
            }
        }
        
        /// <summary>
        /// The new mesh's start_material_index is the number of skin materials gathered so far, so
        /// its materials follow those already in skinMaterials.
        /// </summary>
        public T CreateMesh<T>() where T: vMesh, new()
        {
            var mesh = new T();
            mesh.data.start_material_index = skinMaterials.Count;
            return mesh;
        }

        public void ApplyMeshOffset(in vimexp.Vector3d vOffset)
        {
            // Replaces the stored offset only when none is set or its squared length is at most
            // 0.0001 (length 0.01). A stored (0.005, 0, 0) gives 0.000025 and is replaced; a
            // stored (1, 0, 0) stays.
            if (!this.vOffset.HasValue || this.vOffset.Value.LenghtSquared <= 0.0001)
                this.vOffset = vOffset;
        }

        /// <summary>
        /// Only the first mesh sets meshId; every call offers the mesh's offset to ApplyMeshOffset.
        /// </summary>
        public void AddMesh(vMesh mesh, bool extra)
        {
            if (this.meshId < 0)
            {
                this.meshId = mesh.InstanceId;
            }
            if (extra)
            {
                this.numExtraMeshes++;
            }
            var vo = mesh.vOffset;
            this.ApplyMeshOffset(vo);
        }

        #region spliting

        /// <summary>
        /// Read from the global settings on every access.
        /// </summary>
        public static int maxFacesPerMesh => ralveto.Utils.GlobalConfig.SettingsInstance.MaxMeshFaces;

        public void SplitMesh<T>
                (
                    int total_polys,
                    object meshSource,
                    bool render_appearance,
                    System.Action<vMesh> createObjectFunc,
                    System.Func<string, bool> setProgressMsg
                ) 
            where T : vMesh, new()
        {
            var start_face_number = 0;
            // Example with maxFacesPerMesh 100 and 250 faces: parts start at 0, 100 and 200 with
            // 100, 100 and 50 faces, and num_meshes is 250 / 100 + 1 = 3. num_meshes only feeds
            // the log and progress text.
            var num_faces = System.Math.Min(maxFacesPerMesh, total_polys);

            int num_meshes = total_polys / maxFacesPerMesh + 1;

            Log.Write(string.Format("spliting mesh to {0} parts...", num_meshes));
            var showProgress = false;
            var progressTime = 30000;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long start_tm = sw.ElapsedMilliseconds;
            long last_progress_tm = start_tm;
            var meshSplitInfos = new List<MeshSplitInfo>();
            while (true)
            {
                // Each part gets its own MeshData, so parts collect skin materials separately
                // while running in parallel.
                meshSplitInfos.Add(new MeshSplitInfo()
                {
                    mesh = this.CreateMesh<T>(),
                    num_polys = num_faces,
                    start_poly = start_face_number,
                    meshData = new MeshData()
                });

                start_face_number += num_faces;

                // Relies on total_polys not being negative. With zero faces, a single empty part
                // is created and the loop ends.
                if (total_polys == start_face_number)
                    break;

                var rest_of_faces = total_polys - start_face_number;
                if (rest_of_faces < num_faces)
                    num_faces = rest_of_faces;
            }

            // IsDesktop is always true here, so -1 leaves the degree of parallelism unlimited.
            var IsDesktop = true;
            var parallelOptions = new System.Threading.Tasks.ParallelOptions
                {MaxDegreeOfParallelism = IsDesktop ? -1 : 1};
            int processed_polys = 0;
            // Parts run concurrently, so createObjectFunc and setProgressMsg may be called from
            // several threads. A false return from CreateSplittedMesh stops further parts from
            // starting.
            System.Threading.Tasks.Parallel.ForEach(meshSplitInfos,
                parallelOptions,
                (msi, loopState) =>
                {
                    //-----------------------------------------
                    // parallel computing
                    //-----------------------------------------

                    if (!msi.mesh.CreateSplittedMesh(this, meshSource, msi, render_appearance, true))
                        loopState.Stop();

                    // Parts that end up with no points create no object.
                    if (msi.mesh.NumPoints > 0)
                        createObjectFunc.Invoke(msi.mesh);

                    //-----------------------------------------
                    // progress
                    //-----------------------------------------
                    processed_polys += msi.num_polys;
                    // No progress is shown during the first 30 seconds; after that a message goes
                    // out at most every 500 ms, and setProgressMsg returning true stops the loop.
                    if (!showProgress)
                    {
                        if (sw.ElapsedMilliseconds - start_tm > progressTime)
                        {
                            showProgress = true;
                        }
                    }
                    else
                    {
                        if ((sw.ElapsedMilliseconds - last_progress_tm) > 500)
                        {
                            last_progress_tm = sw.ElapsedMilliseconds;
                            if (setProgressMsg($"splitting mesh : {processed_polys / maxFacesPerMesh} of {num_meshes}"))
                                loopState.Stop();
                        }
                    }
                });
            // Merges in part order, not completion order, so the skin material order matches the
            // face ranges.
            foreach (var pair in meshSplitInfos)
            {
                this.skinMaterials.AddRange(pair.meshData.skinMaterials);
            }
        }

        #endregion
    };
}
