/*
 * Reads and writes a progress record in the protocol buffers wire format. The record holds a float
 * at field 1, optional text at field 2 and three varint integers at fields 3 to 5. Every decoding
 * entry point either creates a fresh instance or fills one the caller supplies, then runs one of
 * three loops that differ only in where they stop: at end of stream, at a length prefix read from
 * the stream, or at a length the caller gives. Serialize writes the fields in field-number order,
 * and SerializeToBytes turns that output into an array that Deserialize(byte[]) can read back.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// None of the values is checked, so as far as this code goes, progress may fall outside 0..1
    /// and complete may exceed total.
    /// </summary>
    public class MsgProgress
    {

        public float progress { get; set; }
        public string info { get; set; }
        public int operation { get; set; }
        public long complete { get; set; }
        public long total { get; set; }

        public MsgProgress()
        {
        }

        /// <summary>
        /// Reads until the stream ends, so it only suits a stream that holds exactly one message;
        /// use the length-delimited form when other data follows.
        /// </summary>
        public static MsgProgress Deserialize(Stream stream)
        {
            var instance = new MsgProgress();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a length prefix before the body and stops exactly at the end of that body,
        /// leaving the rest of the stream unread.
        /// </summary>
        public static MsgProgress DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MsgProgress();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgProgress DeserializeLength(Stream stream, int length)
        {
            var instance = new MsgProgress();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgProgress Deserialize(byte[] buffer)
        {
            var instance = new MsgProgress();
            using (var memory = new MemoryStream(buffer))
                Deserialize(memory, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance in place, so properties missing from the buffer keep whatever
        /// values the instance already had.
        /// </summary>
        public static MsgProgress Deserialize(byte[] buffer, MsgProgress instance)
        {
            using (var memory = new MemoryStream(buffer))
                Deserialize(memory, instance);
            return instance;
        }

        /// <summary>
        /// Nothing is reset first: a field absent from the stream keeps its old value, and a field
        /// that appears twice ends with the later value. The BinaryReader is never disposed, so the
        /// caller's stream stays open.
        /// </summary>
        public static MsgProgress Deserialize(Stream stream, MsgProgress instance)
        {
            var reader = new BinaryReader(stream);
            for (;;)
            {
                // Each key byte is (field number << 3) | wire type; running out of bytes here ends
                // the message normally rather than raising an error.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // 13 is (1 << 3) | 5, field 1 as a fixed four-byte little-endian float, which
                    // ReadSingle reads directly.
                    case 13:
                        instance.progress = reader.ReadSingle();
                        break;
                    // 18 is (2 << 3) | 2, field 2 as a length-delimited UTF-8 string.
                    case 18:
                        instance.info = ProtocolParser.ReadString(stream);
                        break;
                    // 24, 32 and 40 are fields 3, 4 and 5 as varints. The int cast keeps the low
                    // 32 bits, so -1 written as the ten-byte varint 0xFFFFFFFFFFFFFFFF comes back
                    // as -1.
                    case 24:
                        instance.operation = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 32:
                        instance.complete = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 40:
                        instance.total = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    // Any other key is passed, starting from this byte, to ReadKey, and its value
                    // is then skipped, so unknown fields are ignored rather than rejected.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is not valid in the format, so a 0 here means the reader
                        // has lost its alignment with the data.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static MsgProgress DeserializeLengthDelimited(Stream stream, MsgProgress instance)
        {
            var reader = new BinaryReader(stream);
            // Example: if the prefix reads 12 and Position is 3 afterwards, limit is 15 and the
            // loop ends when Position is exactly 15. The stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            for (;;)
            {
                // Being past the limit means the last value ran beyond the declared body; this
                // throws rather than reading into whatever follows.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Unlike the unbounded loop, end of stream before the limit means the body was cut
                // short.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 13:
                        instance.progress = reader.ReadSingle();
                        break;
                    case 18:
                        instance.info = ProtocolParser.ReadString(stream);
                        break;
                    case 24:
                        instance.operation = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 32:
                        instance.complete = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 40:
                        instance.total = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// Same loop, bounded by a byte count the caller gives, counted from the current position;
        /// a length of 0 returns the instance unchanged.
        /// </summary>
        public static MsgProgress DeserializeLength(Stream stream, int length, MsgProgress instance)
        {
            var reader = new BinaryReader(stream);
            long limit = stream.Position + length;
            for (;;)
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

                switch (keyByte)
                {
                    case 13:
                        instance.progress = reader.ReadSingle();
                        break;
                    case 18:
                        instance.info = ProtocolParser.ReadString(stream);
                        break;
                    case 24:
                        instance.operation = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 32:
                        instance.complete = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 40:
                        instance.total = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// progress, operation, complete and total are written even when zero. info is left out
        /// only when null, so an empty string still emits key 18 followed by a zero length.
        /// </summary>
        public static void Serialize(Stream stream, MsgProgress instance)
        {
            var writer = new BinaryWriter(stream);

            stream.WriteByte(13);
            // BinaryWriter always writes little-endian, which matches the fixed32 layout that
            // ReadSingle expects.
            writer.Write(instance.progress);

            string infoValue = instance.info;
            if (infoValue != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(infoValue));
            }

            stream.WriteByte(24);
            // The cast sign-extends a negative int to 64 bits, so the value takes ten varint
            // bytes.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.operation);

            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.complete);

            stream.WriteByte(40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.total);
        }

        /// <summary>
        /// ToArray copies only the bytes written. The result has no length prefix, so it pairs with
        /// Deserialize(byte[]) and not with DeserializeLengthDelimited.
        /// </summary>
        public static byte[] SerializeToBytes(MsgProgress instance)
        {
            using (var memory = new MemoryStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }
    }
}
