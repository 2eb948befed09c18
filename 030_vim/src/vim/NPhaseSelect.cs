/*
 * Encodes and decodes three integer settings as protobuf varint fields: sceneState (field 1, key
 * 8), activeId (field 2, key 16) and filter (field 3, key 24). Decoding reads one-byte keys,
 * stores known fields, skips unknown ones, and rejects field number 0. The whole-stream form stops
 * at end of stream. The prefixed and explicit-length forms stop at a computed offset and throw if
 * a read passes it. Encoding always writes all three fields in field order, so a decode of that
 * output sets every field.
 */
namespace vim
{
    public class NPhaseSelect
    {
        /// <summary>
        /// Field 1. It is reset to 0 at the start of every decode.
        /// </summary>
        public int sceneState { get; set; }

        /// <summary>
        /// Field 2. It is not reset by decoding, so merging into an existing instance keeps its old
        /// value when the field is absent.
        /// </summary>
        public int activeId { get; set; }

        /// <summary>
        /// Field 3. Like activeId, it survives a merge when the input does not carry it.
        /// </summary>
        public int filter { get; set; }

        /// <summary>
        /// Reads the rest of the stream as one message.
        /// </summary>
        public static NPhaseSelect Deserialize(global::System.IO.Stream stream)
        {
            var instance = new NPhaseSelect();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint length prefix, then exactly that many bytes.
        /// </summary>
        public static NPhaseSelect DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            NPhaseSelect instance = new NPhaseSelect();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the body length, and no prefix is read.
        /// </summary>
        public static NPhaseSelect DeserializeLength(global::System.IO.Stream stream, int length)
        {
            NPhaseSelect instance = new NPhaseSelect();
            DeserializeLength(stream, length, instance);
            return instance;
        }
			
        public static NPhaseSelect Deserialize(byte[] buffer)
        {
            NPhaseSelect instance = new NPhaseSelect();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the supplied instance. Only sceneState is cleared first.
        /// </summary>
        public static NPhaseSelect Deserialize(byte[] buffer, NPhaseSelect instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
		
        /// <summary>
        /// Only sceneState is cleared before parsing. activeId and filter keep their values unless
        /// the stream sets them, and repeated keys let the last value win.
        /// </summary>
        public static NPhaseSelect Deserialize(global::System.IO.Stream stream, NPhaseSelect instance)
        {
            instance.sceneState = (int)0;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // Each key is (field << 3) | 0 for a varint: 1<<3 = 8, 2<<3 = 16, 3<<3 = 24.
                switch (keyByte)
                {
                    case 8:
                        instance.sceneState = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.activeId = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.filter = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // Multi-byte keys also land here. ReadKey is passed the first byte so it
                        // can finish the key.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // The value is skipped according to its wire type, which leaves the stream
                        // at the next key.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            
            return instance;
        }

        public static NPhaseSelect DeserializeLengthDelimited(global::System.IO.Stream stream, NPhaseSelect instance)
        {
            instance.sceneState = (int)0;
            // Limit is body length plus the position after the prefix: prefix 7 read to position 1
            // gives limit 8.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // The input ran out before the declared length was reached.
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    
                    switch (keyByte)
                    {
                        case 8:
                            instance.sceneState = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.activeId = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.filter = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                
                // Position past the limit means a value overlapped the end of this message.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }
        
        public static NPhaseSelect DeserializeLength(global::System.IO.Stream stream, int length, NPhaseSelect instance)
        {
            instance.sceneState = (int)0;
            // The byte count is added to the current position; a length of 0 reads nothing and
            // returns at once.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    
                    switch (keyByte)
                    {
                        case 8:
                            instance.sceneState = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.activeId = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.filter = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = key.Field;
                            if (field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }
		
        public static void Serialize(global::System.IO.Stream stream, NPhaseSelect instance)
        {
            // Fields are written even when zero. For sceneState 1, activeId 300 and filter 0 the
            // bytes are 08 01 10 AC 02 18 00: 300 takes two varint bytes, 0xAC then 0x02.
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneState);
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.activeId);
            stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.filter);
        }

        /// <summary>
        /// Returns a fresh array holding exactly the encoded bytes.
        /// </summary>
        public static byte[] SerializeToBytes(NPhaseSelect instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
	
    }

}
