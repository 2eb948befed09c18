/*
 * Reads and writes an object collider record in the protocol buffers wire format, mapping each
 * field number to a member. Every Deserialize entry point first resets the instance through
 * SetDefaults, then passes each key byte to ReadField. ReadField handles the known one-byte keys
 * and hands the rest to ReadExtendedField, which parses the full key and either reads fields 16 to
 * 22 or skips the field. The bounded variants stop at a computed end position through ReadUntil,
 * while the plain stream variant reads until the stream ends. Serialize writes the same field
 * numbers back, using WriteLengthDelimited for nested messages and WriteText for strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Instances are mutable and can be reused across deserialization calls, with the list and
    /// nested values filled in place.
    /// </summary>
    public class ObjectColliderDef
    {
        public ObjectDef.Type objectType { get; set; }
        public int collider_index { get; set; }
        /// <summary>
        /// rotation, position and scale are fields rather than properties because C# only lets
        /// fields be passed by ref, which ReadField needs to fill them through the nested
        /// DeserializeLengthDelimited calls.
        /// </summary>
        public Matrix3x3 rotation; //ref
        public Vector3 position; //ref
        public Vector3 scale; //ref
        public int descriptor_index { get; set; }
        public int semanticType { get; set; }
        public int parent_group_index { get; set; }
        public string name { get; set; }
        public string family_name { get; set; }
        public string authoring_tool_id { get; set; }
        public int obj_descriptor_index { get; set; }
        public int discipline { get; set; }
        public long evvirel_id { get; set; }
        public long obj_descriptor_index64 { get; set; }
        public long parent_group_index64 { get; set; }
        /// <summary>
        /// Gets one entry per field 18 record, in stream order, and SetDefaults makes sure it is
        /// non-null after any deserialization.
        /// </summary>
        public System.Collections.Generic.List<BakedMeshInfo> baked_mesh_info { get; set; }
        public int level_index { get; set; }
        public int phase_created_index { get; set; }
        public int phase_demolished_index { get; set; }
        public long unique_evvirel_id { get; set; }

        /// <summary>
        /// These DB_ members are aliases: DB_SceneIndex reads and writes descriptor_index,
        /// DB_PropsId reads and writes obj_descriptor_index64, and DB_ParentPropsId only reads
        /// parent_group_index64.
        /// </summary>
        public int DB_SceneIndex { get => descriptor_index; set => descriptor_index = value; }
        public long DB_ParentPropsId { get => parent_group_index64;}
        public long DB_PropsId { get => obj_descriptor_index64; set => obj_descriptor_index64 = value; }

        public static ObjectColliderDef Deserialize(Stream stream)
        {
            var instance = new ObjectColliderDef();
            Deserialize(stream, instance);
            return instance;
        }

        public static ObjectColliderDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjectColliderDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// length is the byte count of the record starting at the current position, for callers
        /// that already know the size without a prefix.
        /// </summary>
        public static ObjectColliderDef DeserializeLength(Stream stream, int length)
        {
            var instance = new ObjectColliderDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ObjectColliderDef Deserialize(byte[] buffer)
        {
            var instance = new ObjectColliderDef();
            using (var memory = new MemoryStream(buffer))
            {
                Deserialize((Stream)memory, instance);
            }
            return instance;
        }

        public static ObjectColliderDef Deserialize(byte[] buffer, ObjectColliderDef instance)
        {
            using (var memory = new MemoryStream(buffer))
            {
                Deserialize((Stream)memory, instance);
            }
            return instance;
        }

        /// <summary>
        /// Consumes the stream to its end, so the stream should hold exactly one record; end of
        /// stream between fields is the normal stop here, not an error.
        /// </summary>
        public static ObjectColliderDef Deserialize(Stream stream, ObjectColliderDef instance)
        {
            SetDefaults(instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static ObjectColliderDef DeserializeLengthDelimited(Stream stream, ObjectColliderDef instance)
        {
            SetDefaults(instance);
            long limit = ProtocolParser.ReadUInt32(stream);
            // The prefix counts only the body bytes after itself, so the limit is measured from
            // the position after the prefix: a prefix of 5 read with Position then at 3 gives a
            // limit of 8. This and DeserializeLength need a stream that reports Position.
            limit += stream.Position;
            return ReadUntil(stream, limit, instance);
        }

        public static ObjectColliderDef DeserializeLength(Stream stream, int length, ObjectColliderDef instance)
        {
            SetDefaults(instance);
            long limit = stream.Position + length;
            return ReadUntil(stream, limit, instance);
        }

        /// <summary>
        /// Gives the optional fields their absent value before parsing, so fields missing from the
        /// record read as -1, null or TOPOGRAPHY. collider_index, discipline, evvirel_id,
        /// unique_evvirel_id, rotation, position and scale are not touched, so a reused instance
        /// keeps their previous values unless the stream sets them.
        /// </summary>
        private static void SetDefaults(ObjectColliderDef instance)
        {
            instance.objectType = ObjectDef.Type.TOPOGRAPHY;
            instance.descriptor_index = -1;
            instance.semanticType = -1;
            instance.parent_group_index = -1;
            instance.name = null;
            instance.family_name = null;
            instance.authoring_tool_id = null;
            instance.obj_descriptor_index = -1;
            instance.obj_descriptor_index64 = -1L;
            instance.parent_group_index64 = -1L;
            // An existing list is emptied, not replaced, so the caller's list object survives
            // deserialization into that instance.
            if (instance.baked_mesh_info == null)
                instance.baked_mesh_info = new List<BakedMeshInfo>();
            else
                instance.baked_mesh_info.Clear();
            instance.level_index = -1;
            instance.phase_created_index = -1;
            instance.phase_demolished_index = -1;
        }

        /// <summary>
        /// Reads fields until Position reaches limit. Running out of data first throws
        /// EndOfStreamException, and a field that ends beyond the limit leaves Position past it,
        /// which the final check reports.
        /// </summary>
        private static ObjectColliderDef ReadUntil(Stream stream, long limit, ObjectColliderDef instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// A key byte below 128 holds field number times 8 plus wire type, so 8 is field 1 as a
        /// varint and 26 is field 3 length-delimited. Any other byte, including the first byte of a
        /// two-byte key for fields 16 and up, goes to ReadKey to build the full key.
        /// </summary>
        private static void ReadField(Stream stream, int keyByte, ObjectColliderDef instance)
        {
            switch (keyByte)
            {
                case 8:
                    // Integers are read as 64-bit varints and cast down, which restores negatives
                    // written by Serialize: -1 is sent as the 64-bit all-ones value and truncates
                    // back to -1.
                    instance.objectType = (ObjectDef.Type)(int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 16:
                    instance.collider_index = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 26:
                    Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                    break;
                case 34:
                    Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                    break;
                case 42:
                    Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                    break;
                case 48:
                    instance.descriptor_index = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 64:
                    instance.semanticType = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 72:
                    instance.parent_group_index = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 82:
                    instance.name = ProtocolParser.ReadString(stream);
                    break;
                case 90:
                    instance.family_name = ProtocolParser.ReadString(stream);
                    break;
                case 98:
                    instance.authoring_tool_id = ProtocolParser.ReadString(stream);
                    break;
                case 104:
                    instance.obj_descriptor_index = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 112:
                    instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 120:
                    instance.evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                    break;
                default:
                    ReadExtendedField(stream, ProtocolParser.ReadKey((byte)keyByte, stream), instance);
                    break;
            }
        }

        /// <summary>
        /// Field 0 is never a valid field number in the format and throws. Fields 16 to 22 are read
        /// only when their wire type matches, and any other field number is passed to SkipKey.
        /// </summary>
        private static void ReadExtendedField(Stream stream, Key key, ObjectColliderDef instance)
        {
            switch (key.Field)
            {
                case 0:
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                case 16:
                    if (key.WireType == Wire.Varint)
                        instance.obj_descriptor_index64 = (long)ProtocolParser.ReadUInt64(stream);
                    break;
                case 17:
                    if (key.WireType == Wire.Varint)
                        instance.parent_group_index64 = (long)ProtocolParser.ReadUInt64(stream);
                    break;
                case 18:
                    if (key.WireType == Wire.LengthDelimited)
                        instance.baked_mesh_info.Add(BakedMeshInfo.DeserializeLengthDelimited(stream));
                    break;
                case 19:
                    if (key.WireType == Wire.Varint)
                        instance.level_index = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 20:
                    if (key.WireType == Wire.Varint)
                        instance.phase_created_index = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 21:
                    if (key.WireType == Wire.Varint)
                        instance.phase_demolished_index = (int)ProtocolParser.ReadUInt64(stream);
                    break;
                case 22:
                    if (key.WireType == Wire.Varint)
                        instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                    break;
                default:
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        /// <summary>
        /// Writes all scalar fields in ascending field order on every call, even when they hold
        /// defaults. Only null strings are left out, and baked_mesh_info adds one record per
        /// element. Negative ints are cast to ulong, so -1 goes out as the full 64-bit value.
        /// </summary>
        public static void Serialize(Stream stream, ObjectColliderDef instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.objectType);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.collider_index);
            stream.WriteByte(26);
            WriteLengthDelimited(stream, body => Matrix3x3.Serialize(body, instance.rotation));
            stream.WriteByte(34);
            WriteLengthDelimited(stream, body => Vector3.Serialize(body, instance.position));
            stream.WriteByte(42);
            WriteLengthDelimited(stream, body => Vector3.Serialize(body, instance.scale));
            stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.descriptor_index);
            stream.WriteByte(64);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.semanticType);
            stream.WriteByte(72);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.parent_group_index);
            WriteText(stream, 82, instance.name);
            WriteText(stream, 90, instance.family_name);
            WriteText(stream, 98, instance.authoring_tool_id);
            stream.WriteByte(104);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.obj_descriptor_index);
            stream.WriteByte(112);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
            stream.WriteByte(120);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.evvirel_id);
            // Keys for fields 16 and up need more than one byte: (16 << 3) | 0 is 128, which a
            // varint spreads over two bytes, so these keys go through WriteUInt32 instead of
            // WriteByte.
            ProtocolParser.WriteUInt32(stream, (16u << 3) | 0u);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.obj_descriptor_index64);
            ProtocolParser.WriteUInt32(stream, (17u << 3) | 0u);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.parent_group_index64);
            if (instance.baked_mesh_info != null)
            {
                foreach (BakedMeshInfo meshInfo in instance.baked_mesh_info)
                {
                    ProtocolParser.WriteUInt32(stream, (18u << 3) | 2u);
                    WriteLengthDelimited(stream, body => BakedMeshInfo.Serialize(body, meshInfo));
                }
            }
            ProtocolParser.WriteUInt32(stream, (19u << 3) | 0u);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.level_index);
            ProtocolParser.WriteUInt32(stream, (20u << 3) | 0u);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_created_index);
            ProtocolParser.WriteUInt32(stream, (21u << 3) | 0u);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_demolished_index);
            ProtocolParser.WriteUInt32(stream, (22u << 3) | 0u);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
        }

        /// <summary>
        /// A null string writes nothing and so reads back as null from SetDefaults, while an empty
        /// string writes its key and a zero length and reads back as empty.
        /// </summary>
        private static void WriteText(Stream stream, byte key, string value)
        {
            if (value == null)
                return;
            stream.WriteByte(key);
            ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// The length prefix has to precede the body, so the body is first written to a scratch
        /// MemoryStream to learn its size. GetBuffer can return more capacity than was written,
        /// which is why only length bytes are copied.
        /// </summary>
        private static void WriteLengthDelimited(Stream stream, Action<MemoryStream> writeBody)
        {
            using (var body = new MemoryStream())
            {
                writeBody(body);
                uint length = (uint)body.Length;
                ProtocolParser.WriteUInt32(stream, length);
                stream.Write(body.GetBuffer(), 0, (int)length);
            }
        }

        /// <summary>
        /// ToArray copies just the written bytes, so the result is exactly as long as the
        /// serialized record.
        /// </summary>
        public static byte[] SerializeToBytes(ObjectColliderDef instance)
        {
            using (var memory = new MemoryStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }
    }
}
