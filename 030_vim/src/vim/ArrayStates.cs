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

        public static ArrayStates Deserialize(byte[] buffer)
        {
            var res = new ArrayStates();
            using (var stream = new MemoryStream(buffer))
                while (stream.Position < stream.Length)
                {
                    var key = ProtocolParser.ReadKey((byte)stream.ReadByte(), stream);
                    switch (key.Field)
                    {
                        case 1: res.Count = (int)ProtocolParser.ReadUInt64(stream); break;
                        case 2: res.Bits.Add((long)ProtocolParser.ReadUInt64(stream)); break;
                        case 3: res.IdInFactory = (int)ProtocolParser.ReadUInt64(stream); break;
                        default: ProtocolParser.SkipKey(stream, key); break;
                    }
                }
            return res;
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
