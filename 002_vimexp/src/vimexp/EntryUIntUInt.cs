/*
 * Holds a pair of unsigned integers and converts it to and from protocol buffer wire format with
 * the SilentOrbit parser helpers. The key is field 1 and the value is field 2, both plain varints.
 * The single-argument readers create an instance and delegate to the overloads that take one,
 * which overwrite only the fields present in the input. The reading loops share one body and
 * differ only in their stop condition: end of stream, a varint length prefix, or a caller-supplied
 * byte count. Serialize writes both fields every time.
 */
namespace vimexp
{
    using System;

    public class EntryUIntUInt
    {
        /// <summary>
        /// Always written, so a zero key is encoded explicitly rather than implied by its absence.
        /// </summary>
        public uint key { get; set; }

        public uint value { get; set; }

        public EntryUIntUInt() {}
        
    
        /// <summary>
        /// Consumes the stream to its end, treating all remaining bytes as one message.
        /// </summary>
        public static vimexp.EntryUIntUInt Deserialize(global::System.IO.Stream stream)
        {
            vimexp.EntryUIntUInt instance = new vimexp.EntryUIntUInt();
            EntryUIntUInt.Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint size first, then exactly that many bytes of message.
        /// </summary>
        public static vimexp.EntryUIntUInt DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            vimexp.EntryUIntUInt instance = new vimexp.EntryUIntUInt();
            EntryUIntUInt.DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The caller gives the byte count instead of the stream carrying a prefix.
        /// </summary>
        public static vimexp.EntryUIntUInt DeserializeLength(global::System.IO.Stream stream, int length)
        {
            vimexp.EntryUIntUInt instance = new vimexp.EntryUIntUInt();
            EntryUIntUInt.DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static vimexp.EntryUIntUInt Deserialize(byte[] buffer)
        {
            vimexp.EntryUIntUInt instance = new vimexp.EntryUIntUInt();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fills the caller's instance, keeping any field the buffer does not contain, and returns
        /// that same object.
        /// </summary>
        public static vimexp.EntryUIntUInt Deserialize(byte[] buffer, vimexp.EntryUIntUInt instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        public static vimexp.EntryUIntUInt Deserialize(global::System.IO.Stream stream, vimexp.EntryUIntUInt instance)
        {
            // Ends normally when ReadByte returns -1, so there is no way to mark a message
            // boundary inside the stream.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Tag 16 is field 2 with wire type 0, (2 << 3) | 0. EntryIntString uses tag 18 for
                // its field 2 because that one is length-delimited.
                switch (keyByte)
                {
                    case 8:
                    // Varint decoding: a key of 300 arrives after the tag as the bytes 0xAC 0x02.
                    instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                    continue;
                    case 16:
                    instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                    continue;
                }
            
                // Every other tag, including multi-byte keys, is decoded and its payload is
                // skipped by wire type.
                SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                // Field 0 cannot occur in valid data, so it is treated as stream corruption.
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            
            return instance;
        }
        public static vimexp.EntryUIntUInt DeserializeLengthDelimited(global::System.IO.Stream stream, vimexp.EntryUIntUInt instance)
        {
            // Converts the prefix into an absolute end position. For example, a prefix of 4 read
            // when Position is then 20 stops the loop at 24.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Data ending before limit means the prefix claimed more bytes than the stream
                // holds.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 8:
                    instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                    continue;
                    case 16:
                    instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                    continue;
                }
            
                SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            
            
            // Position can pass limit only when the last field overran it. The instance may
            // already hold that field's value when this throws.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static vimexp.EntryUIntUInt DeserializeLength(global::System.IO.Stream stream, int length, vimexp.EntryUIntUInt instance)
        {
            // A length of 0 makes limit equal to Position, so the loop is skipped and instance
            // comes back unchanged.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 8:
                    instance.key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                    continue;
                    case 16:
                    instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                    continue;
                }
            
                SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            
            
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Writes a tag and a varint for each field. For example, key 1 and value 2 become the four
        /// bytes 08 01 10 02.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, vimexp.EntryUIntUInt instance)
        {
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)instance.key);
            stream.WriteByte(16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)instance.value);
        }
        
        /// <summary>
        /// No length prefix is written. To store several entries in one stream for
        /// DeserializeLengthDelimited, the size has to be written in front of each.
        /// </summary>
        public static byte[] SerializeToBytes(vimexp.EntryUIntUInt instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                vimexp.EntryUIntUInt.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
}
