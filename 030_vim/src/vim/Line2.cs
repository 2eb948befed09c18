/*
 * Reads and writes a pair of Vector2 endpoints in the protocol buffer wire format, with end0 as
 * field 1 and end1 as field 2, both length-delimited. The Deserialize overloads differ only in
 * where they stop reading: at the end of the stream, at a length prefix read from the stream, or
 * at a length the caller gives. Each one fills an instance and passes the nested endpoint bytes to
 * Vector2Serializer. Serialize writes both fields, and SerializeToBytes wraps it in a memory
 * stream.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class Line2
	{
		public Vector2 end0;
		public Vector2 end1;
		public static vim.Line2 Deserialize(Stream stream)
		{
			vim.Line2 instance = new vim.Line2();
			Deserialize(stream, instance);
			return instance;
		}
		public static vim.Line2 DeserializeLengthDelimited(Stream stream)
		{
			vim.Line2 instance = new vim.Line2();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static vim.Line2 DeserializeLength(Stream stream, int length)
		{
			vim.Line2 instance = new vim.Line2();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		/// <summary>
		/// Wraps the array in a MemoryStream and reads to its end, so the whole buffer is taken as
		/// one message.
		/// </summary>
		public static vim.Line2 Deserialize(byte[] buffer)
		{
			var instance = new vim.Line2();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static vim.Line2 Deserialize(byte[] buffer, vim.Line2 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Reads keys until ReadByte returns -1, so the end of the stream is the end of the
		/// message. Nothing is reset first, so an endpoint missing from the data keeps the value
		/// the instance already had.
		/// </summary>
		public static vim.Line2 Deserialize(Stream stream, vim.Line2 instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key 10 is field 1 with wire type 2 (length-delimited) packed into a single
					// byte, the same tag Serialize writes.
					case 10:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.end0);
						continue;
					case 18:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.end1);
						continue;
					default:
						// Any other byte starts a key that ReadKey decodes in full. Field 0 never
						// occurs in valid data, and SkipKey discards the value according to its
						// wire type, so unknown fields are passed over instead of failing.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		public static vim.Line2 DeserializeLengthDelimited(Stream stream, vim.Line2 instance)
		{
			// The varint length prefix is read first, so the limit is measured from just after it.
			// For example, a prefix of 12 that leaves Position at 5 gives a limit of 17. The
			// stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.end0);
						continue;
					case 18:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.end1);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A nested read that ran past the limit leaves Position beyond it, and that is
			// rejected here instead of being accepted.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static vim.Line2 DeserializeLength(Stream stream, int length, vim.Line2 instance)
		{
			// Same bounded loop as DeserializeLengthDelimited, but the caller supplies the length
			// and no prefix is read.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.end0);
						continue;
					case 18:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.end1);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(Stream stream, vim.Line2 instance)
		{
			// Each endpoint is first written to a scratch MemoryStream so that its byte length is
			// known for the varint prefix that must come before it. Both ends are always written.
			stream.WriteByte(10);
			using (MemoryStream memoryStream = new MemoryStream())
			{
				Vector2Serializer.Serialize(memoryStream, instance.end0);
				uint length = (uint)memoryStream.Length;
				ProtocolParser.WriteUInt32(stream, length);
				// GetBuffer can be longer than the written content, so only length bytes are
				// copied.
				stream.Write(memoryStream.GetBuffer(), 0, (int)length);
			}
			stream.WriteByte(18);
			using (MemoryStream memoryStream = new MemoryStream())
			{
				Vector2Serializer.Serialize(memoryStream, instance.end1);
				uint length = (uint)memoryStream.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(memoryStream.GetBuffer(), 0, (int)length);
			}
		}
		public static byte[] SerializeToBytes(vim.Line2 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// ToArray returns just the written bytes, not the spare capacity of the buffer.
				return ms.ToArray();
			}
		}
	}
}
