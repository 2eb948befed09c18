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
		public List<SClashesNameFormatItem> NameFormat;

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
		public static void Serialize(System.IO.Stream stream, SClashesTestGrouping instance)
		{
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
