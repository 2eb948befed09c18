/*
 * Encodes and decodes the create-issue action. It holds two integers (Fields and Prority), two
 * strings, an optional nested SDateOffset deadline and two repeated string lists, Wathers and
 * Tags. Every Deserialize entry point ends in one of three loops that first make sure both lists
 * exist, then dispatch on one-byte keys. The loops differ only in their stop rule: end of stream,
 * a varint length prefix, or a length the caller gives. Serialize writes fields in field-number
 * order, always writing the two integers and writing the rest only when they are non-null.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using vim;
namespace Evvirel.Clashes
{
	public class SAdvancedAutomationActionCreateIssue
	{
		/// <summary>
		/// Field 1, a varint. Serialize writes it even when it is 0, so it is always present on the
		/// wire.
		/// </summary>
		public int Fields { get; set; }
		public string Stamp { get; set; }
		public string Assignee { get; set; }
		/// <summary>
		/// Field 4, handled the same way as Fields.
		/// </summary>
		public int Prority { get; set; }
		/// <summary>
		/// Field 5, a nested length-delimited message. It stays null when the input does not
		/// contain it.
		/// </summary>
		public SDateOffset Deadline { get; set; }
		/// <summary>
		/// Field 6, repeated. Each element is its own key-and-string entry, and decoding appends,
		/// so reusing an instance collects entries from every read.
		/// </summary>
		public List<string> Wathers { get; set; }
		/// <summary>
		/// Field 7, repeated in the same way as Wathers.
		/// </summary>
		public List<string> Tags { get; set; }
		public static SAdvancedAutomationActionCreateIssue Deserialize(Stream stream)
		{
			var instance = new SAdvancedAutomationActionCreateIssue();
			Deserialize(stream, instance);
			return instance;
		}

		public static SAdvancedAutomationActionCreateIssue DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SAdvancedAutomationActionCreateIssue();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SAdvancedAutomationActionCreateIssue DeserializeLength(Stream stream, int length)
		{
			var instance = new SAdvancedAutomationActionCreateIssue();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static SAdvancedAutomationActionCreateIssue Deserialize(byte[] buffer)
		{
			var instance = new SAdvancedAutomationActionCreateIssue();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Decodes into an existing instance. Scalars and strings present in the buffer overwrite
		/// the old values, lists are appended to, and an existing Deadline is merged into.
		/// </summary>
		public static SAdvancedAutomationActionCreateIssue Deserialize(byte[] buffer, SAdvancedAutomationActionCreateIssue instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SAdvancedAutomationActionCreateIssue Deserialize(Stream stream, SAdvancedAutomationActionCreateIssue instance)
		{
			// The lists are created before the loop so the repeated cases can call Add without
			// null checks. They are not cleared if they already exist.
			if (instance.Wathers == null)
				instance.Wathers = new List<string>();
			if (instance.Tags == null)
				instance.Tags = new List<string>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1) break;
				switch(keyByte)
				{
					// Key 8 is field 1 as a varint (1 << 3 | 0). The (int) cast keeps the low 32
					// bits, which restores negative values written by Serialize: -1 goes out as
					// 0xFFFFFFFFFFFFFFFF and comes back as -1.
					case 8:
					{instance.Fields = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					// Keys 18 and 26 are fields 2 and 3 with wire type 2, read as length-prefixed
					// UTF-8 strings. If either key appears twice, the later value wins.
					case 18:
					{instance.Stamp = ProtocolParser.ReadString(stream);
					break;}
					case 26:
					{instance.Assignee = ProtocolParser.ReadString(stream);
					break;}
					case 32:
					{instance.Prority = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					// Key 42 is field 5. An existing Deadline object is filled in place; otherwise
					// a new one is built.
					case 42:
					{if (instance.Deadline == null)
						instance.Deadline = SDateOffset.DeserializeLengthDelimited(stream);
					else
						SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
					break;}
					// Key 50 (field 6) and key 58 (field 7) each add one string per occurrence.
					case 50:
					{instance.Wathers.Add(ProtocolParser.ReadString(stream));
					break;}
					case 58:
					{instance.Tags.Add(ProtocolParser.ReadString(stream));
					break;}
					// Unknown fields are skipped by wire type, so data with extra fields still
					// decodes. A field number of 0 marks broken input.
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

		public static SAdvancedAutomationActionCreateIssue DeserializeLengthDelimited(Stream stream, SAdvancedAutomationActionCreateIssue instance)
		{
			if (instance.Wathers == null)
				instance.Wathers = new List<string>();
			if (instance.Tags == null)
				instance.Tags = new List<string>();
			// The limit is the length prefix plus the position after it. The message must end
			// exactly there, or the read fails.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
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
				// Running out of bytes before the limit throws instead of returning a partly
				// filled issue.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 8:
					{instance.Fields = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					case 18:
					{instance.Stamp = ProtocolParser.ReadString(stream);
					break;}
					case 26:
					{instance.Assignee = ProtocolParser.ReadString(stream);
					break;}
					case 32:
					{instance.Prority = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					case 42:
					{if (instance.Deadline == null)
						instance.Deadline = SDateOffset.DeserializeLengthDelimited(stream);
					else
						SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
					break;}
					case 50:
					{instance.Wathers.Add(ProtocolParser.ReadString(stream));
					break;}
					case 58:
					{instance.Tags.Add(ProtocolParser.ReadString(stream));
					break;}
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

		public static SAdvancedAutomationActionCreateIssue DeserializeLength(Stream stream, int length, SAdvancedAutomationActionCreateIssue instance)
		{
			if (instance.Wathers == null)
				instance.Wathers = new List<string>();
			if (instance.Tags == null)
				instance.Tags = new List<string>();
			// Uses a length the caller gives instead of a prefix; otherwise it is identical to the
			// length-delimited loop.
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
					case 8:
					{instance.Fields = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					case 18:
					{instance.Stamp = ProtocolParser.ReadString(stream);
					break;}
					case 26:
					{instance.Assignee = ProtocolParser.ReadString(stream);
					break;}
					case 32:
					{instance.Prority = (int)ProtocolParser.ReadUInt64(stream);
					break;}
					case 42:
					{if (instance.Deadline == null)
						instance.Deadline = SDateOffset.DeserializeLengthDelimited(stream);
					else
						SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
					break;}
					case 50:
					{instance.Wathers.Add(ProtocolParser.ReadString(stream));
					break;}
					case 58:
					{instance.Tags.Add(ProtocolParser.ReadString(stream));
					break;}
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

		public static void Serialize(Stream stream, SAdvancedAutomationActionCreateIssue instance)
		{
			// Fields and Prority are written unconditionally. A negative value cast to ulong
			// becomes a ten-byte varint.
			stream.WriteByte((byte)8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Fields);
			// Null strings are left out, so decoding leaves them null.
			if(instance.Stamp != null)
			{
				stream.WriteByte((byte)18);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Stamp));
			}
			if(instance.Assignee != null)
			{
				stream.WriteByte((byte)26);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Assignee));
			}
			stream.WriteByte((byte)32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Prority);
			if(instance.Deadline != null)
			{
				stream.WriteByte((byte)42);
				// Deadline goes through a scratch stream so its byte length can be written before
				// its contents.
				using (var msDeadline = new MemoryStream())
				{
					SDateOffset.Serialize(msDeadline, instance.Deadline);
					uint lengthDeadline = (uint)msDeadline.Length;
					ProtocolParser.WriteUInt32(stream, lengthDeadline);
					stream.Write(msDeadline.GetBuffer(), 0, (int)lengthDeadline);
				}
			}
			// Each list element gets its own key byte, so an empty list writes nothing and decodes
			// back to an empty list.
			if(instance.Wathers != null)
			{
				foreach(var instanceElement in instance.Wathers)
				{
					stream.WriteByte((byte)50);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instanceElement));
				}
			}
			if(instance.Tags != null)
			{
				foreach(var instanceElement in instance.Tags)
				{
					stream.WriteByte((byte)58);
					ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instanceElement));
				}
			}
		}

		/// <summary>
		/// Returns a copy of exactly the written bytes, made with ToArray.
		/// </summary>
		public static byte[] SerializeToBytes(SAdvancedAutomationActionCreateIssue instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
