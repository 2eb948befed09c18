/*
 * Describes baked meshes as a tree of protocol buffer messages and converts each level to and from
 * bytes by hand. A BakedMeshInfo holds an object index and a list of BakedMeshLodInfo entries, and
 * each of those holds a list of SurfaceInfo entries, each with a start index and an index count.
 * Reading descends the tree: each repeated entry is parsed by the child type's
 * DeserializeLengthDelimited, which checks that it ends exactly at its length prefix. Writing goes
 * the other way, serializing each child into a temporary MemoryStream to learn its size before
 * writing the size and the bytes. Each class has the same overloads, and its three reading loops
 * stop at end of stream, at a prefix read from the stream, or at a length the caller gives.
 */
#pragma warning disable CS1591, CS0612, NV1008, NV1009, NV1010

namespace vim
{

    /// <summary>
    /// One surface's range: start_index and index_count are int32 fields carried as varints in
    /// fields 1 and 2, and neither value is checked.
    /// </summary>
    public class SurfaceInfo
    {

        private int _start_index;

        public int start_index
        {
            get => _start_index;
            set => _start_index = value;
        }

        private int _index_count;

        public int index_count
        {
            get => _index_count;
            set => _index_count = value;
        }

        #region ProtoBuf serialization methods

        /// <summary>
        /// Reads to end of stream, so the message must be the last content of the stream.
        /// </summary>
        public static SurfaceInfo Deserialize(global::System.IO.Stream stream)
        {
            SurfaceInfo instance = new SurfaceInfo();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// The form used for each element of BakedMeshLodInfo.surfaces; it reads a varint byte
        /// count first, then the body.
        /// </summary>
        public static SurfaceInfo DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            SurfaceInfo instance = new SurfaceInfo();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SurfaceInfo DeserializeLength(global::System.IO.Stream stream, int length)
        {
            SurfaceInfo instance = new SurfaceInfo();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps buffer in a MemoryStream so the stream reader can run; the stream is disposed
        /// after reading.
        /// </summary>
        public static SurfaceInfo Deserialize(byte[] buffer)
        {
            SurfaceInfo instance = new SurfaceInfo();
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fields not present in buffer keep the values instance already had, since this reader
        /// resets nothing.
        /// </summary>
        public static SurfaceInfo Deserialize(byte[] buffer, SurfaceInfo instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Returns when ReadByte gives -1 at a key position, which is the normal end of a message
        /// here.
        /// </summary>
        public static SurfaceInfo Deserialize(global::System.IO.Stream stream, SurfaceInfo instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                // Key bytes 8 and 16 are fields 1 and 2 with wire type 0, since a key is field <<
                // 3 | wire type.
                switch (keyByte)
                {
                    case 8:
                        // The varint is read as 64 bits and narrowed; in the default unchecked
                        // context a negative value written by Serialize comes back unchanged.
                        instance.start_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.index_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        // Any other first byte is decoded as a complete key, which may take more
                        // bytes; known fields with another wire type also end up here and are
                        // skipped.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                // Field 0 is invalid in protocol buffers, so reaching it means the
                                // stream is corrupt or out of step.
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                // The unknown field's value is skipped according to its wire type
                                // and is not kept.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }

                        break;
                }
            }


            return instance;
        }

        public static SurfaceInfo DeserializeLengthDelimited(global::System.IO.Stream stream, SurfaceInfo instance)
        {
            // Reads the body size, then turns it into an absolute end; e.g. a prefix of 4 that
            // leaves Position at 20 gives an end of 24. This needs a stream whose Position can be
            // read.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                if (stream.Position < length)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of data before the declared end means the body was cut short.
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.start_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 16:
                            instance.index_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    if (key.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }

                            break;
                    }

                    continue;
                }

                // Stops only on an exact match; if the last value carried Position past the end,
                // e.g. to 25 when the end is 24, the body and the prefix disagree and this throws.
                if (stream.Position == length)
                {
                    break;
                }
                else
                {
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
            }


            return instance;
        }

        /// <summary>
        /// Like DeserializeLengthDelimited, but the caller supplies the body size, so no prefix is
        /// read from the stream.
        /// </summary>
        public static SurfaceInfo DeserializeLength(global::System.IO.Stream stream, int length, SurfaceInfo instance)
        {
            long startPosition = stream.Position;
            while ((stream.Position - startPosition) < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.start_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.index_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }

                        break;
                }
            }

            // Catches a last field that crossed the boundary, since the loop only checks the
            // position before each key.
            if (stream.Position != startPosition + length)
                throw new global::System.InvalidOperationException("Read past max limit");

            return instance;
        }

