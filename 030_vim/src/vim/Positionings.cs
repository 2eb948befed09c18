// New in the build: written from its callers (vimexp.EntityExport.SavePositioningsToDb, the viewer's SceneBuilder,
// the DorviLin positioning RPC, ExportToIFC's reader), in the style of ImportLocalLocation.
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// The positionings of a model as one blob: field 1 repeats a Positioning message whose field 1 is
	/// Name and field 2 is Transform.
	/// </summary>
	public class Positionings
	{
		public List<Positioning> list { get; set; }

		/// <summary>
		/// Reads the whole buffer as the top-level message. Every key is decoded with ReadKey, each
		/// field 1 becomes one Positioning in stream order, and any other nonzero field is skipped.
		/// An empty buffer gives an empty list.
		/// </summary>
		public static Positionings Deserialize(byte[] buffer)
		{
			Positionings instance = new Positionings { list = new List<Positioning>() };
			using (var stream = new System.IO.MemoryStream(buffer))
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 1)
					{
						instance.list.Add(ReadPositioning(stream));
						continue;
					}
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
				}
			}
			return instance;
		}

		static Positioning ReadPositioning(System.IO.Stream stream)
		{
			var p = new Positioning();
			// The length prefix plus the current position gives the end offset. For example, a
			// prefix of 40 read at position 7 sets the limit to 47, and fields are read until the
			// position reaches it.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)stream.ReadByte(), stream);
				switch (key.Field)
				{
					case 1:
						p.Name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 2:
						// Transform is stored length-prefixed, which matches the WriteBytes call
						// in SerializeToBytes.
						p.Transform = Transform_d.DeserializeLengthDelimited(stream);
						continue;
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					default:
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return p;
		}

		public static byte[] SerializeToBytes(Positionings instance)
		{
			using (var stream = new System.IO.MemoryStream())
			{
				// A null list writes nothing, so it serializes to an empty array and reads back as
				// an empty list, not null.
				if (instance.list != null)
					foreach (var p in instance.list)
					{
						stream.WriteByte(10);
						using (var ms = new System.IO.MemoryStream())
						{
							// A null Name or Transform is left out and stays null when read back.
							if (p.Name != null)
							{
								ms.WriteByte(10);
								SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(ms, p.Name);
							}
							if (p.Transform != null)
							{
								ms.WriteByte(18);
								var t = Transform_d.SerializeToBytes(p.Transform);
								SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(ms, t);
							}
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
							// GetBuffer returns the stream's whole backing array, which can be
							// longer than what was written. That is why only ms.Length bytes are
							// copied after the prefix.
							stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
						}
					}
				return stream.ToArray();
			}
		}
	}
}
