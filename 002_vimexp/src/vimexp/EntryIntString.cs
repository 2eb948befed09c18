/*
 * Holds one integer-to-string pair and converts it to and from protocol buffer wire format with
 * the SilentOrbit parser helpers. The key is field 1, a varint, and the value is field 2, a
 * length-delimited UTF-8 string. Each single-argument reader creates an instance and hands it to
 * the overload that takes one. That overload writes only the fields it finds, so fields absent
 * from the input keep their earlier values. The three reading loops differ only in where they
 * stop: end of stream, a varint length prefix, or a byte count from the caller.
 */
namespace vimexp
{
    using System;

    public class EntryIntString
    {
        /// <summary>
        /// Written by every Serialize call, even when 0, so a value read back from those bytes
        /// always carries an explicit key.
        /// </summary>
        public int key { get; set; }

        /// <summary>
        /// Null means absent. Serialize then omits field 2, and a read that meets no field 2 leaves
        /// the current value as it is.
        /// </summary>
        public string value { get; set; }

        public EntryIntString() {}
        
    
        /// <summary>
        /// Reads until the stream reports end of data, so everything after the current position is
        /// taken as this one message.
        /// </summary>
        public static vimexp.EntryIntString Deserialize(global::System.IO.Stream stream)
        {
            vimexp.EntryIntString instance = new vimexp.EntryIntString();
            EntryIntString.Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count before the body and stops when that count is used up, which
        /// lets several messages follow one another in a stream.
        /// </summary>
        public static vimexp.EntryIntString DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            vimexp.EntryIntString instance = new vimexp.EntryIntString();
            EntryIntString.DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads exactly length bytes from the current position. The caller supplies the size that
        /// DeserializeLengthDelimited would otherwise read from a prefix.
        /// </summary>
        public static vimexp.EntryIntString DeserializeLength(global::System.IO.Stream stream, int length)
        {
            vimexp.EntryIntString instance = new vimexp.EntryIntString();
            EntryIntString.DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static vimexp.EntryIntString Deserialize(byte[] buffer)
        {
            vimexp.EntryIntString instance = new vimexp.EntryIntString();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static vimexp.EntryIntString Deserialize(byte[] buffer, vimexp.EntryIntString instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        public static vimexp.EntryIntString Deserialize(global::System.IO.Stream stream, vimexp.EntryIntString instance)
        {
            // End of input (ReadByte returning -1) is the normal exit here, unlike the bounded
            // readers below, which throw.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Each case matches a whole one-byte tag, (field << 3) | wire type: 8 is field 1
                // as a varint, and 18 is field 2 length-delimited. Matching the raw byte avoids
                // full key parsing for the known fields.
                switch (keyByte)
                {
                    case 8:
                    // Negative keys survive a round trip. Serialize writes -1 as the ulong
                    // 0xFFFFFFFFFFFFFFFF, a 10-byte varint, and this cast back to int in the
                    // default unchecked context gives -1 again.
                    instance.key = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                    case 18:
                    instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                }
            
                // Any other byte begins a key that ReadKey completes, reading further bytes if
                // needed. That field is then skipped according to its wire type.
                SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                // Field number 0 is not valid in protocol buffers, so it points to misaligned or
                // corrupt input rather than an unknown field.
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            
            return instance;
        }
        public static vimexp.EntryIntString DeserializeLengthDelimited(global::System.IO.Stream stream, vimexp.EntryIntString instance)
        {
            // limit becomes an absolute stream position. For example, a prefix of 5 read when
            // Position is then 11 gives a limit of 16. The stream must support Position.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 8:
                    instance.key = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                    case 18:
                    instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                }
            
                SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            
            
            // A field whose own length runs past limit leaves Position beyond it. This is reported
            // as an error, although instance may already hold that field's value.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static vimexp.EntryIntString DeserializeLength(global::System.IO.Stream stream, int length, vimexp.EntryIntString instance)
        {
            // Same bounded loop as DeserializeLengthDelimited, but without a prefix. A length of 0
            // reads nothing and returns instance unchanged.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 8:
                    instance.key = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                    case 18:
                    instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
        
        public static void Serialize(global::System.IO.Stream stream, vimexp.EntryIntString instance)
        {
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.key);
            
            // An empty string still writes tag 18 and a zero length, so on reading it sets value
            // to "", whereas null leaves value untouched.
            if(instance.value != null)
            {
                
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.value));
            }
        }
        
        /// <summary>
        /// ToArray copies out only the bytes written. No length prefix is added, so the result
        /// suits Deserialize(byte[]) but not DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(vimexp.EntryIntString instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                vimexp.EntryIntString.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
}
