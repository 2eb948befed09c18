/*
 * Holds one appear-set message, an int code and three optional strings, and converts it to and
 * from protocol buffer bytes. Every entry point ends in read. Deserialize passes long.MaxValue so
 * that read runs until the stream ends, while DeserializeLengthDelimited first reads a length
 * prefix and passes the absolute end position. Serialize always writes code and writes each string
 * only when it is not null, and SerializeToBytes collects that output in memory. The nested Code
 * enum names values for code, but the property itself is a plain int.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class AppearSetOperation
	{
		public int code { get; set; }
		public string sets { get; set; }
		public string orders { get; set; }
		public string home { get; set; }

		/// <summary>
		/// The members start at 1, so a message with no field 1 decodes to code 0, which matches
		/// none of them.
		/// </summary>
		public enum Code
		{
			REQUEST = 1,
			REPLACE_DATA = 2,
			MERGE_DATA = 3,
			ACCEPTED = 4,
			REMOVE_HOME = 5,
			ERROR = 6,
		}
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class AppearSetOperation
	{
		public static AppearSetOperation Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new AppearSetOperation());
		}

		public static AppearSetOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new AppearSetOperation());
		}

		public static AppearSetOperation Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new AppearSetOperation());
		}

		/// <summary>
		/// Fields not present in the stream keep whatever the passed instance already held.
		/// </summary>
		public static AppearSetOperation Deserialize(global::System.IO.Stream stream, AppearSetOperation instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static AppearSetOperation DeserializeLengthDelimited(global::System.IO.Stream stream, AppearSetOperation instance)
		{
			// The prefix counts the bytes after itself, so adding the position reached after
			// reading it gives the end offset. For example, a prefix of 12 read with the position
			// then at 5 gives limit 17.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static AppearSetOperation read(global::System.IO.Stream stream, AppearSetOperation instance, long limit)
		{
			// long.MaxValue marks the case with no limit: the position check is skipped and only
			// end of stream stops the loop.
			while (limit == long.MaxValue || stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					if (limit == long.MaxValue)
						break;
					throw new global::System.IO.EndOfStreamException();
				}
				// Switching on the raw first byte handles single-byte keys without decoding them.
				// Tag 8 is field 1 varint, and 18, 26 and 34 are fields 2, 3 and 4
				// length-delimited. Any other byte goes to the default branch and is skipped,
				// including a known field sent with another wire type, such as 16 for field 2 as a
				// varint.
				switch (keyByte)
				{
					case 8:
						instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.sets = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.orders = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.home = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, AppearSetOperation instance)
		{
			// Fields are written in field-number order, and each tag byte must come immediately
			// before its value.
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.sets != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.sets);
			}
			if (instance.orders != null)
			{
				stream.WriteByte(26);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.orders);
			}
			if (instance.home != null)
			{
				stream.WriteByte(34);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.home);
			}
		}

		public static byte[] SerializeToBytes(AppearSetOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
