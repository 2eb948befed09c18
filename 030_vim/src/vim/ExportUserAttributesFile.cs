/*
 * Reads and writes an ExportUserAttributesFile as a protocol buffers message through SilentOrbit's
 * ProtocolParser. The message has seven scalar header fields and two repeated lists of nested
 * AttribDTO and EvvirelIdValuesCollectionDTO messages. The Deserialize overloads differ only in
 * where parsing stops: at end of stream, at a varint length prefix read from the stream, or at a
 * length the caller supplies. The byte-array and instance-less overloads wrap these. Serialize
 * writes fields in field-number order and buffers each nested entry so its length can be written
 * first.
 */
#pragma warning disable CS1591


using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vim
{
    public partial class ExportUserAttributesFile
    {
        public string Ident { get; set; }

        /// <summary>
        /// Sent as a varint. A negative value is sign-extended to 64 bits by Serialize and
        /// truncated back to int by the parsers, so it round-trips.
        /// </summary>
        public int VersionMajor { get; set; }

        public long VersionMinor { get; set; }

        public int DocumentId { get; set; }

        public string DocumentUuid { get; set; }

        public string ProjectName { get; set; }

        public string ProjectPath { get; set; }

        /// <summary>
        /// Parsers create this list when it is null and then append to it. Passing an instance
        /// whose list already holds items keeps those items and adds the parsed ones after them.
        /// </summary>
        public List<AttribDTO> Attribs { get; set; }

        /// <summary>
        /// Same ownership rule as Attribs: it is created if null and then appended to. Serialize
        /// skips it entirely when it is null.
        /// </summary>
        public List<EvvirelIdValuesCollectionDTO> Values { get; set; }

        /// <summary>
        /// Parses until the stream ends, so the stream must hold exactly one message with no
        /// trailing data.
        /// </summary>
        public static ExportUserAttributesFile Deserialize(Stream stream)
        {
            var instance = new ExportUserAttributesFile();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Use this when the message is preceded by a varint byte count, as nested entries are
        /// written by Serialize.
        /// </summary>
        public static ExportUserAttributesFile DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ExportUserAttributesFile();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the byte count instead of reading a prefix. The stream must support
        /// Position.
        /// </summary>
        public static ExportUserAttributesFile DeserializeLength(Stream stream, int length)
        {
            var instance = new ExportUserAttributesFile();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The MemoryStream's end is the buffer's end, so the whole array is treated as one
        /// message.
        /// </summary>
        public static ExportUserAttributesFile Deserialize(byte[] buffer)
        {
            var instance = new ExportUserAttributesFile();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills a caller-supplied instance. Fields absent from the buffer keep their previous
        /// values, and the lists are appended to.
        /// </summary>
        public static ExportUserAttributesFile Deserialize(byte[] buffer, ExportUserAttributesFile instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core parser with no length bound. Each iteration reads one key, decodes that field's
        /// value, and loops until ReadByte reports end of stream. Scalar fields that appear more
        /// than once keep the last value. Nothing is reset first, so absent fields retain whatever
        /// the instance held.
        /// </summary>
        public static ExportUserAttributesFile Deserialize(Stream stream, ExportUserAttributesFile instance)
        {
            // The lists are created before the loop so that the repeated-field cases can Add
            // without null checks.
            if (instance.Attribs == null)
                instance.Attribs = new List<AttribDTO>();
            if (instance.Values == null)
                instance.Values = new List<EvvirelIdValuesCollectionDTO>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                // End of stream at a key boundary is the normal finish here. Ending inside a value
                // is left to ProtocolParser to detect.
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // A key byte is (field number << 3) | wire type. So 10 is field 1 with wire
                    // type 2 (length-delimited string), and 16 is field 2 with wire type 0
                    // (varint). Fields 1 to 15 fit in one key byte, which is why a single-byte
                    // switch covers every known field.
                    case 10:
                        instance.Ident = ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        // The cast keeps the low 32 bits of the 64-bit varint. A value written
                        // from int -1 (ten bytes of 0xFF…01) comes back as -1.
                        instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.VersionMinor = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.DocumentId = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.DocumentUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.ProjectName = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.ProjectPath = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        // Key 66 is field 8 with wire type 2. Each occurrence is one nested
                        // message with its own length prefix, appended in stream order.
                        instance.Attribs.Add(AttribDTO.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.Values.Add(EvvirelIdValuesCollectionDTO.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        // Any other byte is the first byte of a key that may span several bytes.
                        // ReadKey finishes decoding it. This also catches a known field number
                        // that arrives with an unexpected wire type.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        // Field number 0 is not valid in protocol buffers. Seeing it means the
                        // parser is misaligned, so it stops instead of skipping garbage.
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are discarded according to their wire type, so newer
                        // writers with extra fields can still be read. The skipped data is not
                        // kept.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Same field handling as the unbounded parser, but it stops at a byte count read first as
        /// a varint. This lets it read one message out of a longer stream.
        /// </summary>
        public static ExportUserAttributesFile DeserializeLengthDelimited(Stream stream, ExportUserAttributesFile instance)
        {
            if (instance.Attribs == null)
                instance.Attribs = new List<AttribDTO>();
            if (instance.Values == null)
                instance.Values = new List<EvvirelIdValuesCollectionDTO>();
            // The prefix counts the bytes after itself. Adding the Position reached after reading
            // it gives the absolute end. For example, a prefix of 20 that leaves Position at 101
            // sets the limit to 121.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Inside a bounded message, running out of data before the limit is an error,
                // unlike in the unbounded parser.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.Ident = ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.VersionMinor = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.DocumentId = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.DocumentUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.ProjectName = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.ProjectPath = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.Attribs.Add(AttribDTO.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.Values.Add(EvvirelIdValuesCollectionDTO.DeserializeLengthDelimited(stream));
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
            // If a field or skipped value crossed the limit, Position ends beyond it and the loop
            // exits. This check then rejects the message rather than returning data that bled into
            // the next one.
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// Same as the length-delimited parser, except the byte count comes from the caller and no
        /// prefix is consumed.
        /// </summary>
        public static ExportUserAttributesFile DeserializeLength(Stream stream, int length, ExportUserAttributesFile instance)
        {
            if (instance.Attribs == null)
                instance.Attribs = new List<AttribDTO>();
            if (instance.Values == null)
                instance.Values = new List<EvvirelIdValuesCollectionDTO>();
            // The limit is absolute and computed from the current Position. For example, Position
            // 40 with length 12 stops at 52.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.Ident = ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 24:
                        instance.VersionMinor = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.DocumentId = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.DocumentUuid = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.ProjectName = ProtocolParser.ReadString(stream);
                        continue;
                    case 58:
                        instance.ProjectPath = ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.Attribs.Add(AttribDTO.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.Values.Add(EvvirelIdValuesCollectionDTO.DeserializeLengthDelimited(stream));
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
        /// Writes keys and values in ascending field order. Optional strings and lists are omitted
        /// when null, so reading the output into a fresh instance leaves them null (strings) or
        /// empty (lists).
        /// </summary>
        public static void Serialize(Stream stream, ExportUserAttributesFile instance)
        {
            // Only null is skipped. An empty string is still written as key 10 followed by a zero
            // length.
            if (instance.Ident != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Ident));
            }
            // The three numeric fields are always written, even when zero, so every output carries
            // keys 16, 24 and 32.
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.DocumentId);
            if (instance.DocumentUuid != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.DocumentUuid));
            }
            if (instance.ProjectName != null)
            {
                stream.WriteByte(50);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.ProjectName));
            }
            if (instance.ProjectPath != null)
            {
                stream.WriteByte(58);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.ProjectPath));
            }
            if (instance.Attribs != null)
            {
                foreach (var attrib in instance.Attribs)
                {
                    stream.WriteByte(66);
                    // Each entry is serialized into its own MemoryStream first, because its byte
                    // count has to be written as a varint before its contents.
                    using (var msAttrib = new MemoryStream())
                    {
                        AttribDTO.Serialize(msAttrib, attrib);
                        uint length = (uint)msAttrib.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        // GetBuffer returns the stream's internal array, which can be longer than
                        // the data written. Only Length bytes are copied, after the length prefix.
                        stream.Write(msAttrib.GetBuffer(), 0, (int)length);
                    }
                }
            }
            if (instance.Values != null)
            {
                foreach (var values in instance.Values)
                {
                    stream.WriteByte(74);
                    using (var msValues = new MemoryStream())
                    {
                        EvvirelIdValuesCollectionDTO.Serialize(msValues, values);
                        uint length = (uint)msValues.Length;
                        ProtocolParser.WriteUInt32(stream, length);
                        stream.Write(msValues.GetBuffer(), 0, (int)length);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(ExportUserAttributesFile instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray copies exactly the bytes written, unlike GetBuffer above.
                return ms.ToArray();
            }
        }
    }
}
#pragma warning restore CS1591
