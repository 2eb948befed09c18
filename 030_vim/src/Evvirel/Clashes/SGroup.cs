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
		/// <summary>Bits 0-1 review status, bit 2 new, bit 3 clashing (as SClash.state).</summary>
		public long state { get; set; }
		/// <summary>The linked model most of the group's clashes lie in; Box and Camera are relative to it.</summary>
		public long sceneBindUniqueId { get; set; }
		public SBox Box { get; set; }
		public SCamera Camera { get; set; }
		/// <summary>Field 9 (the next free number), UTC ticks: when the group's issue was approved; read by the viewer's issue sync.</summary>
		public DateTime ApprovedAt { get; set; }
		/// <summary>Local cache row id and unsaved-change mark; not serialized.</summary>
		public long db_id;
		public bool changed;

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
					case 5:
						instance.state = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 6:
						instance.sceneBindUniqueId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 7:
						instance.Box = SBox.DeserializeLengthDelimited(stream);
						continue;
					case 8:
						instance.Camera = SCamera.DeserializeLengthDelimited(stream);
						continue;
					case 9:
						instance.ApprovedAt = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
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
			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.state);
			stream.WriteByte(48);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
			if (instance.Box != null)
			{
				stream.WriteByte(58);
				using (var ms = new System.IO.MemoryStream())
				{
					SBox.Serialize(ms, instance.Box);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
			if (instance.Camera != null)
			{
				stream.WriteByte(66);
				using (var ms = new System.IO.MemoryStream())
				{
					SCamera.Serialize(ms, instance.Camera);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
			stream.WriteByte(72);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ApprovedAt.Ticks);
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
