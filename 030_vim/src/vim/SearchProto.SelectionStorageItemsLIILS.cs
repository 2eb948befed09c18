/*
 * Defines a list message of selection records and the record struct itself, and converts both to
 * and from protocol buffer bytes. The record extends the four-number LIIL layout with a fifth,
 * string field. The list reader appends one record per key byte 10, each decoded by the struct's
 * length-delimited reader, and the struct's readers fill a ref parameter through ReadField.
 * Serialize on the list frames each record with its own length, taken from a scratch stream. The
 * struct writes its four numeric fields unconditionally and the string only when non-null, and
 * ToLIIL copies the four numbers and drops the string.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.Runtime.InteropServices;

namespace vim
{
	public partial class SearchProto
	{
		public partial class SelectionStorageItemsLIILS
		{
			/// <summary>
			/// Repeated field 1 (key byte 10); a public field that every reader initializes when it
			/// is null.
			/// </summary>
			public System.Collections.Generic.List<vim.SearchProto.SelectionStorageItemLIILS> items;
			/// <summary>
			/// Read-only view of the same list object; it is null until a reader or a caller
			/// assigns items.
			/// </summary>
			public System.Collections.Generic.List<vim.SearchProto.SelectionStorageItemLIILS> Items => items;

			public static SelectionStorageItemsLIILS Deserialize(Stream stream)
			{
				var instance = new SelectionStorageItemsLIILS();
				Deserialize(stream, instance);
				return instance;
			}

			public static SelectionStorageItemsLIILS DeserializeLengthDelimited(Stream stream)
			{
				var instance = new SelectionStorageItemsLIILS();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SelectionStorageItemsLIILS DeserializeLength(Stream stream, int length)
			{
				var instance = new SelectionStorageItemsLIILS();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SelectionStorageItemsLIILS Deserialize(byte[] buffer)
			{
				var instance = new SelectionStorageItemsLIILS();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SelectionStorageItemsLIILS Deserialize(byte[] buffer, SelectionStorageItemsLIILS instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SelectionStorageItemsLIILS Deserialize(Stream stream, SelectionStorageItemsLIILS instance)
			{
				// Makes sure the list exists; reading into an instance that already has records
				// appends after them.
				if (instance.items == null)
					instance.items = new List<vim.SearchProto.SelectionStorageItemLIILS>();
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					// The single known key is tested inline rather than through a ReadField
					// helper; 10 is field 1 with the length-delimited wire type.
					if (keyByte == 10)
					{
						// Each record is a struct, so the list stores the decoded copy.
						instance.items.Add(vim.SearchProto.SelectionStorageItemLIILS.DeserializeLengthDelimited(stream));
						continue;
					}

					// Other keys are decoded in full and skipped, except field 0, which aborts the
					// read.
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				return instance;
			}

			public static SelectionStorageItemsLIILS DeserializeLengthDelimited(Stream stream, SelectionStorageItemsLIILS instance)
			{
				if (instance.items == null)
					instance.items = new List<vim.SearchProto.SelectionStorageItemLIILS>();
				// End of this message as an absolute position: the varint length plus the position
				// right after it.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (keyByte == 10)
					{
						instance.items.Add(vim.SearchProto.SelectionStorageItemLIILS.DeserializeLengthDelimited(stream));
						continue;
					}

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				// A record whose own length carried Position beyond limit is reported rather than
				// ignored.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static SelectionStorageItemsLIILS DeserializeLength(Stream stream, int length, SelectionStorageItemsLIILS instance)
			{
				if (instance.items == null)
					instance.items = new List<vim.SearchProto.SelectionStorageItemLIILS>();
				// Length comes from the caller; for example, 0 returns at once with an empty or
				// unchanged list.
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (keyByte == 10)
					{
						instance.items.Add(vim.SearchProto.SelectionStorageItemLIILS.DeserializeLengthDelimited(stream));
						continue;
					}

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			/// <summary>
			/// Writes nothing when items is null, so a null list and an empty list encode the same
			/// way, as zero bytes.
			/// </summary>
			public static void Serialize(Stream stream, SelectionStorageItemsLIILS instance)
			{
				if (instance.items != null)
				{
					// One key byte and one length per record, matching the per-element appends in
					// the readers.
					foreach (var item in instance.items)
					{
						stream.WriteByte((byte)10);
						using (var ms = new MemoryStream())
						{
							vim.SearchProto.SelectionStorageItemLIILS.Serialize(ms, item);
							// Record length measured on the scratch stream; only that many bytes
							// are copied from the GetBuffer array.
							var length = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
						}
					}
				}
			}

			/// <summary>
			/// Bytes without an outer length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(SelectionStorageItemsLIILS instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
		/// <summary>
		/// Struct Selection Item, LIIL, S for String
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=4)]
		public struct SelectionStorageItemLIILS
		{
			/// <summary>
			/// Unique id in 'scene'
			/// </summary>
			public long sceneBindUniqueId { get; set; }

			/// <summary>
			/// vim.VimScene.CadObject.cad_id
			/// </summary>
			public int cad_id { get; set; }

			/// <summary>
			/// vim.VimScene.InstanceCadPart.id
			/// </summary>
			public int instance_cad_part_id { get; set; }

			/// <summary>
			/// vim.VimScene.InstanceObject.id
			/// </summary>
			public long entity_id { get; set; }

			/// <summary>
			/// vim.VimScene.InstanceObject.authoring_tool_id
			/// </summary>
			public string authoring_tool_id { get; set; }

			/// <summary>
			/// s.t.r.i.p string
			/// </summary>
			public SelectionStorageItemLIIL ToLIIL() => new SelectionStorageItemLIIL { sceneBindUniqueId = sceneBindUniqueId, cad_id = cad_id, instance_cad_part_id = instance_cad_part_id, entity_id = entity_id };

			/// <summary>
			/// Starts from default, so authoring_tool_id stays null unless field 5 is present.
			/// </summary>
			public static SelectionStorageItemLIILS Deserialize(Stream stream)
			{
				var instance = default(SelectionStorageItemLIILS);
				Deserialize(stream, ref instance);
				return instance;
			}

			public static SelectionStorageItemLIILS DeserializeLengthDelimited(Stream stream)
			{
				var instance = default(SelectionStorageItemLIILS);
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}

			public static SelectionStorageItemLIILS DeserializeLength(Stream stream, int length)
			{
				var instance = default(SelectionStorageItemLIILS);
				DeserializeLength(stream, length, ref instance);
				return instance;
			}

			public static SelectionStorageItemLIILS Deserialize(byte[] buffer)
			{
				var instance = default(SelectionStorageItemLIILS);
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			/// <summary>
			/// Fills the caller's struct through ref and returns a copy of it.
			/// </summary>
			public static SelectionStorageItemLIILS Deserialize(byte[] buffer, ref SelectionStorageItemLIILS instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			/// <summary>
			/// Reads until ReadByte reports the end of the stream.
			/// </summary>
			public static SelectionStorageItemLIILS Deserialize(Stream stream, ref SelectionStorageItemLIILS instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					if (ReadField(stream, keyByte, ref instance))
						continue;

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				return instance;
			}

			public static SelectionStorageItemLIILS DeserializeLengthDelimited(Stream stream, ref SelectionStorageItemLIILS instance)
			{
				// Prefix plus current position gives the absolute end of this record.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (ReadField(stream, keyByte, ref instance))
						continue;

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				// A Position past limit means a field ran over the record's announced size.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static SelectionStorageItemLIILS DeserializeLength(Stream stream, int length, ref SelectionStorageItemLIILS instance)
			{
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (ReadField(stream, keyByte, ref instance))
						continue;

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			/// <summary>
			/// Keys 8, 16, 24 and 32 are varint fields 1 to 4; 42 is field 5 with the
			/// length-delimited wire type.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, ref SelectionStorageItemLIILS instance)
			{
				switch (keyByte)
				{
					case 8:
						// The 64-bit varint is cast back to long, so negative ids written by
						// Serialize round-trip.
						instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
						return true;
					case 16:
						// Truncated to the low 32 bits, which restores an int written through a
						// sign-extending cast to ulong.
						instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 24:
						instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 32:
						instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
						return true;
					case 42:
						// Length-prefixed UTF-8; an empty string arrives as an empty string, which
						// is distinct from absent (null).
						instance.authoring_tool_id = ProtocolParser.ReadString(stream);
						return true;
				}
				return false;
			}

			/// <summary>
			/// The first four fields are written in order even when zero; the string follows only
			/// when non-null.
			/// </summary>
			public static void Serialize(Stream stream, SelectionStorageItemLIILS instance)
			{
				stream.WriteByte((byte)8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
				stream.WriteByte((byte)16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
				stream.WriteByte((byte)24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
				stream.WriteByte((byte)32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.entity_id);
				// Null is left out entirely, while an empty string is written as key 42 with
				// length 0.
				if (instance.authoring_tool_id != null)
				{
					stream.WriteByte((byte)42);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.authoring_tool_id));
				}
			}

			/// <summary>
			/// Encodes one record without a length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(SelectionStorageItemLIILS instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
	}
}
