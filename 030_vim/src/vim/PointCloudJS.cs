/*
 * Reads and writes a point-cloud header record in the protocol buffers wire format. Each field is
 * a one-byte key followed by a varint, a little-endian 8-byte value or a length-prefixed UTF-8
 * string. Serialize produces a bare message with no length prefix. The three Deserialize families
 * differ only in where a message ends: at end of stream, after a varint length prefix read from
 * the stream, or after a length the caller gives. Each fills an instance field by field and
 * appends to its two lists, while keys it does not know are parsed in full and skipped.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vim
{
    public class PointCloudJS
    {
        /// <summary>
        /// Stored as a varint under key 40, so an unknown number read from a stream is cast in
        /// unchanged.
        /// </summary>
        public enum OutputFormat
        {
            BINARY = 0,
            LAS = 1,
            LAZ = 2,
        }

        /// <summary>
        /// Each attribute is written as its own varint under key 48, and the list order is kept
        /// through a round trip.
        /// </summary>
        public enum PointAttribute
        {
            POSITION_CARTESIAN = 0,
            COLOR_PACKED = 1,
            INTENSITY = 2,
            CLASSIFICATION = 3,
            RETURN_NUMBER = 4,
            NUMBER_OF_RETURNS = 5,
            SOURCE_ID = 6,
            GPS_TIME = 7,
            NORMAL_SPHEREMAPPED = 8,
            NORMAL_OCT16 = 9,
            NORMAL = 10,
        }

        public string version { get; set; }
        public string octreeDir { get; set; }
        /// <summary>
        /// Each element gets its own key 25 plus 8 bytes, so six bounds take 54 bytes; no count is
        /// enforced on read or write.
        /// </summary>
        public global::System.Collections.Generic.List<double> boundingBox { get; set; }
        public PointCloudJS.OutputFormat outputFormat { get; set; }
        public global::System.Collections.Generic.List<PointCloudJS.PointAttribute> pointAttributes { get; set; }
        public double spacing { get; set; }
        public double minSpacing { get; set; }
        /// <summary>
        /// Written as a fixed 8-byte value rather than a varint, so every hash costs 9 bytes
        /// including its key.
        /// </summary>
        public ulong content_hash { get; set; }
        public double scale { get; set; }
        /// <summary>
        /// Negative values survive a round trip: Serialize sign-extends -1 to a 10-byte varint, and
        /// the reader's int cast keeps the low 32 bits, giving -1 again.
        /// </summary>
        public int hierarchyStepSize { get; set; }
        public long numAccepted { get; set; }
        public string projection { get; set; }

        /// <summary>
        /// Treats everything up to the end of the stream as one message, so the stream must hold
        /// nothing after it.
        /// </summary>
        public static PointCloudJS Deserialize(global::System.IO.Stream stream)
        {
            PointCloudJS instance = new PointCloudJS();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the message, which Serialize does not write itself.
        /// </summary>
        public static PointCloudJS DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            PointCloudJS instance = new PointCloudJS();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// The caller supplies the byte count, and the stream must support Position, because the
        /// loop compares positions against the limit.
        /// </summary>
        public static PointCloudJS DeserializeLength(global::System.IO.Stream stream, int length)
        {
            PointCloudJS instance = new PointCloudJS();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static PointCloudJS Deserialize(byte[] buffer)
        {
            PointCloudJS instance = new PointCloudJS();
            using(var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance and returns it, so lists already in it receive the new entries
        /// appended.
        /// </summary>
        public static PointCloudJS Deserialize(byte[] buffer, PointCloudJS instance)
        {
            using(var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static PointCloudJS Deserialize(global::System.IO.Stream stream, PointCloudJS instance)
        {
            // Left undisposed because disposing a BinaryReader closes the underlying stream; it
            // reads doubles and ulongs little-endian, matching the 8-byte wire type.
            var br = new global::System.IO.BinaryReader(stream);
            // Lists are created only when null, so existing entries stay and a second read into
            // the same instance appends to them.
            if(instance.boundingBox == null)
                instance.boundingBox = new global::System.Collections.Generic.List<double>();
            // Only outputFormat is reset, so a missing key 40 yields BINARY; other scalars absent
            // from the stream keep whatever the instance held.
            instance.outputFormat = OutputFormat.BINARY;
            if(instance.pointAttributes == null)
                instance.pointAttributes = new global::System.Collections.Generic.List<PointCloudJS.PointAttribute>();
            while (true)
            {
                // End of stream at a key boundary is the normal end of the message; running out
                // inside a value fails in the read call instead.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // Each case is a one-byte key equal to field number times 8 plus wire type: 25 is
                // 3*8+1 (field 3, 8-byte), 40 is 5*8+0 (field 5, varint), 106 is 13*8+2 (field 13,
                // length-delimited).
                switch (keyByte)
                {
                    case 10:
                        instance.version = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.octreeDir = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 25:
                        // A repeated field is sent as one value per key, so each occurrence adds
                        // one entry.
                        instance.boundingBox.Add(br.ReadDouble());
                        continue;
                    case 40:
                        // The cast does no range check, so a value such as 7 is stored even though
                        // no member has that number.
                        instance.outputFormat = (PointCloudJS.OutputFormat)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.pointAttributes.Add((PointCloudJS.PointAttribute)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 57:
                        instance.spacing = br.ReadDouble();
                        continue;
                    case 65:
                        instance.minSpacing = br.ReadDouble();
                        continue;
                    case 73:
                        instance.content_hash = br.ReadUInt64();
                        continue;
                    case 81:
                        instance.scale = br.ReadDouble();
                        continue;
                    case 88:
                        // Truncates to the low 32 bits of the varint.
                        instance.hierarchyStepSize = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 96:
                        instance.numAccepted = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        instance.projection = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        {
                            // Reached for keys that need more than one byte and for known field
                            // numbers sent with another wire type, such as key 26 for field 3.
                            // These are skipped by their wire type and not stored.
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            // A field number of 0 never occurs in a valid key, so it signals that
                            // the reader is out of step with the data.
                            if (key.Field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }
                }

            }

            return instance;
        }

        public static PointCloudJS DeserializeLengthDelimited(global::System.IO.Stream stream, PointCloudJS instance)
        {
            var br = new global::System.IO.BinaryReader(stream);
            if(instance.boundingBox == null)
                instance.boundingBox = new global::System.Collections.Generic.List<double>();
            instance.outputFormat = OutputFormat.BINARY;
            if(instance.pointAttributes == null)
                instance.pointAttributes = new global::System.Collections.Generic.List<PointCloudJS.PointAttribute>();
            // The prefix is a varint byte count, turned into an absolute end position; for
            // example, a prefix of 20 read ending at position 5 gives a limit of 25.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // A field that straddles the limit is only noticed after it has been read, and
                // then the position is past the limit and this throws.
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                //inline ReadKey
                int keyByte = stream.ReadByte();
                // Here end of stream before the limit is an error, unlike Deserialize, because the
                // prefix promised more bytes.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.version = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.octreeDir = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 25:
                        instance.boundingBox.Add(br.ReadDouble());
                        continue;
                    case 40:
                        instance.outputFormat = (PointCloudJS.OutputFormat)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.pointAttributes.Add((PointCloudJS.PointAttribute)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 57:
                        instance.spacing = br.ReadDouble();
                        continue;
                    case 65:
                        instance.minSpacing = br.ReadDouble();
                        continue;
                    case 73:
                        instance.content_hash = br.ReadUInt64();
                        continue;
                    case 81:
                        instance.scale = br.ReadDouble();
                        continue;
                    case 88:
                        instance.hierarchyStepSize = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 96:
                        instance.numAccepted = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        instance.projection = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                    {
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                }
            }
        
            return instance;
        }

        public static PointCloudJS DeserializeLength(global::System.IO.Stream stream, int length, PointCloudJS instance)
        {
            var br = new global::System.IO.BinaryReader(stream);
            if(instance.boundingBox == null)
                instance.boundingBox = new global::System.Collections.Generic.List<double>();
            instance.outputFormat = OutputFormat.BINARY;
            if(instance.pointAttributes == null)
                instance.pointAttributes = new global::System.Collections.Generic.List<PointCloudJS.PointAttribute>();
            // Unlike DeserializeLengthDelimited, nothing is read for the length, so the first byte
            // at the current position must already be a key.
            var limit = stream.Position + length;
            while (true)
            {
                // Same boundary rule as the length-delimited reader: stopping exactly on the limit
                // ends the message, and overshooting throws.
                if(stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                //inline ReadKey
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.version = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.octreeDir = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 25:
                        instance.boundingBox.Add(br.ReadDouble());
                        continue;
                    case 40:
                        instance.outputFormat = (PointCloudJS.OutputFormat)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 48:
                        instance.pointAttributes.Add((PointCloudJS.PointAttribute)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 57:
                        instance.spacing = br.ReadDouble();
                        continue;
                    case 65:
                        instance.minSpacing = br.ReadDouble();
                        continue;
                    case 73:
                        instance.content_hash = br.ReadUInt64();
                        continue;
                    case 81:
                        instance.scale = br.ReadDouble();
                        continue;
                    case 88:
                        instance.hierarchyStepSize = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 96:
                        instance.numAccepted = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        instance.projection = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                    {
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                    }
                }
            }
        
            return instance;
        }

        public static void Serialize(global::System.IO.Stream stream, PointCloudJS instance)
        {
            // Each value passes straight through to the stream, so interleaving with
            // stream.WriteByte keeps the byte order; it is not disposed so the stream stays open.
            var bw = new global::System.IO.BinaryWriter(stream);
            // Null strings are omitted entirely, while an empty string is written as key plus zero
            // length and reads back as an empty string, not null.
            if(instance.version != null)
            {
                stream.WriteByte(10);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.version));
            }
            if(instance.octreeDir != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.octreeDir));
            }
            if(instance.boundingBox != null)
            {
                foreach(var elem in instance.boundingBox)
                {
                    stream.WriteByte(25);
                    bw.Write((double)elem);
                }
            }
            // Non-nullable scalars are always written, even when zero, so every message carries
            // keys 40, 57, 65, 73, 81, 88 and 96.
            stream.WriteByte(40);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.outputFormat);
            if(instance.pointAttributes != null)
            {
                foreach(var elem in instance.pointAttributes)
                {
                    stream.WriteByte(48);
                    // Enum values are widened to ulong, so the varint holds the member's number,
                    // not its name.
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)elem);
                }
            }
            stream.WriteByte(57);
            bw.Write(instance.spacing);
            stream.WriteByte(65);
            bw.Write(instance.minSpacing);
            stream.WriteByte(73);
            bw.Write(instance.content_hash);
            stream.WriteByte(81);
            bw.Write(instance.scale);
            stream.WriteByte(88);
            // A negative int sign-extends to ulong and becomes a 10-byte varint.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.hierarchyStepSize);
            stream.WriteByte(96);
            // numAccepted is treated the same way; a negative count costs 10 bytes, and the
            // reader's long cast recovers it exactly.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.numAccepted);
            // Written last, in line with the ascending field order used throughout, although the
            // readers accept fields in any order.
            if(instance.projection != null)
            {
                stream.WriteByte(106);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.projection));
            }

        }

        /// <summary>
        /// The result has no length prefix, so it suits Deserialize(byte[]) but needs a prefix
        /// added before DeserializeLengthDelimited can read it.
        /// </summary>
        public static byte[] SerializeToBytes(PointCloudJS instance)
        {
            using(var ms = new global::System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                // Copies only the bytes written, not the stream's spare capacity.
                return ms.ToArray();
            }
        }

    }

}

#pragma warning restore CS1591, CS0612, CS3021, IDE1006
