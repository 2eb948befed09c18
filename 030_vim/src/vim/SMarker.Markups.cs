/*
 * Reads and writes marker markup records (arrows, strokes, fills, text, and the markup that groups
 * them) in the protocol buffer wire format, using SilentOrbit's ProtocolParser for varints, keys
 * and skipping. Each read loop takes one key byte, switches on the protocol buffer tag (field
 * number shifted left three bits, ORed with the wire type), reads that field's value, and hands
 * any other key to ReadKey and SkipKey so unknown fields are dropped. There are three read
 * framings: to end of stream, after a varint length prefix, or within a caller-given length. The
 * bounded framings throw if a value ends past the limit. Writers emit fields in tag order so the
 * readers can parse their output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SMarker
    {
        public partial class MarkupArrow
        {
            /// <summary>
            /// Fills a caller-supplied arrow from exactly `length` bytes starting at the current
            /// position, with no length prefix. Fields that are missing keep whatever the instance
            /// already held. A field that appears twice keeps its last value.
            /// </summary>
            public static vim.SMarker.MarkupArrow DeserializeLength(Stream stream, int length, vim.SMarker.MarkupArrow instance)
            {
                BinaryReader br = new BinaryReader(stream);
                // The limit is absolute. For example, position 40 and length 12 stop the loop once
                // position reaches 52.
                long endPosition = stream.Position + length;
                while (stream.Position < endPosition)
                {
                    // A stream that ends before the limit means the declared length overstated the
                    // data, so this throws instead of returning a partial arrow.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    // Tag 10 is field 1 and tag 18 is field 2, both length-delimited (wire type
                    // 2). Tag 29 is field 3 as fixed 32-bit (wire type 5). Tags 32 and 40 are
                    // fields 4 and 5 as varints (wire type 0).
                    switch (keyByte)
                    {
                        case 10:
                            // The nested start point is read from its own length prefix. It is
                            // passed by reference so the callee writes straight into the arrow's
                            // field.
                            vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.start);
                            continue;
                        case 18:
                            vim.SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.end);
                            continue;
                        case 29:
                            // The fixed32 value is read as a four-byte little-endian float.
                            // ReadSingle consumes just those four bytes, so the raw stream reads
                            // that follow stay in step.
                            instance.size = br.ReadSingle();
                            continue;
                        case 32:
                            // The varint is read as 64 bits and truncated to int. A negative value
                            // written as a sign-extended ten-byte varint therefore comes back
                            // unchanged.
                            instance.startType = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 40:
                            instance.endType = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            {
                                // Tags that are not single-byte known tags land here. ReadKey
                                // finishes decoding the key (more varint bytes if the first byte
                                // has its high bit set), and SkipKey then discards the value
                                // according to its wire type.
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                // Field number 0 is never valid in the wire format, so a zero here
                                // means the reader is misaligned and stops.
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }
                // The loop only exits once position is at or past the limit, so a mismatch means
                // the last value overran it. For example, a float starting two bytes before the
                // limit ends two bytes past it.
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Always writes all five arrow fields in tag order, including zero values. The two
            /// points are each written as a tag, a varint byte count, and the encoded point.
            /// </summary>
            public static void Serialize(Stream stream, vim.SMarker.MarkupArrow instance)
            {
                BinaryWriter bw = new BinaryWriter(stream);
                // A nested message's length must precede its bytes. So the point is first encoded
                // into a scratch MemoryStream to learn its size.
                stream.WriteByte(10);
                using (MemoryStream ms = new MemoryStream())
                {
                    Vector2.Serialize(ms, instance.start);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    // GetBuffer returns the internal array, which may be longer than the data.
                    // Only ms.Length bytes are copied, which avoids a ToArray copy without writing
                    // trailing garbage.
                    stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
                stream.WriteByte(18);
                using (MemoryStream ms2 = new MemoryStream())
                {
                    Vector2.Serialize(ms2, instance.end);
                    ProtocolParser.WriteUInt32(stream, (uint)ms2.Length);
                    stream.Write(ms2.GetBuffer(), 0, (int)ms2.Length);
                }
                // Tag 29 pairs with the four-byte float that BinaryWriter writes in little-endian
                // order, matching ReadSingle on the read side.
                stream.WriteByte(29);
                bw.Write(instance.size);
                stream.WriteByte(32);
                // Casting a negative int to ulong sign-extends it. For example, -1 becomes
                // 0xFFFFFFFFFFFFFFFF and is written as a ten-byte varint, which the reader
                // truncates back to -1.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.startType);
                stream.WriteByte(40);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.endType);
            }

            /// <summary>
            /// Encodes the arrow into a fresh MemoryStream and returns a right-sized copy of its
            /// bytes. There is no length prefix, so the result suits the whole-buffer readers.
            /// </summary>
            public static byte[] SerializeToBytes(vim.SMarker.MarkupArrow instance)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    vim.SMarker.MarkupArrow.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// A stroke: colour and type as varint ints (tags 8 and 24, fields 1 and 3) and thickness
        /// as a fixed32 float (tag 21, field 2). It provides the same read framings and writer as
        /// the other markup records.
        /// </summary>
        public class MarkupStroke
        {
            // property
            public int color { get; set; }

            // property
            public float thickness { get; set; }

            // property
            public int type { get; set; }

            /// <summary>
            /// Allocates a new stroke and reads fields until the stream ends, so the whole
            /// remaining stream must belong to this one stroke.
            /// </summary>
            public static vim.SMarker.MarkupStroke Deserialize(Stream stream)
            {
                vim.SMarker.MarkupStroke instance = new vim.SMarker.MarkupStroke();
                return vim.SMarker.MarkupStroke.Deserialize(stream, instance);
            }

            /// <summary>
            /// Allocates a new stroke and reads one stroke that is prefixed by its varint byte
            /// length, as it appears when nested inside another message.
            /// </summary>
            public static vim.SMarker.MarkupStroke DeserializeLengthDelimited(Stream stream)
            {
                vim.SMarker.MarkupStroke instance = new vim.SMarker.MarkupStroke();
                return vim.SMarker.MarkupStroke.DeserializeLengthDelimited(stream, instance);
            }

            /// <summary>
            /// Allocates a new stroke and reads exactly `length` bytes without a prefix. It returns
            /// the instance the inner overload filled.
            /// </summary>
            public static vim.SMarker.MarkupStroke DeserializeLength(Stream stream, int length)
            {
                vim.SMarker.MarkupStroke instance = new vim.SMarker.MarkupStroke();
                vim.SMarker.MarkupStroke.DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// Wraps the buffer in a MemoryStream and reads to its end. An empty buffer yields a
            /// stroke with all fields at their defaults.
            /// </summary>
            public static vim.SMarker.MarkupStroke Deserialize(byte[] buffer)
            {
                vim.SMarker.MarkupStroke instance = new vim.SMarker.MarkupStroke();
                using (MemoryStream ms = new MemoryStream(buffer))
                    vim.SMarker.MarkupStroke.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads into an existing stroke. Fields present in the buffer overwrite it, and absent
            /// fields keep their prior values.
            /// </summary>
            public static vim.SMarker.MarkupStroke Deserialize(byte[] buffer, vim.SMarker.MarkupStroke instance)
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                    vim.SMarker.MarkupStroke.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads to end of stream into the given instance. Every known field is a plain
            /// assignment, so a repeated field keeps its last value.
            /// </summary>
            public static vim.SMarker.MarkupStroke Deserialize(Stream stream, vim.SMarker.MarkupStroke instance)
            {
                BinaryReader rdr = new BinaryReader(stream);
                while (true)
                {
                    // End of stream is the normal stop condition here. It is only safe at a key
                    // boundary: a value cut short fails inside the value read, not here.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        break;
                    }
                    switch (keyByte)
                    {
                        // Tag 8 is field 1 as a varint. The 64-bit read is truncated to int.
                        case 8:
                            instance.color = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        // Tag 21 is field 2 as a fixed 32-bit float.
                        case 21:
                            instance.thickness = rdr.ReadSingle();
                            continue;
                        case 24:
                            instance.type = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            {
                                // Any other key, including a known field sent with a different
                                // wire type, is decoded and skipped.
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Reads one varint length prefix, then fields up to that many bytes. The stream is
            /// left positioned just after this stroke, so the caller can continue with the next
            /// field.
            /// </summary>
            public static vim.SMarker.MarkupStroke DeserializeLengthDelimited(Stream stream, vim.SMarker.MarkupStroke instance)
            {
                BinaryReader rdr = new BinaryReader(stream);
                // ReadUInt32 runs before Position is read, so the limit is measured from just
                // after the prefix. For example, a one-byte prefix 0x05 at position 100 leaves
                // position 101 and sets the limit to 106.
                long endPosition = ProtocolParser.ReadUInt32(stream) + stream.Position;
                while (true)
                {
                    if (stream.Position < endPosition)
                    {
                        // Running out of stream inside the declared length is an error here,
                        // unlike in the unbounded reader.
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                instance.color = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 21:
                                instance.thickness = rdr.ReadSingle();
                                continue;
                            case 24:
                                instance.type = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                // Equality is required. Overshooting means a value crossed the end of this stroke
                // and into whatever follows.
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Same loop as the length-delimited reader, but the byte count comes from the caller
            /// instead of from a prefix in the stream.
            /// </summary>
            public static vim.SMarker.MarkupStroke DeserializeLength(Stream stream, int length, vim.SMarker.MarkupStroke instance)
            {
                BinaryReader rdr = new BinaryReader(stream);
                // The limit is set before any byte is read, so `length` must count only this
                // stroke's field bytes.
                long endPosition = stream.Position + length;
                while (true)
                {
                    if (stream.Position < endPosition)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                instance.color = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 21:
                                instance.thickness = rdr.ReadSingle();
                                continue;
                            case 24:
                                instance.type = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes all three fields in tag order every time, zeros included. The output has no
            /// length prefix, so an enclosing writer must add one when nesting it.
            /// </summary>
            public static void Serialize(Stream stream, vim.SMarker.MarkupStroke instance)
            {
                BinaryWriter writer = new BinaryWriter(stream);
                stream.WriteByte(8);
                // A negative colour is sign-extended to a ten-byte varint. The readers truncate it
                // back to the same int.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
                stream.WriteByte(21);
                writer.Write(instance.thickness);
                stream.WriteByte(24);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
            }

            /// <summary>
            /// Returns the unprefixed encoding as a new array sized to the data.
            /// </summary>
            public static byte[] SerializeToBytes(vim.SMarker.MarkupStroke instance)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    vim.SMarker.MarkupStroke.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// A fill: colour as a varint int (tag 8, field 1) and opacity as a fixed32 float (tag 21,
        /// field 2). It provides the same read framings and writer as the stroke.
        /// </summary>
        public class MarkupFill
        {
            // property
            public int color { get; set; }

            // property
            public float opacity { get; set; }

            /// <summary>
            /// Allocates a new fill and reads until the stream ends.
            /// </summary>
            public static vim.SMarker.MarkupFill Deserialize(Stream stream)
            {
                vim.SMarker.MarkupFill instance = new vim.SMarker.MarkupFill();
                return vim.SMarker.MarkupFill.Deserialize(stream, instance);
            }

            /// <summary>
            /// Allocates a new fill and reads one length-prefixed fill, as nested inside a markup.
            /// </summary>
            public static vim.SMarker.MarkupFill DeserializeLengthDelimited(Stream stream)
            {
                vim.SMarker.MarkupFill instance = new vim.SMarker.MarkupFill();
                return vim.SMarker.MarkupFill.DeserializeLengthDelimited(stream, instance);
            }

            /// <summary>
            /// Allocates a new fill and reads exactly `length` unprefixed bytes into it.
            /// </summary>
            public static vim.SMarker.MarkupFill DeserializeLength(Stream stream, int length)
            {
                vim.SMarker.MarkupFill instance = new vim.SMarker.MarkupFill();
                vim.SMarker.MarkupFill.DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// An empty buffer gives colour 0 and opacity 0.
            /// </summary>
            public static vim.SMarker.MarkupFill Deserialize(byte[] buffer)
            {
                vim.SMarker.MarkupFill instance = new vim.SMarker.MarkupFill();
                using (MemoryStream ms = new MemoryStream(buffer))
                    vim.SMarker.MarkupFill.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Merges the buffer into an existing fill. Only fields present in the buffer are
            /// overwritten.
            /// </summary>
            public static vim.SMarker.MarkupFill Deserialize(byte[] buffer, vim.SMarker.MarkupFill instance)
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                    vim.SMarker.MarkupFill.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads fields until end of stream. Tag 8 gives colour and tag 21 gives opacity;
            /// anything else is skipped.
            /// </summary>
            public static vim.SMarker.MarkupFill Deserialize(Stream stream, vim.SMarker.MarkupFill instance)
            {
                BinaryReader rdr = new BinaryReader(stream);
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        break;
                    }
                    switch (keyByte)
                    {
                        case 8:
                            instance.color = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 21:
                            instance.opacity = rdr.ReadSingle();
                            continue;
                        default:
                            {
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// The prefix is consumed first, so the loop stops exactly at this fill's end and
            /// leaves the stream at the next field.
            /// </summary>
            public static vim.SMarker.MarkupFill DeserializeLengthDelimited(Stream stream, vim.SMarker.MarkupFill instance)
            {
                BinaryReader rdr = new BinaryReader(stream);
                // Evaluated left to right: the prefix is read, then the post-prefix position is
                // added. For example, prefix 0x07 read at position 20 gives a limit of 28.
                long endPosition = ProtocolParser.ReadUInt32(stream) + stream.Position;
                while (true)
                {
                    if (stream.Position < endPosition)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                instance.color = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 21:
                                instance.opacity = rdr.ReadSingle();
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                // Throws only when the last value ended past the limit. A stream ending early was
                // already caught inside the loop.
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }
            /// <summary>
            /// Bounded by the caller's length instead of a prefix. Unknown fields within the range
            /// are skipped.
            /// </summary>
            public static vim.SMarker.MarkupFill DeserializeLength(Stream stream, int length, vim.SMarker.MarkupFill instance)
            {
                BinaryReader rdr = new BinaryReader(stream);
                long endPosition = stream.Position + length;
                while (true)
                {
                    if (stream.Position < endPosition)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                instance.color = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 21:
                                instance.opacity = rdr.ReadSingle();
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Always writes colour then opacity, so even an all-default fill encodes to a varint
            /// zero and four zero float bytes after the tags.
            /// </summary>
            public static void Serialize(Stream stream, vim.SMarker.MarkupFill instance)
            {
                BinaryWriter writer = new BinaryWriter(stream);
                stream.WriteByte(8);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
                stream.WriteByte(21);
                writer.Write(instance.opacity);
            }

            /// <summary>
            /// Returns the unprefixed fill encoding as a right-sized array.
            /// </summary>
            public static byte[] SerializeToBytes(vim.SMarker.MarkupFill instance)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    vim.SMarker.MarkupFill.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// A text label: text as a length-delimited string (tag 10, field 1), colour as a varint
        /// (tag 16, field 2), size as a fixed32 float (tag 29, field 3) and alignment as a varint
        /// enum (tag 32, field 4). Its read framings match those of the other records.
        /// </summary>
        public class MarkupText
        {
            // property
            public string text { get; set; }

            // property
            public int color { get; set; }

            // property
            public float size { get; set; }

            // property
            public vim.SMarker.MarkupAlignment alignment { get; set; }

            /// <summary>
            /// Allocates a new text and reads until the stream ends. Alignment defaults to Left
            /// when absent.
            /// </summary>
            public static vim.SMarker.MarkupText Deserialize(Stream stream)
            {
                vim.SMarker.MarkupText instance = new vim.SMarker.MarkupText();
                return vim.SMarker.MarkupText.Deserialize(stream, instance);
            }

            /// <summary>
            /// Allocates a new text and reads one length-prefixed text, as nested inside a markup.
            /// </summary>
            public static vim.SMarker.MarkupText DeserializeLengthDelimited(Stream stream)
            {
                vim.SMarker.MarkupText instance = new vim.SMarker.MarkupText();
                return vim.SMarker.MarkupText.DeserializeLengthDelimited(stream, instance);
            }

            /// <summary>
            /// Allocates a new text and reads exactly `length` unprefixed bytes into it.
            /// </summary>
            public static vim.SMarker.MarkupText DeserializeLength(Stream stream, int length)
            {
                vim.SMarker.MarkupText instance = new vim.SMarker.MarkupText();
                vim.SMarker.MarkupText.DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// An empty buffer yields null text, zero colour and size, and Left alignment.
            /// </summary>
            public static vim.SMarker.MarkupText Deserialize(byte[] buffer)
            {
                vim.SMarker.MarkupText instance = new vim.SMarker.MarkupText();
                using (MemoryStream ms = new MemoryStream(buffer))
                    vim.SMarker.MarkupText.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads into an existing text. Alignment is still reset to Left first by the stream
            /// reader.
            /// </summary>
            public static vim.SMarker.MarkupText Deserialize(byte[] buffer, vim.SMarker.MarkupText instance)
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                    vim.SMarker.MarkupText.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads to end of stream. Only alignment gets an explicit default; text, colour and
            /// size keep the instance's prior values when absent.
            /// </summary>
            public static vim.SMarker.MarkupText Deserialize(Stream stream, vim.SMarker.MarkupText instance)
            {
                BinaryReader rdr = new BinaryReader(stream);
                // Resetting before the loop means a missing alignment field reads as Left even on
                // a reused instance whose alignment was something else.
                instance.alignment = vim.SMarker.MarkupAlignment.Left;
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        break;
                    }
                    switch (keyByte)
                    {
                        // Tag 10 is a length-delimited string. Its value is read by
                        // ProtocolParser.ReadString, which replaces any earlier text.
                        case 10:
                            instance.text = ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            instance.color = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 29:
                            instance.size = rdr.ReadSingle();
                            continue;
                        case 32:
                            // The varint is cast straight to the enum, so a number with no named
                            // member is stored as is, without validation.
                            instance.alignment = (vim.SMarker.MarkupAlignment)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            {
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Same defaults and field handling as the unbounded reader, but bounded by a varint
            /// length prefix read from the stream.
            /// </summary>
            public static vim.SMarker.MarkupText DeserializeLengthDelimited(Stream stream, vim.SMarker.MarkupText instance)
            {
                BinaryReader rdr = new BinaryReader(stream);
                // The default is applied before the prefix is read. A zero-length text therefore
                // still comes back with Left alignment.
                instance.alignment = vim.SMarker.MarkupAlignment.Left;
                // The prefix is consumed before Position is sampled, so the limit starts after it.
                // For example, prefix 0x0A at position 50 gives a limit of 61.
                long endPosition = ProtocolParser.ReadUInt32(stream) + stream.Position;
                while (true)
                {
                    if (stream.Position < endPosition)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.text = ProtocolParser.ReadString(stream);
                                continue;
                            case 16:
                                instance.color = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 29:
                                instance.size = rdr.ReadSingle();
                                continue;
                            case 32:
                                instance.alignment = (vim.SMarker.MarkupAlignment)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                // Catches a string or float whose bytes extend past this text's declared end.
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Bounded by a caller-supplied length. It also resets alignment to Left before
            /// reading.
            /// </summary>
            public static vim.SMarker.MarkupText DeserializeLength(Stream stream, int length, vim.SMarker.MarkupText instance)
            {
                BinaryReader rdr = new BinaryReader(stream);
                instance.alignment = vim.SMarker.MarkupAlignment.Left;
                // `length` counts only field bytes. Any prefix must already have been consumed by
                // the caller.
                long endPosition = stream.Position + length;
                while (true)
                {
                    if (stream.Position < endPosition)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 10:
                                instance.text = ProtocolParser.ReadString(stream);
                                continue;
                            case 16:
                                instance.color = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 29:
                                instance.size = rdr.ReadSingle();
                                continue;
                            case 32:
                                instance.alignment = (vim.SMarker.MarkupAlignment)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }

            /// <summary>
            /// Writes text only when it is non-null, then always writes colour, size and alignment.
            /// A null text therefore reads back as null, because tag 10 never appears.
            /// </summary>
            public static void Serialize(Stream stream, vim.SMarker.MarkupText instance)
            {
                BinaryWriter writer = new BinaryWriter(stream);
                // An empty string is non-null and is written as tag 10 with a zero length. It
                // reads back as an empty string, not as null.
                if (instance.text != null)
                {
                    stream.WriteByte(10);
                    // The text is encoded to UTF-8 before writing, so the length prefix counts
                    // bytes, not characters. For example, "é" is one character but two bytes.
                    ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.text));
                }
                stream.WriteByte(16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
                stream.WriteByte(29);
                writer.Write(instance.size);
                stream.WriteByte(32);
                // The enum's numeric value is written as a varint. The readers cast it back
                // without checking it against the named members.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.alignment);
            }

            /// <summary>
            /// Returns the unprefixed text encoding as a new array.
            /// </summary>
            public static byte[] SerializeToBytes(vim.SMarker.MarkupText instance)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    vim.SMarker.MarkupText.Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        public partial class Markup
        {
            // property
            public vim.SMarker.MarkupType type416 { get; set; }

            // property
            public vim.SMarker.MarkupRect rect { get; set; }

            // property
            public vim.SMarker.MarkupFill fill { get; set; }

            // property
            public vim.SMarker.MarkupStroke stroke { get; set; }

            // property
            public vim.SMarker.MarkupText text_data { get; set; }

            // property
            public vim.SMarker.MarkupArrow arrow { get; set; }

            // repeated
            public List<SMarker.Vector2> points;

            // property
            public bool calloutBorder { get; set; }

            // property
            public int type417 { get; set; }

            /// <summary>
            /// Allocates a new markup and reads until the stream ends. The result has type None, an
            /// empty point list and null sub-records unless their fields appear.
            /// </summary>
            public static vim.SMarker.Markup Deserialize(Stream stream)
            {
                vim.SMarker.Markup instance = new vim.SMarker.Markup();
                return vim.SMarker.Markup.Deserialize(stream, instance);
            }

            /// <summary>
            /// Allocates a new markup and reads one length-prefixed markup from the stream.
            /// </summary>
            public static vim.SMarker.Markup DeserializeLengthDelimited(Stream stream)
            {
                vim.SMarker.Markup instance = new vim.SMarker.Markup();
                return vim.SMarker.Markup.DeserializeLengthDelimited(stream, instance);
            }

            /// <summary>
            /// Allocates a new markup and reads exactly `length` bytes into it.
            /// </summary>
            public static vim.SMarker.Markup DeserializeLength(Stream stream, int length)
            {
                vim.SMarker.Markup instance = new vim.SMarker.Markup();
                vim.SMarker.Markup.DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// Reads a whole buffer as one markup. An empty buffer gives type None and an empty
            /// point list.
            /// </summary>
            public static vim.SMarker.Markup Deserialize(byte[] buffer)
            {
                vim.SMarker.Markup instance = new vim.SMarker.Markup();
                using (MemoryStream ms = new MemoryStream(buffer))
                    vim.SMarker.Markup.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads a buffer into an existing markup. Points are appended to its list and present
            /// sub-records are merged into its existing ones.
            /// </summary>
            public static vim.SMarker.Markup Deserialize(byte[] buffer, vim.SMarker.Markup instance)
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                    vim.SMarker.Markup.Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads to end of stream. Tag 8 is the type and tags 18 to 50 are length-delimited
            /// sub-records (fields 2 to 6). Tag 58 is a repeated point (field 7), tag 64 a bool
            /// (field 8) and tag 72 a varint int (field 9).
            /// </summary>
            public static vim.SMarker.Markup Deserialize(Stream stream, vim.SMarker.Markup instance)
            {
                // Only the type is reset. Other scalars, such as calloutBorder, keep their prior
                // values on a reused instance when absent from the data.
                instance.type416 = vim.SMarker.MarkupType.None;
                // An existing list is kept, not cleared. Reading twice into the same markup
                // therefore accumulates the points from both reads.
                if (instance.points == null)
                    instance.points = new List<SMarker.Vector2>();
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        break;
                    }
                    switch (keyByte)
                    {
                        case 8:
                            instance.type416 = (vim.SMarker.MarkupType)ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            // When the sub-record already exists, the new bytes are merged into
                            // it, so a field repeated in the data updates fields instead of
                            // replacing the whole object.
                            if (instance.rect == null)
                                instance.rect = vim.SMarker.MarkupRect.DeserializeLengthDelimited(stream);
                            else
                                vim.SMarker.MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
                            continue;
                        case 26:
                            if (instance.fill == null)
                                instance.fill = vim.SMarker.MarkupFill.DeserializeLengthDelimited(stream);
                            else
                                vim.SMarker.MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
                            continue;
                        case 34:
                            if (instance.stroke == null)
                                instance.stroke = vim.SMarker.MarkupStroke.DeserializeLengthDelimited(stream);
                            else
                                vim.SMarker.MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
                            continue;
                        case 42:
                            if (instance.text_data == null)
                                instance.text_data = vim.SMarker.MarkupText.DeserializeLengthDelimited(stream);
                            else
                                vim.SMarker.MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
                            continue;
                        case 50:
                            if (instance.arrow == null)
                                instance.arrow = vim.SMarker.MarkupArrow.DeserializeLengthDelimited(stream);
                            else
                                vim.SMarker.MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
                            continue;
                        // Each occurrence of tag 58 adds one point, in stream order. Zero
                        // occurrences leave the list empty but non-null.
                        case 58:
                            instance.points.Add(vim.SMarker.Vector2.DeserializeLengthDelimited(stream));
                            continue;
                        case 64:
                            // The bool is carried as a varint.
                            instance.calloutBorder = ProtocolParser.ReadBool(stream);
                            continue;
                        case 72:
                            // The varint is truncated to int, so sign-extended negatives come back
                            // intact.
                            instance.type417 = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            {
                                // Unknown or multi-byte keys are decoded and their values skipped,
                                // so newer fields in the data do not break this reader.
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                            }
                    }
                }
                return instance;
            }

            /// <summary>
            /// Applies the same defaults, list handling and merging as the unbounded reader, but
            /// stops at the end given by a varint length prefix.
            /// </summary>
            public static vim.SMarker.Markup DeserializeLengthDelimited(Stream stream, vim.SMarker.Markup instance)
            {
                instance.type416 = vim.SMarker.MarkupType.None;
                if (instance.points == null)
                    instance.points = new List<SMarker.Vector2>();
                // The prefix is read before Position, so the limit is measured after it. For
                // example, prefix 0x20 at position 10 leaves position 11 and a limit of 43.
                long endPosition = ProtocolParser.ReadUInt32(stream) + stream.Position;
                while (true)
                {
                    if (stream.Position < endPosition)
                    {
                        int keyByte = stream.ReadByte();
                        // The stream ending inside the declared length throws, instead of
                        // returning a partly filled markup.
                        if (keyByte == -1)
                            throw new System.IO.EndOfStreamException();
                        switch (keyByte)
                        {
                            case 8:
                                instance.type416 = (vim.SMarker.MarkupType)ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                if (instance.rect == null)
                                    instance.rect = vim.SMarker.MarkupRect.DeserializeLengthDelimited(stream);
                                else
                                    vim.SMarker.MarkupRect.DeserializeLengthDelimited(stream, instance.rect);
                                continue;
                            case 26:
                                if (instance.fill == null)
                                    instance.fill = vim.SMarker.MarkupFill.DeserializeLengthDelimited(stream);
                                else
                                    vim.SMarker.MarkupFill.DeserializeLengthDelimited(stream, instance.fill);
                                continue;
                            case 34:
                                if (instance.stroke == null)
                                    instance.stroke = vim.SMarker.MarkupStroke.DeserializeLengthDelimited(stream);
                                else
                                    vim.SMarker.MarkupStroke.DeserializeLengthDelimited(stream, instance.stroke);
                                continue;
                            case 42:
                                if (instance.text_data == null)
                                    instance.text_data = vim.SMarker.MarkupText.DeserializeLengthDelimited(stream);
                                else
                                    vim.SMarker.MarkupText.DeserializeLengthDelimited(stream, instance.text_data);
                                continue;
                            case 50:
                                if (instance.arrow == null)
                                    instance.arrow = vim.SMarker.MarkupArrow.DeserializeLengthDelimited(stream);
                                else
                                    vim.SMarker.MarkupArrow.DeserializeLengthDelimited(stream, instance.arrow);
                                continue;
                            case 58:
                                // Each point reads its own length prefix. That prefix must fit
                                // within this markup's limit, or the final check throws.
                                instance.points.Add(vim.SMarker.Vector2.DeserializeLengthDelimited(stream));
                                continue;
                            case 64:
                                instance.calloutBorder = ProtocolParser.ReadBool(stream);
                                continue;
                            case 72:
                                instance.type417 = (int)ProtocolParser.ReadUInt64(stream);
                                continue;
                            default:
                                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        break;
                }
                // The limit is checked only after the loop. A nested sub-record that overran it is
                // therefore reported here, not where it was read.
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");
                return instance;
            }
        }
    }
}
