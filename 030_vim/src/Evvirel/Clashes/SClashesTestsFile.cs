// New in the build: written from its callers (013 ClashesAPI Export/Import of clash tests to a file).
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	/// <summary>
	/// A file of exported clash tests: its ident and version, then the tests' headers, revisions and
	/// customizations (fields 4, 5, 6), which Import matches by GUID.
	/// </summary>
	public class SClashesTestsFile
	{
		public string Ident;
		public int VersionMajor;
		public int VersionMinor;
		public List<SClashesTest> Tests = new List<SClashesTest>();
		public List<SClashesTestRevision> Revisions = new List<SClashesTestRevision>();
		public List<SClashesTestCustomization> Customizations = new List<SClashesTestCustomization>();

		/// <summary>
		/// Reads until the stream ends, so the whole remaining stream must be this one message.
		/// </summary>
		public static SClashesTestsFile Deserialize(Stream stream)
		{
			var instance = new SClashesTestsFile();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Tests.Add(SClashesTest.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.Revisions.Add(SClashesTestRevision.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.Customizations.Add(SClashesTestCustomization.DeserializeLengthDelimited(stream));
						continue;
					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SClashesTestsFile instance)
		{
			if (instance.Ident != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Ident));
			}
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
			if (instance.Tests != null)
				foreach (var t in instance.Tests)
					writeNested(stream, 34, SClashesTest.SerializeToBytes(t));
			if (instance.Revisions != null)
				foreach (var r in instance.Revisions)
					writeNested(stream, 42, SClashesTestRevision.SerializeToBytes(r));
			if (instance.Customizations != null)
				foreach (var c in instance.Customizations)
					writeNested(stream, 50, SClashesTestCustomization.SerializeToBytes(c));
		}

		static void writeNested(Stream stream, byte keyByte, byte[] data)
		{
			stream.WriteByte(keyByte);
			ProtocolParser.WriteUInt32(stream, (uint)data.Length);
			stream.Write(data, 0, data.Length);
		}
	}
}
