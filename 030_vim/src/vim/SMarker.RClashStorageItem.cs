/*
 * Holds one stored clash record as a mutable struct and rebuilds it from a protocol buffer byte
 * stream. Every property is a plain get/set over a private field that is hidden from the debugger.
 * The deserializers write through these properties. Three stream readers share one field table and
 * differ only in where they stop: at end of stream, at a varint length prefix, or at a length the
 * caller gives. The other overloads start from a default instance or wrap a byte array in a
 * MemoryStream, then forward to those readers. Each reader merges into the instance it receives,
 * so the lists, the nested grid and the center keep whatever they already held.
 */
using System;
using System.IO;
using System.Diagnostics;
using Evvirel.Clashes;
using System.Collections.Generic;
namespace vim
{
	public partial class SMarker
	{
		public partial class RClashStorage
		{
			public partial struct ClashStorageItem
			{
				/// <summary>
				/// Filled from field 1 (key byte 10, length-delimited) as a raw byte array. It
				/// stays null when the stream lacks that field and the instance started as default.
				/// </summary>
				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private byte[] _guid;

				/// <summary>
				/// Set from field 2 as a varint tick count passed to the DateTime constructor, so a
				/// stored 0 gives DateTime.MinValue.
				/// </summary>
				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private DateTime _foundAt;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private int _iName;

				/// <summary>
				/// state and Number (fields 4 and 5) are varints cast from ulong to long, so stored
				/// values above long.MaxValue come back negative.
				/// </summary>
				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private long _state;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private long _number;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private int _iApprovedBy;

				/// <summary>
				/// Field 7, decoded the same way as FoundAt: varint ticks into the DateTime
				/// constructor.
				/// </summary>
				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private DateTime _approvedAt;

				/// <summary>
				/// This and the next five ids are fields 8 to 13 with the fixed64 wire type: eight
				/// little-endian bytes read with BinaryReader, not varints.
				/// </summary>
				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private ulong _sceneBindUniqueIdA;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private ulong _firstObjectAId;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private ulong _geometryAId;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private ulong _sceneBindUniqueIdB;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private ulong _firstObjectBId;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private ulong _geometryBId;

				/// <summary>
				/// iLevel is field 15, the last field whose key fits in one byte; iRoom, iZone,
				/// iArea and iSpace are fields 16 to 19 and need two-byte keys.
				/// </summary>
				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private int _iLevel;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private int _iRoom;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private int _iZone;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private int _iArea;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private int _iSpace;

				/// <summary>
				/// Field 20. When it is already non-null, a later occurrence merges into the
				/// existing object instead of replacing it.
				/// </summary>
				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private IGrid _closestGrid;

				/// <summary>
				/// isrcA and isrcB are fields 22 and 23: varints truncated to int.
				/// </summary>
				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private int _isrcA;

				[DebuggerBrowsable(DebuggerBrowsableState.Never)]
				private int _isrcB;

				public byte[] guid
				{
					get
					{
						return _guid;
					}
					set
					{
						_guid = value;
					}
				}

				public DateTime FoundAt
				{
					get
					{
						return _foundAt;
					}
					set
					{
						_foundAt = value;
					}
				}

				public int iName
				{
					get
					{
						return _iName;
					}
					set
					{
						_iName = value;
					}
				}

				public long state
				{
					get
					{
						return _state;
					}
					set
					{
						_state = value;
					}
				}

				public long Number
				{
					get
					{
						return _number;
					}
					set
					{
						_number = value;
					}
				}

				public int iApprovedBy
				{
					get
					{
						return _iApprovedBy;
					}
					set
					{
						_iApprovedBy = value;
					}
				}

				public DateTime ApprovedAt
				{
					get
					{
						return _approvedAt;
					}
					set
					{
						_approvedAt = value;
					}
				}

