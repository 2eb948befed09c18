/*
 * Reads and writes an app config (type, major and minor version, optional custom id) in the
 * protobuf wire format through ProtocolParser. Each Deserialize variant first sets type to
 * Unknown, major_version to 1 and minor_version to 0. It then reads field keys until its end
 * condition, so any field missing from the input keeps that default. The variants differ only in
 * where they stop: end of stream, a varint length prefix, or a length given by the caller.
 * Serialize writes the same keys, so SerializeToBytes output reads back through
 * Deserialize(byte[]).
 */
using System;
using System.Text;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.IO.Compression;

namespace DorviLin {
	public class AppConfig {
		public AppType type { get; set; }
		public Int32 major_version { get; set; }
		public Int32 minor_version { get; set; }

		public String custom_id { get; set; }

		public static AppConfig Deserialize(Stream stream)
		{
			AppConfig instance = new AppConfig();
			AppConfig.Deserialize(stream, instance);
			return instance;
		}


		public static AppConfig DeserializeLengthDelimited(Stream stream)
		{
			AppConfig instance = new AppConfig();
			AppConfig.DeserializeLengthDelimited(stream, instance);
			return instance;
		}


		public static AppConfig DeserializeLength(Stream stream, int length)
		{
			AppConfig instance = new AppConfig();
			AppConfig.DeserializeLength(stream, length, instance);
			return instance;
		}


		public static AppConfig Deserialize(byte[] buffer)
		{
			AppConfig instance = new AppConfig();
			using (var ms = new MemoryStream(buffer))
				AppConfig.Deserialize(ms, instance);
			return instance;
		}

		public static AppConfig Deserialize(byte[] buffer, AppConfig instance)
		{
			using (var ms = new MemoryStream(buffer))
				AppConfig.Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte returns -1, so the rest of the stream must be this one message.
		/// custom_id is assigned only when key 34 appears; otherwise the instance keeps whatever
		/// value it already had.
		/// </summary>
		public static AppConfig Deserialize(Stream stream, AppConfig instance)
		{
			instance.type = AppType.Unknown;
			instance.major_version = 1;
			instance.minor_version = 0;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// A single-byte key is the field number times 8 plus the wire type. So 8, 16 and
				// 24 are fields 1 to 3 as varints, and 34 is field 4 as a length-prefixed UTF-8
				// string.
				switch (keyByte)
				{
					case 8:
						{
							instance.type = (AppType)(int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 16:
						{
							instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 24:
						{
							instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 34:
						{
							instance.custom_id = ProtocolParser.ReadString(stream);
							continue;
						}
				}
				// Any other key is parsed in full, since it may span several bytes, and its
				// payload is skipped by wire type, so unknown fields are passed over. Field 0 is
				// not valid in protobuf and stops parsing with an IOException.
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				uint field = key.Field;
				if (field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}


		public static AppConfig DeserializeLengthDelimited(Stream stream, AppConfig instance)
		{
			instance.type = AppType.Unknown;
			instance.major_version = 1;
			instance.minor_version = 0;
			// The message starts with a varint byte count, and it ends that many bytes past the
			// current Position, so the stream must support Position. Example: if the prefix is 6
			// and Position is 10 after it, limit is 16.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on limit ends the message. A field that ran past limit throws,
				// and a stream that ends before limit throws EndOfStreamException.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						{
							instance.type = (AppType)(int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 16:
						{
							instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 24:
						{
							instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 34:
						{
							instance.custom_id = ProtocolParser.ReadString(stream);
							continue;
						}
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				uint field = key.Field;
				if (field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static AppConfig DeserializeLength(Stream stream, int length, AppConfig instance)
		{
			instance.type = AppType.Unknown;
			instance.major_version = 1;
			instance.minor_version = 0;
			// Works like the length-delimited form, but the caller supplies the byte count instead
			// of a prefix.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						{
							instance.type = (AppType)(int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 16:
						{
							instance.major_version = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 24:
						{
							instance.minor_version = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						}
					case 34:
						{
							instance.custom_id = ProtocolParser.ReadString(stream);
							continue;
						}
				}
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				uint field = key.Field;
				if (field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// Fields 1 to 3 are written even at their defaults; custom_id is written only when it is
		/// non-null. Example: type value 3, major 2, minor 5 and no custom_id give bytes 08 03 10
		/// 02 18 05.
		/// </summary>
		public static void Serialize(Stream stream, AppConfig instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.type);

			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);

			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);

			var strCustomId = instance.custom_id;
			if (strCustomId != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(strCustomId));
			}
		}

		public static byte[] SerializeToBytes(AppConfig instance)
		{
			using (var ms = new MemoryStream())
			{
				AppConfig.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
