/*
 * Holds a 3×3 float matrix, multiplies it with vectors and with other matrices, and reads and
 * writes it in protocol buffer wire format as nine fixed 32-bit floats: fields 1 to 9 in row-major
 * order m00 to m22. Both operators treat a null matrix reference as the identity. Every
 * Deserialize overload first resets the target to the identity, so elements missing from the input
 * take identity values rather than zero or leftovers. Serialize always writes all nine elements.
 * The matrix product copies an operand through a SerializeToBytes and Deserialize round trip when
 * the other operand is null.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace vimexp
{
    public class SMatrix3x3
    {
        public float m00 { get; set; }
        public float m01 { get; set; }
        public float m02 { get; set; }
        public float m10 { get; set; }
        public float m11 { get; set; }
        public float m12 { get; set; }
        public float m20 { get; set; }
        public float m21 { get; set; }
        public float m22 { get; set; }

        /// <summary>
        /// Row-major order, widened from float to double; the widening is exact.
        /// </summary>
        public double[] ToArray()
        {
            return new double[9] { m00, m01, m02, m10, m11, m12, m20, m21, m22 };
        }
        /// <summary>
        /// Each output component is one matrix row dotted with p. Example: with m00=2, m01=1, m02=0
        /// and p=(1,3,5), x = 2·1 + 1·3 + 0·5 = 5.
        /// </summary>
        public static SVector3d operator *(SMatrix3x3 m, SVector3d p)
        {
            // A null matrix acts as the identity and returns a new vector with p's components,
            // rather than p itself.
            if (m == null)
                return new SVector3d { x = p.x, y = p.y, z = p.z };
            return new SVector3d
            {
                x = m.m00 * p.x + m.m01 * p.y + m.m02 * p.z,
                y = m.m10 * p.x + m.m11 * p.y + m.m12 * p.z,
                z = m.m20 * p.x + m.m21 * p.y + m.m22 * p.z,
            };
        }
        /// <summary>
        /// Null is treated as the identity. Both null gives null, and exactly one null gives a copy
        /// of the other operand.
        /// </summary>
        public static SMatrix3x3 operator *(SMatrix3x3 a, SMatrix3x3 b)
        {
            if (a == null)
                if (b != null)
                    return SMatrix3x3.Deserialize(SMatrix3x3.SerializeToBytes(b));
                else
                    return null;
            if (b == null)
                return SMatrix3x3.Deserialize(SMatrix3x3.SerializeToBytes(a));
            // Element (i,j) is row i of a dotted with column j of b, so the order of operands
            // matters. Example: a = diag(2,1,1) and b = identity with m01=3 give m01 = 2·3 + 0·1 +
            // 0·0 = 6.
            return new SMatrix3x3
            {
                m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20,
                m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20,
                m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20,
                m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21,
                m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21,
                m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21,
                m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22,
                m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22,
                m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22,
            };
        }
        public static SMatrix3x3 Deserialize(Stream stream)
        {
            var instance = new SMatrix3x3();
            Deserialize(stream, instance);
            return instance;
        }
        public static SMatrix3x3 DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SMatrix3x3();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        public static SMatrix3x3 DeserializeLength(Stream stream, int length)
        {
            var instance = new SMatrix3x3();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        /// <summary>
        /// The buffer's end marks the message's end; absent elements come out as identity entries.
        /// </summary>
        public static SMatrix3x3 Deserialize(byte[] buffer)
        {
            var instance = new SMatrix3x3();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static SMatrix3x3 Deserialize(byte[] buffer, SMatrix3x3 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static SMatrix3x3 Deserialize(Stream stream, SMatrix3x3 instance)
        {
            var reader = new BinaryReader(stream);
            // The identity is set before reading. Example: input holding only key 13 with 2.0
            // yields diag(2,1,1), not a matrix with zeros on the diagonal.
            instance.m00 = 1f;
            instance.m01 = 0f;
            instance.m02 = 0f;
            instance.m10 = 0f;
            instance.m11 = 1f;
            instance.m12 = 0f;
            instance.m20 = 0f;
            instance.m21 = 0f;
            instance.m22 = 1f;
            while (true)
            {
                // Any end of stream between fields ends the matrix; an empty stream gives the
                // identity.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 13 is field 1 << 3 | wire type 5, a four-byte float. The cases continue
                    // in steps of eight up to 77, which is field 9.
                    case 13:
                        instance.m00 = reader.ReadSingle();
                        continue;
                    case 21:
                        instance.m01 = reader.ReadSingle();
                        continue;
                    case 29:
                        instance.m02 = reader.ReadSingle();
                        continue;
                    case 37:
                        instance.m10 = reader.ReadSingle();
                        continue;
                    case 45:
                        instance.m11 = reader.ReadSingle();
                        continue;
                    case 53:
                        instance.m12 = reader.ReadSingle();
                        continue;
                    case 61:
                        instance.m20 = reader.ReadSingle();
                        continue;
                    case 69:
                        instance.m21 = reader.ReadSingle();
                        continue;
                    case 77:
                        instance.m22 = reader.ReadSingle();
                        continue;
                }
                // Other keys, including multi-byte ones, are decoded by ReadKey and skipped by
                // wire type; field 0 marks a misaligned stream.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                uint field = key.Field;
                if (field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static SMatrix3x3 DeserializeLengthDelimited(Stream stream, SMatrix3x3 instance)
        {
            var reader = new BinaryReader(stream);
            instance.m00 = 1f;
            instance.m01 = 0f;
            instance.m02 = 0f;
            instance.m10 = 0f;
            instance.m11 = 1f;
            instance.m12 = 0f;
            instance.m20 = 0f;
            instance.m21 = 0f;
            instance.m22 = 1f;
            // The length prefix is read only after the identity reset, which does not touch the
            // stream.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    // Ending past the declared length means a float ran over the message boundary,
                    // so the read fails.
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 13:
                        instance.m00 = reader.ReadSingle();
                        continue;
                    case 21:
                        instance.m01 = reader.ReadSingle();
                        continue;
                    case 29:
                        instance.m02 = reader.ReadSingle();
                        continue;
                    case 37:
                        instance.m10 = reader.ReadSingle();
                        continue;
                    case 45:
                        instance.m11 = reader.ReadSingle();
                        continue;
                    case 53:
                        instance.m12 = reader.ReadSingle();
                        continue;
                    case 61:
                        instance.m20 = reader.ReadSingle();
                        continue;
                    case 69:
                        instance.m21 = reader.ReadSingle();
                        continue;
                    case 77:
                        instance.m22 = reader.ReadSingle();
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
        public static SMatrix3x3 DeserializeLength(Stream stream, int length, SMatrix3x3 instance)
        {
            var reader = new BinaryReader(stream);
            instance.m00 = 1f;
            instance.m01 = 0f;
            instance.m02 = 0f;
            instance.m10 = 0f;
            instance.m11 = 1f;
            instance.m12 = 0f;
            instance.m20 = 0f;
            instance.m21 = 0f;
            instance.m22 = 1f;
            // The caller-given length bounds the read the same way a prefix would, without
            // consuming one.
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
                    case 13:
                        instance.m00 = reader.ReadSingle();
                        continue;
                    case 21:
                        instance.m01 = reader.ReadSingle();
                        continue;
                    case 29:
                        instance.m02 = reader.ReadSingle();
                        continue;
                    case 37:
                        instance.m10 = reader.ReadSingle();
                        continue;
                    case 45:
                        instance.m11 = reader.ReadSingle();
                        continue;
                    case 53:
                        instance.m12 = reader.ReadSingle();
                        continue;
                    case 61:
                        instance.m20 = reader.ReadSingle();
                        continue;
                    case 69:
                        instance.m21 = reader.ReadSingle();
                        continue;
                    case 77:
                        instance.m22 = reader.ReadSingle();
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
        /// All nine elements are written every time, identity values included, so a matrix always
        /// takes 45 bytes: one key byte plus four value bytes per element.
        /// </summary>
        public static void Serialize(Stream stream, SMatrix3x3 instance)
        {
            var writer = new BinaryWriter(stream);

            stream.WriteByte(13);
            writer.Write(instance.m00);
            stream.WriteByte(21);
            writer.Write(instance.m01);
            stream.WriteByte(29);
            writer.Write(instance.m02);
            stream.WriteByte(37);
            writer.Write(instance.m10);
            stream.WriteByte(45);
            writer.Write(instance.m11);
            stream.WriteByte(53);
            writer.Write(instance.m12);
            stream.WriteByte(61);
            writer.Write(instance.m20);
            stream.WriteByte(69);
            writer.Write(instance.m21);
            stream.WriteByte(77);
            writer.Write(instance.m22);
        }
        /// <summary>
        /// Used by the product operator's copy path as well as by callers that need a standalone
        /// byte array.
        /// </summary>
        public static byte[] SerializeToBytes(SMatrix3x3 instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