				public ulong sceneBindUniqueIdA
				{
					get
					{
						return _sceneBindUniqueIdA;
					}
					set
					{
						_sceneBindUniqueIdA = value;
					}
				}

				public ulong firstObjectA_evvirel_id
				{
					get
					{
						return _firstObjectAId;
					}
					set
					{
						_firstObjectAId = value;
					}
				}

				public ulong geometryA_evvirel_id
				{
					get
					{
						return _geometryAId;
					}
					set
					{
						_geometryAId = value;
					}
				}

				public ulong sceneBindUniqueIdB
				{
					get
					{
						return _sceneBindUniqueIdB;
					}
					set
					{
						_sceneBindUniqueIdB = value;
					}
				}

				public ulong firstObjectB_evvirel_id
				{
					get
					{
						return _firstObjectBId;
					}
					set
					{
						_firstObjectBId = value;
					}
				}

				public ulong geometryB_evvirel_id
				{
					get
					{
						return _geometryBId;
					}
					set
					{
						_geometryBId = value;
					}
				}

				/// <summary>
				/// Field 14, deserialized by ref straight into this field, so a repeated occurrence
				/// merges into the same value instead of resetting it.
				/// </summary>
				public SCenter center;

				public int iLevel
				{
					get
					{
						return _iLevel;
					}
					set
					{
						_iLevel = value;
					}
				}

				public int iRoom
				{
					get
					{
						return _iRoom;
					}
					set
					{
						_iRoom = value;
					}
				}

				public int iZone
				{
					get
					{
						return _iZone;
					}
					set
					{
						_iZone = value;
					}
				}

				public int iArea
				{
					get
					{
						return _iArea;
					}
					set
					{
						_iArea = value;
					}
				}

				public int iSpace
				{
					get
					{
						return _iSpace;
					}
					set
					{
						_iSpace = value;
					}
				}

				public IGrid ClosestGrid
				{
					get
					{
						return _closestGrid;
					}
					set
					{
						_closestGrid = value;
					}
				}

				/// <summary>
				/// Field 21; each occurrence appends one pair. It is null on a default instance
				/// until a deserializer runs, and the deserializer creates an empty list only when
				/// none is present.
				/// </summary>
				public List<IGridPair> GridIntersectionsInProximity;

				public int isrcA
				{
					get
					{
						return _isrcA;
					}
					set
					{
						_isrcA = value;
					}
				}

				public int isrcB
				{
					get
					{
						return _isrcB;
					}
					set
					{
						_isrcB = value;
					}
				}

				/// <summary>
				/// Field 24; each occurrence appends one SCenter in stream order, with the same
				/// null-until-read rule as the pair list.
				/// </summary>
				public List<SCenter> Contacts;

				/// <summary>
				/// Starts from default, so every scalar absent from the stream stays zero or null,
				/// then reads until the stream runs out.
				/// </summary>
				public static ClashStorageItem Deserialize(Stream stream)
				{
					ClashStorageItem instance = default(ClashStorageItem);
					Deserialize(stream, ref instance);
					return instance;
				}

				/// <summary>
				/// Expects a varint length prefix before the message. It reads exactly that many
				/// bytes and leaves the stream just after them, so several items can be read back
				/// to back.
				/// </summary>
				public static ClashStorageItem DeserializeLengthDelimited(Stream stream)
				{
					ClashStorageItem instance = default(ClashStorageItem);
					DeserializeLengthDelimited(stream, ref instance);
					return instance;
				}

				/// <summary>
				/// The caller supplies the byte count, so no prefix is read from the stream.
				/// </summary>
				public static ClashStorageItem DeserializeLength(Stream stream, int length)
				{
					ClashStorageItem instance = default(ClashStorageItem);
					DeserializeLength(stream, length, ref instance);
					return instance;
				}

