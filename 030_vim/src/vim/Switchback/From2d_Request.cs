/*
 * Reads and writes a protocol buffer message with two fields: a sheet (field 1) and a 2D position
 * (field 2), each stored as a nested length-delimited message. The convenience overloads create a
 * new instance, or wrap a byte array in a MemoryStream, and then call one of three readers. The
 * readers differ only in where they stop: at the end of the stream, at a length given by a varint
 * prefix, or at a length the caller passes. Serialize writes each nested message to a scratch
 * stream first so that its size can come before it.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim.Switchback
{
	public class From2d_Request
	{
		public SMarker.Sheet Sheet { get; set; }

		/// <summary>
		/// This is a field rather than a property because every reader passes it by ref, and C#
		/// allows ref only on variables.
		/// </summary>
		public SMarker.Vector2 Position;

		public static From2d_Request Deserialize(Stream stream)
        {
			var instance = new From2d_Request();
			Deserialize(stream, instance);
			return instance;
		}

		public static From2d_Request DeserializeLengthDelimited(Stream stream)
        {
			var instance = new From2d_Request();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static From2d_Request DeserializeLength(Stream stream, int length)
		{
			var instance = new From2d_Request();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static From2d_Request Deserialize(byte[] buffer)
		{
			var instance = new From2d_Request();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static From2d_Request Deserialize(byte[] buffer, From2d_Request instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads keys until ReadByte returns -1, so the stream must hold exactly this one message.
		/// A repeated field 1 merges into the Sheet already read instead of starting over.
		/// </summary>
		public static From2d_Request Deserialize(Stream stream, From2d_Request instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key byte 10 is field 1 with wire type 2 (1 << 3 | 2 = 10). An existing Sheet
					// is filled in place, not replaced.
					case 10:
						if(instance.Sheet == null)
							instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
						else
							SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
						continue;
					case 18:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.Position);
						continue;
					// Any other byte is decoded as a full varint key, which also covers field
					// numbers too large for a one-byte key. Field 0 is invalid in protocol
					// buffers, so it throws; all other unknown fields are skipped.
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
		
			return instance;
		}

		public static From2d_Request DeserializeLengthDelimited(Stream stream, From2d_Request instance)
		{
			// The varint prefix gives the body length, and adding Position turns it into an
			// absolute end. For example, a prefix of 7 read when Position reaches 20 gives a limit
			// of 27. This requires a stream that supports Position.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.Sheet == null)
							instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
						else
							SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
						continue;
					case 18:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.Position);
						continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			// A nested read that overruns the limit leaves Position past it. That case throws here
			// instead of returning a partly read instance.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static From2d_Request DeserializeLength(Stream stream, int length, From2d_Request instance)
		{
			// Works like the length-delimited reader, but the caller supplies the body length, so
			// no prefix is read.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						if(instance.Sheet == null)
							instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
						else
							SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
						continue;
					case 18:
						SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.Position);
						continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, From2d_Request instance)
		{
			var instance_Sheet = instance.Sheet;
			if(instance_Sheet != null)
			{
				// 0xA is the same key the readers match as 10. A null Sheet writes nothing for
				// field 1.
				stream.WriteByte(0xA);
				using(var ms = new MemoryStream())
				{
					SMarker.Sheet.Serialize(ms, instance_Sheet);
					// Only Length bytes are copied from GetBuffer, because the internal buffer can
					// be larger than the data written to it.
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			// Position has no null check and is always written, so even a default position
			// produces a field 2 entry.
			stream.WriteByte(0x12);
			using(var ms = new MemoryStream())
			{
				SMarker.Vector2.Serialize(ms, instance.Position);
				uint length = (uint)ms.Length;
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
		}

		public static byte[] SerializeToBytes(From2d_Request instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
