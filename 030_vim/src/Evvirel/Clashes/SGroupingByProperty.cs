// New in the build: written from its callers (013 ClashesAPI grouping items, PropertyGroupingRule, GroupingFieldController).
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	/// <summary>
	/// Grouping of clashes by the value of a property: Select (field 1, SGroupingSelection) names
	/// the objects whose property is read, Condition (field 2, stored as SClashTestIgnoreRule
	/// stores its condition) names the property.
	/// </summary>
	public struct SGroupingByProperty
	{
		public enum SelectionEnum
		{
			ElementA = SGroupingSelection.AllFirst,
			ElementB = SGroupingSelection.IntersectedFirst,
			GeometryA = SGroupingSelection.AllGeometry,
			GeometryB = SGroupingSelection.IntersectedGeometry,
		}

		public int Select;
		public ralveto.Project.Props5.Search.PropertyCondition Condition;

		public static SGroupingByProperty DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SGroupingByProperty();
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
					case 18:
						instance.Condition = new ralveto.Project.Props5.Search.PropertyCondition(vim.SearchProto.PropertyCondition.Deserialize(ProtocolParser.ReadBytes(stream)));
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

		public static void Serialize(Stream stream, SGroupingByProperty instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Select);
			if (instance.Condition != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, vim.SearchProto.PropertyCondition.SerializeToBytes(instance.Condition.create()));
			}
		}
	}
}
