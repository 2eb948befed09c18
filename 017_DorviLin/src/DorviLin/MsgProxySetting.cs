/*
 * Reads and writes proxy settings in protocol buffer wire format as six fields: IsOn (1), host
 * (2), port (3), BypassOnLocal (4), Password (5) and UserName (6). MsgOnline embeds it as field 2,
 * writing it behind a length prefix and reading it back with DeserializeLengthDelimited. Each
 * Deserialize overload goes through one of three readers, which stop at the end of the stream, at
 * a varint length prefix, or at a length the caller gives. Fields missing from the input leave the
 * instance unchanged. Serialize always writes the bool and int fields, and writes the strings only
 * when non-null.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    public class MsgProxySetting
    {
		public bool IsOn { get; set; }
		public string host { get; set; }
		/// <summary>
		/// Field 3, varint. It is written through a (ulong) cast and read back with (int), so any
		/// int value survives the round trip. For example, 8080 becomes the two bytes 0x90 0x3F.
		/// </summary>
		public int port { get; set; }
		public bool BypassOnLocal { get; set; }
		public string Password { get; set; }
		public string UserName { get; set; }

        public static MsgProxySetting Deserialize(Stream stream)
        {
            var instance = new MsgProxySetting();
            Deserialize(stream, instance);
            return instance;
        }
		
        public static MsgProxySetting DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MsgProxySetting();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgProxySetting DeserializeLength(Stream stream, int length)
        {
            var instance = new MsgProxySetting();
            DeserializeLength(stream, length, instance);
            return instance;
        }
		
        public static MsgProxySetting Deserialize(byte[] buffer)
        {
            var instance = new MsgProxySetting();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance, so fields absent from buffer keep their earlier values.
        /// </summary>
        public static MsgProxySetting Deserialize(byte[] buffer, MsgProxySetting instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgProxySetting Deserialize(Stream stream, MsgProxySetting instance)
        {
            while (true)
            {
                // Treats the rest of the stream as this message. A copy nested inside MsgOnline
                // must go through the length-delimited reader instead, or it would swallow the
                // parent's remaining fields.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                    
                switch (keyByte)
                {
                    
                    // Keys 8, 18, 24, 32, 42 and 50 are (n << 3) | wire type for fields 1 to 6.
                    // The strings use wire type 2 and the other fields use varint.
                    case 8:
                        instance.IsOn = ProtocolParser.ReadBool(stream);
                        continue;
                    case 18:
                        instance.host = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.port = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.BypassOnLocal = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.Password = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.UserName = ProtocolParser.ReadString(stream);
                        continue;
                }
                
                
                // All six known keys fit in one byte, so anything reaching ReadKey is an unknown
                // field. Field 0 is rejected, and any other field is skipped according to its wire
                // type.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static MsgProxySetting DeserializeLengthDelimited(Stream stream, MsgProxySetting instance)
        {
            // Reads the byte count that MsgOnline.Serialize writes before a nested proxy setting
            // and turns it into an end position. For example, a count of 12 read at position 30
            // leaves the stream at 31 and sets limit to 43.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly at limit hands control back to the caller with the stream at
                // the parent's next key. Overshooting throws.
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                // Running out of bytes inside the declared length throws EndOfStreamException.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    
                    case 8:
                        instance.IsOn = ProtocolParser.ReadBool(stream);
                        continue;
                    case 18:
                        instance.host = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.port = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.BypassOnLocal = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.Password = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.UserName = ProtocolParser.ReadString(stream);
                        continue;
                }
                
                
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static MsgProxySetting DeserializeLength(Stream stream, int length, MsgProxySetting instance)
        {
            // No prefix is read; the caller supplies the byte count directly.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    
                    case 8:
                        instance.IsOn = ProtocolParser.ReadBool(stream);
                        continue;
                    case 18:
                        instance.host = ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.port = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.BypassOnLocal = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.Password = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.UserName = ProtocolParser.ReadString(stream);
                        continue;
                }
                
                
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
		
        public static void Serialize(Stream stream, MsgProxySetting instance)
        {
			// IsOn, port and BypassOnLocal are written even when false or 0, so decoding this
			// output always sets them.
			stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.IsOn);

            // Null strings are left out, so the reader leaves those fields as they were. An empty
            // string is written with length 0.
            if (instance.host != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.host));
			}
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.port);
			stream.WriteByte(32);
            ProtocolParser.WriteBool(stream, instance.BypassOnLocal);

            if (instance.Password != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Password));
			}

			if (instance.UserName != null)
			{
				stream.WriteByte(50);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.UserName));
			}
		}

        public static byte[] SerializeToBytes(MsgProxySetting instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                // Returns only the written bytes with no length prefix, so the result matches
                // Deserialize(byte[]) rather than the length-delimited readers.
                return ms.ToArray();
            }
        }
    }
}
