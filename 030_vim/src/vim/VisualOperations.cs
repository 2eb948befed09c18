/*
 * Reads and writes the VisualOperations message in protocol buffer wire format: a varint
 * storage_format, a fixed 64-bit storage_hash, a byte blob and a file name. Three readers share
 * one field switch and differ only in where they stop. Serialize emits the two numeric fields on
 * every call and the other two only when set. IsEquals and a copying constructor let callers
 * compare and duplicate instances.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text;

namespace vim
{
    public partial class SMarker 
    {
		/// <summary>
        /// Message Visual Operations
		/// </summary>
		public partial class VisualOperations 
		{
			public static VisualOperations Deserialize(Stream stream, VisualOperations instance)
			{
				// The BinaryReader is used only for the fixed 64-bit hash, which protocol buffers
				// store as eight little-endian bytes, matching what ReadUInt64 reads.
				var br = new BinaryReader(stream);
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						// Key 8 is field 1 as a varint, and the 64-bit value is cast to int. Key
						// 17 is field 2 with wire type 1, a fixed eight bytes.
						case 8:
							instance.storage_format = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 17:
							instance.storage_hash = br.ReadUInt64();
							continue;
						case 26:
							instance.storage = ProtocolParser.ReadBytes(stream);
							continue;
						case 34:
							instance.file_name = ProtocolParser.ReadString(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			public static VisualOperations DeserializeLengthDelimited(Stream stream, VisualOperations instance)
			{
				var br = new BinaryReader(stream);
				// The length prefix plus the current position gives the absolute end offset.
				// Ending exactly there is normal; ending past it throws.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				 while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.storage_format = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 17:
							instance.storage_hash = br.ReadUInt64();
							continue;
						case 26:
							instance.storage = ProtocolParser.ReadBytes(stream);
							continue;
						case 34:
							instance.file_name = ProtocolParser.ReadString(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			public static VisualOperations DeserializeLength(Stream stream, int length, VisualOperations instance)
			{
				var br = new BinaryReader(stream);
				// Same bounded loop, with the end offset taken from the caller's length instead of
				// a prefix.
				long limit = stream.Position + length;
				 while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.storage_format = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 17:
							instance.storage_hash = br.ReadUInt64();
							continue;
						case 26:
							instance.storage = ProtocolParser.ReadBytes(stream);
							continue;
						case 34:
							instance.file_name = ProtocolParser.ReadString(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			
			public static void Serialize(Stream stream, VisualOperations instance)
			{
				var bw = new BinaryWriter(stream);
				// storage_format and storage_hash are written even when zero, so the output is
				// never empty. A negative format is cast to ulong and takes ten varint bytes; the
				// readers cast it back to int, so -1 round-trips as -1.
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.storage_format);
				stream.WriteByte(17);
				// Eight raw bytes from BinaryWriter, the fixed-size form the readers expect under
				// key 17.
				bw.Write(instance.storage_hash);
				if (instance.storage != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteBytes(stream, instance.storage);
				}
				if (instance.file_name != null)
				{
					stream.WriteByte(34);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name));
				}
			}
			
			public static byte[] SerializeToBytes(SMarker.VisualOperations instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();

				}
			}
			
			/// <summary>
			/// Two nulls are equal and one null is not. Otherwise only storage_hash decides, so
			/// instances with different file names or storage but the same hash count as equal.
			/// </summary>
			public static bool IsEquals(SMarker.VisualOperations s0, SMarker.VisualOperations s1)
        	{
            	if (s0 == null)
            	    return s1 == null;
            	else if (s1 == null)
            	    return s0 == null;

            	return s0.storage_hash == s1.storage_hash;
        	}
			
			/// <summary>
			/// Copies all four values from other, which must not be null.
			/// </summary>
			public VisualOperations(SMarker.VisualOperations other)
	        {
	            storage_format = other.storage_format;
	            storage_hash = other.storage_hash;
	            storage = other.storage;
	            file_name = other.file_name;
	        }
			public VisualOperations()
	        {
	        }
		}

    }
}
