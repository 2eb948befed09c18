// New in the build: the records of a converted scene part, written from their readers (the viewer's CadPart,
// ObjectMem, MaterialMem, FragmentMem; ExportToIFC's vimed.CadPart). Object3Def, Material3Def and Fragment3Def are
// stored as raw sequential records in the part's blobs; Storage3Def says where (Scene3Def's objs, materials, fragments).
using System.IO;
using System.Runtime.InteropServices;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// One run of records in a blob: blob_index into Scene3Def.blobs, the byte offset and length of the run, how
    /// many records it holds and their storage format (message fields 1 to 5).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Storage3Def
    {
        public int blob_index;
        public int format;
        public long offset;
        public long lenght;
        public int items_count;

        /// <summary>
        /// How a texture's data is stored (the viewer reads format as one of these).
        /// </summary>
        public enum Format
        {
            Jpeg,
            Png,
            ETC2_RGBA8,
            DXT5_RGBA,
            PVRTC4_RGBA,
            PVRTC2_RGBA,
            PVRTC4_RGB,
            PVRTC2_RGB,
        }

        public static Storage3Def Deserialize(byte[] buffer)
        {
            var res = new Storage3Def();
            using (var stream = new MemoryStream(buffer))
                while (stream.Position < stream.Length)
                {
                    var key = ProtocolParser.ReadKey((byte)stream.ReadByte(), stream);
                    switch (key.Field)
                    {
                        case 1: res.blob_index = (int)ProtocolParser.ReadUInt64(stream); break;
                        case 2: res.offset = (long)ProtocolParser.ReadUInt64(stream); break;
                        case 3: res.lenght = (long)ProtocolParser.ReadUInt64(stream); break;
                        case 4: res.items_count = (int)ProtocolParser.ReadUInt64(stream); break;
                        case 5: res.format = (int)ProtocolParser.ReadUInt64(stream); break;
                        default: ProtocolParser.SkipKey(stream, key); break;
                    }
                }
            return res;
        }

        public static byte[] SerializeToBytes(Storage3Def instance)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(8); ProtocolParser.WriteUInt64(ms, (ulong)instance.blob_index);
                ms.WriteByte(16); ProtocolParser.WriteUInt64(ms, (ulong)instance.offset);
                ms.WriteByte(24); ProtocolParser.WriteUInt64(ms, (ulong)instance.lenght);
                ms.WriteByte(32); ProtocolParser.WriteUInt64(ms, (ulong)instance.items_count);
                ms.WriteByte(40); ProtocolParser.WriteUInt64(ms, (ulong)instance.format);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Three rows of four: rotation and scale in the first three columns, translation in the fourth.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix3x4f
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
    }

    /// <summary>
    /// One placed object: its matrix, its node in the tree and the run of fragments (meshes) it draws.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Object3Def
    {
        public Matrix3x4f matrix;
        public int tree_index;
        public int bits;
        public int fragment_index;
        public int fragment_count;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Material3Def
    {
        public enum MaterialType { Standard = 0, Mesh = 1, PhongMesh = 2 }

        public int materialType;
        /// <summary>
        /// Bit 1 transparent, bit 2 alpha test.
        /// </summary>
        public int flags;
        public Color diffuse;
        public float transparency;
        public Color specular;
        public float glossness;
        public float alphaTestValue;
        public float angle;
        public float emission;
        public float bumpAmount;
        public int diffuseMap_index;
        public int normalMap_index;
        // Appended after the fields above (the viewer's MaterialMem reads them): the texture's offset and
        // scale, and the face culling the shader's _DoubleSided takes (0 both sides).
        public Vector2 offset;
        public Vector2 scale;
        public int CullMode;
    }

    /// <summary>
    /// One texture: where its data is (storage, whose format is a Storage3Def.Format) and its size
    /// in pixels. Read as raw records by the viewer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Texture3Def
    {
        public Storage3Def storage;
        public int width;
        public int height;
    }

    /// <summary>
    /// One mesh: where its data is (storage, after tree_len bytes of tree header), its counts and material. Data in
    /// the IndexedVertices format: verticesCount times three floats, then indicesCount 16-bit indices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Fragment3Def
    {
        /// <summary>
        /// The primitive kind of a fragment (topology), numbered as the exporters' mesh topologies.
        /// </summary>
        public enum Topology { Triangles = 0, Points = 1, Quads = 2, Lines = 3, LineStrip = 4 }

        public Storage3Def storage;
        public int tree_len;
        public int verticesCount;
        public int indicesCount;
        public int topology;
        public int material_index;
        /// <summary>
        /// Bits of the optional streams: 1 colours, 2 uv1, 4 uv2, 8 normals, 16 tangents.
        /// </summary>
        public int exist;

        public bool exist_colors => (exist & 1) != 0;
        public bool exist_uv1 => (exist & 2) != 0;
        public bool exist_uv2 => (exist & 4) != 0;
        public bool exist_normals => (exist & 8) != 0;
        public bool exist_tangents => (exist & 16) != 0;
    }

    /// <summary>
    /// One point cloud node: where its points are (storage, after tree_len bytes of header), how many, and the
    /// node's address in the point cloud octree (3 bits a level, its level above them). Laid out as Fragment3Def
    /// up to the counts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FragmentPointCloud3Def
    {
        public Storage3Def storage;
        public int tree_len;
        public int verticesCount;
        public uint node_address;
    }
}
