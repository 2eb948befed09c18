/*
 * Keeps a list of selection storage slots, finds one by hash, and converts the list to and from
 * protocol buffer bytes. Each reader makes sure slots exists and appends one SelectionStorageSlot
 * per key byte 10, decoded by that type's length-delimited reader; other keys are skipped.
 * Serialize writes every slot as a key byte, a varint length and the slot bytes, with the length
 * measured on a scratch stream, so the slots come back in the order they were written.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class SelectionStorages
		{
			/// <summary>
			/// Scans the list in order and returns the first slot whose storage_hash matches. With
			/// duplicate hashes, the later slots are never returned; a null list or no match gives
			/// null.
			/// </summary>
			public vim.SearchProto.SelectionStorageSlot GetSlot(long storage_hash)
			{
				if(slots != null) { foreach(var slot in slots) { if(slot.storage_hash == storage_hash) return slot; } }
				return null;
			}

			/// <summary>
			/// Repeated field 1, key byte 10, one length-delimited slot per element.
			/// </summary>
			public System.Collections.Generic.List<vim.SearchProto.SelectionStorageSlot> slots { get; set; }

			public static SelectionStorages Deserialize(Stream stream)
			{
				var instance = new SelectionStorages();
				Deserialize(stream, instance);
				return instance;
			}

			public static SelectionStorages DeserializeLengthDelimited(Stream stream)
			{
				var instance = new SelectionStorages();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SelectionStorages DeserializeLength(Stream stream, int length)
			{
				var instance = new SelectionStorages();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SelectionStorages Deserialize(byte[] buffer)
			{
				var instance = new SelectionStorages();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SelectionStorages Deserialize(byte[] buffer, SelectionStorages instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SelectionStorages Deserialize(Stream stream, SelectionStorages instance)
			{
				// Created before reading; an instance that already holds slots gets the new ones
				// appended.
				if (instance.slots == null)
					instance.slots = new List<vim.SearchProto.SelectionStorageSlot>();
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					// Field 1 with the length-delimited wire type (1 << 3 | 2), checked inline
					// because it is the only known field.
					if (keyByte == 10)
					{
						instance.slots.Add(vim.SearchProto.SelectionStorageSlot.DeserializeLengthDelimited(stream));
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
				return instance;
			}

			public static SelectionStorages DeserializeLengthDelimited(Stream stream, SelectionStorages instance)
			{
				if (instance.slots == null)
					instance.slots = new List<vim.SearchProto.SelectionStorageSlot>();
				// Absolute end position, from the varint length plus the position after reading
				// it.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (keyByte == 10)
					{
						instance.slots.Add(vim.SearchProto.SelectionStorageSlot.DeserializeLengthDelimited(stream));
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
				// A slot that read past this message's end leaves Position above limit, and that
				// is reported.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static SelectionStorages DeserializeLength(Stream stream, int length, SelectionStorages instance)
			{
				if (instance.slots == null)
					instance.slots = new List<vim.SearchProto.SelectionStorageSlot>();
				// Caller-supplied byte count; the message must occupy exactly that many bytes.
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (keyByte == 10)
					{
						instance.slots.Add(vim.SearchProto.SelectionStorageSlot.DeserializeLengthDelimited(stream));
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
			/// A null slots list writes nothing, so it and an empty list produce the same
			/// zero-length encoding.
			/// </summary>
			public static void Serialize(Stream stream, SelectionStorages instance)
			{
				if (instance.slots != null)
				{
					foreach (var slot in instance.slots)
					{
						stream.WriteByte((byte)10);
						using (var ms = new MemoryStream())
						{
							vim.SearchProto.SelectionStorageSlot.Serialize(ms, slot);
							// Slot length from the scratch stream; copying only that many bytes
							// leaves out the unused capacity of the GetBuffer array.
							var length = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
						}
					}
				}
			}

			/// <summary>
			/// Bytes without an outer prefix.
			/// </summary>
			public static byte[] SerializeToBytes(SelectionStorages instance)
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
