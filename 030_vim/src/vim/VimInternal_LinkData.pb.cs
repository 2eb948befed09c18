/*
 * Reads and writes LinkData in protocol-buffer form: two varint numbers (fields 1 and 4), two
 * UTF-8 strings (fields 2 and 3) and a raw byte block (field 5). The three Deserialize bodies
 * share one key switch and differ only in how they find the end of the message. The overloads
 * without an instance parameter create one and delegate. LinkState calls the length-delimited
 * reader with an existing instance to merge into it.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.Text;

namespace vim
{
	public class LinkData
	{
		public static LinkData Deserialize(System.IO.Stream stream)
		{
			LinkData instance = new LinkData();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static LinkData DeserializeLengthDelimited(System.IO.Stream stream)
		{
			LinkData instance = new LinkData();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static LinkData DeserializeLength(System.IO.Stream stream, int length)
		{
			LinkData instance = new LinkData();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static LinkData Deserialize(byte[] buffer)
		{
			LinkData instance = new LinkData();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkData Deserialize(byte[] buffer, LinkData instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Overwrites only the fields present in the input and leaves the rest as they were, so
		/// passing an existing instance merges the new data into it. Reading continues until the
		/// stream is exhausted.
		/// </summary>
		public static LinkData Deserialize(System.IO.Stream stream, LinkData instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Key bytes are (field << 3) | wire type: 8 and 32 are varint fields 1 and 4, and
				// 18, 26 and 42 are length-prefixed fields 2, 3 and 5.
				switch(keyByte)
				{
					case 8:
						instance.LastExported = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.LastExportedBy = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.EvvirelVersion = ProtocolParser.ReadString(stream);
						continue;
					case 32:
						instance.ModelModifiedDate = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						// ModelState is taken as raw bytes with no text decoding, unlike fields 2
						// and 3.
						instance.ModelState = ProtocolParser.ReadBytes(stream);
						continue;
					default:
					    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// The varint length prefix bounds the read at Position plus length. This lets a LinkData
		/// nested inside a LinkState stop at its own end instead of consuming the parent's
		/// following fields.
		/// </summary>
		public static LinkData DeserializeLengthDelimited(System.IO.Stream stream, LinkData instance)
		{
			long length = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position == limit)
					break;
				
				if(stream.Position > limit)
					throw new System.InvalidOperationException("Read past max limit");
				//Read the next field header
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte){
					case 8:
						instance.LastExported = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.LastExportedBy = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.EvvirelVersion = ProtocolParser.ReadString(stream);
						continue;
					case 32:
						instance.ModelModifiedDate = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.ModelState = ProtocolParser.ReadBytes(stream);
						continue;
					default:
					    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Uses the same bounded loop, but the caller supplies the byte count instead of it being
		/// read from the stream.
		/// </summary>
		public static LinkData DeserializeLength(System.IO.Stream stream, int length, LinkData instance)
		{
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position == limit)
					break;
				
				if(stream.Position > limit)
					throw new System.InvalidOperationException("Read past max limit");
				//Read the next field header
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte){
					case 8:
						instance.LastExported = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.LastExportedBy = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.EvvirelVersion = ProtocolParser.ReadString(stream);
						continue;
					case 32:
						instance.ModelModifiedDate = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.ModelState = ProtocolParser.ReadBytes(stream);
						continue;
					default:
					    Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}
		
		
		/// <summary>
		/// LastExported and ModelModifiedDate are always written, zero included. The strings and
		/// ModelState are omitted when null, so null and empty values read back differently: null
		/// stays null and empty becomes empty.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, LinkData instance)
		{
			stream.WriteByte(8);
			// Casting a negative long to ulong keeps its bits, so the value is written as a
			// ten-byte varint and restored by the matching cast when read.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.LastExported);
			if(instance.LastExportedBy != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.LastExportedBy));
			}
			if(instance.EvvirelVersion != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.EvvirelVersion));
			}
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.ModelModifiedDate);
			if(instance.ModelState != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, instance.ModelState);
			}
		}
		public static byte[] SerializeToBytes(LinkData instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
        public long LastExported { get; set; }

        public string LastExportedBy { get; set; }

        public string EvvirelVersion { get; set; }

        public long ModelModifiedDate { get; set; }

        public byte[] ModelState { get; set; }
	}
	
}
#pragma warning restore 0612, 1591
