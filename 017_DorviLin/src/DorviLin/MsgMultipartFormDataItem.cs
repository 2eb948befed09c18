/*
 * Converts a five-field record of strings and a byte array to and from the protocol buffers wire
 * format, using the SilentOrbit ProtocolParser helpers for varints and length-prefixed values.
 * Every read path creates or receives an instance and fills it from the stream. The paths differ
 * only in where they stop: at end of stream, at a varint length prefix, or at a length the caller
 * passes in. Serialize writes each non-null property under its own key byte. Deserialize reads
 * those bytes back, so both sides must keep the same key values.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	/// <summary>
	/// Holds one item with a name, a file name, a content type, inline content bytes and a file
	/// path; every property starts as null until it is read or set.
	/// </summary>
	public class MsgMultipartFormDataItem
	{
		public string name { get; set; }
		public string filename { get; set; }
		public string content_type { get; set; }
		public byte[] content { get; set; }
		public string content_file_path { get; set; }
		/// <summary>
		/// Reads until the stream reports end, so it expects the stream to hold exactly one
		/// message; a message framed inside a larger stream needs one of the length-bounded
		/// overloads instead.
		/// </summary>
		public static MsgMultipartFormDataItem Deserialize(Stream stream)
		{
			MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static MsgMultipartFormDataItem DeserializeLengthDelimited(Stream stream)
		{
			MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static MsgMultipartFormDataItem DeserializeLength(Stream stream, int length)
		{
			MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MsgMultipartFormDataItem Deserialize(byte[] buffer)
		{
			MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance rather than a new one, so properties absent from the buffer
		/// keep whatever values the instance already had.
		/// </summary>
		public static MsgMultipartFormDataItem Deserialize(byte[] buffer, MsgMultipartFormDataItem instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Each pass reads one key byte and then the value it announces; a key that appears twice
		/// overwrites the earlier value, so the last occurrence wins.
		/// </summary>
		public static MsgMultipartFormDataItem Deserialize(Stream stream, MsgMultipartFormDataItem instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// A key byte is field number shifted left three bits plus wire type; 10 is
					// field 1 with wire type 2 (length-delimited), and 18, 26, 34, 42 are fields 2
					// to 5, all length-delimited.
					case 10:
						instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.content_type = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.content = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 42:
						instance.content_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Keys that are not matched above, including any multi-byte key for field
					// numbers of 16 and higher, are parsed fully and their values skipped, so
					// messages with extra fields still load.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		public static MsgMultipartFormDataItem DeserializeLengthDelimited(Stream stream, MsgMultipartFormDataItem instance)
		{
			// The varint prefix is a byte count measured from just after the prefix; adding
			// Position turns it into an absolute end offset, so a prefix of 7 read at offset 0
			// ending at offset 1 gives a limit of 8.
			long length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.content_type = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.content = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 42:
						instance.content_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A field whose value runs across the limit leaves Position beyond it, and this check
			// turns that into an exception instead of silently consuming part of the next message.
			if (stream.Position != length)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static MsgMultipartFormDataItem DeserializeLength(Stream stream, int length, MsgMultipartFormDataItem instance)
		{
			// Unlike DeserializeLengthDelimited, the caller supplies the byte count here, and the
			// stream must report Position.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.filename = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.content_type = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.content = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 42:
						instance.content_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Null properties are omitted entirely, while an empty string or empty array is still
		/// written as a key with length zero, so after a round trip null and empty stay distinct.
		/// </summary>
		public static void Serialize(Stream stream, MsgMultipartFormDataItem instance)
		{
			string serVal1143 = instance.name;
			if(serVal1143 != null)
			{
				stream.WriteByte(10);
				// Strings are written as their UTF-8 bytes with a length prefix, the same framing
				// ReadString consumes on the way back.
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1143));
			}
			string serVal1144 = instance.filename;
			if(serVal1144 != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1144));
			}
			string serVal1145 = instance.content_type;
			if(serVal1145 != null)
			{
				stream.WriteByte(26);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1145));
			}
			byte[] serVal1146 = instance.content;
			if(serVal1146 != null)
			{
				stream.WriteByte(34);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, serVal1146);
			}
			string serVal1147 = instance.content_file_path;
			if(serVal1147 != null)
			{
				stream.WriteByte(42);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1147));
			}
		}
		
		/// <summary>
		/// Produces exactly the bytes Serialize wrote, with no outer length prefix; those bytes
		/// suit Deserialize(byte[]) but not DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(MsgMultipartFormDataItem instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
