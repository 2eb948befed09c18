/*
 * Holds one value tagged by its protobuf field number: string 1, wrapped int 2, wrapped bool 3,
 * wrapped float 4 and bytes 5. It reads and writes that value with the SilentOrbit
 * protocol-buffers parser. Every Deserialize overload ends in read, which fills fields by key byte
 * and hands the nested ObjInt, ObjBool and ObjFloat values to their own
 * DeserializeLengthDelimited. Serialize writes each non-null field in field order, buffering
 * nested messages so it can learn their length prefix. If a stream carries several fields, read
 * sets each of them, and a repeated key overwrites the earlier value.
 */
#pragma warning disable CS1591

namespace Notifier.protocol
{
	/// <summary>
	/// One value of a property or an argument; exactly one of the fields is set.
	/// </summary>
	public partial class Obj
	{
		public string asString { get; set; }
		public ObjInt asInt { get; set; }
		public ObjBool asBool { get; set; }
		public ObjFloat asFloat { get; set; }
		public byte[] asBytes { get; set; }

		public Obj()
		{
		}

		public Obj(string value)
		{
			asString = value;
		}

		public Obj(int value)
		{
			asInt = new ObjInt(value);
		}

		public Obj(bool value)
		{
			asBool = new ObjBool(value);
		}

		public Obj(float value)
		{
			asFloat = new ObjFloat(value);
		}

		public Obj(byte[] value)
		{
			asBytes = value;
		}
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class Obj
	{
		public static Obj Deserialize(global::System.IO.Stream stream)
		{
			return Deserialize(stream, new Obj());
		}

		public static Obj DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			return DeserializeLengthDelimited(stream, new Obj());
		}

		public static Obj Deserialize(byte[] buffer)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				return Deserialize(ms, new Obj());
		}

		public static Obj Deserialize(global::System.IO.Stream stream, Obj instance)
		{
			// long.MaxValue tells read to stop at end of stream rather than at a byte position, so
			// the outer loop never reads stream.Position.
			return read(stream, instance, long.MaxValue);
		}

		public static Obj DeserializeLengthDelimited(global::System.IO.Stream stream, Obj instance)
		{
			// The varint length prefix is turned into an absolute end position: a prefix of 6 read
			// when Position is then 10 gives limit 16.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			read(stream, instance, limit);
			// read stops once Position reaches limit, so a last field that runs past the declared
			// length leaves Position above limit and is rejected here.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Reads fields until the limit, or the end of the stream when the limit is long.MaxValue.
		/// </summary>
		static Obj read(global::System.IO.Stream stream, Obj instance, long limit)
		{
			while (limit == long.MaxValue || stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					// Running out of bytes is a normal end only for an unbounded read; inside a
					// length-delimited message it means the data is truncated.
					if (limit == long.MaxValue)
						break;
					throw new global::System.IO.EndOfStreamException();
				}
				switch (keyByte)
				{
					// A key byte is field << 3 | wire type: 10 is field 1 with wire type 2
					// (length-delimited), and 18, 26, 34 and 42 are fields 2 to 5, also
					// length-delimited.
					case 10:
						instance.asString = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.asInt = ObjInt.DeserializeLengthDelimited(stream);
						continue;
					case 26:
						instance.asBool = ObjBool.DeserializeLengthDelimited(stream);
						continue;
					case 34:
						instance.asFloat = ObjFloat.DeserializeLengthDelimited(stream);
						continue;
					case 42:
						instance.asBytes = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					default:
						// Any other key is completed by ReadKey and skipped. This covers a known
						// field sent with another wire type and a field above 15 whose key spans
						// several bytes.
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// Field 0 is never valid in protobuf, so reaching it means the reader has
						// lost its place in the stream.
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(global::System.IO.Stream stream, Obj instance)
		{
			if (instance.asString != null)
			{
				stream.WriteByte(10);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.asString);
			}
			if (instance.asInt != null)
			{
				stream.WriteByte(18);
				// The nested message is written to a scratch stream first because its byte length
				// must come before it.
				using (var ms = new global::System.IO.MemoryStream())
				{
					ObjInt.Serialize(ms, instance.asInt);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					// GetBuffer returns the whole internal buffer, which can be larger than the
					// data, so only length bytes are copied; asInt 5 gives 18, then length 2, then
					// 8, 5.
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.asBool != null)
			{
				stream.WriteByte(26);
				using (var ms = new global::System.IO.MemoryStream())
				{
					ObjBool.Serialize(ms, instance.asBool);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.asFloat != null)
			{
				stream.WriteByte(34);
				using (var ms = new global::System.IO.MemoryStream())
				{
					ObjFloat.Serialize(ms, instance.asFloat);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.asBytes != null)
			{
				stream.WriteByte(42);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.asBytes);
			}
		}

		public static byte[] SerializeToBytes(Obj instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
