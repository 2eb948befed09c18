/*
 * Reads and writes a MsgOnline record in protocol buffer wire format, made of 17 fields numbered 1
 * to 17. Field 2, proxy_setting, is a nested MsgProxySetting message. The Deserialize overloads
 * create or take an instance and pass it to one of three readers that share the same field
 * handling and differ only in their stopping rule: end of stream, a varint length prefix, or a
 * length the caller gives. Fields 1 to 15 have one-byte keys and are matched on the first byte.
 * Fields 16 and 17 have two-byte keys and are matched only after ProtocolParser.ReadKey decodes
 * the whole key. Serialize writes fields in ascending number order; int and bool fields are always
 * written, while string and message fields are written only when non-null.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    public class MsgOnline
    {
		/// <summary>
		/// Field 1, varint. Negative values survive the round trip: (ulong)-1 is written as a
		/// ten-byte varint, and casting back to int on read gives -1 again.
		/// </summary>
		public int connected { get; set; }
		/// <summary>
		/// Field 2, a nested length-prefixed message. Null means the field is left out on write.
		/// </summary>
		public MsgProxySetting proxy_setting { get; set; }
		public string ticket { get; set; }
		public bool doesErrorHappenLogout { get; set; }
		public string email { get; set; }
		public string region { get; set; }
		public string avatar { get; set; }
		public string caps { get; set; }
		public string pwd { get; set; }
		public bool remember_me { get; set; }
		public int res { get; set; }
		public string res_info { get; set; }
		public string key { get; set; }
		public string code { get; set; }
		public string method { get; set; }
		/// <summary>
		/// Field 16. Its key takes two bytes on the wire (0x82 0x01), so it is matched after
		/// ReadKey rather than in the one-byte switch.
		/// </summary>
		public string source { get; set; }
		/// <summary>
		/// Field 17, also with a two-byte key (0x88 0x01).
		/// </summary>
		public bool ticket_temporary { get; set; }

        public static MsgOnline Deserialize(Stream stream)
        {
            var instance = new MsgOnline();
            Deserialize(stream, instance);
            return instance;
        }
		
        /// <summary>
        /// Expects a varint byte count in front of the message. Serialize does not write such a
        /// prefix itself.
        /// </summary>
        public static MsgOnline DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MsgOnline();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgOnline DeserializeLength(Stream stream, int length)
        {
            var instance = new MsgOnline();
            DeserializeLength(stream, length, instance);
            return instance;
        }
		
        public static MsgOnline Deserialize(byte[] buffer)
        {
            var instance = new MsgOnline();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance, so fields absent from buffer keep their earlier values.
        /// </summary>
        public static MsgOnline Deserialize(byte[] buffer, MsgOnline instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgOnline Deserialize(Stream stream, MsgOnline instance)
        {
            while (true)
            {
                // Reads until ReadByte returns -1, so the rest of the stream is taken as one
                // message. Fields that do not appear keep whatever value the instance already had.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                    
                switch (keyByte)
                {
                    
                    // Each case label is a whole one-byte key: the field number shifted left by 3,
                    // ORed with the wire type. For example, 8 is field 1 as a varint, and 18 is
                    // field 2 as length-delimited, (2 << 3) | 2.
                    case 8:
                        instance.connected = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        // A repeated field 2 merges into the existing MsgProxySetting instead of
                        // replacing it. Either way, the nested reader uses its own length prefix
                        // to stop, leaving the stream at the parent's next key.
                        if (instance.proxy_setting == null)
                            instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                        else
                            MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
                        continue;
                    case 26:
                        instance.ticket = ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.doesErrorHappenLogout = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.email = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.region = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.avatar = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.caps = ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.pwd = ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.remember_me = ProtocolParser.ReadBool(stream);
                        continue;
                    case 88:
                        instance.res = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.res_info = ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.key = ProtocolParser.ReadString(stream);
                        continue;
                    case 114:
                        instance.code = ProtocolParser.ReadString(stream);
                        continue;
                    case 122:
                        instance.method = ProtocolParser.ReadString(stream);
                        continue;
                }
                
                
                // Reached for any key not matched above, including every key of 128 or more, whose
                // first byte alone cannot name the field. ReadKey reads the rest of the varint.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0:
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    // Field 16 is stored as source only when its wire type is length-delimited.
                    case 16:
                        if(key.WireType == Wire.LengthDelimited){
                            instance.source = ProtocolParser.ReadString(stream);
                            continue;
                        }
                        continue;
                    // Field 17 is stored as ticket_temporary only when its wire type is varint.
                    case 17:
                        if(key.WireType == Wire.Varint){
                            instance.ticket_temporary = ProtocolParser.ReadBool(stream);
                            continue;
                        }
                        continue;
                }
                    
                // Any other field number is unknown here, and its value is skipped according to
                // its wire type.
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static MsgOnline DeserializeLengthDelimited(Stream stream, MsgOnline instance)
        {
            // Turns the varint length prefix into an absolute end position. For example, a prefix
            // byte of 40 read at position 0 leaves the stream at 1 and sets limit to 41. The
            // stream must report Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on limit ends the message. Going past it means a field crossed
                // the declared boundary.
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                // If the stream ends before limit, the message was cut short, and the reader
                // throws instead of returning a partial instance.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    
                    case 8:
                        instance.connected = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.proxy_setting == null)
                            instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                        else
                            MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
                        continue;
                    case 26:
                        instance.ticket = ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.doesErrorHappenLogout = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.email = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.region = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.avatar = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.caps = ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.pwd = ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.remember_me = ProtocolParser.ReadBool(stream);
                        continue;
                    case 88:
                        instance.res = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.res_info = ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.key = ProtocolParser.ReadString(stream);
                        continue;
                    case 114:
                        instance.code = ProtocolParser.ReadString(stream);
                        continue;
                    case 122:
                        instance.method = ProtocolParser.ReadString(stream);
                        continue;
                }
                
                
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0:
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    case 16:
                        if(key.WireType == Wire.LengthDelimited){
                            instance.source = ProtocolParser.ReadString(stream);
                            continue;
                        }
                        continue;
                    case 17:
                        if(key.WireType == Wire.Varint){
                            instance.ticket_temporary = ProtocolParser.ReadBool(stream);
                            continue;
                        }
                        continue;
                }
                    
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static MsgOnline DeserializeLength(Stream stream, int length, MsgOnline instance)
        {
            // The caller supplies the byte count, so no prefix is read. Field handling is the same
            // as in the other two readers.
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
                        instance.connected = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        if (instance.proxy_setting == null)
                            instance.proxy_setting = MsgProxySetting.DeserializeLengthDelimited(stream);
                        else
                            MsgProxySetting.DeserializeLengthDelimited(stream, instance.proxy_setting);
                        continue;
                    case 26:
                        instance.ticket = ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.doesErrorHappenLogout = ProtocolParser.ReadBool(stream);
                        continue;
                    case 42:
                        instance.email = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.region = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.avatar = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.caps = ProtocolParser.ReadString(stream);
                        continue;
                    case 74:
                        instance.pwd = ProtocolParser.ReadString(stream);
                        continue;
                    case 80:
                        instance.remember_me = ProtocolParser.ReadBool(stream);
                        continue;
                    case 88:
                        instance.res = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 98:
                        instance.res_info = ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        instance.key = ProtocolParser.ReadString(stream);
                        continue;
                    case 114:
                        instance.code = ProtocolParser.ReadString(stream);
                        continue;
                    case 122:
                        instance.method = ProtocolParser.ReadString(stream);
                        continue;
                }
                
                
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0:
                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                    
                    case 16:
                        if(key.WireType == Wire.LengthDelimited){
                            instance.source = ProtocolParser.ReadString(stream);
                            continue;
                        }
                        continue;
                    case 17:
                        if(key.WireType == Wire.Varint){
                            instance.ticket_temporary = ProtocolParser.ReadBool(stream);
                            continue;
                        }
                        continue;
                }
                    
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
		
        public static void Serialize(Stream stream, MsgOnline instance)
        {
			// connected is written every time, even when it is 0.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.connected);

            if (instance.proxy_setting != null)
            {
                stream.WriteByte(18);
                
                // The nested message is first serialized into a scratch stream, because its length
                // prefix must come before its bytes and the length is not known until then.
                using (var ms = new MemoryStream())
                {
                    MsgProxySetting.Serialize(ms, instance.proxy_setting);
                    uint msLen = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, msLen);
                    // GetBuffer returns the underlying array, which can be longer than the data,
                    // so only msLen bytes are copied out.
                    stream.Write(ms.GetBuffer(), 0, (int)msLen);
                }
			}

            if (instance.ticket != null)
            {
                stream.WriteByte(26);
                // An empty ticket is still written, as key 26 with length 0. Only null is left
                // out, and a reader then leaves the field as it was.
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ticket));
			}
			// Booleans are written whether true or false, so decoding this output always sets
			// them.
			stream.WriteByte(32);
            ProtocolParser.WriteBool(stream, instance.doesErrorHappenLogout);

            if (instance.email != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.email));
			}

            if (instance.region != null)
            {
                stream.WriteByte(50);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.region));
			}

            if (instance.avatar != null)
            {
                stream.WriteByte(58);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.avatar));
			}

            if (instance.caps != null)
            {
                stream.WriteByte(66);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.caps));
			}

            if (instance.pwd != null)
            {
                stream.WriteByte(74);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.pwd));
			}
			stream.WriteByte(80);
            ProtocolParser.WriteBool(stream, instance.remember_me);
			stream.WriteByte(88);
			// As with connected, a negative res is sign-extended to a ten-byte varint and
			// truncates back to the same int on read.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.res);

            if (instance.res_info != null)
            {
                stream.WriteByte(98);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.res_info));
			}

            if (instance.key != null)
            {
                stream.WriteByte(106);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.key));
			}

            if (instance.code != null)
            {
                stream.WriteByte(114);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.code));
			}

            if (instance.method != null)
            {
                stream.WriteByte(122);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.method));
			}

            if (instance.source != null)
            {
                // 0x82 0x01 is the varint encoding of 130, which is (16 << 3) | 2: field 16,
                // length-delimited.
                stream.Write(new byte[]{0x82, 0x01}, 0, 2);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.source));
			}
			// 0x88 0x01 encodes 136, which is (17 << 3) | 0: field 17, varint. It is written every
			// time, like the other bool fields.
			stream.Write(new byte[]{0x88, 0x01}, 0, 2);
            ProtocolParser.WriteBool(stream, instance.ticket_temporary);
		}

        public static byte[] SerializeToBytes(MsgOnline instance)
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
