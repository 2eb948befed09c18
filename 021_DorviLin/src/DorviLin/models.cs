/*
 * Protocol Buffers message classes, each with static methods that read an instance from a stream
 * or byte array and write it back, using the SilentOrbit ProtocolParser helpers for varints,
 * strings, keys and skipping. Each class reads and writes only field 1. Its wire type matches the
 * value: varint for the editor code, integer, bool and 64-bit values, length-delimited for each
 * string in the list, and fixed 32-bit for the float. The convenience overloads create or wrap
 * their input and hand it to one of three readers per class: read to end of stream, read a varint
 * length prefix and then a bounded body, or read a length the caller gives. Serialize writes only
 * the bare body with no length prefix, so its bytes feed the read-to-end readers directly.
 */
namespace DorviLin
{
	/// <summary>
	/// Carries one enum value, stored as field 1 with varint wire type.
	/// </summary>
	public class MsgEditor
	{
		public Code code { get; set; }

		/// <summary>
		/// Only 0 has a name here. The cast in the readers does not check the value, so a decoded 7
		/// is kept as an unnamed Code value rather than rejected.
		/// </summary>
		public enum Code
		{
			Unknown = 0,
		}

		public enum Result
		{
			Unknown = 0,
		}

		/// <summary>
		/// Reads until the stream reports its end, so the stream must hold this message body and
		/// nothing after it.
		/// </summary>
		public static MsgEditor Deserialize(System.IO.Stream stream)
		{ MsgEditor instance = new MsgEditor(); Deserialize(stream, instance); return instance; }

