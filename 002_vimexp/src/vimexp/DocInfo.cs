/*
 * Hand-written Protocol Buffers reading and writing for a document record: name is field 1
 * (length-delimited string) and num_sheets is field 2 (varint). The three readers differ only in
 * where they stop. One reads to the end of the stream, one reads a varint length prefix, and one
 * reads a caller-given byte count. Each byte[] overload wraps the buffer in a MemoryStream and
 * delegates.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vimexp {
public class DocInfo {
 public string name { get; set; }
 public int num_sheets { get; set; }

 public static DocInfo Deserialize(Stream stream) {
	var i = new DocInfo();
	Deserialize(stream, i);
	return i;
 }

 public static DocInfo DeserializeLengthDelimited(Stream stream) {
	var i = new DocInfo();
	DeserializeLengthDelimited(stream, i);
	return i;
 }

 public static DocInfo DeserializeLength(Stream stream, int length) {
	var i = new DocInfo();
	DeserializeLength(stream, length, i);
	return i;
 }

 public static DocInfo Deserialize(byte[] buffer) {
	var i = new DocInfo();
	using (var ms = new MemoryStream(buffer))
	 Deserialize(ms, i);
	return i;
 }

 public static DocInfo Deserialize(byte[] buffer, DocInfo instance) {
	using (var ms = new MemoryStream(buffer))
	 return Deserialize(ms, instance);
 }

 /// <summary>
 /// Reads until ReadByte returns -1. Unknown fields are skipped, but a key with field number 0 is
 /// treated as corrupt input.
 /// </summary>
 public static DocInfo Deserialize(Stream stream, DocInfo instance) {
	while (true) {
	 int keyByte = stream.ReadByte();
	 if (keyByte == -1)
		break;

	 // The one-byte keys are (field << 3) | wireType: 10 is field 1 with wire type 2, and 16 is
	 // field 2 with wire type 0.
	 switch (keyByte) {
		case 10:
		 instance.name = ProtocolParser.ReadString(stream);
		 continue;
		case 16:
		 // The varint is cast to int, so only its low 32 bits are kept.
		 instance.num_sheets = (int)ProtocolParser.ReadUInt64(stream);
		 continue;
		default:
		 // Other bytes may start a multi-byte key, so the full key is decoded and SkipKey skips
		 // the value by its wire type.
		 var key = ProtocolParser.ReadKey((byte)keyByte, stream);
		 uint fieldId = key.Field;
		 if (fieldId == 0U)
			throw new IOException("Invalid field id: 0, something went wrong in the stream");
		 ProtocolParser.SkipKey(stream, key);
		 continue;
	 }
	}
	return instance;
 }

 public static DocInfo DeserializeLengthDelimited(Stream stream, DocInfo instance) {
	// The prefix is a varint byte count. The stream must report Position so that the absolute end
	// offset can be computed.
	long length = ProtocolParser.ReadUInt32(stream);
	long limit = length + stream.Position;
	while (stream.Position < limit) {
	 int keyByte = stream.ReadByte();
	 if (keyByte == -1)
		throw new EndOfStreamException();
	 switch (keyByte) {
		case 10:
		 instance.name = ProtocolParser.ReadString(stream);
		 continue;
		case 16:
		 instance.num_sheets = (int)ProtocolParser.ReadUInt64(stream);
		 continue;
		default:
		 var key = ProtocolParser.ReadKey((byte)keyByte, stream);
		 uint field = key.Field;
		 if (field == 0U)
			throw new IOException("Invalid field id: 0, something went wrong in the stream");
		 ProtocolParser.SkipKey(stream, key);
		 continue;
	 }
	}

	// A field read can run past the limit, and that case throws instead of returning a partial
	// record.
	if (stream.Position == limit)
	 return instance;
	throw new InvalidOperationException("Read past max limit");
 }

 public static DocInfo DeserializeLength(Stream stream, int length, DocInfo instance) {
	// The same bounded loop, but the length comes from the caller instead of the stream.
	long limit = stream.Position + length;
	while (stream.Position < limit) {
	 int keyByte = stream.ReadByte();
	 if (keyByte == -1)
		throw new EndOfStreamException();
	 switch (keyByte) {
		case 10:
		 instance.name = ProtocolParser.ReadString(stream);
		 continue;
		case 16:
		 instance.num_sheets = (int)ProtocolParser.ReadUInt64(stream);
		 continue;
		default:
		 var key = ProtocolParser.ReadKey((byte)keyByte, stream);
		 uint field = key.Field;
		 if (field == 0U)
			throw new IOException("Invalid field id: 0, something went wrong in the stream");
		 ProtocolParser.SkipKey(stream, key);
		 continue;
	 }
	}

	if (stream.Position == limit)
	 return instance;
	throw new InvalidOperationException("Read past max limit");
 }

 /// <summary>
 /// Name is written only when it is not null. num_sheets is always written, even when it is 0. A
 /// negative count becomes a large ulong, and the reader's int cast turns it back into the same
 /// value.
 /// </summary>
 public static void Serialize(Stream stream, DocInfo instance) {
	var val = instance.name;
	if (val != null) {
	 stream.WriteByte(10);
	 ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(val));
	}

	stream.WriteByte(16);
	ProtocolParser.WriteUInt64(stream, (ulong)instance.num_sheets);
 }

 /// <summary>
 /// Serializes into a fresh MemoryStream and returns its bytes.
 /// </summary>
 public static byte[] SerializeToBytes(DocInfo instance) {
	using (var ms = new MemoryStream()) {
	 Serialize(ms, instance);
	 return ms.ToArray();
	}
 }
}
}
