/*
 * Encodes a message holding three optional embedded messages, in protocol buffers wire format:
 * LevelData at fields 1 and 2 and CutLevelData at field 3. Each deserialize mode reads one key at
 * a time and passes length-delimited children to the child type's DeserializeLengthDelimited. That
 * call reads its own varint prefix and leaves the stream at the next outer key. The modes differ
 * only in the stopping rule: end of stream, a prefix read first, or a caller-given length.
 * Serialize writes the present children in field order, each measured in a scratch buffer so its
 * length can be written before its bytes.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
    public class ViewRange
    {
        /// <summary>
        /// Field 1, length-delimited (key byte 10). When null, nothing is written for it.
        /// </summary>
        public LevelData LevelTop { get; set; }

        /// <summary>
        /// Field 2, length-delimited (key byte 18). When null, nothing is written for it.
        /// </summary>
        public LevelData LevelBottom { get; set; }

        /// <summary>
        /// Field 3, length-delimited (key byte 3&lt;&lt;3|2 = 26). It uses a different child type
        /// from the two fields above, so it is parsed and written through CutLevelData's own
        /// methods.
        /// </summary>
        public CutLevelData LevelCut { get; set; }

        public static ViewRange Deserialize(Stream stream)
        {
            var instance = new ViewRange();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static ViewRange DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ViewRange();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ViewRange DeserializeLength(Stream stream, int length)
        {
            var instance = new ViewRange();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ViewRange Deserialize(byte[] buffer)
        {
            var instance = new ViewRange();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into an existing object: children already set are updated rather than
        /// replaced, and absent fields keep their values.
        /// </summary>
        public static ViewRange Deserialize(byte[] buffer, ViewRange instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads until ReadByte returns -1, so this form needs the stream to end exactly where the
        /// message does.
        /// </summary>
        public static ViewRange Deserialize(Stream stream, ViewRange instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch(keyByte)
                {
                    case 10:
                        // A null child is created by the returning overload. An existing child,
                        // from an earlier key or the caller's object, is filled in place, so a key
                        // that appears twice merges both occurrences.
                        if (instance.LevelTop == null)
                            instance.LevelTop = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelTop);
                        continue;
                    case 18:
                        if (instance.LevelBottom == null)
                            instance.LevelBottom = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelBottom);
                        continue;
                    case 26:
                        // Same merge rule as the other two fields, using the CutLevelData methods.
                        if (instance.LevelCut == null)
                            instance.LevelCut = CutLevelData.DeserializeLengthDelimited(stream);
                        else
                            CutLevelData.DeserializeLengthDelimited(stream, instance.LevelCut);
                        continue;
                    default:
                        // Keys not matched above are decoded in full, since a key can take more
                        // than one byte. Field 0 is rejected, and anything else is skipped by wire
                        // type, so unknown fields do not stop the parse.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                 }
            }
            return instance;
         }

        public static ViewRange DeserializeLengthDelimited(Stream stream, ViewRange instance)
        {
            // The prefix gives the body size, and adding the current Position turns it into an
            // absolute end. For example, a prefix of 40 read when the stream reaches position 10
            // sets limit to 50.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Hitting end of stream before the limit means the prefix promised more bytes than
                // exist, so this is an error rather than a normal stop.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 10:
                        if (instance.LevelTop == null)
                            instance.LevelTop = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelTop);
                        continue;
                    case 18:
                        if (instance.LevelBottom == null)
                            instance.LevelBottom = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelBottom);
                        continue;
                    case 26:
                        if (instance.LevelCut == null)
                            instance.LevelCut = CutLevelData.DeserializeLengthDelimited(stream);
                        else
                            CutLevelData.DeserializeLengthDelimited(stream, instance.LevelCut);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                 }
            }
            // A child whose declared length runs past this message's end leaves Position beyond
            // the limit, and that is reported here.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static ViewRange DeserializeLength(Stream stream, int length, ViewRange instance)
        {
            // Uses the caller's byte count instead of a prefix; the rest matches the
            // length-delimited loop.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 10:
                        if (instance.LevelTop == null)
                            instance.LevelTop = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelTop);
                        continue;
                    case 18:
                        if (instance.LevelBottom == null)
                            instance.LevelBottom = LevelData.DeserializeLengthDelimited(stream);
                        else
                            LevelData.DeserializeLengthDelimited(stream, instance.LevelBottom);
                        continue;
                    case 26:
                        if (instance.LevelCut == null)
                            instance.LevelCut = CutLevelData.DeserializeLengthDelimited(stream);
                        else
                            CutLevelData.DeserializeLengthDelimited(stream, instance.LevelCut);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                 }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        /// <summary>
        /// Children are written in order 1, 2, 3. Since none is written when null, a ViewRange with
        /// no children serializes to zero bytes.
        /// </summary>
        public static void Serialize(Stream stream, ViewRange instance)
        {
            var _tmpStream19 = instance.LevelTop;
            if (_tmpStream19 != null)
            {
                stream.WriteByte(10);
                using (var msField = new MemoryStream())
                {
                    LevelData.Serialize(msField, instance.LevelTop);
                    // Measured after the child is fully written, so the prefix matches the exact
                    // byte count. For example, a child that writes 13 bytes produces key 26,
                    // length 13 and then those 13 bytes.
                    uint _LevelTopSize = (uint)msField.Length;
                    ProtocolParser.WriteUInt32(stream, _LevelTopSize);
                    // GetBuffer can return an array larger than the data, so only the measured
                    // length is copied.
                    stream.Write(msField.GetBuffer(), 0, (int)_LevelTopSize);
                }
            }
            var _tmpStream20 = instance.LevelBottom;
            if (_tmpStream20 != null)
            {
                stream.WriteByte(18);
                using (var msField = new MemoryStream())
                {
                    LevelData.Serialize(msField, instance.LevelBottom);
                    uint _LevelBottomSize = (uint)msField.Length;
                    ProtocolParser.WriteUInt32(stream, _LevelBottomSize);
                    stream.Write(msField.GetBuffer(), 0, (int)_LevelBottomSize);
                }
            }
            // Handled like the two level fields, but through CutLevelData.Serialize.
            var _tmpStream21 = instance.LevelCut;
            if (_tmpStream21 != null)
            {
                stream.WriteByte(26);
                using (var msField = new MemoryStream())
                {
                    CutLevelData.Serialize(msField, instance.LevelCut);
                    uint _LevelCutSize = (uint)msField.Length;
                    ProtocolParser.WriteUInt32(stream, _LevelCutSize);
                    stream.Write(msField.GetBuffer(), 0, (int)_LevelCutSize);
                }
            }
        }
        /// <summary>
        /// ToArray copies only the written bytes, giving a standalone message that
        /// Deserialize(byte[]) can read back.
        /// </summary>
        public static byte[] SerializeToBytes(ViewRange instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
