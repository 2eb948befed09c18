// New in the build: written from its callers (SceneTexture, SceneDef in co.dto.cs), in the style of MeshDesc.
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using vim;

namespace vimexp
{
    /// <summary>
    /// A texture of the scene: id, source file name and where its bytes are stored in the
    /// .vimexp file. Key bytes 10, 18 and 26 are fields 1 to 3, length-delimited.
    /// </summary>
    public class TextureDesc
    {
        /// <summary>
        /// A field rather than a property, so the Guid reader can fill it by ref.
        /// </summary>
        public Guid id;

        public string file_name { get; set; }

        public StorageDef storage { get; set; }

        public static TextureDesc DeserializeLengthDelimited(Stream stream)
        {
            var result = new TextureDesc();
            DeserializeLengthDelimited(stream, result);
            return result;
        }

        /// <summary>
        /// Members are not cleared first; each keeps its earlier value unless its key appears in
        /// this message.
        /// </summary>
        public static TextureDesc DeserializeLengthDelimited(Stream stream, TextureDesc instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position > limit)
                    throw new InvalidOperationException("Read past max limit");
                if (stream.Position == limit)
                    break;
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                // Key bytes 10, 18 and 26 each end in continue; any other byte falls through to
                // the skip after the switch.
                switch (keyByte)
                {
                    case 10:
                        Guid.DeserializeLengthDelimited(stream, ref instance.id);
                        continue;
                    case 18:
                        // ReadString consumes its own length prefix, and a repeated field 2
                        // overwrites the earlier name.
                        instance.file_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        if (instance.storage == null)
                            instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                        else
                            StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                        // As in StringDict, a repeated field 3 is read into the existing
                        // StorageDef rather than a new one.
                        continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0u)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static void Serialize(Stream stream, TextureDesc instance)
        {
            // The id is always written, even when it holds its default value. file_name and
            // storage are omitted when null, and a reader then leaves those members as they were.
            stream.WriteByte(10);
            using (var idBuffer = new MemoryStream())
            {
                Guid.Serialize(idBuffer, instance.id);
                uint idLength = (uint)idBuffer.Length;
                ProtocolParser.WriteUInt32(stream, idLength);
                // Only idLength bytes are copied, because the array from GetBuffer can be larger
                // than what was written.
                stream.Write(idBuffer.GetBuffer(), 0, (int)idLength);
            }
            if (instance.file_name != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.file_name);
            }
            if (instance.storage != null)
            {
                stream.WriteByte(26);
                using (var storageBuffer = new MemoryStream())
                {
                    StorageDef.Serialize(storageBuffer, instance.storage);
                    uint storageLength = (uint)storageBuffer.Length;
                    ProtocolParser.WriteUInt32(stream, storageLength);
                    stream.Write(storageBuffer.GetBuffer(), 0, (int)storageLength);
                }
            }
        }
    }
}
