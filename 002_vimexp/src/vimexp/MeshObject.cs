/*
 * Holds an object's two Guid identifiers, rotation matrix, position, scale, list of component
 * Guids and poscomp_id, and converts them to and from protocol buffer wire format. Fields 1 to 6
 * are nested, length-delimited messages read and written by the Guid, Matrix3x3d, Vector3d and
 * vim.Vector3 types, and field 7 is a varint. The readers decode into the existing instance. id,
 * desc_id, position and scale are filled through ref, rotation is created or reused, and
 * components are appended. Serialize writes each nested message to a scratch stream to learn its
 * size, then writes the size and the bytes.
 */
namespace vimexp
{
    using System;

    public class MeshObject
    {
        /// <summary>
        /// Field 1. The readers pass it by ref so the nested reader writes straight into this
        /// field, and Serialize always writes it.
        /// </summary>
        public vimexp.Guid id;

        /// <summary>
        /// Field 2, handled exactly like id.
        /// </summary>
        public vimexp.Guid desc_id;

        /// <summary>
        /// Field 4, always written and filled by ref on read.
        /// </summary>
        public vimexp.Vector3d position;

        /// <summary>
        /// Field 5. Its type comes from the vim namespace rather than vimexp. Like position, it is
        /// always written and filled by ref on read.
        /// </summary>
        public vim.Vector3 scale;

        /// <summary>
        /// Repeated field 6, one record per Guid. The readers append, so reading the same bytes
        /// twice into one instance doubles the entries.
        /// </summary>
        public System.Collections.Generic.List<vimexp.Guid> components;

        /// <summary>
        /// The only nested member Serialize may leave out: when it is null, no field 3 is written.
        /// </summary>
        private Matrix3x3d _rotation = null;
        public vimexp.Matrix3x3d rotation
        {
            get { return this._rotation; }
            set { this._rotation = value; }
        }

        /// <summary>
        /// Field 7, a varint. A negative value is written as its 64-bit two's-complement pattern,
        /// ten bytes long, and cast back to long on read.
        /// </summary>
        public long poscomp_id { get; set; }

