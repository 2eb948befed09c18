/*
 * Reads and writes a larger protocol buffer request with ten fields. Fields 1 and 2 are strings,
 * fields 3 and 4 are integers sent as varints, fields 5 to 7 and 10 are nested messages, and
 * fields 8 and 9 are repeated nested messages. The three readers share one key switch and differ
 * only in how they find the end: end of stream, a varint length prefix, or a caller-given length.
 * Nested messages that already exist are merged into, and the two lists are appended to. Serialize
 * writes fields in number order, skips null references and empty lists, and always writes the two
 * integers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim.Switchback
{
	public class ToIssue_Request
	{
		public string Guid { get; set; }

		public string Reporter { get; set; }

		/// <summary>
		/// Read with ReadUInt64 and cast to int, so only the low 32 bits of the varint are kept.
		/// </summary>
		public int Version { get; set; }

		public int CadHostAppId { get; set; }

		public CameraSwitchback Camera { get; set; }

		public SMarker.Sheet Sheet { get; set; }

		public SMarker.Snapshot Snapshot { get; set; }

		/// <summary>
		/// Field 8. The readers create this list when it is null and append one element per record.
		/// </summary>
		public List<SearchProto.VisualOperation> VisualOperations { get; set; }

		/// <summary>
		/// Field 9, handled the same way as the list above.
		/// </summary>
		public List<SPlane5> SectionCuts { get; set; }

		public SwitchbackLink SwitchbackLink { get; set; }

		public static ToIssue_Request Deserialize(Stream stream)
        {
			var instance = new ToIssue_Request();
			Deserialize(stream, instance);
			return instance;
		}

		public static ToIssue_Request DeserializeLengthDelimited(Stream stream)
        {
			var instance = new ToIssue_Request();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ToIssue_Request DeserializeLength(Stream stream, int length)
		{
			var instance = new ToIssue_Request();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ToIssue_Request Deserialize(byte[] buffer)
		{
			var instance = new ToIssue_Request();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ToIssue_Request Deserialize(byte[] buffer, ToIssue_Request instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ToIssue_Request Deserialize(Stream stream, ToIssue_Request instance)
		{
			// The lists are created only when null. Reading into a reused instance appends to what
			// it already holds rather than clearing it.
			if(instance.VisualOperations == null)
				instance.VisualOperations = new List<SearchProto.VisualOperation>();
			if(instance.SectionCuts == null)
				instance.SectionCuts = new List<SPlane5>();
			// Reads until ReadByte returns -1, so the stream must end where this message ends.
			while (true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.Guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 24:
						// Key 24 is field 3 as a varint. Version is not reset before the loop, so
						// when the field is absent the instance keeps its previous value, which is
						// 0 on a new instance.
						instance.Version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						// Key 32 is field 4 as a varint (4 << 3 | 0), read with the same int cast
						// as Version.
						instance.CadHostAppId = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						// Key 42 is field 5 with wire type 2. An existing Camera is filled in
						// place, so a repeated field 5 merges into it instead of replacing it.
						if(instance.Camera == null)
							instance.Camera = CameraSwitchback.DeserializeLengthDelimited(stream);
						else
							CameraSwitchback.DeserializeLengthDelimited(stream, instance.Camera);
						continue;
					case 50:
						// Key 50 is field 6 (6 << 3 | 2), merged the same way.
						if(instance.Sheet == null)
							instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
						else
							SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
						continue;
					case 58:
						// Key 58 is field 7, merged the same way.
						if(instance.Snapshot == null)
							instance.Snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
						else
							SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.Snapshot);
						continue;
					case 66:
						// Key 66 is field 8. Each record holds one element, appended in the order
						// it was read.
						instance.VisualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
						continue;
					case 74:
						// Key 74 is field 9, appended the same way.
						instance.SectionCuts.Add(SPlane5.DeserializeLengthDelimited(stream));
						continue;
					case 82:
						// Key 82 is field 10, merged like the other single nested messages.
						if(instance.SwitchbackLink == null)
							instance.SwitchbackLink = SwitchbackLink.DeserializeLengthDelimited(stream);
						else
							SwitchbackLink.DeserializeLengthDelimited(stream, instance.SwitchbackLink);
						continue;
					default:
						// Other bytes are decoded as a full varint key. Field 0 throws, and
						// unknown fields are skipped so the rest of the message can still be read.
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
		
			return instance;
		}

		public static ToIssue_Request DeserializeLengthDelimited(Stream stream, ToIssue_Request instance)
		{
			if(instance.VisualOperations == null)
				instance.VisualOperations = new List<SearchProto.VisualOperation>();
			if(instance.SectionCuts == null)
				instance.SectionCuts = new List<SPlane5>();
			// Limit is the prefixed body length plus the Position just after the prefix. For
			// example, prefix 40 read with Position at 5 gives 45.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.Version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.CadHostAppId = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						if(instance.Camera == null)
							instance.Camera = CameraSwitchback.DeserializeLengthDelimited(stream);
						else
							CameraSwitchback.DeserializeLengthDelimited(stream, instance.Camera);
						continue;
					case 50:
						if(instance.Sheet == null)
							instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
						else
							SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
						continue;
					case 58:
						if(instance.Snapshot == null)
							instance.Snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
						else
							SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.Snapshot);
						continue;
					case 66:
						instance.VisualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
						continue;
					case 74:
						instance.SectionCuts.Add(SPlane5.DeserializeLengthDelimited(stream));
						continue;
					case 82:
						if(instance.SwitchbackLink == null)
							instance.SwitchbackLink = SwitchbackLink.DeserializeLengthDelimited(stream);
						else
							SwitchbackLink.DeserializeLengthDelimited(stream, instance.SwitchbackLink);
						continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			// Fires when a nested read or a skip ends past the limit, which would otherwise read
			// into the bytes that follow.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static ToIssue_Request DeserializeLength(Stream stream, int length, ToIssue_Request instance)
		{
			if(instance.VisualOperations == null)
				instance.VisualOperations = new List<SearchProto.VisualOperation>();
			if(instance.SectionCuts == null)
				instance.SectionCuts = new List<SPlane5>();
			// The caller supplies the body length, so nothing is read before the key loop.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Reporter = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.Version = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.CadHostAppId = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						if(instance.Camera == null)
							instance.Camera = CameraSwitchback.DeserializeLengthDelimited(stream);
						else
							CameraSwitchback.DeserializeLengthDelimited(stream, instance.Camera);
						continue;
					case 50:
						if(instance.Sheet == null)
							instance.Sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
						else
							SMarker.Sheet.DeserializeLengthDelimited(stream, instance.Sheet);
						continue;
					case 58:
						if(instance.Snapshot == null)
							instance.Snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
						else
							SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.Snapshot);
						continue;
					case 66:
						instance.VisualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
						continue;
					case 74:
						instance.SectionCuts.Add(SPlane5.DeserializeLengthDelimited(stream));
						continue;
					case 82:
						if(instance.SwitchbackLink == null)
							instance.SwitchbackLink = SwitchbackLink.DeserializeLengthDelimited(stream);
						else
							SwitchbackLink.DeserializeLengthDelimited(stream, instance.SwitchbackLink);
						continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, ToIssue_Request instance)
		{
			// Strings are written only when not null, as UTF-8 with a length prefix, which
			// ReadString decodes.
			if (instance.Guid != null)
			{
				stream.WriteByte(0xA);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Guid));
			}
			if (instance.Reporter != null)
			{
				stream.WriteByte(0x12);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Reporter));
			}
			// Version and CadHostAppId are always written, even when 0. A negative int
			// sign-extends when cast to ulong: -1 becomes 0xFFFFFFFFFFFFFFFF, a 10-byte varint,
			// and the reader's int cast turns it back into -1.
			stream.WriteByte(0x18);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Version);
			stream.WriteByte(0x20);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.CadHostAppId);
			// Each nested reference is read into a local once, then checked for null and written
			// from that local.
			var instance_Camera = instance.Camera;
			if(instance_Camera != null)
			{
				stream.WriteByte(0x2A);
				// The nested body goes to a scratch stream first so its length can be written
				// before it. Only Length bytes of GetBuffer are copied, because the buffer can be
				// larger than the data.
				using(var ms = new MemoryStream())
				{
					CameraSwitchback.Serialize(ms, instance_Camera);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			var instance_Sheet = instance.Sheet;
			if(instance_Sheet != null)
			{
				stream.WriteByte(0x32);
				using(var ms = new MemoryStream())
				{
					SMarker.Sheet.Serialize(ms, instance_Sheet);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			var instance_Snapshot = instance.Snapshot;
			if(instance_Snapshot != null)
			{
				stream.WriteByte(0x3A);
				using(var ms = new MemoryStream())
				{
					SMarker.Snapshot.Serialize(ms, instance_Snapshot);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
			if (instance.VisualOperations != null)
			{
				// Each visual operation becomes its own key 0x42 record. An empty or null list
				// writes nothing, and reads back as an empty list.
				foreach(var instance_VisualOperations_item in instance.VisualOperations)
				{
					stream.WriteByte(0x42);
					using(var ms = new MemoryStream())
					{
						SearchProto.VisualOperation.Serialize(ms, instance_VisualOperations_item);
						uint length = (uint)ms.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			if (instance.SectionCuts != null)
			{
				foreach(var instance_SectionCuts_item in instance.SectionCuts)
				{
					// Each section cut is written as a separate key 0x4A record, in list order.
					stream.WriteByte(0x4A);
					using(var ms = new MemoryStream())
					{
						SPlane5.Serialize(ms, instance_SectionCuts_item);
						uint length = (uint)ms.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			var instance_SwitchbackLink = instance.SwitchbackLink;
			if(instance_SwitchbackLink != null)
			{
				// 0x52 matches the key 82 that the readers use for SwitchbackLink. A null link
				// writes nothing.
				stream.WriteByte(0x52);
				using(var ms = new MemoryStream())
				{
					vim.SwitchbackLink.Serialize(ms, instance_SwitchbackLink);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}
			}
		}

		public static byte[] SerializeToBytes(ToIssue_Request instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
