/*
 * Holds one search condition that can carry up to five alternative sub-conditions, and converts it
 * to and from the protocol buffer wire format. The readers loop over key bytes. ReadField handles
 * the five known single-byte keys by handing each one to that sub-message's own length-delimited
 * reader; any other key is skipped, or rejected if it is field 0. Serialize writes each non-null
 * sub-condition as a key byte, a varint length and the sub-message bytes, which those types'
 * length-delimited readers consume later. Nothing here stops more than one sub-condition being
 * set, so every non-null one is written and read back.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class Condition
		{
			/// <summary>
			/// Field 1 on the wire, key byte 10 (1 &lt;&lt; 3 | 2, a length-delimited message);
			/// null means absent and is not written.
			/// </summary>
			public vim.SearchProto.SetCondition set_cond { get; set; }

			/// <summary>
			/// Field 2, key byte 18 (2 &lt;&lt; 3 | 2).
			/// </summary>
			public vim.SearchProto.PropertyCondition prop_cond { get; set; }

			/// <summary>
			/// Field 3, key byte 26.
			/// </summary>
			public vim.SearchProto.SectionBoxCondition box_cond { get; set; }

			/// <summary>
			/// Field 4, key byte 34.
			/// </summary>
			public vim.SearchProto.SmartSelectionCondition smart_selection_cond { get; set; }

			/// <summary>
			/// Field 5, key byte 42; the only member that TraverseStorage passes to its callback.
			/// </summary>
			public vim.SearchProto.SelectionCondition selection_cond { get; set; }

			/// <summary>
			/// Reads fields until the stream ends, so the message must run to the end of the
			/// stream; use DeserializeLengthDelimited for a message embedded among other data.
			/// </summary>
			public static Condition Deserialize(Stream stream)
			{
				var instance = new Condition();
				Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Creates a fresh instance and reads one varint-length-prefixed message into it,
			/// leaving the stream just past that message.
			/// </summary>
			public static Condition DeserializeLengthDelimited(Stream stream)
			{
				var instance = new Condition();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// Reads exactly length bytes from the current position, for callers that already know
			/// the message size.
			/// </summary>
			public static Condition DeserializeLength(Stream stream, int length)
			{
				var instance = new Condition();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Wraps the whole buffer in a MemoryStream, so every byte of it is treated as this one
			/// message.
			/// </summary>
			public static Condition Deserialize(byte[] buffer)
			{
				var instance = new Condition();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Merges the buffer into an existing instance: sub-conditions already present are
			/// updated in place rather than replaced.
			/// </summary>
			public static Condition Deserialize(byte[] buffer, Condition instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads key bytes until ReadByte returns -1; here end of stream is normal termination,
			/// unlike the bounded readers, which throw.
			/// </summary>
			public static Condition Deserialize(Stream stream, Condition instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					if (ReadField(stream, keyByte, instance))
						continue;

					// Key bytes that ReadField did not match are decoded as a full varint key,
					// which also covers multi-byte keys for field numbers above 15.
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						// Field number 0 is invalid in protocol buffers, so it signals a corrupt
						// or misaligned stream rather than a field to skip.
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				return instance;
			}

			public static Condition DeserializeLengthDelimited(Stream stream, Condition instance)
			{
				// The prefix is the message size in bytes, and adding the current position turns
				// it into an absolute end: prefix 12 read when Position becomes 5 gives limit 17.
				// This needs a stream that supports Position.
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
				// A nested reader that consumed more bytes than its own prefix announced leaves
				// Position beyond limit; ending exactly at limit is the only accepted outcome.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static Condition DeserializeLength(Stream stream, int length, Condition instance)
			{
				// Same bounded loop as the length-delimited reader, but the size comes from the
				// caller instead of a varint prefix.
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
			/// Fast path for the five known keys, matched as raw single bytes; it returns false so
			/// the caller decodes and skips anything else. When a sub-condition already exists, the
			/// incoming bytes are merged into that object rather than replacing it, which is the
			/// protocol buffer rule for repeated occurrences of a singular message field.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, Condition instance)
			{
				switch (keyByte)
				{
					case 10:
						if (instance.set_cond == null)
							instance.set_cond = vim.SearchProto.SetCondition.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.SetCondition.DeserializeLengthDelimited(stream, instance.set_cond);
						return true;
					case 18:
						if (instance.prop_cond == null)
							instance.prop_cond = vim.SearchProto.PropertyCondition.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.PropertyCondition.DeserializeLengthDelimited(stream, instance.prop_cond);
						return true;
					case 26:
						if (instance.box_cond == null)
							instance.box_cond = vim.SearchProto.SectionBoxCondition.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.SectionBoxCondition.DeserializeLengthDelimited(stream, instance.box_cond);
						return true;
					case 34:
						if (instance.smart_selection_cond == null)
							instance.smart_selection_cond = vim.SearchProto.SmartSelectionCondition.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.SmartSelectionCondition.DeserializeLengthDelimited(stream, instance.smart_selection_cond);
						return true;
					case 42:
						if (instance.selection_cond == null)
							instance.selection_cond = vim.SearchProto.SelectionCondition.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.SelectionCondition.DeserializeLengthDelimited(stream, instance.selection_cond);
						return true;
				}
				return false;
			}

			/// <summary>
			/// Each sub-condition is first written to a scratch MemoryStream, because its length
			/// prefix must come before its bytes and is not known until it has been serialized.
			/// </summary>
			public static void Serialize(Stream stream, Condition instance)
			{
				if (instance.set_cond != null)
				{
					stream.WriteByte((byte)10);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.SetCondition.Serialize(ms, instance.set_cond);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						// GetBuffer returns the internal array, which can be larger than the data,
						// so only the first length bytes are copied.
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
				if (instance.prop_cond != null)
				{
					stream.WriteByte((byte)18);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.PropertyCondition.Serialize(ms, instance.prop_cond);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
				if (instance.box_cond != null)
				{
					stream.WriteByte((byte)26);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.SectionBoxCondition.Serialize(ms, instance.box_cond);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
				if (instance.smart_selection_cond != null)
				{
					stream.WriteByte((byte)34);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.SmartSelectionCondition.Serialize(ms, instance.smart_selection_cond);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
				if (instance.selection_cond != null)
				{
					stream.WriteByte((byte)42);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.SelectionCondition.Serialize(ms, instance.selection_cond);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}

			/// <summary>
			/// Returns the encoded message without any outer length prefix, the form that
			/// Deserialize(byte[]) expects.
			/// </summary>
			public static byte[] SerializeToBytes(Condition instance)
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
