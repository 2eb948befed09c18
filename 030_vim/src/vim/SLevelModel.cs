// New in the build: written from its caller (the viewer's VisualTabModelImpl keeps the project's level in the
// mixed settings as this message, base64), beside SGridModels and SZonesModel in SGridModels.cs.
using System.IO;
using SilentOrbit.ProtocolBuffers;
using sPermanentLinkIdNamed = Evvirel.Clashes.SPermanentLinkIdNamed;

namespace vim
{
	/// <summary>
	/// The level the visual settings use: the linked model's level (field 1, a length-delimited link)
	/// and whether the level above a point is taken (field 2, a bool).
	/// </summary>
	public struct SLevelModel
	{
		public sPermanentLinkIdNamed linkIdNamed;
		public bool IsUseLevelAbovePoint { get; set; }

		public static SLevelModel Deserialize(byte[] buffer)
		{
			var instance = default(SLevelModel);
			using (var stream = new MemoryStream(buffer))
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 1:
							instance.linkIdNamed = sPermanentLinkIdNamed.DeserializeLengthDelimited(stream);
							continue;
						case 2:
							instance.IsUseLevelAbovePoint = ProtocolParser.ReadBool(stream);
							continue;
						default:
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SLevelModel instance)
		{
			if (instance.linkIdNamed != null)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					sPermanentLinkIdNamed.Serialize(ms, instance.linkIdNamed);
					ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
			stream.WriteByte(16);
			ProtocolParser.WriteBool(stream, instance.IsUseLevelAbovePoint);
		}

		public static byte[] SerializeToBytes(SLevelModel instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
