/*
 * Converts an eight-field web request record, mixing strings, byte arrays, a bool and an int, to
 * and from the protocol buffers wire format with the SilentOrbit ProtocolParser helpers. Every
 * read overload fills an instance field by field and differs only in where it stops: stream end, a
 * varint length prefix, or a caller-given length. Serialize always writes the bool and the int but
 * skips null strings and arrays. Each key byte it writes must match a case in the readers.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	/// <summary>
	/// Carries request settings and body alongside fields for response bytes and an exception
	/// message, so one type can describe a request and its outcome.
	/// </summary>
	public class MsgWebRequestSimple
	{
		public string Url { get; set; }
		public bool KeepAlive { get; set; }
		/// <summary>
		/// Stored as an int but sent as an unsigned 64-bit varint; see Serialize for how negative
		/// values survive the trip.
		/// </summary>
		public int Timeout { get; set; }
		public string UserAgent { get; set; }
		public string ContentType { get; set; }
		public byte[] ContentData { get; set; }
		public byte[] ResponceData { get; set; }
		public string ExceptionMessage { get; set; }
		public static MsgWebRequestSimple Deserialize(Stream stream)
		{
			MsgWebRequestSimple instance = new MsgWebRequestSimple();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static MsgWebRequestSimple DeserializeLengthDelimited(Stream stream)
		{
			MsgWebRequestSimple instance = new MsgWebRequestSimple();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static MsgWebRequestSimple DeserializeLength(Stream stream, int length)
		{
			MsgWebRequestSimple instance = new MsgWebRequestSimple();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MsgWebRequestSimple Deserialize(byte[] buffer)
		{
			MsgWebRequestSimple instance = new MsgWebRequestSimple();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgWebRequestSimple Deserialize(byte[] buffer, MsgWebRequestSimple instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads key bytes until the stream ends; a property whose key never appears keeps its
		/// prior value, false for KeepAlive and 0 for Timeout on a new instance.
		/// </summary>
		public static MsgWebRequestSimple Deserialize(Stream stream, MsgWebRequestSimple instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.Url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Key 16 is field 2 with wire type 0 (varint), so the bool is read as a varint
					// rather than with a length prefix.
					case 16:
						instance.KeepAlive = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						// The cast keeps only the low 32 bits of the varint, which is how a
						// negative Timeout written by Serialize comes back intact.
						instance.Timeout = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.UserAgent = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.ContentType = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Keys 50 and 58 are fields 6 and 7 with wire type 2, read as raw byte arrays
					// without any text decoding.
					case 50:
						instance.ContentData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 58:
						instance.ResponceData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 66:
						instance.ExceptionMessage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Other keys are decoded in full and their values skipped, so a message
					// carrying fields this class lacks still parses; field 0 is rejected as
					// corrupt input.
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
		
		public static MsgWebRequestSimple DeserializeLengthDelimited(Stream stream, MsgWebRequestSimple instance)
		{
			// The length prefix counts bytes after itself; a prefix of 20 read when the stream
			// ends it at offset 3 bounds the loop at offset 23.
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
						instance.Url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.KeepAlive = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.Timeout = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.UserAgent = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.ContentType = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.ContentData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 58:
						instance.ResponceData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 66:
						instance.ExceptionMessage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
			// A field that straddles the limit leaves Position past it, and this turns the overrun
			// into an error instead of returning a record built from bytes of the next message.
			if (stream.Position != length)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static MsgWebRequestSimple DeserializeLength(Stream stream, int length, MsgWebRequestSimple instance)
		{
			// Bounds reading by a count from the caller, relative to the current Position, and
			// applies the same overrun check at the end.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Url = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.KeepAlive = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.Timeout = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.UserAgent = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.ContentType = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.ContentData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 58:
						instance.ResponceData = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 66:
						instance.ExceptionMessage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
		/// Fields are written in field-number order, strings as UTF-8 with a length prefix and
		/// arrays as they are, and null references are skipped.
		/// </summary>
		public static void Serialize(Stream stream, MsgWebRequestSimple instance)
		{
			string serVal1137 = instance.Url;
			if(serVal1137 != null)
			{
				stream.WriteByte(10);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1137));
			}
			// KeepAlive and Timeout are written on every call, even when false and 0, so the
			// output always carries both fields.
			stream.WriteByte(16);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.KeepAlive);
			stream.WriteByte(24);
			// In an unchecked context a negative Timeout such as -1 becomes 18446744073709551615
			// and is sent as a ten-byte varint; the reader's int cast turns it back into -1.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Timeout);
			string serVal1138 = instance.UserAgent;
			if(serVal1138 != null)
			{
				stream.WriteByte(34);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1138));
			}
			string serVal1139 = instance.ContentType;
			if(serVal1139 != null)
			{
				stream.WriteByte(42);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1139));
			}
			byte[] serVal1140 = instance.ContentData;
			if(serVal1140 != null)
			{
				stream.WriteByte(50);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, serVal1140);
			}
			// Response bytes and the exception message are serialized like the request fields, so
			// an instance holding a result round-trips in full.
			byte[] serVal1141 = instance.ResponceData;
			if(serVal1141 != null)
			{
				stream.WriteByte(58);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, serVal1141);
			}
			string serVal1142 = instance.ExceptionMessage;
			if(serVal1142 != null)
			{
				stream.WriteByte(66);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1142));
			}
		}
		
		/// <summary>
		/// Returns exactly the bytes Serialize wrote, with no outer length prefix, which
		/// Deserialize(byte[]) can read back directly.
		/// </summary>
		public static byte[] SerializeToBytes(MsgWebRequestSimple instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
