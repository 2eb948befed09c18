/*
 * Wraps a favorite-attribute message, an int code plus attribs and orders strings, with protocol
 * buffer reading and writing. Callers use Deserialize to read until end of stream, or
 * DeserializeLengthDelimited for a message that sits behind a length prefix. Both run read, which
 * fills the given instance in place. Serialize writes code first and the two strings only when
 * they are set, and SerializeToBytes returns the result as a new array.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class FavoriteAttribOperation
	{
		public int code { get; set; }
		public string attribs { get; set; }
		public string orders { get; set; }

		/// <summary>
		/// The code property is an int, so these names are used by casting. The value 0, which code
		/// keeps when field 1 is missing, is not among them.
		/// </summary>
		public enum Code
		{
			REQUEST = 1,
			REPLACE_DATA = 2,
			MERGE_DATA = 3,
			ACCEPTED = 4,
			ERROR = 5,
		}
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class FavoriteAttribOperation
	{
		public static FavoriteAttribOperation Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new FavoriteAttribOperation());
		}

		public static FavoriteAttribOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new FavoriteAttribOperation());
		}

		public static FavoriteAttribOperation Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new FavoriteAttribOperation());
		}

		/// <summary>
		/// Fields not present in the stream keep whatever the passed instance already held, so
		/// reusing an instance can mix old and new values.
		/// </summary>
		public static FavoriteAttribOperation Deserialize(global::System.IO.Stream stream, FavoriteAttribOperation instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static FavoriteAttribOperation DeserializeLengthDelimited(global::System.IO.Stream stream, FavoriteAttribOperation instance)
		{
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			// Landing past the limit means a string or a skipped field ran over the declared
			// length.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static FavoriteAttribOperation read(global::System.IO.Stream stream, FavoriteAttribOperation instance, long limit)
		{
			// long.MaxValue stands for no limit, so position is only compared when a real end
			// offset was given.
			while (limit == long.MaxValue || stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					if (limit == long.MaxValue)
						break;
					throw new global::System.IO.EndOfStreamException();
				}
				// Single-byte tags are matched directly: 8 is field 1 varint, and 18 and 26 are
				// fields 2 and 3 length-delimited. If a field repeats, the later value overwrites
				// the earlier one.
				switch (keyByte)
				{
					case 8:
						instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.attribs = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

		public static void Serialize(global::System.IO.Stream stream, FavoriteAttribOperation instance)
		{
			// code is always written, even when it is 0. The strings follow in field-number order
			// and are left out when null.
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.attribs != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.attribs);
			}
			if (instance.orders != null)
			{
				stream.WriteByte(26);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.orders);
			}
		}

		public static byte[] SerializeToBytes(FavoriteAttribOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
