/*
 * Converts SiteLocation to and from protocol buffers bytes, where Latitude, Longitude, Angle and
 * Elevation are fixed 64-bit double fields 1 to 4. The byte-array and no-instance overloads only
 * set up a MemoryStream or a new instance before calling one of three core readers. The readers
 * stop at end of stream, at a varint-prefixed length, or at a length passed by the caller.
 * Serialize always emits all four fields in field order.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

#pragma warning disable 0162,0219,0168

namespace vim
{
	public static class SiteLocationSerializer
	{
		public static vim.SiteLocation Deserialize(Stream stream)
		{
			vim.SiteLocation instance = new vim.SiteLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.SiteLocation DeserializeLengthDelimited(Stream stream)
		{
			vim.SiteLocation instance = new vim.SiteLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.SiteLocation DeserializeLength(Stream stream, int length)
		{
			vim.SiteLocation instance = new vim.SiteLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.SiteLocation Deserialize(byte[] buffer)
		{
			var instance = new vim.SiteLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SiteLocation Deserialize(byte[] buffer, vim.SiteLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SiteLocation Deserialize(Stream stream, vim.SiteLocation instance)
		{
			// Reads each double as eight little-endian bytes straight after its tag. The reader is
			// left undisposed so the caller's stream is not closed.
			BinaryReader br = new BinaryReader(stream);
			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte) {
					default:
						// A key that is not one of the four known tags is read in full and its
						// value skipped, and field id 0 is treated as a broken stream.
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						if (key.Field == 0UL)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					// Tag 9 is (1 << 3) | 1, meaning field 1 with fixed 64-bit type; 17, 25 and 33
					// follow the same pattern for fields 2 to 4.
					case 9:
						instance.Latitude = br.ReadDouble();
						continue;
					case 17:
						instance.Longitude = br.ReadDouble();
						continue;
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;

				}
			}
			
			// Only fields present in the stream are assigned; the others keep their earlier
			// values.
			return instance;
		}

		public static vim.SiteLocation DeserializeLengthDelimited(Stream stream, vim.SiteLocation instance)
		{
			BinaryReader br = new BinaryReader(stream);
			// The prefix plus the position after it gives the absolute end. For example, a prefix
			// of 36 at Position 5 yields a limit of 41.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true) {
				if(stream.Position < limit) {
					int keyByte = stream.ReadByte();
					// End of stream inside the declared span means truncated input.
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte) {
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						if (key.Field == 0UL)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					case 9:
						instance.Latitude = br.ReadDouble();
						continue;
					case 17:
						instance.Longitude = br.ReadDouble();
						continue;
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;

					}
				} else if(stream.Position == limit) {
					// Landing exactly on the limit returns; overshooting, when a double or skipped
					// field crosses the boundary, throws.
					return instance;
				} else
					throw new InvalidOperationException("Read past max limit");
			}
		}

		public static vim.SiteLocation DeserializeLength(Stream stream, int length, vim.SiteLocation instance)
		{
			BinaryReader br = new BinaryReader(stream);
			// The end is computed from the caller's length, so the stream must be positioned at
			// the first key.
			long limit = stream.Position + length;
			while(true) {
				if(stream.Position < limit) {
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte) {
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						if (key.Field == 0UL)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					case 9:
						instance.Latitude = br.ReadDouble();
						continue;
					case 17:
						instance.Longitude = br.ReadDouble();
						continue;
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;

					}
				} else if(stream.Position == limit) {
					return instance;
				} else
					throw new InvalidOperationException("Read past max limit");
			}
		}
		/// <summary>
		/// Produces four tag and double pairs, 36 bytes, with no length prefix. An embedding
		/// message must supply the prefix itself.
		/// </summary>
		public static void Serialize(Stream stream, vim.SiteLocation instance)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			stream.WriteByte(9);
			bw.Write(instance.Latitude);
			stream.WriteByte(17);
			bw.Write(instance.Longitude);
			stream.WriteByte(25);
			bw.Write(instance.Angle);
			stream.WriteByte(33);
			bw.Write(instance.Elevation);
		}

		/// <summary>
		/// The result is always 36 bytes long because no field is omitted.
		/// </summary>
		public static byte[] SerializeToBytes(vim.SiteLocation instance)
		{
			using(var ms = new MemoryStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
