/*
 * Encodes one token of a set expression, an integer type code plus an optional nested Condition,
 * in protocol buffer form. A Condition can itself hold a SetCondition whose Set contains tokens,
 * so reading and writing recurse through these types, with each nesting level wrapped in its own
 * length prefix. ReadField decodes the type varint and the condition, merging into one that
 * already exists. Serialize always writes the type and writes the condition only when it is
 * non-null.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class Set
		{
			public partial class Token
			{
				/// <summary>
				/// Field 1, a varint with key byte 8, holding a Set.TokenEnum code; 0 (Condition)
				/// by default.
				/// </summary>
				public int type { get; set; }

				/// <summary>
				/// Field 2, key byte 18; null is not written.
				/// </summary>
				public vim.SearchProto.Condition condition { get; set; }

				public static Token Deserialize(Stream stream)
				{
					var instance = new Token();
					Deserialize(stream, instance);
					return instance;
				}

				public static Token DeserializeLengthDelimited(Stream stream)
				{
					var instance = new Token();
					DeserializeLengthDelimited(stream, instance);
					return instance;
				}

				public static Token DeserializeLength(Stream stream, int length)
				{
					var instance = new Token();
					DeserializeLength(stream, length, instance);
					return instance;
				}

				public static Token Deserialize(byte[] buffer)
				{
					var instance = new Token();
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static Token Deserialize(byte[] buffer, Token instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				/// <summary>
				/// Reads to the end of the stream; unknown keys are skipped.
				/// </summary>
				public static Token Deserialize(Stream stream, Token instance)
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

				public static Token DeserializeLengthDelimited(Stream stream, Token instance)
				{
					// Absolute end of this token: the varint size plus the position after it.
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
					// Position must end exactly on limit; a nested condition that overran it is
					// reported here.
					if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

					return instance;
				}

				public static Token DeserializeLength(Stream stream, int length, Token instance)
				{
					// Uses the caller's length instead of reading a prefix.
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
				/// Key 8 is field 1 as a varint; 18 is field 2 as a length-delimited message.
				/// </summary>
				static bool ReadField(Stream stream, int keyByte, Token instance)
				{
					switch (keyByte)
					{
						case 8:
							// Truncated to int, so for example NOT arrives as 5.
							instance.type = (int)ProtocolParser.ReadUInt64(stream);
							return true;
						case 18:
							// A second condition field merges into the existing object instead of
							// replacing it.
							if (instance.condition == null)
								instance.condition = vim.SearchProto.Condition.DeserializeLengthDelimited(stream);
							else
								vim.SearchProto.Condition.DeserializeLengthDelimited(stream, instance.condition);
							return true;
					}
					return false;
				}

				public static void Serialize(Stream stream, Token instance)
				{
					// Always written, so a bare operator token such as AND encodes as two bytes, 8
					// and 4.
					stream.WriteByte((byte)8);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
					// The condition's size is known only after it has been encoded into the
					// scratch stream, so its prefix is written afterwards from ms.Length.
					if (instance.condition != null)
					{
						stream.WriteByte((byte)18);
						using (var ms = new MemoryStream())
						{
							vim.SearchProto.Condition.Serialize(ms, instance.condition);
							var length = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
						}
					}
				}

				/// <summary>
				/// Bytes without a length prefix.
				/// </summary>
				public static byte[] SerializeToBytes(Token instance)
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
}
