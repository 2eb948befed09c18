/*
 * Reads and writes a level record (an id, a name and three floats) in the protocol buffer wire
 * format, using the SilentOrbit parser helpers. Every public reader ends in one of two loops.
 * Deserialize(Stream, Level) reads until the stream ends, while the length-delimited and
 * fixed-length readers compute an absolute end offset and hand it to ReadToLimit. Both loops pass
 * each key byte to ReadField and hand any key it does not match to SkipUnknownField. Serialize
 * writes the fields in field-number order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    public class Level
    {
        /// <summary>
        /// Field 1, stored as a nested length-delimited message through the Guid type's own
        /// serializer.
        /// </summary>
        public Guid Id;

        public string name { get; set; }

        /// <summary>
        /// Fields 3 and 4 travel as fixed four-byte floats (wire type 5), not as varints.
        /// </summary>
        public float elevation { get; set; }
        public float project_elevation { get; set; }

        // Useful height to have when cutting geometry - will be -1 if it has not been set
        public float height { get; set; }

        public static Level Deserialize(Stream stream)
        {
            var result = new Level();
            Deserialize(stream, result);
            return result;
        }

        public static Level DeserializeLengthDelimited(Stream stream)
        {
            var result = new Level();
            DeserializeLengthDelimited(stream, result);
            return result;
        }

        public static Level DeserializeLength(Stream stream, int length)
        {
            var result = new Level();
            DeserializeLength(stream, length, result);
            return result;
        }

        public static Level Deserialize(byte[] buffer)
        {
            var result = new Level();
            using (var memory = new MemoryStream(buffer))
            {
                Deserialize((Stream)memory, result);
            }
            return result;
        }

        public static Level Deserialize(byte[] buffer, Level instance)
        {
            using (var memory = new MemoryStream(buffer))
            {
                Deserialize((Stream)memory, instance);
            }
            return instance;
        }

        /// <summary>
        /// Reads until the stream ends, so the stream must hold this one record and nothing after
        /// it. When filling an existing instance, any absent field other than height keeps its
        /// earlier value.
        /// </summary>
        public static Level Deserialize(Stream stream, Level instance)
        {
            var reader = new BinaryReader(stream);
            // Reset first so that a record without field 5 yields -1.
            instance.height = -1f;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                if (!ReadField(stream, reader, keyByte, instance))
                    SkipUnknownField(stream, keyByte);
            }
            return instance;
        }

        public static Level DeserializeLengthDelimited(Stream stream, Level instance)
        {
            var reader = new BinaryReader(stream);
            instance.height = -1f;
            // The varint prefix is a byte count, and adding the position after it gives an
            // absolute end. For example, a prefix of 20 read when Position becomes 7 gives a limit
            // of 27. The stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadToLimit(stream, reader, limit, instance);
        }

        public static Level DeserializeLength(Stream stream, int length, Level instance)
        {
            var reader = new BinaryReader(stream);
            instance.height = -1f;
            long limit = stream.Position + length;
            return ReadToLimit(stream, reader, limit, instance);
        }

        /// <summary>
        /// Stops exactly at limit. Overshooting means a field ran past the declared length and
        /// throws, and a stream that ends before limit throws EndOfStreamException.
        /// </summary>
        private static Level ReadToLimit(Stream stream, BinaryReader reader, long limit, Level instance)
        {
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                if (!ReadField(stream, reader, keyByte, instance))
                    SkipUnknownField(stream, keyByte);
            }
            return instance;
        }

        /// <summary>
        /// Each key byte is (field &lt;&lt; 3) | wire type, so 10 and 18 are fields 1 and 2
        /// length-delimited, and 29, 37 and 45 are fields 3 to 5 as 32-bit values, since (3
        /// &lt;&lt; 3) | 5 = 29. Any other byte returns false.
        /// </summary>
        private static bool ReadField(Stream stream, BinaryReader reader, int keyByte, Level instance)
        {
            switch (keyByte)
            {
                case 10:
                    Guid.DeserializeLengthDelimited(stream, ref instance.Id);
                    return true;
                case 18:
                    instance.name = ProtocolParser.ReadString(stream);
                    return true;
                case 29:
                    instance.elevation = reader.ReadSingle();
                    return true;
                case 37:
                    instance.project_elevation = reader.ReadSingle();
                    return true;
                case 45:
                    instance.height = reader.ReadSingle();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// ReadKey continues from the already-consumed first byte through any further key bytes,
        /// and SkipKey then consumes the value by wire type. Field number 0 is invalid in protocol
        /// buffers and is treated as corruption.
        /// </summary>
        private static void SkipUnknownField(Stream stream, int keyByte)
        {
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0u)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }

        public static void Serialize(Stream stream, Level instance)
        {
            var writer = new BinaryWriter(stream);
            stream.WriteByte(10);
            // The id goes into a scratch buffer first because its length prefix must be written
            // before it. GetBuffer may return a longer array than the data, so only idLength bytes
            // are copied.
            using (var idBuffer = new MemoryStream())
            {
                Guid.Serialize(idBuffer, instance.Id);
                uint idLength = (uint)idBuffer.Length;
                ProtocolParser.WriteUInt32(stream, idLength);
                stream.Write(idBuffer.GetBuffer(), 0, (int)idLength);
            }
            // A null name is omitted, and reading the record back then leaves name untouched.
            if (instance.name != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
            }
            stream.WriteByte(29);
            // BinaryWriter writes a float as four little-endian bytes, the fixed 32-bit layout
            // that ReadSingle reads back.
            writer.Write(instance.elevation);
            stream.WriteByte(37);
            writer.Write(instance.project_elevation);
            stream.WriteByte(45);
            writer.Write(instance.height);
        }

        public static byte[] SerializeToBytes(Level instance)
        {
            using (var memory = new MemoryStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }
    }
}
