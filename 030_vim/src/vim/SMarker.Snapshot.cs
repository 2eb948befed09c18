/*
 * Reads and writes marker attachments (CDE links, snapshots with their link pair, camera
 * transforms and lines) in the Protocol Buffers wire format, using the SilentOrbit ProtocolParser
 * helpers for varints, strings, bytes and skipping. Each reader loops over key bytes, uses a
 * switch to match the known single-byte keys, and sends any other key to ReadKey and SkipKey, so
 * unknown fields are passed over. There are three ways to read: to end of stream, after a varint
 * length prefix, or up to a byte count the caller gives. The last two compute an absolute stream
 * Position as the limit, so they need a stream that reports Position. Writers put out fields in
 * field-number order and first serialize each nested message into a temporary MemoryStream,
 * because its length prefix must be written before its body. Struct members such as the link pair
 * and the vectors are passed by ref so that parsing fills the field itself.
 */
using System;
using System.IO;

namespace vim {
  
public partial class SMarker {
	public partial class CDELink {
		/// <summary>
		/// Each string is one length-delimited wire field; a field that appears twice is simply
		/// reassigned, so the last copy read wins.
		/// </summary>
		public string provider { get; set; }
		public string file_id { get; set; }
		public string name { get; set; }
		public string url { get; set; }
		public string company_id { get; set; }
		public string project_id { get; set; }
		public string version_id { get; set; }
		
	
		/// <summary>
		/// Reads until ReadByte returns -1, so the stream must end where this message ends; any
		/// bytes after it would be parsed as more fields.
		/// </summary>
		public static vim.SMarker.CDELink Deserialize(Stream stream)
		{
			var instance = new vim.SMarker.CDELink();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the message body, which lets the message sit inside a
		/// longer stream.
		/// </summary>
		public static SMarker.CDELink DeserializeLengthDelimited(Stream stream)
		{
			var instance = new vim.SMarker.CDELink();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.SMarker.CDELink DeserializeLength(Stream stream, int length)
		{
			var instance = new vim.SMarker.CDELink();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.SMarker.CDELink Deserialize(byte[] buffer)
		{
			var instance = new vim.SMarker.CDELink();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the instance the caller passes in; fields absent from the buffer keep whatever
		/// value that instance already had.
		/// </summary>
		public static vim.SMarker.CDELink Deserialize(byte[] buffer, vim.SMarker.CDELink instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SMarker.CDELink Deserialize(Stream stream, vim.SMarker.CDELink instance)
		{
			while (true)
{
// Each known key fits in one byte, so it is matched on its raw value; longer keys fall to the
// default branch.
var keyByte = stream.ReadByte();
if (keyByte == -1)
break;
switch (keyByte)
{
// A key byte is (field number << 3) | wire type: 10 is (1 << 3) | 2, field 1 as a length-delimited
// string.
case 10:
instance.provider = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 18:
instance.file_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
// Keys jump from 18 (field 2) to 34 (field 4), so field 3 (key 26) reaches the default branch here
// and is skipped.
case 34:
instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 42:
instance.url = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 50:
instance.company_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 58:
instance.project_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 66:
instance.version_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
default:
// ReadKey completes a key that may run over more bytes, starting from the byte already consumed;
// protobuf never uses field 0, so seeing it means reading has lost its place.
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
// SkipKey advances past the payload according to its wire type, so a field this reader does not
// know does not stop the parse.
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}

		public static vim.SMarker.CDELink DeserializeLengthDelimited(Stream stream, vim.SMarker.CDELink instance)
		{
			// The prefix is relative, so adding the current Position turns it into an absolute end
			// offset; with Position 40 and prefix 12 the loop stops at 52.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
limit += stream.Position;
while (true)
{
// Stopping exactly at the limit is the normal end; being past it means a field claimed bytes
// beyond the prefix, and that is reported rather than ignored.
if (stream.Position >= limit)
{
if (stream.Position == limit)
break;
else
throw new System.InvalidOperationException("Read past max limit");
}

var keyByte = stream.ReadByte();
// Within the limit, running out of stream means the data was cut short, unlike the plain
// Deserialize, which treats end of stream as success.
if (keyByte == -1)
throw new System.IO.EndOfStreamException();
switch (keyByte)
{
case 10:
instance.provider = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 18:
instance.file_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 34:
instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 42:
instance.url = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 50:
instance.company_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 58:
instance.project_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 66:
instance.version_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}
		
	}
	
	
	
	
	/// <summary>
	/// Holds one snapshot image: its link pair, a file name, optional full-size and small byte
	/// payloads, and a type bit set.
	/// </summary>
	public class Snapshot {
		/// <summary>
		/// Bits of sub_markups_type: a JPEG image, given by links, grabbed from the host's view (a grabbed JPEG,
		/// 5, is what the Navisworks plug-in's own snapshots carry).
		/// </summary>
		public static class SnapshotType { public const int st_jpg = 1, st_link = 2, st_grab = 4; }
		/// <summary>
		/// LinksStruct is a struct, so this starts with both strings null; readers fill it in place
		/// through ref.
		/// </summary>
		public LinksStruct links = new LinksStruct {  };
		public string filename { get; set; }
		/// <summary>
		/// Both payloads stay null when their fields are absent, and Serialize writes each one only
		/// when it is non-null.
		/// </summary>
		public byte[] buffer_original { get; set; }
		public byte[] buffer_small { get; set; }
		/// <summary>
		/// These four members are never read or written by the Serialize or Deserialize methods in
		/// this class.
		/// </summary>
		[System.NonSerialized] public Stream data_original;
		[System.NonSerialized] public Stream data_small;
		[System.NonSerialized] public string data_path_original;
		[System.NonSerialized] public string data_mime_type;
	
		/// <summary>
		/// Holds SnapshotType bits combined with OR; for example st_jpg | st_link gives 3.
		/// </summary>
		public int sub_markups_type { get; set; }
	
		public static vim.SMarker.Snapshot Deserialize(Stream stream)
		{
			var instance = new vim.SMarker.Snapshot();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMarker.Snapshot DeserializeLengthDelimited(Stream stream)
		{
			var instance = new vim.SMarker.Snapshot();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.SMarker.Snapshot DeserializeLength(Stream stream, int length)
		{
			var instance = new vim.SMarker.Snapshot();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.SMarker.Snapshot Deserialize(byte[] buffer)
		{
			var instance = new vim.SMarker.Snapshot();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SMarker.Snapshot Deserialize(byte[] buffer, vim.SMarker.Snapshot instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SMarker.Snapshot Deserialize(Stream stream, vim.SMarker.Snapshot instance)
		{
			while (true)
{
var keyByte = stream.ReadByte();
if (keyByte == -1)
break;
switch (keyByte)
{
case 10:
// Passing instance.links by ref makes the parse land in the field instead of in a copy that would
// be thrown away; a second links entry merges into the first, overwriting only the strings it
// carries.
LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
continue;
case 18:
instance.filename = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 26:
instance.buffer_original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
continue;
case 34:
instance.buffer_small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
continue;
case 40:
// The varint is read as 64 bits and narrowed to int, which undoes the sign-extending ulong cast in
// Serialize.
instance.sub_markups_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}

		/// <summary>
		/// Same field handling as the stream-wide Deserialize, but bounded by the varint length
		/// prefix read first.
		/// </summary>
		public static vim.SMarker.Snapshot DeserializeLengthDelimited(Stream stream, vim.SMarker.Snapshot instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
limit += stream.Position;
while (true)
{
if (stream.Position >= limit)
{
if (stream.Position == limit)
break;
else
throw new System.InvalidOperationException("Read past max limit");
}

var keyByte = stream.ReadByte();
if (keyByte == -1)
throw new System.IO.EndOfStreamException();
switch (keyByte)
{
case 10:
LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
continue;
case 18:
instance.filename = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 26:
instance.buffer_original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
continue;
case 34:
instance.buffer_small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
continue;
case 40:
instance.sub_markups_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}
		

		/// <summary>
		/// Takes the byte count from the caller instead of from the stream; with Position 100 and
		/// length 20, reading stops at 120.
		/// </summary>
		public static vim.SMarker.Snapshot DeserializeLength(Stream stream, int length, vim.SMarker.Snapshot instance)
		{
			
long limit = stream.Position + length;
while (true)
{
if (stream.Position >= limit)
{
if (stream.Position == limit)
break;
else
throw new System.InvalidOperationException("Read past max limit");
}

var keyByte = stream.ReadByte();
if (keyByte == -1)
throw new System.IO.EndOfStreamException();
switch (keyByte)
{
case 10:
LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
continue;
case 18:
instance.filename = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 26:
instance.buffer_original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
continue;
case 34:
instance.buffer_small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
continue;
case 40:
instance.sub_markups_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}

	
    /// <summary>
    /// The pair of link strings for a snapshot, in a nested message with field 1 for original and
    /// field 2 for small.
    /// </summary>
    public struct  LinksStruct {
		public string original { get; set; }
		public string small { get; set; }
		
	
		public static LinksStruct Deserialize(Stream stream)
		{
			var instance = new LinksStruct();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static LinksStruct DeserializeLengthDelimited(Stream stream)
		{
			var instance = new LinksStruct();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static LinksStruct DeserializeLength(Stream stream, int length)
		{
			var instance = new LinksStruct();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static LinksStruct Deserialize(byte[] buffer)
		{
			var instance = new LinksStruct();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Fills the caller's instance through ref and also returns a copy of it after filling.
		/// </summary>
		public static LinksStruct Deserialize(byte[] buffer, ref LinksStruct instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads to end of stream like the other unbounded readers, so it suits a buffer that holds
		/// only this message.
		/// </summary>
		public static LinksStruct Deserialize(Stream stream, ref LinksStruct instance)
		{
			while (true)
{
var keyByte = stream.ReadByte();
if (keyByte == -1)
break;
switch (keyByte)
{
case 10:
instance.original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 18:
instance.small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}

		public static LinksStruct DeserializeLengthDelimited(Stream stream, ref LinksStruct instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
limit += stream.Position;
while (true)
{
if (stream.Position >= limit)
{
if (stream.Position == limit)
break;
else
throw new System.InvalidOperationException("Read past max limit");
}

var keyByte = stream.ReadByte();
if (keyByte == -1)
throw new System.IO.EndOfStreamException();
switch (keyByte)
{
case 10:
instance.original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 18:
instance.small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}
		

		public static LinksStruct DeserializeLength(Stream stream, int length, ref LinksStruct instance)
		{
			
long limit = stream.Position + length;
while (true)
{
if (stream.Position >= limit)
{
if (stream.Position == limit)
break;
else
throw new System.InvalidOperationException("Read past max limit");
}

var keyByte = stream.ReadByte();
if (keyByte == -1)
throw new System.IO.EndOfStreamException();
switch (keyByte)
{
case 10:
instance.original = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
case 18:
instance.small = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}

		/// <summary>
		/// A null string is left out of the output entirely, while an empty string is still written
		/// as a key followed by a zero length.
		/// </summary>
		public static void Serialize(Stream stream, LinksStruct instance)
		{
			if(instance.original!=null)
{
stream.WriteByte(0x0A);
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.original));
}
if(instance.small!=null)
{
stream.WriteByte(0x12);
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.small));
}
		}

		/// <summary>
		/// ToArray copies only the bytes written, unlike GetBuffer, which returns the whole
		/// internal array.
		/// </summary>
		public static byte[] SerializeToBytes(LinksStruct instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

	

		

		/// <summary>
		/// The links message is always written, even when both strings are null; in that case it is
		/// key 0x0A followed by a length of 0.
		/// </summary>
		public static void Serialize(Stream stream, vim.SMarker.Snapshot instance)
		{
			stream.WriteByte(0x0A);
using (var ms = new MemoryStream())
{
LinksStruct.Serialize(ms, instance.links);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
// GetBuffer returns the whole internal array, which may be longer than the data, so only the first
// length bytes are copied.
stream.Write(ms.GetBuffer(), 0, (int)length);
}
if(instance.filename!=null)
{
stream.WriteByte(0x12);
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.filename));
}

// The payloads go through WriteBytes unchanged, and their own length prefix lets the reader take
// the exact count back with ReadBytes.
if (instance.buffer_original != null)
{
stream.WriteByte(0x1A);
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.buffer_original);
}

if (instance.buffer_small != null)
{
stream.WriteByte(0x22);
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, instance.buffer_small);
}

// The type is always written, zero included; a negative int cast to ulong is sign-extended and
// becomes a ten-byte varint.
stream.WriteByte(0x28);
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sub_markups_type);
		}

		public static byte[] SerializeToBytes(vim.SMarker.Snapshot instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Compares only the file name, both links and the type bits; two snapshots that differ
		/// only in buffer_original, buffer_small or the non-serialized members count as equal. Two
		/// null references are equal, and null against non-null is not.
		/// </summary>
		public static bool IsEquals(Snapshot s0, Snapshot s1)
        {
			if (s0 == null)
			{
				if (s1 == null) return true;
				else return false;
			}
			else if (s1 == null)
            {
				return false;
            }

			if (!String.Equals(s0.filename, s1.filename)) return false;

			if (!String.Equals(s0.links.original, s1.links.original)) return false;
			if (!String.Equals(s0.links.small, s1.links.small)) return false;

			if (s0.sub_markups_type != s1.sub_markups_type) return false;

			return true;
		}
		
	}
		
	
	public partial class CameraTransform {
		/// <summary>
		/// With no explicit values these are 0 and 1, and that number is what goes on the wire as a
		/// varint.
		/// </summary>
		public enum CameraType
		{
			Perspective,
			Orthogonal
		}


		/// <summary>
		/// Writes thirteen fields, 1 to 13, each one unconditionally, so a reader always sees every
		/// field. The vectors go out as nested length-delimited messages; fov and viewToWorldScale
		/// go out as fixed 32-bit values through the BinaryWriter on the same stream.
		/// </summary>
		public static void Serialize(Stream stream, vim.SMarker.CameraTransform instance)
		{
			var bw = new BinaryWriter(stream);
stream.WriteByte(0x0A);
using (var ms = new MemoryStream())
{
Vector3Serializer.Serialize(ms, instance.position);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}
stream.WriteByte(0x12);
using (var ms = new MemoryStream())
{
Vector3Serializer.Serialize(ms, instance.forward);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}
stream.WriteByte(0x1A);
using (var ms = new MemoryStream())
{
Vector3Serializer.Serialize(ms, instance.up);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}
// Key 0x25 is field 4 with wire type 5, the fixed 32-bit kind; BinaryWriter writes a float as four
// little-endian bytes, which is what that wire type needs.
stream.WriteByte(0x25);
// The cast to float makes this always exactly four bytes, whatever the field's declared type is.
bw.Write((float)instance.fov);
stream.WriteByte(0x2D);
bw.Write((float)instance.viewToWorldScale);
stream.WriteByte(0x30);
// Key 0x30 is field 6 as a varint; the enum's number is cast to ulong before writing.
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
stream.WriteByte(0x38);
// Field 7 is a bool flag for the target; the target vector in field 8 is written either way.
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_target);
stream.WriteByte(0x42);
using (var ms = new MemoryStream())
{
Vector3Serializer.Serialize(ms, instance.target);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}
stream.WriteByte(0x48);
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_bind);
stream.WriteByte(0x52);
using (var ms = new MemoryStream())
{
// position_bind goes through Vector3d.Serialize, not Vector3Serializer, so a reader must decode
// field 10 (and target_bind, field 13) with Vector3d's matching reader.
Vector3d.Serialize(ms, instance.position_bind);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}
stream.WriteByte(0x5A);
using (var ms = new MemoryStream())
{
Vector3Serializer.Serialize(ms, instance.forward_bind);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}
stream.WriteByte(0x62);
using (var ms = new MemoryStream())
{
Vector3Serializer.Serialize(ms, instance.up_bind);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}
stream.WriteByte(0x6A);
using (var ms = new MemoryStream())
{
Vector3d.Serialize(ms, instance.target_bind);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}

		}

		/// <summary>
		/// Serializes into a temporary MemoryStream and returns only the written bytes.
		/// </summary>
		public static byte[] SerializeToBytes(vim.SMarker.CameraTransform instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
	
		
		
	
	
	/// <summary>
	/// One drawn segment: a color number and two end points, with fields 1 to 3.
	/// </summary>
	public class Line {
		public int color { get; set; }
		/// <summary>
		/// Both points start initialized, so a message missing field 2 or 3 leaves that point at
		/// its default value and not null.
		/// </summary>
		public Vector3 start = new Vector3 {  };
		public Vector3 end = new Vector3 {  };
		
	
		public static vim.SMarker.Line Deserialize(Stream stream)
		{
			var instance = new vim.SMarker.Line();
			Deserialize(stream, instance);
			return instance;
		}

		public static SMarker.Line DeserializeLengthDelimited(Stream stream)
		{
			var instance = new vim.SMarker.Line();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static vim.SMarker.Line DeserializeLength(Stream stream, int length)
		{
			var instance = new vim.SMarker.Line();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static vim.SMarker.Line Deserialize(byte[] buffer)
		{
			var instance = new vim.SMarker.Line();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SMarker.Line Deserialize(byte[] buffer, vim.SMarker.Line instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static vim.SMarker.Line Deserialize(Stream stream, vim.SMarker.Line instance)
		{
			while (true)
{
var keyByte = stream.ReadByte();
if (keyByte == -1)
break;
switch (keyByte)
{
// Key 8 is field 1 with wire type 0, a varint holding the color.
case 8:
instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
continue;
case 18:
// start is passed by ref so that Vector3Serializer fills the field itself and not a copy.
Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.start);
continue;
case 26:
Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.end);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}

		/// <summary>
		/// Bounded by the leading varint length, the same way as the other length-delimited
		/// readers.
		/// </summary>
		public static vim.SMarker.Line DeserializeLengthDelimited(Stream stream, vim.SMarker.Line instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
limit += stream.Position;
while (true)
{
if (stream.Position >= limit)
{
if (stream.Position == limit)
break;
else
throw new System.InvalidOperationException("Read past max limit");
}

var keyByte = stream.ReadByte();
if (keyByte == -1)
throw new System.IO.EndOfStreamException();
switch (keyByte)
{
case 8:
instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
continue;
case 18:
Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.start);
continue;
case 26:
Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.end);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}
		

		public static vim.SMarker.Line DeserializeLength(Stream stream, int length, vim.SMarker.Line instance)
		{
			
long limit = stream.Position + length;
while (true)
{
if (stream.Position >= limit)
{
if (stream.Position == limit)
break;
else
throw new System.InvalidOperationException("Read past max limit");
}

var keyByte = stream.ReadByte();
if (keyByte == -1)
throw new System.IO.EndOfStreamException();
switch (keyByte)
{
case 8:
instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
continue;
case 18:
Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.start);
continue;
case 26:
Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.end);
continue;
default:
var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
uint field = key.Field;
if (field == 0)
throw new IOException("Invalid field id: 0, something went wrong in the stream");
SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
continue;
}
}
return instance;
		}

		/// <summary>
		/// All three fields are written each time; a negative color is sign-extended to a ten-byte
		/// varint, and the (int) cast on read brings back the same value.
		/// </summary>
		public static void Serialize(Stream stream, vim.SMarker.Line instance)
		{
			stream.WriteByte(0x08);
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
stream.WriteByte(0x12);
using (var ms = new MemoryStream())
{
Vector3Serializer.Serialize(ms, instance.start);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}
stream.WriteByte(0x1A);
using (var ms = new MemoryStream())
{
Vector3Serializer.Serialize(ms, instance.end);
uint length = (uint)ms.Length;
SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
stream.Write(ms.GetBuffer(), 0, (int)length);
}
		}

		/// <summary>
		/// Writes the line into a temporary MemoryStream and returns a trimmed copy of its bytes.
		/// </summary>
		public static byte[] SerializeToBytes(vim.SMarker.Line instance)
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
