/*
 * Encodes and decodes a tree of color groups in the protocol buffers wire format, using
 * SilentOrbit's ProtocolParser for varints and keys. Each node carries an index (field 1), an ARGB
 * color (field 2), any number of nested child nodes (field 3) and a group type (field 4). Decoding
 * has three entry points: read to the end of the stream, read a varint length prefix first, or
 * read a byte count the caller supplies. Children always use the length-prefixed form, which
 * recurses back into this class. Encoding writes each child into a scratch MemoryStream so its
 * length can be written before its bytes.
 */
namespace vim
{
    public class NColorGroup
    {
        /// <summary>
        /// Field 1, a varint. It is decoded with ReadUInt64 and cast to int, and encoded by casting
        /// back to ulong.
        /// </summary>
        public int index { get; set; }

        /// <summary>
        /// Field 2, a 32-bit varint holding the packed color.
        /// </summary>
        public uint color_argb { get; set; }

        /// <summary>
        /// Field 3, repeated. Every decode path creates this list when it is null, so a decoded
        /// node has an empty list rather than null when it has no children.
        /// </summary>
        public global::System.Collections.Generic.List<NColorGroup> childs { get; set; }

        /// <summary>
        /// Field 4, a varint cast to the enum. Every decode resets it to None, so an input without
        /// field 4 yields None.
        /// </summary>
        public ColorGroup.GroupType type { get; set; }

        /// <summary>
        /// Reads until ReadByte returns -1, so the message must be the last thing in the stream.
        /// </summary>
        public static NColorGroup Deserialize(global::System.IO.Stream stream)
        {
            var instance = new NColorGroup();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count before the body. This is the form used for each nested
        /// child.
        /// </summary>
        public static NColorGroup DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            NColorGroup instance = new NColorGroup();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static NColorGroup DeserializeLength(global::System.IO.Stream stream, int length)
        {
            NColorGroup instance = new NColorGroup();
            DeserializeLength(stream, length, instance);
            return instance;
        }
			
        /// <summary>
        /// The MemoryStream covers the whole array, so every byte of it is parsed as one message.
        /// </summary>
        public static NColorGroup Deserialize(byte[] buffer)
        {
            NColorGroup instance = new NColorGroup();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into an existing instance instead of creating one. The merge rules are described
        /// on the stream overload below.
        /// </summary>
        public static NColorGroup Deserialize(byte[] buffer, NColorGroup instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
		
        /// <summary>
        /// Merging rules: index and color_argb keep their old values unless the stream sets them,
        /// type is reset first, and decoded children are appended to any children already in the
        /// list. When a scalar field appears more than once, the last value wins.
        /// </summary>
        public static NColorGroup Deserialize(global::System.IO.Stream stream, NColorGroup instance)
        {
            if (instance.childs == null)
                instance.childs = new global::System.Collections.Generic.List<NColorGroup>();
            instance.type = ColorGroup.GroupType.None;
            while (true)
            {
                // End of stream is the only end marker in this unbounded form.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // A one-byte key is (field << 3) | wire type. 8 is field 1 varint, 16 is field 2
                // varint, 26 is field 3 length-delimited (3<<3|2), and 32 is field 4 varint.
                switch (keyByte)
                {
                    case 8:
                        instance.index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.color_argb = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                        continue;
                    case 26:
                        // Each occurrence adds one new child. The child reads its own length
                        // prefix, so a nested tree of any depth decodes recursively.
                        instance.childs.Add(NColorGroup.DeserializeLengthDelimited(stream));
                        continue;
                    case 32:
                        instance.type = (ColorGroup.GroupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // Keys for fields above 15, or with other wire types, end up here. ReadKey
                        // is given the byte already consumed so it can finish decoding the key.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        // Field number 0 is not allowed in the protobuf format, so seeing it means
                        // the bytes are not a valid message.
                        if (field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // Skips the value according to its wire type, so unknown fields are
                        // ignored rather than rejected.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            
            return instance;
        }

        public static NColorGroup DeserializeLengthDelimited(global::System.IO.Stream stream, NColorGroup instance)
        {
            if (instance.childs == null)
                instance.childs = new global::System.Collections.Generic.List<NColorGroup>();
            instance.type = ColorGroup.GroupType.None;
            // The prefix counts only the body. The end offset is that count added to the position
            // just after the prefix: a prefix of 5 that leaves the stream at 11 gives a limit of
            // 16. Reading Position requires a stream that supports it, such as a MemoryStream.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // The body is shorter than its prefix promised.
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    
                    switch (keyByte)
                    {
                        case 8:
                            instance.index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.color_argb = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                            continue;
                        case 26:
                            instance.childs.Add(NColorGroup.DeserializeLengthDelimited(stream));
                            continue;
                        case 32:
                            instance.type = (ColorGroup.GroupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
                
                // A field whose value ran past the limit leaves Position beyond it, and that is
                // reported here rather than silently read into the next message.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }
        
        public static NColorGroup DeserializeLength(global::System.IO.Stream stream, int length, NColorGroup instance)
        {
            if (instance.childs == null)
                instance.childs = new global::System.Collections.Generic.List<NColorGroup>();
            instance.type = ColorGroup.GroupType.None;
            // Same as the prefixed form, except the body length comes from the caller and nothing
            // is read for it.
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
                            instance.index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.color_argb = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                            continue;
                        case 26:
                            instance.childs.Add(NColorGroup.DeserializeLengthDelimited(stream));
                            continue;
                        case 32:
                            instance.type = (ColorGroup.GroupType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
		
        public static void Serialize(global::System.IO.Stream stream, NColorGroup instance)
        {
            // All three scalar fields are written even when they hold zero or default values, so
            // each encoded node is at least six bytes.
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.index);
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)instance.color_argb);
            if (instance.childs != null)
            {
                foreach (var instanceChilds in instance.childs)
                {
                        stream.WriteByte(26);
                        // The child is encoded into scratch memory first, because its length
                        // prefix has to come before its bytes.
                        using (var msChilds = new global::System.IO.MemoryStream())
                        {
                            NColorGroup.Serialize(msChilds, instanceChilds);
                            uint lengthChilds = (uint)msChilds.Length;
                            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthChilds);
                            // GetBuffer may return a buffer larger than the data written, so only
                            // the first lengthChilds bytes are copied.
                            stream.Write(msChilds.GetBuffer(), 0, (int)lengthChilds);
                        }
                }
            }
            // The type is written after the children; readers accept fields in any order.
            stream.WriteByte(32);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
        }

        public static byte[] SerializeToBytes(NColorGroup instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray returns only the bytes written, unlike GetBuffer.
                return ms.ToArray();
            }
        }
	
    }

}
