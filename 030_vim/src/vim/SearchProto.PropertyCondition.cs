/*
 * Describes a test on an element property. It names the category and property to look at (two
 * NameType messages), the value to compare with (a DataType), the comparison to run, and a set of
 * flag bits that relax name and string matching. Deserialization reads fields in any order through
 * ReadField, which hands the three nested messages to their own length-delimited readers and
 * merges into nested objects that already exist. Serialize writes flags first and test last and
 * always emits both. The nested messages are written only when non-null, each wrapped with a
 * varint length computed from a scratch stream.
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
			/// <summary>
			/// Bit values meant to be OR-ed into flags; for example, IgnoreStringValueCase |
			/// IgnoreStringValueDiacritics gives 16 + 32 = 48.
			/// </summary>
			public enum FlagsEnum
			{
				IgnoreCategoryUserName = 1,
				IgnoreCategoryInternalName = 2,
				IgnorePropertyUserName = 4,
				IgnorePropertyInternalName = 8,
				IgnoreStringValueCase = 16,
				IgnoreStringValueDiacritics = 32,
				IgnoreStringValueCharacterWidths = 64,
			}

			/// <summary>
			/// Comparison codes carried by test; test is stored as a plain int, so values outside
			/// this list still round-trip.
			/// </summary>
			public enum TestEnum
			{
				never = 0,
				attrib = 1,
				no_attrib = 2,
				prop = 3,
				no_prop = 4,
				same_type = 5,
				equals = 6,
				not_equals = 7,
				less_than = 8,
				less_equal = 9,
				greater_equal = 10,
				greater_than = 11,
				contains = 12,
				wildcard = 13,
			}

			/// <summary>
			/// Field 1, a varint with key byte 8, holding a combination of FlagsEnum bits.
			/// </summary>
			public int flags { get; set; }

			/// <summary>
			/// Field 2, key byte 18, a nested NameType.
			/// </summary>
			public vim.SearchProto.PropertyCondition.NameType category { get; set; }

			/// <summary>
			/// Field 3, key byte 26, a nested NameType of the same type as category.
			/// </summary>
			public vim.SearchProto.PropertyCondition.NameType property { get; set; }

			/// <summary>
			/// Field 4, key byte 34, a nested DataType.
			/// </summary>
			public vim.SearchProto.PropertyCondition.DataType value { get; set; }

			/// <summary>
			/// Field 5, a varint with key byte 40, holding a TestEnum code; 0 (never) by default.
			/// </summary>
			public int test { get; set; }

			public static PropertyCondition Deserialize(Stream stream)
			{
				var instance = new PropertyCondition();
				Deserialize(stream, instance);
				return instance;
			}

			public static PropertyCondition DeserializeLengthDelimited(Stream stream)
			{
				var instance = new PropertyCondition();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static PropertyCondition DeserializeLength(Stream stream, int length)
			{
				var instance = new PropertyCondition();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static PropertyCondition Deserialize(byte[] buffer)
			{
				var instance = new PropertyCondition();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static PropertyCondition Deserialize(byte[] buffer, PropertyCondition instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream; with no bytes at all the instance keeps its
			/// defaults.
			/// </summary>
			public static PropertyCondition Deserialize(Stream stream, PropertyCondition instance)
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

			public static PropertyCondition DeserializeLengthDelimited(Stream stream, PropertyCondition instance)
			{
				// Absolute end of the embedded message: the current position plus the byte count
				// in the varint prefix.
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
				// Keeps a nested reader's overrun from going unnoticed; Position must land exactly
				// on limit.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static PropertyCondition DeserializeLength(Stream stream, int length, PropertyCondition instance)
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
			/// Key bytes 8 and 40 are varints (fields 1 and 5, wire type 0); 18, 26 and 34 are the
			/// length-delimited fields 2 to 4.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, PropertyCondition instance)
			{
				switch (keyByte)
				{
					case 8:
						// Truncating the 64-bit varint to int keeps intact flags that were written
						// from negative values.
						instance.flags = (int)ProtocolParser.ReadUInt64(stream);
						return true;
					// category and property share the NameType type, so only the key byte tells
					// them apart.
					case 18:
						if (instance.category == null)
							instance.category = vim.SearchProto.PropertyCondition.NameType.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.PropertyCondition.NameType.DeserializeLengthDelimited(stream, instance.category);
						return true;
					case 26:
						if (instance.property == null)
							instance.property = vim.SearchProto.PropertyCondition.NameType.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.PropertyCondition.NameType.DeserializeLengthDelimited(stream, instance.property);
						return true;
					case 34:
						if (instance.value == null)
							instance.value = vim.SearchProto.PropertyCondition.DataType.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.PropertyCondition.DataType.DeserializeLengthDelimited(stream, instance.value);
						return true;
					case 40:
						// If the key appears more than once, the last occurrence wins.
						instance.test = (int)ProtocolParser.ReadUInt64(stream);
						return true;
				}
				return false;
			}

			public static void Serialize(Stream stream, PropertyCondition instance)
			{
				// Flags are always written, even when 0, so the encoding is never empty: a default
				// instance encodes as 8, 0, 40, 0.
				stream.WriteByte((byte)8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.flags);
				if (instance.category != null)
				{
					stream.WriteByte((byte)18);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.PropertyCondition.NameType.Serialize(ms, instance.category);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
				if (instance.property != null)
				{
					stream.WriteByte((byte)26);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.PropertyCondition.NameType.Serialize(ms, instance.property);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
				if (instance.value != null)
				{
					stream.WriteByte((byte)34);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.PropertyCondition.DataType.Serialize(ms, instance.value);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
				// test is written last, after the optional nested messages, which keeps the field
				// order ascending.
				stream.WriteByte((byte)40);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.test);
			}

			/// <summary>
			/// Returns the bytes without a length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(PropertyCondition instance)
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
