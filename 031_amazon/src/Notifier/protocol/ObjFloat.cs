/*
 * Wraps a single float as a one-field message using the fixed32 wire type, so Obj can carry a
 * float distinct from an absent one. read takes key 13 and four raw bytes through readFloat, and
 * Serialize writes key 13 and the four bytes from writeFloat. Both helpers use BitConverter, so
 * byte order follows BitConverter.IsLittleEndian on the running machine.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class ObjFloat
	{
		public float val { get; set; }

		public ObjFloat()
		{
		}

		public ObjFloat(float val)
		{
			this.val = val;
		}
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class ObjFloat
	{
		public static ObjFloat Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new ObjFloat());
		}

		public static ObjFloat DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new ObjFloat());
		}

		public static ObjFloat Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new ObjFloat());
		}

		public static ObjFloat Deserialize(global::System.IO.Stream stream, ObjFloat instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static ObjFloat DeserializeLengthDelimited(global::System.IO.Stream stream, ObjFloat instance)
		{
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			// Position must land exactly on the prefixed end; a four-byte float crossing a shorter
			// prefix is caught here.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static ObjFloat read(global::System.IO.Stream stream, ObjFloat instance, long limit)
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
					// 13 is field 1 with wire type 5 (fixed32): the value is exactly four bytes
					// with no length prefix.
					case 13:
						instance.val = readFloat(stream);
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

		public static void Serialize(global::System.IO.Stream stream, ObjFloat instance)
		{
			// 1.0f is written as 13 followed by its four BitConverter bytes, five bytes in total.
			stream.WriteByte(13);
			writeFloat(stream, instance.val);
		}

		public static byte[] SerializeToBytes(ObjFloat instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		static float readFloat(global::System.IO.Stream stream)
		{
			var b = new byte[4];
			// Any count other than four from this single Read call is treated as end of stream;
			// the read is not retried.
			if (stream.Read(b, 0, 4) != 4)
				throw new global::System.IO.EndOfStreamException();
			return global::System.BitConverter.ToSingle(b, 0);
		}

		static void writeFloat(global::System.IO.Stream stream, float value)
		{
			// GetBytes of a float always yields four bytes, matching the four that readFloat
			// expects.
			stream.Write(global::System.BitConverter.GetBytes(value), 0, 4);
		}
	}
}
