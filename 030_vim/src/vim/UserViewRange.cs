/*
 * Encodes a message holding two optional embedded UserRangeData messages, at fields 1 and 2, in
 * protocol buffers wire format. Each embedded message is length-delimited: the outer loops read
 * the key, then hand the stream to UserRangeData.DeserializeLengthDelimited. That call consumes
 * its own varint prefix and stops at the nested boundary, so the outer loop resumes at the next
 * key. The three deserialize modes differ only in where reading stops: at end of stream, at a
 * prefix read first, or at a caller-given byte count. Serialize mirrors the loops: it buffers each
 * present child to learn its size, then writes key, length and bytes.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
    public class UserViewRange
    {
        /// <summary>
        /// Field 1 with wire type 2 (key byte 1&lt;&lt;3|2 = 10). Null means the field is absent
        /// and is omitted on write.
        /// </summary>
        public UserRangeData LevelTop { get; set; }

        /// <summary>
        /// Field 2 with wire type 2 (key byte 2&lt;&lt;3|2 = 18). Null is treated the same way as
        /// for LevelTop.
        /// </summary>
        public UserRangeData LevelBottom { get; set; }

        public static UserViewRange Deserialize(Stream stream)
        {
            var instance = new UserViewRange();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static UserViewRange DeserializeLengthDelimited(Stream stream)
        {
            var instance = new UserViewRange();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static UserViewRange DeserializeLength(Stream stream, int length)
        {
            var instance = new UserViewRange();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static UserViewRange Deserialize(byte[] buffer)
        {
            var instance = new UserViewRange();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given object: children it already holds are updated in place rather than
        /// replaced.
        /// </summary>
        public static UserViewRange Deserialize(byte[] buffer, UserViewRange instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads keys until ReadByte returns -1, so the stream must contain nothing after this
        /// message.
        /// </summary>
        public static UserViewRange Deserialize(Stream stream, UserViewRange instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch(keyByte)
                {
                    case 10:
                        // When the child already exists, from an earlier occurrence of the key or
                        // from the caller's object, the new bytes are merged into it. Fields that
                        // the new bytes lack keep their earlier values, which follows the protocol
                        // buffers rule for a repeated embedded field.
                        if (instance.LevelTop == null)
                            instance.LevelTop = UserRangeData.DeserializeLengthDelimited(stream);
                        else
                            UserRangeData.DeserializeLengthDelimited(stream, instance.LevelTop);
                        continue;
                    case 18:
                        if (instance.LevelBottom == null)
                            instance.LevelBottom = UserRangeData.DeserializeLengthDelimited(stream);
                        else
                            UserRangeData.DeserializeLengthDelimited(stream, instance.LevelBottom);
                        continue;
                    default:
                        // Other keys are decoded in full, possibly over several bytes. Field 0 is
                        // an error, and any other unknown field is skipped by its wire type.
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

        public static UserViewRange DeserializeLengthDelimited(Stream stream, UserViewRange instance)
        {
            // The limit is absolute: a prefix of 26 read when Position reaches 3 gives limit 29.
            // Each nested call must finish at or before it.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 10:
                        if (instance.LevelTop == null)
                            instance.LevelTop = UserRangeData.DeserializeLengthDelimited(stream);
                        else
                            UserRangeData.DeserializeLengthDelimited(stream, instance.LevelTop);
                        continue;
                    case 18:
                        if (instance.LevelBottom == null)
                            instance.LevelBottom = UserRangeData.DeserializeLengthDelimited(stream);
                        else
                            UserRangeData.DeserializeLengthDelimited(stream, instance.LevelBottom);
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
            // A child whose declared length runs across this message's limit leaves Position past
            // it, which is reported here.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static UserViewRange DeserializeLength(Stream stream, int length, UserViewRange instance)
        {
            // The caller gives the body length directly, so no prefix is read. The end check below
            // still applies.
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
                            instance.LevelTop = UserRangeData.DeserializeLengthDelimited(stream);
                        else
                            UserRangeData.DeserializeLengthDelimited(stream, instance.LevelTop);
                        continue;
                    case 18:
                        if (instance.LevelBottom == null)
                            instance.LevelBottom = UserRangeData.DeserializeLengthDelimited(stream);
                        else
                            UserRangeData.DeserializeLengthDelimited(stream, instance.LevelBottom);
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
        /// The length prefix has to precede the child bytes, so each child is first written to a
        /// scratch MemoryStream to measure it. A full UserRangeData is 11 bytes, so a present child
        /// costs key 10, one length byte of 11, and the 11 bytes, which is 13 in total. Both
        /// children give 26 bytes, and neither gives an empty message.
        /// </summary>
        public static void Serialize(Stream stream, UserViewRange instance)
        {
            // The property is read once into a local, and only a non-null child produces any
            // output.
            var _tmpStream18 = instance.LevelTop;
            if (_tmpStream18 != null)
            {
                stream.WriteByte(10);
                using (var msField = new MemoryStream())
                {
                    UserRangeData.Serialize(msField, instance.LevelTop);
                    uint _LevelTopSize = (uint)msField.Length;
                    ProtocolParser.WriteUInt32(stream, _LevelTopSize);
                    // GetBuffer exposes the scratch stream's whole internal array, which can be
                    // longer than the data, so the count is bounded by the measured length.
                    stream.Write(msField.GetBuffer(), 0, (int)_LevelTopSize);
                }
            }
            var _tmpStream19 = instance.LevelBottom;
            if (_tmpStream19 != null)
            {
                stream.WriteByte(18);
                using (var msField = new MemoryStream())
                {
                    UserRangeData.Serialize(msField, instance.LevelBottom);
                    uint _LevelBottomSize = (uint)msField.Length;
                    ProtocolParser.WriteUInt32(stream, _LevelBottomSize);
                    stream.Write(msField.GetBuffer(), 0, (int)_LevelBottomSize);
                }
            }
        }
        /// <summary>
        /// The returned array holds exactly what Serialize wrote, which is empty when both children
        /// are null.
        /// </summary>
        public static byte[] SerializeToBytes(UserViewRange instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
