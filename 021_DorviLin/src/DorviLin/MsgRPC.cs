/*
 * Encodes and decodes an RPC envelope in protocol buffers wire format. The envelope holds a Code
 * value, an integer marker, an optional method name, an optional opaque byte payload and an
 * integer result. The public overloads all lead into three decoding loops, bounded by end of
 * stream, by a length prefix, or by a length the caller gives. Each loop first sets code to
 * action, so a missing field 1 decodes as 0. Serialize emits the fields in number order, and
 * SerializeToBytes returns the bare bytes for Deserialize(byte[]).
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// The payload in data is carried as raw bytes and never interpreted here.
    /// </summary>
    public class MsgRPC
    {
        public MsgRPC.Code code { get; set; }
        public int marker { get; set; }
        public string method { get; set; }
        public byte[] data { get; set; }
        public int result { get; set; }

        public MsgRPC()
        {
        }

        /// <summary>
        /// Reads until the stream ends, so the stream must contain just this one message.
        /// </summary>
        public static MsgRPC Deserialize(Stream stream)
        {
            var instance = new MsgRPC();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Stops at the end of the length-prefixed body, leaving any following bytes in the stream.
        /// </summary>
        public static MsgRPC DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MsgRPC();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgRPC DeserializeLength(Stream stream, int length)
        {
            var instance = new MsgRPC();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgRPC Deserialize(byte[] buffer)
        {
            var instance = new MsgRPC();
            using (var memory = new MemoryStream(buffer))
                Deserialize(memory, instance);
            return instance;
        }

        /// <summary>
        /// Reuses the instance, but only code is reset; marker, method, data and result keep their
        /// old values if the buffer does not carry them.
        /// </summary>
        public static MsgRPC Deserialize(byte[] buffer, MsgRPC instance)
        {
            using (var memory = new MemoryStream(buffer))
                Deserialize(memory, instance);
            return instance;
        }

        public static MsgRPC Deserialize(Stream stream, MsgRPC instance)
        {
            // Without this reset, a reused instance would keep its earlier code whenever field 1
            // is missing, instead of taking the wire default of 0.
            instance.code = Code.action;
            for (;;)
            {
                // Running out of bytes here ends the message normally.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // 8 is field 1 as a varint. A number with no named Code member is kept as that
                    // number rather than rejected.
                    case 8:
                        instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
                        break;
                    // 16 and 40 are varint fields 2 and 5. Truncating to int restores negative
                    // values that were written as sign-extended ten-byte varints.
                    case 16:
                        instance.marker = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    // 26 is field 3, length-delimited, decoded as UTF-8 text.
                    case 26:
                        instance.method = ProtocolParser.ReadString(stream);
                        break;
                    // 34 is field 4, length-delimited. Unlike method, these bytes are stored
                    // exactly as read, with no text decoding.
                    case 34:
                        instance.data = ProtocolParser.ReadBytes(stream);
                        break;
                    case 40:
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    // Unknown keys are decoded and their values skipped; field 0 is rejected as a
                    // sign of misaligned data.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static MsgRPC DeserializeLengthDelimited(Stream stream, MsgRPC instance)
        {
            instance.code = Code.action;
            // Example: a prefix of 20 with Position at 2 after it gives a limit of 22. The stream
            // must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            for (;;)
            {
                // Overshooting the limit means a value ran past the declared body, which throws
                // instead of eating into the next message.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Reaching end of stream before the limit means the body was truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.marker = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        instance.method = ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.data = ProtocolParser.ReadBytes(stream);
                        break;
                    case 40:
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// With a length of 0, the only effect is that code is reset to action.
        /// </summary>
        public static MsgRPC DeserializeLength(Stream stream, int length, MsgRPC instance)
        {
            instance.code = Code.action;
            long limit = stream.Position + length;
            for (;;)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.marker = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        instance.method = ProtocolParser.ReadString(stream);
                        break;
                    case 34:
                        instance.data = ProtocolParser.ReadBytes(stream);
                        break;
                    case 40:
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// code, marker and result are always written, even when zero. method and data are written
        /// only when non-null, so an empty string or empty array still yields a key and a zero
        /// length.
        /// </summary>
        public static void Serialize(Stream stream, MsgRPC instance)
        {
            stream.WriteByte(8);
            // The cast goes through int, so any Code value, including numbers with no named
            // member, is written as its integer.
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.code);

            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.marker);

            string methodValue = instance.method;
            if (methodValue != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(methodValue));
            }

            byte[] dataValue = instance.data;
            if (dataValue != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, dataValue);
            }

            stream.WriteByte(40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.result);
        }

        /// <summary>
        /// The output has no length prefix; read it back with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(MsgRPC instance)
        {
            using (var memory = new MemoryStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// These numbers are the values carried in field 1, and action at 0 is also what the
        /// decoders assume when field 1 is absent, so changing a number changes how existing bytes
        /// decode.
        /// </summary>
        public enum Code
        {
            action = 0,
            request = 1,
            answer = 2,
            task_request = 3,
            task_answer = 4,
            task_cancel = 5,
            task_progress = 6,
            task_request_pipe = 7,
            task_control_pipe_to_host = 8,
            task_control_pipe_from_host = 9,
            task_data_pipe_to_host = 10,
            task_data_pipe_from_host = 11
        }

    }
}
