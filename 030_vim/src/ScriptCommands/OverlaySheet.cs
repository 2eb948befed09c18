/*
 * Reads and writes a sheet overlay message in Protocol Buffers wire format. Field 1 is the sheet
 * name string, field 2 the viewport index varint and field 3 the viewport detail number string.
 * The deserializers mirror Command's three loop forms: to end of stream, to a varint length
 * prefix, or to a length the caller gives. Command embeds this type through
 * DeserializeLengthDelimited and Serialize. Unknown fields are skipped, and field 0 is rejected as
 * a sign that the reader has lost its place.
 */
using System;
using System.IO;

namespace ScriptCommands
{
	public class OverlaySheet
	{
		private string __sheetName = null;

		public string sheetName { get { return __sheetName; } set { __sheetName = value; } }

		private int __viewportIndex = default(int);

		public int viewportIndex { get { return __viewportIndex; } set { __viewportIndex = value; } }

		private string __viewportDetailNumber = null;

		public string viewportDetailNumber { get { return __viewportDetailNumber; } set { __viewportDetailNumber = value; } }

		public static OverlaySheet Deserialize(Stream stream)
		{
			OverlaySheet instance = new OverlaySheet();
			OverlaySheet.Deserialize(stream, instance);
			return instance;
		}

		public static OverlaySheet DeserializeLengthDelimited(Stream stream)
		{
			OverlaySheet instance = new OverlaySheet();
			OverlaySheet.DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static OverlaySheet DeserializeLength(Stream stream, int length)
		{
			OverlaySheet instance = new OverlaySheet();
			OverlaySheet.DeserializeLength(stream, length, instance);
			return instance;
		}

		public static OverlaySheet Deserialize(byte[] buffer)
		{
			OverlaySheet instance = new OverlaySheet();
			using (var ms = new MemoryStream(buffer))
				OverlaySheet.Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an existing instance, so any field the buffer leaves out keeps its earlier value.
		/// </summary>
		public static OverlaySheet Deserialize(byte[] buffer, OverlaySheet instance)
		{
			using (var ms = new MemoryStream(buffer))
				OverlaySheet.Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Unlike Command, nothing is reset here, so a reused instance keeps its values for fields
		/// the data does not carry.
		/// </summary>
		public static OverlaySheet Deserialize(Stream stream, OverlaySheet instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key 10 is (1 << 3) | 2: field 1 as a length-delimited UTF-8 string.
					case 10:
						instance.sheetName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Key 16 is (2 << 3) | 0: field 2 as a varint. The unchecked cast keeps the
					// low 32 bits, so the ten-byte value that Serialize writes for -1 reads back
					// as -1.
					case 16:
						instance.viewportIndex = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// Key 26 is (3 << 3) | 2: field 3 as a length-delimited string.
					case 26:
						instance.viewportDetailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static OverlaySheet DeserializeLengthDelimited(Stream stream, OverlaySheet instance)
		{
			// The limit is the position after the length prefix plus the prefix value; for
			// example, a prefix of 12 read up to position 3 gives 15.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// End of stream before the limit means the embedded message was cut short.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.sheetName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.viewportIndex = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.viewportDetailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// Catches a field whose value ran past the declared end of this message.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static OverlaySheet DeserializeLength(Stream stream, int length, OverlaySheet instance)
		{
			// The caller supplies the message length, so no prefix is consumed.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.sheetName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.viewportIndex = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.viewportDetailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, OverlaySheet instance)
		{
			// A null string is left out entirely, so a fresh instance reads it back as null.
			if (instance.sheetName != null)
			{
				stream.WriteByte(10);
				// The string is written as UTF-8 bytes under key 10, whose wire type marks a
				// length-delimited value.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.sheetName));
			}
			// The index is always written, even when it is zero. A negative index widens to a
			// 64-bit value and takes ten varint bytes.
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.viewportIndex);
			if (instance.viewportDetailNumber != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.viewportDetailNumber));
			}
		}

		public static byte[] SerializeToBytes(OverlaySheet instance)
		{
			using (var ms = new MemoryStream())
			{
				OverlaySheet.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
