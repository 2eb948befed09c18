/*
 * Encodes a four-number selection record (a long, two ints and a long) as protocol buffer varint
 * fields 1 to 4, and decodes it back. Because it is a struct, it is filled through ref parameters.
 * The parameterless readers start from default, and the ref overloads overwrite only the fields
 * present in the input, leaving the rest unchanged. Serialize always writes all four fields, so
 * every record has the same field set on the wire. Each value is widened to ulong, so negative
 * numbers become ten-byte varints.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Runtime.InteropServices;

namespace vim
{
	public partial class SearchProto
	{
		/// <summary>
		/// Struct Selection Item as: Long Integer Integer Long
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=4)]
		public struct SelectionStorageItemLIIL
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
			/// Starts from a zeroed struct, so fields missing from the stream stay 0.
			/// </summary>
			public static SelectionStorageItemLIIL Deserialize(Stream stream)
			{
				var instance = default(SelectionStorageItemLIIL);
				Deserialize(stream, ref instance);
				return instance;
			}

			public static SelectionStorageItemLIIL DeserializeLengthDelimited(Stream stream)
			{
				var instance = default(SelectionStorageItemLIIL);
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}

			public static SelectionStorageItemLIIL DeserializeLength(Stream stream, int length)
			{
				var instance = default(SelectionStorageItemLIIL);
				DeserializeLength(stream, length, ref instance);
				return instance;
			}

			public static SelectionStorageItemLIIL Deserialize(byte[] buffer)
			{
				var instance = default(SelectionStorageItemLIIL);
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			/// <summary>
			/// Updates the caller's struct in place through ref and also returns a copy of it.
			/// </summary>
			public static SelectionStorageItemLIIL Deserialize(byte[] buffer, ref SelectionStorageItemLIIL instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream; unknown keys are skipped, and field 0 raises an
			/// IOException.
			/// </summary>
			public static SelectionStorageItemLIIL Deserialize(Stream stream, ref SelectionStorageItemLIIL instance)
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

			public static SelectionStorageItemLIIL DeserializeLengthDelimited(Stream stream, ref SelectionStorageItemLIIL instance)
			{
				// The limit is absolute: the varint size plus the position after it.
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
				// Reading must stop exactly at limit; a field that straddles it leaves Position
				// beyond limit and raises the error.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static SelectionStorageItemLIIL DeserializeLength(Stream stream, int length, ref SelectionStorageItemLIIL instance)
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
			/// Key bytes 8, 16, 24 and 32 are fields 1 to 4 with the varint wire type (field
			/// &lt;&lt; 3 | 0).
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, ref SelectionStorageItemLIIL instance)
			{
				switch (keyByte)
				{
					case 8:
						// Cast back from the 64-bit varint, so any long value round-trips,
						// negative ones included.
						instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
						return true;
					case 16:
						// Truncated to int; for example, -1 written as 0xFFFFFFFFFFFFFFFF comes
						// back as -1 because its low 32 bits are all ones.
						instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 24:
						instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 32:
						instance.entity_id = (long)ProtocolParser.ReadUInt64(stream);
						return true;
				}
				return false;
			}

			/// <summary>
			/// Takes the struct by value, so it serializes a copy.
			/// </summary>
			public static void Serialize(Stream stream, SelectionStorageItemLIIL instance)
			{
				// Fields are written even when zero, so a default record encodes as eight bytes:
				// 8, 0, 16, 0, 24, 0, 32, 0.
				stream.WriteByte((byte)8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
				stream.WriteByte((byte)16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
				stream.WriteByte((byte)24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
				stream.WriteByte((byte)32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.entity_id);
			}

			/// <summary>
			/// Bytes without a length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(SelectionStorageItemLIIL instance)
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
