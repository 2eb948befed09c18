/*
 * Carries a flat record of strings, integers, booleans and a list of names, and converts it to and
 * from the protocol buffers wire format through ProtocolParser. Fields 1 to 15 have one-byte keys
 * and are matched directly on the first byte read; fields 16 to 24 need two-byte keys, so the
 * readers decode the key with ReadKey and match on its field number and wire type. The three
 * stream readers share that loop and differ only in how they find the end of the message. The
 * factory overloads create or reuse an instance and wrap byte arrays in a MemoryStream. Serialize
 * writes fields in ascending number order and leaves out null strings.
 */
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
    /// <summary>
    /// On a fresh instance, a string field absent from the input stays null and a number or flag
    /// stays zero or false.
    /// </summary>
    public class UpdaterArgs
    {

        /// <summary>
        /// Field 1, varint bool, key byte 8; always written.
        /// </summary>
        public bool update_only{ get; set; }

        /// <summary>
        /// Field 2, UTF-8 string, key byte 18 (2*8+2); written only when non-null.
        /// </summary>
        public string bucket{ get; set; }

        /// <summary>
        /// Field 3, string, key byte 26.
        /// </summary>
        public string folder{ get; set; }

        /// <summary>
        /// Field 4, string, key byte 34.
        /// </summary>
        public string shared_location_path{ get; set; }

        /// <summary>
        /// Field 5, varint, key byte 40 (5*8+0); always written.
        /// </summary>
        public int revision{ get; set; }

        /// <summary>
        /// Field 6, string, key byte 50.
        /// </summary>
        public string cr_name{ get; set; }

        /// <summary>
        /// Field 7, varint, key byte 56.
        /// </summary>
        public int cr_lic_id{ get; set; }

        /// <summary>
        /// Field 8, string, key byte 66.
        /// </summary>
        public string cr_lic_name{ get; set; }

        /// <summary>
        /// Field 9, varint, key byte 72.
        /// </summary>
        public int cr_lic_role{ get; set; }

        /// <summary>
        /// Field 10, string, key byte 82.
        /// </summary>
        public string cr_lic_region{ get; set; }

        /// <summary>
        /// Field 11, varint bool, key byte 88.
        /// </summary>
        public bool cr_lic_frozen{ get; set; }

        /// <summary>
        /// Field 12, varint bool, key byte 96.
        /// </summary>
        public bool cr_is_cloud{ get; set; }

        /// <summary>
        /// Field 13, string, key byte 106.
        /// </summary>
        public string cr_shared_location_path{ get; set; }

        /// <summary>
        /// Field 14, varint bool, key byte 112.
        /// </summary>
        public bool cr_is_full_scene{ get; set; }

        /// <summary>
        /// Field 15, varint, key byte 120; the highest field whose key fits in one byte, since 15*8
        /// = 120 is below 128.
        /// </summary>
        public int result{ get; set; }

        /// <summary>
        /// Field 16, string; its key 16*8+2 = 130 needs two varint bytes, written as 130, 1.
        /// </summary>
        public string result_info{ get; set; }

        /// <summary>
        /// Field 17, varint, two-byte key 136, 1.
        /// </summary>
        public int license_id{ get; set; }

        /// <summary>
        /// Field 18, varint, key 144, 1.
        /// </summary>
        public int license_role{ get; set; }

        /// <summary>
        /// Field 19, varint bool, key 152, 1.
        /// </summary>
        public bool check_permission{ get; set; }

        /// <summary>
        /// Field 20, string, key 162, 1.
        /// </summary>
        public string path{ get; set; }

        /// <summary>
        /// Field 21, repeated string, key 170, 1; each element gets its own key and length-prefixed
        /// bytes.
        /// </summary>
        public List<string> names{ get; set; }

        /// <summary>
        /// Field 22, varint bool, key 176, 1.
        /// </summary>
        public bool notArchive425{ get; set; }

        /// <summary>
        /// Field 23, varint bool, key 184, 1.
        /// </summary>
        public bool cr_lic_clashAutomation{ get; set; }

        /// <summary>
        /// Field 24, varint bool, key 192, 1; the last field Serialize writes.
        /// </summary>
        public bool cr_lic_allowClashBCFExport{ get; set; }

        /// <summary>
        /// Reads until end of stream, so the stream must contain only this message.
        /// </summary>
        public static UpdaterArgs Deserialize(Stream stream)
        {
            UpdaterArgs instance = new UpdaterArgs();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint byte count first, then exactly that many bytes of fields.
        /// </summary>
        public static UpdaterArgs DeserializeLengthDelimited(Stream stream)
        {
            UpdaterArgs instance = new UpdaterArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position, with no prefix.
        /// </summary>
        public static UpdaterArgs DeserializeLength(Stream stream, int length)
        {
            UpdaterArgs instance = new UpdaterArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole array is taken as one message.
        /// </summary>
        public static UpdaterArgs Deserialize(byte[] buffer)
        {
            UpdaterArgs instance = new UpdaterArgs();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reuses the caller's instance: fields absent from the input keep their previous values
        /// and names entries are appended to the existing list.
        /// </summary>
        public static UpdaterArgs Deserialize(byte[] buffer, UpdaterArgs instance)
        {
            using(var ms = new MemoryStream(buffer))            
                Deserialize(ms, instance);
            return instance;
        }

        public static UpdaterArgs Deserialize(Stream stream, UpdaterArgs instance)
        {
            // Only names is prepared; no other property is reset, so a reused instance keeps
            // values for fields the input lacks.
            if (instance.names == null) instance.names = new List<string>();
            while(true)
            {
                int keyByte = stream.ReadByte();
                // End of stream is the only normal exit, so any trailing bytes would be read as
                // more fields.
                if (keyByte == -1)
                    break;
                switch(keyByte)
                {
                    // Bytes 8 to 120 are the one-byte keys of fields 1 to 15, each with its wire
                    // type already inside the byte.
                    case 8: instance.update_only = ProtocolParser.ReadBool(stream); continue;
                    // Each occurrence overwrites the property, so if a field appears twice the
                    // later value wins.
                    case 18: instance.bucket = ProtocolParser.ReadString(stream); continue;
                    case 26: instance.folder = ProtocolParser.ReadString(stream); continue;
                    case 34: instance.shared_location_path = ProtocolParser.ReadString(stream); continue;
                    // Integers come in as unsigned 64-bit varints and are cast to int, the reverse
                    // of Serialize's cast to ulong.
                    case 40: instance.revision = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 50: instance.cr_name = ProtocolParser.ReadString(stream); continue;
                    case 56: instance.cr_lic_id = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 66: instance.cr_lic_name = ProtocolParser.ReadString(stream); continue;
                    case 72: instance.cr_lic_role = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 82: instance.cr_lic_region = ProtocolParser.ReadString(stream); continue;
                    case 88: instance.cr_lic_frozen = ProtocolParser.ReadBool(stream); continue;
                    case 96: instance.cr_is_cloud = ProtocolParser.ReadBool(stream); continue;
                    case 106: instance.cr_shared_location_path = ProtocolParser.ReadString(stream); continue;
                    case 112: instance.cr_is_full_scene = ProtocolParser.ReadBool(stream); continue;
                    case 120: instance.result = (int)ProtocolParser.ReadUInt64(stream); continue;
                    default:
                        // Any other byte is either the first byte of a two-byte key, with its high
                        // bit set, or an unknown field; ReadKey decodes the whole varint key
                        // starting from this byte.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            // Fields 16 to 24 are taken only with the wire type Serialize uses,
                            // e.g. bytes 130, 1 decode to key 130, field 130>>3 = 16, wire type
                            // 130&7 = 2, length-delimited.
                            case 16:
                                if (key.WireType != Wire.LengthDelimited)
                                    break;
                                        instance.result_info = ProtocolParser.ReadString(stream);                                        
                                        continue;
                            case 17:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.license_id = (int)ProtocolParser.ReadUInt64(stream);                                        
                                        continue;
                            case 18:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.license_role = (int)ProtocolParser.ReadUInt64(stream);                                        
                                        continue;
                            case 19:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.check_permission = ProtocolParser.ReadBool(stream);                                        
                                        continue;
                            case 20:
                                if (key.WireType != Wire.LengthDelimited)
                                    break;
                                        instance.path = ProtocolParser.ReadString(stream);                                        
                                        continue;
                            case 21:
                                if (key.WireType != Wire.LengthDelimited)
                                    break;
                                        // Every field 21 entry appends, so the list keeps input
                                        // order.
                                        instance.names.Add(ProtocolParser.ReadString(stream));                                        
                                        continue;
                            case 22:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.notArchive425 = ProtocolParser.ReadBool(stream);                                        
                                        continue;
                            case 23:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.cr_lic_clashAutomation = ProtocolParser.ReadBool(stream);                                        
                                        continue;
                            case 24:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.cr_lic_allowClashBCFExport = ProtocolParser.ReadBool(stream);                                        
                                        continue;

                            default:
                                // Unknown field numbers are skipped by wire type, so input
                                // carrying extra fields still reads.
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                         }
                        break;
                   }
              }

              // Reached only through the end-of-stream break.
              return instance;
        }
        public static UpdaterArgs DeserializeLengthDelimited(Stream stream, UpdaterArgs instance)
        {
            if (instance.names == null) instance.names = new List<string>();
            // limit is the absolute position where the message ends, e.g. prefix 20 read when
            // Position is 3 gives 23; the stream must report Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly at the limit returns; going past it means a payload crossed the
                // boundary and throws instead of eating the next message.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        return instance;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // The stream ended before the number of bytes the prefix promised.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    // This key table and the two-byte cases below are repeated in all three
                    // readers and must match the keys Serialize writes, so changing a field means
                    // editing four places.
                    case 8: instance.update_only = ProtocolParser.ReadBool(stream); continue;
                    case 18: instance.bucket = ProtocolParser.ReadString(stream); continue;
                    case 26: instance.folder = ProtocolParser.ReadString(stream); continue;
                    case 34: instance.shared_location_path = ProtocolParser.ReadString(stream); continue;
                    case 40: instance.revision = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 50: instance.cr_name = ProtocolParser.ReadString(stream); continue;
                    case 56: instance.cr_lic_id = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 66: instance.cr_lic_name = ProtocolParser.ReadString(stream); continue;
                    case 72: instance.cr_lic_role = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 82: instance.cr_lic_region = ProtocolParser.ReadString(stream); continue;
                    case 88: instance.cr_lic_frozen = ProtocolParser.ReadBool(stream); continue;
                    case 96: instance.cr_is_cloud = ProtocolParser.ReadBool(stream); continue;
                    case 106: instance.cr_shared_location_path = ProtocolParser.ReadString(stream); continue;
                    case 112: instance.cr_is_full_scene = ProtocolParser.ReadBool(stream); continue;
                    case 120: instance.result = (int)ProtocolParser.ReadUInt64(stream); continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != Wire.LengthDelimited)
                                    break;
                                        instance.result_info = ProtocolParser.ReadString(stream);                                        
                                        continue;
                            case 17:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.license_id = (int)ProtocolParser.ReadUInt64(stream);                                        
                                        continue;
                            case 18:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.license_role = (int)ProtocolParser.ReadUInt64(stream);                                        
                                        continue;
                            case 19:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.check_permission = ProtocolParser.ReadBool(stream);                                        
                                        continue;
                            case 20:
                                if (key.WireType != Wire.LengthDelimited)
                                    break;
                                        instance.path = ProtocolParser.ReadString(stream);                                        
                                        continue;
                            case 21:
                                if (key.WireType != Wire.LengthDelimited)
                                    break;
                                        instance.names.Add(ProtocolParser.ReadString(stream));                                        
                                        continue;
                            case 22:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.notArchive425 = ProtocolParser.ReadBool(stream);                                        
                                        continue;
                            case 23:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.cr_lic_clashAutomation = ProtocolParser.ReadBool(stream);                                        
                                        continue;
                            case 24:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.cr_lic_allowClashBCFExport = ProtocolParser.ReadBool(stream);                                        
                                        continue;

                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                         }
                        break;
                   }
              }
        }
        public static UpdaterArgs DeserializeLength(Stream stream, int length, UpdaterArgs instance)
        {
            if (instance.names == null) instance.names = new List<string>();
            // Same bounded loop with the end set from length, e.g. Position 0 and length 12 stop
            // at 12.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        return instance;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 8: instance.update_only = ProtocolParser.ReadBool(stream); continue;
                    case 18: instance.bucket = ProtocolParser.ReadString(stream); continue;
                    case 26: instance.folder = ProtocolParser.ReadString(stream); continue;
                    case 34: instance.shared_location_path = ProtocolParser.ReadString(stream); continue;
                    case 40: instance.revision = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 50: instance.cr_name = ProtocolParser.ReadString(stream); continue;
                    case 56: instance.cr_lic_id = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 66: instance.cr_lic_name = ProtocolParser.ReadString(stream); continue;
                    case 72: instance.cr_lic_role = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 82: instance.cr_lic_region = ProtocolParser.ReadString(stream); continue;
                    case 88: instance.cr_lic_frozen = ProtocolParser.ReadBool(stream); continue;
                    case 96: instance.cr_is_cloud = ProtocolParser.ReadBool(stream); continue;
                    case 106: instance.cr_shared_location_path = ProtocolParser.ReadString(stream); continue;
                    case 112: instance.cr_is_full_scene = ProtocolParser.ReadBool(stream); continue;
                    case 120: instance.result = (int)ProtocolParser.ReadUInt64(stream); continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            case 16:
                                if (key.WireType != Wire.LengthDelimited)
                                    break;
                                        instance.result_info = ProtocolParser.ReadString(stream);                                        
                                        continue;
                            case 17:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.license_id = (int)ProtocolParser.ReadUInt64(stream);                                        
                                        continue;
                            case 18:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.license_role = (int)ProtocolParser.ReadUInt64(stream);                                        
                                        continue;
                            case 19:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.check_permission = ProtocolParser.ReadBool(stream);                                        
                                        continue;
                            case 20:
                                if (key.WireType != Wire.LengthDelimited)
                                    break;
                                        instance.path = ProtocolParser.ReadString(stream);                                        
                                        continue;
                            case 21:
                                if (key.WireType != Wire.LengthDelimited)
                                    break;
                                        instance.names.Add(ProtocolParser.ReadString(stream));                                        
                                        continue;
                            case 22:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.notArchive425 = ProtocolParser.ReadBool(stream);                                        
                                        continue;
                            case 23:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.cr_lic_clashAutomation = ProtocolParser.ReadBool(stream);                                        
                                        continue;
                            case 24:
                                if (key.WireType != Wire.Varint)
                                    break;
                                        instance.cr_lic_allowClashBCFExport = ProtocolParser.ReadBool(stream);                                        
                                        continue;

                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                         }
                        break;
                   }
              }
        }
    
  
        public static void Serialize(Stream stream, UpdaterArgs instance)
        {
            // Numbers and booleans are written even when zero or false, so every output holds
            // fields 1, 5, 7, 9, 11, 12, 14, 15, 17, 18, 19, 22, 23 and 24.
            stream.WriteByte(8);            
            ProtocolParser.WriteBool(stream, instance.update_only);           
            // Null strings are left out entirely; an empty string is still written with a zero
            // length.
            if(instance.bucket != null)
            {
                stream.WriteByte(18);                
                // The string becomes UTF-8 bytes and WriteBytes prefixes their count, e.g. bucket
                // "ab" goes out as 18, 2, 97, 98.
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.bucket));
            }             
            if(instance.folder != null)
            {
                stream.WriteByte(26);                
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.folder));
            }             
            if(instance.shared_location_path != null)
            {
                stream.WriteByte(34);                
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.shared_location_path));
            }
            stream.WriteByte(40);            
            ProtocolParser.WriteUInt64(stream, (ulong)instance.revision);           
            if(instance.cr_name != null)
            {
                stream.WriteByte(50);                
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.cr_name));
            }
            stream.WriteByte(56);            
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cr_lic_id);           
            if(instance.cr_lic_name != null)
            {
                stream.WriteByte(66);                
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.cr_lic_name));
            }
            stream.WriteByte(72);            
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cr_lic_role);           
            if(instance.cr_lic_region != null)
            {
                stream.WriteByte(82);                
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.cr_lic_region));
            }
            stream.WriteByte(88);            
            // Booleans go through WriteBool as varints, matching ReadBool in the readers.
            ProtocolParser.WriteBool(stream, instance.cr_lic_frozen);
            stream.WriteByte(96);            
            ProtocolParser.WriteBool(stream, instance.cr_is_cloud);           
            if(instance.cr_shared_location_path != null)
            {
                stream.WriteByte(106);                
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.cr_shared_location_path));
            }
            stream.WriteByte(112);            
            ProtocolParser.WriteBool(stream, instance.cr_is_full_scene);
            stream.WriteByte(120);            
            ProtocolParser.WriteUInt64(stream, (ulong)instance.result);           
            if(instance.result_info != null)
            {
                // From field 16 on, keys are written as two literal varint bytes: 130 is the low
                // seven bits of 130 (value 2) with the continuation bit set, then 130>>7 = 1.
                stream.Write(new byte[]{130, 1}, 0, 2);                
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.result_info));
            }
            // 17*8+0 = 136 gives 136, 1; each later key adds eight per field number, up to 192, 1
            // for field 24.
            stream.Write(new byte[]{136, 1}, 0, 2);            
            ProtocolParser.WriteUInt64(stream, (ulong)instance.license_id);
            stream.Write(new byte[]{144, 1}, 0, 2);            
            ProtocolParser.WriteUInt64(stream, (ulong)instance.license_role);
            stream.Write(new byte[]{152, 1}, 0, 2);            
            ProtocolParser.WriteBool(stream, instance.check_permission);           
            if(instance.path != null)
            {
                stream.Write(new byte[]{162, 1}, 0, 2);                
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.path));
            }             
            // Elements must be non-null, since Encoding.UTF8.GetBytes throws on a null string.
            if(instance.names != null)
            {
                foreach(var element in instance.names)
                {
                    stream.Write(new byte[]{170, 1}, 0, 2);                    
                ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(element));
                }
            }
            stream.Write(new byte[]{176, 1}, 0, 2);            
            ProtocolParser.WriteBool(stream, instance.notArchive425);
            stream.Write(new byte[]{184, 1}, 0, 2);            
            ProtocolParser.WriteBool(stream, instance.cr_lic_clashAutomation);
            stream.Write(new byte[]{192, 1}, 0, 2);            
            ProtocolParser.WriteBool(stream, instance.cr_lic_allowClashBCFExport);
        }

        public static byte[] SerializeToBytes(UpdaterArgs instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray returns only the bytes written, not the stream's spare capacity.
                return ms.ToArray();
            }
        }
    }
}
