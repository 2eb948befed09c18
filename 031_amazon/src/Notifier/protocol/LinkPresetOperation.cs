/*
 * Carries a link-preset message, an int code plus presets and orders strings, and converts it to
 * and from protocol buffer bytes. Every deserializer ends in read, bounded either by end of stream
 * or by a length prefix that the delimited form checks afterward. Serialize writes the three
 * fields in field-number order and skips null strings. The nested Code enum has four named values
 * and no MERGE_DATA member, while code remains a plain int that can hold any value.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class LinkPresetOperation
	{
		public int code { get; set; }
		public string presets { get; set; }
		public string orders { get; set; }

		/// <summary>
		/// Values start at 1, so code stays 0, outside this enum, when the message has no field 1.
		/// </summary>
		public enum Code
		{
			REQUEST = 1,
			REPLACE_DATA = 2,
			ACCEPTED = 3,
			ERROR = 4,
		}
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class LinkPresetOperation
	{
		public static LinkPresetOperation Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new LinkPresetOperation());
		}

		public static LinkPresetOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new LinkPresetOperation());
		}

		public static LinkPresetOperation Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new LinkPresetOperation());
		}

		public static LinkPresetOperation Deserialize(global::System.IO.Stream stream, LinkPresetOperation instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static LinkPresetOperation DeserializeLengthDelimited(global::System.IO.Stream stream, LinkPresetOperation instance)
		{
			// For example, a prefix of 9 read with the position then at 4 gives limit 13, and read
			// must end exactly there.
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
		static LinkPresetOperation read(global::System.IO.Stream stream, LinkPresetOperation instance, long limit)
		{
			// long.MaxValue disables the position check, so end of stream alone ends the loop in
			// that mode.
			while (limit == long.MaxValue || stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					if (limit == long.MaxValue)
						break;
					throw new global::System.IO.EndOfStreamException();
				}
				// Tag 8 is field 1 varint, and 18 and 26 are fields 2 and 3 length-delimited. Any
				// other first byte is decoded as a full key and skipped; only field number 0
				// throws.
				switch (keyByte)
				{
					case 8:
						instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.presets = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.orders = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

		public static void Serialize(global::System.IO.Stream stream, LinkPresetOperation instance)
		{
			// code is written even when it is 0, so a decoded message always has field 1 set.
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.presets != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.presets);
			}
			if (instance.orders != null)
			{
				stream.WriteByte(26);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.orders);
			}
		}

		public static byte[] SerializeToBytes(LinkPresetOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
