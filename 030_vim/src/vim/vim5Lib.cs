/*
 * Reads and writes three message types in the Protocol Buffers wire format through the SilentOrbit
 * ProtocolParser helpers: a record of six scalar and string fields, a record of typed value
 * fields, and an id paired with a list of those value records. Each type has the same static entry
 * points, and the byte-array and stream overloads all end in one of three read loops. The loops
 * differ only in where they stop: at end of stream, after a varint length prefix, or after a byte
 * count the caller supplies. Each loop reads a key byte and dispatches on the field and wire-type
 * pairs the type knows; it skips any other key after rejecting field number 0. Serialize writes
 * fields in ascending field-number order, and the collection type nests each value by writing its
 * byte count and then its bytes, which is the shape ValueDTO.DeserializeLengthDelimited reads
 * back.
 */
namespace vim
{
    /// <summary>
    /// Holds six protobuf fields numbered 1 to 6: Id and ValueType travel as varints (wire type 0),
    /// and the four name strings travel as length-prefixed UTF-8 (wire type 2).
    /// </summary>
    public class AttribDTO
    {
        
        /// <summary>
        /// Field 1, key byte 8. Serialize always writes it, so even a default 0 costs two bytes on
        /// the wire.
        /// </summary>
        public long Id { get; set; }
        public string CategoryName { get; set; }
        public string CategoryDisplayName { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Field 6, key byte 48. It is cast to ulong on write and back to int on read, so a
        /// negative value survives the round trip: -1 becomes the ten-byte varint of
        /// 0xFFFFFFFFFFFFFFFF and truncates back to -1.
        /// </summary>
        public int ValueType { get; set; }
        #region ProtoBuf implementation
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static AttribDTO Deserialize(System.IO.Stream stream)
        {
            // Reads to the end of the stream, so the stream must hold exactly one message and
            // nothing after it; on a fresh instance, fields absent from the input keep their
            // defaults (null strings, zero numbers).
            var instance = new AttribDTO();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Stream read length delimited
        /// </summary>
        public static AttribDTO DeserializeLengthDelimited(System.IO.Stream stream)
        {
            // Expects a varint byte-count prefix before the message; reading stops after that many
            // bytes, so further data may follow in the stream.
            var instance = new AttribDTO();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Read the given amount of bytes
        /// </summary>
        public static AttribDTO DeserializeLength(System.IO.Stream stream, int length)
        {
            // No prefix is read here: the caller states how many bytes belong to the message,
            // counted from the current position.
            var instance = new AttribDTO();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static AttribDTO Deserialize(byte[] buffer)
        {
            var instance = new AttribDTO();
            // The using statement scopes only the single Deserialize call, so the memory stream is
            // disposed before the instance is returned; the whole buffer is treated as one
            // message.
            using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static AttribDTO Deserialize(byte[] buffer, AttribDTO instance)
        {
            // Merges into an existing instance: fields present in the buffer overwrite its
            // properties, and absent ones keep their earlier values.
            using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static AttribDTO Deserialize(System.IO.Stream stream, AttribDTO instance)
        {
            // The loop ends only when ReadByte reports end of stream and has no size limit, so an
            // empty stream returns the instance unchanged.
            while (true)
            {
                // Each key byte is (field number << 3) | wire type. With field numbers below 16,
                // every known key fits in one byte, which is why the switch can match on the raw
                // byte.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    // 8 = field 1 with wire type 0 (varint). A repeated occurrence overwrites the
                    // earlier one, so the last value in the stream wins.
                    case 8:
                        instance.Id = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    // 18, 26, 34 and 42 are fields 2 to 5 with wire type 2; ReadString reads a
                    // varint byte count and then that many UTF-8 bytes.
                    case 18:
                        instance.CategoryName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 26:
                        instance.CategoryDisplayName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 42:
                        instance.DisplayName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 48:
                        instance.ValueType = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    // Any other byte lands here and is skipped rather than assigned, including a
                    // known field number sent with an unexpected wire type (for example 9, which
                    // is field 1 as fixed64).
                    default:
                        
                        // ReadKey takes the byte already consumed as the first byte of the key
                        // varint and reads any continuation bytes, so multi-byte keys for field
                        // numbers 16 and up decode correctly.
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        // A field number of 0 is never valid in the wire format, so it signals
                        // that reading has fallen out of step with the data.
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        
                        // SkipKey consumes the payload according to the key's wire type, so a
                        // message carrying fields this class does not know still parses.
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        /// <summary>
        /// Stream read length delimited
        /// </summary>
        public static AttribDTO DeserializeLengthDelimited(System.IO.Stream stream, AttribDTO instance)
        {
            // The prefix is read as a varint. Adding the position after it turns the count into an
            // absolute end offset, which requires a stream that reports Position.
            long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                // Checked before every key, so a field that ends exactly at the limit stops the
                // loop; overshooting means a field's payload ran past the declared length, and the
                // method throws instead of returning a partly read instance.
                if (stream.Position >= length)
                {
                    // For example, a prefix of 8 read with Position then at 1 gives an end of 9,
                    // and the loop exits cleanly only when the fields consume bytes 1 through 8
                    // exactly.
                    if (stream.Position == length)
                        break;
                    
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
                
                // Unlike the unbounded reader, end of stream here is an error, because the prefix
                // promised more bytes than the stream holds.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.Id = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        instance.CategoryName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 26:
                        instance.CategoryDisplayName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 42:
                        instance.DisplayName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 48:
                        instance.ValueType = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        /// <summary>
        /// Stream read length
        /// </summary>
        public static AttribDTO DeserializeLength(System.IO.Stream stream, int length, AttribDTO instance)
        {
            // Same bounded loop as DeserializeLengthDelimited, but the limit comes from the length
            // argument rather than from a prefix in the stream; a length of 0 returns the instance
            // untouched.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
                
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.Id = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        instance.CategoryName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 26:
                        instance.CategoryDisplayName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 42:
                        instance.DisplayName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 48:
                        instance.ValueType = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        /// <summary>
        /// Standard serializer
        /// </summary>
        public static void Serialize(System.IO.Stream stream, AttribDTO instance)
        {
            // Id and ValueType are written unconditionally, so the shortest output is four bytes;
            // for Id 5, Name "ab", ValueType 2 and the other strings null, the bytes are 08 05 22
            // 02 61 62 30 02.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Id);
            
            // Null strings are omitted entirely, while an empty string is still written as its key
            // followed by a zero length.
            if(instance.CategoryName != null)
            {
                stream.WriteByte(18);
                // WriteBytes writes the varint count of the UTF-8 bytes and then the bytes; the
                // count is in bytes, not characters, so "é" gets a prefix of 2.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.CategoryName));
            }
            
            if(instance.CategoryDisplayName != null)
            {
                stream.WriteByte(26);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.CategoryDisplayName));
            }
            
            if(instance.Name != null)
            {
                stream.WriteByte(34);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Name));
            }
            
            if(instance.DisplayName != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.DisplayName));
            }
            
            stream.WriteByte(48);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ValueType);
        }
        
        /// <summary>
        /// Standard serializer
        /// </summary>
        public static byte[] SerializeToBytes(AttribDTO instance)
        {
            // Serializes into a growable memory stream and returns a copy trimmed to the written
            // length; the output has no length prefix, so it pairs with Deserialize(byte[]) rather
            // than DeserializeLengthDelimited.
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
    }
}

namespace vim
{
    /// <summary>
    /// Value of a single attribute
    /// </summary>
    public class ValueDTO
    {
        
        /// <summary>
        /// Field 1, key 8, varint; written even when zero.
        /// </summary>
        public long AttribId { get; set; }
        /// <summary>
        /// Field 2, key 16; it takes the same int-through-ulong round trip as ValueType in
        /// AttribDTO.
        /// </summary>
        public int Type { get; set; }
        /// <summary>
        /// Field 3, key 24, written as the varint of its two's-complement bits, so any negative
        /// value costs ten bytes but reads back exactly.
        /// </summary>
        public long Long { get; set; }
        /// <summary>
        /// Field 4, key 33: wire type 1, eight fixed bytes, written and read through BinaryWriter
        /// and BinaryReader rather than ProtocolParser.
        /// </summary>
        public double Double { get; set; }
        public string String { get; set; }
        /// <summary>
        /// Field 6, key 50: raw bytes behind a varint length prefix, with no text encoding.
        /// </summary>
        public byte[] Blob { get; set; }
        #region ProtoBuf implementation
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static ValueDTO Deserialize(System.IO.Stream stream)
        {
            // Creates a fresh instance and reads to end of stream through the loop below, like the
            // matching AttribDTO overload.
            var instance = new ValueDTO();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Stream read length delimited
        /// </summary>
        public static ValueDTO DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new ValueDTO();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Read the given amount of bytes
        /// </summary>
        public static ValueDTO DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new ValueDTO();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static ValueDTO Deserialize(byte[] buffer)
        {
            var instance = new ValueDTO();
            using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static ValueDTO Deserialize(byte[] buffer, ValueDTO instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static ValueDTO Deserialize(System.IO.Stream stream, ValueDTO instance)
        {
            // The reader wraps the same stream, so ReadDouble advances the position that the
            // ProtocolParser calls also use; it is only used for the eight-byte double field.
            var reader = new System.IO.BinaryReader(stream);
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    case 8:
                        instance.AttribId = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.Type = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 24:
                        instance.Long = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    // 33 = (4 << 3) | 1: field 4 with the 64-bit fixed wire type, read as an IEEE
                    // 754 double in little-endian order.
                    case 33:
                        instance.Double = reader.ReadDouble();
                        break;
                    case 42:
                        instance.String = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 50:
                        // Blob receives the bytes as read, with no UTF-8 decoding, unlike String.
                        instance.Blob = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        break;
                    default:
                        
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        /// <summary>
        /// Stream read length delimited
        /// </summary>
        public static ValueDTO DeserializeLengthDelimited(System.IO.Stream stream, ValueDTO instance)
        {
            var reader = new System.IO.BinaryReader(stream);
            // EvvirelIdValuesCollectionDTO calls this for each nested value, so this prefix is the
            // one its Serialize writes from the scratch stream's length.
            long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                        break;
                    
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
                
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.AttribId = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.Type = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 24:
                        instance.Long = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 33:
                        instance.Double = reader.ReadDouble();
                        break;
                    case 42:
                        instance.String = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 50:
                        instance.Blob = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        break;
                    default:
                        
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        /// <summary>
        /// Stream read length
        /// </summary>
        public static ValueDTO DeserializeLength(System.IO.Stream stream, int length, ValueDTO instance)
        {
            var reader = new System.IO.BinaryReader(stream);
            // The limit is absolute, so the caller's length must cover every key byte, varint and
            // fixed eight-byte double inside the message.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
                
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.AttribId = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.Type = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 24:
                        instance.Long = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 33:
                        instance.Double = reader.ReadDouble();
                        break;
                    case 42:
                        instance.String = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 50:
                        instance.Blob = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        break;
                    default:
                        
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        /// <summary>
        /// Standard serializer
        /// </summary>
        public static void Serialize(System.IO.Stream stream, ValueDTO instance)
        {
            // Used only for the double field; every other field is written to the stream directly.
            var writer = new System.IO.BinaryWriter(stream);
            // Every numeric field is written even at its default, so a ValueDTO with null String
            // and Blob is 15 bytes or more: for AttribId 1, Type 3, Long 7 the output is 08 01 10
            // 03 18 07, then 21 and eight double bytes.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.AttribId);
            
            stream.WriteByte(16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
            
            stream.WriteByte(24);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Long);
            
            // Key 33 must be followed by exactly eight bytes, matching what ReadDouble consumes on
            // the read side.
            stream.WriteByte(33);
            writer.Write(instance.Double);
            
            // String and Blob are written only when non-null; when they are absent, a reader
            // leaves the target instance's properties as they were.
            if(instance.String != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.String));
            }
            
            if(instance.Blob != null)
            {
                stream.WriteByte(50);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.Blob);
            }
        }
        
        /// <summary>
        /// Standard serializer
        /// </summary>
        public static byte[] SerializeToBytes(ValueDTO instance)
        {
            // The output carries no length prefix; the collection serializer adds one itself when
            // it nests values.
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
    }
}
namespace vim
{
    /// <summary>
    /// Update of attribute values on objects
    /// </summary>
    public class EvvirelIdValuesCollectionDTO
    {
        
        /// <summary>
        /// Field 1, key 8, varint; always written.
        /// </summary>
        public long EvvirelId { get; set; }
        /// <summary>
        /// Field 2, key 18, repeated: each element is its own length-delimited ValueDTO, written in
        /// list order.
        /// </summary>
        public global::System.Collections.Generic.List<ValueDTO> Values { get; set; }
        #region ProtoBuf implementation
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static EvvirelIdValuesCollectionDTO Deserialize(System.IO.Stream stream)
        {
            // The returned instance has a non-null Values list even for empty input, because the
            // read loop creates it.
            var instance = new EvvirelIdValuesCollectionDTO();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Stream read length delimited
        /// </summary>
        public static EvvirelIdValuesCollectionDTO DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new EvvirelIdValuesCollectionDTO();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Read the given amount of bytes
        /// </summary>
        public static EvvirelIdValuesCollectionDTO DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new EvvirelIdValuesCollectionDTO();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static EvvirelIdValuesCollectionDTO Deserialize(byte[] buffer)
        {
            var instance = new EvvirelIdValuesCollectionDTO();
            using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static EvvirelIdValuesCollectionDTO Deserialize(byte[] buffer, EvvirelIdValuesCollectionDTO instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Standard deserializer
        /// </summary>
        public static EvvirelIdValuesCollectionDTO Deserialize(System.IO.Stream stream, EvvirelIdValuesCollectionDTO instance)
        {
            // The list is created when null but never cleared, so reading into an instance that
            // already holds values appends to them; repeated key-18 entries accumulate rather than
            // overwrite.
            if (instance.Values == null)
                instance.Values = new global::System.Collections.Generic.List<ValueDTO>();
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    case 8:
                        instance.EvvirelId = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        // The nested read consumes its own varint prefix and stops at its end,
                        // handing control back to this loop at the next outer key.
                        instance.Values.Add(global::vim.ValueDTO.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        /// <summary>
        /// Stream read length delimited
        /// </summary>
        public static EvvirelIdValuesCollectionDTO DeserializeLengthDelimited(System.IO.Stream stream, EvvirelIdValuesCollectionDTO instance)
        {
            if (instance.Values == null)
                instance.Values = new global::System.Collections.Generic.List<ValueDTO>();
            // The outer length covers the EvvirelId field and all the nested values together,
            // each nested value with its own key byte and length prefix.
            long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // For example, EvvirelId 3 plus two 15-byte values spans 2 + (1 + 1 + 15) * 2 = 36
            // bytes after the outer prefix.
            length += stream.Position;
            while (true)
            {
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                        break;
                    
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
                
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.EvvirelId = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        // A nested read may consume many bytes, and the outer limit is checked
                        // only between keys, so a nested value that reaches past the outer end
                        // throws at the next check.
                        instance.Values.Add(global::vim.ValueDTO.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        /// <summary>
        /// Stream read length
        /// </summary>
        public static EvvirelIdValuesCollectionDTO DeserializeLength(System.IO.Stream stream, int length, EvvirelIdValuesCollectionDTO instance)
        {
            if (instance.Values == null)
                instance.Values = new global::System.Collections.Generic.List<ValueDTO>();
            // Same as the length-delimited reader but without a prefix; the caller's length must
            // cover every nested value, including its key byte and prefix.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
                
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.EvvirelId = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        instance.Values.Add(global::vim.ValueDTO.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        /// <summary>
        /// Standard serializer
        /// </summary>
        public static void Serialize(System.IO.Stream stream, EvvirelIdValuesCollectionDTO instance)
        {
            // EvvirelId goes first, and the values follow in list order, which is the order the
            // readers append them.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.EvvirelId);
            // A null list writes nothing, so it reads back as an empty list, not as null.
            if (instance.Values != null)
            {
                foreach (var item in instance.Values)
                {
                    stream.WriteByte(18);
                    // Each value goes to a scratch stream first because its length prefix must be
                    // known before its bytes are written.
                    using (var ms = new System.IO.MemoryStream())
                    {
                        global::vim.ValueDTO.Serialize(ms, item);
                        // Written with WriteUInt32 to match the ReadUInt32 that
                        // ValueDTO.DeserializeLengthDelimited uses for the prefix.
                        uint length = (uint)ms.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                        // GetBuffer returns the stream's internal array, which may be longer than
                        // the data, so only the first length bytes are copied; for the 15-byte
                        // example the stream gets 12 0F and then those 15 bytes.
                        stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
                }
            }
        }
        
        /// <summary>
        /// Standard serializer
        /// </summary>
        public static byte[] SerializeToBytes(EvvirelIdValuesCollectionDTO instance)
        {
            // Like the other SerializeToBytes methods, the result has no outer length prefix and
            // pairs with Deserialize(byte[]).
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
    }
}
