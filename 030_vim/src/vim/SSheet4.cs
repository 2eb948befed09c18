/*
 * Stores one sheet record with its viewports, description data, outline and bindings, and converts
 * it to and from the protocol buffers wire format. The three Deserialize variants share one field
 * loop and differ only in where they stop: end of stream, a varint length prefix, or a
 * caller-given byte count. Serialize writes the fields in ascending field-number order, and each
 * nested message is first written to a scratch MemoryStream so that its length can be prefixed.
 * Beyond the wire data, the class sets and reads a revision entry in the description list. It also
 * builds a lazily cached, lock-guarded flat dictionary of descriptions for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Each wire key below is (field number &lt;&lt; 3) | wire type. For example, 10 is field 1
	/// length-delimited (1&lt;&lt;3|2), 53 is field 6 fixed32 (6&lt;&lt;3|5), and 121 is field 15
	/// fixed64 (15&lt;&lt;3|1).
	/// </summary>
	public class SSheet4
	{
		public string name { get; set; }
		public string number { get; set; }
		public int id { get; set; }
		public string guid { get; set; }

		/// <summary>
		/// Deserializing appends to this list and does not clear it, so reading into a reused
		/// instance adds to any viewports already present.
		/// </summary>
		public List<vim.SViewPort4> viewPorts { get; set; }

		public float transparency { get; set; }

		public vim.ObjectDescripData desc { get; set; }

		public bool sendToViewer { get; set; }

		public vim.BoundingBox2 outline { get; set; }

		public string owningSourceId { get; set; }

		public vim.SSheet4.SheetType type { get; set; }

		public string srcTileDescPath { get; set; }

		public string filePath { get; set; }

		public bool existBind { get; set; }

		public UInt64 sceneBind { get; set; }

		public vim.BoundingBox2 titleBlocksExtents { get; set; }

		/// <summary>
		/// Reads fields until the stream reports end of data, so the stream must hold exactly one
		/// sheet and nothing after it.
		/// </summary>
		public static vim.SSheet4 Deserialize(System.IO.Stream stream)
		{
			var instance = new vim.SSheet4();
			Deserialize(stream, instance);
			return instance;
		}

		public static vim.SSheet4 DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new vim.SSheet4();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.SSheet4 DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new vim.SSheet4();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.SSheet4 Deserialize(byte[] buffer)
		{
			var instance = new vim.SSheet4();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SSheet4 Deserialize(byte[] buffer, vim.SSheet4 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Before any field is read, sendToViewer is reset to true and type to Tiles, so a message
		/// that omits those fields yields these defaults even on a reused instance. A read of -1 is
		/// a clean end here, unlike in the length-bounded variants, where it throws.
		/// </summary>
		public static vim.SSheet4 Deserialize(System.IO.Stream stream, vim.SSheet4 instance)
		{
			var reader = new BinaryReader(stream);
			if (instance.viewPorts == null)
				instance.viewPorts = new List<vim.SViewPort4>();
			instance.sendToViewer = true;
			instance.type = vim.SSheet4.SheetType.Tiles;
			while (true)
			{
				// Keys for fields 1 to 15 fit in one byte, so the common cases can be matched on
				// the raw byte without decoding a varint.
				var k = stream.ReadByte();
				if (k == -1)
					break;
				switch (k)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					case 10:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.number = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 24:
						// Serialize writes id as (ulong), so -1 goes out as a ten-byte varint; the
						// cast back to int keeps the low 32 bits and restores -1.
						instance.id = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.viewPorts.Add(vim.SViewPort4.DeserializeLengthDelimited(stream));
						continue;
					case 53:
						// Wire type 5 is a little-endian 4-byte float, which
						// BinaryReader.ReadSingle reads directly from the same stream.
						instance.transparency = reader.ReadSingle();
						continue;
					case 58:
						// An existing description object is filled in place rather than replaced.
						if (instance.desc == null)
							instance.desc = vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
						else
							vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
						continue;
					case 64:
						instance.sendToViewer = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						if (instance.outline == null)
							instance.outline = vim.BoundingBox2.DeserializeLengthDelimited(stream);
						else
							vim.BoundingBox2.DeserializeLengthDelimited(stream, instance.outline);
						continue;
					case 82:
						instance.owningSourceId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 88:
						instance.type = (vim.SSheet4.SheetType) (int) SilentOrbit.ProtocolBuffers.ProtocolParser
							.ReadUInt64(stream);
						continue;
					case 98:
						instance.srcTileDescPath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 106:
						instance.filePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 112:
						instance.existBind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 121:
						// Wire type 1 is a fixed little-endian 8-byte value, read with
						// BinaryReader rather than as a varint.
						instance.sceneBind = reader.ReadUInt64();
						continue;
					default:
						// Fields 16 and above need a multi-byte varint key, so the first byte
						// already read is handed to ReadKey to finish decoding it.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) k, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException(
									"Invalid field id: 0, something went wrong in the stream");
							case 16:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// deprecatedDocExtents is a public field, not a property, which is
								// what allows it to be passed by ref and updated in place.
								vim.Vector2Serializer.DeserializeLengthDelimited(stream,
									ref instance.deprecatedDocExtents);
								break;
							case 17:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.titleBlocksExtents == null)
									instance.titleBlocksExtents =
										vim.BoundingBox2.DeserializeLengthDelimited(stream);
								else
									vim.BoundingBox2.DeserializeLengthDelimited(stream,
										instance.titleBlocksExtents);
								break;
							default:
								// Fields this class does not know are skipped by their wire type,
								// so newer writers can add fields without breaking this reader.
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
						}

						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// The message must start with a varint byte count. Reading stops when the stream position
		/// reaches the end it marks. The stream must support Position.
		/// </summary>
		public static vim.SSheet4 DeserializeLengthDelimited(System.IO.Stream stream,
			vim.SSheet4 instance)
		{
			var reader = new BinaryReader(stream);
			if (instance.viewPorts == null)
				instance.viewPorts = new List<vim.SViewPort4>();
			instance.sendToViewer = true;
			instance.type = vim.SSheet4.SheetType.Tiles;
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			// Converts the relative length into an absolute end position. For example, a prefix of
			// 20 read when Position becomes 100 gives an end of 120.
			length += stream.Position;
			while (stream.Position < length)
			{
				int k = stream.ReadByte();
				// Running out of data before the declared end means the message is truncated, so
				// this throws instead of returning a partial sheet.
				if (k == -1)
					throw new System.IO.EndOfStreamException();
				switch (k)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					case 10:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.number = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.id = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.viewPorts.Add(vim.SViewPort4.DeserializeLengthDelimited(stream));
						continue;
					case 53:
						instance.transparency = reader.ReadSingle();
						continue;
					case 58:
						if (instance.desc == null)
							instance.desc = vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
						else
							vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
						continue;
					case 64:
						instance.sendToViewer = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						if (instance.outline == null)
							instance.outline = vim.BoundingBox2.DeserializeLengthDelimited(stream);
						else
							vim.BoundingBox2.DeserializeLengthDelimited(stream, instance.outline);
						continue;
					case 82:
						instance.owningSourceId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 88:
						instance.type = (vim.SSheet4.SheetType) (int) SilentOrbit.ProtocolBuffers.ProtocolParser
							.ReadUInt64(stream);
						continue;
					case 98:
						instance.srcTileDescPath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 106:
						instance.filePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 112:
						instance.existBind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 121:
						instance.sceneBind = reader.ReadUInt64();
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) k, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException(
									"Invalid field id: 0, something went wrong in the stream");
							case 16:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								vim.Vector2Serializer.DeserializeLengthDelimited(stream,
									ref instance.deprecatedDocExtents);
								break;
							case 17:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.titleBlocksExtents == null)
									instance.titleBlocksExtents =
										vim.BoundingBox2.DeserializeLengthDelimited(stream);
								else
									vim.BoundingBox2.DeserializeLengthDelimited(stream,
										instance.titleBlocksExtents);
								break;
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
						}

						continue;
				}
			}

			// A nested read can cross the declared end. Checking for an exact match catches that
			// overrun instead of silently continuing.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Works like DeserializeLengthDelimited, but takes the byte count from the caller instead
		/// of from a prefix in the stream.
		/// </summary>
		public static vim.SSheet4 DeserializeLength(System.IO.Stream stream, int length,
			vim.SSheet4 instance)
		{
			var reader = new BinaryReader(stream);
			if (instance.viewPorts == null)
				instance.viewPorts = new List<vim.SViewPort4>();
			instance.sendToViewer = true;
			instance.type = vim.SSheet4.SheetType.Tiles;
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int k = stream.ReadByte();
				if (k == -1)
					throw new System.IO.EndOfStreamException();
				switch (k)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					case 10:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.number = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.id = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.viewPorts.Add(vim.SViewPort4.DeserializeLengthDelimited(stream));
						continue;
					case 53:
						instance.transparency = reader.ReadSingle();
						continue;
					case 58:
						if (instance.desc == null)
							instance.desc = vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream);
						else
							vim.ObjectDescripDataSerializer.DeserializeLengthDelimited(stream, instance.desc);
						continue;
					case 64:
						instance.sendToViewer = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						if (instance.outline == null)
							instance.outline = vim.BoundingBox2.DeserializeLengthDelimited(stream);
						else
							vim.BoundingBox2.DeserializeLengthDelimited(stream, instance.outline);
						continue;
					case 82:
						instance.owningSourceId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 88:
						instance.type = (vim.SSheet4.SheetType) (int) SilentOrbit.ProtocolBuffers.ProtocolParser
							.ReadUInt64(stream);
						continue;
					case 98:
						instance.srcTileDescPath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 106:
						instance.filePath = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 112:
						instance.existBind = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 121:
						instance.sceneBind = reader.ReadUInt64();
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) k, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException(
									"Invalid field id: 0, something went wrong in the stream");
							case 16:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								vim.Vector2Serializer.DeserializeLengthDelimited(stream,
									ref instance.deprecatedDocExtents);
								break;
							case 17:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.titleBlocksExtents == null)
									instance.titleBlocksExtents =
										vim.BoundingBox2.DeserializeLengthDelimited(stream);
								else
									vim.BoundingBox2.DeserializeLengthDelimited(stream,
										instance.titleBlocksExtents);
								break;
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
						}

						continue;
				}
			}

			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Strings and nested messages are written only when non-null. id, transparency,
		/// sendToViewer, type, existBind, sceneBind and deprecatedDocExtents are always written, so
		/// a round trip restores their exact values. Fields that are absent on read keep the
		/// defaults set by the Deserialize methods.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, vim.SSheet4 instance)
		{
			var writer = new BinaryWriter(stream);
			if (instance.name != null)
			{
				stream.WriteByte(10);
				// Strings are written as UTF-8 bytes with a varint length prefix, the same layout
				// ReadString reads back.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
					Encoding.UTF8.GetBytes(instance.name));
			}

			if (instance.number != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
					Encoding.UTF8.GetBytes(instance.number));
			}

			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.id);
			if (instance.guid != null)
			{
				stream.WriteByte(34);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
					Encoding.UTF8.GetBytes(instance.guid));
			}

			if (instance.viewPorts != null)
			{
				foreach (var i in instance.viewPorts)
				{
					stream.WriteByte(42);
					using (var msi = new MemoryStream())
					{
						vim.SViewPort4.Serialize(msi, i);
						// The nested viewport is serialized first so that its byte length is known
						// for the prefix. GetBuffer can return a buffer larger than the data, so
						// only Length bytes are copied.
						var datai = (uint) msi.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, datai);
						stream.Write(msi.GetBuffer(), 0, (int) datai);
					}
				}
			}

			stream.WriteByte(53);
			// BinaryWriter writes the float as 4 little-endian bytes, matching the fixed32 key 53
			// written just before it.
			writer.Write(instance.transparency);
			var descInstance = instance.desc;
			if (descInstance != null)
			{
				stream.WriteByte(58);
				using (var ms = new MemoryStream())
				{
					vim.ObjectDescripDataSerializer.Serialize(ms, descInstance);
					var data = (uint) ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, data);
					stream.Write(ms.GetBuffer(), 0, (int) data);
				}
			}

			stream.WriteByte(64);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.sendToViewer);
			var outlineInstance = instance.outline;
			if (outlineInstance != null)
			{
				stream.WriteByte(74);
				using (var ms = new MemoryStream())
				{
					vim.BoundingBox2.Serialize(ms, outlineInstance);
					var data = (uint) ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, data);
					stream.Write(ms.GetBuffer(), 0, (int) data);
				}
			}

			if (instance.owningSourceId != null)
			{
				stream.WriteByte(82);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
					Encoding.UTF8.GetBytes(instance.owningSourceId));
			}

			stream.WriteByte(88);
			// The enum is written as the varint of its underlying int, so Tiles is written as 0.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.type);
			if (instance.srcTileDescPath != null)
			{
				stream.WriteByte(98);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
					Encoding.UTF8.GetBytes(instance.srcTileDescPath));
			}

			if (instance.filePath != null)
			{
				stream.WriteByte(106);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream,
					Encoding.UTF8.GetBytes(instance.filePath));
			}

			stream.WriteByte(112);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.existBind);
			stream.WriteByte(121);
			writer.Write(instance.sceneBind);
			// Field 16 with wire type 2 gives key 130. That needs two varint bytes: 0x82 with the
			// continuation bit set, then 0x01.
			stream.Write(new byte[2] {130, 1}, 0, 2);
			uint datad;
			using (var ms = new MemoryStream())
			{
				vim.Vector2Serializer.Serialize(ms, instance.deprecatedDocExtents);
				datad = (uint) ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, datad);
				stream.Write(ms.GetBuffer(), 0, (int) datad);
			}

			var titleBlocksExtentsInstance = instance.titleBlocksExtents;
			if (titleBlocksExtentsInstance != null)
			{
				// Field 17 with wire type 2 gives key 138, encoded as the varint bytes 0x8A 0x01.
				stream.Write(new byte[2] {138, 1}, 0, 2);
				using (var ms = new MemoryStream())
				{
					vim.BoundingBox2.Serialize(ms, titleBlocksExtentsInstance);
					var data = (uint) ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, data);
					stream.Write(ms.GetBuffer(), 0, (int) data);
				}
			}
		}

		/// <summary>
		/// ToArray returns a copy trimmed to the written length, unlike the GetBuffer calls used
		/// above.
		/// </summary>
		public static byte[] SerializeToBytes(vim.SSheet4 instance)
		{
			using (var ms = new MemoryStream())
			{
				vim.SSheet4.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Every Deserialize overload creates its instance through this constructor, so
		/// deserialized sheets also start with IsChecked true.
		/// </summary>
		public SSheet4(System.String name = null, System.Int32 id = 0)
		{
			this.name = name;
			this.id = id;
			IsChecked = true;
		}

		/// <summary>
		/// Sets id to -1 and existBind to true, leaving sendToViewer false and type Tiles until
		/// they are set or deserialized.
		/// </summary>
		public static SSheet4 Create(string name, string guid)
		{
			return new SSheet4 {name = name, id = -1, guid = guid, existBind = true};
		}

		/// <summary>
		/// With a non-empty revision, this creates desc and its list if needed. It then updates the
		/// first entry keyed REVISION_NUMBER, or appends one if there is none. With a null or empty
		/// revision, an existing entry gets that value, but no entry and no containers are created.
		/// </summary>
		public void SetRevision(string revision)
		{
			var isValid = !string.IsNullOrEmpty(revision);

			if (isValid)
			{
				if (desc == null)
					desc = new ObjectDescripData();

				if (desc.descriptions == null)
					desc.descriptions = new List<EntryStringString>();
			}
			else if (desc == null || desc.descriptions == null)
				return;

			var rev = desc.descriptions.Find(item => item.key == REVISION_NUMBER);
			if (rev != null)
				rev.value = revision;
			else if (isValid)
				desc.descriptions.Add(new EntryStringString()
				{
					key = REVISION_NUMBER,
					value = revision
				});
		}

		/// <summary>
		/// Returns null when desc, its list, or a REVISION_NUMBER entry is missing.
		/// </summary>
		public string GetRevision()
		{
			var rev = desc?.descriptions?.Find(item => item.key == REVISION_NUMBER);
			return rev?.value;
		}

		public static readonly string SHEETS_DESC_FILE = "sheets";
		public static readonly string IMAGE_EXT = ".png";
		public static readonly string TILES_FOLDER = ".tiles";
		/// <summary>
		/// This key is used to look up the revision entry in desc.descriptions.
		/// </summary>
		public static readonly string REVISION_NUMBER = "Revision Number";
		/// <summary>
		/// Null parts format as empty text. For example, number "A101" and name "Plan" give "A101 -
		/// Plan", and a null number gives " - Plan".
		/// </summary>
		public string GetName()
		{
			return string.Format("{0} - {1}", number, name);
		}
		[ralveto.scene.Hidden] public string TempFilePath { get; set; } = null;

		/// <summary>
		/// Exposed as a field so the deserializers can fill it by ref, and always serialized as
		/// field 16.
		/// </summary>
		public Vector2 deprecatedDocExtents;
		/// <summary>
		/// Guards the lazy build of descMap so concurrent first calls to GetDesc build it only
		/// once.
		/// </summary>
		private object desc_lock = new object();
		private Dictionary<string, string> descMap;
		[ralveto.scene.Hidden] public bool IsChecked;
		/// <summary>
		/// The map is built on the first call and then returned as the same shared instance, so
		/// later changes to desc are not reflected in it, and callers that modify it affect every
		/// other caller. When desc is set, its descriptions list must be non-null, because the loop
		/// iterates it directly.
		/// </summary>
		public Dictionary<string, string> GetDesc()
		{
			lock (desc_lock)
			{
				if (descMap != null)
					return descMap;
				
				descMap = new Dictionary<string, string>();
				if (desc != null)
				{
					var lookup = new Dictionary<string, List<EntryStringString>>();

					foreach (var pair in desc.descriptions)
					{
						// Splits each key at the first group delimiter into a group and a key0.
						// The split is written back onto the entries themselves. A key without the
						// delimiter keeps a null group.
						var groupIndex = pair.key.IndexOf(ralveto.Utils.GROUP_DELIMETER);
						if (groupIndex >= 0)
						{
							pair.key0 = pair.key.Substring(groupIndex + ralveto.Utils.GROUP_DELIMETER.Length);
							pair.group = pair.key.Substring(0, groupIndex);
						}
						else
						{
							pair.key0 = pair.key;
						}

						if (lookup.TryGetValue(pair.key0, out var lvalue))
							lvalue.Add(pair);
						else
							lookup.Add(pair.key0, new List<EntryStringString>() {pair});
					}

					var stringBuilder = new StringBuilder();
					// A key0 that occurs once maps under its plain name. If two entries both have
					// key0 "Name", with groups "A" and "B", they map to "A.Name" and "B.Name". An
					// entry with a null group becomes ".Name", and two entries with the same group
					// and key0 make Add throw.
					foreach (var pair in lookup)
					{
						if (pair.Value.Count == 1)
						{
							descMap.Add(pair.Key, pair.Value[0].value);
						}
						else
						{
							//if there are duplicate keys with group prefixes add the group prefix to their keys
							foreach (var item in pair.Value)
							{
								stringBuilder.Length = 0;
								stringBuilder.Append(item.group);
								stringBuilder.Append('.');
								stringBuilder.Append(item.key0);
								descMap.Add(stringBuilder.ToString(), item.value);
							}
						}
					}
				}
				// Added last, after all description keys. A description that already produced the
				// key "Source model" would make this Add throw.
				descMap.Add("Source model", !string.IsNullOrEmpty(owningSourceId) ? owningSourceId : "n/a");
				return descMap;
			}
		}

		public override string ToString()
		{
			return GetName();
		}
		
		/// <summary>
		/// Tiles is value 0. It is the value the deserializers assign before reading, and the one
		/// used when field 11 is absent.
		/// </summary>
		public enum SheetType
		{
			Tiles,
			Pdf,
			Dwf,
			UNKNOWN
		}
	}
}
