// New in the build: written from its callers (Evvirel.Clashes clash-test messages in 030; members used by 013 ClashesAPI).
using System;
using System.Collections.Generic;

namespace Evvirel.Clashes
{
	/// <summary>
	/// A group of clashes: its GUID, name, number and the issue made from it.
	/// </summary>
	public struct SGroup
	{
		public Guid GUID { get; set; }
		public string Name { get; set; }
		public long Number { get; set; }
		public Guid IssueGUID { get; set; }

		public static SGroup Deserialize(byte[] buffer){ SGroup instance = new SGroup(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, ref instance); return instance; }
		public static SGroup Deserialize(System.IO.Stream stream, ref SGroup instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						instance.GUID = new Guid(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream));
						continue;
					case 2:
						instance.Name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 3:
						instance.Number = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 4:
						instance.IssueGUID = new Guid(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream));
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, SGroup instance)
		{
			stream.WriteByte(10);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.GUID.ToByteArray());
			if (instance.Name != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Name);
			}
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
			stream.WriteByte(34);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.IssueGUID.ToByteArray());
		}
		public static byte[] SerializeToBytes(SGroup instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
