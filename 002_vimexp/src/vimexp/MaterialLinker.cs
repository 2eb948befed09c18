/*
 * Holds a list of Guid messages plus a phase string, and converts them to and from protocol buffer
 * wire format. Each list entry is its own field 2 record containing a nested, length-delimited
 * Guid message. phase is field 3, a UTF-8 string. Every reader first makes sure the list exists,
 * then appends each field 2 record it meets and overwrites phase, so reading into an instance that
 * already holds entries adds to them instead of replacing them. Serialize writes each Guid through
 * a scratch stream so that its byte count can go in front of it.
 */
namespace vimexp
{
    using System;

    public class MaterialLinker
    {
        /// <summary>
        /// A public field that can be null. The readers create it when needed, and Serialize writes
        /// nothing for it when it is null.
        /// </summary>
        public System.Collections.Generic.List<vimexp.Guid> materials;

        /// <summary>
        /// Null means field 3 is omitted. An empty string is still written as a zero-length field.
        /// </summary>
        public string phase { get; set; }

        public MaterialLinker() {}
        
    
        /// <summary>
        /// Reads up to end of stream, so the stream must hold this message and nothing after it.
        /// </summary>
        public static vimexp.MaterialLinker Deserialize(global::System.IO.Stream stream)
        {
            vimexp.MaterialLinker instance = new vimexp.MaterialLinker();
            MaterialLinker.Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count in front of the body, as produced when this message is
        /// nested inside another.
        /// </summary>
        public static vimexp.MaterialLinker DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            vimexp.MaterialLinker instance = new vimexp.MaterialLinker();
            MaterialLinker.DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static vimexp.MaterialLinker DeserializeLength(global::System.IO.Stream stream, int length)
        {
            vimexp.MaterialLinker instance = new vimexp.MaterialLinker();
            MaterialLinker.DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static vimexp.MaterialLinker Deserialize(byte[] buffer)
        {
            vimexp.MaterialLinker instance = new vimexp.MaterialLinker();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static vimexp.MaterialLinker Deserialize(byte[] buffer, vimexp.MaterialLinker instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Creating the list before the loop means a successful read always leaves materials
        /// non-null, even when the input has no field 2.
        /// </summary>
        public static vimexp.MaterialLinker Deserialize(global::System.IO.Stream stream, vimexp.MaterialLinker instance)
        {
            if(instance.materials == null)
                instance.materials = new System.Collections.Generic.List<vimexp.Guid>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Tag 18 is field 2, length-delimited. Each occurrence appends one Guid, so
                    // stream order becomes list order and duplicates are kept.
                    case 18:
                    instance.materials.Add(vimexp.Guid.DeserializeLengthDelimited(stream));
                    continue;
                    // Tag 26 is field 3, length-delimited. If it appears more than once, the last
                    // value wins.
                    case 26:
                    instance.phase = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                }
            
                // Tags without a case, including tag 10 for field 1, are decoded here and skipped
                // like any unknown field.
                SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                // Field 0 is never valid and signals misaligned input.
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            
            return instance;
        }
        public static vimexp.MaterialLinker DeserializeLengthDelimited(global::System.IO.Stream stream, vimexp.MaterialLinker instance)
        {
            if(instance.materials == null)
                instance.materials = new System.Collections.Generic.List<vimexp.Guid>();
            // The prefix is turned into an absolute end position. For example, a prefix of 30 read
            // when Position is then 2 stops the loop at 32.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // The input ended before the prefix's byte count was used up.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 18:
                    instance.materials.Add(vimexp.Guid.DeserializeLengthDelimited(stream));
                    continue;
                    case 26:
                    instance.phase = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                    continue;
                }
            
                SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            
            
            // Only a nested Guid or phase running past limit can leave Position beyond it. Entries
            // already appended stay in the list.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static vimexp.MaterialLinker DeserializeLength(global::System.IO.Stream stream, int length, vimexp.MaterialLinker instance)
        {
            if(instance.materials == null)
                instance.materials = new System.Collections.Generic.List<vimexp.Guid>();
            // Same bounded loop with the length supplied by the caller. A length of 0 reads
            // nothing, though it still creates an empty list if there was none.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 18:
                    instance.materials.Add(vimexp.Guid.DeserializeLengthDelimited(stream));
                    continue;
                    case 26:
                    instance.phase = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
        
        public static void Serialize(global::System.IO.Stream stream, vimexp.MaterialLinker instance)
        {
            // Both a null list and an empty list write no field 2, and both read back as an empty
            // list.
            if (instance.materials != null)
            {
            
                foreach (var kvp in instance.materials)
                {    
                    // The Guid goes into a scratch MemoryStream first because its length must be
                    // written before its body. GetBuffer returns the internal array, which can be
                    // longer than the data, so only _size_materials bytes are copied.
                    stream.WriteByte(18); using (var ms=new global::System.IO.MemoryStream()){ vimexp.Guid.Serialize(ms, kvp); uint _size_materials = (uint)ms.Length; global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _size_materials); stream.Write(ms.GetBuffer(), 0, (int)_size_materials);  }
                }
            }
            
            if(instance.phase != null)
            {
                
                // Tag 26 with wire type 2. The string is encoded as UTF-8, so its byte count, not
                // its character count, is what gets written.
                stream.WriteByte(26);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.phase));
            }
        }
        
        /// <summary>
        /// Produces the bare message with no outer length prefix, matching Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(vimexp.MaterialLinker instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                vimexp.MaterialLinker.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
