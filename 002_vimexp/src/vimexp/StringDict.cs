// New in the build: written from its callers (vStringsDictionary, SceneDef in co.dto.cs), in the style of MeshDesc.
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using vim;

namespace vimexp
{
    /// <summary>
    /// Where the scene's string dictionary starts in the .vimexp file. Key byte 10 is field 1,
    /// length-delimited.
    /// </summary>
    public class StringDict
    {
        /// <summary>
        /// Null until field 1 is read. Serialize writes nothing for a null storage, so an empty
        /// StringDict serialises to zero bytes.
        /// </summary>
        public StorageDef storage { get; set; }

        public static StringDict DeserializeLengthDelimited(Stream stream)
        {
            var result = new StringDict();
            DeserializeLengthDelimited(stream, result);
            return result;
        }

        /// <summary>
        /// Only one key is known, so it is tested directly instead of with a switch; any other
        /// field is skipped by its wire type.
        /// </summary>
        public static StringDict DeserializeLengthDelimited(Stream stream, StringDict instance)
        {
            // With a prefix of 0, the loop stops at once and the instance comes back unchanged.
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
                if (keyByte == 10)
                {
                    // A repeated field 1 is read into the existing StorageDef rather than
                    // replacing it.
                    if (instance.storage == null)
                        instance.storage = StorageDef.DeserializeLengthDelimited(stream);
                    else
                        StorageDef.DeserializeLengthDelimited(stream, instance.storage);
                    continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0u)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static void Serialize(Stream stream, StringDict instance)
        {
            if (instance.storage != null)
            {
                stream.WriteByte(10);
                // The storage is buffered first because its varint length has to come before its
                // bytes. GetBuffer's array may be longer than the content, so exactly
                // storageLength bytes are copied.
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
