/*
 * Stores a window's position and size as four ints and encodes them in protocol buffer wire format
 * as varint fields 1 to 4 (keys 8, 16, 24 and 32). The Deserialize overloads lead into three loops
 * that differ only in where the message ends: end of stream, a varint length prefix, or a byte
 * count the caller gives. Unknown keys are skipped through the SilentOrbit parser. Serialize
 * writes all four fields every time, zeros included, and SerializeToBytes runs it over a
 * MemoryStream.
 */
namespace vim {
	public class SWindowPos {
		public int Left { get; set; } // tag=1
		public int Top { get; set; } // tag=2
		public int Width { get; set; } // tag=3
		public int Height { get; set; } // tag=4
		#region Implement IProtoBuffer

		public static SWindowPos Deserialize(System.IO.Stream stream)
		{
			var instance = new SWindowPos();
			Deserialize(stream, instance);
			return instance;
		}

		public static SWindowPos DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SWindowPos();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SWindowPos DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SWindowPos();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SWindowPos Deserialize(byte[] buffer)
		{
			var instance = new SWindowPos();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an existing instance; properties missing from the buffer keep their current
		/// values.
		/// </summary>
		public static SWindowPos Deserialize(byte[] buffer, SWindowPos instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SWindowPos Deserialize(System.IO.Stream stream, SWindowPos instance)
		{
			// End of stream is the only normal exit, so the stream must hold just this message.
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key 8 = (1 << 3) | 0, which is field 1 as a varint. ReadUInt64 returns the
					// full 64-bit value and the cast keeps its low 32 bits, which restores
					// negative values that were written sign-extended.
					case 8:
						instance.Left = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.Top = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.Width = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.Height = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Any other key, including fields 1 to 4 sent with a different wire type,
						// is decoded and skipped; field 0 throws.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static SWindowPos DeserializeLengthDelimited(System.IO.Stream stream, SWindowPos instance)
		{
			// The varint prefix plus the current Position gives the absolute end offset.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stopping exactly on the limit ends the read; going past it or reaching end of
				// stream first throws.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.Left = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.Top = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.Width = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.Height = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static SWindowPos DeserializeLength(System.IO.Stream stream, int length, SWindowPos instance)
		{
			// The caller gives the byte count; for example, Position 0 and length 8 fit four
			// fields whose values are each below 128.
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
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.Left = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.Top = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.Width = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.Height = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// Each int is widened to ulong before varint encoding. Left = 5 writes 8, 5, and Width =
		/// 300 writes 24, 0xAC, 0x02. A negative value such as Left = -1 sign-extends to
		/// 0xFFFFFFFFFFFFFFFF and takes ten bytes, which the (int) cast in Deserialize turns back
		/// into -1.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SWindowPos instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Left);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Top);
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Width);
			stream.WriteByte(32);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Height);
			
		}

		/// <summary>
		/// ToArray copies only the bytes written, so the array is exactly the encoded message.
		/// </summary>
		public static byte[] SerializeToBytes(SWindowPos instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}