        public MeshObject() {}
        
    
        /// <summary>
        /// Reads up to end of stream into a fresh instance.
        /// </summary>
        public static vimexp.MeshObject Deserialize(global::System.IO.Stream stream)
        {
            vimexp.MeshObject instance = new vimexp.MeshObject();
            MeshObject.Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads a varint size and then that many bytes, as when this record sits inside a larger
        /// message.
        /// </summary>
        public static vimexp.MeshObject DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            vimexp.MeshObject instance = new vimexp.MeshObject();
            MeshObject.DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static vimexp.MeshObject DeserializeLength(global::System.IO.Stream stream, int length)
        {
            vimexp.MeshObject instance = new vimexp.MeshObject();
            MeshObject.DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static vimexp.MeshObject Deserialize(byte[] buffer)
        {
            vimexp.MeshObject instance = new vimexp.MeshObject();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static vimexp.MeshObject Deserialize(byte[] buffer, vimexp.MeshObject instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// The list is created before reading, so components is never null after a successful read.
        /// </summary>
        public static vimexp.MeshObject Deserialize(global::System.IO.Stream stream, vimexp.MeshObject instance)
        {
            if(instance.components == null)
                instance.components = new System.Collections.Generic.List<vimexp.Guid>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Tag 10 is field 1, length-delimited. id, desc_id, position and scale use the
                    // same ref pattern, so the reader writes into this object's field.
                    case 10:
                    vimexp.Guid.DeserializeLengthDelimited(stream, ref instance.id);
                    continue;
                    case 18:
                    vimexp.Guid.DeserializeLengthDelimited(stream, ref instance.desc_id);
                    continue;
                    // Tag 26, field 3. A missing matrix is built by the reader, while an existing
                    // one is passed in to be filled, so a pre-filled rotation object is reused
                    // rather than replaced.
                    case 26:
                    if (instance.rotation == null)
                        instance.rotation = vimexp.Matrix3x3d.DeserializeLengthDelimited(stream);
                    else
                        vimexp.Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                    continue;
                    case 34:
                        vimexp.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
                        continue;
                    case 42:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                        // Tag 50, field 6. Each occurrence appends one Guid, which gives the list
                        // in stream order.
                        case 50:
                        instance.components.Add(vimexp.Guid.DeserializeLengthDelimited(stream));
                        continue;
                    // Tag 56 is (7 << 3) | 0, field 7 as a varint.
                    case 56:
                    instance.poscomp_id = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                }
            
                // Unmatched tags are decoded here and skipped by wire type, so bytes belonging to
                // fields this type does not handle are stepped over.
                SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                // Field 0 cannot occur in valid data and means the reader has lost its place.
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            
            return instance;
        }
        public static vimexp.MeshObject DeserializeLengthDelimited(global::System.IO.Stream stream, vimexp.MeshObject instance)
        {
            if(instance.components == null)
                instance.components = new System.Collections.Generic.List<vimexp.Guid>();
            // limit becomes an absolute position. For example, a prefix of 100 read when Position
            // is then 3 stops the loop at 103.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // The stream ended before the prefixed byte count was reached.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 10:
                    vimexp.Guid.DeserializeLengthDelimited(stream, ref instance.id);
                    continue;
                    case 18:
                    vimexp.Guid.DeserializeLengthDelimited(stream, ref instance.desc_id);
                    continue;
                    case 26:
                    if (instance.rotation == null)
                        instance.rotation = vimexp.Matrix3x3d.DeserializeLengthDelimited(stream);
                    else
                        vimexp.Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                    continue;
                    case 34:
                        vimexp.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
                        continue;
                                        case 42:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                        case 50:
                        instance.components.Add(vimexp.Guid.DeserializeLengthDelimited(stream));
                        continue;
                    case 56:
                    instance.poscomp_id = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                    continue;
                }
            
                SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            
            
            // A nested message that ran past limit leaves Position beyond it. Fields already read
            // remain set on instance.
            if(stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static vimexp.MeshObject DeserializeLength(global::System.IO.Stream stream, int length, vimexp.MeshObject instance)
        {
            if(instance.components == null)
                instance.components = new System.Collections.Generic.List<vimexp.Guid>();
            // The caller supplies the byte count. A length of 0 reads nothing.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 10:
                    vimexp.Guid.DeserializeLengthDelimited(stream, ref instance.id);
                    continue;
                    case 18:
                    vimexp.Guid.DeserializeLengthDelimited(stream, ref instance.desc_id);
                    continue;
                    case 26:
                    if (instance.rotation == null)
                        instance.rotation = vimexp.Matrix3x3d.DeserializeLengthDelimited(stream);
                    else
                        vimexp.Matrix3x3d.DeserializeLengthDelimited(stream, instance.rotation);
                    continue;
                    case 34:
                        vimexp.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
                        continue;
                                        case 42:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        continue;
                        case 50:
                        instance.components.Add(vimexp.Guid.DeserializeLengthDelimited(stream));
                        continue;
                    case 56:
                    instance.poscomp_id = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
        /// Writes fields in number order, 1 to 7. id, desc_id, position, scale and poscomp_id are
        /// always written, while rotation and components are written only when they are non-null.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, vimexp.MeshObject instance)
        {
            // Each nested message is built in its own MemoryStream because its byte count must
            // come before it. GetBuffer may return an array longer than the data, so exactly
            // _size_id bytes are copied.
            stream.WriteByte(10); using (var ms = new global::System.IO.MemoryStream()){ vimexp.Guid.Serialize(ms, instance.id); uint _size_id = (uint)ms.Length; global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _size_id); stream.Write(ms.GetBuffer(), 0, (int)_size_id);  }
            stream.WriteByte(18); using (var ms = new global::System.IO.MemoryStream()){ vimexp.Guid.Serialize(ms, instance.desc_id); uint _size_desc_id = (uint)ms.Length; global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _size_desc_id); stream.Write(ms.GetBuffer(), 0, (int)_size_desc_id);  }
            // With no field 3 written, a reader leaves rotation as it was, which is null for a
            // freshly created instance.
            if(instance.rotation != null)
            {
                
                stream.WriteByte(26); using (var ms = new global::System.IO.MemoryStream()){ vimexp.Matrix3x3d.Serialize(ms, instance.rotation); uint _size_rotation = (uint)ms.Length; global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _size_rotation); stream.Write(ms.GetBuffer(), 0, (int)_size_rotation);  }
            }
            
            stream.WriteByte(34); using (var ms = new global::System.IO.MemoryStream()){ vimexp.Vector3d.Serialize(ms, instance.position); uint _size_position = (uint)ms.Length; global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _size_position); stream.Write(ms.GetBuffer(), 0, (int)_size_position);  }
            
            stream.WriteByte(42); using (var ms = new global::System.IO.MemoryStream()){ vim.Vector3.Serialize(ms, instance.scale); uint _size_scale = (uint)ms.Length; global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _size_scale); stream.Write(ms.GetBuffer(), 0, (int)_size_scale);  }
            
            // Null and empty lists both write nothing, and both read back as an empty list.
            if (instance.components != null)
            {
            
                foreach (var kvp in instance.components)
                {
                    // One tag-50 record per entry rather than a packed block, matching the
                    // per-record append in the readers.
                    stream.WriteByte(50); using (var ms=new global::System.IO.MemoryStream()){ vimexp.Guid.Serialize(ms, kvp); uint _size_components = (uint)ms.Length; global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _size_components); stream.Write(ms.GetBuffer(), 0, (int)_size_components);  }
                }
            }
            
            // Always written, even when 0, as the last field of the record.
            stream.WriteByte(56);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.poscomp_id);
        }
        
        /// <summary>
        /// Returns the bare record without an outer length prefix, so it pairs with
        /// Deserialize(byte[]) and not with DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(vimexp.MeshObject instance)
        {
            using (var ms = new global::System.IO.MemoryStream())
            {
                vimexp.MeshObject.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