		/// <summary>
		/// Expects a varint byte count before the body, so several messages can sit one after
		/// another in a single stream.
		/// </summary>
		public static MsgEditor DeserializeLengthDelimited(System.IO.Stream stream)
		{
			MsgEditor instance = new MsgEditor();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgEditor DeserializeLength(System.IO.Stream stream, int length)
		{
			MsgEditor instance = new MsgEditor();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The whole array is treated as one message body, which makes it the inverse of
		/// SerializeToBytes.
		/// </summary>
		public static MsgEditor Deserialize(byte[] buffer)
		{
			MsgEditor instance = new MsgEditor();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills a caller-supplied instance instead of a new one. Fields missing from the buffer
		/// follow the reset rules of the stream overload.
		/// </summary>
		public static MsgEditor Deserialize(byte[] buffer, MsgEditor instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgEditor Deserialize(System.IO.Stream stream, MsgEditor instance)
		{
			// Resetting first means an absent field 1 reads back as Unknown, even when an old
			// instance is reused. The MsgArg classes below do not reset val this way.
			instance.code = MsgEditor.Code.Unknown;
			while (true)
			{
				// ReadByte returns -1 only at end of stream, and that is the only normal way out
				// of this loop.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 8 is (1 << 3) | 0, the one-byte key for field 1 with varint wire type. A
					// repeated field 1 overwrites the earlier value, so the last one wins.
					case 8:
						// The 64-bit varint is narrowed to int before becoming a Code. Only the
						// low 32 bits survive, so 0x1_0000_0002 becomes 2.
						instance.code = (MsgEditor.Code)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Any other first byte goes back to ReadKey, which finishes decoding the
						// key, including multi-byte keys for field numbers above 15, and splits it
						// into field number and wire type.
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							// Field number 0 is never valid in protobuf, so it marks corrupt or
							// misaligned input rather than an unknown field.
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						// Unknown fields are stepped over by wire type, so data with extra fields
						// still reads.
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgEditor DeserializeLengthDelimited(System.IO.Stream stream, MsgEditor instance)
		{
			instance.code = MsgEditor.Code.Unknown;
			// The prefix is stored in a long and added to Position to get the absolute end offset.
			// Example: prefix 02 read at offset 0 leaves Position at 1, so the end is 3. Key 08
			// and value 05 then bring Position to 3, and the loop stops with code 5.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (true)
			{
				// Landing exactly on the end finishes the read. Passing it means a value ran
				// across the message boundary, which throws instead of returning a partial result.
				if (stream.Position >= length)
				{
					if (stream.Position == length)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Inside a bounded body, hitting end of stream before the limit is an error,
				// unlike in the unbounded reader.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.code = (MsgEditor.Code)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgEditor DeserializeLength(System.IO.Stream stream, int length, MsgEditor instance)
		{
			instance.code = MsgEditor.Code.Unknown;
			// Works like the length-delimited reader, but the byte count comes from the caller and
			// no prefix is read. A length of 0 returns at once with code Unknown.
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
					case 8:
						instance.code = (MsgEditor.Code)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, MsgEditor instance)
		{
			// The field is written even when it is Unknown, so the output is never empty; Unknown
			// encodes as 08 00.
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
		}

		public static byte[] SerializeToBytes(MsgEditor instance)
		{
			// ToArray copies just the bytes written, which gives an array sized exactly to the
			// message.
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	/// <summary>
	/// Holds a repeated string field 1, with one wire entry per list element.
	/// </summary>
	public class MsgStrings
	{
		public System.Collections.Generic.List<string> list { get; set; }


		public static MsgStrings Deserialize(System.IO.Stream stream)
		{ MsgStrings instance = new MsgStrings(); Deserialize(stream, instance); return instance; }

		public static MsgStrings DeserializeLengthDelimited(System.IO.Stream stream)
		{
			MsgStrings instance = new MsgStrings();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgStrings DeserializeLength(System.IO.Stream stream, int length)
		{
			MsgStrings instance = new MsgStrings();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MsgStrings Deserialize(byte[] buffer)
		{
			MsgStrings instance = new MsgStrings();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgStrings Deserialize(byte[] buffer, MsgStrings instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgStrings Deserialize(System.IO.Stream stream, MsgStrings instance)
		{
			// The list is created only when it is null. Existing entries stay, so reading into a
			// reused instance appends to the list rather than replacing it.
			if (instance.list == null)
				instance.list = new System.Collections.Generic.List<string>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 10 is (1 << 3) | 2, the key for field 1 with length-delimited wire type.
					// Each occurrence adds one element, so the list keeps the order of the wire.
					case 10:
						instance.list.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgStrings DeserializeLengthDelimited(System.IO.Stream stream, MsgStrings instance)
		{
			if (instance.list == null)
				instance.list = new System.Collections.Generic.List<string>();
			// The end offset is found the same way as in MsgEditor. With a prefix of 4, the body
			// 0A 00 0A 00 yields two empty strings and stops exactly at the limit.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (true)
			{
				if (stream.Position >= length)
				{
					if (stream.Position == length)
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
						// A string whose length runs past the limit is caught only after
						// ReadString returns, by the Position check at the top of the next pass.
						instance.list.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgStrings DeserializeLength(System.IO.Stream stream, int length, MsgStrings instance)
		{
			if (instance.list == null)
				instance.list = new System.Collections.Generic.List<string>();
			// The caller-given length bounds the read. With 0, the list is created if needed and
			// returned with nothing added.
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
						instance.list.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, MsgStrings instance)
		{
			// A null list and an empty list both write zero bytes, and both read back as an empty
			// list, never null.
			if (instance.list != null)
			{
				foreach (string val in instance.list)
				{
					// Each element gets its own key, followed by its UTF-8 bytes behind a varint
					// length. No packed form is used.
					stream.WriteByte(10);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes((string)val));
				}
			}
		}

		public static byte[] SerializeToBytes(MsgStrings instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	/// <summary>
	/// Carries one int as field 1 with varint wire type.
	/// </summary>
	public class MsgArgInt
	{
		public int val { get; set; }

		public static MsgArgInt Deserialize(System.IO.Stream stream)
		{ MsgArgInt instance = new MsgArgInt(); Deserialize(stream, instance); return instance; }

		public static MsgArgInt DeserializeLengthDelimited(System.IO.Stream stream)
		{
			MsgArgInt instance = new MsgArgInt();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgArgInt DeserializeLength(System.IO.Stream stream, int length)
		{
			MsgArgInt instance = new MsgArgInt();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MsgArgInt Deserialize(byte[] buffer)
		{
			MsgArgInt instance = new MsgArgInt();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgArgInt Deserialize(byte[] buffer, MsgArgInt instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// val is not reset before the loop. An absent field leaves whatever the instance held,
		/// which is 0 only for a fresh instance.
		/// </summary>
		public static MsgArgInt Deserialize(System.IO.Stream stream, MsgArgInt instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						// The narrowing cast keeps the low 32 bits. A negative int written as a
						// sign-extended 64-bit varint therefore reads back unchanged: -1 arrives
						// as 0xFFFFFFFFFFFFFFFF and casts back to -1.
						instance.val = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgArgInt DeserializeLengthDelimited(System.IO.Stream stream, MsgArgInt instance)
		{
			// Same bounded read as the other length-delimited readers. The prefix counts only body
			// bytes, not the prefix itself.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (true)
			{
				if (stream.Position >= length)
				{
					if (stream.Position == length)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.val = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgArgInt DeserializeLength(System.IO.Stream stream, int length, MsgArgInt instance)
		{
			// A length shorter than the encoded field makes Position overshoot the limit after the
			// value is read, which throws.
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
					case 8:
						instance.val = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, MsgArgInt instance)
		{
			stream.WriteByte(8);
			// Casting a negative int to ulong sign-extends it, so -1 takes a ten-byte varint. 300
			// becomes AC 02, giving 08 AC 02 in all.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.val);
		}

		public static byte[] SerializeToBytes(MsgArgInt instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	/// <summary>
	/// Carries one bool as field 1 with varint wire type.
	/// </summary>
	public class MsgArgBool
	{
		public bool val { get; set; }

		public static MsgArgBool Deserialize(System.IO.Stream stream)
		{ MsgArgBool instance = new MsgArgBool(); Deserialize(stream, instance); return instance; }

		public static MsgArgBool DeserializeLengthDelimited(System.IO.Stream stream)
		{
			MsgArgBool instance = new MsgArgBool();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgArgBool DeserializeLength(System.IO.Stream stream, int length)
		{
			MsgArgBool instance = new MsgArgBool();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MsgArgBool Deserialize(byte[] buffer)
		{
			MsgArgBool instance = new MsgArgBool();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgArgBool Deserialize(byte[] buffer, MsgArgBool instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// As with the other MsgArg readers, an absent field keeps the old val, which is false for
		/// a fresh instance.
		/// </summary>
		public static MsgArgBool Deserialize(System.IO.Stream stream, MsgArgBool instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						// ReadBool takes the varint that follows key 8.
						instance.val = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgArgBool DeserializeLengthDelimited(System.IO.Stream stream, MsgArgBool instance)
		{
			// A prefix of 0 gives an empty body, so the loop ends at once and val stays as it was.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (true)
			{
				if (stream.Position >= length)
				{
					if (stream.Position == length)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.val = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgArgBool DeserializeLength(System.IO.Stream stream, int length, MsgArgBool instance)
		{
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
					case 8:
						instance.val = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, MsgArgBool instance)
		{
			stream.WriteByte(8);
			// The field is written even when val is false, so the output always starts with key 8.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.val);
		}

		public static byte[] SerializeToBytes(MsgArgBool instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	/// <summary>
	/// Carries one float as field 1 with fixed 32-bit wire type, not a varint.
	/// </summary>
	public class MsgArgFloat
	{
		public float val { get; set; }
		
		public static MsgArgFloat Deserialize(System.IO.Stream stream)
		{ MsgArgFloat instance = new MsgArgFloat(); Deserialize(stream, instance); return instance; }

		public static MsgArgFloat DeserializeLengthDelimited(System.IO.Stream stream)
		{
			MsgArgFloat instance = new MsgArgFloat();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgArgFloat DeserializeLength(System.IO.Stream stream, int length)
		{
			MsgArgFloat instance = new MsgArgFloat();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MsgArgFloat Deserialize(byte[] buffer)
		{
			MsgArgFloat instance = new MsgArgFloat();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgArgFloat Deserialize(byte[] buffer, MsgArgFloat instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgArgFloat Deserialize(System.IO.Stream stream, MsgArgFloat instance)
		{
			// The BinaryReader shares the stream with the ReadByte and ProtocolParser calls.
			// ReadSingle takes four bytes from that same position, so reads stay in step.
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 13 is (1 << 3) | 5, the key for field 1 with fixed 32-bit wire type. The
					// value is four little-endian bytes with no length or varint.
					case 13:
						instance.val = br.ReadSingle();
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgArgFloat DeserializeLengthDelimited(System.IO.Stream stream, MsgArgFloat instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			// The bound is taken after the prefix is read, so it covers only the float body. For a
			// single field that body is 5 bytes: one key and four value bytes.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (true)
			{
				if (stream.Position >= length)
				{
					if (stream.Position == length)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.val = br.ReadSingle();
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgArgFloat DeserializeLength(System.IO.Stream stream, int length, MsgArgFloat instance)
		{
			System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			// For one field, a length of 5 ends exactly at the limit. A length of 3 overshoots
			// after ReadSingle and throws.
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
					case 13:
						instance.val = br.ReadSingle();
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, MsgArgFloat instance)
		{
			// BinaryWriter writes the float as four little-endian IEEE 754 bytes right after the
			// key. For example, 1.0f gives 0D 00 00 80 3F.
			System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
			stream.WriteByte(13);
			bw.Write(instance.val);
		}

		public static byte[] SerializeToBytes(MsgArgFloat instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	/// <summary>
	/// Carries one unsigned 64-bit value as field 1 with varint wire type. No narrowing happens on
	/// read or write.
	/// </summary>
	public class MsgArgUInt64
	{
		public ulong val { get; set; }

		public static MsgArgUInt64 Deserialize(System.IO.Stream stream)
		{ MsgArgUInt64 instance = new MsgArgUInt64(); Deserialize(stream, instance); return instance; }

		public static MsgArgUInt64 DeserializeLengthDelimited(System.IO.Stream stream)
		{
			MsgArgUInt64 instance = new MsgArgUInt64();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgArgUInt64 DeserializeLength(System.IO.Stream stream, int length)
		{
			MsgArgUInt64 instance = new MsgArgUInt64();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MsgArgUInt64 Deserialize(byte[] buffer)
		{
			MsgArgUInt64 instance = new MsgArgUInt64();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgArgUInt64 Deserialize(byte[] buffer, MsgArgUInt64 instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgArgUInt64 Deserialize(System.IO.Stream stream, MsgArgUInt64 instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						// The full 64-bit varint is kept. ulong.MaxValue takes ten varint bytes.
						instance.val = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgArgUInt64 DeserializeLengthDelimited(System.IO.Stream stream, MsgArgUInt64 instance)
		{
			// As in the other readers, each field must end inside the prefixed length, or the read
			// throws when Position passes it.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (true)
			{
				if (stream.Position >= length)
				{
					if (stream.Position == length)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.val = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static MsgArgUInt64 DeserializeLength(System.IO.Stream stream, int length, MsgArgUInt64 instance)
		{
			// The limit is computed in long, so Position plus an int length does not overflow for
			// any valid stream position.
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
					case 8:
						instance.val = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								break;
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, MsgArgUInt64 instance)
		{
			stream.WriteByte(8);
			// The value is written without a cast, so all 64 bits round-trip; 0 encodes as 08 00.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.val);
		}

		public static byte[] SerializeToBytes(MsgArgUInt64 instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
