// New in the build: written from its callers (vim.SGridModels in vim.3.cs).
using System;
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// A linked model of the grid settings, kept by its scene-bind unique id and display name.
	/// </summary>
	public class sPermanentLinkIdNamed
	{
		public long sceneBindUniqueId { get; set; }
		public string Name { get; set; }

		public static sPermanentLinkIdNamed Deserialize(System.IO.Stream stream){ sPermanentLinkIdNamed instance = new sPermanentLinkIdNamed(); Deserialize(stream, instance); return instance; }
		public static sPermanentLinkIdNamed DeserializeLengthDelimited(System.IO.Stream stream){ sPermanentLinkIdNamed instance = new sPermanentLinkIdNamed(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static sPermanentLinkIdNamed Deserialize(byte[] buffer){ sPermanentLinkIdNamed instance = new sPermanentLinkIdNamed(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static sPermanentLinkIdNamed Deserialize(System.IO.Stream stream, sPermanentLinkIdNamed instance)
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
			return instance;
		}
		public static sPermanentLinkIdNamed DeserializeLengthDelimited(System.IO.Stream stream, sPermanentLinkIdNamed instance)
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
		public static void Serialize(System.IO.Stream stream, sPermanentLinkIdNamed instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
			if (instance.Name != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Name);
			}
		}
		public static byte[] SerializeToBytes(sPermanentLinkIdNamed instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
