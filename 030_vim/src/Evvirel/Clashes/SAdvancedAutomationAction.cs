/*
 * Reads and writes an automation action, a protocol-buffers message whose only known field is
 * field 1: a nested create-issue message carried with wire type 2 under key byte 10. Each static
 * Deserialize overload builds a fresh struct and passes it by ref to a worker. The byte-array
 * forms wrap the buffer in a MemoryStream. The three workers differ only in where they stop: at
 * end of stream, after a varint length prefix, or after a length the caller gives. Serialize
 * writes the nested message with its length in front, and SerializeToBytes gathers that output
 * into an array.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
namespace Evvirel.Clashes
{
	public struct SAdvancedAutomationAction
	{
		/// <summary>
		/// This is the only field. While it is null, Serialize writes nothing and the encoded
		/// action is empty. Because it is a class reference, copies of the struct share the same
		/// CreateIssue object.
		/// </summary>
		public SAdvancedAutomationActionCreateIssue CreateIssue { get; set; }
		public static SAdvancedAutomationAction Deserialize(Stream stream)
		{
			var instance = new SAdvancedAutomationAction();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SAdvancedAutomationAction DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SAdvancedAutomationAction();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SAdvancedAutomationAction DeserializeLength(Stream stream, int length)
		{
			var instance = new SAdvancedAutomationAction();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static SAdvancedAutomationAction Deserialize(byte[] buffer)
		{
			var instance = new SAdvancedAutomationAction();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Fills the caller's struct through ref and also returns that value, so both the variable
		/// and the result hold the decoded fields.
		/// </summary>
		public static SAdvancedAutomationAction Deserialize(byte[] buffer, ref SAdvancedAutomationAction instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads keys until ReadByte reports end of stream, so the stream must hold this one
		/// message and nothing after it; any trailing bytes would be read as more fields.
		/// </summary>
		public static SAdvancedAutomationAction Deserialize(Stream stream, ref SAdvancedAutomationAction instance)
		{
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch(keyByte)
				{
					// Key 10 is field 1 with wire type 2 (1 << 3 | 2). If CreateIssue already
					// exists, the nested data is merged into that object rather than replacing it,
					// so its lists keep earlier entries.
					case 10:
					{if (instance.CreateIssue == null)
						instance.CreateIssue = SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream);
					else
						SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream, instance.CreateIssue);
					continue;}
					default:
					{
						// Any key that fits none of the one-byte cases, including unknown fields
						// and multi-byte keys, is decoded in full from its first byte, and its
						// value is skipped by wire type. Field number 0 is never valid and aborts
						// the read.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static SAdvancedAutomationAction DeserializeLengthDelimited(Stream stream, ref SAdvancedAutomationAction instance)
		{
			// The limit is the varint length plus the position just after it. For example, if the
			// position is 5 after reading a length of 12, reading stops at 17. The stream must
			// report Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Landing exactly on the limit ends the message. Being past it means a nested read
				// ran beyond the declared length, which is treated as corrupt input.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Reaching end of stream before the limit means the data was cut short.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 10:
					{if (instance.CreateIssue == null)
						instance.CreateIssue = SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream);
					else
						SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream, instance.CreateIssue);
					continue;}
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static SAdvancedAutomationAction DeserializeLength(Stream stream, int length, ref SAdvancedAutomationAction instance)
		{
			// Works like the length-delimited form, but the caller supplies the length, so no
			// prefix is read.
			long limit = stream.Position + length;
			while(true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 10:
					{if (instance.CreateIssue == null)
						instance.CreateIssue = SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream);
					else
						SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream, instance.CreateIssue);
					continue;}
					default:
					{
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if(field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SAdvancedAutomationAction instance)
		{
			if(instance.CreateIssue != null)
			{
				// The nested message is written to a scratch stream first, because its length must
				// come before it.
				stream.WriteByte((byte)10);
				using (var msCreateIssue = new MemoryStream())
				{
					SAdvancedAutomationActionCreateIssue.Serialize(msCreateIssue, instance.CreateIssue);
					uint lengthCreateIssue = (uint)msCreateIssue.Length;
					ProtocolParser.WriteUInt32(stream, lengthCreateIssue);
					// GetBuffer returns the whole internal array, which can be longer than the
					// data, so only the first Length bytes are copied.
					stream.Write(msCreateIssue.GetBuffer(), 0, (int)lengthCreateIssue);
				}
			}
		}

		public static byte[] SerializeToBytes(SAdvancedAutomationAction instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
