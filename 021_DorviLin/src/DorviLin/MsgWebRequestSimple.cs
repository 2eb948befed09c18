/*
 * Maps a web request and its outcome to and from protocol buffer bytes: address, keep-alive flag,
 * timeout, user agent, content type, body bytes, returned bytes and an error message. Fields 1 to
 * 8 each use a one-byte key. Strings and byte arrays are length-delimited (wire type 2), while
 * KeepAlive (key 16) and Timeout (key 24) are varints (wire type 0). The three reading paths share
 * one key table and differ only in where they stop: at the end of the stream, at a byte count, or
 * at a varint length prefix. Serialize always writes the two value fields but skips null
 * references.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
	public class MsgWebRequestSimple
	{
		public string Url { get; set; }
		public bool KeepAlive { get; set; }
		/// <summary>
		/// Goes on the wire through a cast to ulong, so a negative value takes ten varint bytes but
		/// still reads back unchanged.
		/// </summary>
		public int Timeout { get; set; }
		public string UserAgent { get; set; }
		public string ContentType { get; set; }
		public byte[] ContentData { get; set; }
		public byte[] ResponceData { get; set; }
		public string ExceptionMessage { get; set; }

		public static MsgWebRequestSimple Deserialize(Stream stream)
		{
			var instance = new MsgWebRequestSimple();
			Deserialize(stream, instance);
			return instance;
		}

		public static MsgWebRequestSimple DeserializeLengthDelimited(Stream stream)
		{
			MsgWebRequestSimple instance = new MsgWebRequestSimple();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgWebRequestSimple DeserializeLength(Stream stream, int length)
		{
			MsgWebRequestSimple instance = new MsgWebRequestSimple();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MsgWebRequestSimple Deserialize(byte[] buffer)
		{
			var instance = new MsgWebRequestSimple();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgWebRequestSimple Deserialize(byte[] buffer, MsgWebRequestSimple instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgWebRequestSimple Deserialize(Stream stream, MsgWebRequestSimple instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				
				// 16 is 2 << 3 | 0, a varint, while 50 is 6 << 3 | 2, the length-delimited
				// ContentData.
				switch (keyByte)
				{
					case 10:
						instance.Url = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.KeepAlive = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						// Truncating the 64-bit varint gives back the int that Serialize widened:
						// -1 goes out as 0xFFFFFFFFFFFFFFFF and the cast returns -1. A value
						// outside the int range wraps around instead of failing.
						instance.Timeout = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.UserAgent = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.ContentType = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.ContentData = ProtocolParser.ReadBytes(stream);
						continue;
					case 58:
						instance.ResponceData = ProtocolParser.ReadBytes(stream);
						continue;
					case 66:
						instance.ExceptionMessage = ProtocolParser.ReadString(stream);
						continue;
					
					default:
						// Any other key, including multi-byte ones, has its payload skipped by
						// wire type, so unknown fields are ignored.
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
		
		public static MsgWebRequestSimple DeserializeLengthDelimited(Stream stream, MsgWebRequestSimple instance)
		{
			// The varint prefix bounds the message. A prefix above int.MaxValue becomes negative
			// after the cast and makes DeserializeLength throw at once.
			long length = ProtocolParser.ReadUInt32(stream);
			return DeserializeLength(stream, (int)length, instance);
		}

		public static MsgWebRequestSimple DeserializeLength(Stream stream, int length, MsgWebRequestSimple instance)
		{
			// Example: at position 200 with length 30, reading ends at 230. A field whose payload
			// runs past 230 causes the InvalidOperationException below.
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
			    // Running out of bytes before the limit is an error here, unlike in the unbounded
			    // reader.
			    if (keyByte == -1)
			        throw new EndOfStreamException();

			    switch (keyByte)
				{
				    case 10:
						instance.Url = ProtocolParser.ReadString(stream);
							continue;
					case 16:
						instance.KeepAlive = ProtocolParser.ReadBool(stream);
							continue;
					case 24:
						// Uses the same truncating cast as the unbounded reader, so negative
						// timeouts survive the round trip.
						instance.Timeout = (int)ProtocolParser.ReadUInt64(stream);
							continue;
					case 34:
						instance.UserAgent = ProtocolParser.ReadString(stream);
							continue;
					case 42:
						instance.ContentType = ProtocolParser.ReadString(stream);
							continue;
					case 50:
						instance.ContentData = ProtocolParser.ReadBytes(stream);
							continue;
					case 58:
						instance.ResponceData = ProtocolParser.ReadBytes(stream);
							continue;
					case 66:
						instance.ExceptionMessage = ProtocolParser.ReadString(stream);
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
		
		public static void Serialize(Stream stream, MsgWebRequestSimple instance)
		{
		    if (instance.Url != null)
		    {
    			stream.WriteByte(0xa);
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Url));
		    }

			// The value fields have no null to mark them as absent, so both are written on every
			// call, including false and 0. Even a new empty instance therefore serializes to four
			// bytes: two keys and two one-byte varints.
			stream.WriteByte(0x10);
			ProtocolParser.WriteBool(stream, instance.KeepAlive);
			stream.WriteByte(0x18);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Timeout);
			
		    if (instance.UserAgent != null)
		    {
    			stream.WriteByte(0x22);
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.UserAgent));
		    }

		    if (instance.ContentType != null)
		    {
    			stream.WriteByte(0x2a);
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ContentType));
		    }

		    // The request body and the returned bytes are written as-is, with no text encoding.
		    if (instance.ContentData != null)
		    {
    			stream.WriteByte(0x32);
    			ProtocolParser.WriteBytes(stream, instance.ContentData);
		    }

		    if (instance.ResponceData != null)
		    {
    			stream.WriteByte(0x3a);
    			ProtocolParser.WriteBytes(stream, instance.ResponceData);
		    }

		    // A null message is omitted and stays null when read back; an empty one is written and
		    // reads back as empty.
		    if (instance.ExceptionMessage != null)
		    {
    			stream.WriteByte(0x42);
    			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ExceptionMessage));
		    }
		}


		public static byte[] SerializeToBytes(MsgWebRequestSimple instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// The bytes have no length prefix, so they are read back with Deserialize(byte[])
				// and not with the length-delimited reader.
				return ms.ToArray();
			}
		}
	}
	
}
