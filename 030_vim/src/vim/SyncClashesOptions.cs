// New in the build: written from its callers (vim.SceneDescContent; 009 ClashesWindow).
using System;
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// Options of syncing clash tests with issues, stored with the scene description.
	/// </summary>
	public class SyncClashesOptions
	{
		/// <summary>Navisworks clash status, in NavisworksClashStatus order; None (no mapping) after the last.</summary>
		public enum StatusNEnum { New, Active, Approved, Resolved, Reviewed, NUM, None = NUM }
		/// <summary>Issue status (High/VeryHigh: the older names of Solved/InProgress); None ignores.</summary>
		public enum StatusREnum { Open, InProgress, Solved, Closed, None, Num, Ignore = None, VeryHigh = InProgress, High = Solved }

		public bool MatchTestsByGUIDorName { get; set; }
		public bool ClashBoxHeightAsLevel { get; set; }

		public static SyncClashesOptions DeserializeLengthDelimited(System.IO.Stream stream){ SyncClashesOptions instance = new SyncClashesOptions(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static SyncClashesOptions DeserializeLengthDelimited(System.IO.Stream stream, SyncClashesOptions instance)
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
						instance.MatchTestsByGUIDorName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 2:
						instance.ClashBoxHeightAsLevel = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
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
		public static void Serialize(System.IO.Stream stream, SyncClashesOptions instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.MatchTestsByGUIDorName);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.ClashBoxHeightAsLevel);
		}
	}

	/// <summary>
	/// Presets of syncing clash tests with issues, stored with the scene description.
	/// </summary>
	public class SyncClashesPresets
	{
		public bool KeyAsGuid { get; set; }

		public static SyncClashesPresets DeserializeLengthDelimited(System.IO.Stream stream){ SyncClashesPresets instance = new SyncClashesPresets(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static SyncClashesPresets DeserializeLengthDelimited(System.IO.Stream stream, SyncClashesPresets instance)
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
						instance.KeyAsGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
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
		public static void Serialize(System.IO.Stream stream, SyncClashesPresets instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.KeyAsGuid);
		}
	}
}
