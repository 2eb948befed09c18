// New in the build: written from its callers (013 ClashesAPI: ClashesTest body, the local cache's test rows, the
// server's JSON in SClashesTestExtensions).
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	/// <summary>
	/// The header of a clash test: identity, name, visibility, author, lock, tags and members, and
	/// the ids of its local and cloud revisions. Times are stored as ticks and read back as UTC.
	/// </summary>
	public struct SClashesTest
	{
		public Guid GUID;
		public string Name;
		public bool IsPublic;
		public string Autor;
		public DateTime Created;
		public bool IsLock;
		public bool IsMyLock;
		public string LockAuthor;
		public DateTime LockDateTime;
		public Guid LastITSyncedResultState_GUID;
		public List<string> Tags;
		public List<SClashesTestEditor> Editors;
		public long db_id;
		public long local_rev_id;
		public long cloud_rev_id;

		public static SClashesTest Deserialize(byte[] buffer)
		{
			var instance = new SClashesTest();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads a length prefix, then the message (as one element of a repeated field).
		/// </summary>
		public static SClashesTest DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SClashesTest();
			// The length prefix is read as a varint. Exactly that many bytes are copied out so
			// that Deserialize, which reads to the end of its stream, stops at this message's
			// boundary instead of consuming the fields that follow it.
			long length = ProtocolParser.ReadUInt32(stream);
			var buffer = new byte[length];
			int read = 0;
			// Stream.Read may return fewer bytes than asked for, so this loops until the buffer is
			// full. For example, with a length of 20, a read of 12 is followed by a read of 8. A
			// return of 0 means the stream ended early.
			while (read < length)
			{
				int n = stream.Read(buffer, read, (int)length - read);
				if (n <= 0)
					throw new System.IO.EndOfStreamException();
				read += n;
			}
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads until the stream ends, so the whole remaining stream must be this one message.
		/// </summary>
		public static SClashesTest Deserialize(Stream stream, ref SClashesTest instance)
		{
			// Lists already on the instance are kept and appended to. Each occurrence of a
			// repeated field adds one element.
			if (instance.Tags == null)
				instance.Tags = new List<string>();
			if (instance.Editors == null)
				instance.Editors = new List<SClashesTestEditor>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Each case is a one-byte protobuf key equal to field number times 8 plus wire
				// type. For example, 10 is field 1 length-delimited, 24 is field 3 varint, and 120
				// is field 15 varint.
				switch (keyByte)
				{
					case 10:
						instance.GUID = Utils.fromBytes(ProtocolParser.ReadBytes(stream));
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.IsPublic = ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						instance.Autor = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						// The Kind is forced to Utc whatever it was when written, because
						// Serialize stores only the raw Ticks. A Local time therefore comes back
						// with the same ticks but labelled UTC.
						instance.Created = new DateTime((long)ProtocolParser.ReadUInt64(stream), DateTimeKind.Utc);
						continue;
					case 48:
						instance.IsLock = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.IsMyLock = ProtocolParser.ReadBool(stream);
						continue;
					case 66:
						instance.LockAuthor = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.LockDateTime = new DateTime((long)ProtocolParser.ReadUInt64(stream), DateTimeKind.Utc);
						continue;
					case 82:
						instance.LastITSyncedResultState_GUID = Utils.fromBytes(ProtocolParser.ReadBytes(stream));
						continue;
					case 90:
						instance.Tags.Add(ProtocolParser.ReadString(stream));
						continue;
					case 98:
						// The editor reads its own length prefix and stops at that limit, so the
						// remaining fields of this message stay in the stream.
						instance.Editors.Add(SClashesTestEditor.DeserializeLengthDelimited(stream));
						continue;
					case 104:
						instance.db_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 112:
						instance.local_rev_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 120:
						instance.cloud_rev_id = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Unknown keys are decoded and skipped, so fields this reader lacks are
						// tolerated. Field 0 cannot occur in valid data and signals a corrupt
						// stream.
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SClashesTest instance)
		{
			// Utils.toBytes gives null for Guid.Empty: the field is left out and reads back empty.
			var guid = Utils.toBytes(instance.GUID);
			if (guid != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, guid);
			}
			// Null strings are left out and read back as null, while an empty string is written
			// with length 0 and reads back as "".
			if (instance.Name != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Name));
			}
			// The bool, time and id fields are always written, even when they hold default values.
			stream.WriteByte(24);
			ProtocolParser.WriteBool(stream, instance.IsPublic);
			if (instance.Autor != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Autor));
			}
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Created.Ticks);
			stream.WriteByte(48);
			ProtocolParser.WriteBool(stream, instance.IsLock);
			stream.WriteByte(56);
			ProtocolParser.WriteBool(stream, instance.IsMyLock);
			if (instance.LockAuthor != null)
			{
				stream.WriteByte(66);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.LockAuthor));
			}
			stream.WriteByte(72);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.LockDateTime.Ticks);
			var lastSynced = Utils.toBytes(instance.LastITSyncedResultState_GUID);
			if (lastSynced != null)
			{
				stream.WriteByte(82);
				ProtocolParser.WriteBytes(stream, lastSynced);
			}
			if (instance.Tags != null)
				foreach (var tag in instance.Tags)
				{
					// Each tag becomes its own field-11 entry, in list order.
					stream.WriteByte(90);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(tag));
				}
			if (instance.Editors != null)
				foreach (var editor in instance.Editors)
				{
					stream.WriteByte(98);
					// The editor is written to a temporary stream first to learn its length for
					// the prefix. GetBuffer can be longer than the data, so only ms.Length bytes
					// are copied.
					using (var ms = new MemoryStream())
					{
						SClashesTestEditor.Serialize(ms, editor);
						ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
					}
				}
			stream.WriteByte(104);
			// A negative id cast to ulong becomes a ten-byte varint, and the cast back to long in
			// Deserialize restores it.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.db_id);
			stream.WriteByte(112);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.local_rev_id);
			stream.WriteByte(120);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_rev_id);
		}

		/// <summary>
		/// Writes the message without a length prefix; Deserialize(byte[]) reads it back.
		/// </summary>
		public static byte[] SerializeToBytes(SClashesTest instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// ToArray returns only the bytes written, with no spare buffer capacity.
				return ms.ToArray();
			}
		}
	}
}
