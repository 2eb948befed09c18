/*
 * Reads and writes three location records in the Protocol Buffers wire format using the
 * SilentOrbit ProtocolParser helpers, and compares them field by field. Each class follows the
 * same pattern. The parameterless Deserialize overloads create an instance and pass it to one of
 * three core readers. These readers differ only in where the message ends: at end of stream, after
 * a varint length prefix, or after a length the caller gives. Serialize writes each field as a
 * one-byte key followed by its value. Each nested ItemLocation or SSheet is buffered in a
 * MemoryStream first, so its length can be written before its bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Holds a list of ItemLocation entries, an optional SSheet, a page number, a rotation and an
	/// fts flag. On the wire, items are field 1, sheet is field 3, page_num is 4, rotation is 5 and
	/// fts is 6. Field 2 has no case and is skipped like any unknown field.
	/// </summary>
	public class SheetLocation
	{
		/// <summary>
		/// Delegates entirely to ItemLocation.FilesSize over the items list; no other field of this
		/// class contributes.
		/// </summary>
		public long FilesSize { get => ItemLocation.FilesSize(items); }

		/// <summary>
		/// Compares only the item lists, pairwise through ItemLocation.IsFilesEquals. Null checks
		/// run in order: two null objects are equal and one null is not, then the same rule applies
		/// to the lists, and finally a count mismatch returns false before any element is examined.
		/// </summary>
		public static bool IsFilesEquals(SheetLocation items0, SheetLocation items1)
		{
			if(items0 == null && items1 != null) return false;
			else if(items0 != null && items1 == null) return false;
			else if(items0 == null && items1 == null) return true;
			else if(items0.items == null && items1.items != null) return false;
			else if(items0.items != null && items1.items == null) return false;
			else if(items0.items == null && items1.items == null) return true;
			else if(!(items0.items.Count == items1.items.Count)) return false;
			else
			{
				var item_items0 = items0.items.Count;
				// Items are matched by index, so the same items in a different order compare
				// unequal.
				for(int i1=0; i1 < item_items0; i1++)
					if(!ItemLocation.IsFilesEquals(items0.items[i1], items1.items[i1]))
						return false;
				return true;
			}
		}

		/// <summary>
		/// Stricter than IsFilesEquals. Items are compared with ItemLocation.IsLocalEquals, then
		/// page_num and rotation, and finally the sheets by their serialized bytes.
		/// </summary>
		public static bool IsLocalEquals(SheetLocation items0, SheetLocation items1)
		{
			if(items0 == null && items1 != null) return false;
			else if(items0 != null && items1 == null) return false;
			else if(items0 == null && items1 == null) return true;
			else if(items0.items == null && items1.items != null) return false;
			else if(items0.items != null && items1.items == null) return false;
			else if(items0.items == null && items1.items == null) return true;
			else if(!(items0.items.Count == items1.items.Count)) return false;
			else
			{
				var item_items0 = items0.items.Count;
				for(int i1=0; i1 < item_items0; i1++)
					if(!ItemLocation.IsLocalEquals(items0.items[i1], items1.items[i1]))
						return false;
				// Reached only after every item has matched; these integer checks are cheaper than
				// serializing the sheets below.
				if(!(items0.page_num == items1.page_num)) return false;
				if(!(items0.rotation == items1.rotation)) return false;
				// Each sheet is serialized only when present, and the two arrays, either of which
				// may be null, are handed to ralveto.Utils.IsEquals.
				byte[] itemss0 = null; 
				if(items0.sheet != null) itemss0 = SSheet.SerializeToBytes(items0.sheet);
				byte[] itemss1 = null; 
				if(items1.sheet != null) itemss1 = SSheet.SerializeToBytes(items1.sheet);
				return ralveto.Utils.IsEquals(itemss0, itemss1);
			}
		}

		/// <summary>
		/// Field 1, repeated. The readers create an empty list when this is null and then append to
		/// it, so reading into a reused instance adds items rather than replacing them.
		/// </summary>
		public List<ItemLocation> items { get; set; }
		/// <summary>
		/// Field 3. When it is already set, a later occurrence in the stream is merged into the
		/// existing object instead of replacing it.
		/// </summary>
		public SSheet sheet { get; set; }
		/// <summary>
		/// Field 4, written as a varint on every Serialize call, even when zero.
		/// </summary>
		public int page_num { get; set; }
		/// <summary>
		/// Field 5, a varint written on every Serialize call.
		/// </summary>
		public int rotation { get; set; }
		/// <summary>
		/// Field 6, written as a protobuf bool on every Serialize call.
		/// </summary>
		public bool fts { get; set; }

		/// <summary>
		/// Reads until the stream ends, so the stream must contain nothing after this message.
		/// </summary>
		public static SheetLocation Deserialize(Stream stream)
		{
			var instance = new SheetLocation();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Expects a varint byte count in front of the message, which is the framing Serialize uses
		/// for nested fields.
		/// </summary>
		public static SheetLocation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SheetLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads exactly length bytes starting at the current stream position.
		/// </summary>
		public static SheetLocation DeserializeLength(Stream stream, int length)
		{
			var instance = new SheetLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static SheetLocation Deserialize(byte[] buffer)
		{
			var instance = new SheetLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills a caller-supplied instance: scalar fields are overwritten, while existing items
		/// are kept and new ones appended.
		/// </summary>
		public static SheetLocation Deserialize(byte[] buffer, SheetLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
				
		/// <summary>
		/// Core reader for an unframed message. Each key byte is the field number shifted left
		/// three bits plus the wire type. So 10 is field 1 length-delimited, 26 is field 3
		/// length-delimited, and 32, 40 and 48 are fields 4, 5 and 6 as varints.
		/// </summary>
		public static SheetLocation Deserialize(Stream stream, SheetLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				// In an unframed message, end of stream is the normal finish, so the loop breaks
				// here instead of throwing.
				if (keyByte == -1)
				{
					break;
				}
				
				switch (keyByte)
				{
					case 10:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						if (instance.sheet == null)
							instance.sheet = SSheet.DeserializeLengthDelimited(stream);
						else
							SSheet.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					case 32:
						// The varint is read as 64 bits and cast down. A negative page number
						// survives the round trip: -1 is written as 0xFFFFFFFFFFFFFFFF, and the
						// cast back in an unchecked context gives -1.
						instance.page_num = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.fts = ProtocolParser.ReadBool(stream);
						continue;
					default:
						// Any other byte, including the first byte of a multi-byte key for field
						// numbers above 15, is decoded as a full key and its value skipped, so
						// unknown fields are tolerated.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								// Field number 0 is invalid in protobuf and shows the reader is
								// out of step with the data.
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}
	
		/// <summary>
		/// Uses the same field handling as Deserialize, but bounded: the varint prefix gives the
		/// message size, and the loop stops when Position reaches start plus size. The stream must
		/// support Position.
		/// </summary>
		public static SheetLocation DeserializeLengthDelimited(Stream stream, SheetLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			long limit = ProtocolParser.ReadUInt32(stream);
			// For example, a prefix of 12 read when the payload starts at position 100 gives a
			// limit of 112.
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Inside a framed message the data must not end before the limit, so end of stream
				// is an error here.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						if (instance.sheet == null)
							instance.sheet = SSheet.DeserializeLengthDelimited(stream);
						else
							SSheet.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					case 32:
						instance.page_num = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.fts = ProtocolParser.ReadBool(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			// If a value ran across the boundary, Position ends up beyond limit and the message is
			// rejected.
			if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Same as DeserializeLengthDelimited, except the size comes from the caller instead of a
		/// prefix in the stream.
		/// </summary>
		public static SheetLocation DeserializeLength(Stream stream, int length, SheetLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			// For example, with Position 40 and length 8, reading continues until Position reaches
			// 48.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
					
				switch (keyByte)
				{
					case 10:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						if (instance.sheet == null)
							instance.sheet = SSheet.DeserializeLengthDelimited(stream);
						else
							SSheet.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					case 32:
						instance.page_num = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.rotation = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.fts = ProtocolParser.ReadBool(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Writes items, then sheet, then the three scalar fields. A null items list or sheet is
		/// omitted entirely, while page_num, rotation and fts are written every time, even as zero
		/// or false.
		/// </summary>
		public static void Serialize(Stream stream, SheetLocation instance)
		{
			if(instance.items != null)
			{
				foreach(var item_instance1 in instance.items)
				{
					stream.WriteByte(10);
					// Each item is encoded into its own MemoryStream first, because its length
					// prefix must come before its bytes and is only known after encoding.
					using (var item_memoryStream1 = new MemoryStream())
					{
						ItemLocation.Serialize(item_memoryStream1, item_instance1);
						uint item_length1 = (uint) item_memoryStream1.Length;
						ProtocolParser.WriteUInt32(stream, item_length1);
						// GetBuffer returns the internal array, which can be longer than the data,
						// so only item_length1 bytes are copied.
						stream.Write(item_memoryStream1.GetBuffer(), 0, (int)item_length1);
					}
				}
			}
			if(instance.sheet != null)
			{
				var instance_sheet = instance.sheet;
				// Key 26 marks field 3 as length-delimited; the sheet is framed the same way as
				// each item.
				stream.WriteByte(26);
				using (var item_memoryStream1 = new MemoryStream())
				{
					SSheet.Serialize(item_memoryStream1, instance_sheet);
					uint item_length1 = (uint) item_memoryStream1.Length;
					ProtocolParser.WriteUInt32(stream, item_length1);
					stream.Write(item_memoryStream1.GetBuffer(), 0, (int)item_length1);
				}
			}
			// Casting a negative int to ulong sign-extends it, so such a value takes ten varint
			// bytes.
			stream.WriteByte(32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.page_num);
			stream.WriteByte(40);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.rotation);
			stream.WriteByte(48);
				ProtocolParser.WriteBool(stream, instance.fts);
		}
	
		/// <summary>
		/// ToArray copies only the bytes written, not the whole internal buffer.
		/// </summary>
		public static byte[] SerializeToBytes(SheetLocation instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Pairs a folder name (field 1, a UTF-8 string) with a list of ItemLocation entries (field 2).
	/// </summary>
	public class CadPartLocation
	{
		public long FilesSize => ItemLocation.FilesSize(items);

		/// <summary>
		/// Builds a placeholder with count default-constructed items; count 3 gives three empty
		/// ItemLocation entries under folder. A count of 0 gives an empty list, and a negative
		/// count makes the List constructor throw.
		/// </summary>
		public static CadPartLocation CreateEmpty(string folder, int count)
		{
			var r = new CadPartLocation();
			r.folder = folder;
			r.items = new List<ItemLocation>(count);
			for (int i=0; i<count;i++)
			{
				r.items.Add(new ItemLocation());
			} 
			return r;
		}

		/// <summary>
		/// Compares folder first with string.Equals, which is ordinal and treats two nulls as
		/// equal. It then compares the item lists by count and then element by element with
		/// ItemLocation.IsLocalEquals.
		/// </summary>
		public static bool IsLocalEquals(CadPartLocation items0, CadPartLocation items1)
		{
			if(items0 == null && items1 != null) return false;
			else if(items0 != null && items1 == null) return false;
			else if(items0 == null && items1 == null) return true;
			else if(!string.Equals(items0.folder, items1.folder)) return false;
			else if(items0.items == null && items1.items != null) return false;
			else if(items0.items != null && items1.items == null) return false;
			else if(items0.items == null && items1.items == null) return true;
			else if(!(items0.items.Count == items1.items.Count)) return false;
			else
			{
				var item_items0 = items0.items.Count;
				for(int i1=0; i1 < item_items0; i1++)
					if(!ItemLocation.IsLocalEquals(items0.items[i1], items1.items[i1]))
						return false;
				return true;
			}
		}

		/// <summary>
		/// Field 1. It is omitted from the output when null, and reads back as null when absent.
		/// </summary>
		public string folder { get; set; }
		/// <summary>
		/// Field 2, repeated. Readers create the list when it is null and append to it.
		/// </summary>
		public List<ItemLocation> items { get; set; }

		public static CadPartLocation Deserialize(Stream stream)
		{
			var instance = new CadPartLocation();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static CadPartLocation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new CadPartLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static CadPartLocation DeserializeLength(Stream stream, int length)
		{
			var instance = new CadPartLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static CadPartLocation Deserialize(byte[] buffer)
		{
			var instance = new CadPartLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static CadPartLocation Deserialize(byte[] buffer, CadPartLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
				
		/// <summary>
		/// Key 10 reads field 1 as a length-prefixed string and key 18 reads field 2 as a nested
		/// item. A repeated folder key overwrites the earlier value.
		/// </summary>
		public static CadPartLocation Deserialize(Stream stream, CadPartLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				
				switch (keyByte)
				{
					case 10:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}
	
		/// <summary>
		/// Bounded by the varint length prefix, with the same end-of-stream and overrun checks as
		/// the framed SheetLocation reader.
		/// </summary>
		public static CadPartLocation DeserializeLengthDelimited(Stream stream, CadPartLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Bounded by the caller's length instead of a prefix; otherwise identical to the framed
		/// reader above.
		/// </summary>
		public static CadPartLocation DeserializeLength(Stream stream, int length, CadPartLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
					
				switch (keyByte)
				{
					case 10:
						instance.folder = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// With no folder and no items the output is zero bytes, which reads back as a null folder
		/// and an empty items list.
		/// </summary>
		public static void Serialize(Stream stream, CadPartLocation instance)
		{
			if(instance.folder != null)
			{
				stream.WriteByte(10);
				// WriteBytes adds the length prefix, so the folder is stored as its UTF-8 byte
				// count followed by those bytes.
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.folder));
			}
			if(instance.items != null)
			{
				foreach(var item_instance1 in instance.items)
				{
					stream.WriteByte(18);
					using (var item_memoryStream1 = new MemoryStream())
					{
						ItemLocation.Serialize(item_memoryStream1, item_instance1);
						uint item_length1 = (uint) item_memoryStream1.Length;
						ProtocolParser.WriteUInt32(stream, item_length1);
						stream.Write(item_memoryStream1.GetBuffer(), 0, (int)item_length1);
					}
				}
			}
		}
	
		public static byte[] SerializeToBytes(CadPartLocation instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Files that can be used to define a way to view a sheet.
	/// </summary>
	public class ViewPointLocation
	{
		
  		/// <summary>
  		/// Values the format field is expected to carry. Format itself is stored as a plain int, so
  		/// values outside this enum are read and written unchanged.
  		/// </summary>
  		public enum Format : int
		{
			UNKNOWN = 0,
			
			V5 = 1,
		}
  
		public long FilesSize { get => ItemLocation.FilesSize(items); }

		/// <summary>
		/// Compares the item lists pairwise with ItemLocation.IsLocalEquals, then the storage bytes
		/// through ralveto.Utils.IsEquals; storage is the only non-list field compared.
		/// </summary>
		public static bool IsLocalEquals(ViewPointLocation items0, ViewPointLocation items1)
		{
			if(items0 == null && items1 != null) return false;
			else if(items0 != null && items1 == null) return false;
			else if(items0 == null && items1 == null) return true;
			else if(items0.items == null && items1.items != null) return false;
			else if(items0.items != null && items1.items == null) return false;
			else if(items0.items == null && items1.items == null) return true;
			else if(!(items0.items.Count == items1.items.Count)) return false;
			else
			{
				var item_items0 = items0.items.Count;
				for(int i1=0; i1 < item_items0; i1++)
					if(!ItemLocation.IsLocalEquals(items0.items[i1], items1.items[i1]))
						return false;
				return ralveto.Utils.IsEquals(items0.storage, items1.storage);
			}
		}

		/// <summary>
		/// Field 1, a varint written on every Serialize call, so an UNKNOWN value of 0 still
		/// produces the two bytes 08 00.
		/// </summary>
		public int format { get; set; }
		/// <summary>
		/// Field 2, repeated. Readers append to it and create it when it is null.
		/// </summary>
		public List<ItemLocation> items { get; set; }
		/// <summary>
		/// Field 3, raw bytes. Null and empty differ on the wire: null writes nothing, while an
		/// empty array writes key 26 followed by a zero length.
		/// </summary>
		public byte[] storage { get; set; }

		public static ViewPointLocation Deserialize(Stream stream)
		{
			var instance = new ViewPointLocation();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static ViewPointLocation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new ViewPointLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static ViewPointLocation DeserializeLength(Stream stream, int length)
		{
			var instance = new ViewPointLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static ViewPointLocation Deserialize(byte[] buffer)
		{
			var instance = new ViewPointLocation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ViewPointLocation Deserialize(byte[] buffer, ViewPointLocation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
				
		/// <summary>
		/// Key 8 is field 1 as a varint, 18 is field 2 as a nested item, and 26 is field 3 as
		/// length-prefixed bytes. Unknown keys are skipped.
		/// </summary>
		public static ViewPointLocation Deserialize(Stream stream, ViewPointLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				
				switch (keyByte)
				{
					case 8:
						instance.format = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						instance.storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}

			return instance;
		}
	
		/// <summary>
		/// Bounded by the varint length prefix. The stream ending early, or a value running past
		/// the limit, raises an exception.
		/// </summary>
		public static ViewPointLocation DeserializeLengthDelimited(Stream stream, ViewPointLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.format = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						instance.storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Bounded by the caller's length; otherwise identical to the framed reader above.
		/// </summary>
		public static ViewPointLocation DeserializeLength(Stream stream, int length, ViewPointLocation instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
					
				switch (keyByte)
				{
					case 8:
						instance.format = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						instance.storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							default:
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if (stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Writes fields in number order: format, then items, then storage. The readers accept any
		/// order.
		/// </summary>
		public static void Serialize(Stream stream, ViewPointLocation instance)
		{
			stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			if(instance.items != null)
			{
				foreach(var item_instance1 in instance.items)
				{
					stream.WriteByte(18);
					using (var item_memoryStream1 = new MemoryStream())
					{
						// The item is buffered first so its length can be written in front of it,
						// and only that many bytes are copied from GetBuffer.
						ItemLocation.Serialize(item_memoryStream1, item_instance1);
						uint item_length1 = (uint) item_memoryStream1.Length;
						ProtocolParser.WriteUInt32(stream, item_length1);
						stream.Write(item_memoryStream1.GetBuffer(), 0, (int)item_length1);
					}
				}
			}
			if(instance.storage != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteBytes(stream, instance.storage);
			}
		}
	
		/// <summary>
		/// Returns a right-sized copy of the encoded message.
		/// </summary>
		public static byte[] SerializeToBytes(ViewPointLocation instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
