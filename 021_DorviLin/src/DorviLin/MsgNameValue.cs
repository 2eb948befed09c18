/*
 * Carries a name and value string pair to and from protocol buffer bytes, with name as field 1
 * (key 10) and value as field 2 (key 18), both length-delimited. Reading runs either to the end of
 * the stream, to a given byte count, or to a count first read as a varint prefix. Each reading
 * path fills a fresh or supplied instance by assignment. Serialize writes only the strings that
 * are not null, in field order.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	public class MsgNameValue
	{
		public string name { get; set; }
		public string value { get; set; }

		public static MsgNameValue Deserialize(Stream stream)
		{
			var instance = new MsgNameValue();
			Deserialize(stream, instance);
			return instance;
		}

		public static MsgNameValue DeserializeLengthDelimited(Stream stream)
		{
			MsgNameValue instance = new MsgNameValue();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgNameValue DeserializeLength(Stream stream, int length)
		{
			MsgNameValue instance = new MsgNameValue();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MsgNameValue Deserialize(byte[] buffer)
		{
			var instance = new MsgNameValue();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into the supplied instance: a name or value missing from the buffer keeps
		/// whatever the instance already held.
		/// </summary>
		public static MsgNameValue Deserialize(byte[] buffer, MsgNameValue instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgNameValue Deserialize(Stream stream, MsgNameValue instance)
		{
			while (true)
			{
				// End of stream at a key position ends the message, so an empty stream returns the
				// instance unchanged.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				
				// 10 is 1 << 3 | 2 and 18 is 2 << 3 | 2, both length-delimited strings.
				switch (keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.value = ProtocolParser.ReadString(stream);
						continue;
					
					default:
						// Unknown keys, single-byte or longer, are decoded and their payload is
						// skipped by wire type, so extra fields do not break reading.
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
		
		public static MsgNameValue DeserializeLengthDelimited(Stream stream, MsgNameValue instance)
		{
			// Reading the prefix first lets a caller take one pair out of a stream that holds more
			// data after it; the cast to int turns prefixes above int.MaxValue negative.
			long length = ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}

		public static MsgNameValue DeserializeLength(Stream stream, int length, MsgNameValue instance)
		{
			// Example: at position 50 with length 12, reading ends at 62. Ending past 62 throws,
			// and a length of 0 reads nothing.
			long limit = stream.Position + length;
			while (true)
			{
			    if (stream.Position >= limit)
			    {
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
			    // Inside a bounded message, the stream ending early is an error and not a normal
			    // stop.
			    if (keyByte == -1)
			        throw new EndOfStreamException();

			    switch (keyByte)
				{
				    case 10:
						instance.name = ProtocolParser.ReadString(stream);
							continue;
					case 18:
						instance.value = ProtocolParser.ReadString(stream);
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
		
		public static void Serialize(Stream stream, MsgNameValue instance)
		{
		    // A null string is omitted and reads back as null; an empty string is written with a
		    // zero length.
		    if (instance.name != null)
		    {
    			stream.WriteByte(0xa);
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
		    }

		    if (instance.value != null)
		    {
    			stream.WriteByte(0x12);
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.value));
		    }
		}


		/// <summary>
		/// Produces bytes with no length prefix, matching Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(MsgNameValue instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
