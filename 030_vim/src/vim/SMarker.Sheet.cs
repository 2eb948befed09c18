/*
 * Reads and writes four nested message types in the protobuf wire format, using SilentOrbit's
 * ProtocolParser helpers: CDELink, SheetRevision, Sheet and CompareSheet. Sheet and CompareSheet
 * can each embed a SheetRevision, and a SheetRevision can embed a CDELink. Each embedded message
 * is written with a length prefix and read back through the callee's DeserializeLengthDelimited.
 * Every type uses one field table in three read loops. The first reads to the end of the stream,
 * the second reads a varint length first, and the third takes the length from the caller. Sheet
 * also has a tolerance-based equality check that skips some fields depending on its flags.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Text;
namespace vim
{
	public partial class SMarker
	{
		public partial class CDELink
		{
			/// <summary>
			/// Reads exactly length bytes, starting at the current position, into instance. Fields
			/// in the bytes overwrite the ones already set, and absent fields keep their old
			/// values. The limit is an absolute stream position, so the stream must let Position be
			/// read.
			/// </summary>
			public static CDELink DeserializeLength(Stream stream, int length, CDELink instance)
			{
				long limit = stream.Position + length;
				while(true)
				{
					// The loop ends only when the position lands exactly on the limit. If a field
					// read runs past it, the declared length and the content disagree, and the
					// method throws instead of returning a half-read message. For example, length
					// 5 read from position 100 gives a limit of 105.
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					// Keys are read as one byte. A protobuf key is field number * 8 + wire type,
					// so one byte covers fields 1 to 15. Inside a bounded region, running out of
					// bytes is an error rather than a normal end.
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						
					// 10 = field 1 * 8 + wire type 2 (length-delimited), read as a length-prefixed
					// UTF-8 string. The keys that follow use the same rule: 18 is field 2, 34
					// field 4, 42 field 5, 50 field 6, 58 field 7 and 66 field 8.
					case 10:
					{
						
						instance.provider = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 18:
					{
						
						instance.file_id = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 34:
					{
						
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 42:
					{
						
						instance.url = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 50:
					{
						
						instance.company_id = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 58:
					{
						
						instance.project_id = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 66:
					{
						
						instance.version_id = ProtocolParser.ReadString(stream);
						continue;
					}	
					// Any other key, such as 26 (field 3) or the multi-byte key of a field above
					// 15, is decoded in full by ReadKey, starting from the byte already read. Its
					// value is then skipped so the unknown field does not stop parsing. Field
					// number 0 is never valid in protobuf, so it is treated as corrupt input.
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field_id = key.Field;
						if (field_id == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					}
				}
				return instance;
			}
		
			/// <summary>
			/// Writes each non-null string as a key byte, then a varint byte count, then its UTF-8
			/// bytes, in ascending field order. A null string is left out, but an empty string is
			/// still written with length 0. The message itself gets no length prefix, so a caller
			/// embedding it must add one, as SheetRevision.Serialize does.
			/// </summary>
			public static void Serialize(Stream stream, CDELink instance)
			{
				
				if(instance.provider != null)
				{
					stream.WriteByte(10);
					// The prefix counts UTF-8 bytes, not characters: "é" is one char but two
					// bytes.
					byte[] bytes_instance_provider = Encoding.UTF8.GetBytes(instance.provider);
					ProtocolParser.WriteBytes(stream, bytes_instance_provider);
				}
				
				if(instance.file_id != null)
				{
					stream.WriteByte(18);
					byte[] bytes_instance_file_id = Encoding.UTF8.GetBytes(instance.file_id);
					ProtocolParser.WriteBytes(stream, bytes_instance_file_id);
				}
				
				if(instance.name != null)
				{
					stream.WriteByte(34);
					byte[] bytes_instance_name = Encoding.UTF8.GetBytes(instance.name);
					ProtocolParser.WriteBytes(stream, bytes_instance_name);
				}
				
				if(instance.url != null)
				{
					stream.WriteByte(42);
					byte[] bytes_instance_url = Encoding.UTF8.GetBytes(instance.url);
					ProtocolParser.WriteBytes(stream, bytes_instance_url);
				}
				
				if(instance.company_id != null)
				{
					stream.WriteByte(50);
					byte[] bytes_instance_company_id = Encoding.UTF8.GetBytes(instance.company_id);
					ProtocolParser.WriteBytes(stream, bytes_instance_company_id);
				}
				
				if(instance.project_id != null)
				{
					stream.WriteByte(58);
					byte[] bytes_instance_project_id = Encoding.UTF8.GetBytes(instance.project_id);
					ProtocolParser.WriteBytes(stream, bytes_instance_project_id);
				}
				
				if(instance.version_id != null)
				{
					stream.WriteByte(66);
					byte[] bytes_instance_version_id = Encoding.UTF8.GetBytes(instance.version_id);
					ProtocolParser.WriteBytes(stream, bytes_instance_version_id);
				}
			}
		
			/// <summary>
			/// ToArray returns only the bytes written, without a length prefix. The array can be
			/// read back with DeserializeLength, using the array's length.
			/// </summary>
			public static byte[] SerializeToBytes(CDELink instance)
			{
				using(MemoryStream ms_instance = new MemoryStream())
				{
					Serialize(ms_instance, instance);
					return ms_instance.ToArray();
				}
			}
		
		}

		/// <summary>
		/// A message with two string fields (keys 10 and 18) and an optional embedded CDELink (key
		/// 26).
		/// </summary>
		public class SheetRevision
		{
		
			public string uuid { get; set; }
		
			public string project_revision_uuid { get; set; }
		
			/// <summary>
			/// Null means absent: Serialize leaves out field 3, and the deserializers create the
			/// object the first time field 3 is read.
			/// </summary>
			public CDELink cde_link { get; set; }
			/// <summary>
			/// These convenience overloads each create a fresh instance and pass it to the merging
			/// overloads below. The byte[] forms wrap the buffer in a MemoryStream and read it to
			/// its end.
			/// </summary>
			public static SheetRevision Deserialize(Stream stream)
			{ var instance = new SheetRevision(); Deserialize(stream, instance); return instance; }

			public static SheetRevision DeserializeLengthDelimited(Stream stream)
			{ var instance = new SheetRevision(); DeserializeLengthDelimited(stream, instance); return instance; }

			public static SheetRevision DeserializeLength(Stream stream, int length)
			{ var instance = new SheetRevision(); DeserializeLength(stream, length, instance); return instance; }

			public static SheetRevision Deserialize(byte[] buffer)
			{ var instance = new SheetRevision(); using(var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

			public static SheetRevision Deserialize(byte[] buffer, SheetRevision instance)
			{ using(var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

			/// <summary>
			/// Top-level read: reaching the end of the stream is the normal way out. Use it only
			/// when the message fills the rest of the stream, because any data after the message
			/// would be parsed as more fields.
			/// </summary>
			public static SheetRevision Deserialize(Stream stream, SheetRevision instance)
			{ while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
					break;
					switch (keyByte)
					{
						
					case 10:
					{

						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
					}
						
					case 18:
					{

						instance.project_revision_uuid = ProtocolParser.ReadString(stream);
						continue;
					}
						
					// 26 = field 3, length-delimited. When cde_link already exists, the new bytes
					// merge into it rather than replace it, which follows protobuf's rule for
					// embedded messages that appear more than once.
					case 26:
					{
						
						if (instance.cde_link == null)
							instance.cde_link = CDELink.DeserializeLengthDelimited(stream);
						else
							CDELink.DeserializeLengthDelimited(stream, instance.cde_link);
						continue;
					}	
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field_id = key.Field;
						if (field_id == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					}
				}
				return instance;
			}
		
			/// <summary>
			/// Reads a varint byte count, turns it into an absolute end position, then parses
			/// fields up to that position. For example, a prefix of 12 that ends at position 40
			/// gives a limit of 52.
			/// </summary>
			public static SheetRevision DeserializeLengthDelimited(Stream stream, SheetRevision instance)
			{
				// The count is read before Position is added, so the limit is measured from just
				// after the prefix.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						
					case 10:
					{
						
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 18:
					{
						
						instance.project_revision_uuid = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 26:
					{
						
						if (instance.cde_link == null)
							instance.cde_link = CDELink.DeserializeLengthDelimited(stream);
						else
							CDELink.DeserializeLengthDelimited(stream, instance.cde_link);
						continue;
					}	
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field_id = key.Field;
						if (field_id == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					}
				}
				return instance;
			}
		
			/// <summary>
			/// Same field table and limit checks as DeserializeLengthDelimited, but the caller
			/// supplies the byte count instead of it being read from the stream.
			/// </summary>
			public static SheetRevision DeserializeLength(Stream stream, int length, SheetRevision instance)
			{
				long limit = stream.Position + length;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						
					case 10:
					{
						
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 18:
					{
						
						instance.project_revision_uuid = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 26:
					{
						
						if (instance.cde_link == null)
							instance.cde_link = CDELink.DeserializeLengthDelimited(stream);
						else
							CDELink.DeserializeLengthDelimited(stream, instance.cde_link);
						continue;
					}	
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field_id = key.Field;
						if (field_id == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					}
				}
				return instance;
			}
		
			/// <summary>
			/// Strings are written only when non-null. The embedded CDELink is first written to a
			/// scratch MemoryStream, because its byte count has to be written before its bytes.
			/// </summary>
			public static void Serialize(Stream stream, SheetRevision instance)
			{
				
				if(instance.uuid != null)
				{
					stream.WriteByte(10);
					byte[] bytes_instance_uuid = Encoding.UTF8.GetBytes(instance.uuid);
					ProtocolParser.WriteBytes(stream, bytes_instance_uuid);
				}
				
				if(instance.project_revision_uuid != null)
				{
					stream.WriteByte(18);
					byte[] bytes_instance_project_revision_uuid = Encoding.UTF8.GetBytes(instance.project_revision_uuid);
					ProtocolParser.WriteBytes(stream, bytes_instance_project_revision_uuid);
				}
				
				if(instance.cde_link != null)
				{
					stream.WriteByte(26);
					using(var ms_instance_cde_link = new MemoryStream())
					{
						CDELink.Serialize(ms_instance_cde_link, instance.cde_link);
						uint size_instance_cde_link = (uint)ms_instance_cde_link.Length;
						ProtocolParser.WriteUInt32(stream, size_instance_cde_link);
						// GetBuffer returns the internal array, which can be longer than the data
						// written, so only size bytes are copied. For example, 37 written bytes
						// may sit in a 256-byte buffer.
						stream.Write(ms_instance_cde_link.GetBuffer(), 0, (int)size_instance_cde_link);
					}
				}
			}
		
			public static byte[] SerializeToBytes(SheetRevision instance)
			{
				using(MemoryStream ms_instance = new MemoryStream())
				{
					Serialize(ms_instance, instance);
					return ms_instance.ToArray();
				}
			}
		
		}

		/// <summary>
		/// A message with fields 1 to 15: strings, an int, two Vector2, two floats, a Vector3, two
		/// bools, a Vector3d and an optional SheetRevision.
		/// </summary>
		public class Sheet
		{
		
			public string name { get; set; }
		
			public string number { get; set; }
		
			public int id { get; set; }
		
			public string guid { get; set; }
		
			/// <summary>
			/// This is a field rather than a property because the deserializers pass it by ref, and
			/// C# cannot pass a property by ref. The same holds for viewMarker, position3d and
			/// position3d_bind.
			/// </summary>
			public Vector2 viewCenter;
		
			public float viewScale { get; set; }
		
			public Vector2 viewMarker;
		
			public string portId { get; set; }

			public Vector3 position3d;
		
			public bool is3d { get; set; }
		
			public float aspect { get; set; }
		
			public string uuid { get; set; }

			public bool exist_bind { get; set; }

			public Vector3d position3d_bind;

			/// <summary>
			/// Null means absent. Apart from the strings, this is the only member that Serialize
			/// leaves out.
			/// </summary>
			public SheetRevision revision { get; set; }
			public static Sheet Deserialize(Stream stream)
			{ var instance = new Sheet(); Deserialize(stream, instance); return instance; }

			public static Sheet DeserializeLengthDelimited(Stream stream)
			{ var instance = new Sheet(); DeserializeLengthDelimited(stream, instance); return instance; }

			public static Sheet DeserializeLength(Stream stream, int length)
			{ var instance = new Sheet(); DeserializeLength(stream, length, instance); return instance; }

			public static Sheet Deserialize(byte[] buffer)
			{ var instance = new Sheet(); using(var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

			public static Sheet Deserialize(byte[] buffer, Sheet instance)
			{ using(var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

			/// <summary>
			/// The BinaryReader is used only for the two fixed32 floats. All other fields are read
			/// by ProtocolParser from the same stream. Like SheetRevision.Deserialize, this reads
			/// until the stream ends.
			/// </summary>
			public static Sheet Deserialize(Stream stream, Sheet instance)
			{ BinaryReader binr = new BinaryReader(stream); while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
					break;
					switch (keyByte)
					{
						
					case 10:
					{

						instance.name = ProtocolParser.ReadString(stream);
						continue;
					}
						
					case 18:
					{

						instance.number = ProtocolParser.ReadString(stream);
						continue;
					}
						
					// 24 = field 3, varint. The 64-bit value is cut to int, which undoes the ulong
					// widening in Serialize. For example, id -1 is written as a ten-byte varint
					// and comes back as -1.
					case 24:
					{

						instance.id = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					}
						
					case 34:
					{

						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					}
						
					// 42 = field 5, length-delimited. The vector is decoded into the existing
					// field in place.
					case 42:
					{
						
						Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter);
						continue;
					}	
					// 53 = field 6 * 8 + wire type 5 (fixed32). The four raw bytes are read as a
					// little-endian float, which is the layout BinaryWriter produces in Serialize.
					case 53:
					{

						instance.viewScale = binr.ReadSingle();
						continue;
					}
						
					case 58:
					{
						
						Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker);
						continue;
					}	
					case 66:
					{

						instance.portId = ProtocolParser.ReadString(stream);
						continue;
					}
						
					// 74 = field 9. Vector3 goes through Vector3Serializer, while Vector2 and
					// Vector3d use their own static methods.
					case 74:
					{
						
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position3d);
						continue;
					}	
					// 80 = field 10, a varint bool. The keys after it are 93 = field 11 (fixed32),
					// 98 = field 12 (string), 104 = field 13 (bool) and 114 = field 14 (Vector3d).
					case 80:
					{

						instance.is3d = ProtocolParser.ReadBool(stream);
						continue;
					}
						
					case 93:
					{

						instance.aspect = binr.ReadSingle();
						continue;
					}
						
					case 98:
					{

						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
					}
						
					case 104:
					{

						instance.exist_bind = ProtocolParser.ReadBool(stream);
						continue;
					}
						
					case 114:
					{
						
						Vector3d.DeserializeLengthDelimited(stream, ref instance.position3d_bind);
						continue;
					}	
					// 122 = 15 * 8 + 2, the last field number whose key fits in one byte. An
					// existing revision is merged into, not replaced.
					case 122:
					{
						
						if (instance.revision == null)
							instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
						else
							SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
						continue;
					}	
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field_id = key.Field;
						if (field_id == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					}
				}
				return instance;
			}
		
			/// <summary>
			/// Same field table as Deserialize, but bounded by a leading varint byte count. Running
			/// out of stream before the limit throws, and overrunning the limit throws.
			/// </summary>
			public static Sheet DeserializeLengthDelimited(Stream stream, Sheet instance)
			{
				BinaryReader binr = new BinaryReader(stream);
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						
					case 10:
					{
						
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 18:
					{
						
						instance.number = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 24:
					{
						
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}	
					case 34:
					{
						
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 42:
					{
						
						Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter);
						continue;
					}	
					case 53:
					{
						
						instance.viewScale = binr.ReadSingle();
						continue;
					}	
					case 58:
					{
						
						Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker);
						continue;
					}	
					case 66:
					{
						
						instance.portId = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 74:
					{
						
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position3d);
						continue;
					}	
					case 80:
					{
						
						instance.is3d = ProtocolParser.ReadBool(stream);
						continue;
					}	
					case 93:
					{
						
						instance.aspect = binr.ReadSingle();
						continue;
					}	
					case 98:
					{
						
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 104:
					{
						
						instance.exist_bind = ProtocolParser.ReadBool(stream);
						continue;
					}	
					case 114:
					{
						
						Vector3d.DeserializeLengthDelimited(stream, ref instance.position3d_bind);
						continue;
					}	
					case 122:
					{
						
						if (instance.revision == null)
							instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
						else
							SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
						continue;
					}	
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field_id = key.Field;
						if (field_id == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					}
				}
				return instance;
			}
		
			/// <summary>
			/// Same field table again, bounded by the caller's length counted from the current
			/// position.
			/// </summary>
			public static Sheet DeserializeLength(Stream stream, int length, Sheet instance)
			{
				BinaryReader binr = new BinaryReader(stream);
				long limit = stream.Position + length;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						
					case 10:
					{
						
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 18:
					{
						
						instance.number = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 24:
					{
						
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}	
					case 34:
					{
						
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 42:
					{
						
						Vector2.DeserializeLengthDelimited(stream, ref instance.viewCenter);
						continue;
					}	
					case 53:
					{
						
						instance.viewScale = binr.ReadSingle();
						continue;
					}	
					case 58:
					{
						
						Vector2.DeserializeLengthDelimited(stream, ref instance.viewMarker);
						continue;
					}	
					case 66:
					{
						
						instance.portId = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 74:
					{
						
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.position3d);
						continue;
					}	
					case 80:
					{
						
						instance.is3d = ProtocolParser.ReadBool(stream);
						continue;
					}	
					case 93:
					{
						
						instance.aspect = binr.ReadSingle();
						continue;
					}	
					case 98:
					{
						
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
					}	
					case 104:
					{
						
						instance.exist_bind = ProtocolParser.ReadBool(stream);
						continue;
					}	
					case 114:
					{
						
						Vector3d.DeserializeLengthDelimited(stream, ref instance.position3d_bind);
						continue;
					}	
					case 122:
					{
						
						if (instance.revision == null)
							instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
						else
							SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
						continue;
					}	
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field_id = key.Field;
						if (field_id == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					}
				}
				return instance;
			}
		
			/// <summary>
			/// Only the strings and revision can be left out. id, viewCenter, viewScale,
			/// viewMarker, position3d, is3d, aspect, exist_bind and position3d_bind are written
			/// every time, even when they are zero or default. Fields go out in ascending order, 1
			/// to 15.
			/// </summary>
			public static void Serialize(Stream stream, Sheet instance)
			{
				BinaryWriter binw = new BinaryWriter(stream);
				
				if(instance.name != null)
				{
					stream.WriteByte(10);
					byte[] bytes_instance_name = Encoding.UTF8.GetBytes(instance.name);
					ProtocolParser.WriteBytes(stream, bytes_instance_name);
				}
				
				if(instance.number != null)
				{
					stream.WriteByte(18);
					byte[] bytes_instance_number = Encoding.UTF8.GetBytes(instance.number);
					ProtocolParser.WriteBytes(stream, bytes_instance_number);
				}
				
				// Casting a negative id to ulong sign-extends it, so negative ids take ten varint
				// bytes. The readers cast the value back to int.
				stream.WriteByte(24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
				
				if(instance.guid != null)
				{
					stream.WriteByte(34);
					byte[] bytes_instance_guid = Encoding.UTF8.GetBytes(instance.guid);
					ProtocolParser.WriteBytes(stream, bytes_instance_guid);
				}
				
				stream.WriteByte(42);
				using(var ms_instance_viewCenter = new MemoryStream())
				{
					Vector2.Serialize(ms_instance_viewCenter, instance.viewCenter);
					uint size_instance_viewCenter = (uint)ms_instance_viewCenter.Length;
					ProtocolParser.WriteUInt32(stream, size_instance_viewCenter);
					stream.Write(ms_instance_viewCenter.GetBuffer(), 0, (int)size_instance_viewCenter);
				}
				
				// The float is written as four little-endian bytes straight after key 53, with no
				// length prefix, which is the fixed32 layout the key announces.
				stream.WriteByte(53);
				binw.Write(instance.viewScale);
				
				stream.WriteByte(58);
				using(var ms_instance_viewMarker = new MemoryStream())
				{
					Vector2.Serialize(ms_instance_viewMarker, instance.viewMarker);
					uint size_instance_viewMarker = (uint)ms_instance_viewMarker.Length;
					ProtocolParser.WriteUInt32(stream, size_instance_viewMarker);
					stream.Write(ms_instance_viewMarker.GetBuffer(), 0, (int)size_instance_viewMarker);
				}
				
				if(instance.portId != null)
				{
					stream.WriteByte(66);
					byte[] bytes_instance_portId = Encoding.UTF8.GetBytes(instance.portId);
					ProtocolParser.WriteBytes(stream, bytes_instance_portId);
				}
				
				// position3d is written even when is3d is false. Likewise, exist_bind and
				// position3d_bind are written whatever their values.
				stream.WriteByte(74);
				using(var ms_instance_position3d = new MemoryStream())
				{
					Vector3Serializer.Serialize(ms_instance_position3d, instance.position3d);
					uint size_instance_position3d = (uint)ms_instance_position3d.Length;
					ProtocolParser.WriteUInt32(stream, size_instance_position3d);
					stream.Write(ms_instance_position3d.GetBuffer(), 0, (int)size_instance_position3d);
				}
				
				stream.WriteByte(80);
				ProtocolParser.WriteBool(stream, instance.is3d);
				
				stream.WriteByte(93);
				binw.Write(instance.aspect);
				
				if(instance.uuid != null)
				{
					stream.WriteByte(98);
					byte[] bytes_instance_uuid = Encoding.UTF8.GetBytes(instance.uuid);
					ProtocolParser.WriteBytes(stream, bytes_instance_uuid);
				}
				
				stream.WriteByte(104);
				ProtocolParser.WriteBool(stream, instance.exist_bind);
				
				stream.WriteByte(114);
				using(var ms_instance_position3d_bind = new MemoryStream())
				{
					Vector3d.Serialize(ms_instance_position3d_bind, instance.position3d_bind);
					uint size_instance_position3d_bind = (uint)ms_instance_position3d_bind.Length;
					ProtocolParser.WriteUInt32(stream, size_instance_position3d_bind);
					stream.Write(ms_instance_position3d_bind.GetBuffer(), 0, (int)size_instance_position3d_bind);
				}
				
				// revision is embedded the same way as cde_link in SheetRevision.Serialize: it is
				// written to a scratch buffer, then the length, then the bytes.
				if(instance.revision != null)
				{
					stream.WriteByte(122);
					using(var ms_instance_revision = new MemoryStream())
					{
						SheetRevision.Serialize(ms_instance_revision, instance.revision);
						uint size_instance_revision = (uint)ms_instance_revision.Length;
						ProtocolParser.WriteUInt32(stream, size_instance_revision);
						stream.Write(ms_instance_revision.GetBuffer(), 0, (int)size_instance_revision);
					}
				}
			}
		
			/// <summary>
			/// Returns only the bytes written, without an outer length prefix, so the result pairs
			/// with Deserialize(byte[]).
			/// </summary>
			public static byte[] SerializeToBytes(Sheet instance)
			{
				using(MemoryStream ms_instance = new MemoryStream())
				{
					Serialize(ms_instance, instance);
					return ms_instance.ToArray();
				}
			}

			/// <summary>
			/// Two nulls are equal, and one null alone is not. The vectors are compared with
			/// tolerance 0.001. viewScale and aspect are compared exactly, and revision is not
			/// compared at all.
			/// </summary>
			public static bool IsEquals(Sheet s0, Sheet s1)
			{
				if (s0 == null) return s1 == null;
				// Reached only when s0 is non-null, so this returns false whenever s1 is null.
				if (s1 == null) return s0 == null;

				var epsilon = 0.001f;

				if (!string.Equals(s0.name, s1.name)) return false;
				if (!string.Equals(s0.number, s1.number)) return false;
				if (s0.id != s1.id) return false;
				if (!string.Equals(s0.guid, s1.guid)) return false;
				if (!Vector2.IsEquals(s0.viewCenter, s1.viewCenter, epsilon)) return false;
				if (s0.viewScale != s1.viewScale) return false;
				if (!Vector2.IsEquals(s0.viewMarker, s1.viewMarker, epsilon)) return false;
				if (!string.Equals(s0.portId, s1.portId)) return false;
				if (s0.is3d != s1.is3d) return false;
				// is3d is already known to be equal here, so position3d matters only when both
				// sheets are 3D. Two 2D sheets with different position3d still count as equal.
				if (s0.is3d)
				{ 
					if (!Vector3.IsEquals(s0.position3d, s1.position3d, epsilon)) return false;
				}
				if (s0.aspect != s1.aspect) return false;
				if (!string.Equals(s0.uuid, s1.uuid)) return false;
				if (s0.exist_bind != s1.exist_bind) return false;
				// position3d_bind is compared only when exist_bind and is3d both hold. A bound 2D
				// sheet ignores it.
				if (s0.exist_bind)
				{
					if (s0.is3d)
					{
						if (!Vector3d.IsEquals(s0.position3d_bind, s1.position3d_bind, epsilon)) return false;
					}
				}
				return true;
			}

		}

		public partial class CompareSheet
		{

			/// <summary>
			/// CompareSheet holds an optional SheetRevision, two int fields and a Vector2 offset.
			/// revision is null when field 1 was never read.
			/// </summary>
			public SheetRevision revision { get; set; }

			public int mode { get; set; }
		
			public int mode_param1 { get; set; }
		
			/// <summary>
			/// offset is a field so the deserializers can pass it by ref.
			/// </summary>
			public Vector2 offset;
			public static CompareSheet Deserialize(Stream stream)
			{ var instance = new CompareSheet(); Deserialize(stream, instance); return instance; }

			public static CompareSheet DeserializeLengthDelimited(Stream stream)
			{ var instance = new CompareSheet(); DeserializeLengthDelimited(stream, instance); return instance; }

			public static CompareSheet DeserializeLength(Stream stream, int length)
			{ var instance = new CompareSheet(); DeserializeLength(stream, length, instance); return instance; }

			public static CompareSheet Deserialize(byte[] buffer)
			{ var instance = new CompareSheet(); using(var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

			public static CompareSheet Deserialize(byte[] buffer, CompareSheet instance)
			{ using(var ms = new MemoryStream(buffer)) Deserialize(ms, instance); return instance; }

			/// <summary>
			/// Reads until the stream ends, with no length bound, so only use it when the message
			/// fills the rest of the stream.
			/// </summary>
			public static CompareSheet Deserialize(Stream stream, CompareSheet instance)
			{ while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
					break;
					switch (keyByte)
					{
						
					// Here key 10 (field 1, length-delimited) carries an embedded SheetRevision,
					// not a string as in the other messages. It is merged into an existing
					// revision when one is present.
					case 10:
					{
						
						if (instance.revision == null)
							instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
						else
							SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
						continue;
					}	
					// 16 = field 2 and 24 = field 3, both varints. Each is read as 64 bits and cut
					// to int.
					case 16:
					{

						instance.mode = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					}
						
					case 24:
					{

						instance.mode_param1 = (int) ProtocolParser.ReadUInt64(stream);
						continue;
					}
						
					// 42 = field 5, decoded in place into offset. Keys for field 4 are not matched
					// and are skipped by the default branch.
					case 42:
					{
						
						Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					}	
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field_id = key.Field;
						if (field_id == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					}
				}
				return instance;
			}
		
			/// <summary>
			/// Same field table as Deserialize, bounded by a leading varint byte count. The loop
			/// throws if a field read ends past the limit or if the stream ends early.
			/// </summary>
			public static CompareSheet DeserializeLengthDelimited(Stream stream, CompareSheet instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(true)
				{
					if(stream.Position >= limit)
					{
						if(stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						
					case 10:
					{
						
						if (instance.revision == null)
							instance.revision = SheetRevision.DeserializeLengthDelimited(stream);
						else
							SheetRevision.DeserializeLengthDelimited(stream, instance.revision);
						continue;
					}	
					case 16:
					{
						
						instance.mode = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}	
					case 24:
					{
						
						instance.mode_param1 = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}	
					case 42:
					{
						
						Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					}	
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field_id = key.Field;
						if (field_id == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					}
				}
				return instance;
			}
		
		}

	}
}
