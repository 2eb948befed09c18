/*
 * Reads and writes five small record types in the protobuf wire format, using the
 * SilentOrbit.ProtocolBuffers parser for keys, varints and strings. Every type has the same static
 * API. The convenience overloads create an instance, or wrap a byte array in a MemoryStream, and
 * then delegate to one of two loops. Deserialize(stream, instance) reads until the stream ends.
 * DeserializeLength stops at an absolute byte limit, and DeserializeLengthDelimited first reads
 * that limit as a varint prefix. SheetTiles nests SheetInfo records as length-prefixed elements,
 * and double fields go through BinaryReader and BinaryWriter as eight raw bytes.
 */
namespace vim {

/// <summary>
/// Holds field 1 image_path and field 2 src_tile_desc_path, both length-delimited strings, and
/// field 3 crc, an unsigned varint.
/// </summary>
public class SheetInfo
{ 
    public string image_path {get;set;}
    public string src_tile_desc_path {get;set;}
    /// <summary>
    /// Serialize writes crc every time, so a zero value still appears on the wire. On reading, an
    /// absent crc leaves whatever value the instance already held.
    /// </summary>
    public ulong crc {get;set;}

		/// <summary>
		/// Reads fields until the stream ends, so the stream must hold this message and nothing
		/// after it. A message embedded among other data needs DeserializeLengthDelimited or
		/// DeserializeLength instead.
		/// </summary>
		public static SheetInfo Deserialize(System.IO.Stream stream)
		{
			var instance = new SheetInfo();
			SheetInfo.Deserialize(stream, instance);
			return instance;
		}
		
			/// <summary>
			/// Expects a varint byte count in front of the message, which is the form
			/// SheetTiles.Serialize writes for each list element.
			/// </summary>
			public static SheetInfo DeserializeLengthDelimited(System.IO.Stream stream)
			{
				SheetInfo instance = new SheetInfo();
				SheetInfo.DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// The caller supplies the byte count. Parsing compares stream.Position against
			/// Position plus length, so the stream must report a position.
			/// </summary>
			public static SheetInfo DeserializeLength(System.IO.Stream stream, int length)
			{
				SheetInfo instance = new SheetInfo();
				SheetInfo.DeserializeLength(stream, length, instance);
				return instance;
			}
			
		public static SheetInfo Deserialize(byte[] buffer)
		{
			SheetInfo instance = new SheetInfo();
			using (var ms = new System.IO.MemoryStream(buffer))
				SheetInfo.Deserialize(ms, instance);
			return instance;
		}
		
        /// <summary>
        /// Fills the given instance in place. Fields missing from the buffer keep their earlier
        /// values instead of being reset.
        /// </summary>
        public static SheetInfo Deserialize(byte[] buffer, SheetInfo instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                SheetInfo.Deserialize(ms, instance);
            return instance;
        }

		/// <summary>
		/// Each known key is matched as one raw byte, read as field number = byte &gt;&gt; 3 and
		/// wire type = byte &amp; 7. For example, 10 is field 1 with type 2 (length-delimited), 18
		/// is field 2 with type 2, and 24 is field 3 with type 0 (varint). An end of stream between
		/// fields is the normal way out of the loop.
		/// </summary>
		public static SheetInfo Deserialize(System.IO.Stream stream, SheetInfo instance)
		{
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
					
				switch (keyByte)
				{
					
					default:
						// Any first byte that is not a known key lands here, whether it belongs to
						// an unknown field or starts a multi-byte key. ReadKey finishes decoding
						// the varint key from the byte already consumed.
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// Field number 0 is not valid in protobuf, so a zero here means the reader
						// is misaligned or the data is corrupt.
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						// Skips the unknown field's value according to its wire type, which keeps
						// the stream aligned on the next key. The continue then restarts the loop.
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
						// ReadString reads a varint length and then decodes that many bytes as
						// UTF-8.
						instance.image_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 18:
						instance.src_tile_desc_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 24:
						instance.crc = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
				}
				
			}
			
			return instance;
		}
		
		
		public static SheetInfo DeserializeLengthDelimited(System.IO.Stream stream, SheetInfo instance)
		{
			// Reads the varint length prefix and casts it to int for DeserializeLength.
			long Length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)Length, instance);
		}

		public static SheetInfo DeserializeLength(System.IO.Stream stream, int length, SheetInfo instance)
		{
			// The limit is an absolute stream position. For example, with Position 5 and length 12
			// the limit is 17. The loop exits when a field ends exactly at 17 and throws if one
			// ends at 19.
			long limit = stream.Position + length;
			while (true)
			{
				// The position is checked before every key. A field that overruns the boundary is
				// therefore reported instead of silently consuming the bytes of whatever follows.
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				// Here an end of stream means the data is shorter than its declared length, so it
				// is an error rather than a normal finish.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
					
				switch (keyByte)
				{
					
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
					case 10:
						instance.image_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 18:
						instance.src_tile_desc_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 24:
						instance.crc = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
				}
				
			}
			
			return instance;
		}
	
		/// <summary>
		/// Writes fields in ascending field-number order. A null string is omitted, so it reads
		/// back as unset, while an empty string is written with length zero.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SheetInfo instance)
		{
			if(instance.image_path != null)
			{
				// Tag 10 marks field 1 as length-delimited, so WriteBytes must supply the length
				// prefix before the UTF-8 bytes.
				stream.WriteByte(10);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.image_path));
			}
			if(instance.src_tile_desc_path != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.src_tile_desc_path));
			}
			// Tag 24 marks field 3 as a varint. It is written unconditionally, unlike the two
			// strings above.
			stream.WriteByte(24);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.crc);
		}
		
		/// <summary>
		/// ToArray returns only the bytes actually written, not the MemoryStream's spare capacity.
		/// </summary>
		public static byte[] SerializeToBytes(SheetInfo instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				SheetInfo.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

}

