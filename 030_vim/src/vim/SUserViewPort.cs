/*
 * Converts a view-port record, made of a name, two Vector2 values for position and size, a
 * whole-page flag and scale settings, to and from the protocol-buffer wire format. The static
 * Deserialize overloads all end in one of three readers, and each reader decodes the same ten
 * field keys into an instance. The first reader reads until the stream ends. The second takes its
 * byte count from a varint length prefix. The third takes the byte count from its caller.
 * Serialize writes the fields in field-number order, and SerializeToBytes wraps it to return a
 * byte array.
 */
namespace vim
{
	public class SUserViewPort
	{
		public string name { get; set; }

		/// <summary>
		/// This is a public field rather than a property because the readers pass it by ref to
		/// Vector2Serializer, and C# does not allow ref on a property.
		/// </summary>
		public Vector2 uvPos;

		public Vector2 uvSize;

		public bool isWholePage { get; set; }

		public bool isUsingPresetScale { get; set; }

		int _presetScale;
		public int presetScale { get { return _presetScale; } set { _presetScale = value; } }

		double _customScalePageValue;
		public double customScalePageValue { get { return _customScalePageValue; } set { _customScalePageValue = value; } }

		int _customScalePageUnits;
		public int customScalePageUnits { get { return _customScalePageUnits; } set { _customScalePageUnits = value; } }

		double _customScaleSceneValue;
		public double customScaleSceneValue { get { return _customScaleSceneValue; } set { _customScaleSceneValue = value; } }

		int _customScaleSceneUnits;
		public int customScaleSceneUnits { get { return _customScaleSceneUnits; } set { _customScaleSceneUnits = value; } }

		/// <summary>
		/// Reads the whole stream, up to its end, as one record.
		/// </summary>
		public static SUserViewPort Deserialize(System.IO.Stream stream)
		{
			var instance = new SUserViewPort();
			Deserialize(stream, instance);
			return instance;
		}


		/// <summary>
		/// Expects a varint byte count before the record, as written for nested messages.
		/// </summary>
		public static SUserViewPort DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SUserViewPort();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SUserViewPort DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SUserViewPort();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		/// <summary>
		/// Wraps the buffer in a MemoryStream, so the record ends where the buffer ends.
		/// </summary>
		public static SUserViewPort Deserialize(byte[] buffer)
		{
			var instance = new SUserViewPort();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance. Any field absent from the buffer keeps the value the instance
		/// already had.
		/// </summary>
		public static SUserViewPort Deserialize(byte[] buffer, SUserViewPort instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte returns -1. A record read this way must therefore be the last thing
		/// in the stream.
		/// </summary>
		public static SUserViewPort Deserialize(System.IO.Stream stream, SUserViewPort instance)
		{
			var reader = new System.IO.BinaryReader(stream);
			while (true)
			{
				// Each case value is a complete single-byte protobuf key, (field << 3) | wire
				// type. For example, 26 = 3*8 + 2 is field 3 with a length-delimited payload, and
				// 40 = 5*8 + 0 is field 5 as a varint.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.isWholePage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					case 26:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.uvPos);
						break;
					case 34:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.uvSize);
						break;
					case 40:
						instance.isUsingPresetScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					case 48:
						instance.presetScale = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					// Key 57 = 7*8 + 1 is wire type 1, a fixed 64-bit value.
					// BinaryReader.ReadDouble reads these 8 bytes little-endian, which matches
					// protobuf's encoding of a double.
					case 57:
						instance.customScalePageValue = reader.ReadDouble();
						break;
					case 64:
						instance.customScalePageUnits = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 73:
						instance.customScaleSceneValue = reader.ReadDouble();
						break;
					case 80:
						instance.customScaleSceneUnits = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					default:
						// Any byte not matched above is decoded as a possibly multi-byte key. Its
						// field's payload is then skipped by wire type, so unknown fields are
						// ignored.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// No valid key can have field number 0, so a zero field means the reader
						// has lost its place in the stream.
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			
		
			return instance;
		}

		public static SUserViewPort DeserializeLengthDelimited(System.IO.Stream stream, SUserViewPort instance)
		{
			var reader = new System.IO.BinaryReader(stream);

			// The prefix gives the body length, and adding Position turns it into an absolute end
			// offset. This needs a stream that reports Position.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Reaching exactly the limit ends the record. Going past it means the last field
				// ran over the declared length.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Here end of stream is an error, because the declared length promised more bytes.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.isWholePage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					case 26:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.uvPos);
						break;
					case 34:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.uvSize);
						break;
					case 40:
						instance.isUsingPresetScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					case 48:
						instance.presetScale = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 57:
						instance.customScalePageValue = reader.ReadDouble();
						break;
					case 64:
						instance.customScalePageUnits = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 73:
						instance.customScaleSceneValue = reader.ReadDouble();
						break;
					case 80:
						instance.customScaleSceneUnits = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			
		
			return instance;
		}

		public static SUserViewPort DeserializeLength(System.IO.Stream stream, int length, SUserViewPort instance)
		{
			var reader = new System.IO.BinaryReader(stream);

			// For example, length 5 at Position 100 gives a limit of 105. No length prefix is
			// read; the caller supplies the byte count.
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
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 16:
						instance.isWholePage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					case 26:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.uvPos);
						break;
					case 34:
						Vector2Serializer.DeserializeLengthDelimited(stream, ref instance.uvSize);
						break;
					case 40:
						instance.isUsingPresetScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					case 48:
						instance.presetScale = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 57:
						instance.customScalePageValue = reader.ReadDouble();
						break;
					case 64:
						instance.customScalePageUnits = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 73:
						instance.customScaleSceneValue = reader.ReadDouble();
						break;
					case 80:
						instance.customScaleSceneUnits = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			
		
			return instance;
		}
		
