/*
 * Encodes one file location record as a protocol buffers message. The record holds a file name, a
 * local hash and size, cloud flags with a cloud hash and size, and a CDE provider and file id.
 * Parsing offers the same three stopping modes as the sibling messages (end of stream, length read
 * from the stream, caller-given length), and the byte-array overloads wrap a MemoryStream. The two
 * hashes use the fixed 64-bit wire type and pass through a BinaryReader or BinaryWriter on the
 * same stream; all other numbers are varints through ProtocolParser. A nested Flags enum defines
 * bit values and a compression mask.
 */
#pragma warning disable CS1591


using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text;

namespace vim
{
    public partial class ItemLocation
    {
        public string file_name { get; set; }

        /// <summary>
        /// Stored as eight fixed bytes rather than a varint, so large hash values cost the same as
        /// small ones.
        /// </summary>
        public ulong hash { get; set; }

        public long size { get; set; }

        public int cloud_flags { get; set; }

        /// <summary>
        /// Encoded the same way as hash, under key 41 instead of 17.
        /// </summary>
        public ulong cloud_hash { get; set; }

        public long cloud_size { get; set; }

        public string cde_provider { get; set; }

        public string cde_file_id { get; set; }

        /// <summary>
        /// Parses to end of stream. Callers reading one record from a longer stream use
        /// DeserializeLengthDelimited instead.
        /// </summary>
        public static ItemLocation Deserialize(Stream stream)
        {
            var instance = new ItemLocation();
            Deserialize(stream, instance);
            return instance;
        }

        public static ItemLocation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ItemLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ItemLocation DeserializeLength(Stream stream, int length)
        {
            var instance = new ItemLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ItemLocation Deserialize(byte[] buffer)
        {
            var instance = new ItemLocation();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ItemLocation Deserialize(byte[] buffer, ItemLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Unbounded parser. Known keys are decoded in the switch, unknown ones are skipped, and it
        /// stops when ReadByte returns -1 at a key boundary.
        /// </summary>
        public static ItemLocation Deserialize(Stream stream, ItemLocation instance)
        {
            // The reader wraps the same stream that ProtocolParser reads. Switching between them
            // per field only works if each read takes exactly its field's bytes from the stream.
            BinaryReader _br = new BinaryReader(stream);
            // The numeric fields are zeroed so that a reused instance does not keep old numbers
            // for fields the input omits. The four strings are not reset and keep any earlier
            // value when absent.
            instance.hash = 0UL;
            instance.size = 0L;
            instance.cloud_flags = 0;
            instance.cloud_hash = 0UL;
            instance.cloud_size = 0L;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        instance.file_name = ProtocolParser.ReadString(stream);
                        continue;
                    // Key 17 is field 2 with wire type 1 (fixed 64-bit), meaning exactly eight
                    // little-endian bytes. BinaryReader.ReadUInt64 reads that layout.
                    case 17:
                        instance.hash = _br.ReadUInt64();
                        continue;
                    case 24:
                        // The varint is decoded as unsigned and cast, so a negative size written
                        // by Serialize as a ten-byte varint comes back unchanged.
                        instance.size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Key 41 is field 5 with wire type 1, read the same way as the key-17 hash.
                    case 41:
                        instance.cloud_hash = _br.ReadUInt64();
                        continue;
                    case 48:
                        instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.cde_provider = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.cde_file_id = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Keys outside the switch, including known field numbers with a different
                        // wire type, are decoded in full here. They are then skipped or rejected
                        // if their field number is 0.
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

        /// <summary>
        /// Reads a varint byte count, then parses fields until Position reaches that bound.
        /// ItemsLocation uses this for each list entry.
        /// </summary>
        public static ItemLocation DeserializeLengthDelimited(Stream stream, ItemLocation instance)
        {
            BinaryReader _br = new BinaryReader(stream);
            instance.hash = 0UL;
            instance.size = 0L;
            instance.cloud_flags = 0;
            instance.cloud_hash = 0UL;
            instance.cloud_size = 0L;
            // The limit is the prefix plus the Position after the prefix. For example, a prefix of
            // 30 read with Position ending at 8 gives 38.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.file_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 17:
                        instance.hash = _br.ReadUInt64();
                        continue;
                    case 24:
                        instance.size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 41:
                        instance.cloud_hash = _br.ReadUInt64();
                        continue;
                    case 48:
                        instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.cde_provider = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.cde_file_id = ProtocolParser.ReadString(stream);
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
            // A field that overran the bound leaves Position past the limit, and the record is
            // rejected here.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Same as the length-delimited form, but the byte count comes from the caller and is
        /// measured from the current Position.
        /// </summary>
        public static ItemLocation DeserializeLength(Stream stream, int length, ItemLocation instance)
        {
            BinaryReader _br = new BinaryReader(stream);
            instance.hash = 0UL;
            instance.size = 0L;
            instance.cloud_flags = 0;
            instance.cloud_hash = 0UL;
            instance.cloud_size = 0L;
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.file_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 17:
                        instance.hash = _br.ReadUInt64();
                        continue;
                    case 24:
                        instance.size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 41:
                        instance.cloud_hash = _br.ReadUInt64();
                        continue;
                    case 48:
                        instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 58:
                        instance.cde_provider = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.cde_file_id = ProtocolParser.ReadString(stream);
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
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Always writes the hash, size and cloud fields, even when zero. The strings are written
        /// only when non-null, and an empty string is still written with length zero.
        /// </summary>
        public static void Serialize(Stream stream, ItemLocation instance)
        {
            BinaryWriter _bw = new BinaryWriter(stream);
            if (instance.file_name != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name));
            }
            // Key 17 announces a fixed 64-bit value, so exactly eight bytes must follow, which the
            // writer's ulong overload provides.
            stream.WriteByte(17);
            _bw.Write(instance.hash);
            stream.WriteByte(24);
            // Cast to ulong so a negative size is written as its 64-bit two's-complement varint
            // (ten bytes), which the parsers cast back.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_flags);
            stream.WriteByte(41);
            _bw.Write(instance.cloud_hash);
            stream.WriteByte(48);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_size);
            if (instance.cde_provider != null)
            {
                stream.WriteByte(58);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cde_provider));
            }
            if (instance.cde_file_id != null)
            {
                stream.WriteByte(66);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.cde_file_id));
            }
        }

        /// <summary>
        /// Serializes into a growable MemoryStream and returns a copy of just the written bytes.
        /// </summary>
        public static byte[] SerializeToBytes(ItemLocation instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Bit values that can be combined with |. NONE is the zero value.
        /// </summary>
        public enum Flags
        {
            NONE = 0,
            DEFLATE = 0x01,
            CLOUD_EXIST = 0x02,
            /// <summary>
            /// LZMA2 is 0x05 and includes the DEFLATE bit, so (flags &amp; DEFLATE) != 0 is true
            /// for both. Telling them apart needs (flags &amp; LZMA2) == LZMA2.
            /// </summary>
            LZMA2 = 0x04 | 0x01, //DEFLATE
            /// <summary>
            /// Evaluates to 0x01 | 0x05 | 0x08 = 0x0D: the compression bits, leaving out
            /// CLOUD_EXIST (0x02).
            /// </summary>
            COMPRESS_MASK = DEFLATE | LZMA2 | 0x08
        }
    }
}
#pragma warning restore CS1591
