/*
 * Carries a list of floats as one packed field: key 10, a byte length, then four bytes per value.
 * read creates the list when it is missing and appends every float inside each packed block, so
 * several blocks, or a reused instance, add to the list rather than replace it. Serialize writes
 * nothing for a null or empty list, and deserializing that output yields an empty, non-null list.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	/// <summary>
	/// Packed floats (camera position and rotation).
	/// </summary>
	public partial class ObjFloats
	{
		public System.Collections.Generic.List<float> val { get; set; }
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class ObjFloats
	{
		public static ObjFloats Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new ObjFloats());
		}

		public static ObjFloats DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new ObjFloats());
		}

		public static ObjFloats Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new ObjFloats());
		}

		public static ObjFloats Deserialize(global::System.IO.Stream stream, ObjFloats instance)
		{
			return read(stream, instance, long.MaxValue);
		}

		public static ObjFloats DeserializeLengthDelimited(global::System.IO.Stream stream, ObjFloats instance)
		{
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static ObjFloats read(global::System.IO.Stream stream, ObjFloats instance, long limit)
		{
			// Created here so that a message without field 1 still comes back with an empty list
			// rather than null.
			if (instance.val == null)
				instance.val = new System.Collections.Generic.List<float>();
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
					case 10:
						{
							// end is the absolute position after the packed block; a length of 12
							// read at Position 2 gives end 14 and three floats.
							long end = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							end += stream.Position;
							// Floats are read until Position reaches end, so the block length is
							// expected to be a multiple of four.
							while (stream.Position < end)
								instance.val.Add(readFloat(stream));
						}
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						// Unpacked or unknown fields are passed over, so only packed blocks under
						// key 10 contribute values.
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, ObjFloats instance)
		{
			if (instance.val != null && instance.val.Count > 0)
			{
				stream.WriteByte(10);
				// The byte length is Count * 4 because every float is fixed at four bytes; three
				// values give a prefix of 12.
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)(instance.val.Count * 4));
				foreach (var v in instance.val)
					writeFloat(stream, v);
			}
		}

		public static byte[] SerializeToBytes(ObjFloats instance)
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
			if (stream.Read(b, 0, 4) != 4)
				throw new global::System.IO.EndOfStreamException();
			return global::System.BitConverter.ToSingle(b, 0);
		}

		static void writeFloat(global::System.IO.Stream stream, float value)
		{
			stream.Write(global::System.BitConverter.GetBytes(value), 0, 4);
		}
	}
}
