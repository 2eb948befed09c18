/*
 * Encodes and decodes three small protocol-buffer messages used in the switchback exchange, and
 * maps cameras through a transform. Each message class follows one pattern: public overloads
 * create or take an instance and route to one of three readers, which differ only in where reading
 * stops. One reader stops at end of stream, one at a varint length prefix, and one at a length the
 * caller gives; a single Serialize writes the message. Readers match fields on the raw first key
 * byte and pass any other field to ProtocolParser.SkipKey, so unknown fields are tolerated.
 * TransformExtensions builds a new CameraSwitchback mapped through a Transform_d in either
 * direction.
 */
using vim.Switchback;

namespace vim.Switchback
{
    /// <summary>
    /// Request carrying one enum, Positioning, as field 1 varint.
    /// </summary>
    public class GetTransform_Request
    {
        public PositioningType Positioning { get; set; }

        /// <summary>
        /// Reads until the stream ends, so the stream must hold this message and nothing after it.
        /// </summary>
        public static GetTransform_Request Deserialize(System.IO.Stream stream)
        {
            var instance = new GetTransform_Request();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count first and stops exactly after that many bytes.
        /// </summary>
        public static GetTransform_Request DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new GetTransform_Request();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Uses the same bounds check as the length-delimited reader, but the byte count comes from
        /// the caller instead of the stream.
        /// </summary>
        public static GetTransform_Request DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new GetTransform_Request();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the array in a MemoryStream and reads to its end. An empty array gives a request
        /// with the default Positioning.
        /// </summary>
        public static GetTransform_Request Deserialize(byte[] buffer)
        {
            var instance = new GetTransform_Request();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance, whose Positioning is reset first, so an earlier value does not
        /// survive a message that omits the field.
        /// </summary>
        public static GetTransform_Request Deserialize(byte[] buffer, GetTransform_Request instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static GetTransform_Request Deserialize(System.IO.Stream stream, GetTransform_Request instance)
        {
            // Default applied before reading: a message without field 1 decodes as
            // SharedCoordinates.
            instance.Positioning = PositioningType.SharedCoordinates;

            while (true)
            {
                // Here, end of stream between fields is the normal end of the message; the bounded
                // readers treat it as an error.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                // Field number 0 is not valid in protobuf, so such a key means the bytes are
                // corrupt or misaligned.
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                // Matches on the raw key byte, where 8 is field 1 with wire type 0 (1 << 3 | 0).
                // Field 1 sent with any other wire type falls to default and is skipped.
                switch (keyByte)
                {
                    // The cast accepts any number read, including one with no named enum member.
                    case 8: instance.Positioning = (PositioningType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); break;
                    default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        public static GetTransform_Request DeserializeLengthDelimited(System.IO.Stream stream, GetTransform_Request instance)
        {
            instance.Positioning = PositioningType.SharedCoordinates;
            // limit is the absolute stream position where the message ends. For example, a prefix
            // of 3 read while the stream is then at position 10 gives a limit of 13.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Reaching limit exactly ends the message, while being past it means the last
                // field overran the declared length. This check needs a stream that reports
                // Position.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Inside a bounded message, end of stream before the limit is an error.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                switch (keyByte)
                {
                    case 8: instance.Positioning = (PositioningType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); break;
                    default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        public static GetTransform_Request DeserializeLength(System.IO.Stream stream, int length, GetTransform_Request instance)
        {
            instance.Positioning = PositioningType.SharedCoordinates;
            // length counts bytes from the current position, so a length of 0 reads nothing and
            // keeps the default.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                switch (keyByte)
                {
                    case 8: instance.Positioning = (PositioningType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); break;
                    default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, GetTransform_Request instance)
        {
            // Field 1 is always written, even when Positioning equals the default, so the encoding
            // is never empty.
            stream.WriteByte(8);
            // The enum value is written as a varint. For example, a value of 3 gives the bytes 08
            // 03.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Positioning);
        }

        /// <summary>
        /// ToArray copies only the bytes written.
        /// </summary>
        public static byte[] SerializeToBytes(GetTransform_Request instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Response holding one nested Transform_d message as field 1, length-delimited.
    /// </summary>
    public class GetTransform_Response
    {
        public Transform_d Transform { get; set; }

        public static GetTransform_Response Deserialize(System.IO.Stream stream)
        {
            var instance = new GetTransform_Response();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length and then the message body; the same pattern applies as in the
        /// request class.
        /// </summary>
        public static GetTransform_Response DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new GetTransform_Response();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static GetTransform_Response DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new GetTransform_Response();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// An empty array leaves Transform null.
        /// </summary>
        public static GetTransform_Response Deserialize(byte[] buffer)
        {
            var instance = new GetTransform_Response();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static GetTransform_Response Deserialize(byte[] buffer, GetTransform_Response instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// No default is set here: a message without field 1 leaves Transform as it was, which is
        /// null for a new instance.
        /// </summary>
        public static GetTransform_Response Deserialize(System.IO.Stream stream, GetTransform_Response instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                switch (keyByte)
                {
                    // 10 is field 1 with wire type 2 (1 << 3 | 2). A repeated field 1 is merged
                    // into the existing Transform instead of replacing it, as protobuf does for
                    // embedded messages.
                    case 10:
                        if (instance.Transform == null)
                            instance.Transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.Transform);
                        break;
                    default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        public static GetTransform_Response DeserializeLengthDelimited(System.IO.Stream stream, GetTransform_Response instance)
        {
            // Converts the varint prefix into an absolute end position, as in the request reader.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                switch (keyByte)
                {
                    case 10:
                        if (instance.Transform == null)
                            instance.Transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.Transform);
                        break;
                    default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// Reads field 1 the same way, but the bound comes from the caller instead of a prefix.
        /// </summary>
        public static GetTransform_Response DeserializeLength(System.IO.Stream stream, int length, GetTransform_Response instance)
        {
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                switch (keyByte)
                {
                    case 10:
                        if (instance.Transform == null)
                            instance.Transform = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.Transform);
                        break;
                    default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        public static void Serialize(System.IO.Stream stream, GetTransform_Response instance)
        {
            // A null Transform writes nothing, so the response encodes as zero bytes and reads
            // back with Transform null.
            if (instance.Transform != null)
            {
                stream.WriteByte(10);
                // The nested message is encoded into a scratch stream first because its byte
                // length must be written before it.
                using (var msTransform = new System.IO.MemoryStream())
                {
                    Transform_d.Serialize(msTransform, instance.Transform);
                    var bytes = msTransform.ToArray();
                    uint length = (uint)bytes.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                    // GetBuffer returns the scratch stream's internal array, which can be longer
                    // than the data, so only the first length bytes are written. For example, 20
                    // encoded bytes give 0A 14 followed by those 20 bytes.
                    stream.Write(msTransform.GetBuffer(), 0, (int)length);
                }
            }
        }

        public static byte[] SerializeToBytes(GetTransform_Response instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Request carrying PeerId as field 1 varint. Unlike GetTransform_Request, no default is set
    /// before reading, so a missing field keeps the value the instance already had.
    /// </summary>
    public class RegisterCad_Request
    {
        public int PeerId { get; set; }

        public static RegisterCad_Request Deserialize(System.IO.Stream stream)
        {
            var instance = new RegisterCad_Request();
            Deserialize(stream, instance);
            return instance;
        }

        public static RegisterCad_Request DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new RegisterCad_Request();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static RegisterCad_Request DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new RegisterCad_Request();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// An empty array gives PeerId 0 for a new instance.
        /// </summary>
        public static RegisterCad_Request Deserialize(byte[] buffer)
        {
            var instance = new RegisterCad_Request();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static RegisterCad_Request Deserialize(byte[] buffer, RegisterCad_Request instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads fields until the stream ends, with no reset of PeerId first.
        /// </summary>
        public static RegisterCad_Request Deserialize(System.IO.Stream stream, RegisterCad_Request instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                switch (keyByte)
                {
                    // The 64-bit varint is truncated to int, which undoes the sign extension done
                    // in Serialize. For example, -1 arrives as 0xFFFFFFFFFFFFFFFF and becomes -1
                    // again.
                    case 8: instance.PeerId = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); break;
                    default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        public static RegisterCad_Request DeserializeLengthDelimited(System.IO.Stream stream, RegisterCad_Request instance)
        {
            // The prefix gives the body length, which is added to the current position to get the
            // end of the message.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                switch (keyByte)
                {
                    case 8: instance.PeerId = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); break;
                    default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        public static RegisterCad_Request DeserializeLength(System.IO.Stream stream, int length, RegisterCad_Request instance)
        {
            // The bound is the caller's length counted from the current position.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();

                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

                switch (keyByte)
                {
                    case 8: instance.PeerId = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream); break;
                    default:
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        /// <summary>
        /// Always writes field 1, so PeerId 0 is still sent explicitly.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, RegisterCad_Request instance)
        {
            stream.WriteByte(8);
            // Casting the int to ulong sign-extends negative values, so -1 encodes as a ten-byte
            // varint. Non-negative ids stay short; for example, 5 gives 08 05.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.PeerId);
        }

        public static byte[] SerializeToBytes(RegisterCad_Request instance)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Maps camera poses between coordinate frames through a Transform_d. The forward method and
    /// its Inv counterpart differ only in which Transform_d calls they make.
    /// </summary>
    public static class TransformExtensions
    {
        public static CameraSwitchback TransformCamera(this Transform_d transform, CameraSwitchback camera)
        {
            // A null camera or transform returns the input unchanged, as the same instance rather
            // than a copy.
            if (camera == null || transform == null)
                return camera;

            // Position is mapped as a point, and Forward and Up as vectors. Field of view, type,
            // scale and HasTarget are copied over unchanged into a new camera.
            var transformed = new CameraSwitchback
            {
                Position = transform.TransformPoint(camera.Position),
                Forward = transform.TransformVector(camera.Forward),
                Up = transform.TransformVector(camera.Up),
                FieldOfView = camera.FieldOfView,
                Type = camera.Type,
                ViewToWorldScale = camera.ViewToWorldScale,
                HasTarget = camera.HasTarget
            };

            // Target is mapped only when HasTarget is set; otherwise the new camera keeps its
            // default Target.
            if (camera.HasTarget)
                transformed.Target = transform.TransformPoint(camera.Target);

            return transformed;
        }

        public static CameraSwitchback TransformCameraInv(this Transform_d transform, CameraSwitchback camera)
        {
            if (camera == null || transform == null)
                return camera;

            // Mirrors TransformCamera but uses the Inv methods of Transform_d for every point and
            // vector.
            var transformed = new CameraSwitchback
            {
                Position = transform.TransformPointInv(camera.Position),
                Forward = transform.TransformVectorInv(camera.Forward),
                Up = transform.TransformVectorInv(camera.Up),
                FieldOfView = camera.FieldOfView,
                Type = camera.Type,
                ViewToWorldScale = camera.ViewToWorldScale,
                HasTarget = camera.HasTarget
            };

            // As in the forward method, Target is carried over only when HasTarget is set.
            if (camera.HasTarget)
                transformed.Target = transform.TransformPointInv(camera.Target);

            return transformed;
        }
    }
}
