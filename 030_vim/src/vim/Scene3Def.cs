// New in the build: the scene definition that the scene processor's core writes beside a converted
// part (the file "scene"), as a protocol-buffers message. This class reads its blob list (field 1)
// and keeps every other field as it was read, so a definition rewritten by 028 loses nothing.
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class Scene3Def
    {
        public List<BlobDef> blobs { get; set; } = new List<BlobDef>();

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
            if (instance.otherFields != null)
                stream.Write(instance.otherFields, 0, instance.otherFields.Length);
        }
    }
}
