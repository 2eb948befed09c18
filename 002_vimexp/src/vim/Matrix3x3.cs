/*
 * Stores a 3x3 float matrix and reads and writes it as a protobuf message. The three deserialisers
 * share one loop and differ only in where they stop: at the end of the stream, at a varint length
 * prefix, or at a length the caller passes in. Each first resets its target to identity, then
 * fills elements from fixed 32-bit fields and skips unknown fields through ProtocolParser. The
 * overloads that return a new value wrap these. Serialize writes all nine fields in order, so a
 * written matrix reads back unchanged.
 */
using System;
using System.Linq;
using System.IO;

using vim;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Protobuf message of nine floats; the key bytes 13 through 77 are fields 1 to 9 with wire
    /// type 5, each followed by a 4-byte little-endian float, in row-major order.
    /// </summary>
    public struct Matrix3x3
	{
		/// <summary>
		/// Standard row-by-column product; each result element is the dot product of a row of a
		/// with a column of b.
		/// </summary>
		public static Matrix3x3 operator *(Matrix3x3 a, Matrix3x3 b)
		{
            // a and b are copies because this is a struct, so m = m * n never reads an element
            // that is already overwritten. Trace: m10 takes row 1 of a and column 0 of b; with a
            // as the identity this is 0*b.m00 + 1*b.m10 + 0*b.m20 = b.m10.
            return new Matrix3x3() {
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

        /// <summary>
        /// These are the same values the deserialisers reset to, so an empty message reads back as
        /// this matrix.
        /// </summary>
        public static Matrix3x3 CreateIdentity()
        {
            return new Matrix3x3() {
                m00 = 1, m01 = 0, m02 = 0,
                m10 = 0, m11 = 1, m12 = 0,
                m20 = 0, m21 = 0, m22 = 1,
            };
        }
        public bool IsIdentity {
            get {
                // Elements are compared with an absolute tolerance of 0.001, not relative, so
                // large values need near-exact equality.
                float e = 0.001f;
                return Math.Abs(m00 - 1) < e && Math.Abs(m01) < e && Math.Abs( m02) < e &&
                    Math.Abs(m10) < e && Math.Abs(m11 - 1) < e && Math.Abs(m12) < e &&
                    Math.Abs(m20) < e && Math.Abs(m21) < e && Math.Abs(m22 - 1) < e;
            }
        }
        /// <summary>
        /// Uses the same absolute 0.001 tolerance per element as IsIdentity. For instance, 100.0005
        /// and 100.0 compare equal, but 100.002 and 100.0 do not.
        /// </summary>
        public bool AlmostEqual(Matrix3x3 b) {
            float e = 0.001f;
            return Math.Abs(m00 - b.m00) < e && Math.Abs(m01 - b.m01) < e && 
                Math.Abs(m02 - b.m02) < e &&
                         Math.Abs(m10 - b.m10) < e && Math.Abs(m11 - b.m11) < e && 
                         Math.Abs(m12 - b.m12) < e &&
                         Math.Abs(m20 - b.m20) < e && Math.Abs(m21 - b.m21) < e && 
                         Math.Abs(m22 - b.m22) < e;
        }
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
		/// Reads until the end of the stream, so the stream must hold only this message; any bytes
		/// after it would be read as further fields.
		/// </summary>
		public static Matrix3x3 Deserialize(System.IO.Stream stream)
		{
			Matrix3x3 instance = new Matrix3x3();
			Deserialize(stream, ref instance);
			return instance;
		}
		
		public static Matrix3x3 DeserializeLengthDelimited(System.IO.Stream stream)
		{
			Matrix3x3 instance = new Matrix3x3();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		
		public static Matrix3x3 DeserializeLength(System.IO.Stream stream, int length)
		{
			Matrix3x3 instance = new Matrix3x3();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		
        /// <summary>
        /// The MemoryStream spans the whole buffer, so the buffer must hold exactly one matrix.
        /// </summary>
        public static Matrix3x3 Deserialize(byte[] buffer)
        {
            var instance = new Matrix3x3();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        /// <summary>
        /// Fills the ref argument and also returns the same values, so callers can use either.
        /// </summary>
        public static Matrix3x3 Deserialize(byte[] buffer, ref Matrix3x3 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

		public static Matrix3x3 Deserialize(System.IO.Stream stream, ref Matrix3x3 instance)
		{
			// BinaryReader reads floats little-endian, which matches the protobuf fixed32
			// encoding. It is not disposed, so the caller's stream stays open.
			BinaryReader br = new BinaryReader(stream);
            // Fields are reset to identity before reading, so any element absent from the input
            // stays identity rather than keeping the caller's old value or zero.
            instance.m00 = 1; instance.m01 = 0; instance.m02 = 0;
            instance.m10 = 0; instance.m11 = 1; instance.m12 = 0;
            instance.m20 = 0; instance.m21 = 0; instance.m22 = 1;

            while (true) {
				// Keys for fields 1 to 15 fit in one byte, so one byte read is enough to match
				// every element key in the cases below.
				int keyByte = stream.ReadByte();
				// Running out of bytes between fields is the normal end of the message here,
				// whereas the bounded readers throw.
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					case 13:
						instance.m00 = br.ReadSingle();
						continue;
					case 21:
						instance.m01 = br.ReadSingle();
						continue;
					case 29:
						instance.m02 = br.ReadSingle();
						continue;
					case 37:
						instance.m10 = br.ReadSingle();
						continue;
					case 45:
						instance.m11 = br.ReadSingle();
						continue;
					case 53:
						instance.m12 = br.ReadSingle();
						continue;
					case 61:
						instance.m20 = br.ReadSingle();
						continue;
					case 69:
						instance.m21 = br.ReadSingle();
						continue;
					case 77:
						instance.m22 = br.ReadSingle();
						continue;
					default:
                        // ReadKey decodes a longer key starting from the byte already taken, and
                        // SkipKey steps over that field's payload according to its wire type. A
                        // field number of 0 cannot be valid, so the stream is taken as misaligned.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fieldId = key.Field;
                        if (fieldId == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			
			return instance;
		}
		
		public static Matrix3x3 DeserializeLengthDelimited(System.IO.Stream stream, ref Matrix3x3 instance)
		{
			BinaryReader br = new BinaryReader(stream);
            instance.m00 = 1; instance.m01 = 0; instance.m02 = 0;
            instance.m10 = 0; instance.m11 = 1; instance.m12 = 0;
            instance.m20 = 0; instance.m21 = 0; instance.m22 = 1;

            // The length prefix is read after the reset, and the end is measured from the position
            // just past the prefix.
            long length = ProtocolParser.ReadUInt32(stream);
			// For instance, a one-byte prefix of 45 read from position 0 leaves the position at 1,
			// so the end becomes 46.
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Inside a declared length, reaching the end of the stream means the input is
				// truncated, so it throws.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 13:
						instance.m00 = br.ReadSingle();
						continue;
					case 21:
						instance.m01 = br.ReadSingle();
						continue;
					case 29:
						instance.m02 = br.ReadSingle();
						continue;
					case 37:
						instance.m10 = br.ReadSingle();
						continue;
					case 45:
						instance.m11 = br.ReadSingle();
						continue;
					case 53:
						instance.m12 = br.ReadSingle();
						continue;
					case 61:
						instance.m20 = br.ReadSingle();
						continue;
					case 69:
						instance.m21 = br.ReadSingle();
						continue;
					case 77:
						instance.m22 = br.ReadSingle();
						continue;
					default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fieldId = key.Field;
                        if (fieldId == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			// Overrunning the declared length by a partial field throws instead of returning a
			// partially read matrix.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static Matrix3x3 DeserializeLength(System.IO.Stream stream, int length, ref Matrix3x3 instance)
		{
			
			// No prefix is read here: the caller supplies the byte count, and the stream must
			// already be at the first key.
			BinaryReader br = new BinaryReader(stream);
            instance.m00 = 1; instance.m01 = 0; instance.m02 = 0;
            instance.m10 = 0; instance.m11 = 1; instance.m12 = 0;
            instance.m20 = 0; instance.m21 = 0; instance.m22 = 1;

            // The limit is relative to the current position; reading stops at it or throws if a
            // field crosses it.
            long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 13:
						instance.m00 = br.ReadSingle();
						continue;
					case 21:
						instance.m01 = br.ReadSingle();
						continue;
					case 29:
						instance.m02 = br.ReadSingle();
						continue;
					case 37:
						instance.m10 = br.ReadSingle();
						continue;
					case 45:
						instance.m11 = br.ReadSingle();
						continue;
					case 53:
						instance.m12 = br.ReadSingle();
						continue;
					case 61:
						instance.m20 = br.ReadSingle();
						continue;
					case 69:
						instance.m21 = br.ReadSingle();
						continue;
					case 77:
						instance.m22 = br.ReadSingle();
						continue;
					default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint fieldId = key.Field;
                        if (fieldId == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		/// <summary>
		/// All nine elements are always written, so a serialised matrix is always 45 bytes: nine
		/// keys plus nine floats.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Matrix3x3 instance)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			stream.WriteByte((byte)13);
			bw.Write(instance.m00);
			
			stream.WriteByte((byte)21);
			bw.Write(instance.m01);
			
			stream.WriteByte((byte)29);
			bw.Write(instance.m02);
			
			stream.WriteByte((byte)37);
			bw.Write(instance.m10);
			
			stream.WriteByte((byte)45);
			bw.Write(instance.m11);
			
			stream.WriteByte((byte)53);
			bw.Write(instance.m12);
			
			stream.WriteByte((byte)61);
			bw.Write(instance.m20);
			
			stream.WriteByte((byte)69);
			bw.Write(instance.m21);
			
			stream.WriteByte((byte)77);
			bw.Write(instance.m22);
		}
		
		/// <summary>
		/// Returns exactly the 45 bytes Serialize writes, and Deserialize(byte[]) reads them back
		/// into the same matrix.
		/// </summary>
		public static byte[] SerializeToBytes(Matrix3x3 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