/// <summary>
/// Field 1 is a repeated, length-delimited SheetInfo element, and field 2 branch_folder is a
/// string.
/// </summary>
public class SheetTiles
{ 
  
    public System.Collections.Generic.List<SheetInfo> list {get; set;} 
    public string branch_folder {get;set;}

		public static SheetTiles Deserialize(System.IO.Stream stream)
		{
			var instance = new SheetTiles();
			SheetTiles.Deserialize(stream, instance);
			return instance;
		}
		
			public static SheetTiles DeserializeLengthDelimited(System.IO.Stream stream)
			{
				SheetTiles instance = new SheetTiles();
				SheetTiles.DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static SheetTiles DeserializeLength(System.IO.Stream stream, int length)
			{
				SheetTiles instance = new SheetTiles();
				SheetTiles.DeserializeLength(stream, length, instance);
				return instance;
			}
			
		public static SheetTiles Deserialize(byte[] buffer)
		{
			SheetTiles instance = new SheetTiles();
			using (var ms = new System.IO.MemoryStream(buffer))
				SheetTiles.Deserialize(ms, instance);
			return instance;
		}
		
        public static SheetTiles Deserialize(byte[] buffer, SheetTiles instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                SheetTiles.Deserialize(ms, instance);
            return instance;
        }

		public static SheetTiles Deserialize(System.IO.Stream stream, SheetTiles instance)
		{
			// Creates the list when missing so that decoded elements can be appended. If a
			// caller-supplied instance already has items, the new ones go after them rather than
			// replacing them.
			if(instance.list == null)
				instance.list = new System.Collections.Generic.List<SheetInfo>();
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
					
				switch (keyByte)
				{
					case 10:
						// The nested DeserializeLengthDelimited stops at its element's own length
						// prefix, so the outer loop resumes at the next key of this message.
						instance.list.Add(SheetInfo.DeserializeLengthDelimited(stream));
						break;
					case 18:
						instance.branch_folder = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			
			return instance;
		}
		
		
		public static SheetTiles DeserializeLengthDelimited(System.IO.Stream stream, SheetTiles instance)
		{
			// The list is created before the prefix is read, so even a zero-length message yields
			// an empty, non-null list.
			if(instance.list == null)
				instance.list = new System.Collections.Generic.List<SheetInfo>();
			long Length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)Length, instance);
		}

