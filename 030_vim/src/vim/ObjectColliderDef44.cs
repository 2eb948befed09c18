/*
 * Converts a record of 15 fields to and from the protocol buffer wire format: an enum type,
 * integer indices and ids, one 32-bit value, and rotation, position and scale sub-messages. The
 * byte-array and stream entry points create or take an instance and pass it to one of three
 * readers. These share one field switch and differ only in where the message ends: at end of
 * stream, after a varint prefix, or after a byte count from the caller. Each reader first sets
 * objectType to TOPOGRAPHY and six index fields to -1. Serialize writes all 15 fields in field
 * order, nesting the three sub-messages through scratch MemoryStreams.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class ObjectColliderDef44
    {
        public ObjectDef.Type objectType { get; set; }
        public int collider_index { get; set; }
        /// <summary>
        /// rotation, position and scale are fields, not properties, because the readers pass them
        /// by ref to the nested DeserializeLengthDelimited calls, and C# allows ref only on fields
        /// and locals.
        /// </summary>
        public Matrix3x3 rotation;
        public Vector3 position;
        public Vector3 scale;
        public int db_scene_index { get; set; }
        public int level_index { get; set; }
        public int semanticType_index { get; set; }
        public int phase_created_index { get; set; }
        public int phase_demolished_index { get; set; }
        public long evvirel_id { get; set; }
        public int discipline { get; set; }
        public uint ext_offset_div4 { get; set; }
        public int scene_index { get; set; }
        public long unique_evvirel_id { get; set; }
        
        public static ObjectColliderDef44 Deserialize(Stream stream)
        {
            ObjectColliderDef44 instance = new ObjectColliderDef44();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length prefix first, so several messages can sit back to back in one
        /// stream.
        /// </summary>
        public static ObjectColliderDef44 DeserializeLengthDelimited(Stream stream)
        {
            ObjectColliderDef44 instance = new ObjectColliderDef44();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position, with no prefix.
        /// </summary>
        public static ObjectColliderDef44 DeserializeLength(Stream stream, int length)
        {
            ObjectColliderDef44 instance = new ObjectColliderDef44();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        public static ObjectColliderDef44 Deserialize(byte[] buffer)
        {
            ObjectColliderDef44 instance = new ObjectColliderDef44();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reuses the caller's instance and resets only the seven defaulted fields. When the buffer
        /// lacks them, collider_index, the three sub-messages, both ids, discipline and
        /// ext_offset_div4 keep their earlier values.
        /// </summary>
        public static ObjectColliderDef44 Deserialize(byte[] buffer, ObjectColliderDef44 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ObjectColliderDef44 Deserialize(Stream stream, ObjectColliderDef44 instance)
        {
            // These defaults are set before reading, so a field missing from the stream reads as
            // TOPOGRAPHY or -1 rather than zero.
            instance.objectType = ObjectDef.Type.TOPOGRAPHY;
            instance.db_scene_index = -1;
            instance.level_index = -1;
            instance.semanticType_index = -1;
            instance.phase_created_index = -1;
            instance.phase_demolished_index = -1;
            instance.scene_index = -1;
            // Runs to end of stream, so the stream holds one message with no prefix; a repeated
            // field keeps its last value.
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // A key byte is (field << 3) | wire type. Here 8 is field 1 as a varint, 26 is
                    // field 3 as length-delimited, and 120 is field 15 as a varint; each fits in
                    // one byte, so the raw byte is matched directly.
                    case 8:
                        // The varint is cast straight to the enum, so the number is stored as
                        // read, whether or not the enum names it.
                        instance.objectType = (ObjectDef.Type)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        // Negative ints arrive as 64-bit varints. For example, -1 is written as
                        // (ulong)-1 in ten bytes, and in an unchecked context this cast keeps the
                        // low 32 bits, which gives -1 again.
                        instance.collider_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        // The nested reader consumes the sub-message's own length prefix and fills
                        // rotation in place through the ref.
                        Matrix3x3.DeserializeLengthDelimited(stream, ref instance.rotation);
                        break;
                    case 34:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.position);
                        break;
                    case 42:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.scale);
                        break;
                    case 48:
                        instance.db_scene_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 56:
                        instance.level_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 64:
                        instance.semanticType_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 72:
                        instance.phase_created_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 80:
                        instance.phase_demolished_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 88:
                        instance.evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 96:
                        instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 104:
                        // Field 13 is the only one read as a 32-bit varint, matching WriteUInt32
                        // in Serialize.
                        instance.ext_offset_div4 = ProtocolParser.ReadUInt32(stream);
                        break;
                    case 112:
                        instance.scene_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 120:
                        instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        // Keys not listed are decoded and their payloads skipped, including
                        // multi-byte keys for fields 16 and up; field number 0 never occurs in
                        // valid data.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static ObjectColliderDef44 DeserializeLengthDelimited(Stream stream, ObjectColliderDef44 instance)
        {
            // These are the same defaults as in the unprefixed reader, set before the prefix is
            // read.
            instance.objectType = ObjectDef.Type.TOPOGRAPHY;
            instance.db_scene_index = -1;
            instance.level_index = -1;
            instance.semanticType_index = -1;
            instance.phase_created_index = -1;
            instance.phase_demolished_index = -1;
            instance.scene_index = -1;
            // The end offset is the prefix value plus the Position after the prefix. Example: a
            // 40-byte message whose one-byte prefix sits at offset 100 ends at 141.
            long position = ProtocolParser.ReadUInt32(stream);
            position += stream.Position;
            while (stream.Position < position)
            {
            int keyByte = stream.ReadByte();
            // Running out of data before the end offset means the prefix promised more bytes than
            // the stream holds.
            if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.objectType = (ObjectDef.Type)ProtocolParser.ReadUInt64(stream);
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
                        instance.db_scene_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 56:
                        instance.level_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 64:
                        instance.semanticType_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 72:
                        instance.phase_created_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 80:
                        instance.phase_demolished_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 88:
                        instance.evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 96:
                        instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 104:
                        instance.ext_offset_div4 = ProtocolParser.ReadUInt32(stream);
                        break;
                    case 112:
                        instance.scene_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 120:
                        instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            // If Position ends past the offset, the last field's payload crossed the declared
            // boundary.
            if (stream.Position != position)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static ObjectColliderDef44 DeserializeLength(Stream stream, int length, ObjectColliderDef44 instance)
        {
            instance.objectType = ObjectDef.Type.TOPOGRAPHY;
            instance.db_scene_index = -1;
            instance.level_index = -1;
            instance.semanticType_index = -1;
            instance.phase_created_index = -1;
            instance.phase_demolished_index = -1;
            instance.scene_index = -1;
            // The caller gives the byte count, so no prefix is read. The defaults above still
            // apply, so a length of 0 gives a defaulted instance.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.objectType = (ObjectDef.Type)ProtocolParser.ReadUInt64(stream);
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
                        instance.db_scene_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 56:
                        instance.level_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 64:
                        instance.semanticType_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 72:
                        instance.phase_created_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 80:
                        instance.phase_demolished_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 88:
                        instance.evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 96:
                        instance.discipline = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 104:
                        instance.ext_offset_div4 = ProtocolParser.ReadUInt32(stream);
                        break;
                    case 112:
                        instance.scene_index = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 120:
                        instance.unique_evvirel_id = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0U)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
      
        public static void Serialize(Stream stream, ObjectColliderDef44 instance)
        {
            // Every field is written unconditionally in field order, so the -1 and TOPOGRAPHY
            // defaults are emitted too and survive a round trip. Each key is a one-byte varint
            // because all are below 128.
            ProtocolParser.WriteUInt64(stream, 8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.objectType);
            ProtocolParser.WriteUInt64(stream, 16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.collider_index);
            ProtocolParser.WriteUInt64(stream, 26);
            // The sub-message is serialized into a scratch stream first, so its length is known
            // before the prefix has to be written.
            using (var msRotation = new MemoryStream())
            {
                Matrix3x3.Serialize(msRotation, instance.rotation);
                uint rotationLength = (uint)msRotation.Length;
                ProtocolParser.WriteUInt32(stream, rotationLength);
                // GetBuffer returns the stream's internal array, which can be longer than the
                // data, so only rotationLength bytes are copied.
                stream.Write(msRotation.GetBuffer(), 0, (int)rotationLength);
            }
            ProtocolParser.WriteUInt64(stream, 34);
            using (var msPosition = new MemoryStream())
            {
                Vector3.Serialize(msPosition, instance.position);
                uint positionLength = (uint)msPosition.Length;
                ProtocolParser.WriteUInt32(stream, positionLength);
                stream.Write(msPosition.GetBuffer(), 0, (int)positionLength);
            }
            ProtocolParser.WriteUInt64(stream, 42);
            using (var msScale = new MemoryStream())
            {
                Vector3.Serialize(msScale, instance.scale);
                uint scaleLength = (uint)msScale.Length;
                ProtocolParser.WriteUInt32(stream, scaleLength);
                stream.Write(msScale.GetBuffer(), 0, (int)scaleLength);
            }
            ProtocolParser.WriteUInt64(stream, 48);
            // A negative int is widened with sign extension, so -1 becomes 0xFFFFFFFFFFFFFFFF and
            // takes ten varint bytes; the reader's int cast turns it back into -1.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.db_scene_index);
            ProtocolParser.WriteUInt64(stream, 56);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.level_index);
            ProtocolParser.WriteUInt64(stream, 64);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.semanticType_index);
            ProtocolParser.WriteUInt64(stream, 72);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_created_index);
            ProtocolParser.WriteUInt64(stream, 80);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.phase_demolished_index);
            ProtocolParser.WriteUInt64(stream, 88);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.evvirel_id);
            ProtocolParser.WriteUInt64(stream, 96);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
            ProtocolParser.WriteUInt64(stream, 104);
            ProtocolParser.WriteUInt32(stream, instance.ext_offset_div4);
            ProtocolParser.WriteUInt64(stream, 112);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.scene_index);
            ProtocolParser.WriteUInt64(stream, 120);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.unique_evvirel_id);
        }
        /// <summary>
        /// ToArray copies only the written length, so the result is the bare message with no
        /// prefix.
        /// </summary>
        public static byte[] SerializeToBytes(ObjectColliderDef44 instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
