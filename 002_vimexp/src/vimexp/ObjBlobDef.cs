/*
 * Converts an offset, a length and a count to and from the Protocol Buffers wire format, using
 * three varint fields numbered 1, 2 and 3. The byte-array and stream entry points feed three
 * readers that differ only in where the message ends: at the end of the stream, after a varint
 * length prefix, or after a length the caller passes. Serialize always writes all three fields,
 * and SerializeToBytes returns them as an array.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
namespace vimexp
{
	public class ObjBlobDef
	{
		public long offset { get; set; }

		public long length { get; set; }

		public int count { get; set; }

		public static ObjBlobDef Deserialize(System.IO.Stream stream)
		{
			var instance = new ObjBlobDef();
			Deserialize(stream, instance);
			return instance;
		}

		public static ObjBlobDef DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new ObjBlobDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ObjBlobDef DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new ObjBlobDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ObjBlobDef Deserialize(byte[] buffer)
		{
			var instance = new ObjBlobDef();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ObjBlobDef Deserialize(byte[] buffer, ObjBlobDef instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// This reader sets no defaults, so any field absent from the data keeps what the instance
		/// held before: 0 for a new one.
		/// </summary>
		public static ObjBlobDef Deserialize(System.IO.Stream stream, ObjBlobDef instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Key bytes 8, 16 and 24 are fields 1, 2 and 3 with varint wire type. The same
				// fields sent with any other wire type go to ReadKey and are skipped.
				if(keyByte == 8) {
					instance.offset = (long)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 16) {
					instance.length = (long)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 24) {
					// The 64-bit varint is truncated to int.
					instance.count = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				// Field number 0 means the read position is misaligned. Every other unknown key is
				// consumed and ignored.
				if(key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		public static ObjBlobDef DeserializeLengthDelimited(Stream stream, ObjBlobDef instance)
		{
			// The prefix counts only body bytes, so the position after the prefix is added. For
			// example, a prefix of 6 that ends at position 2 gives limit 8.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stopping exactly at limit ends the message. Overshooting it means a value
				// crossed the boundary.
				if(stream.Position >= limit) {
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				if(keyByte == 8) {
					instance.offset = (long)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 16) {
					instance.length = (long)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 24) {
					instance.count = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if(key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static ObjBlobDef DeserializeLength(Stream stream, int length, ObjBlobDef instance)
		{
			// Uses the caller's byte count measured from the current position, with no prefix
			// read.
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit) {
					if(stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				if(keyByte == 8) {
					instance.offset = (long)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 16) {
					instance.length = (long)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				if(keyByte == 24) {
					instance.count = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				}
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				if(key.Field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, ObjBlobDef instance)
		{
			stream.WriteByte(8);
			// A negative offset casts to a large ulong and is written as a ten-byte varint. The
			// reader's cast back to long restores it.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.offset);
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.length);
			stream.WriteByte(24);
			// A negative count sign-extends to ulong in the same way, and the reader's int cast
			// recovers it.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.count);
		}
		public static byte[] SerializeToBytes(ObjBlobDef instance)
		{
			using (var ms = new MemoryStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
