/*
 * Encodes and decodes a visibility selection in the protobuf wire format. It has an optional
 * embedded NVisGroup (field 1, key 10, length-delimited) and two integer varints: discipline
 * (field 2, key 16) and sceneVisibility (field 3, key 24). Decoding passes field 1 to NVisGroup's
 * prefixed reader, reusing an existing group when one is present, and skips unknown fields. The
 * three decode entry points differ only in where the message ends: end of stream, a varint length
 * prefix, or a caller-given byte count. Encoding writes the group only when set, then always
 * writes both integers.
 */
namespace vim
{
    public class NVisSelect
    {
        /// <summary>
        /// Field 1. It is null until decoded, and it is left out of the encoding when null.
        /// </summary>
        public NVisGroup group { get; set; }

        /// <summary>
        /// Field 2, always written.
        /// </summary>
        public int discipline { get; set; }

        /// <summary>
        /// Field 3, always written.
        /// </summary>
        public int sceneVisibility { get; set; }

        /// <summary>
        /// Parses until the stream reports its end.
        /// </summary>
        public static NVisSelect Deserialize(global::System.IO.Stream stream)
        {
            var instance = new NVisSelect();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint length first, then stops exactly at that many bytes.
        /// </summary>
        public static NVisSelect DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            NVisSelect instance = new NVisSelect();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Uses the given length in place of a prefix.
        /// </summary>
        public static NVisSelect DeserializeLength(global::System.IO.Stream stream, int length)
        {
            NVisSelect instance = new NVisSelect();
            DeserializeLength(stream, length, instance);
            return instance;
        }
			
        public static NVisSelect Deserialize(byte[] buffer)
        {
            NVisSelect instance = new NVisSelect();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance, leaving fields the input does not carry unchanged.
        /// </summary>
        public static NVisSelect Deserialize(byte[] buffer, NVisSelect instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
		
        /// <summary>
        /// Nothing is cleared before parsing, so this works as a merge: each field the input
        /// contains overwrites the old value or updates the existing group.
        /// </summary>
        public static NVisSelect Deserialize(global::System.IO.Stream stream, NVisSelect instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    // Key 10 is field 1 with wire type 2. An existing group is handed to
                    // NVisGroup's two-argument overload so that it is updated in place.
                    case 10:
                        if (instance.group == null)
                            instance.group = NVisGroup.DeserializeLengthDelimited(stream);
                        else
                            NVisGroup.DeserializeLengthDelimited(stream, instance.group);
                        continue;
                    case 16:
                        instance.discipline = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.sceneVisibility = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // Keys this switch does not list, including multi-byte ones, are completed
                        // by ReadKey and skipped.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        // Field 0 does not exist in the protobuf format, so the input is treated
                        // as corrupt.
                        if (field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            
            return instance;
        }

        public static NVisSelect DeserializeLengthDelimited(global::System.IO.Stream stream, NVisSelect instance)
        {
            // The end offset is the varint prefix plus the position after it: prefix 4 at position
            // 12 gives limit 16.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // The stream ended before the declared body length was read.
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    
                    switch (keyByte)
                    {
                        case 10:
                            if (instance.group == null)
                                instance.group = NVisGroup.DeserializeLengthDelimited(stream);
                            else
                                NVisGroup.DeserializeLengthDelimited(stream, instance.group);
                            continue;
                        case 16:
                            instance.discipline = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.sceneVisibility = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
                
                // Stopping past the limit means a field crossed the message boundary.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }
        
        public static NVisSelect DeserializeLength(global::System.IO.Stream stream, int length, NVisSelect instance)
        {
            // The limit is the current position plus the caller's length.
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
                        case 10:
                            if (instance.group == null)
                                instance.group = NVisGroup.DeserializeLengthDelimited(stream);
                            else
                                NVisGroup.DeserializeLengthDelimited(stream, instance.group);
                            continue;
                        case 16:
                            instance.discipline = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 24:
                            instance.sceneVisibility = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
		
        public static void Serialize(global::System.IO.Stream stream, NVisSelect instance)
        {
            // With group null, discipline 2 and sceneVisibility 1, the output is 10 02 18 01: four
            // bytes with no field 1 entry.
            if (instance.group != null)
            {
                stream.WriteByte(10);
                // The group is encoded into scratch memory so its byte count is known before it is
                // written.
                using (var msgroup = new global::System.IO.MemoryStream())
                {
                    NVisGroup.Serialize(msgroup, instance.group);
                    uint lengthgroup = (uint)msgroup.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthgroup);
                    // Copies only the written bytes, because the buffer from GetBuffer can be
                    // longer than the data.
                    stream.Write(msgroup.GetBuffer(), 0, (int)lengthgroup);
                }
            }
            // The integers are written even when zero, unlike the group, which is skipped when
            // null.
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
            stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneVisibility);
        }

        public static byte[] SerializeToBytes(NVisSelect instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray returns only the written bytes.
                return ms.ToArray();
            }
        }
	
    }

}
