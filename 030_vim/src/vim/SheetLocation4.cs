/*
 * Converts a location record, made of a file name, an ItemLocation list, an optional SSheet4, a
 * page number, OCR text and a rotation, to and from protocol buffers bytes with the SilentOrbit
 * ProtocolParser helpers. Serialize writes each field as a key byte plus its value, buffering
 * nested messages to learn their length first. The Deserialize variants read the same keys back
 * and differ only in where they stop: end of stream, a length prefix read from the stream, or a
 * caller-given length. IsLocalEquals compares two records field by field and judges the sheet by
 * its serialized bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace vim
{
	public class SheetLocation4
	{
		/// <summary>
		/// Only the items list counts, through ItemLocation.FilesSize.
		/// </summary>
		public long FilesSize { get { return ItemLocation.FilesSize(items); } }

		/// <summary>
		/// Two nulls are equal and one null is not; items must have equal counts and match pairwise
		/// in order, so reordered items compare unequal.
		/// </summary>
		public static bool IsLocalEquals(SheetLocation4 items0, SheetLocation4 items1)
		{
			if (items0 == null && items1 != null) return false;
			else if (items0 != null && items1 == null) return false;
			else if (items0 == null && items1 == null) return true;
			else if (items0.items == null && items1.items != null) return false;
			else if (items0.items != null && items1.items == null) return false;
			else if (items0.items == null && items1.items == null) return true;
			else if ((items0.items.Count == items1.items.Count) == false) return false;
			else
			{
				var count = items0.items.Count;
				for (int i = 0; i < count; ++i)
					if (ItemLocation.IsLocalEquals(items0.items[i], items1.items[i]) == false) return false;

				// Case-insensitive under invariant culture, so "A.PDF" equals "a.pdf"; page_ocr
				// below is compared ordinally and case-sensitively.
				if (string.Equals(items0.file_name, items1.file_name, StringComparison.InvariantCultureIgnoreCase) == false) return false;
				else if ((items0.page_num == items1.page_num) == false) return false;
				else if (string.Equals(items0.page_ocr, items1.page_ocr) == false) return false;
				else if ((items0.rotation == items1.rotation) == false) return false;
				else
				{
					// Sheets are compared as serialized bytes, so equality rests on
					// SSheet4.Serialize giving identical bytes for equal sheets.
					byte[] data0 = null, data1 = null;
					if (items0.sheet != null) data0 = SSheet4.SerializeToBytes(items0.sheet); 
					if (items1.sheet != null) data1 = SSheet4.SerializeToBytes(items1.sheet); 
					return ralveto.Utils.IsEquals(data0, data1);
				}
			}
		}

		public string file_name { get; set; }
		public List<ItemLocation> items { get; set; }
		public SSheet4 sheet { get; set; }
		public int page_num { get; set; }
		public string page_ocr { get; set; }
		public int rotation { get; set; }
		
		public static SheetLocation4 Deserialize(System.IO.Stream stream){ SheetLocation4 instance = new SheetLocation4(); Deserialize(stream, instance); return instance; }
		public static SheetLocation4 DeserializeLengthDelimited(System.IO.Stream stream){ SheetLocation4 instance = new SheetLocation4(); DeserializeLengthDelimited(stream, instance); return instance;}
		public static SheetLocation4 DeserializeLength(System.IO.Stream stream, int length){ SheetLocation4 instance = new SheetLocation4(); DeserializeLength(stream, length, instance); return instance;}
		public static SheetLocation4 Deserialize(byte[] buffer){ SheetLocation4 instance = new SheetLocation4(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance;}
		public static SheetLocation4 Deserialize(byte[] buffer, SheetLocation4 instance){using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance;}
		/// <summary>
		/// Reads until end of stream, so the stream must hold exactly this record; given an
		/// existing instance it merges, appending items and merging the sheet while overwriting
		/// scalars.
		/// </summary>
		public static SheetLocation4 Deserialize(System.IO.Stream stream, SheetLocation4 instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			while (true)
			{
				// A key byte is (field << 3) | wire type; fields 1 to 15 fit in one byte, so the
				// cases match raw bytes, e.g. 18 = field 2, wire type 2.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Field 2 repeats: each occurrence appends one item.
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					// A repeated field 3 merges into the sheet already read instead of replacing
					// it.
					case 26:
						if (instance.sheet == null)
							instance.sheet = SSheet4.DeserializeLengthDelimited(stream);
						else
							SSheet4.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					// The cast keeps the low 32 bits, restoring negatives that Serialize wrote
					// sign-extended: -1 goes out as 0xFFFFFFFFFFFFFFFF and reads back as -1.
					case 32:
						instance.page_num = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.page_ocr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.rotation = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Unknown or multi-byte keys: ReadKey completes the key from this byte,
						// field 0 is rejected as corrupt, and SkipKey discards the value by its
						// wire type.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		/// <summary>
		/// Parses only the number of bytes given by a leading varint, the form this record takes
		/// when nested; needs a stream whose Position is readable.
		/// </summary>
		public static SheetLocation4 DeserializeLengthDelimited(System.IO.Stream stream, SheetLocation4 instance)
		{
			if(instance.items == null)
				instance.items = new List<ItemLocation>();
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			// The relative length becomes an absolute end: a prefix of 5 finishing at position 11
			// gives limit 16.
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Unlike the top-level Deserialize, data ending before the limit is an error.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						if (instance.sheet == null)
							instance.sheet = SSheet4.DeserializeLengthDelimited(stream);
						else
							SSheet4.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					case 32:
						instance.page_num = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.page_ocr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.rotation = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			
			// A value that ran across the boundary leaves Position past limit and is reported
			// here.
			if(stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static SheetLocation4 DeserializeLength(System.IO.Stream stream, int length, SheetLocation4 instance)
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
						instance.file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						if (instance.sheet == null)
							instance.sheet = SSheet4.DeserializeLengthDelimited(stream);
						else
							SSheet4.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					case 32:
						instance.page_num = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.page_ocr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.rotation = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			
			if(stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Fields go out in field-number order; null strings and a null sheet are left out, but
		/// page_num and rotation are always written, even when zero.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SheetLocation4 instance)
		{
			if (instance.file_name != null)
			{
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.file_name));
			}
			if (instance.items != null)
			    foreach (var itemmessage in instance.items)
			    {
			        stream.WriteByte(18);
			        // The body goes to a temporary buffer first because its length prefix must be
			        // written before it.
			        using (var ms = new System.IO.MemoryStream())
			        {
			            ItemLocation.Serialize(ms, itemmessage);
			            uint msgLength = (uint)ms.Length;
			            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msgLength);
			            // GetBuffer exposes the internal array, which may be longer than the
			            // content, so only msgLength bytes are copied.
			            stream.Write(ms.GetBuffer(), 0, (int)msgLength);
			        }
			    }
			if (instance.sheet != null)
			{
				stream.WriteByte(26);
				using (var ms = new System.IO.MemoryStream())
				{
					SSheet4.Serialize(ms, instance.sheet);
					uint msgLength = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msgLength);
					stream.Write(ms.GetBuffer(), 0, (int)msgLength);
				}
			}
			stream.WriteByte(32);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.page_num);
			if (instance.page_ocr != null)
			{
				stream.WriteByte(42);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.page_ocr));
			}
			stream.WriteByte(48);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.rotation);
		}
		/// <summary>
		/// Returns a copy trimmed to the written length.
		/// </summary>
		public static byte[] SerializeToBytes(SheetLocation4 instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
