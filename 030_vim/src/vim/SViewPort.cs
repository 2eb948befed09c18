/*
 * Reads and writes a view-port record in the protocol-buffer wire format, using the SilentOrbit
 * ProtocolParser helpers for keys, varints and strings. The Deserialize overloads create or take
 * an instance and end in one of three loops that share the same field switch. Deserialize(Stream,
 * SViewPort) reads until the stream ends, DeserializeLengthDelimited first reads a varint byte
 * count, and DeserializeLength takes the count from the caller. Nested values are handed to
 * Vector3Serializer, BoundingBoxXYZ, SheetLink, ViewRange, FarClipping and UserViewRange through
 * their own length-delimited readers and writers. Serialize emits fields in ascending field
 * number, and SerializeToBytes collects that output into an array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// The static methods below are the only logic here. When decoding into an existing instance,
    /// the readers reset only creationType and make sure links exists, so every other field keeps
    /// its old value unless the input carries it.
    /// </summary>
    public class SViewPort
    {
        /// <summary>
        /// boxMin and boxMax are public fields rather than properties because the readers pass them
        /// by ref to Vector3Serializer.DeserializeLengthDelimited, and C# allows ref only on fields
        /// and variables. They are fields 3 and 4 on the wire, and Serialize always writes both,
        /// even when they are unset.
        /// </summary>
        public Vector3 boxMin;
        public Vector3 boxMax;

        /// <summary>
        /// Carried as a varint under field 1. A decoded number is cast with no range check, so a
        /// wire value such as 7 becomes an unnamed CreationType.
        /// </summary>
        public enum CreationType
        {
            Unknown = 0,
            Export = 1,
            Manual = 2,
        }

        /// <summary>
        /// Field 1, key byte 8. Serialize writes it even when it is Unknown, so key 8 is always the
        /// first byte of the output.
        /// </summary>
        public SViewPort.CreationType creationType { get; set; }

        public string Id { get; set; }

        /// <summary>
        /// Field 5. If an instance being decoded into already holds a cropBox, the reader passes it
        /// to the overload that reads into it instead of allocating a new one. viewRange,
        /// farClipping and userViewRange follow the same pattern.
        /// </summary>
        public BoundingBoxXYZ cropBox { get; set; }

        /// <summary>
        /// Field 6, sent as four fixed bytes rather than a varint, and always written, so an unset
        /// value goes out as 0.
        /// </summary>
        public float cropBoxScale { get; set; }

        public string detailNumber { get; set; }

        /// <summary>
        /// Field 8, repeated: each occurrence in the input appends one SheetLink. The list is never
        /// cleared, so decoding into an instance that already has links adds to them.
        /// </summary>
        public List<SheetLink> links { get; set; }

        public ViewRange viewRange { get; set; }

        public FarClipping farClipping { get; set; }

        public string ActivePhaseName { get; set; }

        /// <summary>
        /// Field 12, written as a varint of the value cast to ulong. In an unchecked context -1
        /// goes out as 18446744073709551615, and the (int) cast on reading turns it back into -1.
        /// </summary>
        public int ActivePhaseFilter { get; set; }

        public UserViewRange userViewRange { get; set; }

        /// <summary>
        /// Deserialize the instance from the stream.
        /// </summary>
        public static SViewPort Deserialize(Stream stream)
        {
            // Reads until the stream reports its end, so every remaining byte is taken as a field
            // of this one message.
            SViewPort instance = new SViewPort();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count in front of the message body and stops exactly after that
        /// many bytes.
        /// </summary>
        public static SViewPort DeserializeLengthDelimited(Stream stream)
        {
            SViewPort instance = new SViewPort();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// For callers that already know the byte count; no prefix is read from the stream.
        /// </summary>
        public static SViewPort DeserializeLength(Stream stream, int length)
        {
            SViewPort instance = new SViewPort();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// An empty buffer returns an instance with creationType Unknown, an empty links list and
        /// every other member at its default.
        /// </summary>
        public static SViewPort Deserialize(byte[] buffer)
        {
            SViewPort instance = new SViewPort();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Decodes into the caller's instance, so any field the buffer omits, apart from
        /// creationType, keeps its previous value.
        /// </summary>
        public static SViewPort Deserialize(byte[] buffer, SViewPort instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Read the instance from the stream
        /// </summary>
        public static SViewPort Deserialize(Stream stream, SViewPort instance)
        {
            // Used only for field 6. ReadSingle takes four bytes in little-endian order, which
            // matches the fixed 32-bit wire encoding.
            BinaryReader binaryReader = new BinaryReader(stream);
            // Reset before the loop so that input without field 1 decodes as Unknown rather than
            // as whatever a reused instance held.
            instance.creationType = SViewPort.CreationType.Unknown;
            // Created here so that case 66 can append without a null check.
            if (instance.links == null)
                instance.links = new List<SheetLink>();
            while (true)
            {
                // Each field begins with a key equal to (field number << 3) | wire type. Field
                // numbers up to 15 fit in one byte, so every field this class knows is matched by
                // a single byte below.
                int keyByte = stream.ReadByte();
                // A result of -1 means the stream is exhausted. That is the only normal way this
                // unbounded loop ends.
                if (keyByte != -1)
                {
                    switch (keyByte)
                    {
                        // 8 = field 1 with wire type 0 (varint).
                        case 8:
                            instance.creationType = (SViewPort.CreationType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        // 18 = field 2 with wire type 2: a varint length followed by that many
                        // string bytes.
                        case 18:
                            instance.Id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            // 26 = field 3, length-delimited. The Vector3 reader consumes its own
                            // length prefix.
                            vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
                            continue;
                        case 34:
                            vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
                            continue;
                        case 42:
                            if (instance.cropBox == null)
                            {
                                instance.cropBox = vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                                continue;
                            }
                            vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
                            continue;
                        // 53 = 6 << 3 | 5: field 6 with wire type 5, four raw bytes.
                        case 53:
                            instance.cropBoxScale = binaryReader.ReadSingle();
                            continue;
                        case 58:
                            instance.detailNumber = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        // 66 = field 8. SheetLink reads its own length prefix and returns a new
                        // object for each occurrence.
                        case 66:
                            instance.links.Add(vim.SheetLink.DeserializeLengthDelimited(stream));
                            continue;
                        case 74:
                            if (instance.viewRange == null)
                            {
                                instance.viewRange = vim.ViewRange.DeserializeLengthDelimited(stream);
                                continue;
                            }
                            vim.ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
                            continue;
                        case 82:
                            if (instance.farClipping == null)
                            {
                                instance.farClipping = vim.FarClipping.DeserializeLengthDelimited(stream);
                                continue;
                            }
                            vim.FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
                            continue;
                        // 90 = field 11, a length-prefixed string.
                        case 90:
                            instance.ActivePhaseName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        // 96 = field 12, varint. The 64-bit value is cast to int, so only its low
                        // 32 bits are kept.
                        case 96:
                            instance.ActivePhaseFilter = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        // 106 = field 13, the largest key that still fits in one byte here.
                        case 106:
                            if (instance.userViewRange == null)
                            {
                                instance.userViewRange = vim.UserViewRange.DeserializeLengthDelimited(stream);
                                continue;
                            }
                            vim.UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
                            continue;
                        // Any other byte, including the first byte of a multi-byte key, is handed
                        // to ReadKey, which parses the full key from that byte onward. SkipKey
                        // then reads past the value according to its wire type, so unknown fields
                        // are stepped over.
                        default:
                            global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            // Field number 0 is not valid in the format, so the reader stops with
                            // an IOException instead of skipping.
                            if (key.Field == 0U)
                            {
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                    }
                }
                else
                    break;
            }
            return instance;
        }

        /// <summary>
        /// Uses the same field handling as Deserialize(Stream, SViewPort) but is bounded: it reads
        /// a varint byte count first and stops exactly at that offset, leaving any following bytes
        /// for the caller.
        /// </summary>
        public static SViewPort DeserializeLengthDelimited(Stream stream, SViewPort instance)
        {
            BinaryReader binaryReader = new BinaryReader(stream);
            instance.creationType = SViewPort.CreationType.Unknown;
            if (instance.links == null)
                instance.links = new List<SheetLink>();
            // The limit is based on stream.Position, so the stream has to support Position.
            // Example: a prefix of 20, read so that Position becomes 100, gives a limit of 120.
            long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long position = stream.Position;
            long limit = length + position;
            while (true)
            {
                // Each pass checks the position. Below the limit, it reads another key; exactly at
                // the limit, the message is complete. Beyond the limit, a value ran past the
                // declared length, for example a 10-byte string starting 5 bytes before the limit,
                // and an InvalidOperationException is thrown.
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of data before the limit is an error here, unlike the unbounded
                    // reader, where -1 is the normal end.
                    if (keyByte != -1)
                    {
                        switch (keyByte)
                        {
                            case 8:
                                instance.creationType = (SViewPort.CreationType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                instance.Id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 26:
                                vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
                                continue;
                            case 34:
                                vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
                                continue;
                            case 42:
                                if (instance.cropBox == null)
                                {
                                    instance.cropBox = vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
                                continue;
                            case 53:
                                instance.cropBoxScale = binaryReader.ReadSingle();
                                continue;
                            case 58:
                                instance.detailNumber = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 66:
                                instance.links.Add(vim.SheetLink.DeserializeLengthDelimited(stream));
                                continue;
                            case 74:
                                if (instance.viewRange == null)
                                {
                                    instance.viewRange = vim.ViewRange.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
                                continue;
                            case 82:
                                if (instance.farClipping == null)
                                {
                                    instance.farClipping = vim.FarClipping.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
                                continue;
                            case 90:
                                instance.ActivePhaseName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 96:
                                instance.ActivePhaseFilter = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 106:
                                if (instance.userViewRange == null)
                                {
                                    instance.userViewRange = vim.UserViewRange.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
                                continue;
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                {
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                }
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        throw new EndOfStreamException();
                }
                else if (stream.Position == limit)
                    break;
                else
                    throw new InvalidOperationException("Read past max limit");
            }
            return instance;
        }

        /// <summary>
        /// Same as DeserializeLengthDelimited, except the byte count comes from the caller, so no
        /// prefix is read.
        /// </summary>
        public static SViewPort DeserializeLength(Stream stream, int length, SViewPort instance)
        {
            BinaryReader binaryReader = new BinaryReader(stream);
            instance.creationType = SViewPort.CreationType.Unknown;
            if (instance.links == null)
                instance.links = new List<SheetLink>();
            // A length of 0 puts the limit at the current position, so the loop ends at once and
            // leaves only the reset fields.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte != -1)
                    {
                        switch (keyByte)
                        {
                            case 8:
                                instance.creationType = (SViewPort.CreationType)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 18:
                                instance.Id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 26:
                                vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMin);
                                continue;
                            case 34:
                                vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.boxMax);
                                continue;
                            case 42:
                                if (instance.cropBox == null)
                                {
                                    instance.cropBox = vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
                                continue;
                            case 53:
                                instance.cropBoxScale = binaryReader.ReadSingle();
                                continue;
                            case 58:
                                instance.detailNumber = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 66:
                                instance.links.Add(vim.SheetLink.DeserializeLengthDelimited(stream));
                                continue;
                            case 74:
                                if (instance.viewRange == null)
                                {
                                    instance.viewRange = vim.ViewRange.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
                                continue;
                            case 82:
                                if (instance.farClipping == null)
                                {
                                    instance.farClipping = vim.FarClipping.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
                                continue;
                            case 90:
                                instance.ActivePhaseName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                continue;
                            case 96:
                                instance.ActivePhaseFilter = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                continue;
                            case 106:
                                if (instance.userViewRange == null)
                                {
                                    instance.userViewRange = vim.UserViewRange.DeserializeLengthDelimited(stream);
                                    continue;
                                }
                                vim.UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
                                continue;
                            default:
                                global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0U)
                                {
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                                }
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }
                    else
                        throw new EndOfStreamException();
                }
                else if (stream.Position == limit)
                    break;
                else
                    throw new InvalidOperationException("Read past max limit");
            }
            return instance;
        }

        /// <summary>
        /// Writes fields in field-number order. creationType, the two boxes, cropBoxScale and
        /// ActivePhaseFilter are always written. Strings, links entries and nested objects are
        /// written only when non-null, so a reader sees them as absent. instance itself must not be
        /// null, since it is dereferenced right away.
        /// </summary>
        public static void Serialize(Stream stream, SViewPort instance)
        {
            // Used only for the float in field 6. BinaryWriter writes it as four little-endian
            // bytes, matching wire type 5.
            BinaryWriter binaryWriter = new BinaryWriter(stream);
            stream.WriteByte((byte)8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.creationType);
            string id = instance.Id;
            if (id != null)
            {
                stream.WriteByte((byte)18);
                // Strings go out as UTF-8 bytes after a varint length. An empty string still
                // writes the key and a zero length, while a null string writes nothing.
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(id));
            }
            stream.WriteByte((byte)26);
            // Nested messages are first serialized into a scratch MemoryStream because their
            // varint length has to come before the body and is unknown until the body has been
            // written.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                vim.Vector3Serializer.Serialize(memoryStream, instance.boxMin);
                uint value = (uint)memoryStream.Length;
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, value);
                // GetBuffer returns the whole backing array, which can be longer than the data, so
                // only the first Length bytes are copied.
                stream.Write(memoryStream.GetBuffer(), 0, (int)value);
            }
            stream.WriteByte((byte)34);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                vim.Vector3Serializer.Serialize(memoryStream, instance.boxMax);
                uint value = (uint)memoryStream.Length;
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, value);
                stream.Write(memoryStream.GetBuffer(), 0, (int)value);
            }
            var cropBox = instance.cropBox;
            if (cropBox != null)
            {
                stream.WriteByte((byte)42);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    vim.BoundingBoxXYZ.Serialize(memoryStream, cropBox);
                    uint value = (uint)memoryStream.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, value);
                    stream.Write(memoryStream.GetBuffer(), 0, (int)value);
                }
            }
            stream.WriteByte((byte)53);
            binaryWriter.Write(instance.cropBoxScale);
            string detailNumber = instance.detailNumber;
            if (detailNumber != null)
            {
                stream.WriteByte((byte)58);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(detailNumber));
            }
            // Each entry gets its own key 66 and length prefix, which is how case 66 rebuilds the
            // list one entry per key. A null or empty list writes nothing.
            if (instance.links != null)
                foreach (var ssheetLink in instance.links)
                {
                    stream.WriteByte((byte)66);
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        vim.SheetLink.Serialize(memoryStream, ssheetLink);
                        uint value = (uint)memoryStream.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, value);
                        stream.Write(memoryStream.GetBuffer(), 0, (int)value);
                    }
                }
            var viewRange = instance.viewRange;
            if (viewRange != null)
            {
                stream.WriteByte((byte)74);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    vim.ViewRange.Serialize(memoryStream, viewRange);
                    uint value = (uint)memoryStream.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, value);
                    stream.Write(memoryStream.GetBuffer(), 0, (int)value);
                }
            }
            var farClipping = instance.farClipping;
            if (farClipping != null)
            {
                stream.WriteByte((byte)82);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    vim.FarClipping.Serialize(memoryStream, farClipping);
                    uint value = (uint)memoryStream.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, value);
                    stream.Write(memoryStream.GetBuffer(), 0, (int)value);
                }
            }
            string activePhaseName = instance.ActivePhaseName;
            if (activePhaseName != null)
            {
                stream.WriteByte((byte)90);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(activePhaseName));
            }
            stream.WriteByte((byte)96);
            // The int is widened to ulong before it is written, so negative values take the full
            // ten-byte varint form.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ActivePhaseFilter);
            var userViewRange = instance.userViewRange;
            if (userViewRange != null)
            {
                stream.WriteByte((byte)106);
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    vim.UserViewRange.Serialize(memoryStream, userViewRange);
                    uint value = (uint)memoryStream.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, value);
                    stream.Write(memoryStream.GetBuffer(), 0, (int)value);
                }
            }
        }

        /// <summary>
        /// Helper: Serialize to a byte array
        /// </summary>
        public static byte[] SerializeToBytes(vim.SViewPort instance)
        {
            // ToArray copies only the written bytes, unlike GetBuffer.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                vim.SViewPort.Serialize(memoryStream, instance);
                return memoryStream.ToArray();
            }
        }
    }
}
