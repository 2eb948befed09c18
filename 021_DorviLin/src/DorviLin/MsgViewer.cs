/*
 * Encodes and decodes a viewer message in protocol buffers wire format. The message holds a Code
 * value, an embedded ProjectRef, a title string, an unsigned 64-bit hwnd and an integer. Decoding
 * uses the same three loops as the other message types: to end of stream, to a length prefix, or
 * to a length the caller gives. The embedded ProjectRef is read through
 * ProjectRef.DeserializeLengthDelimited, so its own prefix bounds it inside the outer message.
 * Serialize reverses this by first encoding the ProjectRef into a temporary stream to learn its
 * size, and code is set to Unknown both on construction and at the start of every decode.
 */
using System;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    public class MsgViewer
    {

        /// <summary>
        /// Unknown is 0 on the wire, so a new object and a decoded object without field 1 agree on
        /// code.
        /// </summary>
        public MsgViewer.Code code { get; set; } = MsgViewer.Code.Unknown;
        public ProjectRef projectRef { get; set; }
        public string projectTitle { get; set; }
        /// <summary>
        /// Kept as ulong all the way through, with no cast on read or write, so all 64 bits survive
        /// a round trip.
        /// </summary>
        public ulong hwnd { get; set; }
        public int projectPositioning { get; set; }

        public MsgViewer()
        {
        }

        /// <summary>
        /// Reads until the stream ends, so the stream must contain exactly one message.
        /// </summary>
        public static MsgViewer Deserialize(Stream stream)
        {
            var instance = new MsgViewer();
            Deserialize(stream, instance);
            return instance;
        }

        public static MsgViewer DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MsgViewer();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MsgViewer DeserializeLength(Stream stream, int length)
        {
            var instance = new MsgViewer();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MsgViewer Deserialize(byte[] buffer)
        {
            var instance = new MsgViewer();
            using (var memory = new MemoryStream(buffer))
                Deserialize(memory, instance);
            return instance;
        }

        /// <summary>
        /// Reuses the instance: code is reset, title, hwnd and projectPositioning keep their old
        /// values when missing, and an existing projectRef is merged into rather than replaced.
        /// </summary>
        public static MsgViewer Deserialize(byte[] buffer, MsgViewer instance)
        {
            using (var memory = new MemoryStream(buffer))
                Deserialize(memory, instance);
            return instance;
        }

        public static MsgViewer Deserialize(Stream stream, MsgViewer instance)
        {
            // This reset keeps a reused instance from carrying over an earlier code when field 1
            // is missing.
            instance.code = Code.Unknown;
            for (;;)
            {
                // End of stream is the normal way this loop ends.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // 8 is field 1 as a varint; numbers with no named Code member are kept as they
                    // are.
                    case 8:
                        instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
                        break;
                    // 18 is field 2, an embedded message with its own length prefix. If a
                    // ProjectRef is already present, the new data is merged into it, so a repeated
                    // field 2 overwrites only the strings it carries.
                    case 18:
                        if (instance.projectRef == null)
                            instance.projectRef = ProjectRef.DeserializeLengthDelimited(stream);
                        else
                            ProjectRef.DeserializeLengthDelimited(stream, instance.projectRef);
                        break;
                    // 26 is field 3, UTF-8 text.
                    case 26:
                        instance.projectTitle = ProtocolParser.ReadString(stream);
                        break;
                    // 32 is field 4, read as a full 64-bit varint with no truncation.
                    case 32:
                        instance.hwnd = ProtocolParser.ReadUInt64(stream);
                        break;
                    // 40 is field 5; the int cast keeps the low 32 bits, which restores
                    // sign-extended negatives.
                    case 40:
                        instance.projectPositioning = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    // Unknown fields are skipped and field number 0 is rejected as misalignment.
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

        public static MsgViewer DeserializeLengthDelimited(Stream stream, MsgViewer instance)
        {
            instance.code = Code.Unknown;
            // Example: a prefix of 30 with Position at 1 afterwards gives a limit of 31. The
            // stream must support Position.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            for (;;)
            {
                // This also catches an embedded ProjectRef whose declared length runs past the end
                // of the outer body.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }

                int keyByte = stream.ReadByte();
                // Running out of bytes before the limit means the message was truncated.
                if (keyByte == -1)
                    throw new EndOfStreamException();

                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)(int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 18:
                        if (instance.projectRef == null)
                            instance.projectRef = ProjectRef.DeserializeLengthDelimited(stream);
                        else
                            ProjectRef.DeserializeLengthDelimited(stream, instance.projectRef);
                        break;
                    case 26:
                        instance.projectTitle = ProtocolParser.ReadString(stream);
                        break;
                    case 32:
                        instance.hwnd = ProtocolParser.ReadUInt64(stream);
                        break;
                    case 40:
                        instance.projectPositioning = (int)ProtocolParser.ReadUInt64(stream);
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
        /// Bounded by a byte count the caller gives, counted from the current position; a length of
        /// 0 only resets code.
        /// </summary>
        public static MsgViewer DeserializeLength(Stream stream, int length, MsgViewer instance)
        {
            instance.code = Code.Unknown;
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
                    case 18:
                        if (instance.projectRef == null)
                            instance.projectRef = ProjectRef.DeserializeLengthDelimited(stream);
                        else
                            ProjectRef.DeserializeLengthDelimited(stream, instance.projectRef);
                        break;
                    case 26:
                        instance.projectTitle = ProtocolParser.ReadString(stream);
                        break;
                    case 32:
                        instance.hwnd = ProtocolParser.ReadUInt64(stream);
                        break;
                    case 40:
                        instance.projectPositioning = (int)ProtocolParser.ReadUInt64(stream);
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
        /// code, hwnd and projectPositioning are always written. projectRef and projectTitle are
        /// written only when non-null.
        /// </summary>
        public static void Serialize(Stream stream, MsgViewer instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.code);

            ProjectRef refValue = instance.projectRef;
            if (refValue != null)
            {
                stream.WriteByte(18);
                // The ProjectRef goes into its own MemoryStream first because its byte length must
                // come before it on the wire. Example: bucketName "a" and filePath "b" each encode
                // as key, length and one byte, 6 bytes in all, so 6 is written and then those 6
                // bytes.
                using (var nested = new MemoryStream())
                {
                    ProjectRef.Serialize(nested, refValue);
                    uint nestedLength = (uint)nested.Length;
                    ProtocolParser.WriteUInt32(stream, nestedLength);
                    // GetBuffer returns the stream's internal array, which can be longer than the
                    // data, so only nestedLength bytes are copied.
                    stream.Write(nested.GetBuffer(), 0, (int)nestedLength);
                }
            }

            string titleValue = instance.projectTitle;
            if (titleValue != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(titleValue));
            }

            stream.WriteByte(32);
            // Written straight from the ulong, so values above the int range need no cast.
            ProtocolParser.WriteUInt64(stream, instance.hwnd);

            stream.WriteByte(40);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.projectPositioning);
        }

        /// <summary>
        /// No length prefix is added; pair the result with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(MsgViewer instance)
        {
            using (var memory = new MemoryStream())
            {
                Serialize(memory, instance);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Values are the integers carried in field 1; Unknown at 0 matches both the property
        /// default and what the decoders assume when field 1 is absent.
        /// </summary>
        public enum Code
        {
            Unknown = 0,
            ProjectOpened = 1,
            ProjectClosed = 2,
            HWND = 3
        }

    }
}
