// New in the build: the scene definition that the scene processor's core writes beside a converted
// part (the file "scene"), as a protocol-buffers message. This class reads its blob list (field 1), the runs of
// objects, fragments and materials (fields 2 to 4, see Storage3Def), of textures and trees (fields 7 to 12), the scene box (field 5: centre x, y, z, then
// size) and the point cloud (field 6, a PointCloudJS), and keeps every other field as it was read, so a definition rewritten by 028
// loses nothing.
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class Scene3Def
    {
        public List<BlobDef> blobs { get; set; } = new List<BlobDef>();
        public List<Storage3Def> objs { get; set; } = new List<Storage3Def>();
        public List<Storage3Def> fragments { get; set; } = new List<Storage3Def>();
        public List<Storage3Def> materials { get; set; } = new List<Storage3Def>();
        public List<double> scene_box { get; set; } = new List<double>();
        /// <summary>
        /// Runs of Texture3Def records: plain, DXT, PVRTC, and the 8192-pixel plain and DXT sets (fields 7 to 11).
        /// </summary>
        public List<Storage3Def> textures { get; set; } = new List<Storage3Def>();
        public List<Storage3Def> textures_dxt { get; set; } = new List<Storage3Def>();
        public List<Storage3Def> textures_pvrtc { get; set; } = new List<Storage3Def>();
        public List<Storage3Def> textures_hires { get; set; } = new List<Storage3Def>();
        public List<Storage3Def> textures_dxt_hires { get; set; } = new List<Storage3Def>();
        /// <summary>
        /// Where the bounding-volume tree (a point cloud's octree nodes) is stored (field 12).
        /// </summary>
        public List<Storage3Def> trees { get; set; } = new List<Storage3Def>();

        /// <summary>
        /// The runs of records by the key byte of their field (length-delimited fields 2-4 and 7-12); null for other keys.
        /// </summary>
        List<Storage3Def> Runs(int keyByte)
        {
            switch (keyByte)
            {
                case 18: return objs;
                case 26: return fragments;
                case 34: return materials;
                case 58: return textures;
                case 66: return textures_dxt;
                case 74: return textures_pvrtc;
                case 82: return textures_hires;
                case 90: return textures_dxt_hires;
                case 98: return trees;
                default: return null;
            }
        }
        /// <summary>
        /// A point cloud part's description (the PointCloudJS message: version, bounding box, point attributes,
        /// content hash, scale, hierarchy step size, ...).
        /// </summary>
        public PointCloudJS point_cloud_js { get; set; }

        byte[] otherFields;

        public static Scene3Def Deserialize(Stream stream)
        {
            var instance = new Scene3Def();
            var others = new MemoryStream();
            while (true)
            {
                long start = stream.Position;
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                if (keyByte == 10)
                {
                    instance.blobs.Add(BlobDef.Deserialize(ProtocolParser.ReadBytes(stream)));
                    continue;
                }
                var list = instance.Runs(keyByte);
                if (list != null)
                {
                    list.Add(Storage3Def.Deserialize(ProtocolParser.ReadBytes(stream)));
                    continue;
                }
                if (keyByte == 41)
                {
                    instance.scene_box.Add(new BinaryReader(stream).ReadDouble());
                    continue;
                }
                if (keyByte == 50)
                {
                    instance.point_cloud_js = PointCloudJS.Deserialize(ProtocolParser.ReadBytes(stream));
                    continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
                long end = stream.Position;
                stream.Position = start;
                var field = new byte[end - start];
                stream.Read(field, 0, field.Length);
                others.Write(field, 0, field.Length);
            }
            instance.otherFields = others.ToArray();
            return instance;
        }

        public static void Serialize(Stream stream, Scene3Def instance)
        {
            foreach (var blob in instance.blobs)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteBytes(stream, BlobDef.SerializeToBytes(blob));
            }
            foreach (var key in new[] { 18, 26, 34, 58, 66, 74, 82, 90, 98 })
                foreach (var st in instance.Runs(key))
                {
                    stream.WriteByte((byte)key);
                    ProtocolParser.WriteBytes(stream, Storage3Def.SerializeToBytes(st));
                }
            foreach (var d in instance.scene_box)
            {
                stream.WriteByte(41);
                stream.Write(System.BitConverter.GetBytes(d), 0, 8);
            }
            if (instance.point_cloud_js != null)
            {
                stream.WriteByte(50);
                ProtocolParser.WriteBytes(stream, PointCloudJS.SerializeToBytes(instance.point_cloud_js));
            }
            if (instance.otherFields != null)
                stream.Write(instance.otherFields, 0, instance.otherFields.Length);
        }
    }
}
