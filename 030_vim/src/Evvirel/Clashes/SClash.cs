/*
 * Converts a clash record to and from the Protocol Buffers wire format, using SilentOrbit's
 * ProtocolParser for varints, strings and keys and BinaryReader/BinaryWriter for the 8-byte fixed
 * fields. The three deserializers share one field-by-field switch. They differ only in where they
 * stop: at end of stream, at a varint length prefix, or at a caller-given byte count. Nested
 * messages (center, box, camera, grid, grid pairs, contacts) are handed to their own serializers.
 * Serialize writes the fields in ascending field-number order, and SerializeToBytes wraps it for a
 * byte array result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	/// <summary>
	/// A value type, so passing or returning an SClash copies its scalar fields; only the ref
	/// overloads change a caller's variable. Lists and nested objects held by reference are still
	/// shared between copies.
	/// </summary>
	public struct SClash
	{
		#region Properties
		/// <summary>
		/// GUID, GroupGUID and SingleIssueGUID hold the typed ids, and the byte[] properties below
		/// are the forms that go over the wire.
		/// </summary>
		public Guid GUID;
		public Guid GroupGUID;
		public Guid SingleIssueGUID;

		/// <summary>
		/// The wire form of GUID. Each get builds a new array through Utils.toBytes, and set
		/// replaces GUID through Utils.fromBytes; the group and single-issue properties work the
		/// same way.
		/// </summary>
		public byte[] guid
		{
			get
			{
				return Utils.toBytes(GUID);
			}
			set
			{
				GUID = Utils.fromBytes(value);
			}
		}
	
		/// <summary>
		/// Stored on the wire as DateTime.Ticks in a varint, and rebuilt with new DateTime(ticks).
		/// The Kind of the value is not carried.
		/// </summary>
		public DateTime FoundAt { get; set; }
		public string Name { get; set; }
		public byte[] Group_guid
		{
			get
			{
				return Utils.toBytes(GroupGUID);
			}
			set
			{
				GroupGUID = Utils.fromBytes(value);
			}
		}
	
		public byte[] SingleIssue_guid
		{
			get
			{
				return Utils.toBytes(SingleIssueGUID);
			}
			set
			{
				SingleIssueGUID = Utils.fromBytes(value);
			}
		}
	
		/// <summary>
		/// A field rather than a property, because the deserializers pass it as ref
		/// instance.Center, and C# cannot pass a property by ref.
		/// </summary>
		public SCenter Center;
		/// <summary>
		/// Written as a varint after casting to ulong and read back with a cast to long. For
		/// example, -1 becomes 18446744073709551615 (a 10-byte varint) and is read back as -1
		/// again.
		/// </summary>
		public long state { get; set; }
		public long Number { get; set; }
		public string ApprovedBy { get; set; }
		public DateTime ApprovedAt { get; set; }
		/// <summary>
		/// These six ids travel as fixed 8-byte little-endian values (wire type 1) written by
		/// BinaryWriter, not as varints.
		/// </summary>
		public ulong sceneBindUniqueIdA { get; set; }
		public ulong firstObjectA_evvirel_id { get; set; }
		public ulong geometryA_evvirel_id { get; set; }
		public ulong sceneBindUniqueIdB { get; set; }
		public ulong firstObjectB_evvirel_id { get; set; }
		public ulong geometryB_evvirel_id { get; set; }
		public SBox Box { get; set; }
		public SCamera Camera { get; set; }
		public string Level { get; set; }
		public string Room { get; set; }
		public string Zone { get; set; }
		public string Area { get; set; }
		public string Space { get; set; }
		public vim.SGrid ClosestGrid { get; set; }
		/// <summary>
		/// Repeated field: each element is sent with its own key. Serialize skips a null list, and
		/// every deserializer creates the list if it is null before appending.
		/// </summary>
		public List<vim.SGridPair> GridIntersectionsInProximity;
		public string SrcA { get; set; }
		public string SrcB { get; set; }
		/// <summary>
		/// Repeated SCenter values handled like GridIntersectionsInProximity, under field 28.
		/// </summary>
		public List<SCenter> Contacts;
		/// <summary>
		/// db_id, changed and finded are never written by Serialize or read by any deserializer, so
		/// they do not survive a round trip.
		/// </summary>
		public long db_id;
		public bool changed;
		public bool finded;
		#endregion
	
		#region Constructors
		/// <summary>
		/// Parse a memory buffer in to a new instance
		/// </summary>
		public static SClash Deserialize(Stream stream)
		{
			// Starts from a default struct, so any field absent from the stream keeps its default
			// value (Guid.Empty, DateTime.MinValue, null, 0).
			SClash instance = new SClash();
			Deserialize(stream, ref instance);
			return instance;
		}

		/// <summary>
		/// Parse a memory buffer in to a new instance
		/// </summary>
		public static SClash DeserializeLengthDelimited(Stream stream)
		{
			// Expects a varint byte-length prefix before the message body; see the ref overload
			// for the bounds check.
			SClash instance = new SClash();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		/// <summary>
		/// Parse a memory buffer in to a new instance
		/// </summary>
		public static SClash DeserializeLength(Stream stream, int length)
		{
			// Reads exactly length bytes from the current position rather than reading to the end
			// of the stream.
			SClash instance = new SClash();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		/// <summary>
		/// Parse a memory buffer in to a new instance
		/// </summary>
		public static SClash Deserialize(byte[] buffer)
		{
			SClash instance = new SClash();
			// The MemoryStream is disposed after parsing; the returned struct keeps no reference
			// to it.
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Parse a memory buffer into a new or existing instance
		/// </summary>
		public static SClash Deserialize(byte[] buffer, ref SClash instance)
		{
			// Fields missing from the buffer keep their existing values in instance, and repeated
			// fields are appended to its lists, so parsing twice into the same instance duplicates
			// list entries.
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Parse a stream in to a new or existing instance
		/// </summary>
		public static SClash Deserialize(Stream stream, ref SClash instance)
		{
			// The reader is not disposed, because disposing a BinaryReader closes the underlying
			// stream, which the caller still owns.
			var br = new BinaryReader(stream);
			// The repeated cases below call Add without a null check, so both lists must exist
			// before the loop starts.
			if(instance.GridIntersectionsInProximity == null)
				instance.GridIntersectionsInProximity = new List<vim.SGridPair>();
			if(instance.Contacts == null)
				instance.Contacts = new List<SCenter>();
			// Everything up to end of stream is treated as one message, so a clean end (ReadByte
			// returning -1) before a key is the normal way out of the loop.
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				// Keys that fit in one byte are matched directly, where key = (field << 3) |
				// wireType. For example, 10 = (1 << 3) | 2 is field 1, length-delimited, and 48 =
				// (6 << 3) | 0 is field 6, varint.
				switch (keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 16:
						// Restores the DateTime from the tick count that Serialize wrote with
						// FoundAt.Ticks.
						instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 26:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.Group_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 42:
						instance.SingleIssue_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 48:
						// The varint is read as ulong and reinterpreted as long, undoing
						// Serialize's cast, so negative values round-trip.
						instance.state = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.Number = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						instance.ApprovedBy = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 81:
						// 81 = (10 << 3) | 1: field 10 with wire type 1, so exactly 8 raw
						// little-endian bytes follow.
						instance.sceneBindUniqueIdA = br.ReadUInt64();
						continue;
					case 89:
						instance.firstObjectA_evvirel_id = br.ReadUInt64();
						continue;
					case 97:
						instance.geometryA_evvirel_id = br.ReadUInt64();
						continue;
					case 105:
						instance.sceneBindUniqueIdB = br.ReadUInt64();
						continue;
					case 113:
						instance.firstObjectB_evvirel_id = br.ReadUInt64();
						continue;
					case 121:
						instance.geometryB_evvirel_id = br.ReadUInt64();
						continue;
					// Field numbers 16 and above need a two-byte varint key. The first byte is
					// passed back to ReadKey so it can read the rest, e.g. bytes 130,1 decode to
					// 130 = (16 << 3) | 2.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								// Unknown field numbers are skipped according to their wire type,
								// so data with extra fields still parses.
								ProtocolParser.SkipKey(stream, key);
								continue;
							case 0:
								// Field 0 is not a valid protobuf field number, so a key decoding
								// to it means the reader is misaligned within the stream.
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								// Parses straight into the existing Center through ref. Repeated
								// occurrences of field 16 merge into the same value instead of
								// replacing it.
								SCenterSerializer.DeserializeLengthDelimited(stream, ref instance.Center);
								continue;
							case 17:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								// An existing Box object is reused and filled in place, so
								// references to it held elsewhere see the new values. Camera and
								// ClosestGrid follow the same rule.
								if (instance.Box == null)
									instance.Box = SBox.DeserializeLengthDelimited(stream);
								else
									SBox.DeserializeLengthDelimited(stream, instance.Box);
								continue;
							case 18:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								if (instance.Camera == null)
									instance.Camera = SCamera.DeserializeLengthDelimited(stream);
								else
									SCamera.DeserializeLengthDelimited(stream, instance.Camera);
								continue;
							case 19:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Level = ProtocolParser.ReadString(stream);
								continue;
							case 20:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Room = ProtocolParser.ReadString(stream);
								continue;
							case 21:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Zone = ProtocolParser.ReadString(stream);
								continue;
							case 22:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Area = ProtocolParser.ReadString(stream);
								continue;
							case 23:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Space = ProtocolParser.ReadString(stream);
								continue;
							case 24:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								if (instance.ClosestGrid == null)
									instance.ClosestGrid = vim.SGrid.DeserializeLengthDelimited(stream);
								else
									vim.SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
								continue;
							case 25:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								// Each field-25 entry adds one SGridPair, so list order follows
								// the order of the stream.
								instance.GridIntersectionsInProximity.Add(vim.SGridPair.DeserializeLengthDelimited(stream));
								continue;
							case 26:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.SrcA = ProtocolParser.ReadString(stream);
								continue;
							case 27:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.SrcB = ProtocolParser.ReadString(stream);
								continue;
							case 28:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Contacts.Add(SCenterSerializer.DeserializeLengthDelimited(stream));
								continue;

						}

					}
				}

			// Returns a copy of the filled struct; the caller's ref variable holds the same
			// values.
			return instance;
		}

		/// <summary>
		/// Parse from a length delimited stream.
		/// http://code.google.com/p/protobuf-csharp-port/wiki/LengthDelimited
		/// </summary>
		public static SClash DeserializeLengthDelimited(Stream stream, ref SClash instance)
		{
			// Same field handling as Deserialize(Stream, ref), but bounded by the length prefix
			// instead of end of stream.
			var br = new BinaryReader(stream);
			if(instance.GridIntersectionsInProximity == null)
				instance.GridIntersectionsInProximity = new List<vim.SGridPair>();
			if(instance.Contacts == null)
				instance.Contacts = new List<SCenter>();
			// The prefix counts bytes after itself. The stream must support Position, which rules
			// out non-seekable network streams.
			long length = ProtocolParser.ReadUInt32(stream);
			// Turns the byte count into an absolute end offset. For example, a prefix of 20 read
			// when Position then equals 7 gives an end of 27.
			length += stream.Position;
		while(stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Running out of data before the prefixed length is reached means the message was
				// cut short, so this is an error here, unlike in the unbounded reader.
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 16:
						instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 26:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.Group_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 42:
						instance.SingleIssue_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 48:
						instance.state = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.Number = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						instance.ApprovedBy = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 81:
						instance.sceneBindUniqueIdA = br.ReadUInt64();
						continue;
					case 89:
						instance.firstObjectA_evvirel_id = br.ReadUInt64();
						continue;
					case 97:
						instance.geometryA_evvirel_id = br.ReadUInt64();
						continue;
					case 105:
						instance.sceneBindUniqueIdB = br.ReadUInt64();
						continue;
					case 113:
						instance.firstObjectB_evvirel_id = br.ReadUInt64();
						continue;
					case 121:
						instance.geometryB_evvirel_id = br.ReadUInt64();
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								SCenterSerializer.DeserializeLengthDelimited(stream, ref instance.Center);
								continue;
							case 17:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								if (instance.Box == null)
									instance.Box = SBox.DeserializeLengthDelimited(stream);
								else
									SBox.DeserializeLengthDelimited(stream, instance.Box);
								continue;
							case 18:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								if (instance.Camera == null)
									instance.Camera = SCamera.DeserializeLengthDelimited(stream);
								else
									SCamera.DeserializeLengthDelimited(stream, instance.Camera);
								continue;
							case 19:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Level = ProtocolParser.ReadString(stream);
								continue;
							case 20:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Room = ProtocolParser.ReadString(stream);
								continue;
							case 21:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Zone = ProtocolParser.ReadString(stream);
								continue;
							case 22:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Area = ProtocolParser.ReadString(stream);
								continue;
							case 23:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Space = ProtocolParser.ReadString(stream);
								continue;
							case 24:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								if (instance.ClosestGrid == null)
									instance.ClosestGrid = vim.SGrid.DeserializeLengthDelimited(stream);
								else
									vim.SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
								continue;
							case 25:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.GridIntersectionsInProximity.Add(vim.SGridPair.DeserializeLengthDelimited(stream));
								continue;
							case 26:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.SrcA = ProtocolParser.ReadString(stream);
								continue;
							case 27:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.SrcB = ProtocolParser.ReadString(stream);
								continue;
							case 28:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Contacts.Add(SCenterSerializer.DeserializeLengthDelimited(stream));
								continue;

						}

					}
				}

			// A field whose bytes cross the boundary leaves Position beyond length. That is
			// reported instead of letting the next message start at the wrong offset.
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Read fields until an end group or end of length is found
		/// </summary>
		public static SClash DeserializeLength(Stream stream, int length, ref SClash instance)
		{
			// Identical to the length-delimited reader except that the caller supplies the byte
			// count and no prefix is read.
			var br = new BinaryReader(stream);
			if(instance.GridIntersectionsInProximity == null)
				instance.GridIntersectionsInProximity = new List<vim.SGridPair>();
			if(instance.Contacts == null)
				instance.Contacts = new List<SCenter>();
			// For example, with Position 40 and length 12, parsing stops at offset 52.
			long endPosition = stream.Position + length;
			while(stream.Position < endPosition)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 16:
						instance.FoundAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 26:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 34:
						instance.Group_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 42:
						instance.SingleIssue_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 48:
						instance.state = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.Number = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						instance.ApprovedBy = ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.ApprovedAt = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 81:
						instance.sceneBindUniqueIdA = br.ReadUInt64();
						continue;
					case 89:
						instance.firstObjectA_evvirel_id = br.ReadUInt64();
						continue;
					case 97:
						instance.geometryA_evvirel_id = br.ReadUInt64();
						continue;
					case 105:
						instance.sceneBindUniqueIdB = br.ReadUInt64();
						continue;
					case 113:
						instance.firstObjectB_evvirel_id = br.ReadUInt64();
						continue;
					case 121:
						instance.geometryB_evvirel_id = br.ReadUInt64();
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								SCenterSerializer.DeserializeLengthDelimited(stream, ref instance.Center);
								continue;
							case 17:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								if (instance.Box == null)
									instance.Box = SBox.DeserializeLengthDelimited(stream);
								else
									SBox.DeserializeLengthDelimited(stream, instance.Box);
								continue;
							case 18:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								if (instance.Camera == null)
									instance.Camera = SCamera.DeserializeLengthDelimited(stream);
								else
									SCamera.DeserializeLengthDelimited(stream, instance.Camera);
								continue;
							case 19:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Level = ProtocolParser.ReadString(stream);
								continue;
							case 20:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Room = ProtocolParser.ReadString(stream);
								continue;
							case 21:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Zone = ProtocolParser.ReadString(stream);
								continue;
							case 22:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Area = ProtocolParser.ReadString(stream);
								continue;
							case 23:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Space = ProtocolParser.ReadString(stream);
								continue;
							case 24:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								if (instance.ClosestGrid == null)
									instance.ClosestGrid = vim.SGrid.DeserializeLengthDelimited(stream);
								else
									vim.SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
								continue;
							case 25:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.GridIntersectionsInProximity.Add(vim.SGridPair.DeserializeLengthDelimited(stream));
								continue;
							case 26:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.SrcA = ProtocolParser.ReadString(stream);
								continue;
							case 27:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.SrcB = ProtocolParser.ReadString(stream);
								continue;
							case 28:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.Contacts.Add(SCenterSerializer.DeserializeLengthDelimited(stream));
								continue;

						}

					}
				}

			// Catches a final field that ended past endPosition, e.g. at 55 when the end was 52.
			if(stream.Position != endPosition)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
	
		#endregion
	
	
	
		#region Members
	
		/// <summary>
		/// Serialize the instance into the stream
		/// </summary>
		public static void Serialize(Stream stream, SClash instance)
		{
			// Used only for the six fixed64 ids. Like the reader, it is left undisposed so the
			// caller's stream stays open.
			var bw = new BinaryWriter(stream);
			// Byte-array and string fields are written only when non-null. Varint, fixed and
			// Center fields are written on every call, even when they hold defaults.
			if (instance.guid != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, instance.guid);
			}
			// 16 = (2 << 3) | 0: field 2 as a varint of the tick count.
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.FoundAt.Ticks);
			if (instance.Name != null)
			{
				stream.WriteByte(26);
				// Strings go out as UTF-8 bytes with a varint length prefix, matching
				// ProtocolParser.ReadString on the read side.
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Name));
			}
			if (instance.Group_guid != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, instance.Group_guid);
			}
			if (instance.SingleIssue_guid != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, instance.SingleIssue_guid);
			}
			// The varint fields are always emitted, so a zero value still costs its key byte plus
			// one data byte.
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.state);
			stream.WriteByte(56);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
			if (instance.ApprovedBy != null)
			{
				stream.WriteByte(66);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.ApprovedBy));
			}
			stream.WriteByte(72);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.ApprovedAt.Ticks);
			// Key byte, then BinaryWriter's 8 little-endian bytes. This matches wire type 1 and
			// the br.ReadUInt64 calls in the deserializers.
			stream.WriteByte(81);
			bw.Write(instance.sceneBindUniqueIdA);
			stream.WriteByte(89);
			bw.Write(instance.firstObjectA_evvirel_id);
			stream.WriteByte(97);
			bw.Write(instance.geometryA_evvirel_id);
			stream.WriteByte(105);
			bw.Write(instance.sceneBindUniqueIdB);
			stream.WriteByte(113);
			bw.Write(instance.firstObjectB_evvirel_id);
			stream.WriteByte(121);
			bw.Write(instance.geometryB_evvirel_id);
			// Two-byte key for field 16, length-delimited (130 = (16 << 3) | 2, and the second
			// byte 1 carries the high bits). Center is written on every call, since a struct field
			// cannot be null.
			stream.Write(new byte[]{130, 1}, 0, 2);
			uint _SCenterSize;
			// The nested message is serialized into a scratch buffer first, because its byte
			// length has to be written before its body.
			using (var ms = new MemoryStream())
			{
				SCenterSerializer.Serialize(ms, instance.Center);
				_SCenterSize = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, _SCenterSize);
				// GetBuffer returns the internal array, which can be longer than the data. Only
				// the first _SCenterSize bytes are copied.
				stream.Write(ms.GetBuffer(), 0, (int)_SCenterSize);
			}
			// Box is emitted only when present. On read, a missing field 17 leaves Box null, or
			// unchanged in a reused instance.
			if (instance.Box != null)
			{
				var __vrb = instance.Box;
				stream.Write(new byte[]{138, 1}, 0, 2);
				uint _SBoxSize;
				using (var ms = new MemoryStream())
				{
					SBox.Serialize(ms, __vrb);
					_SBoxSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, _SBoxSize);
					stream.Write(ms.GetBuffer(), 0, (int)_SBoxSize);
				}
			}
			if (instance.Camera != null)
			{
				var __vrb = instance.Camera;
				stream.Write(new byte[]{146, 1}, 0, 2);
				uint _SCameraSize;
				using (var ms = new MemoryStream())
				{
					SCamera.Serialize(ms, __vrb);
					_SCameraSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, _SCameraSize);
					stream.Write(ms.GetBuffer(), 0, (int)_SCameraSize);
				}
			}
			if (instance.Level != null)
			{
				// Keys 154,1 through 186,1 are fields 19 to 23 in order, each a length-prefixed
				// UTF-8 string that is skipped when null.
				stream.Write(new byte[]{154, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Level));
			}
			if (instance.Room != null)
			{
				stream.Write(new byte[]{162, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Room));
			}
			if (instance.Zone != null)
			{
				stream.Write(new byte[]{170, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Zone));
			}
			if (instance.Area != null)
			{
				stream.Write(new byte[]{178, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Area));
			}
			if (instance.Space != null)
			{
				stream.Write(new byte[]{186, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Space));
			}
			// Same buffer-then-prefix pattern as Box and Camera, for field 24.
			if (instance.ClosestGrid != null)
			{
				var __vrb = instance.ClosestGrid;
				stream.Write(new byte[]{194, 1}, 0, 2);
				uint _SGridSize;
				using (var ms = new MemoryStream())
				{
					vim.SGrid.Serialize(ms, __vrb);
					_SGridSize = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, _SGridSize);
					stream.Write(ms.GetBuffer(), 0, (int)_SGridSize);
				}
			}
			if (instance.GridIntersectionsInProximity != null)
			{
				// Each pair gets its own 202,1 key (field 25) and length prefix. An empty list
				// writes nothing, which reads back as an empty list.
				foreach(var __vrv in instance.GridIntersectionsInProximity)
				{
					stream.Write(new byte[]{202, 1}, 0, 2);
					uint _SGridPairSize;
					using (var ms = new MemoryStream())
					{
						vim.SGridPair.Serialize(ms, __vrv);
						_SGridPairSize = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, _SGridPairSize);
						stream.Write(ms.GetBuffer(), 0, (int)_SGridPairSize);
					}
				}
			}
			if (instance.SrcA != null)
			{
				stream.Write(new byte[]{210, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.SrcA));
			}
			if (instance.SrcB != null)
			{
				stream.Write(new byte[]{218, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.SrcB));
			}
			if (instance.Contacts != null)
			{
				// Each contact is written as a separate field-28 entry (key bytes 226,1). The
				// deserializers rebuild the list by appending in the same order.
				foreach(var __vrv in instance.Contacts)
				{
					stream.Write(new byte[]{226, 1}, 0, 2);
					uint _ContactSize;
					using (var ms = new MemoryStream())
					{
						SCenterSerializer.Serialize(ms, __vrv);
						_ContactSize = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, _ContactSize);
						stream.Write(ms.GetBuffer(), 0, (int)_ContactSize);
					}
				}
			}
		}
	
		/// <summary>
		/// Helper: Serialize into a MemoryStream and return the serialized byte[]
		/// </summary>
		public static byte[] SerializeToBytes(SClash instance)
		{
			// ToArray returns a copy trimmed to the written length, unlike the GetBuffer calls
			// used inside Serialize.
			using(var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		#endregion
	}

}
