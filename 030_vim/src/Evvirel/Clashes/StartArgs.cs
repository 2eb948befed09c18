/*
 * Message classes for a protocol buffers exchange. StartArgs carries one path string,
 * AppendDataToExportArgs carries repeated test, group and clash wrappers, and
 * ExportProtocolResponse carries a status and an optional error message. Each class has the same
 * family of static readers (unbounded, length-prefixed and caller-length) that merge into an
 * instance by matching single-byte keys and skipping unknown fields, plus a writer and a
 * byte-array wrapper. Nested messages go through a scratch MemoryStream so their length prefix can
 * be written first. Utils adds Guid conversions to and from bytes and JSON, and an
 * order-insensitive comparison of string lists.
 */
using System;
using System.IO;
using System.Collections.Generic;
using LitJson;

namespace Evvirel.Clashes
{
	/// <summary>
	/// A mutable class, so the readers change the instance they are given and need no ref
	/// parameter.
	/// </summary>
	public class StartArgs
	{
		/// <summary>Path.</summary>
		public string Path { get; set; }

		/// <summary>
		/// Read StartArgs from the supplied stream
		/// </summary>
		public static StartArgs Deserialize(System.IO.Stream stream)
		{
			StartArgs instance = new StartArgs();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Read StartArgs as a length delimited record.
		/// Meaning: first the length of the message (1-5 bytes), then the complete message.
		/// </summary>
		public static StartArgs DeserializeLengthDelimited(System.IO.Stream stream)
		{
			StartArgs instance = new StartArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Read StartArgs from the stream with the supplied length
		/// </summary>
		public static StartArgs DeserializeLength(System.IO.Stream stream, int length)
		{
			StartArgs instance = new StartArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Read StartArgs from the buffer.
		/// </summary>
		public static StartArgs Deserialize(byte[] buffer)
		{
			StartArgs instance = new StartArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into an existing instance: Path keeps its old value if the buffer has no field 1.
		/// </summary>
		public static StartArgs Deserialize(byte[] buffer, StartArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merge the data from the stream into the instance.
		/// </summary>
		public static StartArgs Deserialize(System.IO.Stream stream, StartArgs instance)
		{
			// Stops only at end of stream, so any bytes after this message would be read as more
			// of its fields.
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				switch (keyByte)
				{
				// Key 10 is field 1 with wire type 2, the length-delimited form strings use; if
				// field 1 appears twice, the later value overwrites Path.
				case 10:
					instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				default:
					// Other keys are completed by ReadKey and skipped by wire type, so fields this
					// class does not know are ignored.
					var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				// Field number 0 is not valid in the protocol buffers format, so it signals a
				// misaligned or corrupt stream.
				if (field.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
				continue;
				}
			}
			
			return instance;
		}

		/// <summary>
		/// Read StartArgs as a length delimited record.
		/// Meaning: first the length of the message (1-5 bytes), then the complete message.
		/// Merge the data from the stream into the instance.
		/// </summary>
		public static StartArgs DeserializeLengthDelimited(System.IO.Stream stream, StartArgs instance)
		{
			// The prefix counts only the bytes after it, so adding Position gives the end offset;
			// a prefix of 20 that leaves Position at 3 gives a limit of 23.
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
					instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
					continue;
				default:
					var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (field.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
				continue;
				}
			}
			// Equality is required because a string that overruns the declared length leaves
			// Position past the limit.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}

		/// <summary>
		/// Merge the data from the stream of specified length into the instance.
		/// </summary>
		public static StartArgs DeserializeLength(System.IO.Stream stream, int length, StartArgs instance)
		{
			// No prefix here; the end is the caller's length counted from the current position.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.Path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

		public static void Serialize(System.IO.Stream stream, StartArgs instance)
		{
			// A null Path writes nothing and reads back as null; an empty string still writes key
			// 10 and a zero length, so it reads back as an empty string.
			if (instance.Path != null)
			{
				stream.WriteByte(10);
				// The string is sent as UTF-8 bytes, which ReadString decodes on the reading side.
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Path));
			}
		}
/// <summary>
/// ToArray returns only the written bytes; a null Path gives an empty array.
/// </summary>
public static byte[] SerializeToBytes(StartArgs instance)
		{
			using (var ms = new MemoryStream())
			{
				StartArgs.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

	/// <summary>
	/// Three repeated fields, where each element travels as its own length-delimited nested message
	/// under field 1, 2 or 3.
	/// </summary>
	public class AppendDataToExportArgs
	{
		public List<SClashesTestWrapper> Tests { get; set; }

		public List<SGroupWrapper> Groups { get; set; }

		public List<SClashWrapper> Clashes { get; set; }

		/// <summary>
		/// Read AppendDataToExportArgs from the supplied stream
		/// </summary>
		public static AppendDataToExportArgs Deserialize(System.IO.Stream stream)
		{
			AppendDataToExportArgs instance = new AppendDataToExportArgs();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Read AppendDataToExportArgs as a length delimited record.
		/// Meaning: first the length of the message (1-5 bytes), then the complete message.
		/// </summary>
		public static AppendDataToExportArgs DeserializeLengthDelimited(System.IO.Stream stream)
		{
			AppendDataToExportArgs instance = new AppendDataToExportArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Read AppendDataToExportArgs from the stream with the supplied length
		/// </summary>
		public static AppendDataToExportArgs DeserializeLength(System.IO.Stream stream, int length)
		{
			AppendDataToExportArgs instance = new AppendDataToExportArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Read AppendDataToExportArgs from the buffer.
		/// </summary>
		public static AppendDataToExportArgs Deserialize(byte[] buffer)
		{
			AppendDataToExportArgs instance = new AppendDataToExportArgs();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into the given instance, so elements from the buffer are appended after any
		/// already in its lists.
		/// </summary>
		public static AppendDataToExportArgs Deserialize(byte[] buffer, AppendDataToExportArgs instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merge the data from the stream into the instance.
		/// </summary>
		public static AppendDataToExportArgs Deserialize(System.IO.Stream stream, AppendDataToExportArgs instance)
		{
			// The lists are created when null so the Add calls below never meet null; after any
			// read all three lists exist, empty if the stream had no matching field.
			if (instance.Tests == null)
				instance.Tests = new List<SClashesTestWrapper>();
			if (instance.Groups == null)
				instance.Groups = new List<SGroupWrapper>();
			if (instance.Clashes == null)
				instance.Clashes = new List<SClashWrapper>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				switch (keyByte)
				{
				// Keys 10, 18 and 26 are fields 1, 2 and 3 with wire type 2; each occurrence holds
				// one element, so elements are appended in stream order.
				case 10:
					// The nested reader consumes its own length prefix and body, leaving the
					// stream at the next key.
					instance.Tests.Add(SClashesTestWrapper.DeserializeLengthDelimited(stream));
				continue;
				case 18:
					instance.Groups.Add(SGroupWrapper.DeserializeLengthDelimited(stream));
				continue;
				case 26:
					instance.Clashes.Add(SClashWrapper.DeserializeLengthDelimited(stream));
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
		/// Read AppendDataToExportArgs as a length delimited record.
		/// Meaning: first the length of the message (1-5 bytes), then the complete message.
		/// Merge the data from the stream into the instance.
		/// </summary>
		public static AppendDataToExportArgs DeserializeLengthDelimited(System.IO.Stream stream, AppendDataToExportArgs instance)
		{
			if (instance.Tests == null)
				instance.Tests = new List<SClashesTestWrapper>();
			if (instance.Groups == null)
				instance.Groups = new List<SGroupWrapper>();
			if (instance.Clashes == null)
				instance.Clashes = new List<SClashWrapper>();
			// The lists are prepared before the prefix is read, so they exist even if reading the
			// prefix throws.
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
					instance.Tests.Add(SClashesTestWrapper.DeserializeLengthDelimited(stream));
				continue;
				case 18:
					instance.Groups.Add(SGroupWrapper.DeserializeLengthDelimited(stream));
				continue;
				case 26:
					instance.Clashes.Add(SClashWrapper.DeserializeLengthDelimited(stream));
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
		/// Merge the data from the stream of specified length into the instance.
		/// </summary>
		public static AppendDataToExportArgs DeserializeLength(System.IO.Stream stream, int length, AppendDataToExportArgs instance)
		{
			if (instance.Tests == null)
				instance.Tests = new List<SClashesTestWrapper>();
			if (instance.Groups == null)
				instance.Groups = new List<SGroupWrapper>();
			if (instance.Clashes == null)
				instance.Clashes = new List<SClashWrapper>();
			// The limit is counted from where the stream stands now, so the caller must position
			// it at the message start.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 10:
					instance.Tests.Add(SClashesTestWrapper.DeserializeLengthDelimited(stream));
				continue;
				case 18:
					instance.Groups.Add(SGroupWrapper.DeserializeLengthDelimited(stream));
				continue;
				case 26:
					instance.Clashes.Add(SClashWrapper.DeserializeLengthDelimited(stream));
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

		public static void Serialize(System.IO.Stream stream, AppendDataToExportArgs instance)
		{
			// A null list and an empty list both write nothing and both read back as an empty
			// list.
			if (instance.Tests != null)
			{
				foreach (var testsItem in instance.Tests)
				{
					// Elements are not packed: each one gets its own key byte and length prefix,
					// so two tests write key 10 twice.
					stream.WriteByte(10);
					// Each element is written to its own scratch stream so its length is known
					// before its bytes are copied out.
					using (var ms = new MemoryStream())
					{
						SClashesTestWrapper.Serialize(ms, testsItem);
						uint msLength = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
						// Only msLength bytes are copied because GetBuffer can return a larger
						// internal array.
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.Groups != null)
			{
				foreach (var GroupsItem in instance.Groups)
				{
					stream.WriteByte(18);
					using (var ms = new MemoryStream())
					{
						SGroupWrapper.Serialize(ms, GroupsItem);
						uint msLength = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
			if (instance.Clashes != null)
			{
				foreach (var ClashesItem in instance.Clashes)
				{
					stream.WriteByte(26);
					using (var ms = new MemoryStream())
					{
						SClashWrapper.Serialize(ms, ClashesItem);
						uint msLength = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
						stream.Write(ms.GetBuffer(), 0, (int)msLength);
					}
				}
			}
		}
public static byte[] SerializeToBytes(AppendDataToExportArgs instance)
		{
			using (var ms = new MemoryStream())
			{
				AppendDataToExportArgs.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

	/// <summary>
	/// Status is a varint field and ErrorMessage an optional string.
	/// </summary>
	public class ExportProtocolResponse
	{
		public ExportProtocolStatus Status { get; set; }

		public string ErrorMessage { get; set; }

		/// <summary>
		/// Read ExportProtocolResponse from the supplied stream
		/// </summary>
		public static ExportProtocolResponse Deserialize(System.IO.Stream stream)
		{
			ExportProtocolResponse instance = new ExportProtocolResponse();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Read ExportProtocolResponse as a length delimited record.
		/// Meaning: first the length of the message (1-5 bytes), then the complete message.
		/// </summary>
		public static ExportProtocolResponse DeserializeLengthDelimited(System.IO.Stream stream)
		{
			ExportProtocolResponse instance = new ExportProtocolResponse();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Read ExportProtocolResponse from the stream with the supplied length
		/// </summary>
		public static ExportProtocolResponse DeserializeLength(System.IO.Stream stream, int length)
		{
			ExportProtocolResponse instance = new ExportProtocolResponse();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Read ExportProtocolResponse from the buffer.
		/// </summary>
		public static ExportProtocolResponse Deserialize(byte[] buffer)
		{
			ExportProtocolResponse instance = new ExportProtocolResponse();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ExportProtocolResponse Deserialize(byte[] buffer, ExportProtocolResponse instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merge the data from the stream into the instance.
		/// </summary>
		public static ExportProtocolResponse Deserialize(System.IO.Stream stream, ExportProtocolResponse instance)
		{
			// Status is preset to Error before reading, so a message without field 1, an empty
			// stream included, reads as Error.
			instance.Status = ExportProtocolStatus.Error;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				switch (keyByte)
				{
				// Key 8 is field 1 with wire type 0, a varint; the value is read as 64 bits and
				// cast to ExportProtocolStatus without checking that it names a defined member.
				case 8:
					instance.Status = (ExportProtocolStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
				continue;
				case 18:
					// Key 18 is field 2 with wire type 2, the error text.
					instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
		/// Read ExportProtocolResponse as a length delimited record.
		/// Meaning: first the length of the message (1-5 bytes), then the complete message.
		/// Merge the data from the stream into the instance.
		/// </summary>
		public static ExportProtocolResponse DeserializeLengthDelimited(System.IO.Stream stream, ExportProtocolResponse instance)
		{
			// The Error preset is also applied in the bounded readers, so each overload gives the
			// same result for a missing status.
			instance.Status = ExportProtocolStatus.Error;
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 8:
					instance.Status = (ExportProtocolStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
				continue;
				case 18:
					instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
		/// Merge the data from the stream of specified length into the instance.
		/// </summary>
		public static ExportProtocolResponse DeserializeLength(System.IO.Stream stream, int length, ExportProtocolResponse instance)
		{
			// Same preset as the other readers, before the caller-supplied limit is applied.
			instance.Status = ExportProtocolStatus.Error;
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
				case 8:
					instance.Status = (ExportProtocolStatus)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
				continue;
				case 18:
					instance.ErrorMessage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

		public static void Serialize(System.IO.Stream stream, ExportProtocolResponse instance)
		{
			// Status is written on every call, so bytes produced here always carry an explicit
			// status and the readers' Error preset is overwritten.
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Status);
			// A null ErrorMessage is left out and reads back as null.
			if (instance.ErrorMessage != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.ErrorMessage));
			}
		}
public static byte[] SerializeToBytes(ExportProtocolResponse instance)
		{
			using (var ms = new MemoryStream())
			{
				ExportProtocolResponse.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

	/// <summary>
	/// Conversions between Guid, byte arrays and JSON, and a comparison of string lists.
	/// </summary>
	public static class Utils
	{
		/// <summary>
		/// Guid.Empty maps to null, so a null array stands for no id, and fromBytes turns null back
		/// into Guid.Empty.
		/// </summary>
		public static byte[] toBytes(Guid GUID)
		{
			// ToByteArray gives 16 bytes in the layout the Guid(byte[]) constructor reads back, so
			// the pair round-trips.
			if (GUID != Guid.Empty)
				return GUID.ToByteArray();
			else
				return null;
		}

		public static Guid fromBytes(byte[] guid)
		{
			// An array that is not exactly 16 bytes long, for example 0 or 15 bytes, returns
			// Guid.Empty instead of reaching the constructor.
			if (null == guid || 16 != guid.Length)
			{
				return Guid.Empty;
			}
			else
			{
				return new Guid(guid);
			}
		}

		/// <summary>
		/// A null JsonData or a null or empty string gives Guid.Empty.
		/// </summary>
		public static Guid fromJson(JsonData json)
		{
			if (null == json)
				return Guid.Empty;
			var str = json.GetString();
			if (String.IsNullOrEmpty(str))
				return Guid.Empty;
			// Any other text must be a valid Guid string, or Guid.Parse throws a FormatException.
			return Guid.Parse(str);
		}

		public static bool IsEquals(List<string> l0, List<string> l1, bool isIgnoreCase)
		{
			// The same reference, both null included, is equal without further checks.
			if (object.ReferenceEquals(l0, l1))
				return true;
			// Null and empty are treated alike, so a null list equals an empty one, but either
			// differs from a list with items.
			if (null == l0 || 0 == l0.Count)
			{
				if (null == l1 || 0 == l1.Count)
					return true;
				return false;
			}
			else 
			{
				if (null == l1 || 0 == l1.Count)
				{
					return false;
				}
				// Counts must match before the content test, so ["a"] and ["a", "a"] differ here.
				if (l0.Count != l1.Count)
					return false;
				// With isIgnoreCase the set uses invariant-culture case-insensitive matching, so
				// "A" equals "a"; otherwise ordinal comparison keeps them distinct.
				var set = new HashSet<string>(l0, isIgnoreCase ? StringComparer.InvariantCultureIgnoreCase : StringComparer.Ordinal);
				// Every string in l1 must be found in l0's set, and order is ignored, so ["a",
				// "b"] equals ["b", "a"].
				foreach (var str in l1)
					if (!set.Contains(str))
						return false;
				return true;
			}
		}
	}
}
