/*
 * Reads and writes a three-flag permission record in Protocol Buffers wire format through the
 * SilentOrbit ProtocolParser helpers. Every overload reaches one of three loops: read to end of
 * stream, read a varint byte count first, or take the count as an argument. Since SPermission is a
 * struct, the loops fill it through ref, and the wrappers start from a zeroed value and return the
 * filled copy.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;


namespace vim
{
	[Serializable]
	public struct SPermission
	{
		
		public bool author { get; set; }
		
		public bool assigned { get; set; }
		
		public bool user { get; set; }
		
		
		public static SPermission Deserialize(Stream stream)
		{
SPermission instance = new SPermission();
			Deserialize(stream, ref instance);
			return instance;
		}
		
		public static SPermission DeserializeLengthDelimited(Stream stream)
		{
			SPermission instance = new SPermission();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		
		public static SPermission DeserializeLength(Stream stream, int length)
		{
			SPermission instance = new SPermission();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		
		public static SPermission Deserialize(byte[] buffer)
		{
			SPermission instance = new SPermission();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		/// <summary>
		/// Merges into the caller's value through ref and also returns it; flags absent from the
		/// buffer keep their old values.
		/// </summary>
		public static SPermission Deserialize(byte[] buffer, ref SPermission instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		/// <summary>
		/// Stops only when ReadByte returns -1, so the stream must hold exactly one record; a flag
		/// seen twice keeps its last value.
		/// </summary>
		public static SPermission Deserialize(Stream stream, ref SPermission instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				// Keys are (field << 3) | wire type, so 8, 16 and 24 are fields 1, 2 and 3 as
				// varints; e.g. 24 = 3 << 3 | 0.
				switch (keyByte)
				{
					
					
					
					case 8:
						
						instance.author = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 16:
						
						instance.assigned = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 24:
						
						instance.user = ProtocolParser.ReadBool(stream);
						break;
						
						
					default:
						// Other keys, multi-byte ones included, are decoded and their payload
						// skipped so unknown fields are passed over; field 0 is never valid.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		
		public static SPermission DeserializeLengthDelimited(Stream stream, ref SPermission instance)
		{
			// The prefix becomes an absolute end position, so the stream needs Position; e.g.
			// prefix 6 read with Position then at 10 ends at 16.
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					
					
					
					case 8:
						
						instance.author = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 16:
						
						instance.assigned = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 24:
						
						instance.user = ProtocolParser.ReadBool(stream);
						break;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			// Position past the end means the last field overran the counted bytes.
			if (stream.Position != length)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		public static SPermission DeserializeLength(Stream stream, int length, ref SPermission instance)
		{
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					
					
					
					case 8:
						
						instance.author = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 16:
						
						instance.assigned = ProtocolParser.ReadBool(stream);
						break;
						
						
					
					case 24:
						
						instance.user = ProtocolParser.ReadBool(stream);
						break;
						
						
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			
			return instance;
		}
		
		/// <summary>
		/// Writes all three flags even when false, with no length prefix, so nesting callers must
		/// add the count; reading into a fresh value restores each flag.
		/// </summary>
		public static void Serialize(Stream stream, SPermission instance)
		{
			
				
			
			stream.WriteByte(8);
			ProtocolParser.WriteBool(stream, instance.author);
				
			
				
			
			stream.WriteByte(16);
			ProtocolParser.WriteBool(stream, instance.assigned);
				
			
				
			
			stream.WriteByte(24);
			ProtocolParser.WriteBool(stream, instance.user);
			
		}
		
		public static byte[] SerializeToBytes(SPermission instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
