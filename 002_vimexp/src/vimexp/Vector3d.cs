/*
 * Holds a three-double vector with arithmetic, dot and cross products, length, normalisation,
 * formatting, and protobuf reading and writing, where x, y and z are fields 1 to 3, each a 64-bit
 * value. Arithmetic returns new values, while set and Set overwrite the receiver in place.
 * Deserialize overloads either read until the stream ends or stop at a byte limit in ReadUntil,
 * passing each key to ReadField and unknown keys to SkipField. The explicit conversion and one
 * subtraction overload link it to vim.Vector3d by copying x, y and z one by one.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    public struct Vector3d
    {
        [ralveto.scene.Hidden] public static Vector3d ONE = new Vector3d() {x = 1, y = 1, z = 1};
        [ralveto.scene.Hidden] public static Vector3d ZERO = new Vector3d() {x = 0, y = 0, z = 0};

        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }

        public void set(double _x, double _y, double _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        /// <summary>
        /// : this() sets all three backing fields to zero before the property setters run, so the
        /// struct is fully assigned.
        /// </summary>
        public Vector3d(double _x, double _y, double _z) : this()
        {
            x = _x;
            y = _y;
            z = _z;
        }

        public override string ToString()
        {
            return string.Format("(x={0}; y={1}; z={2})", x.ToString("f2"), y.ToString("f2"), z.ToString("f2"));
        }

        /// <summary>
        /// format is passed to double.ToString for each component, so ToString("f4") gives four
        /// decimals and an invalid format throws FormatException.
        /// </summary>
        public string ToString(string format)
        {
            return string.Format("(x={0}; y={1}; z={2})", x.ToString(format), y.ToString(format), z.ToString(format));
        }

        /// <summary>
        /// Each difference must be strictly below eps, and a NaN component makes the result false.
        /// </summary>
        public bool AlmostEqual(Vector3d other, double eps = 0.005)
        {
            return Math.Abs(x - other.x) < eps && Math.Abs(y - other.y) < eps && Math.Abs(z - other.z) < eps;
        }

        public static Vector3d operator -(Vector3d left, Vector3d right)
        {
            Vector3d result = new Vector3d();
            result.set(left.x - right.x, left.y - right.y, left.z - right.z);
            return result;
        }

        /// <summary>
        /// Only x, y and z of right are read, and the result stays a vimexp Vector3d.
        /// </summary>
        public static Vector3d operator -(Vector3d left, vim.Vector3d right)
        {
            Vector3d result = new Vector3d();
            result.set(left.x - right.x, left.y - right.y, left.z - right.z);
            return result;
        }

        public static Vector3d operator +(Vector3d left, Vector3d right)
        {
            return new Vector3d(left.x + right.x, left.y + right.y, left.z + right.z);
        }

        /// <summary>
        /// Scales each component. There is no scalar-first overload, so write v * s, not s * v.
        /// </summary>
        public static Vector3d operator *(Vector3d v, double s)
        {
            return new Vector3d(v.x * s, v.y * s, v.z * s);
        }

        public void Set(double _x, double _y, double _z)
        {
            set(_x, _y, _z);
        }

        public double Lengh()
        {
            // Square root of LenghtSquared, so (3, 4, 0) gives 5.
            return Math.Sqrt(LenghtSquared);
        }

        /// <summary>
        /// Unit vector in the same direction; a zero vector gives NaN components.
        /// </summary>
        public Vector3d Normalise()
        {
            double l = Lengh();
            return new Vector3d(x / l, y / l, z / l);
        }

        public double Dot(Vector3d v)
        {
            return v.x * x + v.y * y + v.z * z;
        }

        public Vector3d Cross(Vector3d v)
        {
            // (1, 0, 0) crossed with (0, 1, 0) gives (0*0 - 0*1, 0*0 - 1*0, 1*1 - 0*0) = (0, 0,
            // 1).
            return new Vector3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        }

        [ralveto.scene.Hidden]
        public double LenghtSquared
        {
            // Skips the square root, so it is enough for comparing lengths.
            get { return x * x + y * y + z * z; }
        }

        public static explicit operator vim.Vector3d(Vector3d v)
        {
            return new vim.Vector3d() { x = v.x, y = v.y, z = v.z };
        }

        public static Vector3d Deserialize(Stream stream)
        {
            Vector3d result = new Vector3d();
            // A missing field leaves its component at 0.
            Deserialize(stream, ref result);
            return result;
        }

        public static Vector3d DeserializeLengthDelimited(Stream stream)
        {
            Vector3d result = new Vector3d();
            DeserializeLengthDelimited(stream, ref result);
            return result;
        }

        public static Vector3d DeserializeLength(Stream stream, int length)
        {
            Vector3d result = new Vector3d();
            DeserializeLength(stream, length, ref result);
            return result;
        }

        public static Vector3d Deserialize(byte[] buffer)
        {
            Vector3d result = new Vector3d();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref result);
            }
            return result;
        }

        public static Vector3d Deserialize(byte[] buffer, ref Vector3d instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, ref instance);
            }
            return instance;
        }

        public static Vector3d Deserialize(Stream stream, ref Vector3d instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            while (true)
            {
                // Running out of bytes at a key boundary ends the message normally.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                if (!ReadField(keyByte, reader, ref instance))
                    SkipField(keyByte, stream);
            }
            return instance;
        }

        public static Vector3d DeserializeLengthDelimited(Stream stream, ref Vector3d instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            // The limit is absolute: a one-byte prefix of 27 read at offset 5 leaves Position at
            // 6, so the limit is 33.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, reader, limit, ref instance);
        }

        public static Vector3d DeserializeLength(Stream stream, int length, ref Vector3d instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            long limit = stream.Position + length;
            return ReadUntil(stream, reader, limit, ref instance);
        }

        public static void Serialize(Stream stream, Vector3d instance)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            // 9, 17 and 25 are keys (field << 3) | 1 for fields 1 to 3 with wire type 1, a 64-bit
            // little-endian value written by BinaryWriter.Write(double). A message is always 27
            // bytes.
            stream.WriteByte(9);
            writer.Write(instance.x);
            stream.WriteByte(17);
            writer.Write(instance.y);
            stream.WriteByte(25);
            writer.Write(instance.z);
        }

        public static byte[] SerializeToBytes(Vector3d instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        private static Vector3d ReadUntil(Stream stream, BinaryReader reader, long limit, ref Vector3d instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // The stream ended before reaching limit, so the message is truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                if (!ReadField(keyByte, reader, ref instance))
                    SkipField(keyByte, stream);
            }
            // A value that started before the limit but ended past it is rejected here.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        private static bool ReadField(int keyByte, BinaryReader reader, ref Vector3d instance)
        {
            switch (keyByte)
            {
                case 9: instance.x = reader.ReadDouble(); return true;
                case 17: instance.y = reader.ReadDouble(); return true;
                // Each key here is a single byte; multi-byte keys start with a byte of 128 or more
                // and fall through to SkipField.
                case 25: instance.z = reader.ReadDouble(); return true;
                default: return false;
            }
        }

        private static void SkipField(int keyByte, Stream stream)
        {
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            // No protobuf field is numbered 0, so such a key means the reader has lost its place.
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }
    }
}
