/*
 * Reads and writes a calibration entry as a protocol-buffer message made of one embedded Rect
 * (field 1) and a float calibrationValue (field 2). Rect is itself a message of four floats in
 * fields 1 to 4. Both are structs, so every reader takes the instance by ref and fills it in
 * place, and the overloads that return a value hand back a copy. Floats go through BinaryReader
 * and BinaryWriter, whose 4-byte little-endian layout matches the protocol-buffer fixed32
 * encoding. The outer readers hand field 1 to Rect.DeserializeLengthDelimited, and Serialize
 * writes the Rect through a scratch stream so that its length can precede it.
 */
namespace vim
{
    public struct SheetCalibrationArea
    {
        /// <summary>
        /// Declared as a field, not a property, so it can be passed by ref to Rect's readers and
        /// updated in place; C# does not allow a property to be passed by ref.
        /// </summary>
        public Rect rect;

        public float calibrationValue { get; set; }

        /// <summary>
        /// Starts from default, so a field absent from the input stays 0 and an absent rect stays
        /// all zeros.
        /// </summary>
        public static SheetCalibrationArea Deserialize(System.IO.Stream stream)
        {
            var instance = default(SheetCalibrationArea);
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count in front of the entry, then reads exactly that many bytes.
        /// </summary>
        public static SheetCalibrationArea DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = default(SheetCalibrationArea);
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SheetCalibrationArea DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = default(SheetCalibrationArea);
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SheetCalibrationArea Deserialize(byte[] buffer)
        {
            var instance = default(SheetCalibrationArea);
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Updates the caller's struct through ref and also returns a copy of it. Changing the
        /// returned value later does not change the caller's struct.
        /// </summary>
        public static SheetCalibrationArea Deserialize(byte[] buffer, ref SheetCalibrationArea instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static SheetCalibrationArea Deserialize(System.IO.Stream stream, ref SheetCalibrationArea instance)
        {
            // The reader is left undisposed, so the caller's stream stays open after the call.
            var reader = new System.IO.BinaryReader(stream);
            while (true)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // 10 is field 1 with wire type 2, a length-prefixed embedded Rect. 21 is field 2
                // with wire type 5, four bytes read as a float.
                switch (keyByte)
                {
                    case 10:
                        {
                            // The rect field is passed by ref, so a Rect message that sets only
                            // some coordinates keeps the earlier values of the rest. A second Rect
                            // field merges into the first instead of replacing it.
                            vim.SheetCalibrationArea.Rect.DeserializeLengthDelimited(stream, ref instance.rect);
                            continue;
                        }

                    case 21:
                        {
                            instance.calibrationValue = reader.ReadSingle();
                            continue;
                        }

                    // Other keys, and keys longer than one byte, are completed by ReadKey and
                    // their values skipped by wire type. Field 0 marks the bytes as not a valid
                    // message.
                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }

                }
            }

            return instance;
        }

        public static SheetCalibrationArea DeserializeLengthDelimited(System.IO.Stream stream, ref SheetCalibrationArea instance)
        {
            var reader = new System.IO.BinaryReader(stream);
            // For an entry written by Serialize the prefix is 27, so the loop ends 27 bytes after
            // the prefix.
            var length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                // A Rect or float that crosses the stated end leaves Position past the limit, and
                // that throws.
                if (stream.Position > length)
                    throw new System.InvalidOperationException("Read past max limit");
                else if (stream.Position == length)
                    break;
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            vim.SheetCalibrationArea.Rect.DeserializeLengthDelimited(stream, ref instance.rect);
                            continue;
                        }

                    case 21:
                        {
                            instance.calibrationValue = reader.ReadSingle();
                            continue;
                        }

                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }

                }
            }

            return instance;
        }

        public static SheetCalibrationArea DeserializeLength(System.IO.Stream stream, int length, ref SheetCalibrationArea instance)
        {
            var reader = new System.IO.BinaryReader(stream);
            // The caller supplies the byte count. A length of 0 returns the instance unchanged.
            var endPosition = (stream.Position + length);
            while (true)
            {
                if (stream.Position > endPosition)
                    throw new System.InvalidOperationException("Read past max limit");
                else if (stream.Position == endPosition)
                    break;
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        {
                            vim.SheetCalibrationArea.Rect.DeserializeLengthDelimited(stream, ref instance.rect);
                            continue;
                        }

                    case 21:
                        {
                            instance.calibrationValue = reader.ReadSingle();
                            continue;
                        }

                    default:
                        {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            if (key.Field == 0)
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            continue;
                        }

                }
            }

            return instance;
        }

        /// <summary>
        /// Both fields are written even at their default values. A full entry is 27 bytes: key 10,
        /// a one-byte length of 20, the 20-byte Rect, key 21 and 4 float bytes.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, SheetCalibrationArea instance)
        {
            var writer = new System.IO.BinaryWriter(stream);
            stream.WriteByte(10);
            // The Rect goes to a scratch stream first because its length must be written ahead of
            // its bytes.
            using (var msrect = new System.IO.MemoryStream())
            {
                vim.SheetCalibrationArea.Rect.Serialize(msrect, instance.rect);
                var rectLength = (uint)msrect.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, rectLength);
                // GetBuffer can return an array longer than the data, so only rectLength bytes are
                // copied.
                stream.Write(msrect.GetBuffer(), 0, (int)rectLength);
            }

            stream.WriteByte(21);
            // The float is written as 4 little-endian bytes, the layout ReadSingle expects after
            // key 21.
            writer.Write(instance.calibrationValue);
        }

        public static byte[] SerializeToBytes(SheetCalibrationArea instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }

        }

        /// <summary>
        /// Each key byte is (field &lt;&lt; 3) | 5, wire type 5 being a fixed 32-bit value: x is
        /// field 1 (13), y is field 2 (21), width is field 3 (29) and height is field 4 (37).
        /// </summary>
        public struct Rect
        {
            public float x { get; set; }

            public float y { get; set; }

            public float width { get; set; }

            public float height { get; set; }

            /// <summary>
            /// Reads to end of stream, so the whole remaining stream is treated as one Rect.
            /// </summary>
            public static Rect Deserialize(System.IO.Stream stream)
            {
                var instance = default(Rect);
                Deserialize(stream, ref instance);
                return instance;
            }

            public static Rect DeserializeLengthDelimited(System.IO.Stream stream)
            {
                var instance = default(Rect);
                DeserializeLengthDelimited(stream, ref instance);
                return instance;
            }

            public static Rect DeserializeLength(System.IO.Stream stream, int length)
            {
                var instance = default(Rect);
                DeserializeLength(stream, length, ref instance);
                return instance;
            }

            public static Rect Deserialize(byte[] buffer)
            {
                var instance = default(Rect);
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            public static Rect Deserialize(byte[] buffer, ref Rect instance)
            {
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// A coordinate repeated in the input keeps its last value, and one that is absent
            /// keeps the value already in the instance.
            /// </summary>
            public static Rect Deserialize(System.IO.Stream stream, ref Rect instance)
            {
                var reader = new System.IO.BinaryReader(stream);
                while (true)
                {
                    var keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    // Key 21 here means y, not calibrationValue. A key is read in the context of
                    // the message being parsed, so the same byte names different fields at
                    // different levels.
                    switch (keyByte)
                    {
                        case 13:
                            {
                                instance.x = reader.ReadSingle();
                                continue;
                            }

                        case 21:
                            {
                                instance.y = reader.ReadSingle();
                                continue;
                            }

                        case 29:
                            {
                                instance.width = reader.ReadSingle();
                                continue;
                            }

                        case 37:
                            {
                                instance.height = reader.ReadSingle();
                                continue;
                            }

                        // Any unlisted or multi-byte key is skipped by wire type after ReadKey
                        // completes it. Field 0 is rejected.
                        default:
                            {
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }

                    }
                }

                return instance;
            }

            public static Rect DeserializeLengthDelimited(System.IO.Stream stream, ref Rect instance)
            {
                var reader = new System.IO.BinaryReader(stream);
                // For a Rect written by Serialize the prefix is 20: four one-byte keys and four
                // 4-byte floats.
                var length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                length += stream.Position;
                while (true)
                {
                    // A float that crosses the stated end leaves Position past the limit, and that
                    // throws.
                    if (stream.Position > length)
                        throw new System.InvalidOperationException("Read past max limit");
                    else if (stream.Position == length)
                        break;
                    var keyByte = stream.ReadByte();
                    // End of stream before the stated length is an error, unlike the plain
                    // Deserialize.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 13:
                            {
                                instance.x = reader.ReadSingle();
                                continue;
                            }

                        case 21:
                            {
                                instance.y = reader.ReadSingle();
                                continue;
                            }

                        case 29:
                            {
                                instance.width = reader.ReadSingle();
                                continue;
                            }

                        case 37:
                            {
                                instance.height = reader.ReadSingle();
                                continue;
                            }

                        default:
                            {
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }

                    }
                }

                return instance;
            }

            public static Rect DeserializeLength(System.IO.Stream stream, int length, ref Rect instance)
            {
                var reader = new System.IO.BinaryReader(stream);
                // The caller supplies the byte count. A length of 0 leaves all four coordinates as
                // they were.
                var endPosition = (stream.Position + length);
                while (true)
                {
                    if (stream.Position > endPosition)
                        throw new System.InvalidOperationException("Read past max limit");
                    else if (stream.Position == endPosition)
                        break;
                    var keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 13:
                            {
                                instance.x = reader.ReadSingle();
                                continue;
                            }

                        case 21:
                            {
                                instance.y = reader.ReadSingle();
                                continue;
                            }

                        case 29:
                            {
                                instance.width = reader.ReadSingle();
                                continue;
                            }

                        case 37:
                            {
                                instance.height = reader.ReadSingle();
                                continue;
                            }

                        default:
                            {
                                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            }

                    }
                }

                return instance;
            }

            /// <summary>
            /// All four floats are written even when 0, each as a one-byte key and 4 bytes. The
            /// output is therefore 20 bytes every time, and the outer length prefix fits in one
            /// varint byte.
            /// </summary>
            public static void Serialize(System.IO.Stream stream, Rect instance)
            {
                var writer = new System.IO.BinaryWriter(stream);
                stream.WriteByte(13);
                writer.Write(instance.x);
                stream.WriteByte(21);
                writer.Write(instance.y);
                stream.WriteByte(29);
                writer.Write(instance.width);
                stream.WriteByte(37);
                writer.Write(instance.height);
            }

            /// <summary>
            /// Returns those 20 bytes as a new array.
            /// </summary>
            public static byte[] SerializeToBytes(Rect instance)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }

            }

        }

    }

}
