/*
 * Wraps one optional NColorGroup as protobuf field 1, stored as a length-delimited embedded
 * message. Decoding hands key byte 10 to NColorGroup's prefixed reader and skips every other
 * field. Encoding writes the group only when it is set. The three decode entry points mirror
 * NColorGroup's: to end of stream, after a varint length prefix, or over a caller-given byte
 * count. The last two must stop exactly at the computed end.
 */
namespace vim
{
    public class NColorSelect
    {
        /// <summary>
        /// Stays null until field 1 is read. A null group encodes to no bytes, and decoding no
        /// bytes leaves it null, so an empty selection survives a round trip.
        /// </summary>
        public NColorGroup group { get; set; }

        /// <summary>
        /// Consumes the stream to its end.
        /// </summary>
        public static NColorSelect Deserialize(global::System.IO.Stream stream)
        {
            var instance = new NColorSelect();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint body length, then the body.
        /// </summary>
        public static NColorSelect DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            NColorSelect instance = new NColorSelect();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Takes the body length from the caller instead of a prefix.
        /// </summary>
        public static NColorSelect DeserializeLength(global::System.IO.Stream stream, int length)
        {
            NColorSelect instance = new NColorSelect();
            DeserializeLength(stream, length, instance);
            return instance;
        }
			
        public static NColorSelect Deserialize(byte[] buffer)
        {
            NColorSelect instance = new NColorSelect();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance, so a group it already holds is updated in place.
        /// </summary>
        public static NColorSelect Deserialize(byte[] buffer, NColorSelect instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
		
        /// <summary>
        /// No field is reset before reading. A group already present stays when the input lacks
        /// field 1.
        /// </summary>
        public static NColorSelect Deserialize(global::System.IO.Stream stream, NColorSelect instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // 10 is field 1 with wire type 2 (1<<3|2). Every other key, including multi-byte
                // keys, is parsed by ReadKey and skipped.
                if (keyByte != 10)
                {
                    SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                    uint field = key.Field;
                    // Field 0 cannot occur in valid protobuf data.
                    if (field == 0)
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                }
                else
                {
                    // An existing group is merged into rather than replaced. NColorGroup's merge
                    // resets its type to None and appends children, so repeated field 1 entries
                    // accumulate children in one group.
                    if (instance.group == null)
                        instance.group = NColorGroup.DeserializeLengthDelimited(stream);
                    else
                        NColorGroup.DeserializeLengthDelimited(stream, instance.group);
                }
            }
            
            return instance;
        }

        public static NColorSelect DeserializeLengthDelimited(global::System.IO.Stream stream, NColorSelect instance)
        {
            // The end offset is the prefix value plus the position after the prefix: prefix 9 read
            // to position 2 gives limit 11.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    
                    if (keyByte != 10)
                    {
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    }
                    else
                    {
                        if (instance.group == null)
                            instance.group = NColorGroup.DeserializeLengthDelimited(stream);
                        else
                            NColorGroup.DeserializeLengthDelimited(stream, instance.group);
                    }
                    
                    // Goes back to the limit check before reading another key.
                    continue;
                }
                
                // A nested read ran past the declared end, so the message lengths are
                // inconsistent.
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }
        
        public static NColorSelect DeserializeLength(global::System.IO.Stream stream, int length, NColorSelect instance)
        {
            // The limit is measured from the current position, because no prefix is read.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();
                    
                    if (keyByte != 10)
                    {
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                    }
                    else
                    {
                        if (instance.group == null)
                            instance.group = NColorGroup.DeserializeLengthDelimited(stream);
                        else
                            NColorGroup.DeserializeLengthDelimited(stream, instance.group);
                    }
                    
                    continue;
                }
                
                if (stream.Position != limit)
                    throw new global::System.InvalidOperationException("Read past max limit");
                break;
            }

            return instance;
        }
		
        public static void Serialize(global::System.IO.Stream stream, NColorSelect instance)
        {
            // With no group the method writes nothing, and SerializeToBytes returns an empty
            // array.
            if (instance.group != null)
            {
                stream.WriteByte(10);
                // The group is measured in scratch memory first, so its length can be written
                // ahead of it.
                using (var msgroup = new global::System.IO.MemoryStream())
                {
                    NColorGroup.Serialize(msgroup, instance.group);
                    uint lengthgroup = (uint)msgroup.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthgroup);
                    // Only lengthgroup bytes are copied, because GetBuffer can hold unused
                    // capacity beyond that.
                    stream.Write(msgroup.GetBuffer(), 0, (int)lengthgroup);
                }
            }
        }

        public static byte[] SerializeToBytes(NColorSelect instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
	
    }

}
