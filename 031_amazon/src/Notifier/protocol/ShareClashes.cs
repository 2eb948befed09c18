/*
 * Reads and writes the clash-sharing message and its nested types through small local helpers
 * instead of per-type read loops. WriteVarint and WriteMessage build the output, while Read and
 * ReadLengthDelimited walk the keys and call a per-type lambda that returns false for fields it
 * does not know. ShareClashes.SerializeToBytes emits storage as bytes and each ClashV50 as a
 * nested message. ClashesV70 has its own byte entry points, so the storage blob can be built and
 * parsed separately from the outer message. Repeated fields append in the order their entries
 * appear.
 */
#pragma warning disable CS1591

// Written from the viewer's callers (NetworkClient, SceneBuilder, TreeModelScene): the clashes a
// master viewer publishes to its followers. Flat: storage holds a vim.SMarker.ClashStorage and
// clashesV50 the red flags of each clash; PerLayer: storage holds a ClashesV70; PerLayerCmp: that
// storage compressed. None (an empty message) resets the followers' clashes. A large storage is
// uploaded and only its hash is sent.
namespace Notifier.protocol
{
	public enum ShareClashFormat
	{
		None = 0,
		Flat = 1,
		PerLayer = 2,
		PerLayerCmp = 3,
	}

	public partial class ShareClashes
	{
		/// <summary>
		/// Holds a ShareClashFormat value as int; nothing here checks that it is in range.
		/// </summary>
		public int format { get; set; }
		public byte[] storage { get; set; }
		/// <summary>
		/// Null unless field 3 occurs; Deserialize creates the list only on the first entry.
		/// </summary>
		public System.Collections.Generic.List<ClashV50> clashesV50 { get; set; }
		public bool refIsOpague { get; set; }
		public int clashIndex { get; set; }
		/// <summary>
		/// Written as the raw 64-bit pattern, so a negative hash takes ten varint bytes and reads
		/// back unchanged through the (long) cast.
		/// </summary>
		public long hash { get; set; }

		public partial class ClashV50
		{
			public bool IsRedFirst { get; set; }
			public bool IsRedSecond { get; set; }
		}

		public partial class ClashesV70
		{
			public System.Collections.Generic.List<ClashV70> items { get; set; }
		}

		public partial class ClashV70
		{
			/// <summary>RGBA, r in the high byte.</summary>
			public int color { get; set; }
			public bool isOpaque { get; set; }
			public System.Collections.Generic.List<ClashV70Item> items { get; set; }
		}

		public partial class ClashV70Item
		{
			public ulong sceneBindUniqueId { get; set; }
			public ulong evvirelId { get; set; }
			/// <summary>Point-cloud parts: centre then contact points, [x, y, z, ...].</summary>
			public System.Collections.Generic.List<float> center { get; set; }
		}
	}
}

// Serializer
namespace Notifier.protocol
{
	public partial class ShareClashes
	{
		public static ShareClashes Deserialize(byte[] buffer)
		{
			var instance = new ShareClashes();
			// The whole buffer is the message, so its length is the read limit, and data that ends
			// before the limit throws.
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Read(ms, ms.Length, (field, s) =>
				{
					switch (field)
					{
						case 1: instance.format = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(s); return true;
						case 2: instance.storage = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(s); return true;
						case 3:
							if (instance.clashesV50 == null)
								instance.clashesV50 = new global::System.Collections.Generic.List<ClashV50>();
							// ClashV50.Read consumes its own length prefix, so each entry is
							// bounded on its own.
							instance.clashesV50.Add(ClashV50.Read(s));
							return true;
						case 4: instance.refIsOpague = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(s); return true;
						case 5: instance.clashIndex = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(s); return true;
						case 6: instance.hash = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(s); return true;
					}
					// Returning false makes Read skip the field with SkipKey, which is how unknown
					// fields are passed over.
					return false;
				});
			return instance;
		}

		public static byte[] SerializeToBytes(ShareClashes instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				// Varint fields (wire type 0): key = field << 3; negative ints take ten bytes, as in protobuf's int32.
				WriteVarint(ms, 1, (ulong)(long)instance.format);
				if (instance.storage != null)
				{
					// 18 is field 2 with wire type 2; WriteBytes adds the length prefix before the
					// blob.
					ms.WriteByte(18);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(ms, instance.storage);
				}
				// Each clash becomes its own key-26 entry, a repeated field rather than one packed
				// block.
				if (instance.clashesV50 != null)
					foreach (var it in instance.clashesV50)
						WriteMessage(ms, 26, it.Write);
				// The bool and int fields are always written; a default instance gives 8, 0, 32,
				// 0, 40, 0, 48, 0.
				WriteVarint(ms, 4, instance.refIsOpague ? 1UL : 0UL);
				WriteVarint(ms, 5, (ulong)(long)instance.clashIndex);
				WriteVarint(ms, 6, (ulong)instance.hash);
				return ms.ToArray();
			}
		}

		public partial class ClashV50
		{
			internal static ClashV50 Read(global::System.IO.Stream stream)
			{
				var instance = new ClashV50();
				ReadLengthDelimited(stream, (field, s) =>
				{
					switch (field)
					{
						case 1: instance.IsRedFirst = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(s); return true;
						case 2: instance.IsRedSecond = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(s); return true;
					}
					return false;
				});
				return instance;
			}

