/*
 * Protocol Buffers messages for boxes and vectors, plus the geometry helpers that work on them.
 * Each type has the same set of readers: read to the end of the stream, read a varint length
 * prefix and stop at that byte limit, read a length the caller gives, or read from a byte array.
 * Every reader looks at the one-byte field key and passes unknown fields to ProtocolParser to be
 * skipped. A nested message, such as a Vector3d inside BoundingBoxXYZ or a Vector2d inside
 * BoundingBox2, is read by its own length-delimited reader. To write one, it is first serialized
 * into a temporary MemoryStream so its length prefix is known. Vector3d also converts between axis
 * conventions by swapping and negating axes.
 */
using System;
using ralveto;
using ralveto.scene;

namespace vim
{
	/// <summary>
	/// Axis-aligned 3D box message: field 1 is minPt, field 2 is maxPt, field 3 is an optional
	/// transform. isBig is neither read nor written by the serializers below.
	/// </summary>
	public class BoundingBoxXYZ
	{
		/// <summary>
		/// Reads the rest of the stream as one message into a new box. Any field that is absent
		/// keeps the inverted values set by the constructor.
		/// </summary>
		public static BoundingBoxXYZ Deserialize(System.IO.Stream stream)
{
var instance = new BoundingBoxXYZ();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count first, then exactly that many bytes of fields.
		/// </summary>
		public static BoundingBoxXYZ DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new BoundingBoxXYZ();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Same as the length-delimited reader, but the caller supplies the byte count, so no
		/// prefix is read.
		/// </summary>
		public static BoundingBoxXYZ DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new BoundingBoxXYZ();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Reads to the end of the buffer, so the buffer must hold exactly one message with no
		/// length prefix.
		/// </summary>
		public static BoundingBoxXYZ Deserialize(byte[] buffer)
		{
			var instance = new BoundingBoxXYZ();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into an existing box: fields present in the buffer overwrite its values, and all
		/// others are kept.
		/// </summary>
		public static BoundingBoxXYZ Deserialize(byte[] buffer, BoundingBoxXYZ instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static BoundingBoxXYZ Deserialize(System.IO.Stream stream, BoundingBoxXYZ instance)
		{
			while(true)
			{
				// Here, reaching the end of the stream is the normal way to finish, not an error.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				// Keys are (field << 3) | wire type. 10, 18 and 26 are fields 1, 2 and 3 with wire
				// type 2 (length-delimited).
				switch (keyByte)
				{

					case 10:
						// Passed by ref so the struct field itself is filled; a copy would be
						// thrown away.
						Vector3d.DeserializeLengthDelimited(stream, ref instance.minPt);
						break;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.maxPt);
						break;
					case 26:
						// An existing transform object is reused, so a repeated field 3 merges
						// into the same object instead of replacing it.
						if (instance.transform == null)
							instance.transform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						break;
				
					default:
						// Any other byte, including the first byte of a multi-byte key, is decoded
						// in full and its value skipped. Field number 0 can only come from corrupt
						// input.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}

		public static BoundingBoxXYZ DeserializeLengthDelimited(System.IO.Stream stream, BoundingBoxXYZ instance)
		{
			// The limit is measured from stream.Position after the prefix, so the stream must
			// report its position.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				// Landing exactly on the limit ends the message. Going past it means a nested read
				// used bytes that belong to the data after this message.
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				// The stream ended before the declared length was reached, so the message is
				// truncated.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{

					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.minPt);
						break;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.maxPt);
						break;
					case 26:
						if (instance.transform == null)
							instance.transform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}

		public static BoundingBoxXYZ DeserializeLength(System.IO.Stream stream, int length, BoundingBoxXYZ instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{

					case 10:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.minPt);
						break;
					case 18:
						Vector3d.DeserializeLengthDelimited(stream, ref instance.maxPt);
						break;
					case 26:
						if (instance.transform == null)
							instance.transform = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.transform);
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}
	
		/// <summary>
		/// minPt and maxPt are value types, so they are always written; the transform is written
		/// only when it is set. Each nested message is written to a MemoryStream first, because its
		/// length prefix must come before its bytes.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, BoundingBoxXYZ instance)
		{
			stream.WriteByte(0x0A);
			System.IO.MemoryStream msminPt = new System.IO.MemoryStream();
			Vector3d.Serialize(msminPt, instance.minPt);
			var length = (uint)msminPt.Length;
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
			// GetBuffer can return an array larger than the data, so only the first length bytes
			// are copied. A Vector3d body is 3 × (1 + 8) = 27 bytes, so field 1 goes out as 0x0A,
			// 0x1B, then those 27 bytes.
			stream.Write(msminPt.GetBuffer(), 0, (int)length);
			stream.WriteByte(0x12);
			System.IO.MemoryStream msmaxPt = new System.IO.MemoryStream();
			Vector3d.Serialize(msmaxPt, instance.maxPt);
			var lengthmaxPt = (uint)msmaxPt.Length;
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthmaxPt);
			stream.Write(msmaxPt.GetBuffer(), 0, (int)lengthmaxPt);
			// When the transform is null, field 3 is left out, and reading the message back leaves
			// transform null.
			if(instance.transform != null)
			{
				stream.WriteByte(0x1A);
				System.IO.MemoryStream mstransform = new System.IO.MemoryStream();
				vim.Transform_d.Serialize(mstransform, instance.transform);
				var lengthtransform = (uint)mstransform.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthtransform);
				stream.Write(mstransform.GetBuffer(), 0, (int)lengthtransform);
			}

		}
	
