/*
 * Reads and writes a named grid line record in protocol buffer wire format: a start point and a
 * direction as nested length-prefixed vectors, a float length and an optional UTF-8 name. The
 * three Deserialize loops share the same key handling and differ in where they stop: end of
 * stream, a varint length prefix, or a byte count the caller passes. Unknown keys are skipped
 * through ProtocolParser. Serialize writes the fields in field order and leaves out the name when
 * it is null, so deserializing that output into a new instance gives a null name again.
 */
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.Text;
using global::System;
using vim;
namespace vimexp
{
    public class GridDef
    {
        public float length { get; set; }
        public Vector3 start;
        public Vector3 dir;
        public string name { get; set; }
        /// <summary>
        /// Used by the static Deserialize factories; name stays null until a name field is read.
        /// </summary>
        public GridDef()
        {
        }
        public GridDef(string name)
        {
            this.name = name;
        }
        /// <summary>
        /// Consumes the stream to its end, so it suits a stream holding this one message only.
        /// </summary>
        public static GridDef Deserialize(Stream stream)
        {
            var instance = new GridDef();
            Deserialize(stream, instance);
            return instance;
        }
        public static GridDef DeserializeLengthDelimited(Stream stream)
        {
            var instance = new GridDef();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static GridDef DeserializeLength(Stream stream, int length)
        {
            var instance = new GridDef();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        public static GridDef Deserialize(byte[] buffer)
        {
            var instance = new GridDef();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        /// <summary>
        /// Fills the given instance; fields the buffer lacks keep their current values, so a name
        /// set earlier survives a buffer without one.
        /// </summary>
        public static GridDef Deserialize(byte[] buffer, GridDef instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static GridDef Deserialize(Stream stream, GridDef instance)
        {
            var reader = new BinaryReader(stream);
            while (true)
            {
                // Known keys are single bytes because every field number here is below 16.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // Key 10 is field 1 << 3 | wire type 2; the nested vector reads its own
                        // length prefix and is stored straight into the field by ref.
                        Vector3.DeserializeLengthDelimited(stream, ref instance.start);
                        continue;
                    case 18:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
                        continue;
                    // Key 29 is field 3 << 3 | wire type 5: four little-endian bytes read as a
                    // float.
                    case 29:
                        instance.length = reader.ReadSingle();
                        continue;
                    // Key 34 is field 4 << 3 | wire type 2: a varint byte count followed by the
                    // UTF-8 text.
                    case 34:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                }
                // An unmatched byte may begin a multi-byte key, so ReadKey completes it before
                // SkipKey consumes the value according to its wire type.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static GridDef DeserializeLengthDelimited(Stream stream, GridDef instance)
        {
            var reader = new BinaryReader(stream);
            // The limit is the prefix value plus the position just after the prefix, so reading
            // stops at the message's end even when more data follows in the stream.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    // Overshooting the limit means a field straddled the declared end, and the
                    // data is treated as corrupt.
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.start);
                        continue;
                    case 18:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
                        continue;
                    case 29:
                        instance.length = reader.ReadSingle();
                        continue;
                    case 34:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static GridDef DeserializeLength(Stream stream, int length, GridDef instance)
        {
            var reader = new BinaryReader(stream);
            // The length comes from the caller instead of the stream, so no prefix is read here.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.start);
                        continue;
                    case 18:
                        Vector3.DeserializeLengthDelimited(stream, ref instance.dir);
                        continue;
                    case 29:
                        instance.length = reader.ReadSingle();
                        continue;
                    case 34:
                        instance.name = ProtocolParser.ReadString(stream);
                        continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static void Serialize(Stream stream, GridDef instance)
        {
            var writer = new BinaryWriter(stream);

            stream.WriteByte(10);
            // The vector is serialized into a scratch stream first to learn its byte count for the
            // length prefix; only that many bytes of GetBuffer's array are copied.
            using (var msField = new MemoryStream())
            {
                Vector3.Serialize(msField, instance.start);
                var data = (uint)msField.Length;
                ProtocolParser.WriteUInt32(stream, data);
                stream.Write(msField.GetBuffer(), 0, (int)data);
            }
            stream.WriteByte(18);
            using (var msField = new MemoryStream())
            {
                Vector3.Serialize(msField, instance.dir);
                var data = (uint)msField.Length;
                ProtocolParser.WriteUInt32(stream, data);
                stream.Write(msField.GetBuffer(), 0, (int)data);
            }
            stream.WriteByte(29);
            // Written as a four-byte float, matching wire type 5 on key 29.
            writer.Write(instance.length);
            // A null name writes no field at all, which readers treat as absent; an empty string
            // still writes key 34 with a zero-length payload.
            if (instance.name != null)
            {
                stream.WriteByte(34);
                // WriteBytes puts the varint byte count before the UTF-8 bytes, which is the form
                // ReadString expects.
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
        }
        public static byte[] SerializeToBytes(GridDef instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
