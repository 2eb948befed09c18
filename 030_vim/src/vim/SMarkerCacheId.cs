/*
 * Holds a marker cache identifier both as a Guid and as its string form and moves it through
 * protocol buffer wire format, where only the string is sent, as field 1. Serialize first calls
 * BeforeSerialize, which copies a non-empty GUID into guid; each Deserialize loop ends with
 * AfterDeserialize, which parses guid back into GUID. The three loops differ only in where they
 * stop: end of stream, a varint length prefix, or a byte count the caller gives. Any other key is
 * skipped.
 */
using System;
using System.Text;
using SilentOrbit.ProtocolBuffers;


namespace vim {
	public class SMarkerCacheId {
		/// <summary>
		/// Not written to the stream itself; update_guid and update_GUID keep it in step with guid.
		/// </summary>
		public Guid GUID;
		public string guid { get; set; } // tag=1
		#region Implement IProtoBuffer

		public static SMarkerCacheId Deserialize(System.IO.Stream stream)
		{
			var instance = new SMarkerCacheId();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMarkerCacheId DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SMarkerCacheId();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SMarkerCacheId DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SMarkerCacheId();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SMarkerCacheId Deserialize(byte[] buffer)
		{
			var instance = new SMarkerCacheId();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerCacheId Deserialize(byte[] buffer, SMarkerCacheId instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte returns -1 and then always parses guid; a message without field 1
		/// leaves guid as it was (null on a new instance), and GUID becomes Empty.
		/// </summary>
		public static SMarkerCacheId Deserialize(System.IO.Stream stream, SMarkerCacheId instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key 10 = (1 << 3) | 2, which is field 1, length-delimited; ReadString reads
					// the varint length and then the string bytes.
					case 10:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			instance.AfterDeserialize();

			return instance;
		}

		public static SMarkerCacheId DeserializeLengthDelimited(System.IO.Stream stream, SMarkerCacheId instance)
		{
			// The varint prefix plus the current Position gives the absolute offset where this
			// message ends.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stopping exactly on the limit is the normal end; going past it or reaching end
				// of stream first throws.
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
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			instance.AfterDeserialize();

			return instance;
		}

		public static SMarkerCacheId DeserializeLength(System.IO.Stream stream, int length, SMarkerCacheId instance)
		{
			// The caller gives the byte count instead of it being read from the stream; the rest
			// matches DeserializeLengthDelimited.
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
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			instance.AfterDeserialize();

			return instance;
		}

		/// <summary>
		/// Changes the instance through BeforeSerialize before writing; a null guid writes nothing,
		/// which gives an empty message.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SMarkerCacheId instance)
		{
			instance.BeforeSerialize();
			string guid = instance.guid;
			if (guid != null)
			{
				stream.WriteByte(10);
				// WriteBytes writes the varint byte count and then the UTF-8 bytes; a 36-character
				// string from update_guid becomes the byte 10, the byte 36, and 36 bytes of text.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(guid));
			}
			
		}

		public static byte[] SerializeToBytes(SMarkerCacheId instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
		/// <summary>
		/// Leaves guid unchanged when GUID is Empty, so a string set directly on guid survives
		/// serialization.
		/// </summary>
		public void update_guid()
		{
			if (GUID != Guid.Empty)
				guid = GUID.ToString();
		}
		/// <summary>
		/// Null or empty text, and text that the Guid constructor rejects, all become Guid.Empty;
		/// the exception is swallowed, so a bad identifier never makes deserialization fail.
		/// </summary>
		public void update_GUID()
		{
			if (string.IsNullOrEmpty(guid))
				GUID = Guid.Empty;
			else
			{
				try
				{
					GUID = new Guid(guid);
				}
				catch
				{
					GUID = Guid.Empty;
				}
			}
		}
		public void BeforeSerialize()
		{
			update_guid();
		}
		public void AfterDeserialize()
		{
			update_GUID();
		}
	}
}
