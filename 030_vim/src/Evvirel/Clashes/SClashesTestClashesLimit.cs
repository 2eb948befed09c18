// New in the build: written from its callers (the viewer's clash run reads the test's clash limit,
// SClashesTestCustomization.ClashesLimit.Limit; 0 or less means its default of 1000).
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
    /// <summary>
    /// The most clashes one run of the test takes: Limit as field 1, a varint.
    /// </summary>
    public struct SClashesTestClashesLimit
    {
        public int Limit;

        public static SClashesTestClashesLimit DeserializeLengthDelimited(Stream stream, ref SClashesTestClashesLimit instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                if (keyByte == 8)
                {
                    instance.Limit = (int)ProtocolParser.ReadUInt64(stream);
                    continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static void Serialize(Stream stream, SClashesTestClashesLimit instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.Limit);
        }
    }
}