				/// <summary>
				/// The MemoryStream ends where the buffer ends, so the end-of-stream reader takes
				/// the whole array as one message.
				/// </summary>
				public static ClashStorageItem Deserialize(byte[] buffer)
				{
					ClashStorageItem instance = default(ClashStorageItem);
					using (MemoryStream stream = new MemoryStream(buffer))
					{
						Deserialize(stream, ref instance);
					}
					return instance;
				}

				/// <summary>
				/// Merges into the caller's instance by ref and also returns a copy of it. That
				/// copy shares the same list and grid references as the caller's instance.
				/// </summary>
				public static ClashStorageItem Deserialize(byte[] buffer, ref ClashStorageItem instance)
				{
					using (MemoryStream stream = new MemoryStream(buffer))
					{
						Deserialize(stream, ref instance);
					}
					return instance;
				}

				/// <summary>
				/// Reads keys until ReadByte returns -1, so the message must fill the rest of the
				/// stream. An empty stream yields the instance with only its lists ensured.
				/// </summary>
				public static ClashStorageItem Deserialize(Stream stream, ref ClashStorageItem instance)
				{
					// Wraps the same stream only to read fixed64 fields. It is not disposed,
					// because disposing a BinaryReader also closes the stream it wraps.
					BinaryReader reader = new BinaryReader(stream);
					// Lists are created only when missing, so repeated fields append to what the
					// instance already holds; reusing one instance across calls accumulates
					// entries.
					if (instance.GridIntersectionsInProximity == null)
						instance.GridIntersectionsInProximity = new List<IGridPair>();
					if (instance.Contacts == null)
						instance.Contacts = new List<SCenter>();
                    while (true)
					{
						// A key is the varint (field << 3) | wire type. For fields 1 to 15 it fits
						// in one byte and is matched directly below; for example, field 8 fixed64
						// is (8 << 3) | 1 = 65.
						int keyByte = stream.ReadByte();
						switch (keyByte)
						{
						// Reached for multi-byte keys, for known fields with an unexpected wire
						// type, and for unknown fields. ReadKey completes the varint key; for
						// example, field 16 varint is 128, encoded as 0x80 0x01, and its first
						// byte matches no direct case.
						default:
						{
							SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
							// Field 0 is not a valid protobuf field number, so it signals a
							// corrupt or misaligned stream and aborts the read.
							case 0u:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							case 16u:
								// A wire type mismatch breaks out of the inner switch to SkipKey
								// below, so the value is discarded rather than misread.
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								// The varint is read as ulong and truncated to int in the default
								// unchecked context. A negative int written as a ten-byte
								// sign-extended varint, such as -1 as 0xFFFFFFFFFFFFFFFF, comes
								// back as -1.
								instance.iRoom = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 17u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iZone = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 18u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iArea = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 19u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iSpace = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 20u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									break;
								}
								// A null grid gets a new object. A non-null grid is filled in
								// place, so values from an earlier occurrence survive when a later
								// one omits them.
								if (instance.ClosestGrid == null)
								{
									instance.ClosestGrid = SMarker.RClashStorage.IGrid.DeserializeLengthDelimited(stream);
								}
								else
								{
									SMarker.RClashStorage.IGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
								}
								continue;
							case 21u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									break;
								}
								// Each occurrence of field 21 is one length-delimited pair,
								// appended in stream order.
								instance.GridIntersectionsInProximity.Add(SMarker.RClashStorage.IGridPair.DeserializeLengthDelimited(stream));
								continue;
							case 22u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.isrcA = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 23u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.isrcB = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 24u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									break;
								}
								instance.Contacts.Add(SCenter.DeserializeLengthDelimited(stream));
								continue;
							}
							// Unknown fields and mismatched wire types are skipped by their
							// encoded size, which keeps the reader aligned on the next key.
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
						// -1 means end of stream. This break leaves the switch and the break after
						// it leaves the loop; that is the only exit here other than an exception.
						case -1:
							break;
						// 120 is (15 << 3) | 0: field 15 as a varint.
						case 120:
							instance.iLevel = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						// 114 is (14 << 3) | 2: field 14, length-delimited, merged by ref into the
						// existing center.
						case 114:
							SCenter.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						// 105 down to 65 are fields 13 to 8 with wire type 1 (fixed64).
						// BinaryReader.ReadUInt64 consumes eight little-endian bytes, which
						// matches that encoding.
						case 105:
							instance.geometryB_evvirel_id = reader.ReadUInt64();
							continue;
						case 97:
							instance.firstObjectB_evvirel_id = reader.ReadUInt64();
							continue;
						case 89:
							instance.sceneBindUniqueIdB = reader.ReadUInt64();
							continue;
						case 81:
							instance.geometryA_evvirel_id = reader.ReadUInt64();
							continue;
						case 73:
							instance.firstObjectA_evvirel_id = reader.ReadUInt64();
							continue;
						case 65:
							instance.sceneBindUniqueIdA = reader.ReadUInt64();
							continue;
						// 56 is field 7 as a varint. The ticks come back as ulong cast to long,
						// and a value outside DateTime's tick range makes the constructor throw
						// ArgumentOutOfRangeException.
						case 56:
							instance.ApprovedAt = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						case 48:
							instance.iApprovedBy = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.Number = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.state = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.iName = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.FoundAt = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						// 10 is field 1, length-delimited: ReadBytes reads a varint length and
						// then that many bytes.
						case 10:
							instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						break;
					}
					return instance;
				}

