/*
 * Serializes a set expression, a flat list of tokens plus a prune_below flag and a resolution
 * value, in protocol buffer form. Every reader makes sure the expression list exists and appends
 * one Token per key byte 18, each decoded by Token's length-delimited reader, so the list keeps
 * the stream order that the expression depends on. Serialize writes the flag first, then the
 * tokens, each framed with its own length, and then resolution. Both scalars are emitted even at
 * their defaults.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		/// <summary>
		/// Serialized Reverse-polish notation. if token is a number, then the next element is a nested node.
		/// </summary>
		public partial class Set
		{
			/// <summary>
			/// Codes stored in Token.type; Condition is 0, so a token whose type was never set
			/// reads as a condition token.
			/// </summary>
			public enum TokenEnum
			{
				Condition = 0,
				LeftBracket = 1,
				RightBracket = 2,
				OR = 3,
				AND = 4,
				NOT = 5,
			}

			/// <summary>
			/// Field 1, key byte 8, encoded as a one-byte varint bool.
			/// </summary>
			public bool prune_below { get; set; }

			/// <summary>
			/// Repeated field 2, key byte 18; order matters and is preserved by appending during
			/// reads.
			/// </summary>
			public System.Collections.Generic.List<vim.SearchProto.Set.Token> expression { get; set; }

			/// <summary>
			/// Max number of elements a leaf evaluation (operate on the source data) is recommended to evaluate in one thread
			/// </summary>
			public int resolution { get; set; }

			public static Set Deserialize(Stream stream)
			{
				var instance = new Set();
				Deserialize(stream, instance);
				return instance;
			}

			public static Set DeserializeLengthDelimited(Stream stream)
			{
				var instance = new Set();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Set DeserializeLength(Stream stream, int length)
			{
				var instance = new Set();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Set Deserialize(byte[] buffer)
			{
				var instance = new Set();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Set Deserialize(byte[] buffer, Set instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Set Deserialize(Stream stream, Set instance)
			{
				// Created before reading; a reused instance appends tokens after its existing
				// ones, which extends the expression.
				if (instance.expression == null)
					instance.expression = new List<vim.SearchProto.Set.Token>();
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

			public static Set DeserializeLengthDelimited(Stream stream, Set instance)
			{
				if (instance.expression == null)
					instance.expression = new List<vim.SearchProto.Set.Token>();
				// Absolute end: the varint size plus the position right after the prefix.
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
				// A Position past limit means a nested token overran this message.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static Set DeserializeLength(Stream stream, int length, Set instance)
			{
				if (instance.expression == null)
					instance.expression = new List<vim.SearchProto.Set.Token>();
				// Caller-provided length in place of a prefix.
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
			/// Keys 8 and 24 are varint fields 1 and 3; 18 is field 2, length-delimited.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, Set instance)
			{
				switch (keyByte)
				{
					case 8:
						// The last occurrence of the flag wins.
						instance.prune_below = ProtocolParser.ReadBool(stream);
						return true;
					case 18:
						// Appends rather than merges, since each occurrence of the repeated field
						// is a separate token.
						instance.expression.Add(vim.SearchProto.Set.Token.DeserializeLengthDelimited(stream));
						return true;
					case 24:
						// Truncated to int from the 64-bit varint.
						instance.resolution = (int)ProtocolParser.ReadUInt64(stream);
						return true;
				}
				return false;
			}

			public static void Serialize(Stream stream, Set instance)
			{
				// Written even when false, as 8 then 0.
				stream.WriteByte((byte)8);
				ProtocolParser.WriteBool(stream, instance.prune_below);
				if (instance.expression != null)
				{
					// Each token becomes key 18, a varint length and the token bytes.
					foreach (var token in instance.expression)
					{
						stream.WriteByte((byte)18);
						using (var ms = new MemoryStream())
						{
							vim.SearchProto.Set.Token.Serialize(ms, token);
							var length = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
						}
					}
				}
				// resolution follows the tokens so field numbers stay ascending, and it is written
				// even when 0.
				stream.WriteByte((byte)24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.resolution);
			}

			/// <summary>
			/// Bytes without an outer prefix.
			/// </summary>
			public static byte[] SerializeToBytes(Set instance)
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
