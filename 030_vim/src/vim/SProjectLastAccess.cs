/*
 * Stores, for each cloud project, when it was last accessed, as a protocol buffer file that holds
 * a list of entries. SProjectsLastAccess reads the top level until the stream ends. Each entry is
 * a length-delimited SProjectLastAccess, which in turn holds a length-delimited SProjectReference
 * and a tick count. The nested readers bound themselves by their length prefix and rely on
 * Stream.Position, so the stream must support reading its position.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// A cloud project named by its bucket and file path, as written into messages and files.
	/// </summary>
	public class SProjectReference
	{
		public string bucketName { get; set; }

		public string filePath { get; set; }

		public static SProjectReference DeserializeLengthDelimited(Stream stream)
		{
			SProjectReference instance = new SProjectReference();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SProjectReference DeserializeLengthDelimited(Stream stream, SProjectReference instance)
		{
			// The prefix is added to the current position to give the end offset. For example, a
			// prefix of 20 read at position 3 ends the message at 23.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of stream before the limit means the message is truncated, so this
				// throws instead of returning partial data.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.bucketName = ProtocolParser.ReadString(stream);
						break;
					case 18:
						instance.filePath = ProtocolParser.ReadString(stream);
						break;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			// A field whose data runs past the limit leaves the position beyond it, and that is
			// reported rather than accepted.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, SProjectReference instance)
		{
			// Null strings are not written and read back as null.
			if (instance.bucketName != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.bucketName);
			}
			if (instance.filePath != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.filePath);
			}
		}
	}

	/// <summary>
	/// When the project was last opened here; lastAccess is UTC, written as ticks.
	/// </summary>
	public class SProjectLastAccess
	{
		public SProjectReference projectReference { get; set; }

		public DateTime lastAccess { get; set; }

		public static SProjectLastAccess DeserializeLengthDelimited(Stream stream)
		{
			SProjectLastAccess instance = new SProjectLastAccess();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.projectReference = SProjectReference.DeserializeLengthDelimited(stream);
						break;
					case 16:
						// Ticks are read back as DateTimeKind.Utc whatever kind the value had when
						// written, because Serialize stores Ticks unchanged. Callers should
						// therefore store UTC times. A missing field 2 leaves DateTime's default
						// of zero ticks.
						instance.lastAccess = new DateTime((long)ProtocolParser.ReadUInt64(stream), DateTimeKind.Utc);
						break;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, SProjectLastAccess instance)
		{
			if (instance.projectReference != null)
			{
				stream.WriteByte(10);
				using (var ms = new MemoryStream())
				{
					SProjectReference.Serialize(ms, instance.projectReference);
					ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					ms.WriteTo(stream);
				}
			}
			// This is always written, so an unset lastAccess goes out as zero ticks.
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.lastAccess.Ticks);
		}
	}

	/// <summary>
	/// The last-access file: one entry per project.
	/// </summary>
	public class SProjectsLastAccess
	{
		public List<SProjectLastAccess> list { get; set; }

		public static SProjectsLastAccess Deserialize(Stream stream)
		{
			SProjectsLastAccess instance = new SProjectsLastAccess();
			// The list is created up front, so an empty stream yields an empty list. Entries keep
			// file order, and two entries for the same project are both kept.
			instance.list = new List<SProjectLastAccess>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.list.Add(SProjectLastAccess.DeserializeLengthDelimited(stream));
						break;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SProjectsLastAccess instance)
		{
			if (instance.list != null)
			{
				foreach (var item in instance.list)
				{
					stream.WriteByte(10);
					// Each entry is built in a scratch stream so its length can be written before
					// it, as SProjectLastAccess.DeserializeLengthDelimited expects.
					using (var ms = new MemoryStream())
					{
						SProjectLastAccess.Serialize(ms, item);
						ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						ms.WriteTo(stream);
					}
				}
			}
		}
	}
}
