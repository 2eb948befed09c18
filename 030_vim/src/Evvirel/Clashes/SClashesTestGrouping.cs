// New in the build: written from its callers (Evvirel.Clashes clash-test messages in 030; members used by 013 ClashesAPI).
using System;
using System.Collections.Generic;

namespace Evvirel.Clashes
{
	/// <summary>
	/// How the clashes of a clash test are grouped and how group names are formed.
	/// </summary>
	public struct SClashesTestGrouping
	{
		/// <summary>
		/// Grouping rule types. The second names of a value (By*, upper case, *_INFO, Levels, ...)
		/// are the names the viewer's other generations of code use for the same rule.
		/// </summary>
		public enum TypeEnum
		{
			/// <summary>
			/// Aliases share one value, so the number on the wire is the same whichever name is
			/// used. Enum.ToString on such a value may return any of its names, so compare values,
			/// not names.
			/// </summary>
			None = 0, NONE = None,
			Selection = 1, BySelection = Selection, SELECTION = Selection,
			Proximity = 2, ByProximity = Proximity, PROXIMITY = Proximity,
			ChainedProximity = 3, ByChainedProximity = ChainedProximity, CHAINED_PROXIMITY = ChainedProximity,
			Property = 4, ByProperty = Property, PROPERTY = Property,
			StartingLevel = 5,
			AtLevel = 6, Level = AtLevel, Levels = AtLevel, LEVEL = AtLevel, LEVEL_INFO = AtLevel,
			BetweenLevels = 7,
			GridItersection = 8, GridIntersection = GridItersection, Grid = GridItersection, GRID = GridItersection, GRID_INFO = GridItersection,
			PlanIntersection = 9,
			AtLevelAbove = 10,
			Flat = 11, AllInOneGroup = Flat, LevelInOneGroup = Flat,
			Zone = 12, ZONE = Zone, ZONE_INFO = Zone,
			Room = 13, ROOM = Room,
			Area = 14, AREA = Area,
			Space = 15, SPACE = Space,
			Brand_ManufacturerCode = 16,
			/// <summary>
			/// One past the last rule type, that is 17.
			/// </summary>
			end
		}

		/// <summary>
		/// Keys of SClashesNameFormatItem.Key: the parts a group or clash name is made of, as ClashesAPI's
		/// makeGroupName reads them (0 the item's text, 1-4 the name of an object of the clash, 5-10 where the
		/// clash lies, 11-14 a property of an object).
		/// </summary>
		public enum NameFormatKeys
		{
			Unknown = 0,
			ElementA = 1, ElementB = 2, GeometryA = 3, GeometryB = 4,
			Level = 5, GridIntersection = 6, Room = 7, Zone = 8, Area = 9, Space = 10,
			ElementsA = 11, ElementsB = 12,
		}

		/// <summary>
		/// One grouping rule: Type (field 1, TypeEnum) and the settings of the types that carry them.
		/// </summary>
		public struct Item
		{
			/// <summary>
			/// Kept as int, so a type number outside TypeEnum survives a read and a write.
			/// </summary>
			public int Type;
			public SGroupingBySelection Selection;
			public SGroupingByProximity Proximity;
			public SGroupingByChainedProximity ChainedProximity;
			public SGroupingByProperty Property;

			/// <summary>
			/// Reads a varint length, then reads fields until the stream reaches the start position
			/// plus that length. Ending anywhere else means a nested field overran the message,
			/// which throws.
			/// </summary>
			public static Item DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new Item();
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					// Matching the raw byte works because fields 1 to 5 have one-byte keys. A key
					// is field << 3 | wire type, so field 1 as a varint is 8, field 2
					// length-delimited is 2*8+2 = 18, and fields 3 to 5 give 26, 34 and 42.
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							// A negative Type is written as a 64-bit varint, and the cast back
							// truncates it: -1 goes out as 0xFFFFFFFFFFFFFFFF and returns as -1.
							instance.Type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.Selection = SGroupingBySelection.DeserializeLengthDelimited(stream);
							continue;
						case 26:
							instance.Proximity = SGroupingByProximity.DeserializeLengthDelimited(stream);
							continue;
						case 34:
							instance.ChainedProximity = SGroupingByChainedProximity.DeserializeLengthDelimited(stream);
							continue;
						case 42:
							instance.Property = SGroupingByProperty.DeserializeLengthDelimited(stream);
							continue;
						default:
							// Any other key is read in full and skipped; field 0 is never valid,
							// so it signals a corrupt stream.
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Type is always written, but only the settings block of the matching type follows it.
			/// The other settings are dropped even when set, and an unknown type writes no
			/// settings.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, Item instance)
			{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
				switch ((TypeEnum)instance.Type)
				{
					case TypeEnum.Selection: writeNested(stream, 18, ms => SGroupingBySelection.Serialize(ms, instance.Selection)); break;
					case TypeEnum.Proximity: writeNested(stream, 26, ms => SGroupingByProximity.Serialize(ms, instance.Proximity)); break;
					case TypeEnum.ChainedProximity: writeNested(stream, 34, ms => SGroupingByChainedProximity.Serialize(ms, instance.ChainedProximity)); break;
					case TypeEnum.Property: writeNested(stream, 42, ms => SGroupingByProperty.Serialize(ms, instance.Property)); break;
				}
			}
		}

		/// <summary>
		/// The nested message is built in memory first because its length prefix must come before
		/// it. GetBuffer may be larger than the content, hence the explicit ms.Length.
		/// </summary>
		static void writeNested(System.IO.Stream stream, byte keyByte, Action<System.IO.Stream> write)
		{
			stream.WriteByte(keyByte);
			using (var ms = new System.IO.MemoryStream())
			{
				write(ms);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
				stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
			}
		}

		/// <summary>
		/// A null list means the repeated field is absent, and nothing is written for it.
		/// </summary>
		public List<Item> Items;
		public List<SClashesNameFormatItem> NameFormat;

		/// <summary>
		/// Lists already in the given instance are appended to, not replaced, so reusing an
		/// instance merges messages. The result is also returned as a copy of the struct.
		/// </summary>
		public static SClashesTestGrouping DeserializeLengthDelimited(System.IO.Stream stream, ref SClashesTestGrouping instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						if (instance.Items == null)
							instance.Items = new List<Item>();
						instance.Items.Add(Item.DeserializeLengthDelimited(stream));
						continue;
					case 2:
						if (instance.NameFormat == null)
							instance.NameFormat = new List<SClashesNameFormatItem>();
						instance.NameFormat.Add(SClashesNameFormatItem.DeserializeLengthDelimited(stream));
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		/// <summary>
		/// Writes no length prefix of its own, while DeserializeLengthDelimited expects one, so a
		/// caller that nests this message must add it as writeNested does. Items go out as field 1
		/// (key 10) and name-format items as field 2 (key 18), one entry per element.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SClashesTestGrouping instance)
		{
			if (instance.Items != null)
				foreach (var i in instance.Items)
					writeNested(stream, 10, ms => Item.Serialize(ms, i));
			if (instance.NameFormat != null)
				foreach (var i in instance.NameFormat)
				{
					stream.WriteByte(18);
					using (var ms = new System.IO.MemoryStream())
					{
						SClashesNameFormatItem.Serialize(ms, i);
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
					}
				}
		}
	}
}
