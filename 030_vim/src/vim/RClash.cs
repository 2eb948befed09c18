/*
 * Encodes and decodes three clash-record types to and from the protocol buffer wire format. It
 * uses SilentOrbit.ProtocolBuffers.ProtocolParser for varints, strings and byte arrays, and
 * BinaryReader/BinaryWriter for the fixed 8-byte identifier fields. Each reader loops over keys,
 * matching the single-byte keys directly and passing any other key to ProtocolParser.ReadKey, so
 * known high-numbered fields can still be picked out and the rest skipped. RClash nests a list of
 * RClashItem messages. Each item is written with a varint length prefix, which is computed by
 * first serializing the item into a scratch MemoryStream, and each is read back through the item's
 * length-delimited reader. Readers fill a fresh or caller-supplied instance and create list fields
 * only when null, so repeated fields append, and every reader's field numbers must stay in step
 * with the matching Serialize.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Evvirel.Clashes;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
	public partial class SMarker
	{
		
		public partial struct RClashItem
		{
			
			/// <summary>
			/// Exposes the Guid field GUID as bytes through SMarker.toBytes and SMarker.fromBytes,
			/// so the wire format carries field 1 as a length-delimited byte array while code works
			/// with a Guid; setting it replaces GUID.
			/// </summary>
			public byte[] guid
			{
				get
				{
					return SMarker.toBytes( this.GUID );
				}
				set
				{
					this.GUID = SMarker.fromBytes( value );
				}
			}
			/// <summary>
			/// Reads exactly length bytes from the current stream position into instance, which is
			/// passed by ref because RClashItem is a struct, so the caller's variable is updated
			/// and also returned. Fields absent from the input keep the values instance already
			/// had, and the two lists are created only if null, so decoding into a reused struct
			/// appends to its existing lists.
			/// </summary>
			public static SMarker.RClashItem DeserializeLength( Stream stream, int length, ref SMarker.RClashItem instance )
			{
				// The reader is used only for the fixed64 fields (wire type 1), whose 8
				// little-endian bytes BinaryReader.ReadUInt64 reads as a ulong.
				BinaryReader reader = new BinaryReader( stream );
				if ( instance.GridIntersectionsInProximity == null )
					instance.GridIntersectionsInProximity = new List<SGridPair>();
				if ( instance.Contacts == null )
					instance.Contacts = new List<Evvirel.Clashes.SCenter>();
				// End offset of this message; e.g. a call at position 100 with length 40 reads
				// until position 140.
				long max = stream.Position + length;
				while ( stream.Position < max )
				{
					// Keys for field numbers 1 to 15 fit in one byte, (field << 3) | wire type, so
					// these fields are matched on the raw byte without decoding a varint.
					int keyByte = stream.ReadByte();
					if ( keyByte == -1 )
						throw new EndOfStreamException();
					switch ( keyByte )
					{
						
						// 10 = field 1, wire type 2 (length-delimited): the guid bytes, turned
						// into GUID by the property setter.
						case 10:
						{
							instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes( stream);
							continue;
						}
						
						// 16 = field 2, varint: FoundAt carried as DateTime ticks, the same Ticks
						// value Serialize writes; a count outside DateTime's range makes the
						// constructor throw ArgumentOutOfRangeException.
						case 16:
						{
							instance.FoundAt = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64( stream ));
							continue;
						}
						
						// 26 = field 3, length-delimited UTF-8 string.
						case 26:
						{
							instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
							continue;
						}
						
						// 32 = field 4, varint; the cast back to long restores negative values
						// that Serialize wrote in unsigned two's-complement form.
						case 32:
						{
							instance.state = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64( stream );
							continue;
						}
						
						// 40 = field 5, varint, read back to long the same way as state.
						case 40:
						{
							instance.Number = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64( stream );
							continue;
						}
						
						// 50 = field 6, length-delimited string.
						case 50:
						{
							instance.ApprovedBy = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
							continue;
						}
						
						// 56 = field 7, varint ticks, decoded like FoundAt.
						case 56:
						{
							instance.ApprovedAt = new DateTime((long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64( stream ));
							continue;
						}
						
						// 65 = field 8, wire type 1 (fixed64): eight bytes read as a little-endian
						// ulong. Keys 73, 81, 89, 97 and 105 follow the same pattern for fields 9
						// to 13.
						case 65:
						{
							instance.sceneBindUniqueIdA = reader.ReadUInt64();
							continue;
						}
						
						case 73:
						{
							instance.firstObjectA_evvirel_id = reader.ReadUInt64();
							continue;
						}
						
						case 81:
						{
							instance.geometryA_evvirel_id = reader.ReadUInt64();
							continue;
						}
						
						case 89:
						{
							instance.sceneBindUniqueIdB = reader.ReadUInt64();
							continue;
						}
						
						case 97:
						{
							instance.firstObjectB_evvirel_id = reader.ReadUInt64();
							continue;
						}
						
						case 105:
						{
							instance.geometryB_evvirel_id = reader.ReadUInt64();
							continue;
						}
						
						// 114 = field 14, length-delimited: the field is passed by ref, so the
						// nested center message is decoded into it in place.
						case 114:
						{
							Evvirel.Clashes.SCenter.DeserializeLengthDelimited( stream, ref instance.center);
							continue;
						}
						
						// 122 = field 15, the last field whose key fits in a single byte.
						case 122:
						{
							instance.Level = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
							continue;
						}
						
						default:
						{
							// Any other first byte starts a multi-byte key (field 16 and up) or is
							// a known field with an unexpected wire type. ReadKey decodes the full
							// varint key from keyByte onward; e.g. bytes 130, 1 decode to field
							// 16, wire type 2.
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey( (byte)keyByte, stream);
							switch ( key.Field )
							{
								
								// Field number 0 is not valid in the wire format, so the stream is
								// treated as corrupt.
								case 0:
								{
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
								// Fields 16 to 24 are all length-delimited strings or messages, so
								// each case accepts a value only when the key's wire type is
								// LengthDelimited.
								case 16:
								{
									if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
										continue;
									instance.Room = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
									continue;
								}
								case 17:
								{
									if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
										continue;
									instance.Zone = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
									continue;
								}
								case 18:
								{
									if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
										continue;
									instance.Area = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
									continue;
								}
								case 19:
								{
									if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
										continue;
									instance.Space = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
									continue;
								}
								case 20:
								{
									if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
										continue;
									// An existing ClosestGrid is passed to the overload that
									// decodes into a given instance; a new one is allocated only
									// when none exists.
									if (instance.ClosestGrid == null)
										instance.ClosestGrid = SGrid.DeserializeLengthDelimited(stream);
									else
										SGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
									continue;
								}
								case 21:
								{
									if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
										continue;
									// Repeated field 21: each occurrence appends one grid pair in
									// stream order.
									instance.GridIntersectionsInProximity.Add(SGridPair.DeserializeLengthDelimited(stream));
									continue;
								}
								case 22:
								{
									if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
										continue;
									instance.SrcA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
									continue;
								}
								case 23:
								{
									if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
										continue;
									instance.SrcB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
									continue;
								}
								case 24:
								{
									if (key.WireType != global::SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
										continue;
									// Repeated field 24: each occurrence appends one contact in
									// stream order.
									instance.Contacts.Add(Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream));
									continue;
								}
							}
							
							// Fields this reader does not know are skipped according to the wire
							// type in their key, so the next key is read from the right offset.
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				// The position can only end beyond max if the last value crossed the boundary,
				// meaning the declared length and the content disagree.
				if (stream.Position != max)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Writes the fields in field-number order with no length prefix of its own; a caller
			/// nesting it adds one, as RClash.Serialize does. Null strings, a null guid and null
			/// lists are omitted, while the numeric, DateTime, identifier and center fields are
			/// always written, even when zero.
			/// </summary>
			public static void Serialize( Stream stream, SMarker.RClashItem instance )
			{
				BinaryWriter writer = new BinaryWriter( stream );
				// The guid property is read once, so SMarker.toBytes runs a single time for both
				// the null check and the write.
				byte[] guidBytes = instance.guid;
				if ( guidBytes != null )
				{
					stream.WriteByte( 10 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, guidBytes );
				}

				stream.WriteByte( 16 );
				// DateTime is written as its Ticks count; e.g. default(DateTime) writes 0 as a
				// single varint byte.
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64( stream, (ulong) instance.FoundAt.Ticks );
				if ( instance.Name != null )
				{
					stream.WriteByte( 26 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Name));
				}

				stream.WriteByte( 32 );
				// A negative long becomes a large ulong; e.g. -1 becomes 0xFFFFFFFFFFFFFFFF and
				// takes ten varint bytes, and the reader's cast back to long restores -1.
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64( stream, (ulong) instance.state );
				stream.WriteByte( 40 );
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64( stream, (ulong) instance.Number );
				if ( instance.ApprovedBy != null )
				{
					stream.WriteByte( 50 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.ApprovedBy));
				}

				stream.WriteByte( 56 );
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64( stream, (ulong) instance.ApprovedAt.Ticks );
				// The identifier fields use wire type 1, so each takes exactly 8 bytes whatever
				// its value; BinaryWriter writes a ulong in little-endian order, as fixed64
				// requires.
				stream.WriteByte( 65 );
				writer.Write( instance.sceneBindUniqueIdA );
				stream.WriteByte( 73 );
				writer.Write( instance.firstObjectA_evvirel_id );
				stream.WriteByte( 81 );
				writer.Write( instance.geometryA_evvirel_id );
				stream.WriteByte( 89 );
				writer.Write( instance.sceneBindUniqueIdB );
				stream.WriteByte( 97 );
				writer.Write( instance.firstObjectB_evvirel_id );
				stream.WriteByte( 105 );
				writer.Write( instance.geometryB_evvirel_id );
				// Field 14 is length-delimited, so the center message is serialized into a scratch
				// stream first to learn the length for its varint prefix.
				stream.WriteByte( 114 );
				using ( MemoryStream ms = new MemoryStream() )
				{
					Evvirel.Clashes.SCenter.Serialize(ms, instance.center);
					uint length = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					// GetBuffer returns the stream's internal array, which may be longer than the
					// data, so only the first length bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)length);
				}

				if ( instance.Level != null )
				{
					stream.WriteByte( 122 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Level));
				}

				if ( instance.Room != null )
				{
					// Fields 16 and up need a two-byte varint key. Field 16 with wire type 2 is
					// 16*8+2 = 130, written as 0x82 (the low 7 bits, 2, plus the continuation bit)
					// followed by 1. Each later field adds 8 to the first byte; e.g. field 17
					// gives 138, 1.
					stream.Write( new byte[]{130, 1}, 0, 2 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Room));
				}

				if ( instance.Zone != null )
				{
					stream.Write( new byte[]{138, 1}, 0, 2 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Zone));
				}

				if ( instance.Area != null )
				{
					stream.Write( new byte[]{146, 1}, 0, 2 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Area));
				}

				if ( instance.Space != null )
				{
					stream.Write( new byte[]{154, 1}, 0, 2 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Space));
				}

				SGrid closestGrid = instance.ClosestGrid;
				if ( closestGrid != null )
				{
					// 162, 1 is the key for field 20, wire type 2 (20*8+2 = 162); the grid is
					// length-prefixed like center.
					stream.Write( new byte[]{162, 1}, 0, 2 );
					using ( MemoryStream ms = new MemoryStream() )
					{
						SGrid.Serialize(ms, closestGrid);
						uint length = (uint)ms.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}

				}

				if ( instance.GridIntersectionsInProximity != null )
				{
					// Each element is written as its own field-21 entry with its own length
					// prefix, so an empty list writes nothing and reads back as an empty list
					// created by the reader.
					foreach ( SGridPair item in instance.GridIntersectionsInProximity )
					{
						stream.Write( new byte[]{170, 1}, 0, 2 );
						using ( MemoryStream ms = new MemoryStream() )
						{
							SGridPair.Serialize(ms, item);
							uint length = (uint)ms.Length;
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
						}

					}

				}

				if ( instance.SrcA != null )
				{
					stream.Write( new byte[]{178, 1}, 0, 2 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.SrcA));
				}

				if ( instance.SrcB != null )
				{
					stream.Write( new byte[]{186, 1}, 0, 2 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.SrcB));
				}

				if ( instance.Contacts != null )
				{
					foreach ( Evvirel.Clashes.SCenter item in instance.Contacts )
					{
						// 194, 1 is the key for field 24, wire type 2 (24*8+2 = 194).
						stream.Write( new byte[]{194, 1}, 0, 2 );
						using ( MemoryStream ms = new MemoryStream() )
						{
							Evvirel.Clashes.SCenter.Serialize(ms, item);
							uint length = (uint)ms.Length;
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
						}

					}

				}

			}

			/// <summary>
			/// Serializes into a fresh MemoryStream and returns exactly the written bytes via
			/// ToArray; the result carries no outer length prefix.
			/// </summary>
			public static byte[] SerializeToBytes( SMarker.RClashItem instance )
			{
				using ( var ms = new System.IO.MemoryStream() )
				{
					SMarker.RClashItem.Serialize( ms, instance );
					return ms.ToArray();
				}
				
			}
		}
		
		/// <summary>
		/// A clash record holding a list of RClashItem entries, carried in protobuf fields 1 to 10.
		/// Its three stream readers share one field table and differ only in how they find the end
		/// of the message.
		/// </summary>
		public class RClash
		{
			
			public string Name{ get; set; }
			public long state{ get; set; }
			public long Number{ get; set; }
			public string test{ get; set; }
			public int ColorSelectionA{ get; set; }
			public int ColorSelectionB{ get; set; }
			public int ColorResolvedIgnored{ get; set; }
			/// <summary>
			/// Filled from field 7, where each entry is one length-delimited RClashItem; readers
			/// create the list if null and append to it.
			/// </summary>
			public System.Collections.Generic.List<SMarker.RClashItem> items;
			public System.Guid GUID;
			public System.Guid testGUID;
			/// <summary>
			/// Converts GUID to and from bytes the same way as RClashItem.guid, for field 1.
			/// </summary>
			public byte[] guid
			{
				get
				{
					return SMarker.toBytes( this.GUID );
				}
				set
				{
					this.GUID = SMarker.fromBytes( value );
				}
			}
			/// <summary>
			/// The same conversion for testGUID, which is carried as field 6.
			/// </summary>
			public byte[] test_guid
			{
				get
				{
					return SMarker.toBytes( this.testGUID );
				}
				set
				{
					this.testGUID = SMarker.fromBytes( value );
				}
			}
			/// <summary>
			/// Reads one message that runs to the end of the stream into a new instance.
			/// </summary>
			public static SMarker.RClash Deserialize( Stream stream )
			{
				SMarker.RClash instance = new SMarker.RClash();
				Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Reads one message preceded by a varint length, the form Serialize uses for nested
			/// entries.
			/// </summary>
			public static SMarker.RClash DeserializeLengthDelimited( Stream stream )
			{
				SMarker.RClash instance = new SMarker.RClash();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// Reads one message whose byte length the caller already knows.
			/// </summary>
			public static SMarker.RClash DeserializeLength( Stream stream, int length )
			{
				SMarker.RClash instance = new SMarker.RClash();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Wraps the buffer in a MemoryStream, so the whole array is read as one message.
			/// </summary>
			public static SMarker.RClash Deserialize( byte[] buffer )
			{
				SMarker.RClash instance = new SMarker.RClash();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Decodes into an existing instance, so fields missing from buffer keep their current
			/// values and items are appended.
			/// </summary>
			public static SMarker.RClash Deserialize(byte[] buffer, SMarker.RClash instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads keys until ReadByte reports end of stream. Reaching the end between fields is
			/// the normal finish, so this overload suits a stream holding exactly one message, and
			/// it has no limit check.
			/// </summary>
			public static SMarker.RClash Deserialize(Stream stream, SMarker.RClash instance)
			{
				if (instance.items == null)
					instance.items = new List<SMarker.RClashItem>();
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						
						// Key bytes follow (field << 3) | wire type. 10, 18, 42, 50 and 58 are
						// fields 1, 2, 5, 6 and 7 with wire type 2; 24, 32, 64, 72 and 80 are
						// varint fields 3, 4, 8, 9 and 10.
						case 10:
						{
							instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						
						case 18:
						{
							instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						
						case 24:
						{
							instance.state = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 32:
						{
							instance.Number = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 42:
						{
							instance.test = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						
						case 50:
						{
							instance.test_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						
						case 58:
						{
							// Each field-7 entry carries its own length prefix, which the item
							// reader uses to stop at that item's end.
							instance.items.Add(SMarker.RClashItem.DeserializeLengthDelimited(stream));
							continue;
						}
						
						case 64:
						{
							// The cast keeps only the low 32 bits. A negative int, which Serialize
							// writes sign-extended (e.g. -1 as 0xFFFFFFFFFFFFFFFF), therefore
							// casts back to -1.
							instance.ColorSelectionA = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 72:
						{
							instance.ColorSelectionB = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 80:
						{
							instance.ColorResolvedIgnored = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						default:
						{
							// Keys not listed above, including multi-byte keys for fields 16 and
							// up, are decoded here and then skipped by their wire type.
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								
								case 0:
								{
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}

				return instance;
			}

			/// <summary>
			/// Reads a varint length prefix, then reads fields until the position reaches the
			/// position after the prefix plus that length; e.g. a prefix of 12 that ends at
			/// position 50 sets the limit to 62.
			/// </summary>
			public static SMarker.RClash DeserializeLengthDelimited(Stream stream, SMarker.RClash instance)
			{
				if (instance.items == null)
					instance.items = new List<SMarker.RClashItem>();
				long length = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				long limit = stream.Position + length;
				while (true)
				{
					// Checked before each key. Landing exactly on the limit ends the message,
					// while passing it means the last value ran beyond the declared length.
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}

					int keyByte = stream.ReadByte();
					// Unlike Deserialize(Stream, instance), running out of data inside the
					// declared length is an error here.
					if (keyByte == -1)
						throw new EndOfStreamException();
					switch (keyByte)
					{
						
						case 10:
						{
							instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						
						case 18:
						{
							instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						
						case 24:
						{
							instance.state = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 32:
						{
							instance.Number = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 42:
						{
							instance.test = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						}
						
						case 50:
						{
							instance.test_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						
						case 58:
						{
							instance.items.Add(SMarker.RClashItem.DeserializeLengthDelimited(stream));
							continue;
						}
						
						case 64:
						{
							instance.ColorSelectionA = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 72:
						{
							instance.ColorSelectionB = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 80:
						{
							instance.ColorResolvedIgnored = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						default:
						{
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								
								case 0:
								{
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}

				return instance;
			}

			/// <summary>
			/// Uses the same field table as the other readers but is bounded by the caller's length
			/// instead of a prefix. It loops while the position is below the limit, then checks
			/// that it landed exactly on the limit.
			/// </summary>
			public static SMarker.RClash DeserializeLength( Stream stream, int length, SMarker.RClash instance )
			{
				if ( instance.items == null )
					instance.items = new List<SMarker.RClashItem>();
				long limit = stream.Position + length;
				while ( stream.Position < limit )
				{
					int keyByte = stream.ReadByte();
					if ( keyByte == -1 )
						throw new EndOfStreamException();
					switch ( keyByte )
					{
						
						case 10:
						{
							instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes( stream);
							continue;
						}
						
						case 18:
						{
							instance.Name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
							continue;
						}
						
						case 24:
						{
							instance.state = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64( stream );
							continue;
						}
						
						case 32:
						{
							instance.Number = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64( stream );
							continue;
						}
						
						case 42:
						{
							instance.test = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString( stream );
							continue;
						}
						
						case 50:
						{
							instance.test_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes( stream);
							continue;
						}
						
						case 58:
						{
							instance.items.Add(SMarker.RClashItem.DeserializeLengthDelimited(stream));
							continue;
						}
						
						case 64:
						{
							instance.ColorSelectionA = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64( stream);
							continue;
						}
						
						case 72:
						{
							instance.ColorSelectionB = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64( stream);
							continue;
						}
						
						case 80:
						{
							instance.ColorResolvedIgnored = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64( stream);
							continue;
						}
						
						default:
						{
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey( (byte)keyByte, stream);
							switch ( key.Field )
							{
								
								case 0:
								{
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}
				if ( stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Writes fields 1 to 10 in order with no outer length prefix. guid, Name, test,
			/// test_guid and items are omitted when null, and the numeric fields are always
			/// written.
			/// </summary>
			public static void Serialize( Stream stream, SMarker.RClash instance )
			{
				// The guid property is read twice here, so SMarker.toBytes runs for both the check
				// and the write.
				if ( instance.guid != null )
				{
					stream.WriteByte( 10 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, instance.guid );
				}

				if ( instance.Name != null )
				{
					stream.WriteByte( 18 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Name));
				}

				stream.WriteByte( 24 );
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64( stream, (ulong) instance.state );
				stream.WriteByte( 32 );
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64( stream, (ulong) instance.Number );
				if ( instance.test != null )
				{
					stream.WriteByte( 42 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, global::System.Text.Encoding.UTF8.GetBytes(instance.test));
				}

				if ( instance.test_guid != null )
				{
					stream.WriteByte( 50 );
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes( stream, instance.test_guid );
				}

				// Each item becomes a separate field-7 entry, serialized into a scratch
				// MemoryStream first so its byte length can be written as the varint prefix ahead
				// of it.
				if ( instance.items != null )
				{
					foreach ( SMarker.RClashItem item in instance.items )
					{
						stream.WriteByte( 58 );
						using ( MemoryStream ms = new MemoryStream() )
						{
							SMarker.RClashItem.Serialize(ms, item);
							uint length = (uint)ms.Length;
							global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
						}

					}

				}

				stream.WriteByte( 64 );
				// Casting an int to ulong sign-extends, so a negative color such as -1 takes ten
				// varint bytes; the reader's truncation to 32 bits restores it.
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64( stream, (ulong) instance.ColorSelectionA );
				stream.WriteByte( 72 );
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64( stream, (ulong) instance.ColorSelectionB );
				stream.WriteByte( 80 );
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64( stream, (ulong) instance.ColorResolvedIgnored );
			}

			/// <summary>
			/// Returns exactly the written bytes with no outer prefix, in the form
			/// Deserialize(byte[]) reads.
			/// </summary>
			public static byte[] SerializeToBytes( SMarker.RClash instance )
			{
				using ( var ms = new System.IO.MemoryStream() )
				{
					SMarker.RClash.Serialize( ms, instance );
					return ms.ToArray();
				}
				
			}
		}
		
		public partial class RClashStorage
		{
			
			/// <summary>
			/// Here guid is a raw byte array; RClash's guid property instead converts to and from a
			/// Guid.
			/// </summary>
			public byte[] guid{ get; set; }
			public int iName{ get; set; }
			public long state{ get; set; }
			public long Number{ get; set; }
			public int itest{ get; set; }
			public byte[] test_guid{ get; set; }
			/// <summary>
			/// Filled from field 7, where each entry is one length-delimited ClashStorageItem
			/// appended in stream order.
			/// </summary>
			public System.Collections.Generic.List<SMarker.RClashStorage.ClashStorageItem> items;
			/// <summary>
			/// Filled from field 8, a repeated field; each length-delimited string is appended in
			/// stream order.
			/// </summary>
			public System.Collections.Generic.List<string> strings{ get; set; }

			/// <summary>
			/// Field 9. It is reset to CompressMethod.None at the start of Deserialize(Stream,
			/// instance), so a message without field 9 decodes as None even into a reused instance.
			/// </summary>
			public SMarker.RClashStorage.CompressMethod compress_method{ get; set; }
			/// <summary>
			/// Field 10, length-delimited bytes that the reader below stores as read, without
			/// decoding them.
			/// </summary>
			public byte[] compressed{ get; set; }
			public int ColorSelectionA{ get; set; }
			public int ColorSelectionB{ get; set; }
			public int ColorResolvedIgnored{ get; set; }
			/// <summary>
			/// Reads one message that runs to the end of the stream into a new instance.
			/// </summary>
			public static SMarker.RClashStorage Deserialize( Stream stream )
			{
				SMarker.RClashStorage instance = new SMarker.RClashStorage();
				Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Creates an instance and decodes a varint-length-prefixed message into it.
			/// </summary>
			public static SMarker.RClashStorage DeserializeLengthDelimited( Stream stream )
			{
				SMarker.RClashStorage instance = new SMarker.RClashStorage();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			/// <summary>
			/// Creates an instance and decodes a message of caller-given length into it.
			/// </summary>
			public static SMarker.RClashStorage DeserializeLength( Stream stream, int length )
			{
				SMarker.RClashStorage instance = new SMarker.RClashStorage();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			/// <summary>
			/// Wraps the buffer in a MemoryStream, so the whole array is read as one message.
			/// </summary>
			public static SMarker.RClashStorage Deserialize( byte[] buffer )
			{
				SMarker.RClashStorage instance = new SMarker.RClashStorage();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Decodes into an existing instance, so absent fields keep their values, except
			/// compress_method, which is reset.
			/// </summary>
			public static SMarker.RClashStorage Deserialize(byte[] buffer, SMarker.RClashStorage instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads keys until the end of the stream, like RClash.Deserialize(Stream, instance),
			/// but over 13 fields: 1 guid, 2 iName, 3 state, 4 Number, 5 itest, 6 test_guid, 7
			/// items, 8 strings, 9 compress_method, 10 compressed, and 11 to 13 the three color
			/// values.
			/// </summary>
			public static SMarker.RClashStorage Deserialize(Stream stream, SMarker.RClashStorage instance)
			{
				if (instance.items == null)
					instance.items = new List<SMarker.RClashStorage.ClashStorageItem>();
				if (instance.strings == null)
					instance.strings = new List<string>();
				// Reset before reading, so a value left from an earlier decode into the same
				// instance does not carry over when field 9 is absent.
				instance.compress_method = SMarker.RClashStorage.CompressMethod.None;
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						
						case 10:
						{
							instance.guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						
						case 16:
						{
							// 16 = field 2, varint, truncated to 32 bits like the other int
							// fields.
							instance.iName = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 24:
						{
							instance.state = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 32:
						{
							instance.Number = (long) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 40:
						{
							instance.itest = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 50:
						{
							instance.test_guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						
						case 58:
						{
							instance.items.Add(SMarker.RClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
							continue;
						}
						
						case 66:
						{
							// 66 = field 8, wire type 2; each occurrence adds one string.
							instance.strings.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
							continue;
						}
						
						case 72:
						{
							// The varint is cast through int to the enum; C# keeps a number with
							// no named member unchanged.
							instance.compress_method = (SMarker.RClashStorage.CompressMethod) (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 82:
						{
							instance.compressed = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
							continue;
						}
						
						case 88:
						{
							// 88, 96 and 104 are varint fields 11, 12 and 13, so the colors use
							// different field numbers here than in RClash, where they are 8 to 10.
							instance.ColorSelectionA = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 96:
						{
							instance.ColorSelectionB = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						case 104:
						{
							instance.ColorResolvedIgnored = (int) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						}
						
						default:
						{
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								
								case 0:
								{
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							
							// Unknown fields are skipped by wire type, so the next key is read
							// from the right offset.
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
					}
				}

				return instance;
			}
		}
	}
}
