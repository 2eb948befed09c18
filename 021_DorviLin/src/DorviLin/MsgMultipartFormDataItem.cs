/*
 * Converts one multipart form item between an object holding three text fields, a byte array and a
 * file path string, and protocol buffer bytes. Every field is length-delimited (wire type 2) and
 * uses field numbers 1 to 5, so each key fits in one byte: field 1 is key 10 and field 5 is key
 * 42. The reading overloads differ only in where they stop: at the end of the stream, after a
 * given byte count, or after a count first read as a varint prefix. Each of them assigns into a
 * fresh or caller-supplied instance. SerializeToBytes runs Serialize over a MemoryStream.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	public class MsgMultipartFormDataItem
	{
		public string name { get; set; }
		public string filename { get; set; }
		public string content_type { get; set; }
		/// <summary>
		/// Carried as raw bytes, with no text encoding, unlike the four string fields.
		/// </summary>
		public byte[] content { get; set; }
		public string content_file_path { get; set; }

		public static MsgMultipartFormDataItem Deserialize(Stream stream)
		{
			var instance = new MsgMultipartFormDataItem();
			Deserialize(stream, instance);
			return instance;
		}

		public static MsgMultipartFormDataItem DeserializeLengthDelimited(Stream stream)
		{
			MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgMultipartFormDataItem DeserializeLength(Stream stream, int length)
		{
			MsgMultipartFormDataItem instance = new MsgMultipartFormDataItem();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MsgMultipartFormDataItem Deserialize(byte[] buffer)
		{
			var instance = new MsgMultipartFormDataItem();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the supplied instance, so fields missing from the buffer keep their earlier
		/// values, and a field that appears twice ends with the last value read.
		/// </summary>
		public static MsgMultipartFormDataItem Deserialize(byte[] buffer, MsgMultipartFormDataItem instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgMultipartFormDataItem Deserialize(Stream stream, MsgMultipartFormDataItem instance)
		{
			while (true)
			{
				// A -1 at a key position is the only normal way out, so the message must take up
				// the rest of the stream; an empty stream returns the instance unchanged.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				
				// A key byte is (field number << 3) | wire type, so 34 is 4 << 3 | 2, the content
				// bytes.
				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.filename = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.content_type = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.content = ProtocolParser.ReadBytes(stream);
						continue;
					case 42:
						instance.content_file_path = ProtocolParser.ReadString(stream);
						continue;
					
					default:
						// Any other key, including the multi-byte keys of field numbers above 15,
						// is decoded from the byte already read plus any varint bytes after it.
						// Its payload is then skipped according to its wire type, so unknown
						// fields are ignored rather than rejected.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        // Protocol buffers do not allow field number 0, so seeing it means the
                        // reader has lost its place in the data.
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		
		public static MsgMultipartFormDataItem DeserializeLengthDelimited(Stream stream, MsgMultipartFormDataItem instance)
		{
			// The prefix is a varint. A value above int.MaxValue turns negative in the cast, which
			// puts the limit behind the current position, so DeserializeLength throws on its first
			// check.
			long length = ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}

		public static MsgMultipartFormDataItem DeserializeLength(Stream stream, int length, MsgMultipartFormDataItem instance)
		{
			// The stream must report Position. The limit is absolute: starting at position 100
			// with length 20, reading stops at 120. A length of 0 returns at once without reading
			// anything.
			long limit = stream.Position + length;
			while (true)
			{
			    if (stream.Position >= limit)
			    {
			        // Landing exactly on the limit ends the message. Going past it means a field's
			        // payload crossed the boundary, and that is reported instead of quietly eating
			        // into whatever follows.
			        if (stream.Position == limit)
			        {
			            break;
			        }
			        else
			        {
			            throw new InvalidOperationException("Read past max limit");
			        }
			    }
			    
			    int keyByte = stream.ReadByte();
			    // Unlike the unbounded Deserialize, running out of bytes before the limit is an
			    // error here.
			    if (keyByte == -1)
			        throw new EndOfStreamException();

			    switch (keyByte)
				{
				    case 10:
						instance.name = ProtocolParser.ReadString(stream);
							continue;
					case 18:
						instance.filename = ProtocolParser.ReadString(stream);
							continue;
					case 26:
						instance.content_type = ProtocolParser.ReadString(stream);
							continue;
					case 34:
						instance.content = ProtocolParser.ReadBytes(stream);
							continue;
					case 42:
						instance.content_file_path = ProtocolParser.ReadString(stream);
							continue;
					
						default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		
		public static void Serialize(Stream stream, MsgMultipartFormDataItem instance)
		{
		    // Null fields are left out completely and read back as null. An empty string still
		    // writes its key and a zero length, so it reads back as empty.
		    if (instance.name != null)
		    {
    			// Serialize uses the same keys as the switch cases in the readers, so both must be
    			// changed together when fields change.
    			stream.WriteByte(0xa);
    			// Strings are written as UTF-8 behind a length prefix, which ReadString reverses
    			// when reading.
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
		    }

		    if (instance.filename != null)
		    {
    			stream.WriteByte(0x12);
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.filename));
		    }

		    if (instance.content_type != null)
		    {
    			stream.WriteByte(0x1a);
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.content_type));
		    }

		    if (instance.content != null)
		    {
    			stream.WriteByte(0x22);
    			ProtocolParser.WriteBytes(stream, instance.content);
		    }

		    if (instance.content_file_path != null)
		    {
    			stream.WriteByte(0x2a);
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.content_file_path));
		    }
		}


		public static byte[] SerializeToBytes(MsgMultipartFormDataItem instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// The result has no length prefix, so it is read back with Deserialize(byte[]) and
				// not with DeserializeLengthDelimited.
				return ms.ToArray();
			}
		}
	}
	
}
