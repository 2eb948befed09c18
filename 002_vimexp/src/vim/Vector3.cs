/*
 * Holds a three-float vector with formatting, a tolerance comparison, and protobuf wire-format
 * reading and writing, where x, y and z are fields 1 to 3, each a 4-byte fixed value. Deserialize
 * overloads either read until the stream ends or, through ReadUntil, stop at a byte limit from a
 * length prefix or a caller-given length. Each key byte goes to ReadField, and unmatched keys go
 * to SkipField. Serialize writes all three components, so every written message is 15 bytes.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial struct Vector3
    {
        [ralveto.scene.Hidden] public static Vector3 ONE = new Vector3() {x = 1, y = 1, z = 1};
        [ralveto.scene.Hidden] public static Vector3 ZERO = new Vector3() {x = 0, y = 0, z = 0};

        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }

        public void set(float _x, float _y, float _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        public override string ToString()
        {
            // Each component is rounded to two decimals using the current culture, so (1, 2.5,
            // -0.333) prints as (x=1.00; y=2.50; z=-0.33).
            return string.Format("(x={0}; y={1}; z={2})", x.ToString("f2"), y.ToString("f2"), z.ToString("f2"));
        }

        public bool AlmostEqual(Vector3 other)
        {
            // Each component must differ by strictly less than 0.005, so a difference of exactly
            // 0.005 counts as unequal. Any NaN component makes the result false.
            const float eps = 0.005f;
            return Math.Abs(x - other.x) < eps && Math.Abs(y - other.y) < eps && Math.Abs(z - other.z) < eps;
        }

        public static Vector3 Deserialize(Stream stream)
        {
            Vector3 result = new Vector3();
            Deserialize(stream, ref result);
            return result;
        }

        public static Vector3 DeserializeLengthDelimited(Stream stream)
        {
            Vector3 result = new Vector3();
            DeserializeLengthDelimited(stream, ref result);
            return result;
        }

        public static Vector3 DeserializeLength(Stream stream, int length)
        {
            Vector3 result = new Vector3();
            DeserializeLength(stream, length, ref result);
            return result;
        }

        public static Vector3 Deserialize(byte[] buffer)
        {
            Vector3 result = new Vector3();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref result);
            }
            return result;
        }

        /// <summary>
        /// Fields the buffer lacks keep the values instance already held.
        /// </summary>
        public static Vector3 Deserialize(byte[] buffer, ref Vector3 instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref instance);
            }
            return instance;
        }

        /// <summary>
        /// Consumes everything up to the end of the stream, so it cannot read one message out of a
        /// stream that carries more data after it. The length-limited overloads handle that case.
        /// </summary>
        public static Vector3 Deserialize(Stream stream, ref Vector3 instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                if (!ReadField(keyByte, reader, ref instance))
                    SkipField(keyByte, stream);
            }
            return instance;
        }

        public static Vector3 DeserializeLengthDelimited(Stream stream, ref Vector3 instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            // ReadUInt32 leaves the stream just after the varint, so adding Position turns the
            // length into an absolute end offset.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, reader, limit, ref instance);
        }

        public static Vector3 DeserializeLength(Stream stream, int length, ref Vector3 instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            // With Position 4 and length 15 the loop reads up to offset 19.
            long limit = stream.Position + length;
            return ReadUntil(stream, reader, limit, ref instance);
        }

        public static void Serialize(Stream stream, Vector3 instance)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            stream.WriteByte(13);
            writer.Write(instance.x);
            stream.WriteByte(21);
            writer.Write(instance.y);
            // 29 is (3 << 3) | 5: field 3 with wire type 5, a 32-bit fixed value.
            stream.WriteByte(29);
            writer.Write(instance.z);
        }

        public static byte[] SerializeToBytes(Vector3 instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        private static Vector3 ReadUntil(Stream stream, BinaryReader reader, long limit, ref Vector3 instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                if (!ReadField(keyByte, reader, ref instance))
                    SkipField(keyByte, stream);
            }
            // A field whose value crosses the limit leaves Position beyond it; that is reported
            // here rather than returning partly read data.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        private static bool ReadField(int keyByte, BinaryReader reader, ref Vector3 instance)
        {
            switch (keyByte)
            {
                case 13: instance.x = reader.ReadSingle(); return true;
                case 21: instance.y = reader.ReadSingle(); return true;
                // Keys longer than one byte start with a byte of 128 or more, never match these
                // cases, and are skipped.
                case 29: instance.z = reader.ReadSingle(); return true;
                default: return false;
            }
        }

        private static void SkipField(int keyByte, Stream stream)
        {
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            // A key for field 0 cannot occur in valid protobuf data, so the read stops here
            // instead of skipping garbage.
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }
    }
}