        /// <summary>
        /// Writes both fields even when they are zero; a negative value cast to ulong becomes a
        /// ten-byte varint.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, SurfaceInfo instance)
        {


            // Key field -> .vim5.SurfaceInfo.start_index type: int32 wire-type 0
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.start_index);
            // Key field -> .vim5.SurfaceInfo.index_count type: int32 wire-type 0
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.index_count);
        }

        /// <summary>
        /// ToArray returns exactly the bytes written.
        /// </summary>
        public static byte[] SerializeToBytes(SurfaceInfo instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
            {
                SurfaceInfo.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
    }

    /// <summary>
    /// One level of detail of a mesh, holding its surfaces as the repeated nested field 1.
    /// </summary>
    public class BakedMeshLodInfo
    {

        /// <summary>
        /// May be null on an instance built in code; the readers create it when null, and Serialize
        /// writes nothing for it when null.
        /// </summary>
        private global::System.Collections.Generic.List<SurfaceInfo> _surfaces;

        public global::System.Collections.Generic.List<SurfaceInfo> surfaces
        {
            get => _surfaces;
            set => _surfaces = value;
        }

        #region ProtoBuf serialization methods

        public static BakedMeshLodInfo Deserialize(global::System.IO.Stream stream)
        {
            BakedMeshLodInfo instance = new BakedMeshLodInfo();
            Deserialize(stream, instance);
            return instance;
        }

        public static BakedMeshLodInfo DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            BakedMeshLodInfo instance = new BakedMeshLodInfo();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static BakedMeshLodInfo DeserializeLength(global::System.IO.Stream stream, int length)
        {
            BakedMeshLodInfo instance = new BakedMeshLodInfo();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static BakedMeshLodInfo Deserialize(byte[] buffer)
        {
            BakedMeshLodInfo instance = new BakedMeshLodInfo();
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static BakedMeshLodInfo Deserialize(byte[] buffer, BakedMeshLodInfo instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads until end of stream, appending one SurfaceInfo for each field 1 entry in the order
        /// the entries appear.
        /// </summary>
        public static BakedMeshLodInfo Deserialize(global::System.IO.Stream stream, BakedMeshLodInfo instance)
        {
            // A list already present is kept and appended to, so reusing an instance adds to its
            // old surfaces instead of replacing them.
            if (instance.surfaces == null)
                instance.surfaces = new global::System.Collections.Generic.List<SurfaceInfo>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Key byte 10 is field 1 with wire type 2, the length-delimited type used for
                    // nested messages.
                    case 10:
                        // The child reader consumes its own length prefix and body, checks that it
                        // ended on the boundary, and leaves the stream at the next key. It needs
                        // the stream's Position even when this outer reader does not.
                        instance.surfaces.Add(SurfaceInfo.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }

                        break;
                }
            }


            return instance;
        }

        public static BakedMeshLodInfo DeserializeLengthDelimited(global::System.IO.Stream stream, BakedMeshLodInfo instance)
        {
            if (instance.surfaces == null)
                instance.surfaces = new global::System.Collections.Generic.List<SurfaceInfo>();

            // This end covers all nested surfaces; each child checks its own end, and this loop
            // checks the outer one.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                if (stream.Position < length)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:
                            instance.surfaces.Add(SurfaceInfo.DeserializeLengthDelimited(stream));
                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    if (key.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }

                            break;
                    }

                    continue;
                }

                if (stream.Position == length)
                {
                    break;
                }
                else
                {
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
            }


            return instance;
        }

        /// <summary>
        /// Same rules as DeserializeLengthDelimited with a body size the caller gives; surfaces are
        /// appended to any existing list.
        /// </summary>
        public static BakedMeshLodInfo DeserializeLength(global::System.IO.Stream stream, int length, BakedMeshLodInfo instance)
        {
            if (instance.surfaces == null)
                instance.surfaces = new global::System.Collections.Generic.List<SurfaceInfo>();
            long startPosition = stream.Position;
            while ((stream.Position - startPosition) < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.surfaces.Add(SurfaceInfo.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }

                        break;
                }
            }

            if (stream.Position != startPosition + length)
                throw new global::System.InvalidOperationException("Read past max limit");

            return instance;
        }

        /// <summary>
        /// A null or empty surfaces list writes no bytes, and reading that back gives an empty
        /// list, not null.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, BakedMeshLodInfo instance)
        {
            if (instance.surfaces != null)
            {
                foreach (SurfaceInfo elem in instance.surfaces)
                {
                    // Key tag field -> .vim5.BakedMeshLodInfo.surfaces type: .SurfaceInfo[] wire-type: 2
                    stream.WriteByte(10);
                    // Each element goes into its own temporary stream first because its byte count
                    // must be written before its body.
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
                    {
                        SurfaceInfo.Serialize(ms, elem);
                        // The size is written as a varint; e.g. a surface with start_index 3 and
                        // index_count 6 serializes to four bytes (8, 3, 16, 6), so the prefix is
                        // the single byte 4.
                        uint msLength = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                        // GetBuffer returns the stream's whole internal array, which may be longer
                        // than what was written, so only msLength bytes are copied.
                        stream.Write(ms.GetBuffer(), 0, (int)msLength);
                    }
                }
            }
        }

        /// <summary>
        /// ToArray copies just the written bytes, not the unused capacity.
        /// </summary>
        public static byte[] SerializeToBytes(BakedMeshLodInfo instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
            {
                BakedMeshLodInfo.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
    }

    /// <summary>
    /// Top of the tree: the object index in field 1 and the mesh's levels of detail as the repeated
    /// nested field 2.
    /// </summary>
    public class BakedMeshInfo
    {

        private int _object_index;

        public int object_index
        {
            get => _object_index;
            set => _object_index = value;
        }

        /// <summary>
        /// Same null handling as BakedMeshLodInfo.surfaces: the readers create it, and Serialize
        /// skips it when null.
        /// </summary>
        private global::System.Collections.Generic.List<BakedMeshLodInfo> _lods;

        public global::System.Collections.Generic.List<BakedMeshLodInfo> lods
        {
            get => _lods;
            set => _lods = value;
        }

        #region ProtoBuf serialization methods

        public static BakedMeshInfo Deserialize(global::System.IO.Stream stream)
        {
            BakedMeshInfo instance = new BakedMeshInfo();
            Deserialize(stream, instance);
            return instance;
        }

        public static BakedMeshInfo DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            BakedMeshInfo instance = new BakedMeshInfo();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static BakedMeshInfo DeserializeLength(global::System.IO.Stream stream, int length)
        {
            BakedMeshInfo instance = new BakedMeshInfo();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static BakedMeshInfo Deserialize(byte[] buffer)
        {
            BakedMeshInfo instance = new BakedMeshInfo();
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static BakedMeshInfo Deserialize(byte[] buffer, BakedMeshInfo instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// lods is created when null and then appended to, so a reused instance keeps its earlier
        /// levels.
        /// </summary>
        public static BakedMeshInfo Deserialize(global::System.IO.Stream stream, BakedMeshInfo instance)
        {
            if (instance.lods == null)
                instance.lods = new global::System.Collections.Generic.List<BakedMeshLodInfo>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 8:
                        // Narrowed from 64 bits as in SurfaceInfo; object_index is not reset, so a
                        // missing field 1 leaves the previous value.
                        instance.object_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    // Key byte 18 is field 2 with wire type 2; each entry is parsed by
                    // BakedMeshLodInfo.DeserializeLengthDelimited, which in turn parses its
                    // surfaces.
                    case 18:
                        instance.lods.Add(BakedMeshLodInfo.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }

                        break;
                }
            }


            return instance;
        }

        public static BakedMeshInfo DeserializeLengthDelimited(global::System.IO.Stream stream, BakedMeshInfo instance)
        {
            if (instance.lods == null)
                instance.lods = new global::System.Collections.Generic.List<BakedMeshLodInfo>();

            // End of this message; nested levels and their surfaces are each bounded by their own
            // prefixes inside it.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                if (stream.Position < length)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.object_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 18:
                            instance.lods.Add(BakedMeshLodInfo.DeserializeLengthDelimited(stream));
                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                default:
                                    if (key.Field == 0)
                                        throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                            }

                            break;
                    }

                    continue;
                }

                if (stream.Position == length)
                {
                    break;
                }
                else
                {
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
            }


            return instance;
        }

        /// <summary>
        /// The caller gives the body size and no prefix is read; lods is appended to as in the
        /// other readers.
        /// </summary>
        public static BakedMeshInfo DeserializeLength(global::System.IO.Stream stream, int length, BakedMeshInfo instance)
        {
            if (instance.lods == null)
                instance.lods = new global::System.Collections.Generic.List<BakedMeshLodInfo>();
            long startPosition = stream.Position;
            while ((stream.Position - startPosition) < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.object_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        instance.lods.Add(BakedMeshLodInfo.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            default:
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                break;
                        }

                        break;
                }
            }

            if (stream.Position != startPosition + length)
                throw new global::System.InvalidOperationException("Read past max limit");

            return instance;
        }

        public static void Serialize(global::System.IO.Stream stream, BakedMeshInfo instance)
        {


            // Key field -> .vim5.BakedMeshInfo.object_index type: int32 wire-type 0
            stream.WriteByte(8);
            // object_index is always written, even when zero, so a reader always sees field 1 from
            // this writer.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.object_index);
            if (instance.lods != null)
            {
                foreach (BakedMeshLodInfo elem in instance.lods)
                {
                    // Key tag field -> .vim5.BakedMeshInfo.lods type: .BakedMeshLodInfo[] wire-type: 2
                    stream.WriteByte(18);
                    // Each level is serialized whole, including its own nested surfaces, into a
                    // temporary stream so its byte count is known before its body is written.
                    using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
                    {
                        BakedMeshLodInfo.Serialize(ms, elem);
                        uint msLength = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                        // Only the written part of the internal buffer is copied, since GetBuffer
                        // may return spare capacity.
                        stream.Write(ms.GetBuffer(), 0, (int)msLength);
                    }
                }
            }
        }

        /// <summary>
        /// Produces the whole tree as one byte array, which Deserialize(byte[]) reads back.
        /// </summary>
        public static byte[] SerializeToBytes(BakedMeshInfo instance)
        {
            using (global::System.IO.MemoryStream ms = new global::System.IO.MemoryStream())
            {
                BakedMeshInfo.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        #endregion
    }

}

#pragma warning restore CS1591, CS0612, NV1008, NV1009, NV1010
