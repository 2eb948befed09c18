// New in the build: written from its callers (013 ClashesAPI grouping items, ProximityGroupingRule).
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	/// <summary>
	/// Grouping of clashes chained by Distance (field 1, feet, between neighbours) up to
	/// MaxChainLength (field 2, feet, between the first and the last clash of a chain).
	/// </summary>
	public struct SGroupingByChainedProximity
	{
		public float Distance;
		public float MaxChainLength;

		public static SGroupingByChainedProximity DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SGroupingByChainedProximity();
			var binaryReader = new BinaryReader(stream);
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 13:
						instance.Distance = binaryReader.ReadSingle();
						continue;
					case 21:
						instance.MaxChainLength = binaryReader.ReadSingle();
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, SGroupingByChainedProximity instance)
		{
			var binaryWriter = new BinaryWriter(stream);
			stream.WriteByte(13);
			binaryWriter.Write(instance.Distance);
			binaryWriter.Flush();
			stream.WriteByte(21);
			binaryWriter.Write(instance.MaxChainLength);
			binaryWriter.Flush();
		}
	}
}
