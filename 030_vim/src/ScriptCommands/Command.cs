/*
 * Reads and writes a command message in Protocol Buffers wire format through SilentOrbit's
 * ProtocolParser. Field 1 is the varint command type and field 2 an embedded OverlaySheet. The
 * Deserialize overloads end in one of three loops, which differ only in where they stop: at end of
 * stream, at a varint length prefix, or at a length the caller gives. Unknown fields are skipped
 * rather than rejected, and a nested sheet is merged into an existing one. Serialize always writes
 * the type, but writes the sheet only when it is set, prefixed by its byte length.
 */
using System;
using System.IO;

namespace ScriptCommands
{
	public class Command
	{
		private Command.CommandType __type = Command.CommandType.OverlaySheet;

		public Command.CommandType type { get { return __type; } set { __type = value; } }

		private OverlaySheet __overlaySheet = null;

		public OverlaySheet overlaySheet { get { return __overlaySheet; } set { __overlaySheet = value; } }

		public static Command Deserialize(Stream stream)
		{
			Command instance = new Command();
			Command.Deserialize(stream, instance);
			return instance;
		}

		public static Command DeserializeLengthDelimited(Stream stream)
		{
			Command instance = new Command();
			Command.DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Command DeserializeLength(Stream stream, int length)
		{
			Command instance = new Command();
			Command.DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Command Deserialize(byte[] buffer)
		{
			Command instance = new Command();
			using (var ms = new MemoryStream(buffer))
				Command.Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance instead of a new one. Type is reset to its default, but an
		/// existing overlaySheet is kept and merged into.
		/// </summary>
		public static Command Deserialize(byte[] buffer, Command instance)
		{
			using (var ms = new MemoryStream(buffer))
				Command.Deserialize(ms, instance);
			return instance;
		}

		public static Command Deserialize(Stream stream, Command instance)
		{
			// The reset makes a reused instance read as default when the data has no field 1.
			instance.type = CommandType.OverlaySheet;
			while (true)
			{
				// End of stream is the only terminator here, so the stream must hold exactly one
				// message; any trailing bytes are parsed as more fields.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key 8 is (1 << 3) | 0: field 1 with varint wire type. Casting the raw number
					// accepts values that have no named enum member.
					case 8:
						instance.type = (Command.CommandType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// Key 18 is (2 << 3) | 2: field 2, length-delimited, so the nested reader
					// consumes its own length prefix.
					case 18:
						if (instance.overlaySheet == null)
							instance.overlaySheet = OverlaySheet.DeserializeLengthDelimited(stream);
						else
							OverlaySheet.DeserializeLengthDelimited(stream, instance.overlaySheet);
						continue;
					default:
						// Any other key is decoded in full, starting from the byte already read,
						// and SkipKey then discards its value according to its wire type.
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// Field number 0 is invalid in the format, so seeing it means the reader
						// is out of step with the data.
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static Command DeserializeLengthDelimited(Stream stream, Command instance)
		{
			instance.type = CommandType.OverlaySheet;
			// The length prefix is added to the position just after it, giving the first byte past
			// this message. For example, if the prefix reads 5 and the position is then 10, the
			// limit is 15. This needs a stream that reports Position.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.type = (Command.CommandType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						if (instance.overlaySheet == null)
							instance.overlaySheet = OverlaySheet.DeserializeLengthDelimited(stream);
						else
							OverlaySheet.DeserializeLengthDelimited(stream, instance.overlaySheet);
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A field whose value runs past the limit leaves Position beyond it; this check
			// catches that overrun.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static Command DeserializeLength(Stream stream, int length, Command instance)
		{
			instance.type = CommandType.OverlaySheet;
			// Works like the prefixed form, but the caller gives the length, so no prefix is read.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.type = (Command.CommandType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						if (instance.overlaySheet == null)
							instance.overlaySheet = OverlaySheet.DeserializeLengthDelimited(stream);
						else
							OverlaySheet.DeserializeLengthDelimited(stream, instance.overlaySheet);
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

		public static void Serialize(Stream stream, Command instance)
		{
			stream.WriteByte(8);
			// Type is written even when it holds the default value.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			if (instance.overlaySheet != null)
			{
				stream.WriteByte(18);
				// The sheet goes to a scratch buffer first because its byte length must come
				// before its bytes on the wire.
				using (var msInstanceOverlaySheet = new MemoryStream())
				{
					OverlaySheet.Serialize(msInstanceOverlaySheet, instance.overlaySheet);
					uint sizeInstanceOverlaySheet = (uint)msInstanceOverlaySheet.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizeInstanceOverlaySheet);
					// GetBuffer returns the internal array, which can be longer than the data, so
					// only Length bytes are copied.
					stream.Write(msInstanceOverlaySheet.GetBuffer(), 0, (int)sizeInstanceOverlaySheet);
				}
			}
		}

		public static byte[] SerializeToBytes(Command instance)
		{
			using (var ms = new MemoryStream())
			{
				Command.Serialize(ms, instance);
				// ToArray copies just the written bytes, unlike GetBuffer.
				return ms.ToArray();
			}
		}

		public enum CommandType
		{
			OverlaySheet = 0,
		}
	}

}
