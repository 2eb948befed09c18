// New in the build: written from its callers (Evvirel.Clashes clash-test messages in 030; members used by 013 ClashesAPI).
using System;
using System.Collections.Generic;

namespace Evvirel.Clashes
{
	/// <summary>
	/// A linked model of a clash test, kept by its scene-bind unique id and display name.
	/// </summary>
	public class SPermanentLinkIdNamed
	{
		/// <summary>
		/// Field 1; it is always written, so 0 is sent explicitly.
		/// </summary>
		public long sceneBindUniqueId { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// Reads into a fresh instance, so a missing Name stays null.
		/// </summary>
		public static SPermanentLinkIdNamed DeserializeLengthDelimited(System.IO.Stream stream){ SPermanentLinkIdNamed instance = new SPermanentLinkIdNamed(); DeserializeLengthDelimited(stream, instance); return instance; }
		/// <summary>
		/// Fills the given instance field by field until the length prefix is used up. Fields
		/// absent from the stream keep their earlier values, and unknown fields are skipped.
		/// </summary>
		public static SPermanentLinkIdNamed DeserializeLengthDelimited(System.IO.Stream stream, SPermanentLinkIdNamed instance)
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
						instance.sceneBindUniqueId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 2:
						instance.Name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
		/// No length prefix is written; a caller that nests the message must add it. The id always
		/// goes out under key 8. The name goes out under key 18 only when it is non-null, so a null
		/// name reads back as null and an empty name reads back as empty.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SPermanentLinkIdNamed instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
			if (instance.Name != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Name);
			}
		}
	}
}
