#pragma warning disable CS1591

namespace Notifier.protocol
{
	/// <summary>
	/// The sheet and view port a master viewer shows (master property SheetPort): field 1 the sheet
	/// document's UUID, field 2 the port's id, both strings; a missing sheet means none is shown.
	/// </summary>
	public partial class SheetPort
	{
		public string SheetId { get; set; }
		public string PortId { get; set; }

		public static SheetPort Deserialize(byte[] buffer)
		{
			var instance = new SheetPort();
			using (var ms = new global::System.IO.MemoryStream(buffer))
			{
				while (ms.Position < ms.Length)
				{
					int keyByte = ms.ReadByte();
					var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, ms);
					switch (key.Field)
					{
						case 1: instance.SheetId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(ms); break;
						case 2: instance.PortId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(ms); break;
						default: global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(ms, key); break;
					}
				}
			}
			return instance;
		}

		public static byte[] SerializeToBytes(SheetPort instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				// Length-delimited fields (wire type 2): key = field << 3 | 2.
				if (instance.SheetId != null)
				{
					ms.WriteByte(10);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(ms, instance.SheetId);
				}
				if (instance.PortId != null)
				{
					ms.WriteByte(18);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(ms, instance.PortId);
				}
				return ms.ToArray();
			}
		}
	}
}