		public static SheetTiles DeserializeLength(System.IO.Stream stream, int length, SheetTiles instance)
		{
			if(instance.list == null)
				instance.list = new System.Collections.Generic.List<SheetInfo>();
			// This outer limit covers all nested elements. Each nested SheetInfo has its own inner
			// limit, and that limit has to fall at or before this one.
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
					
				switch (keyByte)
				{
					case 10:
						instance.list.Add(SheetInfo.DeserializeLengthDelimited(stream));
						break;
					case 18:
						instance.branch_folder = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			
			return instance;
		}
	
		/// <summary>
		/// Each element gets tag 10 and its own length prefix, so list order survives a round trip.
		/// A null or empty list writes nothing for field 1.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SheetTiles instance)
		{
			if(instance.list != null)
			{
				foreach(var element in instance.list)
				{
					stream.WriteByte(10);
					// The element is written to a temporary stream first, because its length
					// prefix must come before it and is only known once it is written.
					using (var msElement = new System.IO.MemoryStream())
					{
						SheetInfo.Serialize(msElement, element);
						var length = (uint)msElement.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						// GetBuffer exposes the internal array, which can be longer than the data
						// written, so only length bytes are copied.
						stream.Write(msElement.GetBuffer(), 0, (int)length);
					}
				}
			}
			if(instance.branch_folder != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.branch_folder));
			}
		}
		
		public static byte[] SerializeToBytes(SheetTiles instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				SheetTiles.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

}

    /// <summary>
    /// Holds only two strings: Name in field 1 and Id in field 2. An instance with both set to null
    /// serializes to zero bytes and reads back with both still null.
    /// </summary>
    public class CutLevelData
    { 
        public string Name {get;set;}
        public string Id {get;set;}

		public static CutLevelData Deserialize(System.IO.Stream stream)
		{
			var instance = new CutLevelData();
			CutLevelData.Deserialize(stream, instance);
			return instance;
		}
		
			public static CutLevelData DeserializeLengthDelimited(System.IO.Stream stream)
			{
				CutLevelData instance = new CutLevelData();
				CutLevelData.DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static CutLevelData DeserializeLength(System.IO.Stream stream, int length)
			{
				CutLevelData instance = new CutLevelData();
				CutLevelData.DeserializeLength(stream, length, instance);
				return instance;
			}
			
		public static CutLevelData Deserialize(byte[] buffer)
		{
			CutLevelData instance = new CutLevelData();
			using (var ms = new System.IO.MemoryStream(buffer))
				CutLevelData.Deserialize(ms, instance);
			return instance;
		}
		
        public static CutLevelData Deserialize(byte[] buffer, CutLevelData instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                CutLevelData.Deserialize(ms, instance);
            return instance;
        }

		public static CutLevelData Deserialize(System.IO.Stream stream, CutLevelData instance)
		{
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
					
				// Keys 10 and 18 are the length-delimited fields 1 and 2. Every other byte goes
				// through the generic key-skipping path.
				switch (keyByte)
				{
					case 10:
						instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 18:
						instance.Id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			
			return instance;
		}
		
		
		public static CutLevelData DeserializeLengthDelimited(System.IO.Stream stream, CutLevelData instance)
		{
			long Length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)Length, instance);
		}

		public static CutLevelData DeserializeLength(System.IO.Stream stream, int length, CutLevelData instance)
		{
			// Uses the same absolute-limit scheme as SheetInfo.DeserializeLength.
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
					
				switch (keyByte)
				{
					case 10:
						instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 18:
						instance.Id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			
			return instance;
		}
	
		public static void Serialize(System.IO.Stream stream, CutLevelData instance)
		{
			if(instance.Name != null)
			{
				stream.WriteByte(10);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Name));
			}
			if(instance.Id != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Id));
			}
		}
		
		public static byte[] SerializeToBytes(CutLevelData instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				CutLevelData.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

    }

    /// <summary>
    /// Name is field 1 and Id is field 2, both strings. CutOffset is field 3, a fixed 64-bit value
    /// with wire type 1, and isUnlimited is field 4, a varint.
    /// </summary>
    public class LevelData
    { 
        public string Name {get;set;}
        public string Id {get;set;}
        public double CutOffset {get;set;}
        public bool isUnlimited {get;set;}

		public static LevelData Deserialize(System.IO.Stream stream)
		{
			var instance = new LevelData();
			LevelData.Deserialize(stream, instance);
			return instance;
		}
		
			public static LevelData DeserializeLengthDelimited(System.IO.Stream stream)
			{
				LevelData instance = new LevelData();
				LevelData.DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static LevelData DeserializeLength(System.IO.Stream stream, int length)
			{
				LevelData instance = new LevelData();
				LevelData.DeserializeLength(stream, length, instance);
				return instance;
			}
			
		public static LevelData Deserialize(byte[] buffer)
		{
			LevelData instance = new LevelData();
			using (var ms = new System.IO.MemoryStream(buffer))
				LevelData.Deserialize(ms, instance);
			return instance;
		}
		
        public static LevelData Deserialize(byte[] buffer, LevelData instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                LevelData.Deserialize(ms, instance);
            return instance;
        }

		public static LevelData Deserialize(System.IO.Stream stream, LevelData instance)
		{
	        // The BinaryReader is used only for ReadDouble, which reads eight little-endian bytes.
	        // That matches the protobuf layout of a double under wire type 1.
	        System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
					
				switch (keyByte)
				{
					case 10:
						instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 18:
						instance.Id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					// Key 25 is field 3 with wire type 1, so exactly eight value bytes follow the
					// key.
					case 25:
						instance.CutOffset = br.ReadDouble();
						break;
					// Key 32 is field 4 with wire type 0. ReadBool decodes the varint that follows
					// as a boolean.
					case 32:
						instance.isUnlimited = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			
			return instance;
		}
		
		
		public static LevelData DeserializeLengthDelimited(System.IO.Stream stream, LevelData instance)
		{
			long Length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)Length, instance);
		}

		public static LevelData DeserializeLength(System.IO.Stream stream, int length, LevelData instance)
		{
	        // Reads doubles the same way as Deserialize(stream, instance), while the limit check
	        // still guards every key.
	        System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
					
				switch (keyByte)
				{
					case 10:
						instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 18:
						instance.Id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 25:
						instance.CutOffset = br.ReadDouble();
						break;
					case 32:
						instance.isUnlimited = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			
			return instance;
		}
	
		public static void Serialize(System.IO.Stream stream, LevelData instance)
		{
            // BinaryWriter.Write(double) puts eight little-endian bytes on the same stream,
            // directly after the tag byte written just before it.
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
			if(instance.Name != null)
			{
				stream.WriteByte(10);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Name));
			}
			if(instance.Id != null)
			{
				stream.WriteByte(18);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Id));
			}
			// CutOffset and isUnlimited are always written, even at 0.0 and false, while Name and
			// Id appear only when non-null.
			stream.WriteByte(25);
			bw.Write(instance.CutOffset);
			stream.WriteByte(32);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.isUnlimited);
		}
		
		public static byte[] SerializeToBytes(LevelData instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				LevelData.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

    }

    /// <summary>
    /// Enabled is field 1 with key 8 (varint), and Offset is field 2 with key 17 (fixed 64-bit).
    /// </summary>
    public class FarClipping
    { 
        public bool Enabled {get;set;}
        public double Offset {get;set;}

		public static FarClipping Deserialize(System.IO.Stream stream)
		{
			var instance = new FarClipping();
			FarClipping.Deserialize(stream, instance);
			return instance;
		}
		
			public static FarClipping DeserializeLengthDelimited(System.IO.Stream stream)
			{
				FarClipping instance = new FarClipping();
				FarClipping.DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			public static FarClipping DeserializeLength(System.IO.Stream stream, int length)
			{
				FarClipping instance = new FarClipping();
				FarClipping.DeserializeLength(stream, length, instance);
				return instance;
			}
			
		public static FarClipping Deserialize(byte[] buffer)
		{
			FarClipping instance = new FarClipping();
			using (var ms = new System.IO.MemoryStream(buffer))
				FarClipping.Deserialize(ms, instance);
			return instance;
		}
		
        public static FarClipping Deserialize(byte[] buffer, FarClipping instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                FarClipping.Deserialize(ms, instance);
            return instance;
        }

		public static FarClipping Deserialize(System.IO.Stream stream, FarClipping instance)
		{
	        System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			while (true)
			{
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
					
				switch (keyByte)
				{
					// Key 8 is field 1 with wire type 0.
					case 8:
						instance.Enabled = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					// Key 17 is field 2 with wire type 1, so the BinaryReader consumes eight bytes
					// here.
					case 17:
						instance.Offset = br.ReadDouble();
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			
			return instance;
		}
		
		
		public static FarClipping DeserializeLengthDelimited(System.IO.Stream stream, FarClipping instance)
		{
			long Length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)Length, instance);
		}

		public static FarClipping DeserializeLength(System.IO.Stream stream, int length, FarClipping instance)
		{
	        System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
					
				switch (keyByte)
				{
					case 8:
						instance.Enabled = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						break;
					case 17:
						instance.Offset = br.ReadDouble();
						break;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
				
			}
			
			return instance;
		}
	
		/// <summary>
		/// Both fields are always written, which makes the message a fixed 11 bytes. That is tag 8,
		/// one varint byte for the bool, tag 17, and eight bytes for the double.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, FarClipping instance)
		{
            System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
			stream.WriteByte(8);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.Enabled);
			stream.WriteByte(17);
			bw.Write(instance.Offset);
		}
		
		/// <summary>
		/// Given the fixed layout above, the array returned is always 11 bytes long.
		/// </summary>
		public static byte[] SerializeToBytes(FarClipping instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				FarClipping.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

    }
}
