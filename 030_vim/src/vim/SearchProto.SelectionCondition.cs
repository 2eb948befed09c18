/*
 * Pairs an add-or-remove operation with a storage slot and converts the pair to and from protocol
 * buffer bytes; it is the leaf that Condition.TraverseStorage passes to its callback. ReadField
 * decodes key byte 8 as the operation varint and key byte 18 as a nested SelectionStorageSlot,
 * merging into a slot that already exists. Serialize always writes the operation, then the slot
 * when it is non-null, framed by a varint length measured on a scratch stream.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class SelectionCondition
		{
			/// <summary>
			/// Codes for operaion; that property is a plain int, so the default 0 means Add.
			/// </summary>
			public enum OperationEnum
			{
				Add = 0,
				Remove = 1,
			}

			/// <summary>
			/// add or remove from original selection result
			/// </summary>
			public int operaion { get; set; }

			/// <summary>
			/// The storage slot to save the query result
			/// </summary>
			public vim.SearchProto.SelectionStorageSlot storage_slot { get; set; }

			public static SelectionCondition Deserialize(Stream stream)
			{
				var instance = new SelectionCondition();
				Deserialize(stream, instance);
				return instance;
			}

			public static SelectionCondition DeserializeLengthDelimited(Stream stream)
			{
				var instance = new SelectionCondition();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SelectionCondition DeserializeLength(Stream stream, int length)
			{
				var instance = new SelectionCondition();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SelectionCondition Deserialize(byte[] buffer)
			{
				var instance = new SelectionCondition();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SelectionCondition Deserialize(byte[] buffer, SelectionCondition instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads fields until the stream is exhausted; fields other than 1 and 2 are skipped,
			/// and field 0 aborts with an IOException.
			/// </summary>
			public static SelectionCondition Deserialize(Stream stream, SelectionCondition instance)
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

			public static SelectionCondition DeserializeLengthDelimited(Stream stream, SelectionCondition instance)
			{
				// Absolute end position: the varint byte count plus the position right after the
				// prefix.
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
				// Position has to equal limit exactly; a larger value means a nested read ran past
				// this message.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static SelectionCondition DeserializeLength(Stream stream, int length, SelectionCondition instance)
			{
				// Uses a byte count from the caller instead of a prefix; with length 0 nothing is
				// read.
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
			/// Known keys: 8 is field 1 as a varint, and 18 is field 2 as a length-delimited
			/// message.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, SelectionCondition instance)
			{
				switch (keyByte)
				{
					case 8:
						// Truncates the 64-bit varint to int, so Remove arrives as 1.
						instance.operaion = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 18:
						// A second storage_slot field merges into the first, so later scalar
						// values override earlier ones and the storage bytes are replaced.
						if (instance.storage_slot == null)
							instance.storage_slot = vim.SearchProto.SelectionStorageSlot.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.SelectionStorageSlot.DeserializeLengthDelimited(stream, instance.storage_slot);
						return true;
				}
				return false;
			}

			public static void Serialize(Stream stream, SelectionCondition instance)
			{
				// Always written, so an Add operation still takes two bytes, 8 and 0.
				stream.WriteByte((byte)8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.operaion);
				if (instance.storage_slot != null)
				{
					stream.WriteByte((byte)18);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.SelectionStorageSlot.Serialize(ms, instance.storage_slot);
						// Length of the slot's own encoding, written as a varint before its bytes
						// so that SelectionStorageSlot.DeserializeLengthDelimited can find its
						// end.
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}

			/// <summary>
			/// Bytes without an outer length, matching Deserialize(byte[]).
			/// </summary>
			public static byte[] SerializeToBytes(SelectionCondition instance)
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