			internal void Write(global::System.IO.Stream ms)
			{
				WriteVarint(ms, 1, IsRedFirst ? 1UL : 0UL);
				WriteVarint(ms, 2, IsRedSecond ? 1UL : 0UL);
			}
		}

		public partial class ClashesV70
		{
			public static ClashesV70 Deserialize(byte[] buffer)
			{
				// The list exists even for an empty buffer, so callers can iterate without a null
				// check.
				var instance = new ClashesV70 { items = new global::System.Collections.Generic.List<ClashV70>() };
				using (var ms = new global::System.IO.MemoryStream(buffer))
					Read(ms, ms.Length, (field, s) =>
					{
						// Only field 1 carries entries; anything else is skipped.
						if (field != 1)
							return false;
						instance.items.Add(ClashV70.Read(s));
						return true;
					});
				return instance;
			}

			public static byte[] SerializeToBytes(ClashesV70 instance)
			{
				using (var ms = new global::System.IO.MemoryStream())
				{
					if (instance.items != null)
						foreach (var it in instance.items)
							WriteMessage(ms, 10, it.Write);
					return ms.ToArray();
				}
			}
		}

		public partial class ClashV70
		{
			internal static ClashV70 Read(global::System.IO.Stream stream)
			{
				var instance = new ClashV70 { items = new global::System.Collections.Generic.List<ClashV70Item>() };
				ReadLengthDelimited(stream, (field, s) =>
				{
					switch (field)
					{
						// color is RGBA with red in the high byte, so any red of 128 or above
						// makes a negative int. That value is written sign-extended in ten bytes
						// and restored by the (int) cast; 0xFF0000FF reads back as -16776961.
						case 1: instance.color = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(s); return true;
						case 2: instance.isOpaque = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(s); return true;
						// Each item reads its own length prefix, so items follow one another
						// inside this clash's limit.
						case 3: instance.items.Add(ClashV70Item.Read(s)); return true;
					}
					return false;
				});
				return instance;
			}

			internal void Write(global::System.IO.Stream ms)
			{
				// The long cast keeps the sign, matching the (int) truncation in Read.
				WriteVarint(ms, 1, (ulong)(long)color);
				WriteVarint(ms, 2, isOpaque ? 1UL : 0UL);
				if (items != null)
					foreach (var it in items)
						WriteMessage(ms, 26, it.Write);
			}
		}

		public partial class ClashV70Item
		{
			internal static ClashV70Item Read(global::System.IO.Stream stream)
			{
				var instance = new ClashV70Item();
				ReadLengthDelimited(stream, (field, s) =>
				{
					switch (field)
					{
						case 1: instance.sceneBindUniqueId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(s); return true;
						case 2: instance.evvirelId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(s); return true;
						case 3:
							// Packed fixed32 floats, little-endian.
							var bytes = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(s);
							if (instance.center == null)
								instance.center = new global::System.Collections.Generic.List<float>(bytes.Length / 4);
							for (int i = 0; i + 4 <= bytes.Length; i += 4)
								instance.center.Add(global::System.BitConverter.ToSingle(bytes, i));
							return true;
					}
					return false;
				});
				return instance;
			}

			internal void Write(global::System.IO.Stream ms)
			{
				WriteVarint(ms, 1, sceneBindUniqueId);
				WriteVarint(ms, 2, evvirelId);
				if (center != null && center.Count > 0)
				{
					// Each float's four BitConverter bytes go to offset i * 4; two floats give an
					// 8-byte payload after key 26 and its length.
					var bytes = new byte[center.Count * 4];
					for (int i = 0; i < center.Count; i++)
						global::System.Array.Copy(global::System.BitConverter.GetBytes(center[i]), 0, bytes, i * 4, 4);
					ms.WriteByte(26);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(ms, bytes);
				}
			}
		}

		static void WriteVarint(global::System.IO.Stream ms, int field, ulong value)
		{
			// The key is one byte, field << 3 with wire type 0, which is a valid single-byte key
			// only for fields 1 to 15; every call here uses fields 1 to 6.
			ms.WriteByte((byte)(field << 3));
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(ms, value);
		}

		static void WriteMessage(global::System.IO.Stream ms, byte key, global::System.Action<global::System.IO.Stream> write)
		{
			using (var inner = new global::System.IO.MemoryStream())
			{
				// The inner message is fully written first so that WriteBytes can prefix its exact
				// length; the order key, length, body matches how ReadLengthDelimited consumes it.
				write(inner);
				ms.WriteByte(key);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(ms, inner.ToArray());
			}
		}

		static void ReadLengthDelimited(global::System.IO.Stream stream, global::System.Func<int, global::System.IO.Stream, bool> field)
		{
			long length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			// The limit is absolute: a length of 4 read at Position 10 stops at 14.
			Read(stream, stream.Position + length, field);
		}

		/// <summary>
		/// Reads keys up to limit; field reads a known field and returns false for unknown ones, which are skipped.
		/// </summary>
		static void Read(global::System.IO.Stream stream, long limit, global::System.Func<int, global::System.IO.Stream, bool> field)
		{
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Unlike the per-type read loops, running out of bytes before the limit always
				// throws, because every caller gives a finite limit.
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				// field receives the stream positioned at the value and must consume the value
				// exactly when it returns true.
				if (!field((int)key.Field, stream))
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			// A value that ran past limit leaves Position beyond it, and that overrun is reported
			// here.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
		}
	}
}
