/*
 * Reads and writes a scene definition record, a name plus a 64-bit id, in the protocol buffers
 * wire format. Every reading entry point creates or takes an instance and passes the stream to one
 * of three loops. One loop reads to end of stream, one reads a varint length prefix and then that
 * many bytes, and one reads a caller-given byte count. Each loop dispatches on the key byte: field
 * 1 becomes name, field 3 becomes unique_id, and unknown fields are skipped. Serialize writes the
 * same keys back.
 */
namespace vim {
	public class DBSceneDef
	{
		public string name {get;set;}
		public ulong unique_id {get;set;}
		/// <summary>
		/// Reads fields until the stream ends, so the stream must hold just this one message; any
		/// trailing data would be parsed as more fields.
		/// </summary>
		public static DBSceneDef Deserialize (System.IO.Stream stream)
		{
			DBSceneDef instance = new DBSceneDef();
			Deserialize(stream, instance);
			return instance;
		}
		public static DBSceneDef DeserializeLengthDelimited (System.IO.Stream stream)
		{
			DBSceneDef instance = new DBSceneDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		/// <summary>
		/// length counts message bytes from the current position; no prefix is read.
		/// </summary>
		public static DBSceneDef DeserializeLength (System.IO.Stream stream, int length)
		{
			DBSceneDef instance = new DBSceneDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static DBSceneDef Deserialize (byte[] buffer)
		{
			DBSceneDef instance = new DBSceneDef();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Fills a caller-supplied instance, so properties absent from the buffer keep the values
		/// they already had.
		/// </summary>
		public static DBSceneDef Deserialize(byte[] buffer, DBSceneDef instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static DBSceneDef Deserialize (System.IO.Stream stream, DBSceneDef instance)
		{
			var reader = new System.IO.BinaryReader(stream);
			while (true)
			{
				// ReadByte returns -1 only at end of stream, which is the normal end of an
				// unprefixed message.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte) {
				// Key 10 is field 1 with wire type 2, a length-prefixed UTF-8 string; if the field
				// repeats, the later value overwrites the earlier one.
				case 10:
					instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString (stream);
					break;
				// Key 25 is field 3 with wire type 1, eight little-endian bytes, which is the byte
				// order BinaryReader.ReadUInt64 uses.
				case 25:
					instance.unique_id = reader.ReadUInt64();
					break;
				default:
					// Any other byte begins a key, possibly a multi-byte varint, which ReadKey
					// completes. Field 0 cannot occur in valid data. Any other unknown field, or a
					// known field with an unexpected wire type, is skipped according to its wire
					// type.
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					break;
				}
			}
			return instance;
		}
		public static DBSceneDef DeserializeLengthDelimited(System.IO.Stream stream, DBSceneDef instance)
		{
			var reader = new System.IO.BinaryReader(stream);
			// The prefix is a varint byte count measured from just after itself. Adding Position
			// makes it an absolute end: a one-byte prefix of 5 read at position 0 gives end 6. The
			// stream must therefore report Position.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Reaching end of stream inside the declared length means the data is truncated.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
				case 10:
					instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString (stream);
					break;
				case 25:
					instance.unique_id = reader.ReadUInt64();
					break;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					break;
				}
			}
			if (stream.Position != length) //Make sure we don't read pass what should be the end of the substream
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static DBSceneDef DeserializeLength(System.IO.Stream stream, int length, DBSceneDef instance)
		{
			var reader = new System.IO.BinaryReader(stream);
			long start = stream.Position;
			while (stream.Position - start < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
				case 10:
					instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString (stream);
					break;
				case 25:
					instance.unique_id = reader.ReadUInt64();
					break;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					break;
				}
			}
			// A field that straddles the limit leaves Position beyond start + length, and that
			// case is rejected here.
			if (stream.Position != start + length)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, DBSceneDef instance)
		{
			var writer = new System.IO.BinaryWriter(stream);
			// A null name is left out of the output entirely.
			if (instance.name != null) {
				stream.WriteByte (10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes (stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
			}
			// unique_id is written even when it is zero.
			stream.WriteByte(25);
			writer.Write(instance.unique_id);
		}
		/// <summary>
		/// Returns the bare message bytes with no length prefix, which suits Deserialize(byte[])
		/// rather than DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(DBSceneDef instance)
		{
			using (var ms = new System.IO.MemoryStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	} // end of class DBSceneDef

}
