/*
 * Reads and writes a clock-offset record in protocol buffer wire format. Field 1 holds offset as
 * an 8-byte double, and field 2 holds updated as a varint of DateTime ticks. Each Deserialize
 * overload creates or takes an instance and passes it to one of three readers. The readers differ
 * only in where they stop: at the end of the stream, at a varint length prefix, or at a length the
 * caller gives. Fields missing from the input leave the instance's current values unchanged, so
 * passing an existing instance merges into it. Serialize writes both fields every time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    public class MsgClockOffset
    {
        public double offset { get; set; }
        /// <summary>
        /// Stored as raw Ticks without its Kind, so a value read back always has
        /// DateTimeKind.Unspecified.
        /// </summary>
        public DateTime updated { get; set; }

        public static MsgClockOffset Deserialize(Stream stream)
        {
            var instance = new MsgClockOffset();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgClockOffset DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MsgClockOffset();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgClockOffset DeserializeLength(Stream stream, int length)
        {
            var instance = new MsgClockOffset();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgClockOffset Deserialize(byte[] buffer)
        {
            var instance = new MsgClockOffset();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance, so fields absent from buffer keep their earlier values.
        /// </summary>
        public static MsgClockOffset Deserialize(byte[] buffer, MsgClockOffset instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MsgClockOffset Deserialize(Stream stream, MsgClockOffset instance)
        {
            // The BinaryReader is used only for the little-endian 8-byte double of field 1. Every
            // other read goes straight to the stream through ProtocolParser.
            var br = new System.IO.BinaryReader(stream);
            while (true)
            {
                // Reads until ReadByte returns -1, so the rest of the stream is taken as one
                // message and consumed in full.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {

                    // 9 is the one-byte key for field 1 with wire type 1 (fixed 64-bit): (1 << 3)
                    // | 1.
                    case 9:
                        instance.offset = br.ReadDouble();
                        continue;
                    // 16 is the key for field 2 with wire type 0 (varint): (2 << 3) | 0. The
                    // unsigned value is cast back to long ticks.
                    case 16:
                        instance.updated = new DateTime((long) ProtocolParser.ReadUInt64(stream));
                        continue;
                }


                // Any other byte starts the key of an unknown field. ReadKey finishes decoding it,
                // field 0 is rejected as corrupt, and SkipKey passes over the value according to
                // its wire type.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static MsgClockOffset DeserializeLengthDelimited(Stream stream, MsgClockOffset instance)
        {
            var br = new System.IO.BinaryReader(stream);
            // Turns the varint byte count into an absolute end position. For example, a one-byte
            // prefix of 5 read at position 10 leaves the stream at 11 and sets limit to 16. The
            // stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Stopping exactly on limit ends the message. Being past it means a field ran over
                // the declared length, which throws.
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                // Inside a bounded message, running out of bytes before limit is an error, unlike
                // in the unbounded reader.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {

                    case 9:
                        instance.offset = br.ReadDouble();
                        continue;
                    case 16:
                        instance.updated = new DateTime((long) ProtocolParser.ReadUInt64(stream));
                        continue;
                }


                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        public static MsgClockOffset DeserializeLength(Stream stream, int length, MsgClockOffset instance)
        {
            var br = new System.IO.BinaryReader(stream);
            // Works like the length-delimited reader, except that the caller supplies the length,
            // so no prefix is read.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                    if (stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {

                    case 9:
                        instance.offset = br.ReadDouble();
                        continue;
                    case 16:
                        instance.updated = new DateTime((long) ProtocolParser.ReadUInt64(stream));
                        continue;
                }


                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static void Serialize(Stream stream, MsgClockOffset instance)
        {
            var bw = new System.IO.BinaryWriter(stream);
            // Both fields are written even at their defaults, in field order 1 then 2.
            stream.WriteByte(9);
            bw.Write(instance.offset);
            stream.WriteByte(16);
            // DateTime ticks are never negative, so the cast to ulong keeps the value. For
            // example, DateTime.MinValue is written as a single 0 byte.
            ProtocolParser.WriteUInt64(stream, (ulong) instance.updated.Ticks);
        }

        public static byte[] SerializeToBytes(MsgClockOffset instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                // ToArray copies only the written bytes, not the MemoryStream's spare capacity.
                return ms.ToArray();
            }
        }
    }
}
