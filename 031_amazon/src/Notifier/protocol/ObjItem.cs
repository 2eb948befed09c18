/*
 * Pairs an integer key with an Obj value as a two-field message: key is field 1 (varint) and obj
 * is field 2 (length-delimited Obj). read dispatches on the key byte, passes the nested value to
 * Obj.DeserializeLengthDelimited and skips unknown keys. Serialize always writes the key and
 * writes obj only when it is set. A missing obj therefore deserializes as null, and a missing key
 * as 0.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	/// <summary>
	/// A keyed value: an argument (ParameterEnum) or a property (PropID).
	/// </summary>
	public partial class ObjItem
	{
		public int key { get; set; }
		public Obj obj { get; set; }

		public ObjItem()
		{
		}

		public ObjItem(int key, Obj obj)
		{
			this.key = key;
			this.obj = obj;
		}
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class ObjItem
	{
		public static ObjItem Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new ObjItem());
		}

		public static ObjItem DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new ObjItem());
		}

		public static ObjItem Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new ObjItem());
		}

		public static ObjItem Deserialize(global::System.IO.Stream stream, ObjItem instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static ObjItem DeserializeLengthDelimited(global::System.IO.Stream stream, ObjItem instance)
		{
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			// An ObjItem whose nested Obj runs past the item's own prefix is rejected here, after
			// Obj has checked its own limit.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static ObjItem read(global::System.IO.Stream stream, ObjItem instance, long limit)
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
					case 8:
						// The cast to int truncates the 64-bit varint, which matches the
						// sign-extended write in Serialize.
						instance.key = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						// Obj reads its own length prefix and checks that it did not overrun, so a
						// bad nested length fails here instead of corrupting the next item.
						instance.obj = Obj.DeserializeLengthDelimited(stream);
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

		public static void Serialize(global::System.IO.Stream stream, ObjItem instance)
		{
			stream.WriteByte(8);
			// The key is written even when it is 0, so every item has at least two bytes; key 7
			// with no obj gives 8, 7.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.key);
			if (instance.obj != null)
			{
				stream.WriteByte(18);
				using (var ms = new global::System.IO.MemoryStream())
				{
					// Buffered first to learn the length prefix; for an Obj holding only asString
					// "a", the nested bytes are 10, 1, 'a' and the prefix is 3.
					Obj.Serialize(ms, instance.obj);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
		}

		public static byte[] SerializeToBytes(ObjItem instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
