/*
 * A two-field message: code (field 1, varint), whose expected values are in the Code enum, and
 * sets (field 2, string). read fills the fields by key byte and skips any others. Serialize always
 * writes code and writes sets only when it is non-null. Because code is stored as an int, callers
 * cast to and from Code, and any out-of-range number passes through unchanged.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class SearchSetsOperation
	{
		public int code { get; set; }
		public string sets { get; set; }

		/// <summary>
		/// Numbering starts at 1, so a default instance, whose code is 0, matches none of these
		/// values.
		/// </summary>
		public enum Code
		{
			REQUEST = 1,
			DATA = 2,
			ERROR = 3,
		}
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class SearchSetsOperation
	{
		public static SearchSetsOperation Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new SearchSetsOperation());
		}

		public static SearchSetsOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new SearchSetsOperation());
		}

		public static SearchSetsOperation Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new SearchSetsOperation());
		}

		public static SearchSetsOperation Deserialize(global::System.IO.Stream stream, SearchSetsOperation instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static SearchSetsOperation DeserializeLengthDelimited(global::System.IO.Stream stream, SearchSetsOperation instance)
		{
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			// Position must land exactly on the prefixed end, as in the other messages of this
			// protocol.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static SearchSetsOperation read(global::System.IO.Stream stream, SearchSetsOperation instance, long limit)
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
				switch (keyByte)
				{
					case 8:
						// Whatever number arrives is stored; it is not checked against Code.
						instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						// A later key 18 replaces the earlier string; the last one wins.
						instance.sets = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

		public static void Serialize(global::System.IO.Stream stream, SearchSetsOperation instance)
		{
			// Code DATA with sets "x" serializes as 8, 2, 18, 1, 'x'.
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.sets != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.sets);
			}
		}

		public static byte[] SerializeToBytes(SearchSetsOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
