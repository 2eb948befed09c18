/*
 * Reads and writes a two-float vector in the protocol buffers wire format, with x as field 1 and y
 * as field 2, each stored as a 4-byte fixed value. Every public Deserialize overload ends in one
 * of two loops: Deserialize(Stream, ref) reads keys until the stream runs out, and ReadUntil stops
 * at a byte limit. That limit comes from a varint length prefix or from a length the caller
 * passes. Both loops hand each key byte to ReadField and pass keys it does not match to SkipField.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public struct Vector2
    {
        public float x { get; set; }
        public float y { get; set; }

        /// <summary>
        /// Starts from a default struct, so a field missing from the input comes back as 0.
        /// </summary>
        public static Vector2 Deserialize(Stream stream)
        {
            Vector2 result = new Vector2();
            Deserialize(stream, ref result);
            return result;
        }

        public static Vector2 DeserializeLengthDelimited(Stream stream)
        {
            Vector2 result = new Vector2();
            DeserializeLengthDelimited(stream, ref result);
            return result;
        }

        public static Vector2 DeserializeLength(Stream stream, int length)
        {
            Vector2 result = new Vector2();
            DeserializeLength(stream, length, ref result);
            return result;
        }

        public static Vector2 Deserialize(byte[] buffer)
        {
            Vector2 result = new Vector2();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref result);
            }
            return result;
        }

        /// <summary>
        /// Only fields present in buffer are overwritten; the rest keep the values instance had on
        /// entry.
        /// </summary>
        public static Vector2 Deserialize(byte[] buffer, ref Vector2 instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref instance);
            }
            return instance;
        }

        public static Vector2 Deserialize(Stream stream, ref Vector2 instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            while (true)
            {
                // End of stream between fields is the normal end of an undelimited message, not an
                // error.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                if (!ReadField(keyByte, reader, ref instance))
                    SkipField(keyByte, stream);
            }
            return instance;
        }

        public static Vector2 DeserializeLengthDelimited(Stream stream, ref Vector2 instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            // The length counts from just after the prefix, so a one-byte prefix of 10 read at
            // offset 0 gives a limit of 11. The stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, reader, limit, ref instance);
        }

        public static Vector2 DeserializeLength(Stream stream, int length, ref Vector2 instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            long limit = stream.Position + length;
            return ReadUntil(stream, reader, limit, ref instance);
        }

        public static void Serialize(Stream stream, Vector2 instance)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            // 13 is the protobuf key (1 << 3) | 5: field 1 with wire type 5, a 4-byte
            // little-endian value, which BinaryWriter.Write(float) produces. 21 is field 2 with
            // the same type, so a whole message is 10 bytes.
            stream.WriteByte(13);
            writer.Write(instance.x);
            stream.WriteByte(21);
            writer.Write(instance.y);
        }

        public static byte[] SerializeToBytes(Vector2 instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        private static Vector2 ReadUntil(Stream stream, BinaryReader reader, long limit, ref Vector2 instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                if (!ReadField(keyByte, reader, ref instance))
                    SkipField(keyByte, stream);
            }
            // Reached when the last field's value runs past the limit, such as a float key read
            // one byte before it.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        private static bool ReadField(int keyByte, BinaryReader reader, ref Vector2 instance)
        {
            switch (keyByte)
            {
                case 13: instance.x = reader.ReadSingle(); return true;
                case 21: instance.y = reader.ReadSingle(); return true;
                default: return false;
            }
        }

        private static void SkipField(int keyByte, Stream stream)
        {
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            // Protobuf has no field 0, so a key that decodes to it means the reader is out of step
            // with the data.
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }
    }
}
