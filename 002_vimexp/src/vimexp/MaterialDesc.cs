/*
 * Converts a material description to and from the protocol-buffer wire format. Each field maps to
 * a fixed field number and wire type. Three readers fill an instance from a stream: one reads to
 * the end of the stream, one reads a varint length prefix first, and one takes the length from its
 * caller. All three use the same key dispatch: known one-byte keys are matched directly, and any
 * other key is decoded and then either handled or skipped. Serialize writes every field in
 * field-number order, and SerializeToBytes captures that output as an array.
 */
using S=SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using System.Text;
using vim;
/// Each material descriptor will have its own unique identifier, name and author.
namespace vimexp
{
	/// <summary>
	/// Fields map to protocol-buffer field numbers 1 to 20 and then 22, in declaration order. Field
	/// 21 is never written, and the readers skip it when it appears.
	/// </summary>
	public class MaterialDesc
	{
		/// <summary>
		/// Struct-valued members such as this one are plain fields, not properties, because the
		/// readers pass them by ref to the nested DeserializeLengthDelimited calls and C# cannot
		/// pass a property by ref.
		/// </summary>
		public Guid id;

		public string name { get; set; }

		public string author_name { get; set; }

		public Vector3 diffuse_color;

		public Vector3 specular_color;

		/// <summary>
		/// Stored on the wire as field 6 with the fixed32 wire type, as four little-endian bytes;
		/// transparency, alpha_test_value, bumpamount, roughness and angle use the same encoding.
		/// </summary>
		public float glossness { get; set; }

		public float transparency { get; set; }

		/// <summary>
		/// Field 8, written and read as a varint through WriteBool and ReadBool.
		/// </summary>
		public bool alpha_test { get; set; }

		public float alpha_test_value { get; set; }

		public float bumpamount { get; set; }

		public float roughness { get; set; }

		/// <summary>
		/// Fields 12 to 14 are each written as a length-prefixed nested message, including when the
		/// value is the type's default.
		/// </summary>
		public Guid diffuse_map_id;

		public Guid bump_map_id;

		public Guid specular_map_id;

		/// <summary>
		/// Field 15, varint; every reader sets this to NMT_UNKNOWN before parsing, so it holds that
		/// value when the field is absent.
		/// </summary>
		public MaterialDesc.NormalMapType normalmap_type { get; set; }

		public Vector3 tint_color;

		public float angle { get; set; }

		public Vector2 offset;

		public Vector2 scale;

		/// <summary>
		/// Field 20, varint. The value is widened to UInt64 on write, so -1 goes out as a ten-byte
		/// varint; on read, the unchecked narrowing cast to int turns it back into -1.
		/// </summary>
		public int material_type { get; set; }

		/// <summary>
		/// Field 22, varint; every reader sets this to MD_CM_BACK before parsing, so it holds that
		/// value when the field is absent.
		/// </summary>
		public MaterialDesc.CullMode cullMode { get; set; }

		public enum NormalMapType
		{
			NMT_UNKNOWN,
			NMT_HEIGHTMAP,
			NMT_NORMALMAP
		}
		/// <summary>
		/// material_type holds a plain int, so its value has to be cast to read it as one of these
		/// members.
		/// </summary>
		public enum MaterialType
		{
			GENERIC,
			CERAMIC,
			CONCRETE,
			DECAL,
			GLAZING,
			WOOD,
			MASONRYCMU,
			METAL,
			MIRROR,
			PLASTIC,
			GLASS,
			STONE,
			PAINT,
			WATER,
			UNKNOWN,
			GRASS_LOW,
			GRASS_MID,
			GRASS_HIGH,
			VERT_SPRITE,
			VERT_SPRITE16
		}
		public enum CullMode
		{
			MD_CM_BACK,
			MD_CM_FRONT,
			MD_CM_NONE
		}
		/// <summary>
		/// Treats the entire rest of the stream as one message, so nothing else may follow it in
		/// the stream.
		/// </summary>
		public static MaterialDesc Deserialize(Stream stream)
		{
			MaterialDesc instance = new MaterialDesc();
			Deserialize(stream, instance);
			return instance;
		}


		/// <summary>
		/// Expects a varint byte-length prefix before the message body, which lets several messages
		/// share one stream.
		/// </summary>
		public static MaterialDesc DeserializeLengthDelimited(Stream stream)
		{
			MaterialDesc instance = new MaterialDesc();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}


