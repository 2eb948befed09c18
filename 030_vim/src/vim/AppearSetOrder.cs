#pragma warning disable CS0168, CS1591
using pb = global::SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vim
{
	/// <summary>
	/// The user order of the appear sets, in the same wire form as LinkPresetOrder: field 1 holds
	/// the items, each with the set guid as text (1) and its order (2).
	/// </summary>
	public class AppearSetOrder
	{
		public List<AppearSetOrder.Item> Items { get; set; }

		public static AppearSetOrder Deserialize(byte[] buffer)
		{
			var instance = new AppearSetOrder();
			instance.Items = new List<AppearSetOrder.Item>();
			using (var stream = new MemoryStream(buffer))
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							instance.Items.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
							continue;
						default:
							pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							pb.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, AppearSetOrder instance)
		{
			if (instance.Items != null)
			{
				foreach (var item in instance.Items)
				{
					stream.WriteByte(10);
					using (var ms = new MemoryStream())
					{
						AppearSetOrder.Item.Serialize(ms, item);
						pb.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						ms.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(AppearSetOrder instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		public string ToBase64String()
		{
			return Convert.ToBase64String(SerializeToBytes(this));
		}

		/// <summary>
		/// Returns null for null or empty input and for any decode or parse error, after logging it.
		/// </summary>
		public static AppearSetOrder FromBase64String(string base64String)
		{
			try {
				if (string.IsNullOrEmpty(base64String))
					return null;
				return AppearSetOrder.Deserialize(Convert.FromBase64String(base64String));
			} catch (Exception e) {
				amazon.lib.Log.Write("Error parsing AppearSetOrder : {0}", e.Message);
				return null;
			}
		}

		public class Item
		{
			public string guid { get; set; }

			public Guid GUID { get; set; }

			// Sets the wire text from GUID; an empty GUID gives no text.
			public void update_guid()
			{
				guid = GUID != Guid.Empty ? GUID.ToString() : null;
			}

			public int Order { get; set; }

			public static AppearSetOrder.Item DeserializeLengthDelimited(Stream stream)
			{
				var instance = new AppearSetOrder.Item();
				long limit = pb.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							// Text that is not a valid Guid reads as Guid.Empty.
							Guid g;
							instance.guid = pb.ProtocolParser.ReadString(stream);
							instance.GUID = Guid.TryParse(instance.guid, out g) ? g : Guid.Empty;
							continue;
						case 16:
							instance.Order = (int)pb.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							pb.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if (stream.Position != limit)
					throw new InvalidOperationException("Read past max limit");
				return instance;
			}

			public static void Serialize(Stream stream, AppearSetOrder.Item instance)
			{
				// guid is made again from GUID, so an empty GUID is not written, as in LinkPresetOrder.Item.
				instance.update_guid();
				if (instance.guid != null)
				{
					stream.WriteByte(10);
					pb.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.guid));
				}
				stream.WriteByte(16);
				pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.Order);
			}
		}
	}
}
