// New in the build: written from its callers (Evvirel.Clashes clash-test messages in 030; members used by 013 ClashesAPI).
using System;
using System.Collections.Generic;

namespace Evvirel.Clashes
{
	/// <summary>
	/// A reference to a search set of a clash test: the set's GUID and its folder path.
	/// </summary>
	public class SSearchSetRef
	{
		/// <summary>
		/// Field 1, sent as the 16 bytes of Guid.ToByteArray.
		/// </summary>
		public Guid GUID { get; set; }
		/// <summary>
		/// One string per folder level, in order; null when the message has none.
		/// </summary>
		public List<string> path { get; set; }

		public static SSearchSetRef DeserializeLengthDelimited(System.IO.Stream stream){ SSearchSetRef instance = new SSearchSetRef(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static SSearchSetRef DeserializeLengthDelimited(System.IO.Stream stream, SSearchSetRef instance)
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
						// The Guid(byte[]) constructor accepts exactly 16 bytes and throws
						// otherwise. Its byte order pairs with ToByteArray, so a value written by
						// Serialize reads back unchanged.
						instance.GUID = new Guid(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream));
						continue;
					case 2:
						if (instance.path == null)
							instance.path = new List<string>();
						// Each repeated field-2 entry is appended, so the wire order is kept; an
						// existing list in the given instance is extended, not replaced.
						instance.path.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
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
		public static void Serialize(System.IO.Stream stream, SSearchSetRef instance)
		{
			// The GUID is always written. No length prefix for the whole message is written, so a
			// caller that nests it must add one.
			stream.WriteByte(10);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.GUID.ToByteArray());
			// A null or empty path writes nothing, and either one reads back as null.
			if (instance.path != null)
				foreach (var i in instance.path)
				{
					stream.WriteByte(18);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, i);
				}
		}
	}
}
