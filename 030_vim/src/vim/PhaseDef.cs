/*
 * Encodes and decodes a phase record, a name and an integer sequence number, in the protocol
 * buffers wire format. The static overloads funnel into three decoding loops that differ only in
 * where they stop. One stops at end of stream, one at the end given by a leading varint length,
 * and one after a given byte count. Field 1 holds the name as a length-prefixed string and field 2
 * holds the sequence number as a varint; other fields are skipped. Serialize writes both back in
 * field order.
 */
namespace vim {
	public class PhaseDef
	{
		public string name {get;set;}
		public int sequence_number {get;set;}
		/// <summary>
		/// Consumes the stream to its end, so it fits a buffer or stream holding exactly one
		/// message.
		/// </summary>
		public static PhaseDef Deserialize (System.IO.Stream stream)
		{
			PhaseDef instance = new PhaseDef();
			Deserialize(stream, instance);
			return instance;
		}
		public static PhaseDef DeserializeLengthDelimited (System.IO.Stream stream)
		{
			PhaseDef instance = new PhaseDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		/// <summary>
		/// length is the number of message bytes following the current position; no prefix is read.
		/// </summary>
		public static PhaseDef DeserializeLength (System.IO.Stream stream, int length)
		{
			PhaseDef instance = new PhaseDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static PhaseDef Deserialize (byte[] buffer)
		{
			PhaseDef instance = new PhaseDef();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Decodes into an existing instance, so anything missing from the buffer stays as it was.
		/// </summary>
		public static PhaseDef Deserialize(byte[] buffer, PhaseDef instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static PhaseDef Deserialize (System.IO.Stream stream, PhaseDef instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte) {
				case 10:
					instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString (stream);
					break;
				// Key 16 is field 2 with wire type 0, a varint. It is read as 64 bits and
				// truncated to int, which undoes the sign extension done by Serialize, so -1 comes
				// back as -1.
				case 16:
					instance.sequence_number = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					break;
				default:
					// ReadKey finishes decoding a key whose first byte was already read. Field
					// number 0 marks corrupt data; other unknown fields are skipped by wire type.
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					break;
				}
			}
			return instance;
		}
		public static PhaseDef DeserializeLengthDelimited(System.IO.Stream stream, PhaseDef instance)
		{
			// The length prefix does not count itself. Adding Position gives the absolute end
			// offset, so the stream must report Position.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// End of stream before the declared end means the input is truncated.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
				case 10:
					instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString (stream);
					break;
				case 16:
					instance.sequence_number = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
		public static PhaseDef DeserializeLength(System.IO.Stream stream, int length, PhaseDef instance)
		{
			// Progress is measured from where the message starts: with start 12 and length 4,
			// reading stops at position 16.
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
				case 16:
					instance.sequence_number = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					break;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					break;
				}
			}
			// Rejects a last field that ran past start + length.
			if (stream.Position != start + length)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, PhaseDef instance)
		{
			// A null name writes nothing, so it reads back as null.
			if (instance.name != null) {
				stream.WriteByte (10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes (stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
			}
			// sequence_number is written even when it is zero. A negative value is sign-extended
			// to ulong: -1 becomes 0xFFFFFFFFFFFFFFFF and takes ten varint bytes.
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sequence_number);
		}
		/// <summary>
		/// Gives the bare message bytes, suited to Deserialize(byte[]) and not to the
		/// length-delimited reader.
		/// </summary>
		public static byte[] SerializeToBytes(PhaseDef instance)
		{
			using (var ms = new System.IO.MemoryStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	} // end of class PhaseDef

}
