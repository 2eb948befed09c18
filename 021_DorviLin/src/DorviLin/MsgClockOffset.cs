/*
 * Converts a clock offset value, and the time it was recorded, to and from Protocol Buffers wire
 * format using SilentOrbit's ProtocolParser. The static readers differ only in where the message
 * ends: at the end of the stream, after a varint length prefix, or after a byte count the caller
 * gives. The overloads that take an instance fill it in place; the others create a new one.
 * Serialize always writes both fields, so a round trip restores them even at their default values.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

namespace DorviLin
{
	public class MsgClockOffset
	{
		/// <summary>
		/// This is field 1 with wire type 1, an eight-byte little-endian double, which BinaryReader
		/// and BinaryWriter read and write directly.
		/// </summary>
		public double offset { get; set; }

		/// <summary>
		/// It travels as DateTime.Ticks in a varint. Kind is not stored, so a deserialized value
		/// always has Kind Unspecified.
		/// </summary>
		public DateTime updated { get; set; }

		public static MsgClockOffset Deserialize(Stream stream)
		{
			var instance = new MsgClockOffset();
			Deserialize(stream, instance);
			return instance;
		}

		public static MsgClockOffset DeserializeLengthDelimited(Stream stream)
		{
			MsgClockOffset instance = new MsgClockOffset();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgClockOffset DeserializeLength(Stream stream, int length)
		{
			MsgClockOffset instance = new MsgClockOffset();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The whole array is one message. An empty array gives an instance with every field at its
		/// default.
		/// </summary>
		public static MsgClockOffset Deserialize(byte[] buffer)
		{
			MsgClockOffset instance = new MsgClockOffset();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgClockOffset Deserialize(byte[] buffer, MsgClockOffset instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Key bytes are read until ReadByte returns -1, so the message must run to the end of the
		/// stream. A field that repeats takes its last value. Key 9 is field 1 fixed64 (1*8+1), and
		/// key 16 is field 2 varint (2*8+0).
		/// </summary>
		public static MsgClockOffset Deserialize(Stream stream, MsgClockOffset instance)
		{
			BinaryReader br = new BinaryReader(stream);
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 9:
						instance.offset = br.ReadDouble();
						continue;
					case 16:
						// A varint above long.MaxValue turns negative in the cast, and DateTime
						// then throws ArgumentOutOfRangeException for ticks outside its range.
						instance.updated = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;

					default:
						// Any other key may span several varint bytes. Field 0 cannot occur in
						// valid protobuf, so it is rejected. Unknown fields are skipped by their
						// wire type.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}

		public static MsgClockOffset DeserializeLengthDelimited(Stream stream, MsgClockOffset instance)
		{
			BinaryReader br = new BinaryReader(stream);
			// The length prefix becomes an absolute end offset, so the stream must report
			// Position. For example, a one-byte prefix of 10 at offset 0 leaves Position at 1, and
			// reading stops at 11.
			long pos = ProtocolParser.ReadUInt32(stream);
			pos += stream.Position;
			while (stream.Position < pos)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 9:
						instance.offset = br.ReadDouble();
						continue;
					case 16:
						instance.updated = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;

					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			// If a field's bytes cross the end, Position lands past it, and that is rejected here
			// rather than handing back a misplaced stream.
			if (stream.Position != pos)
			{
				throw new global::System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		public static MsgClockOffset DeserializeLength(Stream stream, int length, MsgClockOffset instance)
		{
			BinaryReader br = new BinaryReader(stream);
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 9:
						instance.offset = br.ReadDouble();
						continue;
					case 16:
						instance.updated = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;

					default:
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			if (stream.Position != limit)
			{
				throw new global::System.InvalidOperationException("Read past max limit");
			}
			return instance;
		}

		public static void Serialize(Stream stream, MsgClockOffset instance)
		{
			BinaryWriter bw = new BinaryWriter(stream);
			stream.WriteByte(9);
			bw.Write(instance.offset);

			stream.WriteByte(16);
			// Ticks of a valid DateTime are never negative, so the cast to ulong keeps the value
			// unchanged.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.updated.Ticks);
		}

		public static byte[] SerializeToBytes(MsgClockOffset instance)
		{
			using (var ms = new MemoryStream())
			{
				global::DorviLin.MsgClockOffset.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
