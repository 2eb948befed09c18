/*
 * Reads and writes a cylinder-surface record in protocol buffer wire format. Origin, axis, x_dir
 * and y_dir are nested length-prefixed vector messages, radius and the angle and x bounds are
 * fixed 64-bit doubles, and the flags and indexes are varints. The Deserialize overloads create or
 * fill an instance through one shared key loop and differ only in where reading stops: at end of
 * stream, at a varint length prefix read first, or at a byte count the caller passes. Known keys
 * are matched as single bytes, and any other key is skipped through ProtocolParser. Serialize
 * writes all thirteen wire fields in field-number order, and SerializeToBytes wraps it in a
 * MemoryStream.
 */
using SilentOrbit.ProtocolBuffers;
using System.IO;
using global::System;
namespace vimexp
{
    /// <summary>
    /// Fields absent from the input are not touched by the Deserialize loops, so they keep the
    /// value the instance already had; a freshly created instance leaves them at their C# defaults.
    /// </summary>
    public class CylindricSurface
    {
        public double radius { get; set; }
        public double min_angle { get; set; }
        public double max_angle { get; set; }
        public double min_x { get; set; }
        public double max_x { get; set; }
        public bool two_sided { get; set; }
        public int mat_index { get; set; }
        public int divider { get; set; }
        public bool orientation_matches_surface_orientation { get; set; }
        public ulong hash = default(ulong);
        public Vector3d origin;
        public Vector3d axis;
        public Vector3d x_dir;
        public Vector3d y_dir;
        /// <summary>
        /// Reads until the stream ends, so the stream must hold exactly one message and nothing
        /// after it; embedded messages need the length-bounded overloads.
        /// </summary>
        public static CylindricSurface Deserialize(Stream stream)
        {
            var instance = new CylindricSurface();
            Deserialize(stream, instance);
            return instance;
        }
        public static CylindricSurface DeserializeLengthDelimited(Stream stream)
        {
            var instance = new CylindricSurface();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static CylindricSurface DeserializeLength(Stream stream, int length)
        {
            var instance = new CylindricSurface();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        /// <summary>
        /// Wrapping the buffer in a MemoryStream makes the end of the array the end of the message.
        /// </summary>
        public static CylindricSurface Deserialize(byte[] buffer)
        {
            var instance = new CylindricSurface();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        /// <summary>
        /// Fills a caller-supplied instance, so values already set survive for any field the buffer
        /// does not contain.
        /// </summary>
        public static CylindricSurface Deserialize(byte[] buffer, CylindricSurface instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static CylindricSurface Deserialize(Stream stream, CylindricSurface instance)
        {
            var reader = new BinaryReader(stream);
            while (true)
            {
                // Every known field number here is at most 15, so its key fits in one varint byte
                // and can be matched against the switch without decoding.
                var keyByte = stream.ReadByte();
                // End of stream is accepted only here, between fields; a stream that ends inside a
                // value fails in the field reader instead.
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key byte 10 is field 1 shifted left three plus wire type 2
                    // (length-delimited). The nested vector reads its own length prefix, and
                    // passing the field by ref stores the result directly in it.
                    case 10:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.origin);
                        continue;
                    case 18:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.axis);
                        continue;
                    // Key byte 25 is field 3 << 3 | wire type 1. BinaryReader reads eight
                    // little-endian bytes, which is the fixed64 layout protobuf uses for doubles,
                    // and it shares the stream position with the ReadByte calls.
                    case 25:
                        instance.radius = reader.ReadDouble();
                        continue;
                    case 33:
                        instance.min_angle = reader.ReadDouble();
                        continue;
                    case 41:
                        instance.max_angle = reader.ReadDouble();
                        continue;
                    case 49:
                        instance.min_x = reader.ReadDouble();
                        continue;
                    case 57:
                        instance.max_x = reader.ReadDouble();
                        continue;
                    // Key byte 64 is field 8 << 3 | wire type 0, a varint boolean.
                    case 64:
                        instance.two_sided = ProtocolParser.ReadBool(stream);
                        continue;
                    case 72:
                        // The varint is read as ulong and truncated to int. Together with the
                        // (ulong) cast in Serialize, this lets negative values round-trip: -1
                        // becomes 0xFFFFFFFFFFFFFFFF on the wire and truncates back to -1.
                        instance.mat_index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.divider = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 90:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.x_dir);
                        continue;
                    case 98:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.y_dir);
                        continue;
                    case 104:
                        instance.orientation_matches_surface_orientation = ProtocolParser.ReadBool(stream);
                        continue;
                }
                // An unmatched byte may be only the first byte of a multi-byte key, so it is
                // handed back to ReadKey, which finishes decoding from the stream.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                // Field number 0 is not a valid protobuf field, and reaching it means the reader
                // has lost its place in the data.
                if (field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                // SkipKey uses the key's wire type to consume the value, leaving the stream at the
                // next key.
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        /// <summary>
        /// The stream must report Position. Example: a prefix of 16 read when the stream is at
        /// position 100 gives a limit of 116, and the loop stops only when Position lands exactly
        /// on 116.
        /// </summary>
        public static CylindricSurface DeserializeLengthDelimited(Stream stream, CylindricSurface instance)
        {
            var reader = new BinaryReader(stream);
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    // Position past the limit means a value ran across the declared end, so the
                    // message is malformed and reading stops with an exception rather than
                    // consuming the data that follows.
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Unlike the unbounded overload, end of stream here is an error, because the
                // length prefix promised more bytes.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.origin);
                        continue;
                    case 18:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.axis);
                        continue;
                    case 25:
                        instance.radius = reader.ReadDouble();
                        continue;
                    case 33:
                        instance.min_angle = reader.ReadDouble();
                        continue;
                    case 41:
                        instance.max_angle = reader.ReadDouble();
                        continue;
                    case 49:
                        instance.min_x = reader.ReadDouble();
                        continue;
                    case 57:
                        instance.max_x = reader.ReadDouble();
                        continue;
                    case 64:
                        instance.two_sided = ProtocolParser.ReadBool(stream);
                        continue;
                    case 72:
                        instance.mat_index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.divider = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 90:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.x_dir);
                        continue;
                    case 98:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.y_dir);
                        continue;
                    case 104:
                        instance.orientation_matches_surface_orientation = ProtocolParser.ReadBool(stream);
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
        /// <summary>
        /// Same loop as the length-delimited overload, but the caller supplies the byte count and
        /// no prefix is read from the stream.
        /// </summary>
        public static CylindricSurface DeserializeLength(Stream stream, int length, CylindricSurface instance)
        {
            var reader = new BinaryReader(stream);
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
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.origin);
                        continue;
                    case 18:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.axis);
                        continue;
                    case 25:
                        instance.radius = reader.ReadDouble();
                        continue;
                    case 33:
                        instance.min_angle = reader.ReadDouble();
                        continue;
                    case 41:
                        instance.max_angle = reader.ReadDouble();
                        continue;
                    case 49:
                        instance.min_x = reader.ReadDouble();
                        continue;
                    case 57:
                        instance.max_x = reader.ReadDouble();
                        continue;
                    case 64:
                        instance.two_sided = ProtocolParser.ReadBool(stream);
                        continue;
                    case 72:
                        instance.mat_index = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 80:
                        instance.divider = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 90:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.x_dir);
                        continue;
                    case 98:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.y_dir);
                        continue;
                    case 104:
                        instance.orientation_matches_surface_orientation = ProtocolParser.ReadBool(stream);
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
        /// <summary>
        /// Each nested vector is first written to a scratch MemoryStream, because its length prefix
        /// has to be known and written before its bytes.
        /// </summary>
        public static void Serialize(Stream stream, CylindricSurface instance)
        {
            var writer = new BinaryWriter(stream);

            stream.WriteByte(10);
            using (var msField = new MemoryStream())
            {
                Vector3d.Serialize(msField, instance.origin);
                var data = (uint)msField.Length;
                ProtocolParser.WriteUInt32(stream, data);
                // GetBuffer exposes the scratch stream's internal array, which can be longer than
                // what was written, so only the first data bytes are copied.
                stream.Write(msField.GetBuffer(), 0, (int)data);
            }
            stream.WriteByte(18);
            using (var msField = new MemoryStream())
            {
                Vector3d.Serialize(msField, instance.axis);
                var data = (uint)msField.Length;
                ProtocolParser.WriteUInt32(stream, data);
                stream.Write(msField.GetBuffer(), 0, (int)data);
            }
            // Doubles are written even when zero, since there is no default-value omission; each
            // one costs exactly one key byte plus eight bytes.
            stream.WriteByte(25);
            writer.Write(instance.radius);
            stream.WriteByte(33);
            writer.Write(instance.min_angle);
            stream.WriteByte(41);
            writer.Write(instance.max_angle);
            stream.WriteByte(49);
            writer.Write(instance.min_x);
            stream.WriteByte(57);
            writer.Write(instance.max_x);
            stream.WriteByte(64);
            ProtocolParser.WriteBool(stream, instance.two_sided);
            stream.WriteByte(72);
            // A negative index is sign-extended by the cast and becomes a ten-byte varint.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.mat_index);
            stream.WriteByte(80);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.divider);
            stream.WriteByte(90);
            using (var msField = new MemoryStream())
            {
                Vector3d.Serialize(msField, instance.x_dir);
                var data = (uint)msField.Length;
                ProtocolParser.WriteUInt32(stream, data);
                stream.Write(msField.GetBuffer(), 0, (int)data);
            }
            stream.WriteByte(98);
            using (var msField = new MemoryStream())
            {
                Vector3d.Serialize(msField, instance.y_dir);
                var data = (uint)msField.Length;
                ProtocolParser.WriteUInt32(stream, data);
                stream.Write(msField.GetBuffer(), 0, (int)data);
            }
            stream.WriteByte(104);
            ProtocolParser.WriteBool(stream, instance.orientation_matches_surface_orientation);
        }
        /// <summary>
        /// ToArray returns only the written bytes, not the MemoryStream's spare capacity.
        /// </summary>
        public static byte[] SerializeToBytes(CylindricSurface instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
