/*
 * Wraps a single bool as a one-field message so a caller can tell an absent bool (a null wrapper)
 * from false; Obj embeds it length-delimited. All Deserialize paths converge on read, which sets
 * val from key 8 and skips everything else. Serialize always writes the field, even for false.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	public partial class ObjBool
	{
		public bool val { get; set; }

		public ObjBool()
		{
		}

		public ObjBool(bool val)
		{
			this.val = val;
		}
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class ObjBool
	{
		public static ObjBool Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new ObjBool());
		}

		public static ObjBool DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new ObjBool());
		}

		public static ObjBool Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new ObjBool());
		}

		public static ObjBool Deserialize(global::System.IO.Stream stream, ObjBool instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static ObjBool DeserializeLengthDelimited(global::System.IO.Stream stream, ObjBool instance)
		{
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			// A length prefix shorter than the fields it covers makes read overshoot, and this
			// check turns that overshoot into an exception.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static ObjBool read(global::System.IO.Stream stream, ObjBool instance, long limit)
		{
			while (limit == long.MaxValue || stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					// Without a limit, end of stream simply ends the message; with one, it means
					// fewer bytes arrived than the prefix promised.
					if (limit == long.MaxValue)
						break;
					throw new global::System.IO.EndOfStreamException();
				}
				switch (keyByte)
				{
					// 8 is field 1 with the varint wire type; a later duplicate key overwrites
					// val.
					case 8:
						instance.val = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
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

		public static void Serialize(global::System.IO.Stream stream, ObjBool instance)
		{
			// The field is written even for false, so the wrapper is never empty; inside Obj,
			// false becomes 26, 2, 8, 0.
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.val);
		}

		public static byte[] SerializeToBytes(ObjBool instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
