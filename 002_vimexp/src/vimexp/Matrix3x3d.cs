/*
 * Keeps a 3x3 double matrix whose columns are basis vectors, with products, axis-angle rotation
 * building, transposition, tolerance checks, and protobuf reading and writing. SetBasisX,
 * SetBasisY and SetBasisZ fill columns 0, 1 and 2. transformVector projects a vector onto those
 * columns and transformVectorInv combines them, so the two undo each other when the columns are
 * orthonormal. The nine elements are protobuf fields 1 to 9 in row-major order, each a 64-bit
 * double, and every deserialize path first resets the instance to identity.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vimexp
{
    public class Matrix3x3d
    {
        /// <summary>
        /// Tolerance used by IsIdentity; AlmostEqual takes its own parameter of the same name.
        /// </summary>
        private const double eps = 1e-6;

        public double m00 { get; set; }
        public double m01 { get; set; }
        public double m02 { get; set; }
        public double m10 { get; set; }
        public double m11 { get; set; }
        public double m12 { get; set; }
        public double m20 { get; set; }
        public double m21 { get; set; }
        public double m22 { get; set; }

        public static Matrix3x3d operator *(Matrix3x3d a, Matrix3x3d b)
        {
            // A null operand counts as no transform: the result is a copy of the other operand,
            // never the same instance, and null times null is null.
            if (a == null)
            {
                if (b == null) return null; else return b.Copy();
            }
            if (b == null)
            {
                if (a == null) return null; else return a.Copy();
            }

            // Element (i, j) is row i of a dotted with column j of b. Used with
            // transformVectorInv, the product therefore applies b first and then a.
            return new Matrix3x3d()
            {
                m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20,
                m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20,
                m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20,
                
                m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21,
                m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21,
                m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21,
                
                m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22,
                m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22,
                m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22
            };
        }

        public void SetBasisX(double x, double y, double z)
        {
            // The x axis is stored as column 0, so transformVectorInv(1, 0, 0) returns exactly (x,
            // y, z).
            m00 = x;
            m10 = y;
            m20 = z;
        }

        public void SetBasisY(double x, double y, double z)
        {
            m01 = x;
            m11 = y;
            m21 = z;
        }

        public void SetBasisZ(double x, double y, double z)
        {
            m02 = x;
            m12 = y;
            m22 = z;
        }

        /**
         * Converts x,y,z into the coordinate space represented by this matrix.
         * 
         * In other words this transform a vector into the coordinate system represented by this matrix.
         */
        public Vector3d transformVector(double x, double y, double z)
        {
            // Multiplies by the transpose, so each output component is the dot product of (x, y,
            // z) with one basis column. With basis X set to (0, 1, 0), the input (0, 5, 0) gives
            // an output x of 5.
            return new Vector3d()
            {
                x = m00 * x + m10 * y + m20 * z,
                y = m01 * x + m11 * y + m21 * z,
                z = m02 * x + m12 * y + m22 * z
            };
        }

        /**
         * Converts x,y,z normally represented in the matrix coordinate space into a global space.
         * 
         * In other words translates a reverse transformation
         */
        public Vector3d transformVectorInv(double x, double y, double z)
        {
            // Multiplies the matrix by the column (x, y, z), so the result is x times basis X plus
            // y times basis Y plus z times basis Z.
            return new Vector3d()
            {
                x = m00 * x + m01 * y + m02 * z,
                y = m10 * x + m11 * y + m12 * z,
                z = m20 * x + m21 * y + m22 * z
            };
        }

        public static Matrix3x3d CreateIdentity()
        {
            return new Matrix3x3d()
            {
                m00 = 1,
                m01 = 0,
                m02 = 0,
                m10 = 0,
                m11 = 1,
                m12 = 0,
                m20 = 0,
                m21 = 0,
                m22 = 1
            };
        }

        public static Matrix3x3d FromAxisAngle(double x, double y, double z, double angle)
        {
            // Rodrigues' rotation formula, with the angle in radians; the axis must have unit
            // length for the result to be a rotation. For axis (0, 0, 1) and angle pi/2, c is
            // about 0, s = 1 and t = 1, giving m01 = -1 and m10 = 1. transformVectorInv(1, 0, 0)
            // then returns (0, 1, 0).
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            double t = 1 - c;

            double xyt = x * y * t;
            double xzt = x * z * t;
            double yzt = y * z * t;
            double xs = x * s;
            double ys = y * s;
            double zs = z * s;
            return new Matrix3x3d()
            {
                m00 = x * x * t + c,
                m01 = xyt - zs,
                m02 = xzt + ys,
                m10 = xyt + zs,
                m11 = y * y * t + c,
                m12 = yzt - xs,
                m20 = xzt - ys,
                m21 = yzt + xs,
                m22 = z * z * t + c
            };
        }

        public bool IsIdentity
        {
            get
            {
                // Each element must lie strictly within 1e-6 of its identity value, and a NaN
                // element makes the result false.
                return
                    Math.Abs(m00 - 1) < eps && Math.Abs(m01 - 0) < eps && Math.Abs(m02 - 0) < eps &&
                    Math.Abs(m10 - 0) < eps && Math.Abs(m11 - 1) < eps && Math.Abs(m12 - 0) < eps &&
                    Math.Abs(m20 - 0) < eps && Math.Abs(m21 - 0) < eps && Math.Abs(m22 - 1) < eps;
            }
        }

        public bool AlmostEqual(Matrix3x3d b, double eps = 1e-6)
        {
            // Compares element by element against a strict bound. b must not be null, because its
            // elements are read directly and a null b throws NullReferenceException.
            return
                Math.Abs(m00 - b.m00) < eps && Math.Abs(m01 - b.m01) < eps && Math.Abs(m02 - b.m02) < eps &&
                Math.Abs(m10 - b.m10) < eps && Math.Abs(m11 - b.m11) < eps && Math.Abs(m12 - b.m12) < eps &&
                Math.Abs(m20 - b.m20) < eps && Math.Abs(m21 - b.m21) < eps && Math.Abs(m22 - b.m22) < eps;
        }

        public Matrix3x3d Copy()
        {
            return new Matrix3x3d()
            {
                m00 = this.m00,
                m01 = this.m01,
                m02 = this.m02,
                m10 = this.m10,
                m11 = this.m11,
                m12 = this.m12,
                m20 = this.m20,
                m21 = this.m21,
                m22 = this.m22
            };
        }

        /// <summary>
        /// Returns the transpose. That equals the inverse only when the columns are orthonormal, as
        /// in FromAxisAngle results for a unit axis; for other matrices it is not an inverse.
        /// </summary>
        public Matrix3x3d InverseOrthonormaized()
        {
            return new Matrix3x3d()
            {
                m00 = m00, m10 = m01, m20 = m02,
                m01 = m10, m11 = m11, m21 = m12,
                m02 = m20, m12 = m21, m22 = m22
            };
        }

        public static Matrix3x3d Deserialize(Stream stream)
        {
            Matrix3x3d result = new Matrix3x3d();
            // With an empty stream the result is the identity matrix.
            Deserialize(stream, result);
            return result;
        }

        public static Matrix3x3d DeserializeLengthDelimited(Stream stream)
        {
            Matrix3x3d result = new Matrix3x3d();
            DeserializeLengthDelimited(stream, result);
            return result;
        }

        public static Matrix3x3d DeserializeLength(Stream stream, int length)
        {
            Matrix3x3d result = new Matrix3x3d();
            DeserializeLength(stream, length, result);
            return result;
        }

        public static Matrix3x3d Deserialize(byte[] buffer)
        {
            Matrix3x3d result = new Matrix3x3d();
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, result);
            }
            return result;
        }

        /// <summary>
        /// instance is reset to identity before any field is read, so none of its earlier values
        /// survive.
        /// </summary>
        public static Matrix3x3d Deserialize(byte[] buffer, Matrix3x3d instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                Deserialize(ms, instance);
            }
            return instance;
        }

        public static Matrix3x3d Deserialize(Stream stream, Matrix3x3d instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            // Must come before the loop; otherwise an instance reused from an earlier read would
            // keep old elements that the new input omits.
            ResetToIdentity(instance);
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                if (!ReadField(keyByte, reader, instance))
                    SkipField(keyByte, stream);
            }
            return instance;
        }

        public static Matrix3x3d DeserializeLengthDelimited(Stream stream, Matrix3x3d instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            ResetToIdentity(instance);
            // The varint length counts from just after itself, so a one-byte prefix of 81 read at
            // offset 0 gives a limit of 82, which spans one full message.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            return ReadUntil(stream, reader, limit, instance);
        }

        public static Matrix3x3d DeserializeLength(Stream stream, int length, Matrix3x3d instance)
        {
            BinaryReader reader = new BinaryReader(stream);
            ResetToIdentity(instance);
            long limit = stream.Position + length;
            return ReadUntil(stream, reader, limit, instance);
        }

        public static void Serialize(Stream stream, Matrix3x3d instance)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            // Keys are (field << 3) | 1, wire type 1 for a 64-bit value, running from 9 for field
            // 1 to 73 for field 9. Nine 9-byte fields make every message 81 bytes, and a null
            // instance throws.
            stream.WriteByte(9);
            writer.Write(instance.m00);
            stream.WriteByte(17);
            writer.Write(instance.m01);
            stream.WriteByte(25);
            writer.Write(instance.m02);
            stream.WriteByte(33);
            writer.Write(instance.m10);
            stream.WriteByte(41);
            writer.Write(instance.m11);
            stream.WriteByte(49);
            writer.Write(instance.m12);
            stream.WriteByte(57);
            writer.Write(instance.m20);
            stream.WriteByte(65);
            writer.Write(instance.m21);
            stream.WriteByte(73);
            writer.Write(instance.m22);
        }

        public static byte[] SerializeToBytes(Matrix3x3d instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        private static void ResetToIdentity(Matrix3x3d instance)
        {
            instance.m00 = 1;
            instance.m01 = 0;
            instance.m02 = 0;
            instance.m10 = 0;
            instance.m11 = 1;
            instance.m12 = 0;
            instance.m20 = 0;
            instance.m21 = 0;
            instance.m22 = 1;
        }

        private static Matrix3x3d ReadUntil(Stream stream, BinaryReader reader, long limit, Matrix3x3d instance)
        {
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // The stream ended before the declared length was reached.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                if (!ReadField(keyByte, reader, instance))
                    SkipField(keyByte, stream);
            }
            // A field that started before the limit but whose value ends after it lands here.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        private static bool ReadField(int keyByte, BinaryReader reader, Matrix3x3d instance)
        {
            switch (keyByte)
            {
                // BinaryReader reads doubles little-endian, which matches protobuf's 64-bit
                // encoding.
                case 9: instance.m00 = reader.ReadDouble(); return true;
                case 17: instance.m01 = reader.ReadDouble(); return true;
                case 25: instance.m02 = reader.ReadDouble(); return true;
                case 33: instance.m10 = reader.ReadDouble(); return true;
                case 41: instance.m11 = reader.ReadDouble(); return true;
                case 49: instance.m12 = reader.ReadDouble(); return true;
                case 57: instance.m20 = reader.ReadDouble(); return true;
                case 65: instance.m21 = reader.ReadDouble(); return true;
                case 73: instance.m22 = reader.ReadDouble(); return true;
                default: return false;
            }
        }

        private static void SkipField(int keyByte, Stream stream)
        {
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            // Field 0 is invalid in protobuf, so decoding it means the bytes are misaligned or are
            // not a matrix message.
            if (key.Field == 0)
                throw new IOException("Invalid field id: 0, something went wrong in the stream");
            ProtocolParser.SkipKey(stream, key);
        }
    }
}
