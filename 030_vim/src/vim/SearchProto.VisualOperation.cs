/*
 * Packs an operation code, a colour value and a smart-selection condition into one message, and
 * converts it to and from protocol buffer bytes. ReadField decodes the two varints and the nested
 * SmartSelectionCondition, merging into a selection that already exists, so repeated selection
 * fields add their items to the same list. Serialize always writes op and color, even when zero,
 * and then the selection when it is non-null, framed with a varint length from a scratch stream.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		/// <summary>
		/// Set override color or reset color on objects
		/// </summary>
		public partial class VisualOperation
		{
			/// <summary>
			/// Operation Type
			/// </summary>
			public int op { get; set; }

			/// <summary>
			/// Color value, set over override color, unset for reset color
			/// </summary>
			public int color { get; set; }

			/// <summary>
			/// Selection search condition
			/// </summary>
			public vim.SearchProto.SmartSelectionCondition selection { get; set; }

			public static VisualOperation Deserialize(Stream stream)
			{
				var instance = new VisualOperation();
				Deserialize(stream, instance);
				return instance;
			}

			public static VisualOperation DeserializeLengthDelimited(Stream stream)
			{
				var instance = new VisualOperation();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static VisualOperation DeserializeLength(Stream stream, int length)
			{
				var instance = new VisualOperation();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static VisualOperation Deserialize(byte[] buffer)
			{
				var instance = new VisualOperation();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static VisualOperation Deserialize(byte[] buffer, VisualOperation instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream; unknown keys are skipped.
			/// </summary>
			public static VisualOperation Deserialize(Stream stream, VisualOperation instance)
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

			public static VisualOperation DeserializeLengthDelimited(Stream stream, VisualOperation instance)
			{
				// Absolute end: the varint byte count plus the position after reading it.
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
				// A nested selection that overran this message leaves Position beyond limit.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static VisualOperation DeserializeLength(Stream stream, int length, VisualOperation instance)
			{
				// The caller's length in place of a prefix.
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
			/// Keys 8 and 16 are varint fields 1 and 2; 26 is field 3, length-delimited.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, VisualOperation instance)
			{
				switch (keyByte)
				{
					case 8:
						// Truncated to int from the 64-bit varint.
						instance.op = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 16:
						// Truncation restores the full 32-bit pattern: a colour with the top bit
						// set is written as a sign-extended ten-byte varint and comes back with
						// the same bits.
						instance.color = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					case 26:
						// Merging means the incoming items are appended to the existing
						// selection's list.
						if (instance.selection == null)
							instance.selection = vim.SearchProto.SmartSelectionCondition.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.SmartSelectionCondition.DeserializeLengthDelimited(stream, instance.selection);
						return true;
				}
				return false;
			}

			public static void Serialize(Stream stream, VisualOperation instance)
			{
				// Written even when 0.
				stream.WriteByte((byte)8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.op);
				// A negative int becomes a ten-byte varint here; for example, -1 is written as
				// 0xFFFFFFFFFFFFFFFF.
				stream.WriteByte((byte)16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				// The selection is encoded into a scratch stream first so that its length can come
				// before it.
				if (instance.selection != null)
				{
					stream.WriteByte((byte)26);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.SmartSelectionCondition.Serialize(ms, instance.selection);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}

			/// <summary>
			/// Bytes without an outer prefix.
			/// </summary>
			public static byte[] SerializeToBytes(VisualOperation instance)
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
