// New in the build: written from its callers (013 ClashesAPI grouping items, GroupingPopup rules, GroupingFieldController).
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	/// <summary>
	/// Values of SGroupingBySelection.Select and SGroupingByProperty.Select: which objects of a clash
	/// name its group (all or intersected objects of element A, or of the clash geometry).
	/// </summary>
	public static class SGroupingSelection
	{
		public const int AllFirst = 0;
		public const int IntersectedFirst = 1;
		public const int AllGeometry = 2;
		public const int IntersectedGeometry = 3;
	}

	/// <summary>
	/// Grouping of clashes by the objects of one side: Select (field 1).
	/// </summary>
	public struct SGroupingBySelection
	{
		public enum SelectionEnum
		{
			ElementA = SGroupingSelection.AllFirst,
			ElementB = SGroupingSelection.IntersectedFirst,
			GeometryA = SGroupingSelection.AllGeometry,
			GeometryB = SGroupingSelection.IntersectedGeometry,
		}

		public int Select;

		public static SGroupingBySelection DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SGroupingBySelection();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Select = (int)ProtocolParser.ReadUInt64(stream);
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

		public static void Serialize(Stream stream, SGroupingBySelection instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Select);
		}
	}
}
