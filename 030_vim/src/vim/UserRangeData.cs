/*
 * Reads and writes a message of two fields in the protocol buffers wire format: a double at field
 * 1 and a bool at field 2. The three deserialize modes differ only in where reading stops: at end
 * of stream, at a varint length prefix read first, or at a byte count the caller gives. The
 * stream-based overloads that take no instance create an empty object and delegate to the matching
 * overload that fills one, so all parsing happens in the three loops. Serialize writes the fields
 * in the same key order that the loops recognise.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
    public class UserRangeData
    {
        /// <summary>
        /// Field 1 with wire type 1 (key byte 1&lt;&lt;3|1 = 9), carried as eight raw bytes that
        /// BinaryReader and BinaryWriter read and write in little-endian order.
        /// </summary>
        public double CutOffset { get; set; }

        /// <summary>
        /// Field 2 with wire type 0 (key byte 2&lt;&lt;3|0 = 16), carried as a varint.
        /// </summary>
        public bool isUnlimited { get; set; }

        public static UserRangeData Deserialize(Stream stream)
        {
            var instance = new UserRangeData();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static UserRangeData DeserializeLengthDelimited(Stream stream)
        {
            var instance = new UserRangeData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static UserRangeData DeserializeLength(Stream stream, int length)
        {
            var instance = new UserRangeData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static UserRangeData Deserialize(byte[] buffer)
        {
            var instance = new UserRangeData();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's object rather than a fresh one, so a field missing from the buffer
        /// keeps whatever value the object already held.
        /// </summary>
        public static UserRangeData Deserialize(byte[] buffer, UserRangeData instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Stops only when ReadByte returns -1, so the stream must end right after this message. If
        /// a key repeats, the later value overwrites the earlier one.
        /// </summary>
        public static UserRangeData Deserialize(Stream stream, UserRangeData instance)
        {
            var br = new BinaryReader(stream);
            while(true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch(keyByte)
                {
                    case 9:
                        instance.CutOffset = br.ReadDouble();
                        continue;
                    case 16:
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        // Any other first byte is decoded as a full key, which can span several
                        // bytes. Field number 0 is rejected. Unknown fields are skipped by wire
                        // type, so data with extra fields still parses.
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

        public static UserRangeData DeserializeLengthDelimited(Stream stream, UserRangeData instance)
        {
            var br = new BinaryReader(stream);
            // The varint prefix counts only the message body, so adding the current Position gives
            // the absolute end: a prefix of 11 read when the stream reaches position 5 sets limit
            // to 16.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 9:
                        instance.CutOffset = br.ReadDouble();
                        continue;
                    case 16:
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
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
            // A field whose bytes cross the limit ends the loop with Position beyond it, and the
            // method reports that here instead of returning a half-read neighbour.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static UserRangeData DeserializeLength(Stream stream, int length, UserRangeData instance)
        {
            var br = new BinaryReader(stream);
            // Same bounded loop as the length-delimited form, but the caller supplies the byte
            // count and no prefix is read.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch(keyByte)
                {
                    case 9:
                        instance.CutOffset = br.ReadDouble();
                        continue;
                    case 16:
                        instance.isUnlimited = ProtocolParser.ReadBool(stream);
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
        /// Both fields are written even when they hold default values. With a one-byte bool the
        /// output is 11 bytes: key 9, eight bytes for the double, key 16, then the bool.
        /// </summary>
        public static void Serialize(Stream stream, UserRangeData instance)
        {
            var bw = new BinaryWriter(stream);
            stream.WriteByte(9);
            bw.Write(instance.CutOffset);
                stream.WriteByte(16);
            ProtocolParser.WriteBool(stream, instance.isUnlimited);
        }
        /// <summary>
        /// ToArray returns only the bytes written, not the MemoryStream's spare capacity.
        /// </summary>
        public static byte[] SerializeToBytes(UserRangeData instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
