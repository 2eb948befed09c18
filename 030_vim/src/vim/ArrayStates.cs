// New in the build: written from its callers (Props5.ArrayStates.ConvertToProto/FromProto and ExportToIFC's reader).
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Wire form of a bit array (ralveto.Project.Props5.ArrayStates): Count bits packed in 64-bit words,
    /// and the id of the owner in its factory. Fields: Count = 1 (varint), Bits = 2 (repeated varint),
    /// IdInFactory = 3 (varint).
    /// </summary>
    public class ArrayStates
    {
        public int Count { get; set; }
        public List<long> Bits { get; set; } = new List<long>();
        public int IdInFactory { get; set; }

        public static ArrayStates Deserialize(Stream stream)
        {
            var instance = new ArrayStates();
            Deserialize(stream, instance);
            return instance;
        }

        public static ArrayStates DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ArrayStates();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ArrayStates Deserialize(byte[] buffer)
        {
            var instance = new ArrayStates();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ArrayStates Deserialize(Stream stream, ArrayStates instance)
        {
            if (instance.Bits == null)
                instance.Bits = new List<long>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                ReadField(stream, keyByte, instance);
            }
            return instance;
        }

        public static ArrayStates DeserializeLengthDelimited(Stream stream, ArrayStates instance)
        {
            if (instance.Bits == null)
                instance.Bits = new List<long>();
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                ReadField(stream, keyByte, instance);
            }
            if (stream.Position != limit)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        static void ReadField(Stream stream, int keyByte, ArrayStates instance)
        {
            switch (keyByte)
            {
                case 8: instance.Count = (int)ProtocolParser.ReadUInt64(stream); break;
                case 16: instance.Bits.Add((long)ProtocolParser.ReadUInt64(stream)); break;
                case 24: instance.IdInFactory = (int)ProtocolParser.ReadUInt64(stream); break;
                default:
                    var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                    if (key.Field == 0)
                        throw new IOException("Invalid field id: 0, something went wrong in the stream");
                    ProtocolParser.SkipKey(stream, key);
                    break;
            }
        }

        public static void Serialize(Stream stream, ArrayStates instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Count);
            if (instance.Bits != null)
            {
                foreach (var b in instance.Bits)
                {
                    stream.WriteByte(16);
                    ProtocolParser.WriteUInt64(stream, (ulong)b);
                }
            }
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.IdInFactory);
        }

        public static byte[] SerializeToBytes(ArrayStates instance)
        {
            using (var ms = new MemoryStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
