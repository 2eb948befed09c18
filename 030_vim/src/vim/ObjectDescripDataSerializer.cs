/*
 * Reads and writes ObjectDescripData in protocol buffers wire format, where the only field read is
 * repeated field 1, holding length-delimited EntryStringString messages. The convenience overloads
 * create an instance or wrap a byte array in a MemoryStream, then delegate to three core readers.
 * These readers differ only in where they stop: at end of stream, at the end given by a varint
 * length prefix, or at a length the caller supplies. Unknown fields are skipped through
 * ProtocolParser, and a field id of 0 is rejected as corrupt data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

#pragma warning disable 0162,0219,0168

namespace vim
{
	public static class ObjectDescripDataSerializer
	{
		public static vim.ObjectDescripData Deserialize(Stream stream)
		{
			vim.ObjectDescripData instance = new vim.ObjectDescripData();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.ObjectDescripData DeserializeLengthDelimited(Stream stream)
		{
			vim.ObjectDescripData instance = new vim.ObjectDescripData();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.ObjectDescripData DeserializeLength(Stream stream, int length)
		{
			vim.ObjectDescripData instance = new vim.ObjectDescripData();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.ObjectDescripData Deserialize(byte[] buffer)
		{
			var instance = new vim.ObjectDescripData();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the supplied instance, appending to any descriptions it already holds rather than
		/// replacing them.
		/// </summary>
		public static vim.ObjectDescripData Deserialize(byte[] buffer, vim.ObjectDescripData instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.ObjectDescripData Deserialize(Stream stream, vim.ObjectDescripData instance)
		{
			// The list is created only if missing, so reading into a reused instance appends to
			// the existing entries.
			if (instance.descriptions == null)
				instance.descriptions = new List<EntryStringString>();
			while (true) {
				// End of stream between fields ends the message, so this reader consumes the
				// stream to its end.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte) {
					default:
						// Any first byte other than 10 is decoded as a full varint key, which may
						// continue in later bytes, and that field is skipped by its wire type.
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						if (key.Field == 0UL)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					// 10 is the key for field 1 with wire type 2 (1 << 3 | 2); each entry carries
					// its own length prefix.
					case 10:
						instance.descriptions.Add(EntryStringStringSerializer.DeserializeLengthDelimited(stream));
						continue;

				}
			}
			return instance;
		}

		public static vim.ObjectDescripData DeserializeLengthDelimited(Stream stream, vim.ObjectDescripData instance)
		{
			if (instance.descriptions == null)
				instance.descriptions = new List<EntryStringString>();
			// The varint prefix gives the body length, and adding the current position makes it an
			// absolute end offset, so the stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true) {
				if(stream.Position < limit) {
					int keyByte = stream.ReadByte();
					// Reaching end of stream before the limit means the message was truncated.
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte) {
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						if (key.Field == 0UL)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
						instance.descriptions.Add(EntryStringStringSerializer.DeserializeLengthDelimited(stream));
						continue;

					}
				} else if(stream.Position == limit) {
					// Stopping exactly at the limit is success, while a field that ran past the
					// declared length throws below.
					return instance;
				} else
					throw new InvalidOperationException("Read past max limit");
			}
		}

		public static vim.ObjectDescripData DeserializeLength(Stream stream, int length, vim.ObjectDescripData instance)
		{
			if (instance.descriptions == null)
				instance.descriptions = new List<EntryStringString>();
			// Same as the length-delimited reader, except the caller supplies the length, so no
			// prefix is read.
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
					case 10:
						instance.descriptions.Add(EntryStringStringSerializer.DeserializeLengthDelimited(stream));
						continue;

					}
				} else if(stream.Position == limit) {
					return instance;
				} else
					throw new InvalidOperationException("Read past max limit");
			}
		}
		/// <summary>
		/// Writes each entry as tag 10, a varint length and then the body. The body goes first into
		/// a scratch MemoryStream because its length must precede it. A null list writes nothing.
		/// </summary>
		public static void Serialize(Stream stream, vim.ObjectDescripData instance)
		{
			if (instance.descriptions != null) {
				foreach (var i in instance.descriptions) {
					stream.WriteByte(10);
					using(var ms = new MemoryStream()) {
						EntryStringStringSerializer.Serialize(ms, i);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						// GetBuffer returns the whole internal array, so the count limits the
						// write to the bytes actually used.
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
		}

		/// <summary>
		/// ToArray copies only the written bytes, so an instance with no entries yields an empty
		/// array.
		/// </summary>
		public static byte[] SerializeToBytes(vim.ObjectDescripData instance)
		{
			using(var ms = new MemoryStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
