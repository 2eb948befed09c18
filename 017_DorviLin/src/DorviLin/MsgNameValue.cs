/*
 * Converts a name and value pair of strings to and from the protocol buffers wire format through
 * the SilentOrbit ProtocolParser helpers. Each read overload builds or fills an instance and
 * differs only in how it bounds the input: stream end, a varint length prefix, or a length given
 * by the caller. Serialize emits only the non-null strings, under the same key bytes the readers
 * match.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	/// <summary>
	/// Both properties are null until read or set, and both travel as length-delimited UTF-8
	/// strings.
	/// </summary>
	public class MsgNameValue
	{
		public string name { get; set; }
		public string value { get; set; }
		public static MsgNameValue Deserialize(Stream stream)
		{
			MsgNameValue instance = new MsgNameValue();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static MsgNameValue DeserializeLengthDelimited(Stream stream)
		{
			MsgNameValue instance = new MsgNameValue();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static MsgNameValue DeserializeLength(Stream stream, int length)
		{
			MsgNameValue instance = new MsgNameValue();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MsgNameValue Deserialize(byte[] buffer)
		{
			MsgNameValue instance = new MsgNameValue();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgNameValue Deserialize(byte[] buffer, MsgNameValue instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Consumes the stream to its end; in the switch, key 10 is field 1 and key 18 is field 2,
		/// both wire type 2, so each is followed by a length and that many bytes.
		/// </summary>
		public static MsgNameValue Deserialize(Stream stream, MsgNameValue instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						// Any other key is decoded, possibly over several bytes, then its value is
						// skipped, unless it names field 0, which the format never uses and so
						// signals corrupt input.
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
		
		public static MsgNameValue DeserializeLengthDelimited(Stream stream, MsgNameValue instance)
		{
			// The prefix is unsigned and read into a long, so adding Position cannot overflow
			// before the loop compares against it.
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
						instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
			// If the last field read past the end, Position exceeds the limit, so the mismatch
			// throws rather than returning a value that took bytes belonging to the next message.
			if (stream.Position != length)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Needs a stream that reports Position; a length of zero returns the instance unchanged
		/// without reading.
		/// </summary>
		public static MsgNameValue DeserializeLength(Stream stream, int length, MsgNameValue instance)
		{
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
						instance.value = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
		/// Writes name before value; an empty string is still emitted as a key followed by a zero
		/// length, whereas a null string produces no bytes at all.
		/// </summary>
		public static void Serialize(Stream stream, MsgNameValue instance)
		{
			string serVal1148 = instance.name;
			if(serVal1148 != null)
			{
				stream.WriteByte(10);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1148));
			}
			string serVal1149 = instance.value;
			if(serVal1149 != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(serVal1149));
			}
		}
		
		/// <summary>
		/// The result carries no outer length prefix, so it is read back with Deserialize(byte[])
		/// rather than the length-delimited reader.
		/// </summary>
		public static byte[] SerializeToBytes(MsgNameValue instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
