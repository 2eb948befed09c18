/*
 * Groups a list of conditions under a selection mode and converts the group to and from protocol
 * buffer bytes. Every reader makes sure items exists and appends one Condition per key byte 18,
 * decoded by Condition's length-delimited reader, so groups can nest through Condition's own
 * smart_selection_cond field. Serialize writes the mode unconditionally, then each item framed by
 * a varint length measured on a scratch stream. Condition.TraverseStorage visits the items in list
 * order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class SmartSelectionCondition
		{
			/// <summary>
			/// Codes for mode; that property is a plain int and defaults to 0, Selected.
			/// </summary>
			public enum ModeEnum
			{
				Selected = 0,
				Below = 1,
				// Appended (next free number) for SearchProto.Const.selection_modes.exclude.
				Exclude = 2,
			}

			/// <summary>
			/// Selection Mode
			/// </summary>
			public int mode { get; set; }

			/// <summary>
			/// Repeated field 2, key byte 18, one length-delimited Condition per element.
			/// </summary>
			public System.Collections.Generic.List<vim.SearchProto.Condition> items { get; set; }

			public static SmartSelectionCondition Deserialize(Stream stream)
			{
				var instance = new SmartSelectionCondition();
				Deserialize(stream, instance);
				return instance;
			}

			public static SmartSelectionCondition DeserializeLengthDelimited(Stream stream)
			{
				var instance = new SmartSelectionCondition();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SmartSelectionCondition DeserializeLength(Stream stream, int length)
			{
				var instance = new SmartSelectionCondition();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SmartSelectionCondition Deserialize(byte[] buffer)
			{
				var instance = new SmartSelectionCondition();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SmartSelectionCondition Deserialize(byte[] buffer, SmartSelectionCondition instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SmartSelectionCondition Deserialize(Stream stream, SmartSelectionCondition instance)
			{
				// Created before reading; an instance that already has items keeps them and gains
				// the new ones.
				if (instance.items == null)
					instance.items = new List<vim.SearchProto.Condition>();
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

			public static SmartSelectionCondition DeserializeLengthDelimited(Stream stream, SmartSelectionCondition instance)
			{
				if (instance.items == null)
					instance.items = new List<vim.SearchProto.Condition>();
				// Absolute end: the varint byte count plus the position after it.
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
				// An item that read past this message's end is reported by Position exceeding
				// limit.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static SmartSelectionCondition DeserializeLength(Stream stream, int length, SmartSelectionCondition instance)
			{
				if (instance.items == null)
					instance.items = new List<vim.SearchProto.Condition>();
				// Caller-given length instead of a prefix.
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
			/// Key 8 is field 1 as a varint; key 18 is field 2, length-delimited.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, SmartSelectionCondition instance)
			{
				switch (keyByte)
				{
					case 8:
						// Truncated to int, so Exclude arrives as 2.
						instance.mode = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 18:
						// Appended rather than merged, because each occurrence is a separate item.
						instance.items.Add(vim.SearchProto.Condition.DeserializeLengthDelimited(stream));
						return true;
				}
				return false;
			}

			public static void Serialize(Stream stream, SmartSelectionCondition instance)
			{
				// The mode is written even when 0, as 8 then 0.
				stream.WriteByte((byte)8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.mode);
				if (instance.items != null)
				{
					// Each item gets its own key and length, the form the key-18 branch reads back
					// one item at a time.
					foreach (var item in instance.items)
					{
						stream.WriteByte((byte)18);
						using (var ms = new MemoryStream())
						{
							vim.SearchProto.Condition.Serialize(ms, item);
							// Item length measured after encoding; copying just that many bytes
							// leaves out the spare capacity of the GetBuffer array.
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
			public static byte[] SerializeToBytes(SmartSelectionCondition instance)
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
