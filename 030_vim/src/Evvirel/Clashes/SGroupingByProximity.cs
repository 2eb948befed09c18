// New in the build: written from its callers (013 ClashesAPI grouping items, ProximityGroupingRule, ClashTestsManager).
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	/// <summary>
	/// Grouping of clashes that lie within Distance (field 1, feet) of each other.
	/// </summary>
	public struct SGroupingByProximity
	{
		public float Distance;

		public static SGroupingByProximity DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SGroupingByProximity();
			// Tag 13 is field 1 with wire type 5 (1 << 3 | 5), a fixed four-byte little-endian
			// float, which BinaryReader.ReadSingle reads directly.
			var binaryReader = new BinaryReader(stream);
			long limit = ProtocolParser.ReadUInt32(stream);
			// The limit is absolute: a one-byte prefix of 5 read from position 0 leaves Position
			// at 1, so reading stops at position 6.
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
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						// An unknown field is skipped, and the loop goes on to the next key.
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, SGroupingByProximity instance)
		{
			// Disposing this writer would also close the caller's stream, so it is never disposed.
			var binaryWriter = new BinaryWriter(stream);
			stream.WriteByte(13);
			binaryWriter.Write(instance.Distance);
			binaryWriter.Flush();
		}
	}
}
