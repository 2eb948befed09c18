/*
 * Reads and writes a scene description in the Protocol Buffers wire format, and keeps a small
 * reusable object pool. SceneDef's readers all decode the same set of field keys and differ only
 * in where a message ends: the end of the stream, a length prefix read from the stream, or a
 * length the caller passes in. Each nested message is handed to its own type's
 * DeserializeLengthDelimited or Serialize, and each repeated field becomes a List that grows by
 * one element per record. Serialize writes the fields in ascending field order, buffering each
 * nested message first so its byte length can be written ahead of it. ActionPool keeps one shared
 * queue per element type, so items can be taken and returned from any thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SilentOrbit.ProtocolBuffers;


namespace vimexp
{
    /// <summary>
    /// Scene message with protobuf fields 1 to 3 and 5 to 17. List properties are repeated fields
    /// and the other class-typed properties are single nested messages. Field 4 has no handler, so
    /// a field 4 in the data is skipped as an unknown field.
    /// </summary>
    public class SceneDef
    {
		/// <summary>
		/// Field 1, a varint. Every reader resets it to 1 before parsing, so data without field 1
		/// yields 1, and Serialize always writes it.
		/// </summary>
		public int major_version {get;set;}
		/// <summary>
		/// Field 2, a varint. The readers reset it to 0 when parsing starts, and Serialize always
		/// writes it.
		/// </summary>
		public int minor_version {get;set;}
		/// <summary>
		/// Field 3. If it occurs more than once, later occurrences are merged into the same object.
		/// </summary>
		public SceneDesc scene_desc {get;set;}
		/// <summary>
		/// Field 5. Each texture is stored as its own key and length record, and the readers append
		/// them in stream order.
		/// </summary>
		public List<TextureDesc> textures {get;set;}
		public List<MaterialDesc> materials {get;set;}
		public List<MeshDesc> meshes {get;set;}
		public List<ObjectDesc> object_descs {get;set;}
		public List<MeshObject> objects {get;set;}
		/// <summary>
		/// Field 10, a single nested message that is merged when repeated.
		/// </summary>
		public StringDict string_dict {get;set;}
		public List<Level> levels {get;set;}
		public List<GridDef> grids {get;set;}
		public List<Component> components {get;set;}
		/// <summary>
		/// Fields 14 and 15 have single-byte keys. Fields 16 and 17 (object_blobs, component_blobs)
		/// need two-byte keys and are decoded on the general key path.
		/// </summary>
		public ObjBlobDef mesh_blobs {get;set;}
		public ObjBlobDef object_desc_blobs {get;set;}
		public ObjBlobDef object_blobs {get;set;}
		public ObjBlobDef component_blobs {get;set;}

        #region Instance methods

        /// <summary>
        /// Treats the whole rest of the stream as one message without a length prefix, so it is
        /// only suitable for a top-level message that fills the stream.
        /// </summary>
        public static SceneDef Deserialize(Stream stream)
        {
            SceneDef instance = new SceneDef();
            Deserialize(stream, instance);
            
            return instance;
        }

        /// <summary>
        /// Expects a varint byte length in front of the message, in the same form Serialize writes
        /// for nested messages.
        /// </summary>
        public static SceneDef DeserializeLengthDelimited(Stream stream)
        {
            SceneDef instance = new SceneDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        // Expects that the field length has already been read, useful for sub messages
        public static SceneDef DeserializeLength(Stream stream, int length)
        {
            // The limit is computed from stream.Position, so the stream has to report its
            // position.
            SceneDef instance = new SceneDef();
            DeserializeLength(stream, length, instance);
            
            return instance;
        }

        /// <summary>
        /// The whole buffer is read as one message with no length prefix, the form that
        /// SerializeToBytes produces.
        /// </summary>
        public static SceneDef Deserialize(byte[] buffer)
        {
            SceneDef instance = new SceneDef();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            
            return instance;
        }

        /// <summary>
        /// Decodes into a caller-supplied instance. Lists already on it keep their items and single
        /// messages are merged, so reusing an instance accumulates data.
        /// </summary>
        public static SceneDef Deserialize(byte[] buffer, SceneDef instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            
            return instance;
        }

        /// <summary>
        /// Main reader. Before the loop it resets the two version fields and makes sure every list
        /// exists, then reads keys until the stream ends.
        /// </summary>
        public static SceneDef Deserialize(Stream stream, SceneDef instance)
        {
                        // Resetting first means that a version missing from the data takes its
                        // default, even when a previously filled instance is reused.
                        instance.major_version = 1;
            instance.minor_version = 0;
            // Lists are created only when null. Existing elements are kept, so new records are
            // appended rather than replacing earlier ones.
            if(instance.textures == null)
                instance.textures = new List<TextureDesc>();
            if(instance.materials == null)
                instance.materials = new List<MaterialDesc>();
            if(instance.meshes == null)
                instance.meshes = new List<MeshDesc>();
            if(instance.object_descs == null)
                instance.object_descs = new List<ObjectDesc>();
            if(instance.objects == null)
                instance.objects = new List<MeshObject>();
            if(instance.levels == null)
                instance.levels = new List<Level>();
            if(instance.grids == null)
                instance.grids = new List<GridDef>();
            if(instance.components == null)
                instance.components = new List<Component>();
            while (true)
            {
                // End of stream is allowed only at a key boundary, where it is the normal end of a
                // top-level message.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // Fast path for one-byte keys. A key is (field << 3) | wire type; for example, 26
                // is field 3 with wire type 2 (length-delimited), and 8 is field 1 with wire type
                // 0 (varint). A known field arriving with a different wire type misses this switch
                // and is skipped on the general path.
                switch (keyByte)
                {
                    case 8:
                        // The varint is read as 64 bits and cut to 32. A negative version that
                        // Serialize wrote as a 64-bit value comes back intact: -1 becomes
                        // 0xFFFFFFFFFFFFFFFF, and casting that to int gives -1 again.
                        instance.major_version = (int) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.minor_version = (int) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // For a single nested message, a repeat occurrence is merged into the
                        // object already present instead of replacing it.
                        if(instance.scene_desc == null)
                            instance.scene_desc = vimexp.SceneDesc.DeserializeLengthDelimited(stream);
                        else
                            vimexp.SceneDesc.DeserializeLengthDelimited(stream, instance.scene_desc);
                        continue;
                    case 42:
                        // Each record of a repeated field adds exactly one element, and the order
                        // of the stream is kept.
                        instance.textures.Add(vimexp.TextureDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 50:
                        instance.materials.Add(vimexp.MaterialDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.meshes.Add(vimexp.MeshDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.object_descs.Add(vimexp.ObjectDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.objects.Add(vimexp.MeshObject.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        if(instance.string_dict == null)
                            instance.string_dict = vimexp.StringDict.DeserializeLengthDelimited(stream);
                        else
                            vimexp.StringDict.DeserializeLengthDelimited(stream, instance.string_dict);
                        continue;
                    case 90:
                        instance.levels.Add(vimexp.Level.DeserializeLengthDelimited(stream));
                        continue;
                    case 98:
                        instance.grids.Add(vimexp.GridDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 106:
                        instance.components.Add(vimexp.Component.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        if(instance.mesh_blobs == null)
                            instance.mesh_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.mesh_blobs);
                        continue;
                    case 122:
                        if(instance.object_desc_blobs == null)
                            instance.object_desc_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_desc_blobs);
                        continue;
                }
                

                // General path. ReadKey takes the first key byte already consumed and reads any
                // further varint bytes. For example, the bytes 130 then 1 decode to field 16 with
                // wire type 2.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    default:
                        // Unknown fields are skipped according to their wire type, so data
                        // carrying extra fields can still be read.
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    case 0:
                        // Field number 0 is never valid in protobuf. Seeing it means the reader
                        // has lost its place in the data.
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    case 16:
                        if(key.WireType == Wire.LengthDelimited)
                        {
                            // As with the other single messages, object_blobs is created on first
                            // sight and merged into on later occurrences.
                            if(instance.object_blobs == null)
                                instance.object_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                            else
                                vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_blobs);
                            continue;
                        }
                        break;
                    case 17:
                        if(key.WireType == Wire.LengthDelimited)
                        {
                            // Field 17 is handled the same way as field 16, but it fills
                            // component_blobs.
                            if(instance.component_blobs == null)
                                instance.component_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                            else
                                vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.component_blobs);
                            continue;
                        }
                        break;
                }
            }
            

            return instance;
        }

        /// <summary>
        /// Same field handling as the stream reader, but bounded by a varint length prefix. This is
        /// the form used when SceneDef is nested inside another message.
        /// </summary>
        public static SceneDef DeserializeLengthDelimited(Stream stream, SceneDef instance)
        {
            instance.major_version = 1;
            instance.minor_version = 0;
            if(instance.textures == null)
                instance.textures = new List<TextureDesc>();
            if(instance.materials == null)
                instance.materials = new List<MaterialDesc>();
            if(instance.meshes == null)
                instance.meshes = new List<MeshDesc>();
            if(instance.object_descs == null)
                instance.object_descs = new List<ObjectDesc>();
            if(instance.objects == null)
                instance.objects = new List<MeshObject>();
            if(instance.levels == null)
                instance.levels = new List<Level>();
            if(instance.grids == null)
                instance.grids = new List<GridDef>();
            if(instance.components == null)
                instance.components = new List<Component>();
            // The prefix is read first, and the limit is measured from the position just after it.
            // For example, if the prefix ends at position 10 and says 25, reading stops at 35.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Parsing must end exactly on the limit. Going past it means a field inside
                // claimed more bytes than the enclosing message has, and that raises an exception
                // instead of silently reading into the next message.
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                // Here the end of the stream before the limit means the data is cut short, so it
                // throws, unlike the top-level reader.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.major_version = (int) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.minor_version = (int) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        if(instance.scene_desc == null)
                            instance.scene_desc = vimexp.SceneDesc.DeserializeLengthDelimited(stream);
                        else
                            vimexp.SceneDesc.DeserializeLengthDelimited(stream, instance.scene_desc);
                        continue;
                    case 42:
                        instance.textures.Add(vimexp.TextureDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 50:
                        instance.materials.Add(vimexp.MaterialDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.meshes.Add(vimexp.MeshDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.object_descs.Add(vimexp.ObjectDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.objects.Add(vimexp.MeshObject.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        if(instance.string_dict == null)
                            instance.string_dict = vimexp.StringDict.DeserializeLengthDelimited(stream);
                        else
                            vimexp.StringDict.DeserializeLengthDelimited(stream, instance.string_dict);
                        continue;
                    case 90:
                        instance.levels.Add(vimexp.Level.DeserializeLengthDelimited(stream));
                        continue;
                    case 98:
                        instance.grids.Add(vimexp.GridDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 106:
                        instance.components.Add(vimexp.Component.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        if(instance.mesh_blobs == null)
                            instance.mesh_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.mesh_blobs);
                        continue;
                    case 122:
                        if(instance.object_desc_blobs == null)
                            instance.object_desc_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_desc_blobs);
                        continue;
                }
                

                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    case 0:
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    case 16:
                        if(key.WireType == Wire.LengthDelimited)
                        {
                            if(instance.object_blobs == null)
                                instance.object_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                            else
                                vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_blobs);
                            continue;
                        }
                        break;
                    case 17:
                        if(key.WireType == Wire.LengthDelimited)
                        {
                            if(instance.component_blobs == null)
                                instance.component_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                            else
                                vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.component_blobs);
                            continue;
                        }
                        break;
                }
            }
            

            return instance;
        }

        /// <summary>
        /// Same as the length-delimited reader, except that the caller supplies the byte count and
        /// no prefix is read from the stream.
        /// </summary>
        public static SceneDef DeserializeLength(Stream stream, int length, SceneDef instance)
        {
                        instance.major_version = 1;
            instance.minor_version = 0;
            if(instance.textures == null)
                instance.textures = new List<TextureDesc>();
            if(instance.materials == null)
                instance.materials = new List<MaterialDesc>();
            if(instance.meshes == null)
                instance.meshes = new List<MeshDesc>();
            if(instance.object_descs == null)
                instance.object_descs = new List<ObjectDesc>();
            if(instance.objects == null)
                instance.objects = new List<MeshObject>();
            if(instance.levels == null)
                instance.levels = new List<Level>();
            if(instance.grids == null)
                instance.grids = new List<GridDef>();
            if(instance.components == null)
                instance.components = new List<Component>();
            // For example, with the position at 100 and a length of 40, fields are read until the
            // position reaches 140.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.major_version = (int) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.minor_version = (int) ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        if(instance.scene_desc == null)
                            instance.scene_desc = vimexp.SceneDesc.DeserializeLengthDelimited(stream);
                        else
                            vimexp.SceneDesc.DeserializeLengthDelimited(stream, instance.scene_desc);
                        continue;
                    case 42:
                        instance.textures.Add(vimexp.TextureDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 50:
                        instance.materials.Add(vimexp.MaterialDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.meshes.Add(vimexp.MeshDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.object_descs.Add(vimexp.ObjectDesc.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.objects.Add(vimexp.MeshObject.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        if(instance.string_dict == null)
                            instance.string_dict = vimexp.StringDict.DeserializeLengthDelimited(stream);
                        else
                            vimexp.StringDict.DeserializeLengthDelimited(stream, instance.string_dict);
                        continue;
                    case 90:
                        instance.levels.Add(vimexp.Level.DeserializeLengthDelimited(stream));
                        continue;
                    case 98:
                        instance.grids.Add(vimexp.GridDef.DeserializeLengthDelimited(stream));
                        continue;
                    case 106:
                        instance.components.Add(vimexp.Component.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        if(instance.mesh_blobs == null)
                            instance.mesh_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.mesh_blobs);
                        continue;
                    case 122:
                        if(instance.object_desc_blobs == null)
                            instance.object_desc_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                        else
                            vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_desc_blobs);
                        continue;
                }
                

                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                    case 0:
                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    case 16:
                        if(key.WireType == Wire.LengthDelimited)
                        {
                            if(instance.object_blobs == null)
                                instance.object_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                            else
                                vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.object_blobs);
                            continue;
                        }
                        break;
                    case 17:
                        if(key.WireType == Wire.LengthDelimited)
                        {
                            if(instance.component_blobs == null)
                                instance.component_blobs = vimexp.ObjBlobDef.DeserializeLengthDelimited(stream);
                            else
                                vimexp.ObjBlobDef.DeserializeLengthDelimited(stream, instance.component_blobs);
                            continue;
                        }
                        break;
                }
            }
            

            return instance;
        }


		/// <summary>
		/// Writes the fields in ascending field order. Both versions are always written, while null
		/// single messages and null lists are left out. Nested messages are written with wire type
		/// 2: key, varint length, then the bytes.
		/// </summary>
		public static void Serialize(Stream stream, SceneDef instance)
		{
			// Key 8 is field 1 as a varint. A negative version cast to ulong is sign-extended, so
			// it takes the full ten-byte varint.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.major_version);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong) instance.minor_version);
			if(instance.scene_desc != null)
			{
				stream.WriteByte(26);
				// The nested message is serialized into a scratch stream first, because its length
				// has to be written before its bytes. Each nesting level buffers its own content
				// this way.
				using (var ms = new MemoryStream())
				{
					vimexp.SceneDesc.Serialize(ms, instance.scene_desc);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					// GetBuffer returns the stream's internal array, which can be longer than the
					// data, so only the first length bytes are copied out.
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			// A null list and an empty list both write nothing. Reading the result back gives an
			// empty list, not null.
			if (instance.textures != null)
			{
				foreach(var instanceItem in instance.textures)
				{
					stream.WriteByte(42);
					using (var ms = new MemoryStream())
					{
						vimexp.TextureDesc.Serialize(ms, instanceItem);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if (instance.materials != null)
			{
				foreach(var instanceItem in instance.materials)
				{
					stream.WriteByte(50);
					using (var ms = new MemoryStream())
					{
						vimexp.MaterialDesc.Serialize(ms, instanceItem);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if (instance.meshes != null)
			{
				foreach(var instanceItem in instance.meshes)
				{
					stream.WriteByte(58);
					using (var ms = new MemoryStream())
					{
						vimexp.MeshDesc.Serialize(ms, instanceItem);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if (instance.object_descs != null)
			{
				foreach(var instanceItem in instance.object_descs)
				{
					stream.WriteByte(66);
					using (var ms = new MemoryStream())
					{
						vimexp.ObjectDesc.Serialize(ms, instanceItem);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if (instance.objects != null)
			{
				foreach(var instanceItem in instance.objects)
				{
					stream.WriteByte(74);
					using (var ms = new MemoryStream())
					{
						vimexp.MeshObject.Serialize(ms, instanceItem);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if(instance.string_dict != null)
			{
				stream.WriteByte(82);
				using (var ms = new MemoryStream())
				{
					vimexp.StringDict.Serialize(ms, instance.string_dict);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.levels != null)
			{
				foreach(var instanceItem in instance.levels)
				{
					stream.WriteByte(90);
					using (var ms = new MemoryStream())
					{
						vimexp.Level.Serialize(ms, instanceItem);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if (instance.grids != null)
			{
				foreach(var instanceItem in instance.grids)
				{
					stream.WriteByte(98);
					using (var ms = new MemoryStream())
					{
						vimexp.GridDef.Serialize(ms, instanceItem);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if (instance.components != null)
			{
				foreach(var instanceItem in instance.components)
				{
					stream.WriteByte(106);
					using (var ms = new MemoryStream())
					{
						vimexp.Component.Serialize(ms, instanceItem);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if(instance.mesh_blobs != null)
			{
				stream.WriteByte(114);
				using (var ms = new MemoryStream())
				{
					vimexp.ObjBlobDef.Serialize(ms, instance.mesh_blobs);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if(instance.object_desc_blobs != null)
			{
				stream.WriteByte(122);
				using (var ms = new MemoryStream())
				{
					vimexp.ObjBlobDef.Serialize(ms, instance.object_desc_blobs);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if(instance.object_blobs != null)
			{
				// Field 16 with wire type 2 gives 16 << 3 | 2 = 130, which needs a two-byte
				// varint. The first byte, 130, is the low seven bits (2) plus the continuation
				// bit, and 130 >> 7 gives the second byte, 1.
				stream.WriteByte(130 >> 0);
				stream.WriteByte(130 >> 7);
				using (var ms = new MemoryStream())
				{
					vimexp.ObjBlobDef.Serialize(ms, instance.object_blobs);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if(instance.component_blobs != null)
			{
				// Field 17: 17 << 3 | 2 = 138, written as the bytes 138 and 1, following the same
				// varint rule.
				stream.WriteByte(138 >> 0);
				stream.WriteByte(138 >> 7);
				using (var ms = new MemoryStream())
				{
					vimexp.ObjBlobDef.Serialize(ms, instance.component_blobs);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
		}

        #endregion
        
        /// <summary>
        /// ToArray copies only the written bytes. The result has no length prefix, which matches
        /// Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(vimexp.SceneDef instance) 
        {
            using (var ms = new MemoryStream()) 
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
namespace vimexp
{
    /// <summary>
    /// Static generic class, so each concrete T has its own separate queue that is shared by every
    /// caller in the process.
    /// </summary>
    public static class ActionPool<T>
        where T : IDeferredAction, new()
    {
        /// <summary>
        /// ConcurrentQueue allows Acquire and Release to run from several threads without locking.
        /// The queue has no size limit.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<T> _pool = new System.Collections.Concurrent.ConcurrentQueue<T>();

        /// <summary>
        /// Returns a queued item when one is available, and otherwise builds a new one with T's
        /// parameterless constructor, so the pool never has to be filled in advance.
        /// </summary>
        public static T Acquire()
        {
            if (!_pool.TryDequeue(out var action)) return new T();
            return action;
        }

        /// <summary>
        /// Stores the item exactly as given. Any state it still holds goes to the next Acquire
        /// caller, and the same object can be queued more than once if it is released more than
        /// once.
        /// </summary>
        public static void Release(T pooledItem)
        {
            _pool.Enqueue(pooledItem);
        }
    }
}