				/// <summary>
				/// Uses the same field table as the end-of-stream reader, but is bounded by a
				/// varint length prefix that it reads first.
				/// </summary>
				public static ClashStorageItem DeserializeLengthDelimited(Stream stream, ref ClashStorageItem instance)
				{
					BinaryReader reader = new BinaryReader(stream);
					if (instance.GridIntersectionsInProximity == null)
						instance.GridIntersectionsInProximity = new List<IGridPair>();
					if (instance.Contacts == null)
						instance.Contacts = new List<SCenter>();
					// The prefix counts the bytes after itself, so the limit is taken after
					// reading it. For example, a prefix of 12 read at position 0 leaves position
					// 1, which gives a limit of 13. The stream must support Position.
					long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					while (true)
					{
						// Stopping exactly at the limit leaves the stream on the next message.
						// Landing past it means a field's value crossed the boundary, and that
						// throws.
						if (stream.Position >= limit)
						{
							if (stream.Position != limit)
							{
								throw new InvalidOperationException("Read past max limit");
							}
							break;
						}
						int keyByte = stream.ReadByte();
						// Running out before the limit means the prefix claimed more bytes than
						// exist, so this throws instead of returning a partial item.
						if (keyByte == -1)
						{
							throw new EndOfStreamException();
						}
						switch (keyByte)
						{
						default:
						{
							// Two-byte keys, mismatched wire types and unknown fields are resolved
							// here exactly as in the end-of-stream reader.
							SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
							case 0u:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							case 16u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iRoom = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 17u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iZone = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 18u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iArea = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 19u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iSpace = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 20u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									break;
								}
								if (instance.ClosestGrid == null)
								{
									instance.ClosestGrid = SMarker.RClashStorage.IGrid.DeserializeLengthDelimited(stream);
								}
								else
								{
									SMarker.RClashStorage.IGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
								}
								continue;
							case 21u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									break;
								}
								instance.GridIntersectionsInProximity.Add(SMarker.RClashStorage.IGridPair.DeserializeLengthDelimited(stream));
								continue;
							case 22u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.isrcA = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 23u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.isrcB = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 24u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									break;
								}
								instance.Contacts.Add(SCenter.DeserializeLengthDelimited(stream));
								continue;
							}
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
						// No -1 case is needed here, because end of stream is already rejected
						// above.
						case 120:
							instance.iLevel = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 114:
							SCenter.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						case 105:
							instance.geometryB_evvirel_id = reader.ReadUInt64();
							continue;
						case 97:
							instance.firstObjectB_evvirel_id = reader.ReadUInt64();
							continue;
						case 89:
							instance.sceneBindUniqueIdB = reader.ReadUInt64();
							continue;
						case 81:
							instance.geometryA_evvirel_id = reader.ReadUInt64();
							continue;
						case 73:
							instance.firstObjectA_evvirel_id = reader.ReadUInt64();
							continue;
						case 65:
							instance.sceneBindUniqueIdA = reader.ReadUInt64();
							continue;
						case 56:
							instance.ApprovedAt = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						case 48:
							instance.iApprovedBy = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.Number = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.state = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.iName = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.FoundAt = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						case 10:
							instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						break;
					}
					return instance;
				}

				/// <summary>
				/// Works like the prefixed reader, but the caller gives the byte count. A length of
				/// 0 reads nothing and returns with only the lists ensured.
				/// </summary>
				public static ClashStorageItem DeserializeLength(Stream stream, int length, ref ClashStorageItem instance)
				{
					BinaryReader reader = new BinaryReader(stream);
					if (instance.GridIntersectionsInProximity == null)
						instance.GridIntersectionsInProximity = new List<IGridPair>();
					if (instance.Contacts == null)
						instance.Contacts = new List<SCenter>();
					// The limit is an absolute position. A negative length puts it behind the
					// current position, so the first check finds Position beyond it and throws.
					long limit = stream.Position + length;
					while (true)
					{
						if (stream.Position >= limit)
						{
							if (stream.Position != limit)
							{
								throw new InvalidOperationException("Read past max limit");
							}
							break;
						}
						// As in the prefixed reader, a stream shorter than the given length throws
						// instead of returning a partial item.
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
						{
							throw new EndOfStreamException();
						}
						switch (keyByte)
						{
						default:
						{
							SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
							case 0u:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							case 16u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iRoom = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 17u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iZone = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 18u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iArea = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 19u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.iSpace = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 20u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									break;
								}
								if (instance.ClosestGrid == null)
								{
									instance.ClosestGrid = SMarker.RClashStorage.IGrid.DeserializeLengthDelimited(stream);
								}
								else
								{
									SMarker.RClashStorage.IGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
								}
								continue;
							case 21u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									break;
								}
								instance.GridIntersectionsInProximity.Add(SMarker.RClashStorage.IGridPair.DeserializeLengthDelimited(stream));
								continue;
							case 22u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.isrcA = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 23u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
								{
									break;
								}
								instance.isrcB = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 24u:
								if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									break;
								}
								// A nested contact that overruns the outer limit is caught by the
								// limit check on the next pass.
								instance.Contacts.Add(SCenter.DeserializeLengthDelimited(stream));
								continue;
							}
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
						case 120:
							instance.iLevel = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 114:
							SCenter.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						case 105:
							instance.geometryB_evvirel_id = reader.ReadUInt64();
							continue;
						case 97:
							instance.firstObjectB_evvirel_id = reader.ReadUInt64();
							continue;
						case 89:
							instance.sceneBindUniqueIdB = reader.ReadUInt64();
							continue;
						case 81:
							instance.geometryA_evvirel_id = reader.ReadUInt64();
							continue;
						case 73:
							instance.firstObjectA_evvirel_id = reader.ReadUInt64();
							continue;
						case 65:
							instance.sceneBindUniqueIdA = reader.ReadUInt64();
							continue;
						case 56:
							instance.ApprovedAt = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						case 48:
							instance.iApprovedBy = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.Number = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.state = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.iName = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							// Uses the same varint-ticks conversion as the other readers; an
							// out-of-range tick count throws from the DateTime constructor.
							instance.FoundAt = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
							continue;
						case 10:
							instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						break;
					}
					// Returns a copy of the merged struct; the ref argument already holds the same
					// values.
					return instance;
				}
			}
		}
	}
}
