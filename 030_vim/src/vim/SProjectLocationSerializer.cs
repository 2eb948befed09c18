/*
 * Reads and writes SProjectLocation as protocol buffers messages holding four doubles, EastWest,
 * NorthSouth, Angle and Elevation, as fixed 64-bit fields 1 to 4. The wrapper overloads build an
 * instance or a MemoryStream and call three core readers. These stop at end of stream, at the end
 * of a varint length prefix's span, or after a length given by the caller. Serialize writes all
 * four fields every time, including zero values, and writes no length prefix of its own.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

#pragma warning disable 0162,0219,0168

namespace vim
{
	public static class SProjectLocationSerializer
	{
		public static vim.SProjectLocation Deserialize(Stream stream)
		{
			vim.SProjectLocation instance = new vim.SProjectLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.SProjectLocation DeserializeLengthDelimited(Stream stream)
		{
			vim.SProjectLocation instance = new vim.SProjectLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.SProjectLocation DeserializeLength(Stream stream, int length)
		{
			vim.SProjectLocation instance = new vim.SProjectLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.SProjectLocation Deserialize(byte[] buffer)
		{
			var instance = new vim.SProjectLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SProjectLocation Deserialize(byte[] buffer, vim.SProjectLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SProjectLocation Deserialize(Stream stream, vim.SProjectLocation instance)
		{
			// BinaryReader reads little-endian doubles, which matches the fixed64 encoding. It is
			// not disposed, because disposing it would close the caller's stream.
			BinaryReader br = new BinaryReader(stream);
			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte) {
					default:
						// Other keys, including multi-byte varint keys, are decoded and their
						// fields skipped.
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						if (key.Field == 0UL)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					// 9 is field 1 with wire type 1 (1 << 3 | 1); 17, 25 and 33 are fields 2, 3
					// and 4 with the same type, each followed by eight bytes.
					case 9:
						instance.EastWest = br.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = br.ReadDouble();
						continue;
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;

				}
			}
			
			// Any field absent from the stream keeps the value the instance already held.
			return instance;
		}

		public static vim.SProjectLocation DeserializeLengthDelimited(Stream stream, vim.SProjectLocation instance)
		{
			BinaryReader br = new BinaryReader(stream);
			// This becomes an absolute end offset. For example, a prefix of 36 (four tag bytes
			// plus four 8-byte doubles) with Position 10 after the prefix gives a limit of 46.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true) {
				// Each pass checks the bound before reading a key, so an empty body with a prefix
				// of 0 returns the instance unchanged.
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
						instance.EastWest = br.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = br.ReadDouble();
						continue;
					case 25:
						instance.Angle = br.ReadDouble();
						continue;
					case 33:
						instance.Elevation = br.ReadDouble();
						continue;

					}
				} else if(stream.Position == limit) {
					// Ending exactly on the limit succeeds, while a field that crosses it falls to
					// the throw below.
					return instance;
				} else
					throw new InvalidOperationException("Read past max limit");
			}
		}

		public static vim.SProjectLocation DeserializeLength(Stream stream, int length, vim.SProjectLocation instance)
		{
			BinaryReader br = new BinaryReader(stream);
			// Uses the caller's length instead of a prefix, with the same bound checks as the
			// length-delimited reader.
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
						instance.EastWest = br.ReadDouble();
						continue;
					case 17:
						instance.NorthSouth = br.ReadDouble();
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
		/// Writes a tag byte and then a raw little-endian double for each field, 36 bytes in all.
		/// </summary>
		public static void Serialize(Stream stream, vim.SProjectLocation instance)
		{
			// The writer is neither flushed nor disposed, so the caller's stream stays open. Tag
			// bytes and doubles reach the same stream in order.
			BinaryWriter bw = new BinaryWriter(stream);
			stream.WriteByte(9);
			bw.Write(instance.EastWest);
			stream.WriteByte(17);
			bw.Write(instance.NorthSouth);
			stream.WriteByte(25);
			bw.Write(instance.Angle);
			stream.WriteByte(33);
			bw.Write(instance.Elevation);
		}

		/// <summary>
		/// Always returns 36 bytes, since every field is written.
		/// </summary>
		public static byte[] SerializeToBytes(vim.SProjectLocation instance)
		{
			using(var ms = new MemoryStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
