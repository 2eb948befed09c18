/*
 * Holds a stored selection result as an opaque byte payload, together with a record count, a
 * format code and a 64-bit hash, and converts it to and from protocol buffer bytes. ReadField
 * decodes the three varints and the byte payload. Serialize writes the varints unconditionally and
 * the payload only when it is non-null. SelectionStorages looks slots up by storage_hash, and
 * SelectionCondition embeds one as its storage_slot.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class SelectionStorageSlot
		{
			/// <summary>
			/// Format codes for storage_format; that field is a plain int, so its default 0 matches
			/// none of them.
			/// </summary>
			public enum FormatEnum
			{
				LIIL = 1,
				LIILS = 2,
			}

			/// <summary>
			/// Field 1, a varint with key byte 8.
			/// </summary>
			public int count { get; set; }

			/// <summary>
			/// Field 2, a varint with key byte 16, holding a FormatEnum code.
			/// </summary>
			public int storage_format { get; set; }

			/// <summary>
			/// Field 3, a varint with key byte 24; the value that GetSlot in SelectionStorages
			/// matches on.
			/// </summary>
			public long storage_hash { get; set; }

			/// <summary>
			/// Field 4, key byte 34, length-prefixed raw bytes; this class does not interpret them.
			/// </summary>
			public byte[] storage { get; set; }

			public static SelectionStorageSlot Deserialize(Stream stream)
			{
				var instance = new SelectionStorageSlot();
				Deserialize(stream, instance);
				return instance;
			}

			public static SelectionStorageSlot DeserializeLengthDelimited(Stream stream)
			{
				var instance = new SelectionStorageSlot();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SelectionStorageSlot DeserializeLength(Stream stream, int length)
			{
				var instance = new SelectionStorageSlot();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SelectionStorageSlot Deserialize(byte[] buffer)
			{
				var instance = new SelectionStorageSlot();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SelectionStorageSlot Deserialize(byte[] buffer, SelectionStorageSlot instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads until the end of the stream; unknown fields are skipped.
			/// </summary>
			public static SelectionStorageSlot Deserialize(Stream stream, SelectionStorageSlot instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					if (ReadField(stream, keyByte, instance))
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

			public static SelectionStorageSlot DeserializeLengthDelimited(Stream stream, SelectionStorageSlot instance)
			{
				// Turns the varint byte count into an absolute end; for example, 100 read with
				// Position then at 2 gives limit 102.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (ReadField(stream, keyByte, instance))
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
				// The payload length inside the message can carry Position past limit; Position
				// must equal limit exactly.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static SelectionStorageSlot DeserializeLength(Stream stream, int length, SelectionStorageSlot instance)
			{
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (ReadField(stream, keyByte, instance))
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
			/// Keys 8, 16 and 24 are varint fields 1 to 3; 34 is field 4 with the length-delimited
			/// wire type.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, SelectionStorageSlot instance)
			{
				switch (keyByte)
				{
					case 8:
						instance.count = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 16:
						instance.storage_format = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 24:
						// The full 64-bit value is kept, so a negative hash written through the
						// ulong cast comes back unchanged.
						instance.storage_hash = (long)ProtocolParser.ReadUInt64(stream);
						return true;
					case 34:
						// A repeated key replaces the array rather than appending to it.
						instance.storage = ProtocolParser.ReadBytes(stream);
						return true;
				}
				return false;
			}

			/// <summary>
			/// Count, format and hash are written even when zero, so a default slot still encodes
			/// as six bytes: 8, 0, 16, 0, 24, 0.
			/// </summary>
			public static void Serialize(Stream stream, SelectionStorageSlot instance)
			{
				stream.WriteByte((byte)8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.count);
				stream.WriteByte((byte)16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.storage_format);
				stream.WriteByte((byte)24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.storage_hash);
				// A null payload is omitted and reads back as null, while an empty array is
				// written as key 34 with length 0.
				if (instance.storage != null)
				{
					stream.WriteByte((byte)34);
					ProtocolParser.WriteBytes(stream, instance.storage);
				}
			}

			/// <summary>
			/// Bytes without an outer length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(SelectionStorageSlot instance)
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
