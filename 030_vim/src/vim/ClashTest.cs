// New in the build: written from its callers (vim.SMarkerApi clash_tests; 009 ClashesWindow).
using System;
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// A clash test exchanged with a CAD host together with its clashes: the test's guid, name and tolerance
	/// (field 3, a float).
	/// </summary>
	public class ClashTest
	{
		public string guid { get; set; }
		public string name { get; set; }
		public float tolerance { get; set; }

		public static ClashTest DeserializeLengthDelimited(System.IO.Stream stream){ ClashTest instance = new ClashTest(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static ClashTest DeserializeLengthDelimited(System.IO.Stream stream, ClashTest instance)
		{
			// The message starts with a varint byte count, and limit becomes the absolute position
			// where this message ends, so the loop stops there even if more data follows.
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
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 2:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 3:
						// Field 3 is fixed32: four little-endian bytes read as a float.
						instance.tolerance = new System.IO.BinaryReader(stream).ReadSingle();
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						// break only leaves the switch, and the loop goes on after the unknown
						// field has been skipped.
						break;
				}
			}
			// A field whose payload ran past the length prefix ends up here and throws.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, ClashTest instance)
		{
			// Writes only the body, with no length prefix, so a caller that feeds
			// DeserializeLengthDelimited must write the byte count first. Key bytes are field << 3
			// | wire type: 10 = 1<<3|2 and 18 = 2<<3|2 for strings, 29 = 3<<3|5 for the fixed32
			// float.
			if (instance.guid != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.guid);
			}
			if (instance.name != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
			}
			// A zero tolerance is omitted; a reader then keeps the default 0, so the value still
			// round-trips.
			if (instance.tolerance != 0)
			{
				stream.WriteByte(29);
				stream.Write(BitConverter.GetBytes(instance.tolerance), 0, 4);
			}
		}
	}
}
