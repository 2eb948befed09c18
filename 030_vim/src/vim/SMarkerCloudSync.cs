/*
 * Encodes a marker's cloud sync state in protocol buffer wire format: a string in field 1 and a
 * Version enum in field 2. Each Deserialize path sets version to Init before reading, so a missing
 * field 2 reads as Init, while synchronized keeps any earlier value. The three loops differ only
 * in how they stop: end of stream, a varint length prefix, or a byte count the caller gives.
 * Serialize always writes version, even when it is Init, and writes synchronized only when it is
 * not null.
 */
using System;
using System.Text;
using SilentOrbit.ProtocolBuffers;


namespace vim {
	public class SMarkerCloudSync {
		/// <summary>
		/// Marker guid
		/// </summary>
		public string synchronized { get; set; } // tag=1
		/// <summary>
		/// Sync information
		/// </summary>
		public SMarkerCloudSync.Version version { get; set; } // tag=2
		#region Implement IProtoBuffer

		public static SMarkerCloudSync Deserialize(System.IO.Stream stream)
		{
			var instance = new SMarkerCloudSync();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMarkerCloudSync DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SMarkerCloudSync();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMarkerCloudSync DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SMarkerCloudSync();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SMarkerCloudSync Deserialize(byte[] buffer)
		{
			var instance = new SMarkerCloudSync();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerCloudSync Deserialize(byte[] buffer, SMarkerCloudSync instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerCloudSync Deserialize(System.IO.Stream stream, SMarkerCloudSync instance)
		{
			// Reset first, so a message without field 2 gives Init instead of a value left over
			// from earlier use of the instance.
			instance.version = SMarkerCloudSync.Version.Init;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key 10 = (1 << 3) | 2, which is field 1, length-delimited; ReadString reads
					// the length prefix and the bytes.
					case 10:
						instance.synchronized = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Key 16 = (2 << 3) | 0, which is field 2 as a varint. The value is narrowed
					// to int and cast to Version with no range check, so a number with no enum
					// member, such as 7, is stored as it is.
					case 16:
						instance.version = (SMarkerCloudSync.Version)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static SMarkerCloudSync DeserializeLengthDelimited(System.IO.Stream stream, SMarkerCloudSync instance)
		{
			instance.version = SMarkerCloudSync.Version.Init;
			// The varint byte count plus the current Position gives the absolute end of this
			// message.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Hitting the limit exactly ends the message; going past it throws
				// InvalidOperationException, and end of stream before it throws
				// EndOfStreamException.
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
					case 10:
						instance.synchronized = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.version = (SMarkerCloudSync.Version)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static SMarkerCloudSync DeserializeLength(System.IO.Stream stream, int length, SMarkerCloudSync instance)
		{
			// Same as DeserializeLengthDelimited, except that the caller gives the byte count
			// instead of the stream.
			instance.version = SMarkerCloudSync.Version.Init;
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
					case 10:
						instance.synchronized = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.version = (SMarkerCloudSync.Version)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static void Serialize(System.IO.Stream stream, SMarkerCloudSync instance)
		{
			// A null synchronized writes nothing; an empty string still writes key 10 and a zero
			// length.
			string synchronized = instance.synchronized;
			if (synchronized != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(synchronized));
			}
			// Version is written as key 16 plus a varint, so Init gives the two bytes 16, 0 and
			// Ver45 gives 16, 1.
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.version);
			
		}

		public static byte[] SerializeToBytes(SMarkerCloudSync instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
		/// <summary>
		/// The numeric values are the ones written to and read from field 2.
		/// </summary>
		public enum Version
		{
			Init = 0, // 0x00000000
			Ver45 = 1, // 0x00000001
		}
	}
}