		/// <summary>
		/// ToArray copies only the bytes that were written, unlike GetBuffer above.
		/// </summary>
		public static byte[] SerializeToBytes(BoundingBoxXYZ instance)
		{
			using(var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// These are fields, not properties, so they can be passed by ref and changed in place by
		/// Scale and AddPoint.
		/// </summary>
		public Vector3d minPt;
		public Vector3d maxPt;
		[Hidden] public bool isBig;
		public Transform_d transform  { get; set; }

		/// <summary>
		/// The box starts inverted (min above max), so the first AddPoint sets both corners.
		/// Halving keeps the arithmetic finite: GetSize gives -MaxValue/2 - MaxValue/2 = -MaxValue
		/// rather than overflowing to infinity.
		/// </summary>
		public BoundingBoxXYZ()
		{
			// Invalidate by setting to weird values
		    minPt = new Vector3d { x = double.MaxValue / 2, y = double.MaxValue / 2, z = double.MaxValue / 2 };
            maxPt = new Vector3d { x = -double.MaxValue / 2, y = -double.MaxValue / 2, z = -double.MaxValue / 2 };
		}

		/// <summary>
		/// False while the box is still inverted. A box built from a single point has min equal to
		/// max and counts as valid.
		/// </summary>
		[Hidden]
		public bool IsValid { get { return maxPt.x >= minPt.x && maxPt.y >= minPt.y && maxPt.z >= minPt.z; } }

        public void AddPoint( Vector3d v )
        {
            AddPoint( v.x, v.y, v.z );
        }
        /// <summary>
        /// Scales both corners about the origin. A negative factor leaves min above max on every
        /// axis, so IsValid then returns false.
        /// </summary>
        public void Scale( double sc )
        {
            minPt.Scale( sc );
            maxPt.Scale( sc );
        }
        /// <summary>
        /// Grows the box on each axis on its own. Starting empty, adding (1,2,3) gives min = max =
        /// (1,2,3); then adding (0,5,1) gives min (0,2,1) and max (1,5,3).
        /// </summary>
        public void AddPoint( double x, double y, double z )
        {
            if( minPt.x > x ) minPt.x = x;
            if( minPt.y > y ) minPt.y = y;
            if( minPt.z > z ) minPt.z = z;
            if( maxPt.x < x ) maxPt.x = x;
            if( maxPt.y < y ) maxPt.y = y;
            if( maxPt.z < z ) maxPt.z = z;
        }
        /// <summary>
        /// Midpoint of the corners. For a box still inverted from the constructor, this is (0,0,0).
        /// </summary>
        public Vector3d GetCenter()
        {
            return new Vector3d {
                x = 0.5 * ( maxPt.x + minPt.x ),
                y = 0.5 * ( maxPt.y + minPt.y ),
                z = 0.5 * ( maxPt.z + minPt.z )
            };
        }
        /// <summary>
        /// Half the size on each axis: min (0,0,0) and max (4,2,2) give an extent of (2,1,1) and a
        /// center of (2,1,1).
        /// </summary>
        public Vector3d GetExtent()
        {
            return new Vector3d {
                x = 0.5 * ( maxPt.x - minPt.x ),
                y = 0.5 * ( maxPt.y - minPt.y ),
                z = 0.5 * ( maxPt.z - minPt.z )
            }; 
        }
        public Vector3d GetSize()
        {
            return new Vector3d {
                x = ( maxPt.x - minPt.x ),
                y = ( maxPt.y - minPt.y ),
                z = ( maxPt.z - minPt.z )
            };
        }
        /// <summary>
        /// Subtracts the offset from both corners, so the box moves by -offs.
        /// </summary>
        public void OffsetBy( Vector3d offs )
        {
            minPt.x -= offs.x;
            minPt.y -= offs.y;
            minPt.z -= offs.z;
            maxPt.x -= offs.x;
            maxPt.y -= offs.y;
            maxPt.z -= offs.z;
        }
        /// <summary>
        /// A null or inverted other box leaves this box unchanged. Otherwise its two corners are
        /// added, which covers the whole box because it is axis-aligned.
        /// </summary>
        public void Union( BoundingBoxXYZ other )
        {
            if( other == null || !other.IsValid )
                return;
            AddPoint( other.minPt );
            AddPoint( other.maxPt );
        }
        /// <summary>
        /// Copies coordinate values only; transform and isBig stay as they were. A null other
        /// throws.
        /// </summary>
        public void Set( BoundingBoxXYZ other )
        {
            minPt.Set( other.minPt.x, other.minPt.y, other.minPt.z );
            maxPt.Set( other.maxPt.x, other.maxPt.y, other.maxPt.z );
        }
        /// <summary>
        /// e is a half-size, the same as GetExtent returns, so the box spans 2e on each axis.
        /// </summary>
        public void SetCenterExtent( Vector3d c, Vector3d e )
        {
            this.minPt = c - e;
            this.maxPt = c + e;
        }
        /// <summary>
        /// Mirrors the box across x = 0 and keeps its size. min.x 1 and max.x 3 give center 2 and
        /// extent 1, so the new box runs from -3 to -1. The transform is not copied.
        /// </summary>
        public BoundingBoxXYZ MakeInvertX()
        {
            var newBB = new BoundingBoxXYZ();
            var c = this.GetCenter();
            c.x = -c.x;
            newBB.SetCenterExtent( c, this.GetExtent() );
            return newBB;
        }

        public override string ToString()
        {
	        return this.IsValid ? $"c = {this.GetCenter()}, e = {this.GetExtent()}" : "INVALID";
        }
	}

	/// <summary>
	/// 2D point message: field 1 is x and field 2 is y, each an 8-byte double. It is a reference
	/// type, so BoundingBox2 can change the shared object through its properties.
	/// </summary>
	public class Vector2d
	{
		public double x  { get; set; }
		public double y  { get; set; }

		public Vector2d()
		{
		}
	
		public static Vector2d Deserialize(System.IO.Stream stream)
		{
			var instance = new Vector2d();
			Deserialize(stream, instance);
			return instance;
		}

		public static Vector2d DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new Vector2d();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Vector2d DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new Vector2d();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Vector2d Deserialize(byte[] buffer)
		{
			var instance = new Vector2d();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Vector2d Deserialize(byte[] buffer, Vector2d instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Keys 9 and 17 are fields 1 and 2 with wire type 1 (64-bit). BinaryReader reads a
		/// little-endian double, which matches the fixed64 layout in protobuf.
		/// </summary>
		public static Vector2d Deserialize(System.IO.Stream stream, Vector2d instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{

					case 9:
						instance.x = br.ReadDouble();
						break;
					case 17:
						instance.y = br.ReadDouble();
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}

		/// <summary>
		/// The reader is created before the length prefix is read, but the prefix is read straight
		/// from the stream, so no bytes are buffered out of order.
		/// </summary>
		public static Vector2d DeserializeLengthDelimited(System.IO.Stream stream, Vector2d instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{

					case 9:
						instance.x = br.ReadDouble();
						break;
					case 17:
						instance.y = br.ReadDouble();
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}

		public static Vector2d DeserializeLength(System.IO.Stream stream, int length, Vector2d instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{

					case 9:
						instance.x = br.ReadDouble();
						break;
					case 17:
						instance.y = br.ReadDouble();
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}
	
		/// <summary>
		/// Both coordinates are always written, even when zero: 0x09 plus 8 bytes, then 0x11 plus 8
		/// bytes, 18 bytes in all.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Vector2d instance)
		{
			System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
			stream.WriteByte(0x09);
			bw.Write((double)instance.x);
			stream.WriteByte(0x11);
			bw.Write((double)instance.y);
		}
	
		public static byte[] SerializeToBytes(Vector2d instance)
		{
			using(var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

	/// <summary>
	/// Value-type 3D vector. Its readers take it by ref so they can fill a variable or field owned
	/// by the caller. Keys 9, 17 and 25 are fields 1 to 3 as 64-bit doubles.
	/// </summary>
	public struct Vector3d
	{
		public double x  { get; set; }
		public double y  { get; set; }
		public double z  { get; set; }

	
		public static Vector3d Deserialize(System.IO.Stream stream)
		{
			var instance = new Vector3d();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static Vector3d DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new Vector3d();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static Vector3d DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new Vector3d();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static Vector3d Deserialize(byte[] buffer)
		{
			var instance = new Vector3d();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static Vector3d Deserialize(byte[] buffer, ref Vector3d instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Absent fields keep whatever the caller's variable held before the call.
		/// </summary>
		public static Vector3d Deserialize(System.IO.Stream stream, ref Vector3d instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{

					case 9:
						instance.x = br.ReadDouble();
						break;
					case 17:
						instance.y = br.ReadDouble();
						break;
					case 25:
						instance.z = br.ReadDouble();
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}

		public static Vector3d DeserializeLengthDelimited(System.IO.Stream stream, ref Vector3d instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{

					case 9:
						instance.x = br.ReadDouble();
						break;
					case 17:
						instance.y = br.ReadDouble();
						break;
					case 25:
						instance.z = br.ReadDouble();
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}

		public static Vector3d DeserializeLength(System.IO.Stream stream, int length, ref Vector3d instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{

					case 9:
						instance.x = br.ReadDouble();
						break;
					case 17:
						instance.y = br.ReadDouble();
						break;
					case 25:
						instance.z = br.ReadDouble();
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}
	
		/// <summary>
		/// Always writes all three doubles with their keys, 27 bytes in total, which is the length
		/// BoundingBoxXYZ writes as the prefix.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Vector3d instance)
		{
			System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
			stream.WriteByte(0x09);
			bw.Write((double)instance.x);
			stream.WriteByte(0x11);
			bw.Write((double)instance.y);
			stream.WriteByte(0x19);
			bw.Write((double)instance.z);
		}
	
		public static byte[] SerializeToBytes(Vector3d instance)
		{
			using(var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

        /// <summary>
        /// Each axis must differ by strictly less than epsilon, so an epsilon of 0 never reports
        /// equality.
        /// </summary>
        public static bool IsEquals(Vector3d v0, Vector3d v1, double epsilon)
        {
            return Math.Abs(v0.x - v1.x) < epsilon && Math.Abs(v0.y - v1.y) < epsilon && Math.Abs(v0.z - v1.z) < epsilon;
        }

        /// <summary>
        /// Changes this vector and returns a copy of the result. A zero vector gives 0/0, which is
        /// NaN on every axis. When called on a copy, such as a value returned by a property, only
        /// the returned value holds the result.
        /// </summary>
        public Vector3d Normalise()
        {
            double len = Math.Sqrt(x * x + y * y + z * z);
            this.x /= len;
            this.y /= len;
            this.z /= len;
            return this;
        }
        /// <summary>
        /// Multiplies each axis by the matching float component, widened to double.
        /// </summary>
        public Vector3d Scale(Vector3 other)
        {
            this.x *= other.x;
            this.y *= other.y;
            this.z *= other.z;
            return this;          
        }
        /// <summary>
        /// Divides each axis by the matching component. A zero component gives an infinity or NaN
        /// on that axis.
        /// </summary>
        public Vector3d Unscale(Vector3 other)
        {
            this.x /= other.x;
            this.y /= other.y;
            this.z /= other.z;
            return this;          
        }

        /// <summary>
        /// Returns the same value as LenghtSq().
        /// </summary>
        [Obsolete("This field make some visualizer unclean. Use LenghtSq()")]
        [Hidden]
        public double LenghtSquared
        {
            get { return x * x + y * y + z * z; }
        }

        /// <summary>
        /// Passes (-x, -z, y) to the constructor of T. FromNative undoes this: (1,2,3) becomes
        /// (-1,-3,2), and reading that back gives (-(-1), 2, -(-3)) = (1,2,3).
        /// </summary>
        public T ToNative<T>()
        {
            return ConstructorAdapter<T, double, double, double>.Invoke( -this.x, -this.z, this.y );
        }
        public static Vector3d FromNative<T>( T value )
        {
            PropertyGetterAdapter<T, Native3CoordsPrototype>.Invoke(value, out var p);
            return new Vector3d(-p.X, p.Z, -p.Y);
        }
        /// <summary>
        /// Uses the same per-axis strict test as IsEquals, with a default tolerance of 1e-5.
        /// </summary>
        public bool Equals( Vector3d other, double delta = 0.00001 )
        {
            return Math.Abs( x - other.x ) < delta && Math.Abs( y - other.y ) < delta && Math.Abs( z - other.z ) < delta;
        }

        #region Constructors

        /// <summary>
        /// Chaining to this() assigns every auto-property backing field first, which struct rules
        /// require before the setters can run.
        /// </summary>
        public Vector3d( double _x, double _y, double _z ) : this()
        {
            this.x = _x;
            this.y = _y;
            this.z = _z;
        }
        public Vector3d( Vector3d other ) : this()
        {
            this.x = other.x;
            this.y = other.y;
            this.z = other.z;
        }

        public void Set( double _x, double _y, double _z )
        {
            this.x = _x;
            this.y = _y;
            this.z = _z;
        }

        public void Scale( double m )
        {
            this.x *= m;
            this.y *= m;
            this.z *= m;
        }

        /// <summary>
        /// Avoids the square root, so it is the cheaper choice for comparing lengths.
        /// </summary>
        public double LenghtSq()
        {
            return x*x+y*y+z*z;
        }
        public double Lengh()
        {
            return Math.Sqrt(x*x+y*y+z*z);
        }

        #endregion

        #region Debug

        /// <summary>
        /// Two decimal places, formatted with the current culture, so the decimal mark can vary.
        /// Axes are separated by semicolons.
        /// </summary>
        public override string ToString()
        {
            return string.Format( "({0:f2}; {1:f2}; {2:f2})", this.x, this.y, this.z );
        }

        #endregion

        #region Conversions
        /// <summary>
        /// ToBCF and FromBCF undo each other: (1,2,3) goes to (-1,-3,2) and back to (1,2,3).
        /// </summary>
        public Vector3d ToBCF() => ConvertToNavis( this );
        public Vector3d FromBCF() => ConvertToViewer( this );

        public static Vector3d ConvertToNavis( Vector3 v )
        {
            return new Vector3d( -v.x, -v.z, v.y );
        }
        public static Vector3d ConvertToNavis( Vector3d v )
        {
            return new Vector3d( -v.x, -v.z, v.y );
        }
        /// <summary>
        /// Applying ConvertToViewer after this gives (-x, y, z), the same result as
        /// ConvertEditorToViewer.
        /// </summary>
        public static Vector3d ConvertEditorToNavis( Vector3d v )
        {
            return new Vector3d( v.x, -v.z, v.y );
        }
        public static Vector3d ConvertToViewer( Vector3d v )
        {
            return new Vector3d { x = -v.x, y = v.z, z = -v.y };
        }
        public static Vector3d ConvertEditorToViewer( Vector3d v )
        {
            return new Vector3d { x = -v.x, y = v.y, z = v.z };
        }
        #endregion

        #region Operators

        /// <summary>
        /// The operators return new vectors and leave their operands unchanged.
        /// </summary>
        public static Vector3d operator *( Vector3d v, double k )
        {
            return new Vector3d( v.x * k, v.y * k, v.z * k );
        }
        public static Vector3d operator /( Vector3d v, double k )
        {
            return new Vector3d( v.x / k, v.y / k, v.z / k );
        }
        public static Vector3d operator +( Vector3d left, Vector3d right )
        {
            return new Vector3d( left.x + right.x, left.y + right.y, left.z + right.z );
        }
        /// <summary>
        /// The float components of Vector3 are widened to double before the addition.
        /// </summary>
        public static Vector3d operator +( Vector3d left, Vector3 right )
            => new Vector3d( left.x + right.x, left.y + right.y, left.z + right.z );
        public static Vector3d operator -( Vector3d left, Vector3d right )
        {
            return new Vector3d( left.x - right.x, left.y - right.y, left.z - right.z );
        }
        public static Vector3d operator -( Vector3d left, Vector3 right )
            => new Vector3d( left.x - right.x, left.y - right.y, left.z - right.z );
        public static Vector3d operator -( Vector3d left )
        {
            return new Vector3d( -left.x, -left.y, -left.z );
        }
        #endregion

        #region Methods

        /// <summary>
        /// Changes x and y only; z stays the same. The temporaries keep the old x for computing y.
        /// With angle π/2, (1,0) becomes about (0,-1), so a positive angle turns clockwise when
        /// viewed from +z.
        /// </summary>
        public void RotateAroundZ(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            double x1 = c*x + s*y, y1 = -s*x + c*y;
            x = x1;
            y = y1;
        }

        public double Dot(Vector3d v)
        {
            return ( v.x * x + v.y * y + v.z * z );
        }

        /// <summary>
        /// Each axis is cast to float, so the result has float precision, not double.
        /// </summary>
        public float Dot( Vector3 v )
        {
            return ( v.x * (float)x + v.y * (float)y + v.z * (float)z );
        }

        /// <summary>
        /// Right-handed cross product: (1,0,0) × (0,1,0) = (0,0,1).
        /// </summary>
        public Vector3d Cross( Vector3d v )
        {
            return new Vector3d( 
                this.y * v.z - this.z * v.y, 
                this.z * v.x - this.x * v.z, 
                this.x * v.y - this.y * v.x 
            );
        }

        public static double Dot( Vector3d left, Vector3d right )
        {
            return (left.x*right.x + left.y*right.y + left.z*right.z);
        }

        #endregion

        #region Reference type Vector3

        /// <summary>
        /// Narrowing to float can lose precision, or overflow to infinity for very large values.
        /// </summary>
        public static explicit operator Vector3( Vector3d v )
        {
            return new Vector3 { x = (float)v.x, y = (float)v.y, z = (float)v.z };
        }
        public Vector3 ToVector3()
        {
            return new Vector3 { x = (float)x, y = (float)y, z = (float)z };
        }

        #endregion
    }

	/// <summary>
	/// 2D box message with field 1 minPt and field 2 maxPt. Both points are null after the
	/// constructor; Create() gives an inverted box that is ready for AddPoint.
	/// </summary>
	public class BoundingBox2
	{
		public Vector2d minPt  { get; set; }
		public Vector2d maxPt  { get; set; }

		public BoundingBox2()
		{
		}
	
		public static BoundingBox2 Deserialize(System.IO.Stream stream)
		{
			var instance = new BoundingBox2();
			Deserialize(stream, instance);
			return instance;
		}

		public static BoundingBox2 DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new BoundingBox2();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static BoundingBox2 DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new BoundingBox2();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static BoundingBox2 Deserialize(byte[] buffer)
		{
			var instance = new BoundingBox2();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static BoundingBox2 Deserialize(byte[] buffer, BoundingBox2 instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// A missing point object is created; an existing one is filled in place, so other code
		/// holding that Vector2d sees the new values.
		/// </summary>
		public static BoundingBox2 Deserialize(System.IO.Stream stream, BoundingBox2 instance)
		{
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{

					case 10:
						if (instance.minPt == null)
							instance.minPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.minPt);
						break;
					case 18:
						if (instance.maxPt == null)
							instance.maxPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.maxPt);
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}

		public static BoundingBox2 DeserializeLengthDelimited(System.IO.Stream stream, BoundingBox2 instance)
		{
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{

					case 10:
						if (instance.minPt == null)
							instance.minPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.minPt);
						break;
					case 18:
						if (instance.maxPt == null)
							instance.maxPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.maxPt);
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}

		public static BoundingBox2 DeserializeLength(System.IO.Stream stream, int length, BoundingBox2 instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{

					case 10:
						if (instance.minPt == null)
							instance.minPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.minPt);
						break;
					case 18:
						if (instance.maxPt == null)
							instance.maxPt = Vector2d.DeserializeLengthDelimited(stream);
						else
							Vector2d.DeserializeLengthDelimited(stream, instance.maxPt);
						break;
				
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}

			return instance;
		}
	
		/// <summary>
		/// Null points are left out, so a box made with the plain constructor serializes to zero
		/// bytes.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, BoundingBox2 instance)
		{
			if(instance.minPt != null)
			{
				stream.WriteByte(0x0A);
				System.IO.MemoryStream msminPt = new System.IO.MemoryStream();
				Vector2d.Serialize(msminPt, instance.minPt);
				var length = (uint)msminPt.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				stream.Write(msminPt.GetBuffer(), 0, (int)length);
			}
			if(instance.maxPt != null)
			{
				stream.WriteByte(0x12);
				System.IO.MemoryStream msmaxPt = new System.IO.MemoryStream();
				Vector2d.Serialize(msmaxPt, instance.maxPt);
				var length = (uint)msmaxPt.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				stream.Write(msmaxPt.GetBuffer(), 0, (int)length);
			}

		}
	
		public static byte[] SerializeToBytes(BoundingBox2 instance)
		{
			using(var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Inverted box, halved for the same overflow reason as BoundingBoxXYZ. The first AddPoint
		/// sets both corners.
		/// </summary>
		public static BoundingBox2 Create()
		{
			return new BoundingBox2
			{
				minPt = new Vector2d { x = double.MaxValue / 2, y = double.MaxValue / 2 },
				maxPt = new Vector2d { x = -double.MaxValue / 2, y = -double.MaxValue / 2 }
			};
		}

		/// <summary>
		/// minPt and maxPt must not be null, so a box from new BoundingBox2() throws here. The
		/// Vector2d objects are changed in place, since they are references.
		/// </summary>
		public void AddPoint(double x, double y)
		{
			if (minPt.x > x) minPt.x = x;
			if (minPt.y > y) minPt.y = y;
			if (maxPt.x < x) maxPt.x = x;
			if (maxPt.y < y) maxPt.y = y;
		}
	}
}
