/*
 * Pairs two optional strings, Internal and Value, and converts them to and from protocol buffer
 * bytes; PropertyCondition uses it for both its category and its property. The readers share
 * ReadField, which recognizes key bytes 10 and 18 and assigns the decoded string, so a repeated
 * occurrence overwrites the earlier one. Serialize writes only non-null strings, so null and
 * absent are the same after a round trip. An empty string is written as a zero-length field and
 * read back as empty.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class PropertyCondition
		{
			public partial class NameType
			{
				/// <summary>
				/// Field 1, key byte 10, length-prefixed UTF-8.
				/// </summary>
				public string Internal { get; set; }

				/// <summary>
				/// Field 2, key byte 18, length-prefixed UTF-8.
				/// </summary>
				public string Value { get; set; }

				public static NameType Deserialize(Stream stream)
				{
					var instance = new NameType();
					Deserialize(stream, instance);
					return instance;
				}

				public static NameType DeserializeLengthDelimited(Stream stream)
				{
					var instance = new NameType();
					DeserializeLengthDelimited(stream, instance);
					return instance;
				}

				public static NameType DeserializeLength(Stream stream, int length)
				{
					var instance = new NameType();
					DeserializeLength(stream, length, instance);
					return instance;
				}

				public static NameType Deserialize(byte[] buffer)
				{
					var instance = new NameType();
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static NameType Deserialize(byte[] buffer, NameType instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				/// <summary>
				/// Reads until ReadByte reports the end of the stream, so it suits a buffer or
				/// stream that holds just this message.
				/// </summary>
				public static NameType Deserialize(Stream stream, NameType instance)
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

				public static NameType DeserializeLengthDelimited(Stream stream, NameType instance)
				{
					// The varint prefix counts bytes, not fields; with prefix 0 the loop body
					// never runs and both strings keep their current values.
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
					// Rejects an overrun caused by a field whose encoded length crossed the
					// announced end.
					if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

					return instance;
				}

				public static NameType DeserializeLength(Stream stream, int length, NameType instance)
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
				/// Key byte 10 is field 1 with wire type 2 (1 &lt;&lt; 3 | 2), and 18 is field 2
				/// with the same wire type.
				/// </summary>
				static bool ReadField(Stream stream, int keyByte, NameType instance)
				{
					switch (keyByte)
					{
						case 10:
							instance.Internal = ProtocolParser.ReadString(stream);
							return true;
						case 18:
							instance.Value = ProtocolParser.ReadString(stream);
							return true;
					}
					return false;
				}

				/// <summary>
				/// Fields are written in number order with no outer length; callers that embed a
				/// NameType add the prefix themselves.
				/// </summary>
				public static void Serialize(Stream stream, NameType instance)
				{
					if (instance.Internal != null)
					{
						stream.WriteByte((byte)10);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Internal));
					}
					if (instance.Value != null)
					{
						stream.WriteByte((byte)18);
						ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Value));
					}
				}

				/// <summary>
				/// The result has no length prefix and round-trips through Deserialize(byte[]).
				/// </summary>
				public static byte[] SerializeToBytes(NameType instance)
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
