/*
 * Holds a relative date offset as a unit and a count, read from and written to protobuf fields 1
 * and 2. Reading consumes one length-prefixed message, matches the raw key bytes 8 and 16, and
 * skips anything else. Writing emits both fields without a length prefix, which the caller must
 * add when nesting the message.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
    /// <summary>
    /// The clash service's date offset (an issue automation's deadline): units as field 1 and the
    /// offset as field 2, both varints, as vim.SDateOffset writes them. The viewer maps it to and
    /// from its relative dates (Date.DateDataHelper GetDateData/GetCDDateOffset).
    /// </summary>
    public class SDateOffset
    {
        public enum Units
        {
            Days = 0,
            Weeks = 1,
            Months = 2
        }

        /// <summary>
        /// Stored as int rather than Units, so values outside the enum pass through unchanged.
        /// </summary>
        public int units { get; set; }

        public long value { get; set; }

        public static SDateOffset DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SDateOffset();
            // Starts from a new instance, so missing fields default to 0, which is Days for units.
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance; fields absent from the stream keep their earlier values.
        /// </summary>
        public static SDateOffset DeserializeLengthDelimited(Stream stream, SDateOffset instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.units = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        // A negative value is written as a ten-byte varint and restored by the
                        // cast: -3 goes out as 0xFFFFFFFFFFFFFFFD and comes back as -3.
                        instance.value = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        // Any other key, a multi-byte one included, is decoded and skipped; field
                        // 0 signals a corrupt stream.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");

            return instance;
        }

        /// <summary>
        /// Both fields are always written, zero included.
        /// </summary>
        public static void Serialize(Stream stream, SDateOffset instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.value);
        }
    }
}
