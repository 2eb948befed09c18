// New in the build: written from its callers (Project5.cs Get/SetSavedHeadsLoaded; 013 SceneBuilder).
using System;
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// Which model heads were loaded when the project was saved: all of them, or the ids packed in storage
	/// (layout given by format).
	/// </summary>
	public class SavedHeadsLoaded
	{
		public int format { get; set; }
		public bool all { get; set; }
		public byte[] storage { get; set; }

		/// <summary>
		/// Both convenience overloads start from a fresh instance, so fields missing from the input
		/// keep their defaults: format 0, all false, storage null.
		/// </summary>
		public static SavedHeadsLoaded Deserialize(System.IO.Stream stream){ SavedHeadsLoaded instance = new SavedHeadsLoaded(); Deserialize(stream, instance); return instance; }
		public static SavedHeadsLoaded Deserialize(byte[] buffer){ SavedHeadsLoaded instance = new SavedHeadsLoaded(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		/// <summary>
		/// Reads keys until the stream ends, with no length prefix, so the stream must hold only
		/// this message. Fields absent from the input leave the instance's earlier values in place,
		/// and a field that appears twice ends with its last value.
		/// </summary>
		public static SavedHeadsLoaded Deserialize(System.IO.Stream stream, SavedHeadsLoaded instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						// The varint is read as 64 bits and cast down to int. A negative format
						// written by Serialize as the ulong 0xFFFFFFFFFFFFFFFF for -1 therefore
						// comes back as -1.
						instance.format = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 2:
						instance.all = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 3:
						instance.storage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					default:
						// Field number 0 never occurs in valid protocol buffer data, so reaching
						// it means the reader has lost its place in the bytes.
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						// This break leaves only the switch. Once SkipKey has skipped the unknown
						// field, the loop goes on with the next key.
						break;
				}
			}
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, SavedHeadsLoaded instance)
		{
			// Tags follow the protocol buffer rule of field number times eight plus wire type: 8
			// is field 1 varint, 16 is field 2 varint and 26 is field 3 length-delimited. format
			// and all are always written, even when 0 or false; storage is written only when it is
			// not null.
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.all);
			if (instance.storage != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.storage);
			}
		}
		public static byte[] SerializeToBytes(SavedHeadsLoaded instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
