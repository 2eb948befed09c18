/*
 * Reads and writes SCenter, a struct of two Vector3d values, in the protocol buffers wire format
 * using the SilentOrbit.ProtocolBuffers helpers. Field 1 carries Abs and field 2 carries Bind,
 * each as a length-delimited nested message that Vector3d reads and writes itself. The same
 * readers and writers exist twice, as static methods of SCenterSerializer and of the SCenter
 * struct, and produce matching bytes. The convenience overloads create a default instance and
 * forward to the ref overloads, which do the parsing by merging fields into the given struct.
 */
using System;
using System.IO;
using vim;

namespace Evvirel.Clashes
{
	public static class SCenterSerializer
	{
		/// <summary>
		/// Reads fields until the stream ends, so the message must be the last thing in the stream;
		/// an empty stream gives a default SCenter.
		/// </summary>
		public static SCenter Deserialize(Stream stream)
		{
			SCenter instance = new SCenter();
			Deserialize(stream, ref instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the message, which lets several messages sit back to
		/// back in one stream.
		/// </summary>
		public static SCenter DeserializeLengthDelimited(Stream stream)
		{
			SCenter instance = new SCenter();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		/// <summary>
		/// The caller supplies the message length instead of a prefix being read from the stream.
		/// </summary>
		public static SCenter DeserializeLength(Stream stream, int length)
		{
			SCenter instance = new SCenter();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SCenter Deserialize(byte[] buffer)
		{
			SCenter instance = new SCenter();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// The instance is passed by ref because SCenter is a struct: fields found in the buffer
		/// overwrite the caller's copy, and fields missing from the buffer keep their old values.
		/// </summary>
		public static SCenter Deserialize(byte[] buffer, ref SCenter instance) 
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// End of stream is the normal way out of this loop, not an error.
		/// </summary>
		public static SCenter Deserialize(Stream stream, ref SCenter instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				// Keys below 128 fit in one varint byte, so known keys are matched on the raw
				// byte: 10 is field 1 with wire type 2 ((1 << 3) | 2) and 18 is field 2 with wire
				// type 2.
				switch (keyByte)
				{
				case 10:
					// Passing the field by ref lets the nested reader fill Abs in place inside the
					// caller's struct.
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Abs);
					continue;
				case 18:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Bind);
					continue;
				default:
					// Any other byte starts a key that ReadKey completes, reading further varint
					// bytes for larger field numbers; unknown fields are then skipped by their
					// wire type instead of being rejected.
					var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				// Field number 0 is not valid in the protocol buffers format, so it marks a
				// corrupt or misaligned stream.
				if (field.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
				continue;
				}
			}
			
			return instance;
		}

		public static SCenter DeserializeLengthDelimited(Stream stream, ref SCenter instance)
		{
			// The prefix counts the bytes that follow it, so adding the current position turns it
			// into an absolute end offset; a prefix of 12 that leaves Position at 40 gives a limit
			// of 52.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Inside a bounded message, running out of bytes before the limit is an error,
				// unlike in the unbounded reader.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Abs);
					continue;
				case 18:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Bind);
					continue;
				default:
					var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (field.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
				continue;
				}
			}
			// The loop stops once Position reaches or passes the limit, so inequality here means
			// the last field ran beyond the declared length.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}

		public static SCenter DeserializeLength(Stream stream, int length, ref SCenter instance)
		{
			// No prefix is read; the limit is the caller's length counted from the current
			// position, so Position 100 and length 8 stop at 108.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Abs);
					continue;
				case 18:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Bind);
					continue;
				default:
					var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (field.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
				continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}
		/// <summary>
		/// Both fields are written on every call, since a struct has no null fields to leave out.
		/// </summary>
		public static void Serialize(Stream stream, SCenter instance)
		{
			{
				stream.WriteByte(10);
				// The nested Vector3d is written to a scratch stream first, so its byte length is
				// known before the varint length prefix has to be written.
				using (var ms = new MemoryStream())
				{
					Vector3d.Serialize(ms, instance.Abs);
					uint msLength = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
					// GetBuffer returns the whole internal buffer, which can be longer than the
					// data, so only msLength bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
			{
				stream.WriteByte(18);
				using (var ms = new MemoryStream())
				{
					Vector3d.Serialize(ms, instance.Bind);
					uint msLength = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
		}
/// <summary>
/// ToArray copies just the written bytes, giving an array that Deserialize(byte[]) reads back.
/// </summary>
public static byte[] SerializeToBytes(SCenter instance)
		{
			using (var ms = new MemoryStream())
			{
				SCenterSerializer.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
}

	/// <summary>
	/// Value type whose static methods repeat the SCenterSerializer logic byte for byte, so either
	/// set can read what the other wrote.
	/// </summary>
	public struct SCenter
	{
		public Vector3d Abs;

		public Vector3d Bind;

		public static SCenter Deserialize(Stream stream)
		{
			SCenter instance = new SCenter();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SCenter DeserializeLengthDelimited(Stream stream)
		{
			SCenter instance = new SCenter();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SCenter DeserializeLength(Stream stream, int length)
		{
			SCenter instance = new SCenter();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SCenter Deserialize(byte[] buffer)
		{
			SCenter instance = new SCenter();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SCenter Deserialize(byte[] buffer, ref SCenter instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads keyed fields until end of stream, filling Abs and Bind through ref and skipping
		/// unknown keys.
		/// </summary>
		public static SCenter Deserialize(Stream stream, ref SCenter instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				switch (keyByte)
				{
				case 10:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Abs);
					continue;
				case 18:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Bind);
					continue;
				default:
					var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (field.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
				continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// Bounded by a varint length prefix; throws if the stream ends early or a field overruns
		/// the limit.
		/// </summary>
		public static SCenter DeserializeLengthDelimited(Stream stream, ref SCenter instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Abs);
					continue;
				case 18:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Bind);
					continue;
				default:
					var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (field.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
				continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// The same bounded reading, with the length given by the caller instead of read from the
		/// stream.
		/// </summary>
		public static SCenter DeserializeLength(Stream stream, int length, ref SCenter instance)
		{
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Abs);
					continue;
				case 18:
					Vector3d.DeserializeLengthDelimited(stream, ref instance.Bind);
					continue;
				default:
					var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (field.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
				continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Writes field 1 and then field 2, each as a key byte, a varint length and the Vector3d
		/// bytes.
		/// </summary>
		public static void Serialize(Stream stream, SCenter instance)
		{
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					Vector3d.Serialize(ms, instance.Abs);
					uint msLength = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
			{
				stream.WriteByte(18);
				using (var ms = new MemoryStream())
				{
					Vector3d.Serialize(ms, instance.Bind);
					uint msLength = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
					stream.Write(ms.GetBuffer(), 0, (int)msLength);
				}
			}
		}

		/// <summary>
		/// Calls the struct's own Serialize and returns a trimmed copy of the written bytes.
		/// </summary>
		public static byte[] SerializeToBytes(SCenter instance)
		{
			using (var ms = new MemoryStream())
			{
				SCenter.Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
