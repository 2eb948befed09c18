/*
 * Carries a request or reply about link presets in the Protocol Buffers wire format: a request id,
 * an operation code, and separate repeated lists of presets and order entries for input and
 * output. Parsing first resets code to GetAll and makes sure all four lists exist. It then
 * dispatches each key byte to a reader, and each nested preset or order entry is parsed from its
 * own length-prefixed block. Serialization always writes the id and code, then encodes each list
 * entry into a scratch buffer to get its length prefix. projectReference and projectUUID are
 * neither read nor written by these methods, so they do not survive a round trip.
 */
#pragma warning disable CS0168, CS1591
#region Designer generated code

using pb = global::SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	public class LinkPresetOperation
	{	
		public ralveto.ProjectReference projectReference;
		public string projectUUID;
		/// <summary>
		/// Written as a varint by casting to ulong, so a negative id takes ten bytes, and the read
		/// casts back from ulong to restore it. Unlike code, it is not reset when parsing starts,
		/// so a reused instance keeps its old id when field 1 is absent.
		/// </summary>
		public long db_request_id { get; set; }
		public LinkPresetOperation.Code code { get; set; }
		public System.Collections.Generic.List<LinkPreset> in_presets { get; set; }
		public System.Collections.Generic.List<LinkPresetOrder.Item> in_orders { get; set; }
		public System.Collections.Generic.List<LinkPreset> out_presets { get; set; }
		public System.Collections.Generic.List<LinkPresetOrder.Item> out_orders { get; set; }

		public static LinkPresetOperation Deserialize(Stream stream)
		{
			var instance = new LinkPresetOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static LinkPresetOperation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new LinkPresetOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static LinkPresetOperation DeserializeLength(Stream stream, int length)
		{
			var instance = new LinkPresetOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static LinkPresetOperation Deserialize(byte[] buffer)
		{
			var instance = new LinkPresetOperation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkPresetOperation Deserialize(byte[] buffer, LinkPresetOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkPresetOperation Deserialize(Stream stream, LinkPresetOperation instance)
		{
			// Resets code because an absent field 2 means the value 0 in this format, and a reused
			// instance would otherwise keep its previous code; the lists, by contrast, are kept
			// and appended to.
			instance.code = LinkPresetOperation.Code.GetAll;
			if (instance.in_presets == null)
				instance.in_presets = new List<LinkPreset>();
			if (instance.in_orders == null)
				instance.in_orders = new List<LinkPresetOrder.Item>();
			if (instance.out_presets == null)
				instance.out_presets = new List<LinkPreset>();
			if (instance.out_orders == null)
				instance.out_orders = new List<LinkPresetOrder.Item>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Key 8 is field 1 as a varint (db_request_id) and 16 is field 2 as a varint
				// (code); 26, 34, 42 and 50 are fields 3 to 6, length-delimited, for in_presets,
				// in_orders, out_presets and out_orders in that order.
				switch (keyByte)
				{
					case 8:
						instance.db_request_id = (long)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						// The cast accepts any number, so an undefined value such as 7 becomes a
						// Code with no named member rather than causing an error.
						instance.code = (LinkPresetOperation.Code)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						// Each occurrence adds one element, so repeated entries keep their wire
						// order, which is the list order Serialize writes them in.
						instance.in_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.out_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.out_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					default:
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static LinkPresetOperation DeserializeLengthDelimited(Stream stream, LinkPresetOperation instance)
		{
			instance.code = LinkPresetOperation.Code.GetAll;
			if (instance.in_presets == null)
				instance.in_presets = new List<LinkPreset>();
			if (instance.in_orders == null)
				instance.in_orders = new List<LinkPresetOrder.Item>();
			if (instance.out_presets == null)
				instance.out_presets = new List<LinkPreset>();
			if (instance.out_orders == null)
				instance.out_orders = new List<LinkPresetOrder.Item>();
			// The limit is absolute: the prefix value plus the Position just after the prefix, so
			// the stream must report Position.
			long limit = (long)pb.ProtocolParser.ReadUInt32(stream);
			limit += (long)stream.Position;
			while (true)
			{
				long remain = limit - stream.Position;
				if (remain < 0L)
					throw new InvalidOperationException("Read past max limit");
				if (remain == 0L)
					break;

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.db_request_id = (long)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (LinkPresetOperation.Code)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.out_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.out_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					default:
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static LinkPresetOperation DeserializeLength(Stream stream, int length, LinkPresetOperation instance)
		{
			instance.code = LinkPresetOperation.Code.GetAll;
			if (instance.in_presets == null)
				instance.in_presets = new List<LinkPreset>();
			if (instance.in_orders == null)
				instance.in_orders = new List<LinkPresetOrder.Item>();
			if (instance.out_presets == null)
				instance.out_presets = new List<LinkPreset>();
			if (instance.out_orders == null)
				instance.out_orders = new List<LinkPresetOrder.Item>();
			// The caller supplies the body length, and no prefix is read from the stream.
			long limit = stream.Position + length;
			while (true)
			{
				long remain = limit - stream.Position;
				if (remain < 0L)
					throw new InvalidOperationException("Read past max limit");
				if (remain == 0L)
					break;

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.db_request_id = (long)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (LinkPresetOperation.Code)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.out_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.out_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					default:
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static void Serialize(Stream stream, LinkPresetOperation instance)
		{
			// Id and code are always emitted, even when zero, so data produced here always carries
			// field 2 and does not rely on the GetAll reset when read back.
			stream.WriteByte(8);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.db_request_id);
			stream.WriteByte(16);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.in_presets != null)
			{
				foreach (var item in instance.in_presets)
				{
					stream.WriteByte(26);
					using (var ms = new MemoryStream())
					{
						// Each preset is encoded into a scratch buffer first so that the length
						// prefix written before it is exact; only size bytes of GetBuffer are
						// copied because the internal array can be larger.
						LinkPreset.Serialize(ms, item);
						uint size = (uint)ms.Length;
						pb.ProtocolParser.WriteUInt32(stream, size);
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}
			}			
			if (instance.in_orders != null)
			{
				foreach (var item in instance.in_orders)
				{
					stream.WriteByte(34);
					using (var ms = new MemoryStream())
					{
						// Item.Serialize calls BeforeSerialize, which rewrites each entry's guid
						// from its GUID, so serializing an operation also changes the items in
						// in_orders and out_orders.
						LinkPresetOrder.Item.Serialize(ms, item);
						uint size = (uint)ms.Length;
						pb.ProtocolParser.WriteUInt32(stream, size);
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}
			}
			if (instance.out_presets != null)
			{
				foreach (var item in instance.out_presets)
				{
					stream.WriteByte(42);
					using (var ms = new MemoryStream())
					{
						LinkPreset.Serialize(ms, item);
						uint size = (uint)ms.Length;
						pb.ProtocolParser.WriteUInt32(stream, size);
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}
			}			
			if (instance.out_orders != null)
			{
				foreach (var item in instance.out_orders)
				{
					stream.WriteByte(50);
					using (var ms = new MemoryStream())
					{
						LinkPresetOrder.Item.Serialize(ms, item);
						uint size = (uint)ms.Length;
						pb.ProtocolParser.WriteUInt32(stream, size);
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(LinkPresetOperation instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Codes travel as their numbers, so renumbering a member changes how stored or exchanged
		/// data is read; GetAll is 0, which is also the value parsing falls back to.
		/// </summary>
		public enum Code
		{
			GetAll = 0,
			Add = 1,
			Edit = 2,
			Delete = 3,
            Reorder = 4,
			// Remote codes the notifier (031) forwards
			REQUEST = 10,
			REPLACE_DATA = 11,
			ACCEPTED = 12,
			ERROR = 13,
		}
	}
}
#endregion
