/*
 * A message of five fields: code (1), projectId (2), externalLinks (3), oldLicense (4) and
 * newLicense (5), with the CODE_ constants as known values of code. read maps each single-byte key
 * to its field and skips the rest. Serialize writes the three ints every time and the two strings
 * only when they are non-null. After a round trip a null string stays null, but a missing int
 * field reads as 0 and cannot be told apart from a real 0.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class ProjectOperation
	{
		/// <summary>
		/// Holds one of the CODE_ values below; read stores any int it receives without checking
		/// it.
		/// </summary>
		public int code { get; set; }
		public string projectId { get; set; }
		public string externalLinks { get; set; }
		public int oldLicense { get; set; }
		public int newLicense { get; set; }

		/// <summary>
		/// The constants are not consulted by read or Serialize; code travels as a plain varint.
		/// </summary>
		public const int CODE_UPDATED = 1;
		public const int CODE_ACCESS_RIGHTS_UPDATED = 2;
		public const int CODE_EXTERNAL_LINKS_CHANGED = 5;
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class ProjectOperation
	{
		public static ProjectOperation Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new ProjectOperation());
		}

		public static ProjectOperation DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new ProjectOperation());
		}

		public static ProjectOperation Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new ProjectOperation());
		}

		public static ProjectOperation Deserialize(global::System.IO.Stream stream, ProjectOperation instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static ProjectOperation DeserializeLengthDelimited(global::System.IO.Stream stream, ProjectOperation instance)
		{
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			// Position must end exactly at the prefixed length, or the message is rejected as
			// overrun.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static ProjectOperation read(global::System.IO.Stream stream, ProjectOperation instance, long limit)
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
					// 8, 18, 26, 32 and 40 are fields 1 to 5: the varint fields use wire type 0
					// and the strings use wire type 2.
					case 8:
						instance.code = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.projectId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.externalLinks = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 32:
						// Negative licence values survive because the (int) cast keeps the low 32
						// bits of a sign-extended varint.
						instance.oldLicense = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.newLicense = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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

		public static void Serialize(global::System.IO.Stream stream, ProjectOperation instance)
		{
			// code is written unconditionally, so a default instance still serializes to 8, 0, 32,
			// 0, 40, 0.
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			// Strings are optional: a null projectId writes no bytes, while an empty string writes
			// 18, 0.
			if (instance.projectId != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.projectId);
			}
			if (instance.externalLinks != null)
			{
				stream.WriteByte(26);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.externalLinks);
			}
			// The licence fields are written after the strings, in field order; read does not
			// depend on that order.
			stream.WriteByte(32);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.oldLicense);
			stream.WriteByte(40);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.newLicense);
		}

		public static byte[] SerializeToBytes(ProjectOperation instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
