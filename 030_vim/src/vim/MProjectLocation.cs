/*
 * Reads and writes a project location (four doubles for east-west and north-south offsets,
 * rotation angle and elevation) in protocol buffer wire format. Every Deserialize overload and
 * byte-array helper leads into one of three loops: read to end of stream, read a varint length
 * prefix and stop at that boundary, or stop after a byte count the caller gives. Each loop maps
 * the one-byte keys 9, 17, 25 and 33 to the four properties and skips any other key through the
 * SilentOrbit parser. Serialize always writes all four fields, and SerializeToBytes runs it over a
 * MemoryStream.
 */
using System;
using System.IO;


namespace vim {
	public class MProjectLocation {
		/// <summary>
		/// Top/bottom according to translater layout
		/// </summary>
		public double EastWest { get; set; } // tag=1
		/// <summary>
		/// Left/right according to translater layout
		/// </summary>
		public double NorthSouth { get; set; } // tag=2
		/// <summary>
		/// rotation as degrees counter clock wise
		/// Note: translater has opositive angle
		/// </summary>
		public double Angle { get; set; } // tag=3
		/// <summary>
		/// normalized elevation height above sea level
		/// </summary>
		public double Elevation { get; set; } // tag=4
		#region Implement IProtoBuffer

		/// <summary>
		/// Starts from a new instance, so any field missing from the stream stays 0.
		/// </summary>
		public static MProjectLocation Deserialize(System.IO.Stream stream)
		{
			var instance = new MProjectLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static MProjectLocation DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new MProjectLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MProjectLocation DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new MProjectLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MProjectLocation Deserialize(byte[] buffer)
		{
			var instance = new MProjectLocation();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an instance the caller supplies; no loop resets properties, so fields missing from
		/// the buffer keep their earlier values.
		/// </summary>
		public static MProjectLocation Deserialize(byte[] buffer, MProjectLocation instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// A -1 from ReadByte (end of stream) is the only normal exit, so the stream must hold
		/// exactly one message; a double cut short by the end of the data throws from BinaryReader
		/// instead.
		/// </summary>
		public static MProjectLocation Deserialize(System.IO.Stream stream, MProjectLocation instance)
		{
			System.IO.BinaryReader reader = new BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key 9 = (1 << 3) | 1, which is field 1 with wire type 1 (fixed 64-bit);
					// ReadDouble takes the next 8 bytes little-endian, which is how the wire
					// format encodes a double.
					case 9:
						instance.EastWest = reader.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = reader.ReadDouble();
						continue;
					case 25:
						instance.Angle = reader.ReadDouble();
						continue;
					case 33:
						instance.Elevation = reader.ReadDouble();
						continue;
					// Any other key is decoded in full, since ReadKey may read more varint bytes,
					// and its value is skipped by wire type. This includes a known field sent with
					// a different wire type. Field number 0 cannot appear in valid data and aborts
					// the read.
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static MProjectLocation DeserializeLengthDelimited(System.IO.Stream stream, MProjectLocation instance)
		{
			BinaryReader reader = new BinaryReader(stream);
			// The message begins with a varint byte count; adding the current Position turns it
			// into an absolute end offset, so the stream must support Position.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on the limit ends the message; going past it means a value ran
				// across the boundary. Here, end of stream before the limit is an error, not a
				// normal exit.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 9:
						instance.EastWest = reader.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = reader.ReadDouble();
						continue;
					case 25:
						instance.Angle = reader.ReadDouble();
						continue;
					case 33:
						instance.Elevation = reader.ReadDouble();
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static MProjectLocation DeserializeLength(System.IO.Stream stream, int length, MProjectLocation instance)
		{
			BinaryReader reader = new BinaryReader(stream);
			// Same bounded loop as DeserializeLengthDelimited, but the caller gives the byte count
			// instead of a prefix; for example, Position 10 and length 36 stop at 46, which holds
			// four 9-byte fields.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 9:
						instance.EastWest = reader.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = reader.ReadDouble();
						continue;
					case 25:
						instance.Angle = reader.ReadDouble();
						continue;
					case 33:
						instance.Elevation = reader.ReadDouble();
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// Writes all four fields even when they are 0, each as a key byte plus 8 bytes, so the
		/// output is always 36 bytes; the BinaryWriter is not disposed, which leaves the caller's
		/// stream open.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, MProjectLocation instance)
		{
			BinaryWriter writer = new BinaryWriter(stream);
			stream.WriteByte(9);
			writer.Write((double)instance.EastWest);
			stream.WriteByte(17);
			writer.Write((double)instance.NorthSouth);
			stream.WriteByte(25);
			writer.Write((double)instance.Angle);
			stream.WriteByte(33);
			writer.Write((double)instance.Elevation);
			
		}

		/// <summary>
		/// ToArray copies only the bytes written, so the result is exactly the encoded message.
		/// </summary>
		public static byte[] SerializeToBytes(MProjectLocation instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}