		/// <summary>
		/// Writes no outer length prefix. Readers using the length-delimited form need one added by
		/// the caller.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SUserViewPort instance)
		{
			var writer = new System.IO.BinaryWriter(stream);
			// A null name is left out entirely. It then reads back as null, or as the instance's
			// earlier value when merging into an existing instance.
			if (instance.name != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
			}
			
			// Non-string fields are always written, even when they hold default values.
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.isWholePage);
			
			stream.WriteByte(26);
			// The Vector2 is first serialized into a scratch stream so that its byte length is
			// known before the length prefix is written.
			using (var msField1 = new System.IO.MemoryStream())
			{
				Vector2Serializer.Serialize(msField1, instance.uvPos);
				
				// GetBuffer returns the stream's internal array, which can be longer than the
				// data. For that reason, only Length bytes are copied.
				var field1 = msField1.GetBuffer();
				var field1Length = (uint)msField1.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, field1Length);
				stream.Write(field1, 0, (int)field1Length);
			}
			
			stream.WriteByte(34);
			using (var msField1 = new System.IO.MemoryStream())
			{
				Vector2Serializer.Serialize(msField1, instance.uvSize);
				
				var field1 = msField1.GetBuffer();
				var field1Length = (uint)msField1.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, field1Length);
				stream.Write(field1, 0, (int)field1Length);
			}
			
			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.isUsingPresetScale);
			
			// Casting a negative int to ulong sign-extends it. For example, -1 becomes
			// 0xFFFFFFFFFFFFFFFF and is written as a 10-byte varint. The (int) cast in the reader
			// restores -1.
			stream.WriteByte(48);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.presetScale);
			
			// BinaryWriter writes the 8 bytes little-endian, which matches the fixed-width read of
			// key 57.
			stream.WriteByte(57);
			writer.Write(instance.customScalePageValue);
			
			stream.WriteByte(64);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.customScalePageUnits);
			
			stream.WriteByte(73);
			writer.Write(instance.customScaleSceneValue);
			
			stream.WriteByte(80);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.customScaleSceneUnits);
			
		}

		/// <summary>
		/// Uses ToArray instead of GetBuffer, so the result holds exactly the written bytes.
		/// </summary>
		public static byte[] SerializeToBytes(SUserViewPort instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
