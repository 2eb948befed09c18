// New in the build: written from its callers (Evvirel.Clashes clash-test messages in 030; members used by 013 ClashesAPI).
using System;
using System.Collections.Generic;

namespace Evvirel.Clashes
{
	/// <summary>
	/// Which linked model gives the levels of a clash test, and whether the level above a clash is used.
	/// </summary>
	public struct SClashesTestLevelModel
	{
		/// <summary>
		/// A class reference inside a struct: copies of the struct share the same object, and null
		/// means the field is absent.
		/// </summary>
		public SPermanentLinkIdNamed linkIdNamed;
		public bool IsUseThisSettings { get; set; }
		public bool IsUseLevelAboveClash { get; set; }

		/// <summary>
		/// Reads fields 1 to 3 until the length prefix is used up. Unknown fields are skipped, and
		/// fields not present keep the values the instance already had.
		/// </summary>
		public static SClashesTestLevelModel DeserializeLengthDelimited(System.IO.Stream stream, ref SClashesTestLevelModel instance)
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
						// An existing link object is filled in place rather than replaced, so
						// fields missing from the stream keep its old values.
						if (instance.linkIdNamed == null)
							instance.linkIdNamed = SPermanentLinkIdNamed.DeserializeLengthDelimited(stream);
						else
							SPermanentLinkIdNamed.DeserializeLengthDelimited(stream, instance.linkIdNamed);
						continue;
					case 2:
						instance.IsUseThisSettings = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 3:
						instance.IsUseLevelAboveClash = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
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
		/// No length prefix is written here; the caller must supply it. The link is written only
		/// when set, under key 10 (field 1, length-delimited). The two flags always follow as keys
		/// 16 and 24, so false values are sent explicitly.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SClashesTestLevelModel instance)
		{
			if (instance.linkIdNamed != null)
			{
				stream.WriteByte(10);
				using (var ms = new System.IO.MemoryStream())
				{
					SPermanentLinkIdNamed.Serialize(ms, instance.linkIdNamed);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsUseThisSettings);
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsUseLevelAboveClash);
		}
	}
}
