/*
 * Encodes an external-service message as protocol buffer bytes and decodes it back. The message
 * has an int code, a service string, an int status, and name and login strings. Both deserializers
 * feed the same read loop, one bounded by end of stream and the other by a length prefix. The two
 * enums below name values for code and status, but the properties are plain ints, so any number
 * read from the wire is stored as it is and nothing checks it against the enums.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class ExternalServiceOperation
	{
		public int code { get; set; }
		public string service { get; set; }
		public int status { get; set; }
		public string name { get; set; }
		public string login { get; set; }
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class ExternalServiceOperation
	{
		public static ExternalServiceOperation Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new ExternalServiceOperation());
		}

		public static ExternalServiceOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new ExternalServiceOperation());
		}

		public static ExternalServiceOperation Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new ExternalServiceOperation());
		}

		public static ExternalServiceOperation Deserialize(global::System.IO.Stream stream, ExternalServiceOperation instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static ExternalServiceOperation DeserializeLengthDelimited(global::System.IO.Stream stream, ExternalServiceOperation instance)
		{
			// For example, a prefix of 20 read with the position then at 2 means read must stop
			// exactly at offset 22.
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
		static ExternalServiceOperation read(global::System.IO.Stream stream, ExternalServiceOperation instance, long limit)
		{
			// With long.MaxValue the loop ignores position and ends only at end of stream. With a
			// real limit it stops at that offset and treats an early end of stream as an error.
			while (limit == long.MaxValue || stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					if (limit == long.MaxValue)
						break;
					throw new global::System.IO.EndOfStreamException();
				}
				// Tags 8 and 24 are fields 1 and 3 as varints, and 18, 34 and 42 are fields 2, 4
				// and 5 as length-delimited strings.
				switch (keyByte)
				{
					case 8:
						instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.service = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 24:
						// The 64-bit varint is cast to int. A status of -1, which Serialize writes
						// as an all-ones ulong, therefore comes back as -1.
						instance.status = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.login = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						// A known field arriving with an unexpected wire type lands here too, for
						// example 26 for field 3, and is skipped rather than read into status.
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, ExternalServiceOperation instance)
		{
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.service != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.service);
			}
			// status is written unconditionally, like code, so a message always carries fields 1
			// and 3 even when they are 0.
			stream.WriteByte(24);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
			if (instance.name != null)
			{
				stream.WriteByte(34);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
			}
			if (instance.login != null)
			{
				stream.WriteByte(42);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.login);
			}
		}

		public static byte[] SerializeToBytes(ExternalServiceOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}

namespace Notifier.protocol
{
	/// <summary>
	/// These members start at 1, so a code or status missing from the input decodes to 0, which
	/// matches no member.
	/// </summary>
	public enum ExternalServiceOperation_Code
	{
		init = 1,
		reconnection = 2,
		status_update = 3,
	}

	public enum ExternalServiceOperation_ExternalServiceOperationStatus
	{
		ok = 1,
		error = 2,
		logged_out = 3,
	}
}
