/*
 * Represents a license message made of two ints, code and license_id, and converts it to and from
 * protocol buffer varints. Deserialize reads until end of stream and DeserializeLengthDelimited
 * reads until the end given by a length prefix; both go through read. Serialize always writes both
 * fields, so even an all-zero message takes four bytes: tag 8, value 0, tag 16, value 0.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class LicenseOperation
	{
		public int code { get; set; }
		public int license_id { get; set; }
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class LicenseOperation
	{
		public static LicenseOperation Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new LicenseOperation());
		}

		public static LicenseOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new LicenseOperation());
		}

		public static LicenseOperation Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new LicenseOperation());
		}

		public static LicenseOperation Deserialize(global::System.IO.Stream stream, LicenseOperation instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static LicenseOperation DeserializeLengthDelimited(global::System.IO.Stream stream, LicenseOperation instance)
		{
			// The prefix is relative to the byte after it. Adding the current position makes it
			// the absolute offset that read must stop on.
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
		static LicenseOperation read(global::System.IO.Stream stream, LicenseOperation instance, long limit)
		{
			// The loop stops at the limit, or, when the limit is long.MaxValue, only at end of
			// stream.
			while (limit == long.MaxValue || stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					if (limit == long.MaxValue)
						break;
					throw new global::System.IO.EndOfStreamException();
				}
				// Tags 8 and 16 are fields 1 and 2, both varints. The 64-bit value is cast to int,
				// which keeps only its low 32 bits, so a value above int.MaxValue on the wire
				// becomes a negative number.
				switch (keyByte)
				{
					case 8:
						instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.license_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// A key whose first byte matches neither tag is decoded in full and
						// skipped; field number 0 stops the read.
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, LicenseOperation instance)
		{
			// Negative ints are widened to ulong before writing, so -1 takes ten varint bytes and
			// still reads back as -1.
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			stream.WriteByte(16);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.license_id);
		}

		public static byte[] SerializeToBytes(LicenseOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
