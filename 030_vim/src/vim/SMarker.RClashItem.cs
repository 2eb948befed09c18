/*
 * Reads and writes two message types in the Protocol Buffers wire format using the SilentOrbit
 * ProtocolParser helpers. The first is the Compressed container inside ClashStorage, which holds
 * repeated ClashStorageItem messages and strings; the second is the RClashItem struct. Each type
 * can be read in three ways: until the end of the stream, bounded by a varint length prefix, or
 * bounded by a length the caller gives. The bounded readers check that reading stops exactly at
 * the bound. Reads merge into the given instance, so repeated fields are appended to any lists
 * that are already there.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace vim
{
	public partial class SMarker
	{
		public partial class ClashStorage
		{
			public partial class Compressed
			{
				/// <summary>
				/// Reads fields until ReadByte returns -1, so it consumes the rest of the stream.
				/// It suits a stream that holds only this message; a nested message needs
				/// DeserializeLengthDelimited. Missing lists are created first, and an instance
				/// that already has items ends up with its old entries plus the new ones.
				/// </summary>
				public static Compressed Deserialize(Stream stream, Compressed instance)
				{
					if (instance.items == null)
						instance.items = new List<ClashStorageItem>();
					if (instance.strings == null)
						instance.strings = new List<string>();
					while (true)
					{
						var keyByte = stream.ReadByte();
						if (keyByte == -1)
							break;
						switch (keyByte)
						{
							// A key is the field number shifted left three bits, ORed with the
							// wire type. So 10 = 1 << 3 | 2 is field 1, length-delimited, holding
							// one nested ClashStorageItem.
							case 10:
								instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
								continue;
							// 18 = 2 << 3 | 2 is field 2, a length-prefixed UTF-8 string.
							case 18:
								instance.strings.Add(ProtocolParser.ReadString(stream));
								continue;
							default:
								// Any other first byte is decoded as a full varint key, which may
								// span several bytes. This lets unknown fields of any wire type be
								// skipped instead of stopping the read.
								var key = ProtocolParser.ReadKey((byte)keyByte, stream);
								uint field = key.Field;
								// Field number 0 is not valid in the format, so a zero here means
								// the stream is misaligned or corrupt.
								if (field == 0)
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}
					return instance;
				}

				public static Compressed DeserializeLengthDelimited(Stream stream, Compressed instance)
				{
					if (instance.items == null)
						instance.items = new List<ClashStorageItem>();
					if (instance.strings == null)
						instance.strings = new List<string>();
					// Turns the length prefix into an absolute end position. For example, a prefix
					// of 5 that leaves the stream at position 1 gives a limit of 6. Because
					// Position is read, the stream must support it.
					long limit = ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					while (true)
					{
						if (stream.Position < limit)
						{
							int keyByte = stream.ReadByte();
							// Inside the bound, end of stream means the message is truncated. This
							// differs from the unbounded reader, where -1 is a normal end.
							if (keyByte == -1)
								throw new global::System.IO.EndOfStreamException();
							switch (keyByte)
							{
								case 10:
									instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
									continue;
								case 18:
									instance.strings.Add(ProtocolParser.ReadString(stream));
									continue;
								default:
									var key = ProtocolParser.ReadKey((byte)keyByte, stream);
									uint field = key.Field;
									if (field == 0)
										throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									ProtocolParser.SkipKey(stream, key);
									continue;
							}
						}
						else
							break;
					}
					// A nested field that reads across the bound leaves Position beyond limit,
					// which ends the loop. This check turns that overrun into an error rather than
					// accepting a message that spilled into the next one.
					if (stream.Position != limit)
						throw new InvalidOperationException("Read past max limit");
					return instance;
				}

				/// <summary>
				/// Works like DeserializeLengthDelimited, but the byte count comes from the caller
				/// rather than from a prefix in the stream.
				/// </summary>
				public static Compressed DeserializeLength(Stream stream, int length, Compressed instance)
				{
					if (instance.items == null)
						instance.items = new List<ClashStorageItem>();
					if (instance.strings == null)
						instance.strings = new List<string>();
					long limit = stream.Position + length;
					while (true)
					{
						if (stream.Position < limit)
						{
							int keyByte = stream.ReadByte();
							if (keyByte == -1)
								throw new global::System.IO.EndOfStreamException();
							switch (keyByte)
							{
								case 10:
									instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
									continue;
								case 18:
									instance.strings.Add(ProtocolParser.ReadString(stream));
									continue;
								default:
									var key = ProtocolParser.ReadKey((byte)keyByte, stream);
									uint field = key.Field;
									if (field == 0)
										throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									ProtocolParser.SkipKey(stream, key);
									continue;
							}
						}
						else
							break;
					}
					if (stream.Position != limit)
						throw new InvalidOperationException("Read past max limit");
					return instance;
				}

				/// <summary>
				/// Writes all items first and then all strings; the readers accept the two fields
				/// in any order. A null list writes nothing, and an instance with both lists null
				/// or empty produces zero bytes.
				/// </summary>
				public static void Serialize(Stream stream, Compressed instance)
				{
					if (instance.items != null)
					{
						foreach (var item in instance.items)
						{
							stream.WriteByte(10);
							// Each item goes to a scratch stream first, because its byte length
							// has to be written before its bytes.
							using (var ms = new MemoryStream())
							{
								ClashStorageItem.Serialize(ms, item);
								var size = (uint)ms.Length;
								ProtocolParser.WriteUInt32(stream, size);
								// GetBuffer returns the scratch stream's whole internal array,
								// which can be longer than its content. So only the first size
								// bytes are copied.
								stream.Write(ms.GetBuffer(), 0, (int)size);
							};

						}
					}
					if (instance.strings != null)
					{
						foreach (var item in instance.strings)
						{
							stream.WriteByte(18);
							// WriteBytes writes a varint length and then the UTF-8 bytes, which is
							// the layout ReadString expects for key 18.
							ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(item));
						}
					}
				}

				/// <summary>
				/// ToArray returns a copy trimmed to the written length, not the larger internal
				/// buffer.
				/// </summary>
				public static byte[] SerializeToBytes(Compressed instance)
				{
					using (var ms = new MemoryStream())
					{
						Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}

			public enum CompressMethod
			{
				None,
				Deflate
			}
		}

		public partial struct RClashItem
		{
			/// <summary>
			/// Read from a varint that holds DateTime ticks, so the decoded value has
			/// DateTimeKind.Unspecified.
			/// </summary>
			public global::System.DateTime FoundAt { get; set; }

			public string Name { get; set; }

			/// <summary>
			/// Read as an unsigned varint and cast to long, so a value above long.MaxValue comes
			/// back negative. Number is handled the same way.
			/// </summary>
			public long state { get; set; }

			public long Number { get; set; }

			public string ApprovedBy { get; set; }

			public global::System.DateTime ApprovedAt { get; set; }

			/// <summary>
			/// This id and the five after it are fixed64 fields: eight raw bytes read through
			/// BinaryReader, not varints.
			/// </summary>
			public ulong sceneBindUniqueIdA { get; set; }

			public ulong firstObjectA_evvirel_id { get; set; }

			public ulong geometryA_evvirel_id { get; set; }

			public ulong sceneBindUniqueIdB { get; set; }

			public ulong firstObjectB_evvirel_id { get; set; }

			public ulong geometryB_evvirel_id { get; set; }

			/// <summary>
			/// A field rather than a property, so the readers can pass it by ref and fill the
			/// existing struct in place.
			/// </summary>
			public Evvirel.Clashes.SCenter center;

			public string Level { get; set; }

			public string Room { get; set; }

			public string Zone { get; set; }

			public string Area { get; set; }

			public string Space { get; set; }

			/// <summary>
			/// The readers check this for null: an existing grid object is filled in place,
			/// otherwise a new one is created.
			/// </summary>
			public SGrid ClosestGrid { get; set; }

			/// <summary>
			/// Repeated field 21. The readers create the list when it is null and append one
			/// SGridPair for each occurrence.
			/// </summary>
			public System.Collections.Generic.List<SGridPair> GridIntersectionsInProximity;
			public string SrcA { get; set; }

			public string SrcB { get; set; }

			/// <summary>
			/// Repeated field 24. Created when null and appended to on each occurrence, like the
			/// grid pairs.
			/// </summary>
			public List<Evvirel.Clashes.SCenter> Contacts;

			public System.Guid GUID;

			/// <summary>
			/// Starts from a default struct and returns the filled copy. Because RClashItem is a
			/// struct, only the ref overloads write into the caller's variable.
			/// </summary>
			public static RClashItem Deserialize(Stream stream)
			{
				var instance = new RClashItem();
				Deserialize(stream, ref instance);
				return instance;
			}

			public static RClashItem DeserializeLengthDelimited(Stream stream)
			{
				var instance = new RClashItem();
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}

			public static RClashItem DeserializeLength(Stream stream, int length)
			{
				var instance = new RClashItem();
				DeserializeLength(stream, length, ref instance);
				return instance;
			}

			/// <summary>
			/// Wraps the buffer in a MemoryStream and reads to its end, so the buffer must hold
			/// exactly one message without a length prefix.
			/// </summary>
			public static RClashItem Deserialize(byte[] buffer)
			{
				var instance = new RClashItem();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			/// <summary>
			/// Fills the caller's instance, keeping any lists it already has, and also returns a
			/// copy of it.
			/// </summary>
			public static RClashItem Deserialize(byte[] buffer, ref RClashItem instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			/// <summary>
			/// Unbounded read until the end of the stream. The BinaryReader is opened over the same
			/// stream only to read the eight-byte fixed fields.
			/// </summary>
			public static RClashItem Deserialize(Stream stream, ref RClashItem instance)
			{
				BinaryReader br = new BinaryReader((Stream)stream);

				if (instance.GridIntersectionsInProximity == null)
					instance.GridIntersectionsInProximity = new System.Collections.Generic.List<SGridPair>();

				if (instance.Contacts == null)
					instance.Contacts = new List<Evvirel.Clashes.SCenter>();

				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte != -1)
					{
						switch (keyByte)
						{
							// Key 10 is field 1, a length-prefixed byte array stored into guid.
							case 10:
								instance.guid = ProtocolParser.ReadBytes(stream);
								continue;
							// Wire type 0 keys: 16 = 2 << 3 | 0. The varint is taken as DateTime
							// ticks.
							case 16:
								instance.FoundAt = new global::System.DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 26:
								instance.Name = ProtocolParser.ReadString(stream);
								continue;
							case 32:
								instance.state = (long)ProtocolParser.ReadUInt64(stream);
								continue;
							case 40:
								instance.Number = (long)ProtocolParser.ReadUInt64(stream);
								continue;
							case 50:
								instance.ApprovedBy = ProtocolParser.ReadString(stream);
								continue;
							case 56:
								instance.ApprovedAt = new global::System.DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							// 65 = 8 << 3 | 1, wire type 1 (fixed64). Fields 8 to 13 use keys 65,
							// 73, 81, 89, 97 and 105, each followed by eight bytes.
							case 65:
								instance.sceneBindUniqueIdA = br.ReadUInt64();
								continue;
							case 73:
								instance.firstObjectA_evvirel_id = br.ReadUInt64();
								continue;
							case 81:
								instance.geometryA_evvirel_id = br.ReadUInt64();
								continue;
							case 89:
								instance.sceneBindUniqueIdB = br.ReadUInt64();
								continue;
							case 97:
								instance.firstObjectB_evvirel_id = br.ReadUInt64();
								continue;
							case 105:
								instance.geometryB_evvirel_id = br.ReadUInt64();
								continue;
							// 114 = 14 << 3 | 2. The ref overload fills center in place rather
							// than replacing it.
							case 114:
								Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream, ref instance.center);
								continue;
							// 122 = 15 << 3 | 2 is the last key that fits in one byte. Field 16
							// and above are handled after ReadKey below.
							case 122:
								instance.Level = ProtocolParser.ReadString(stream);
								continue;
							default:
								// Fields 16 to 24 reach this branch because their keys need two
								// bytes. For example, field 16 length-delimited is 16 << 3 | 2 =
								// 130, written as the varint bytes 0x82 0x01.
								var key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									case 0:
										throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									// Each of fields 16 to 24 is read here only when its key
									// carries the length-delimited wire type.
									case 16:
										if (key.WireType != Wire.LengthDelimited)
											break;
										instance.Room = ProtocolParser.ReadString(stream);
										continue;
									case 17:
										if (key.WireType != Wire.LengthDelimited)
											break;
										instance.Zone = ProtocolParser.ReadString(stream);
										continue;
									case 18:
										if (key.WireType != Wire.LengthDelimited)
											break;
										instance.Area = ProtocolParser.ReadString(stream);
										continue;
									case 19:
										if (key.WireType != Wire.LengthDelimited)
											break;
										instance.Space = ProtocolParser.ReadString(stream);
										continue;
									case 20:
										if (key.WireType != Wire.LengthDelimited)
											break;
										// A second occurrence of field 20 updates the grid object
										// already held rather than creating another.
										if (instance.ClosestGrid == null)
											instance.ClosestGrid = SGrid.DeserializeLengthDelimited(stream);
										else
											SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
										continue;
									case 21:
										if (key.WireType != Wire.LengthDelimited)
											break;
										instance.GridIntersectionsInProximity.Add(SGridPair.DeserializeLengthDelimited(stream));
										continue;
									case 22:
										if (key.WireType != Wire.LengthDelimited)
											break;
										instance.SrcA = ProtocolParser.ReadString(stream);
										continue;
									case 23:
										if (key.WireType != Wire.LengthDelimited)
											break;
										instance.SrcB = ProtocolParser.ReadString(stream);
										continue;
									case 24:
										if (key.WireType != Wire.LengthDelimited)
											break;
										instance.Contacts.Add(Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream));
										continue;
									// Unknown fields are skipped according to their wire type, so
									// fields this reader does not know are passed over.
									default:
										ProtocolParser.SkipKey(stream, key);
										continue;
								}
								break;
						}
					}
					else
						break;
				}
				return instance;
			}

			/// <summary>
			/// Same field handling as the unbounded reader, but limited to the length given by a
			/// leading varint. This is the form a nested message needs.
			/// </summary>
			public static RClashItem DeserializeLengthDelimited(Stream stream, ref RClashItem instance)
			{
				BinaryReader br = new BinaryReader((Stream)stream);

				if (instance.GridIntersectionsInProximity == null)
					instance.GridIntersectionsInProximity = new System.Collections.Generic.List<SGridPair>();

				if (instance.Contacts == null)
					instance.Contacts = new List<Evvirel.Clashes.SCenter>();

				// limit is the absolute stream position where this message ends: the prefix value
				// plus the position just after the prefix.
				long limit = (long)(uint)ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte != -1)
						{
							switch (keyByte)
							{
								case 10:
									instance.guid = ProtocolParser.ReadBytes(stream);
									continue;
								case 16:
									instance.FoundAt = new global::System.DateTime((long)ProtocolParser.ReadUInt64(stream));
									continue;
								case 26:
									instance.Name = ProtocolParser.ReadString(stream);
									continue;
								case 32:
									instance.state = (long)ProtocolParser.ReadUInt64(stream);
									continue;
								case 40:
									instance.Number = (long)ProtocolParser.ReadUInt64(stream);
									continue;
								case 50:
									instance.ApprovedBy = ProtocolParser.ReadString(stream);
									continue;
								case 56:
									instance.ApprovedAt = new global::System.DateTime((long)ProtocolParser.ReadUInt64(stream));
									continue;
								case 65:
									instance.sceneBindUniqueIdA = br.ReadUInt64();
									continue;
								case 73:
									instance.firstObjectA_evvirel_id = br.ReadUInt64();
									continue;
								case 81:
									instance.geometryA_evvirel_id = br.ReadUInt64();
									continue;
								case 89:
									instance.sceneBindUniqueIdB = br.ReadUInt64();
									continue;
								case 97:
									instance.firstObjectB_evvirel_id = br.ReadUInt64();
									continue;
								case 105:
									instance.geometryB_evvirel_id = br.ReadUInt64();
									continue;
								case 114:
									Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream, ref instance.center);
									continue;
								case 122:
									instance.Level = ProtocolParser.ReadString(stream);
									continue;
								default:
									var key = ProtocolParser.ReadKey((byte)keyByte, stream);
									switch (key.Field)
									{
										case 0:
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
										case 16:
											if (key.WireType != Wire.LengthDelimited)
												break;
											instance.Room = ProtocolParser.ReadString(stream);
											continue;
										case 17:
											if (key.WireType != Wire.LengthDelimited)
												break;
											instance.Zone = ProtocolParser.ReadString(stream);
											continue;
										case 18:
											if (key.WireType != Wire.LengthDelimited)
												break;
											instance.Area = ProtocolParser.ReadString(stream);
											continue;
										case 19:
											if (key.WireType != Wire.LengthDelimited)
												break;
											instance.Space = ProtocolParser.ReadString(stream);
											continue;
										case 20:
											if (key.WireType != Wire.LengthDelimited)
												break;
											if (instance.ClosestGrid == null)
												instance.ClosestGrid = SGrid.DeserializeLengthDelimited(stream);
											else
												SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
											continue;
										case 21:
											if (key.WireType != Wire.LengthDelimited)
												break;
											instance.GridIntersectionsInProximity.Add(SGridPair.DeserializeLengthDelimited(stream));
											continue;
										case 22:
											if (key.WireType != Wire.LengthDelimited)
												break;
											instance.SrcA = ProtocolParser.ReadString(stream);
											continue;
										case 23:
											if (key.WireType != Wire.LengthDelimited)
												break;
											instance.SrcB = ProtocolParser.ReadString(stream);
											continue;
										case 24:
											if (key.WireType != Wire.LengthDelimited)
												break;
											instance.Contacts.Add(Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream));
											continue;
										default:
											ProtocolParser.SkipKey(stream, key);
											continue;
									}
									break;
							}
						}
						else
							throw new global::System.IO.EndOfStreamException();
					}
					else
						break;
				}
				// A field that reads past limit ends the loop; this check reports that case as an
				// error.
				if (stream.Position != limit)
					throw new InvalidOperationException("Read past max limit");
				return instance;
			}
		}
	}
}
