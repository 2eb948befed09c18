// New in the build: the scene definition that the scene processor's core writes beside a converted
// part (the file "scene"), as a protocol-buffers message. This class reads its blob list (field 1), the runs of
// objects, fragments and materials (fields 2 to 4, see Storage3Def), the scene box (field 5: centre x, y, z, then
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
                if (keyByte == 18 || keyByte == 26 || keyByte == 34)
                {
                    var list = keyByte == 18 ? instance.objs : keyByte == 26 ? instance.fragments : instance.materials;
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
            foreach (var (key, list) in new[] { (18, instance.objs), (26, instance.fragments), (34, instance.materials) })
                foreach (var st in list)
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
