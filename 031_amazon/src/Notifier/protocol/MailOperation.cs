/*
 * Holds a mail message, an int code and a data string, and converts it to and from protocol buffer
 * bytes. read is the shared loop: Deserialize runs it to end of stream, and
 * DeserializeLengthDelimited runs it to the end set by a length prefix. Serialize writes code
 * every time and data only when it is not null, so a null data is left out and decodes back as
 * null.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class MailOperation
	{
		public int code { get; set; }
		public string data { get; set; }
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class MailOperation
	{
		public static MailOperation Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new MailOperation());
		}

		public static MailOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new MailOperation());
		}

		public static MailOperation Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new MailOperation());
		}

		public static MailOperation Deserialize(global::System.IO.Stream stream, MailOperation instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static MailOperation DeserializeLengthDelimited(global::System.IO.Stream stream, MailOperation instance)
		{
			// Adding the position after the prefix turns the relative length into the end offset,
			// for example 6 plus position 2 gives 8.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			// A string or skipped field that crosses the limit leaves the position beyond it, and
			// that is rejected here.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static MailOperation read(global::System.IO.Stream stream, MailOperation instance, long limit)
		{
			while (limit == long.MaxValue || stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					if (limit == long.MaxValue)
						break;
					throw new global::System.IO.EndOfStreamException();
				}
				// Tag 8 is field 1 varint and 18 is field 2 length-delimited. Other keys are
				// decoded and skipped, and a repeated data field overwrites the earlier one.
				switch (keyByte)
				{
					case 8:
						instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.data = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

		public static void Serialize(global::System.IO.Stream stream, MailOperation instance)
		{
			// The tag byte comes first and the varint value follows, so code alone takes at least
			// two bytes.
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.data != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.data);
			}
		}

		public static byte[] SerializeToBytes(MailOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
