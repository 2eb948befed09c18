/*
 * Carries a typed value for a property condition, made of an integer type code plus three lists
 * holding string, integer and floating-point values, and encodes it in protocol buffer form. Each
 * deserializer first makes sure all three lists exist, so a decoded instance never has a null list
 * even when no values were sent. ReadField then appends one element for each occurrence of a
 * repeated field. Doubles use a fixed 8-byte encoding, read and written through a BinaryReader or
 * BinaryWriter on the same stream, while the type code and the longs are varints. Serialize always
 * emits the type code and skips any list that is null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class PropertyCondition
		{
			public partial class DataType
			{
				/// <summary>
				/// Values stored in type; the field itself is a plain int, so a code outside this
				/// list is kept as is and written back unchanged.
				/// </summary>
				public enum TypeEnum
				{
					None = 0,
					Long = 1,
					Double = 2,
					Bool = 3,
					IdentifierString = 4,
					DisplayString = 5,
					Time = 6,
					Linear = 7,
					Angle = 8,
					Area = 9,
					Volume = 10,
				}

				/// <summary>
				/// Field 1, a varint with key byte 8; always serialized, even when it is None (0).
				/// </summary>
				public int type { get; set; }

				/// <summary>
				/// Field 2, key byte 18, one length-prefixed UTF-8 string per element; elements
				/// must be non-null because Encoding.UTF8.GetBytes throws on null.
				/// </summary>
				public System.Collections.Generic.List<string> string_items { get; set; }

				/// <summary>
				/// Field 3, key byte 24, one varint per element.
				/// </summary>
				public System.Collections.Generic.List<long> long_items { get; set; }

				/// <summary>
				/// Field 4, key byte 33 (4 &lt;&lt; 3 | 1, the 64-bit fixed wire type), eight bytes
				/// per element.
				/// </summary>
				public System.Collections.Generic.List<double> double_items { get; set; }

				public static DataType Deserialize(Stream stream)
				{
					var instance = new DataType();
					Deserialize(stream, instance);
					return instance;
				}

				public static DataType DeserializeLengthDelimited(Stream stream)
				{
					var instance = new DataType();
					DeserializeLengthDelimited(stream, instance);
					return instance;
				}

				public static DataType DeserializeLength(Stream stream, int length)
				{
					var instance = new DataType();
					DeserializeLength(stream, length, instance);
					return instance;
				}

				public static DataType Deserialize(byte[] buffer)
				{
					var instance = new DataType();
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static DataType Deserialize(byte[] buffer, DataType instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static DataType Deserialize(Stream stream, DataType instance)
				{
					// The reader wraps the same stream so ReadField can pull raw eight-byte
					// doubles between varint reads; it is not disposed, because disposing it would
					// close the stream.
					var br = new BinaryReader(stream);
					// The lists are created before reading so ReadField can append without null
					// checks; on a reused instance they keep their old elements and new ones are
					// appended.
					if (instance.string_items == null)
						instance.string_items = new List<string>();
					if (instance.long_items == null)
						instance.long_items = new List<long>();
					if (instance.double_items == null)
						instance.double_items = new List<double>();
					while (true)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							break;

						if (ReadField(stream, br, keyByte, instance))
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

				public static DataType DeserializeLengthDelimited(Stream stream, DataType instance)
				{
					var br = new BinaryReader(stream);
					if (instance.string_items == null)
						instance.string_items = new List<string>();
					if (instance.long_items == null)
						instance.long_items = new List<long>();
					if (instance.double_items == null)
						instance.double_items = new List<double>();
					// The varint byte count of the embedded message, turned into an absolute end
					// position.
					long limit = ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					while (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();

						if (ReadField(stream, br, keyByte, instance))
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

				public static DataType DeserializeLength(Stream stream, int length, DataType instance)
				{
					var br = new BinaryReader(stream);
					if (instance.string_items == null)
						instance.string_items = new List<string>();
					if (instance.long_items == null)
						instance.long_items = new List<long>();
					if (instance.double_items == null)
						instance.double_items = new List<double>();
					long limit = stream.Position + length;
					while (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();

						if (ReadField(stream, br, keyByte, instance))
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
				/// Single-byte keys for the four known fields; anything else goes back to the
				/// caller to be decoded and skipped.
				/// </summary>
				static bool ReadField(Stream stream, BinaryReader br, int keyByte, DataType instance)
				{
					switch (keyByte)
					{
						case 8:
							// The varint is read as 64 bits and truncated to int, which restores
							// negative codes written through the sign-extending cast in Serialize.
							instance.type = (int)ProtocolParser.ReadUInt64(stream);
							return true;
						case 18:
							instance.string_items.Add(ProtocolParser.ReadString(stream));
							return true;
						case 24:
							// Example: -5 is written as (ulong)-5 = 0xFFFFFFFFFFFFFFFB, a ten-byte
							// varint, and this cast turns it back into -5.
							instance.long_items.Add((long)ProtocolParser.ReadUInt64(stream));
							return true;
						case 33:
							// Reads eight bytes as a little-endian IEEE double, the same layout
							// BinaryWriter.Write(double) produces in Serialize.
							instance.double_items.Add(br.ReadDouble());
							return true;
					}
					return false;
				}

				/// <summary>
				/// Writes the fields in number order: the type, then every string, every long and
				/// every double. Each element carries its own key byte, so no packed encoding is
				/// used.
				/// </summary>
				public static void Serialize(Stream stream, DataType instance)
				{
					var bw = new BinaryWriter(stream);
					// The type key is written unconditionally, so a default instance encodes as
					// two bytes, 8 then 0.
					stream.WriteByte((byte)8);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
					if (instance.string_items != null)
					{
						foreach (var item in instance.string_items)
						{
							stream.WriteByte((byte)18);
							ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(item));
						}
					}
					if (instance.long_items != null)
					{
						foreach (var item in instance.long_items)
						{
							stream.WriteByte((byte)24);
							ProtocolParser.WriteUInt64(stream, (ulong)item);
						}
					}
					if (instance.double_items != null)
					{
						foreach (var item in instance.double_items)
						{
							stream.WriteByte((byte)33);
							// The BinaryWriter writes into the same stream, interleaving with the
							// raw key bytes written by stream.WriteByte.
							bw.Write(item);
						}
					}
				}

				/// <summary>
				/// Encodes into a growable MemoryStream and returns a trimmed copy from ToArray.
				/// </summary>
				public static byte[] SerializeToBytes(DataType instance)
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