		/// <summary>
		/// Reads exactly the given number of bytes as one message, with no prefix.
		/// </summary>
		public static MaterialDesc DeserializeLength(Stream stream, int length)
		{
			MaterialDesc instance = new MaterialDesc();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static MaterialDesc Deserialize(byte[] buffer)
		{
			MaterialDesc instance = new MaterialDesc();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills a caller-supplied instance. Apart from normalmap_type and cullMode, which are
		/// reset first, any field missing from the buffer keeps the value it already had.
		/// </summary>
		public static MaterialDesc Deserialize(byte[] buffer, MaterialDesc instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads keys until ReadByte returns -1. A field that appears more than once ends up with
		/// its last value.
		/// </summary>
		public static MaterialDesc Deserialize(Stream stream, MaterialDesc instance)
		{
			BinaryReader br = new BinaryReader(stream);
			// These two resets come before the loop so that an absent field 15 or 22 gives the
			// stated default rather than a stale value.
			instance.normalmap_type = MaterialDesc.NormalMapType.NMT_UNKNOWN;
			instance.cullMode = MaterialDesc.CullMode.MD_CM_BACK;
			while (true)
			{
				// The end of the stream is accepted only at a key boundary; running out of bytes
				// inside a field is left to the nested reader.
				var n = stream.ReadByte();
				if (n == -1)
					break;

				int keyByte = (int)n;
				// Each one-byte key is (field << 3) | wire type. For example, 53 = 6 << 3 | 5,
				// which is field 6 as fixed32, and 10 = 1 << 3 | 2, which is field 1 as
				// length-delimited.
				switch (keyByte)
				{
					case 10:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.id);
							continue;
						}
					case 18:
						{
							instance.name = S.ProtocolParser.ReadString(stream);
							continue;
						}
					case 26:
						{
							instance.author_name = S.ProtocolParser.ReadString(stream);
							continue;
						}
					case 34:
						{
							Vector3.DeserializeLengthDelimited(stream, ref instance.diffuse_color);
							continue;
						}
					case 42:
						{
							Vector3.DeserializeLengthDelimited(stream, ref instance.specular_color);
							continue;
						}
					case 53:
						{
							// BinaryReader.ReadSingle consumes exactly the four little-endian
							// bytes of a fixed32 float.
							instance.glossness = br.ReadSingle();
							continue;
						}
					case 61:
						{
							instance.transparency = br.ReadSingle();
							continue;
						}
					case 64:
						{
							instance.alpha_test = S.ProtocolParser.ReadBool(stream);
							continue;
						}
					case 77:
						{
							instance.alpha_test_value = br.ReadSingle();
							continue;
						}
					case 85:
						{
							instance.bumpamount = br.ReadSingle();
							continue;
						}
					case 93:
						{
							instance.roughness = br.ReadSingle();
							continue;
						}
					case 98:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.diffuse_map_id);
							continue;
						}
					case 106:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.bump_map_id);
							continue;
						}
					case 114:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.specular_map_id);
							continue;
						}
					case 120:
						{
							// The varint is cast straight to the enum without a range check, so a
							// number with no matching member is stored unchanged.
							instance.normalmap_type = (MaterialDesc.NormalMapType)S.ProtocolParser.ReadUInt64(stream);
							continue;
						}
					default:
						{
							// Reached for multi-byte keys and for known fields sent with another
							// wire type. For example, the bytes 130, 1 decode as varint 130, which
							// is field 16 with wire type 2.
							S.Key key = S.ProtocolParser.ReadKey((byte)keyByte, stream);
							// Fields 16 and up need two key bytes, so they are matched here on the
							// decoded field number rather than on the first byte.
							switch (key.Field)
							{
								default:
									// Unknown fields, such as field 21, or field 1 sent as a
									// varint (key byte 8), have their payload skipped according to
									// the wire type.
									S.ProtocolParser.SkipKey(stream, key);
									continue;
								case 0:
									{
										// Protocol-buffer field numbers start at 1, so field 0
										// means the reader has lost its place in the stream.
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									}
								case 16:
									{
										// Each case handles the field only when its wire type
										// matches the one Serialize writes for it.
										if (key.WireType != S.Wire.LengthDelimited)
										{
											continue;
										}
										Vector3.DeserializeLengthDelimited(stream, ref instance.tint_color);
										continue;
									}
								case 17:
									{
										if (key.WireType != S.Wire.Fixed32)
										{
											continue;
										}
										instance.angle = br.ReadSingle();
										continue;
									}
								case 18:
									{
										if (key.WireType != S.Wire.LengthDelimited)
										{
											continue;
										}
										Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
										continue;
									}
								case 19:
									{
										if (key.WireType != S.Wire.LengthDelimited)
										{
											continue;
										}
										Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
										continue;
									}
								case 20:
									{
										if (key.WireType != S.Wire.Varint)
										{
											continue;
										}
										instance.material_type = (int)S.ProtocolParser.ReadUInt64(stream);
										continue;
									}
								case 22:
									{
										if (key.WireType != S.Wire.Varint)
										{
											continue;
										}
										instance.cullMode = (MaterialDesc.CullMode)S.ProtocolParser.ReadUInt64(stream);
										continue;
									}
							}
						}
				}
			}

			return instance;
		}


		/// <summary>
		/// Same dispatch as Deserialize, but bounded by a leading varint length and requiring a
		/// stream whose Position can be read.
		/// </summary>
		public static MaterialDesc DeserializeLengthDelimited(Stream stream, MaterialDesc instance)
		{
			BinaryReader br = new BinaryReader(stream);
			instance.normalmap_type = MaterialDesc.NormalMapType.NMT_UNKNOWN;
			instance.cullMode = MaterialDesc.CullMode.MD_CM_BACK;
			// The prefix is turned into an absolute end offset. For example, a one-byte prefix of
			// 40 read from Position 10 leaves Position at 11, so the end is 51.
			long length = (long)S.ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int n = stream.ReadByte();
				// Running out of bytes before the declared end is an error here, unlike the
				// unbounded reader.
				if (n == -1)
					throw new System.IO.EndOfStreamException();

				int keyByte = n;
				switch (keyByte)
				{
					case 10:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.id);
							continue;
						}
					case 18:
						{
							instance.name = S.ProtocolParser.ReadString(stream);
							continue;
						}
					case 26:
						{
							instance.author_name = S.ProtocolParser.ReadString(stream);
							continue;
						}
					case 34:
						{
							Vector3.DeserializeLengthDelimited(stream, ref instance.diffuse_color);
							continue;
						}
					case 42:
						{
							Vector3.DeserializeLengthDelimited(stream, ref instance.specular_color);
							continue;
						}
					case 53:
						{
							instance.glossness = br.ReadSingle();
							continue;
						}
					case 61:
						{
							instance.transparency = br.ReadSingle();
							continue;
						}
					case 64:
						{
							instance.alpha_test = S.ProtocolParser.ReadBool(stream);
							continue;
						}
					case 77:
						{
							instance.alpha_test_value = br.ReadSingle();
							continue;
						}
					case 85:
						{
							instance.bumpamount = br.ReadSingle();
							continue;
						}
					case 93:
						{
							instance.roughness = br.ReadSingle();
							continue;
						}
					case 98:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.diffuse_map_id);
							continue;
						}
					case 106:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.bump_map_id);
							continue;
						}
					case 114:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.specular_map_id);
							continue;
						}
					case 120:
						{
							instance.normalmap_type = (MaterialDesc.NormalMapType)S.ProtocolParser.ReadUInt64(stream);
							continue;
						}
					default:
						{
							S.Key key = S.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								default:
									S.ProtocolParser.SkipKey(stream, key);
									continue;
								case 0:
									{
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									}
								case 16:
									{
										if (key.WireType != S.Wire.LengthDelimited)
										{
											continue;
										}
										Vector3.DeserializeLengthDelimited(stream, ref instance.tint_color);
										continue;
									}
								case 17:
									{
										if (key.WireType != S.Wire.Fixed32)
										{
											continue;
										}
										instance.angle = br.ReadSingle();
										continue;
									}
								case 18:
									{
										if (key.WireType != S.Wire.LengthDelimited)
										{
											continue;
										}
										Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
										continue;
									}
								case 19:
									{
										if (key.WireType != S.Wire.LengthDelimited)
										{
											continue;
										}
										Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
										continue;
									}
								case 20:
									{
										if (key.WireType != S.Wire.Varint)
										{
											continue;
										}
										instance.material_type = (int)S.ProtocolParser.ReadUInt64(stream);
										continue;
									}
								case 22:
									{
										if (key.WireType != S.Wire.Varint)
										{
											continue;
										}
										instance.cullMode = (MaterialDesc.CullMode)S.ProtocolParser.ReadUInt64(stream);
										continue;
									}
							}
						}
				}
			}

			// A field whose payload runs across the end offset leaves Position past it; that
			// mismatch is reported instead of silently accepting bytes from beyond this message.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");


			return instance;
		}


		/// <summary>
		/// Variant for callers that already know the body length, for example from an outer field.
		/// The bound is computed from the current Position.
		/// </summary>
		public static MaterialDesc DeserializeLength(Stream stream, int length, MaterialDesc instance)
		{
			BinaryReader br = new BinaryReader(stream);
			instance.normalmap_type = MaterialDesc.NormalMapType.NMT_UNKNOWN;
			instance.cullMode = MaterialDesc.CullMode.MD_CM_BACK;
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int n = stream.ReadByte();
				if (n == -1)
					throw new System.IO.EndOfStreamException();

				int keyByte = n;
				switch (keyByte)
				{
					case 10:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.id);
							continue;
						}
					case 18:
						{
							instance.name = S.ProtocolParser.ReadString(stream);
							continue;
						}
					case 26:
						{
							instance.author_name = S.ProtocolParser.ReadString(stream);
							continue;
						}
					case 34:
						{
							Vector3.DeserializeLengthDelimited(stream, ref instance.diffuse_color);
							continue;
						}
					case 42:
						{
							Vector3.DeserializeLengthDelimited(stream, ref instance.specular_color);
							continue;
						}
					case 53:
						{
							instance.glossness = br.ReadSingle();
							continue;
						}
					case 61:
						{
							instance.transparency = br.ReadSingle();
							continue;
						}
					case 64:
						{
							instance.alpha_test = S.ProtocolParser.ReadBool(stream);
							continue;
						}
					case 77:
						{
							instance.alpha_test_value = br.ReadSingle();
							continue;
						}
					case 85:
						{
							instance.bumpamount = br.ReadSingle();
							continue;
						}
					case 93:
						{
							instance.roughness = br.ReadSingle();
							continue;
						}
					case 98:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.diffuse_map_id);
							continue;
						}
					case 106:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.bump_map_id);
							continue;
						}
					case 114:
						{
							Guid.DeserializeLengthDelimited(stream, ref instance.specular_map_id);
							continue;
						}
					case 120:
						{
							instance.normalmap_type = (MaterialDesc.NormalMapType)S.ProtocolParser.ReadUInt64(stream);
							continue;
						}
					default:
						{
							S.Key key = S.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								default:
									S.ProtocolParser.SkipKey(stream, key);
									continue;
								case 0:
									{
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									}
								case 16:
									{
										if (key.WireType != S.Wire.LengthDelimited)
										{
											continue;
										}
										Vector3.DeserializeLengthDelimited(stream, ref instance.tint_color);
										continue;
									}
								case 17:
									{
										if (key.WireType != S.Wire.Fixed32)
										{
											continue;
										}
										instance.angle = br.ReadSingle();
										continue;
									}
								case 18:
									{
										if (key.WireType != S.Wire.LengthDelimited)
										{
											continue;
										}
										Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
										continue;
									}
								case 19:
									{
										if (key.WireType != S.Wire.LengthDelimited)
										{
											continue;
										}
										Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
										continue;
									}
								case 20:
									{
										if (key.WireType != S.Wire.Varint)
										{
											continue;
										}
										instance.material_type = (int)S.ProtocolParser.ReadUInt64(stream);
										continue;
									}
								case 22:
									{
										if (key.WireType != S.Wire.Varint)
										{
											continue;
										}
										instance.cullMode = (MaterialDesc.CullMode)S.ProtocolParser.ReadUInt64(stream);
										continue;
									}
							}
						}
				}
			}

			// The same overrun check as the length-prefixed reader, applied to the caller's limit.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Writes the fields in ascending field-number order. Only name and author_name are omitted
		/// when null; every other field is written even when it holds its default value.
		/// </summary>
		public static void Serialize(Stream stream, MaterialDesc instance)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			stream.WriteByte(10);
			// Each nested message is serialized into a scratch MemoryStream first, because its
			// byte length must be written as a varint before its contents.
			using (var ms = new MemoryStream())
			{
				vimexp.Guid.Serialize(ms, instance.id);
				uint len = (uint)ms.Length;
				S.ProtocolParser.WriteUInt32(stream, len);
				// GetBuffer can return an array larger than the written data, so only len bytes
				// are copied.
				stream.Write(ms.GetBuffer(), 0, (int)len);
			}
			// A null name writes nothing, so reading the output back into a fresh instance leaves
			// name null; an empty string writes a zero-length field instead.
			if (instance.name != null)
			{
				stream.WriteByte(18);
				S.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.name));
			}
			if (instance.author_name != null)
			{
				stream.WriteByte(26);
				S.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.author_name));
			}
			stream.WriteByte(34);
			using (var ms = new MemoryStream())
			{
				Vector3.Serialize(ms, instance.diffuse_color);
				uint len = (uint)ms.Length;
				S.ProtocolParser.WriteUInt32(stream, len);
				stream.Write(ms.GetBuffer(), 0, (int)len);
			}
			stream.WriteByte(42);
			using (var ms = new MemoryStream())
			{
				Vector3.Serialize(ms, instance.specular_color);
				uint len = (uint)ms.Length;
				S.ProtocolParser.WriteUInt32(stream, len);
				stream.Write(ms.GetBuffer(), 0, (int)len);
			}
			// Each fixed32 key is followed by BinaryWriter.Write(float), which emits the four
			// little-endian bytes that ReadSingle expects.
			stream.WriteByte(53);
			bw.Write(instance.glossness);
			stream.WriteByte(61);
			bw.Write(instance.transparency);
			stream.WriteByte(64);
			S.ProtocolParser.WriteBool(stream, instance.alpha_test);
			stream.WriteByte(77);
			bw.Write(instance.alpha_test_value);
			stream.WriteByte(85);
			bw.Write(instance.bumpamount);
			stream.WriteByte(93);
			bw.Write(instance.roughness);
			stream.WriteByte(98);
			using (var ms = new MemoryStream())
			{
				vimexp.Guid.Serialize(ms, instance.diffuse_map_id);
				uint len = (uint)ms.Length;
				S.ProtocolParser.WriteUInt32(stream, len);
				stream.Write(ms.GetBuffer(), 0, (int)len);
			}
			stream.WriteByte(106);
			using (var ms = new MemoryStream())
			{
				vimexp.Guid.Serialize(ms, instance.bump_map_id);
				uint len = (uint)ms.Length;
				S.ProtocolParser.WriteUInt32(stream, len);
				stream.Write(ms.GetBuffer(), 0, (int)len);
			}
			stream.WriteByte(114);
			using (var ms = new MemoryStream())
			{
				vimexp.Guid.Serialize(ms, instance.specular_map_id);
				uint len = (uint)ms.Length;
				S.ProtocolParser.WriteUInt32(stream, len);
				stream.Write(ms.GetBuffer(), 0, (int)len);
			}
			stream.WriteByte(120);
			S.ProtocolParser.WriteUInt64(stream, (UInt64)instance.normalmap_type);
			// Fields from 16 on need a two-byte varint key. Here 130, 1 decodes to 2 + 1 × 128 =
			// 130 = 16 << 3 | 2, which is field 16, length-delimited.
			stream.Write(new byte[]{130, 1}, 0, 2);
			using (var ms = new MemoryStream())
			{
				Vector3.Serialize(ms, instance.tint_color);
				uint len = (uint)ms.Length;
				S.ProtocolParser.WriteUInt32(stream, len);
				stream.Write(ms.GetBuffer(), 0, (int)len);
			}
			// 141, 1 is 13 + 128 = 141 = 17 << 3 | 5, which is field 17 as fixed32.
			stream.Write(new byte[]{141, 1}, 0, 2);
			bw.Write(instance.angle);
			// 146, 1 and 154, 1 decode to 146 and 154, which are fields 18 and 19, both
			// length-delimited.
			stream.Write(new byte[]{146, 1}, 0, 2);
			using (var ms = new MemoryStream())
			{
				Vector2.Serialize(ms, instance.offset);
				uint len = (uint)ms.Length;
				S.ProtocolParser.WriteUInt32(stream, len);
				stream.Write(ms.GetBuffer(), 0, (int)len);
			}
			stream.Write(new byte[]{154, 1}, 0, 2);
			using (var ms = new MemoryStream())
			{
				Vector2.Serialize(ms, instance.scale);
				uint len = (uint)ms.Length;
				S.ProtocolParser.WriteUInt32(stream, len);
				stream.Write(ms.GetBuffer(), 0, (int)len);
			}
			// 160, 1 decodes to 160 = 20 << 3 | 0, and 176, 1 to 176 = 22 << 3 | 0, which are
			// fields 20 and 22 as varints.
			stream.Write(new byte[]{160, 1}, 0, 2);
			S.ProtocolParser.WriteUInt64(stream, (UInt64)instance.material_type);
			stream.Write(new byte[]{176, 1}, 0, 2);
			S.ProtocolParser.WriteUInt64(stream, (UInt64)instance.cullMode);
		}
		/// <summary>
		/// ToArray returns exactly the bytes written, with no unused buffer capacity. The result
		/// has no length prefix, so it pairs with Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(MaterialDesc instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}


	}


}
