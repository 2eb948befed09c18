/*
 * Reads and writes camera transforms, section planes and view points in the protocol buffer wire
 * format, using SilentOrbit's ProtocolParser for varints, keys and skipping. Each class offers
 * convenience overloads that create or wrap an instance and forward to three core readers, which
 * differ only in how they find the end of a message: the end of the stream, a varint length prefix
 * read first, or a length the caller passes in. Serialize writes each nested message into a
 * temporary MemoryStream first, so its byte count can be written before its bytes; this is the
 * framing that DeserializeLengthDelimited consumes. SViewPoint5 nests the other two, holding a
 * CameraTransform5 and a list of SPlane5, and ApplyTransform moves its geometry through a
 * Transform_d after it has been read.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
	/// <summary>
	/// Camera state carried as a nested message of SViewPoint5. Position, forward and up are framed
	/// sub-messages; fov and viewToWorldScale are fixed 4-byte floats; the projection type is a
	/// varint that is written only when it differs from Perspective.
	/// </summary>
	public class CameraTransform5
	{
		/// <summary>
		/// Plain field rather than property so the deserializers can pass it by ref to the vector
		/// reader; forward and up are fields for the same reason.
		/// </summary>
		public Vector3d position;
		public Vector3 forward;
		public Vector3 up;
		public float fov { get; set; }
		public float viewToWorldScale { get; set; }
		public CameraType type { get; set; }
		/// <summary>
		/// Several names share each value, so only 0 and 1 are distinct numbers on the wire, and
		/// any alias read or written produces the same stored value.
		/// </summary>
		public enum CameraType
		{
			Perspective = 0,
			Orthogonal = 1,
			// the Revit plug-in's names
			Projective = Perspective,
			perspective = Perspective,
			Orthographic = Orthogonal,
			orthographic = Orthogonal,
		}
		
		/// <summary>
		/// The parameterless overloads allocate a fresh instance and forward to the matching core
		/// reader. The byte-array overloads wrap the buffer in a MemoryStream and use the
		/// read-to-end form, so the array must hold exactly one message with no length prefix.
		/// </summary>
		public static CameraTransform5 Deserialize(Stream stream)
		{
			var instance = new CameraTransform5();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static CameraTransform5 DeserializeLengthDelimited(Stream stream)
		{
			var instance = new CameraTransform5();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static CameraTransform5 DeserializeLength(Stream stream, int length)
		{
			var instance = new CameraTransform5();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static CameraTransform5 Deserialize(byte[] buffer)
		{
			var instance = new CameraTransform5();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static CameraTransform5 Deserialize(byte[] buffer, CameraTransform5 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads fields until ReadByte returns -1, so the message must run to the end of the
		/// stream. Fields that are absent keep whatever the instance already held, except type,
		/// which is reset first.
		/// </summary>
		public static CameraTransform5 Deserialize(Stream stream, CameraTransform5 instance)
		{
			var binaryReader = new BinaryReader(stream);
			// Serialize leaves out field 6 when the type is Perspective, so a missing field must
			// mean Perspective. Without this reset, a reused instance would keep an old Orthogonal
			// value.
			instance.type = CameraTransform5.CameraType.Perspective;
			while (true)
			{
				// Every known field here has a number below 16, so its whole key fits in one byte
				// and can be matched directly. A key is field number shifted left by three, OR'd
				// with the wire type.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// 10 = 1 << 3 | 2: field 1, length-delimited. 18 and 26 follow the same
					// pattern for fields 2 and 3.
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
						continue;
					case 18:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
						continue;
					case 26:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
						continue;
					// 37 = 4 << 3 | 5: field 4, fixed 32-bit. BinaryReader reads these four bytes
					// as a little-endian float, as the format expects. 45 is field 5 with the same
					// wire type.
					case 37:
						instance.fov = binaryReader.ReadSingle();
						continue;
					case 45:
						instance.viewToWorldScale = binaryReader.ReadSingle();
						continue;
					case 48:
						// 48 = 6 << 3 | 0: field 6, varint. The number is cast straight to the
						// enum with no range check, so a value such as 7 is stored as an unnamed
						// CameraType.
						instance.type = (vim.CameraTransform5.CameraType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
					{
						// Any other first byte is treated as the start of a possibly multi-byte
						// key. A field number of 0 cannot occur in valid data, so it signals a
						// corrupt stream. Other unknown fields are skipped by wire type, so
						// readers tolerate fields they do not know.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		
		
		/// <summary>
		/// Reads a varint byte count first, then fields up to exactly that many bytes further on.
		/// This is the form used when the message is nested inside another.
		/// </summary>
		public static CameraTransform5 DeserializeLengthDelimited(Stream stream, CameraTransform5 instance)
		{
			var binaryReader = new BinaryReader(stream);
			instance.type = CameraTransform5.CameraType.Perspective;
			// The limit is an absolute stream position. For example, a prefix of 40 read when
			// Position is 100 gives a limit of 140, so the loop stops once Position reaches 140.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Overshooting the limit means a field read crossed the message boundary, so the
				// framing does not match the content.
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				else if (stream.Position == limit)
					break;
				
				int keyByte = stream.ReadByte();
				// Running out of data before the limit is an error here, unlike the read-to-end
				// form where it ends the message.
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
						continue;
					case 18:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
						continue;
					case 26:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
						continue;
					case 37:
						instance.fov = binaryReader.ReadSingle();
						continue;
					case 45:
						instance.viewToWorldScale = binaryReader.ReadSingle();
						continue;
					case 48:
						instance.type = (vim.CameraTransform5.CameraType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Same as the length-delimited reader, but the caller supplies the byte count, so no
		/// prefix is read from the stream.
		/// </summary>
		public static CameraTransform5 DeserializeLength(Stream stream, int length, CameraTransform5 instance)
		{
			var binaryReader = new BinaryReader(stream);
			instance.type = CameraTransform5.CameraType.Perspective;
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				else if (stream.Position == limit)
					break;
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.position);
						continue;
					case 18:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.forward);
						continue;
					case 26:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.up);
						continue;
					case 37:
						instance.fov = binaryReader.ReadSingle();
						continue;
					case 45:
						instance.viewToWorldScale = binaryReader.ReadSingle();
						continue;
					case 48:
						instance.type = (vim.CameraTransform5.CameraType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Writes every field except type in a fixed order 1 to 6. Position, forward and up are
		/// always emitted, even when they are zero vectors.
		/// </summary>
		public static void Serialize(Stream stream, CameraTransform5 instance)
		{
			var binaryWriter = new BinaryWriter(stream);
			stream.WriteByte(10);
			// The length of a nested message has to be known before its bytes are written.
			// Serializing into a scratch stream gives that length, which is then written as a
			// varint followed by the bytes.
			using (var ms = new MemoryStream())
			{
				vim.Vector3d.Serialize(ms, instance.position);
				uint length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				// GetBuffer returns the internal array, which may be longer than the data. Writing
				// only length bytes keeps unused capacity out of the output.
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
			stream.WriteByte(18);
			using (var ms = new MemoryStream())
			{
				vim.Vector3Serializer.Serialize(ms, instance.forward);
				uint length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
			stream.WriteByte(26);
			using (var ms = new MemoryStream())
			{
				vim.Vector3Serializer.Serialize(ms, instance.up);
				uint length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
			stream.WriteByte(37);
			binaryWriter.Write(instance.fov);
			stream.WriteByte(45);
			binaryWriter.Write(instance.viewToWorldScale);
			// Perspective is the default the readers assume, so it is left out. Together with the
			// reset in each reader, this round-trips both values.
			if (instance.type != CameraTransform5.CameraType.Perspective)
			{
				stream.WriteByte(48);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			}
		}
		
		/// <summary>
		/// ToArray copies only the bytes written, so the result is exactly one unprefixed message,
		/// suitable for Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(CameraTransform5 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
	/// <summary>
	/// A plane given as a normal vector and a double distance. Its field numbers start at 3, so
	/// keys 10 and 18 are not used by this message.
	/// </summary>
	public class SPlane5
	{
		public Vector3 normal;
		public double dist { get; set; }
		
		public SPlane5() { }
		
		public SPlane5(Vector3 normal, double dist)
		{
			this.normal = normal;
			this.dist = dist;
		}
		
		public static SPlane5 Deserialize(Stream stream)
		{
			var instance = new SPlane5();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SPlane5 DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SPlane5();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SPlane5 DeserializeLength(Stream stream, int length)
		{
			var instance = new SPlane5();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SPlane5 Deserialize(byte[] buffer)
		{
			var instance = new SPlane5();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SPlane5 Deserialize(byte[] buffer, SPlane5 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SPlane5 Deserialize(Stream stream, SPlane5 instance)
		{
			var binaryReader = new BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// 26 = 3 << 3 | 2: field 3, the length-delimited normal.
					case 26:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
						continue;
					// 33 = 4 << 3 | 1: field 4, fixed 64-bit, read as a little-endian double.
					case 33:
						instance.dist = binaryReader.ReadDouble();
						continue;
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		
		
		public static SPlane5 DeserializeLengthDelimited(Stream stream, SPlane5 instance)
		{
			var binaryReader = new BinaryReader(stream);
			// The varint prefix is turned into an absolute end position by adding the current
			// Position; reading then stops exactly there.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				else if (stream.Position == limit)
					break;
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 26:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
						continue;
					case 33:
						instance.dist = binaryReader.ReadDouble();
						continue;
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		
		public static SPlane5 DeserializeLength(Stream stream, int length, SPlane5 instance)
		{
			var binaryReader = new BinaryReader(stream);
			// The caller supplies the byte count, so the limit is fixed before the first key is
			// read.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				else if (stream.Position == limit)
					break;
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 26:
						vim.Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.normal);
						continue;
					case 33:
						instance.dist = binaryReader.ReadDouble();
						continue;
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Both fields are always written, so a serialized plane is never empty even when the
		/// normal is zero and dist is 0.
		/// </summary>
		public static void Serialize(Stream stream, SPlane5 instance)
		{
			var binaryWriter = new BinaryWriter(stream);
			stream.WriteByte(26);
			using (var ms = new MemoryStream())
			{
				vim.Vector3Serializer.Serialize(ms, instance.normal);
				uint length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
			// Key 33 followed by eight raw bytes, matching the fixed 64-bit read in the
			// deserializers.
			stream.WriteByte(33);
			binaryWriter.Write(instance.dist);
		}
		
		public static byte[] SerializeToBytes(SPlane5 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
	/// <summary>
	/// A saved view: a camera, a list of section planes, sheet placement data, numeric ids, an
	/// optional relative-to-absolute transform and a list of visual operations. Repeated fields
	/// accumulate, and nested single messages are merged into existing objects when present.
	/// </summary>
	public class SViewPoint5
	{
		public CameraTransform5 camera { get; set; }
		public Vector3d sheetPosition;
		public List<SPlane5> sections { get; set; }
		public bool walkMode { get; set; }
		public float cameraHeight { get; set; }
		public string sheetGuid { get; set; }
		public string sheetViewPortId { get; set; }
		public long sceneBindUniqueId { get; set; }
		public int cad_id { get; set; }
		public int instance_cad_part_id { get; set; }
		public Transform_d rel_to_abs { get; set; }
		public System.Collections.Generic.List<SearchProto.VisualOperation> visualOperations { get; set; }
		public static SViewPoint5 Deserialize(Stream stream)
		{
			var instance = new SViewPoint5();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SViewPoint5 DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SViewPoint5();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SViewPoint5 DeserializeLength(Stream stream, int length)
		{
			var instance = new SViewPoint5();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SViewPoint5 Deserialize(byte[] buffer)
		{
			var instance = new SViewPoint5();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SViewPoint5 Deserialize(byte[] buffer, SViewPoint5 instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SViewPoint5 Deserialize(Stream stream, SViewPoint5 instance)
		{
			var binaryReader = new BinaryReader(stream);
			// Lists are created only when missing, so the repeated-field cases can call Add
			// directly. A reused instance with filled lists gets the new entries appended after
			// the old ones, not replacing them.
			if (instance.sections == null)
				instance.sections = new List<SPlane5>();
			if (instance.visualOperations == null)
				instance.visualOperations = new System.Collections.Generic.List<SearchProto.VisualOperation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// An existing camera is filled in place, so fields absent from this message
					// keep their earlier values. Otherwise a fresh camera is read.
					case 10:
						if (instance.camera == null)
							instance.camera = vim.CameraTransform5.DeserializeLengthDelimited(stream);
						else
							vim.CameraTransform5.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					// Field 2 is repeated: each occurrence adds one plane. For example, three keys
					// of 18 in the data give three sections.
					case 18:
						instance.sections.Add(vim.SPlane5.DeserializeLengthDelimited(stream));
						continue;
					// 24 = 3 << 3 | 0, a varint boolean. 37 for cameraHeight is field 4, fixed
					// 32-bit.
					case 24:
						instance.walkMode = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 37:
						instance.cameraHeight = binaryReader.ReadSingle();
						continue;
					// 42 and 50 are fields 5 and 6, length-delimited strings. 58 is field 7, the
					// nested sheet position.
					case 42:
						instance.sheetGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.sheetViewPortId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 58:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
						continue;
					case 64:
						// The varint is read as unsigned and reinterpreted as a signed long, which
						// reverses the (ulong) cast used when writing.
						instance.sceneBindUniqueId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 72:
						// Truncating to int restores negative ids that Serialize sign-extended.
						// For example, -1 is written as the 64-bit value of all ones, and the
						// (int) cast turns that back into -1.
						instance.cad_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.instance_cad_part_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// 90 is field 11. As with the camera, an existing transform is merged into,
					// not replaced.
					case 90:
						if (instance.rel_to_abs == null)
							instance.rel_to_abs = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.rel_to_abs);
						continue;
					// 98 is field 12, repeated. Each occurrence appends one visual operation.
					case 98:
						instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
						continue;
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		
		
		/// <summary>
		/// Same field handling as the read-to-end form, bounded by a varint length prefix. The
		/// lists are prepared before the prefix is read, so they exist even for a zero-length
		/// message.
		/// </summary>
		public static SViewPoint5 DeserializeLengthDelimited(Stream stream, SViewPoint5 instance)
		{
			var binaryReader = new BinaryReader(stream);
			if (instance.sections == null)
				instance.sections = new List<SPlane5>();
			if (instance.visualOperations == null)
				instance.visualOperations = new System.Collections.Generic.List<SearchProto.VisualOperation>();
			// The limit becomes prefix plus the current position. For example, a prefix of 0 ends
			// the loop at once and leaves the instance with empty lists.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				else if (stream.Position == limit)
					break;
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						if (instance.camera == null)
							instance.camera = vim.CameraTransform5.DeserializeLengthDelimited(stream);
						else
							vim.CameraTransform5.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					case 18:
						instance.sections.Add(vim.SPlane5.DeserializeLengthDelimited(stream));
						continue;
					case 24:
						instance.walkMode = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 37:
						instance.cameraHeight = binaryReader.ReadSingle();
						continue;
					case 42:
						instance.sheetGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.sheetViewPortId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 58:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
						continue;
					case 64:
						instance.sceneBindUniqueId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 72:
						instance.cad_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.instance_cad_part_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
						if (instance.rel_to_abs == null)
							instance.rel_to_abs = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.rel_to_abs);
						continue;
					case 98:
						instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
						continue;
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Same field handling again, bounded by a byte count the caller passes instead of a prefix
		/// in the stream.
		/// </summary>
		public static SViewPoint5 DeserializeLength(Stream stream, int length, SViewPoint5 instance)
		{
			var binaryReader = new BinaryReader(stream);
			if (instance.sections == null)
				instance.sections = new List<SPlane5>();
			if (instance.visualOperations == null)
				instance.visualOperations = new System.Collections.Generic.List<SearchProto.VisualOperation>();
			// Position plus length is the exclusive end. If a nested read leaves Position beyond
			// it, the next check throws.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position > limit)
					throw new InvalidOperationException("Read past max limit");
				else if (stream.Position == limit)
					break;
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						if (instance.camera == null)
							instance.camera = vim.CameraTransform5.DeserializeLengthDelimited(stream);
						else
							vim.CameraTransform5.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					case 18:
						instance.sections.Add(vim.SPlane5.DeserializeLengthDelimited(stream));
						continue;
					case 24:
						instance.walkMode = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 37:
						instance.cameraHeight = binaryReader.ReadSingle();
						continue;
					case 42:
						instance.sheetGuid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.sheetViewPortId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 58:
						vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
						continue;
					case 64:
						instance.sceneBindUniqueId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 72:
						instance.cad_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.instance_cad_part_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
						if (instance.rel_to_abs == null)
							instance.rel_to_abs = vim.Transform_d.DeserializeLengthDelimited(stream);
						else
							vim.Transform_d.DeserializeLengthDelimited(stream, instance.rel_to_abs);
						continue;
					case 98:
						instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
						continue;
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}
		
		/// <summary>
		/// Writes fields in ascending number order. The camera, the two strings and rel_to_abs are
		/// written only when not null. walkMode, cameraHeight, sheetPosition and the three ids are
		/// always written, even when they hold zero or false.
		/// </summary>
		public static void Serialize(Stream stream, SViewPoint5 instance)
		{
			var binaryWriter = new BinaryWriter(stream);
			// The property is read once into a local, and the null test and the write both use
			// that local.
			var camera__instance = instance.camera;
			if (camera__instance != null)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					vim.CameraTransform5.Serialize(ms, camera__instance);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			// Each list item becomes its own key-18 entry with its own length prefix, which is
			// what the reader's per-occurrence Add expects. An empty list writes nothing.
			if (instance.sections != null)
			{
				foreach (var sections__item in instance.sections)
				{
					stream.WriteByte(18);
					using (var ms = new MemoryStream())
					{
						vim.SPlane5.Serialize(ms, sections__item);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			// A bool is written as a one-byte varint after key 24, so false still appears in the
			// output.
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.walkMode);
			stream.WriteByte(37);
			binaryWriter.Write(instance.cameraHeight);
			string sheetGuid__instance = instance.sheetGuid;
			if (sheetGuid__instance != null)
			{
				stream.WriteByte(42);
				// The string is encoded as UTF-8 and written with its byte count in front. An
				// empty string still writes the key and a zero length, so it reads back as empty
				// rather than null.
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(sheetGuid__instance));
			}
			string sheetViewPortId__instance = instance.sheetViewPortId;
			if (sheetViewPortId__instance != null)
			{
				stream.WriteByte(50);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(sheetViewPortId__instance));
			}
			// sheetPosition is always written as a nested message, even when sheetGuid is empty.
			stream.WriteByte(58);
			using (var ms = new MemoryStream())
			{
				vim.Vector3d.Serialize(ms, instance.sheetPosition);
				uint length = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, length);
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
			stream.WriteByte(64);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
			stream.WriteByte(72);
			// A negative int is sign-extended to 64 bits here, so it takes ten varint bytes. The
			// (int) cast on read brings it back.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
			stream.WriteByte(80);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
			Transform_d rel_to_abs__instance = instance.rel_to_abs;
			if (rel_to_abs__instance != null)
			{
				stream.WriteByte(90);
				using (var ms = new MemoryStream())
				{
					vim.Transform_d.Serialize(ms, rel_to_abs__instance);
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			// Visual operations are written like sections: one key-98 entry, with its own length
			// prefix, per item.
			if (instance.visualOperations != null)
			{
				foreach (var visualOperations__item in instance.visualOperations)
				{
					stream.WriteByte(98);
					using (var ms = new MemoryStream())
					{
						SearchProto.VisualOperation.Serialize(ms, visualOperations__item);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
		}
		
		public static byte[] SerializeToBytes(SViewPoint5 instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
		/// <summary>
		/// Moves the view's geometry into another coordinate frame in place. rel_to_abs and
		/// visualOperations are left as they are.
		/// </summary>
		public void ApplyTransform(Transform_d transform)
		{
			if (camera != null)
			{
				// The position is transformed as a point, while up and forward are transformed as
				// normals through a separate call.
				camera.position = transform.TransformPoint(camera.position);
				camera.up = transform.TransformNormal(camera.up);
				camera.forward = transform.TransformNormal(camera.forward);
			}
			// Each plane is replaced by the result of TransformPlane. The list keeps its size and
			// order.
			if (sections != null)
			    for (var i = 0; i < sections.Count; ++i)
			        sections[i] = transform.TransformPlane(sections[i]);
			// sheetPosition is transformed only when a sheet is named. With a null or empty
			// sheetGuid it stays unchanged.
			if (!string.IsNullOrEmpty(sheetGuid))
			    sheetPosition = transform.TransformPoint(sheetPosition);
		}
	}
}
