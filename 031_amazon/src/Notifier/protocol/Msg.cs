/*
 * Encodes and decodes a Msg as a protocol buffers message using the SilentOrbit ProtocolParser
 * helpers. The record holds four nested ObjInt messages in fields 1 to 4 and a byte array in field
 * 5. Each public Deserialize variant creates or takes an instance and runs one of three read
 * loops. The loops stop at end of stream, at a varint length prefix, or at a length the caller
 * gives. Serialize writes the present fields in ascending field order, and SerializeToBytes wraps
 * it to produce a byte array.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{

	public partial class Msg
	{

    	/// <summary>
    	/// Fields 1 to 4 are nested messages; null means the field was absent, and Serialize then
    	/// writes nothing for it.
    	/// </summary>
    	public ObjInt operation { get; set; }
    	public ObjInt returnCode { get; set; }
    	public ObjInt eventCode { get; set; }
    	public ObjInt actorId { get; set; }
    	/// <summary>
    	/// Field 5 travels as length-prefixed bytes; if it appears more than once, the last
    	/// occurrence replaces earlier ones.
    	/// </summary>
    	public byte[] args { get; set; }
	}

}

// Serializer
namespace Notifier.protocol
{
	public partial class Msg
	{
		/// <summary>
		/// Treats everything left in the stream as one message, so it cannot read a message
		/// embedded among other data; the length-delimited form does that.
		/// </summary>
		public static Msg Deserialize(global::System.IO.Stream stream)
		{
			var instance = new Msg();
			Deserialize(stream, instance);
			return instance;
		}

		public static Msg DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			var instance = new Msg();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Msg DeserializeLength(global::System.IO.Stream stream, int length)
		{
			var instance = new Msg();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Msg Deserialize(byte[] buffer)
		{
			var instance = new Msg();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance instead of a new one: fields absent from the buffer keep their
		/// values, and nested messages already set are merged into.
		/// </summary>
		public static Msg Deserialize(byte[] buffer, Msg instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Msg Deserialize(global::System.IO.Stream stream, Msg instance)
		{
			while (true)
			{
				// One byte is the whole key for field numbers up to 15; -1 means the stream ended
				// cleanly between fields, which ends the message.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Each case is the key (field << 3) | wire type: 10 is field 1 with wire type
					// 2 (length-delimited), and 18, 26 and 34 are fields 2, 3 and 4 the same way.
					case 10:
						// An ObjInt already present is merged into rather than replaced, so a
						// field sent twice combines both occurrences.
						if(instance.operation == null)
							instance.operation = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.operation);
						continue;
					case 18:
						if(instance.returnCode == null)
							instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.returnCode);
						continue;
					case 26:
						if(instance.eventCode == null)
							instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.eventCode);
						continue;
					case 34:
						if(instance.actorId == null)
							instance.actorId = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.actorId);
						continue;
					case 42:
						instance.args = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					// Any other key is decoded in full from this first byte and then skipped. This
					// includes a known field number sent with another wire type, so data with
					// extra fields still parses.
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// Field number 0 is not valid in protocol buffers, so reading one means
						// the stream is misaligned.
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static Msg DeserializeLengthDelimited(global::System.IO.Stream stream, Msg instance)
		{
			// The prefix counts the bytes after itself, so limit is taken after the varint is
			// read. For example, prefix 5 read from position 0 leaves Position at 1 and limit at
			// 6.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Inside a declared length, running out of data is an error rather than a normal
                // end.
                if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						if(instance.operation == null)
							instance.operation = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.operation);
						continue;
					case 18:
						if(instance.returnCode == null)
							instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.returnCode);
						continue;
					case 26:
						if(instance.eventCode == null)
							instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.eventCode);
						continue;
					case 34:
						if(instance.actorId == null)
							instance.actorId = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.actorId);
						continue;
					case 42:
						instance.args = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// Ending past limit means the last field overran the declared length; this check and
			// the loop rely on stream.Position, so the stream must report its position.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static Msg DeserializeLength(global::System.IO.Stream stream, int length, Msg instance)
		{
			// The caller gives the length here, so no prefix is read and limit is the current
			// position plus length.
			long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						if(instance.operation == null)
							instance.operation = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.operation);
						continue;
					case 18:
						if(instance.returnCode == null)
							instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.returnCode);
						continue;
					case 26:
						if(instance.eventCode == null)
							instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.eventCode);
						continue;
					case 34:
						if(instance.actorId == null)
							instance.actorId = ObjInt.DeserializeLengthDelimited(stream);
						else
							ObjInt.DeserializeLengthDelimited(stream, instance.actorId);
						continue;
					case 42:
						instance.args = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");

			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, Msg instance)
		{
			if (instance.operation != null)
			{
				// 0x0a is the key for field 1, wire type 2; the nested message follows as a varint
				// length and then its bytes.
				stream.WriteByte(0x0a);
				// The nested ObjInt is written to a temporary stream first because its length must
				// be written before its bytes.
				using (var ms = new global::System.IO.MemoryStream())
				{
					ObjInt.Serialize(ms, instance.operation);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					// GetBuffer returns the stream's internal array, which can be longer than the
					// data, so only length bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.returnCode != null)
			{
				stream.WriteByte(0x12);
				using (var ms = new global::System.IO.MemoryStream())
				{
					ObjInt.Serialize(ms, instance.returnCode);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.eventCode != null)
			{
				stream.WriteByte(0x1a);
				using (var ms = new global::System.IO.MemoryStream())
				{
					ObjInt.Serialize(ms, instance.eventCode);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.actorId != null)
			{
				stream.WriteByte(0x22);
				using (var ms = new global::System.IO.MemoryStream())
				{
					ObjInt.Serialize(ms, instance.actorId);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			// 0x2a is field 5, wire type 2; WriteBytes writes the length prefix itself, and an
			// empty non-null array is still written with length 0.
			if (instance.args != null)
			{
				stream.WriteByte(0x2a);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.args);
			}
		}

		public static byte[] SerializeToBytes(Msg instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
