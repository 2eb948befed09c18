/*
 * Reads and writes clash records in the protocol buffers wire format, using SilentOrbit's
 * ProtocolParser for varints, strings and keys. ClashItem is a struct. Clash holds ClashItem
 * messages as a repeated field, and ClashStorage has a reader here. ClashItem and Clash each have
 * three readers that share one field-by-field loop and differ only in where they stop: at the end
 * of the stream, after a varint length read first, or after a length the caller passes. Readers
 * fill the instance they are given, so fields missing from the data keep their earlier values and
 * lists grow instead of being replaced. Writers emit fields in ascending field number, measuring
 * each nested message in a MemoryStream before writing its length and bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim {
public partial class SMarker {
	public partial struct ClashItem
	{
		/// <summary>
		/// Reads keys until ReadByte reports the end of the stream, so the message must take up the
		/// rest of the stream. The struct is filled through ref and a copy of it is returned.
		/// </summary>
		public static ClashItem Deserialize(Stream stream, ref ClashItem instance)
		{
			BinaryReader reader = new BinaryReader(stream);
			while (true)
			{
				// A key byte is (field number << 3) | wire type. So 10 is field 1
				// length-delimited, 21 is field 2 fixed32, 56 is field 7 varint and 122 is field
				// 15 length-delimited; each known field below 16 is matched by its single key
				// byte.
				int tag = stream.ReadByte();
				if (tag == -1)
				break;
				
				switch(tag)
				{
					case 10:
						// center is updated in place through ref instead of being replaced by a
						// new value.
						Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
					continue;
					case 21:
						// Fixed32 float: BinaryReader.ReadSingle takes four little-endian bytes,
						// the same layout BinaryWriter uses in Serialize.
						instance.distance = reader.ReadSingle();
					continue;
					case 26:
						instance.src0 = ProtocolParser.ReadString(stream);
					continue;
					case 34:
						instance.src1 = ProtocolParser.ReadString(stream);
					continue;
					case 42:
						instance.category0 = ProtocolParser.ReadString(stream);
					continue;
					case 50:
						instance.category1 = ProtocolParser.ReadString(stream);
					continue;
					case 56:
						// Varints are read as 64 bits and cast down unchecked, so a negative int
						// that was written sign-extended comes back intact: -1 goes out as
						// 0xFFFFFFFFFFFFFFFF and the cast gives -1 again.
						instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 64:
						instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 74:
						instance.level = ProtocolParser.ReadString(stream);
					continue;
					case 82:
						instance.grid1 = ProtocolParser.ReadString(stream);
					continue;
					case 90:
						instance.grid2 = ProtocolParser.ReadString(stream);
					continue;
					case 98:
						instance.authoring_tool_id0 = ProtocolParser.ReadString(stream);
					continue;
					case 106:
						instance.authoring_tool_id1 = ProtocolParser.ReadString(stream);
					continue;
					case 122:
						instance.name = ProtocolParser.ReadString(stream);
					continue;
					default:
						// Fields 16 and up need a key of two or more bytes, so the first byte is
						// handed to ReadKey to finish the varint. Bytes 128,1 decode to 128, which
						// is field 16 varint, and bytes 138,1 decode to 138, which is field 17
						// length-delimited.
						Key key = ProtocolParser.ReadKey((byte)tag, stream);
						switch (key.Field)
						{
							
						case 0:
							// Field number 0 is not valid on the wire, so a key that decodes to it
							// stops reading with an IOException instead of being skipped.
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
						case 16:
							if(key.WireType != Wire.Varint)
							break;
							instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
						continue;
						case 17:
							if(key.WireType != Wire.LengthDelimited)
							break;
							instance.guid = ProtocolParser.ReadString(stream);
						continue;
						default:
							// Any other field is passed over according to its wire type and leaves
							// the instance unchanged.
							ProtocolParser.SkipKey(stream, key);
						break;
					}
					
					continue;
				}
			}
			
			return instance;
		}

		/// <summary>
		/// Reads a varint length first and stops exactly that many bytes later, which needs a
		/// stream that supports Position. Example: a prefix of 40 that leaves Position at 100 sets
		/// the limit to 140.
		/// </summary>
		public static ClashItem DeserializeLengthDelimited(Stream stream, ref ClashItem instance)
		{
			BinaryReader reader = new BinaryReader(stream);
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position < limit)
				{
					
					// Running out of data before the limit is an error here, unlike Deserialize,
					// where the end of the stream is the normal end.
					int tag = stream.ReadByte();
					if (tag == -1)
					throw new EndOfStreamException();
					
					switch(tag)
					{
						case 10:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
						continue;
						case 21:
							instance.distance = reader.ReadSingle();
						continue;
						case 26:
							instance.src0 = ProtocolParser.ReadString(stream);
						continue;
						case 34:
							instance.src1 = ProtocolParser.ReadString(stream);
						continue;
						case 42:
							instance.category0 = ProtocolParser.ReadString(stream);
						continue;
						case 50:
							instance.category1 = ProtocolParser.ReadString(stream);
						continue;
						case 56:
							instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
						continue;
						case 64:
							instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
						continue;
						case 74:
							instance.level = ProtocolParser.ReadString(stream);
						continue;
						case 82:
							instance.grid1 = ProtocolParser.ReadString(stream);
						continue;
						case 90:
							instance.grid2 = ProtocolParser.ReadString(stream);
						continue;
						case 98:
							instance.authoring_tool_id0 = ProtocolParser.ReadString(stream);
						continue;
						case 106:
							instance.authoring_tool_id1 = ProtocolParser.ReadString(stream);
						continue;
						case 122:
							instance.name = ProtocolParser.ReadString(stream);
						continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)tag, stream);
							switch (key.Field)
							{
								
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							
							case 16:
								if(key.WireType != Wire.Varint)
								break;
								instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
							continue;
							case 17:
								if(key.WireType != Wire.LengthDelimited)
								break;
								instance.guid = ProtocolParser.ReadString(stream);
							continue;
							default:
								ProtocolParser.SkipKey(stream, key);
							break;
						}
						
						continue;
					}
				}
				// Every field read above either continues or throws, so this point is reached only
				// at or past the limit. A field whose bytes run over the limit ends past it and
				// raises InvalidOperationException.
				if (stream.Position == limit)
				break;
				
				throw new System.InvalidOperationException("Read past max limit");
			}
			
			return instance;
		}

		/// <summary>
		/// Same loop as DeserializeLengthDelimited, but the caller gives the byte count and no
		/// prefix is read. A length of 0 returns the instance unchanged.
		/// </summary>
		public static ClashItem DeserializeLength(Stream stream, int length, ref ClashItem instance)
		{
			BinaryReader reader = new BinaryReader(stream);
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position < limit)
				{
					
					int tag = stream.ReadByte();
					if (tag == -1)
					throw new EndOfStreamException();
					
					switch(tag)
					{
						case 10:
							Vector3Serializer.DeserializeLengthDelimited(stream, ref instance.center);
						continue;
						case 21:
							instance.distance = reader.ReadSingle();
						continue;
						case 26:
							instance.src0 = ProtocolParser.ReadString(stream);
						continue;
						case 34:
							instance.src1 = ProtocolParser.ReadString(stream);
						continue;
						case 42:
							instance.category0 = ProtocolParser.ReadString(stream);
						continue;
						case 50:
							instance.category1 = ProtocolParser.ReadString(stream);
						continue;
						case 56:
							instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
						continue;
						case 64:
							instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
						continue;
						case 74:
							instance.level = ProtocolParser.ReadString(stream);
						continue;
						case 82:
							instance.grid1 = ProtocolParser.ReadString(stream);
						continue;
						case 90:
							instance.grid2 = ProtocolParser.ReadString(stream);
						continue;
						case 98:
							instance.authoring_tool_id0 = ProtocolParser.ReadString(stream);
						continue;
						case 106:
							instance.authoring_tool_id1 = ProtocolParser.ReadString(stream);
						continue;
						case 122:
							instance.name = ProtocolParser.ReadString(stream);
						continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)tag, stream);
							switch (key.Field)
							{
								
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							
							case 16:
								if(key.WireType != Wire.Varint)
								break;
								instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
							continue;
							case 17:
								if(key.WireType != Wire.LengthDelimited)
								break;
								instance.guid = ProtocolParser.ReadString(stream);
							continue;
							default:
								ProtocolParser.SkipKey(stream, key);
							break;
						}
						
						continue;
					}
				}
				if (stream.Position == limit)
				break;
				
				throw new System.InvalidOperationException("Read past max limit");
			}
			
			return instance;
		}

		/// <summary>
		/// center, distance, both disciplines and navisworks_status are always written, even when
		/// zero. Each string is written only when it is not null, so an empty string is still sent
		/// as its key with length 0.
		/// </summary>
		public static void Serialize(Stream stream, ClashItem instance)
		{
			BinaryWriter writer = new BinaryWriter(stream);
			stream.WriteByte(10);
			// The nested vector goes to a scratch MemoryStream first, because its byte length must
			// come before it as a varint.
			using(var ms = new MemoryStream())
			{
				Vector3Serializer.Serialize(ms, instance.center);
				var size = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, size);
				// GetBuffer exposes the whole internal buffer, which can be longer than the data,
				// so only size bytes are copied.
				stream.Write(ms.GetBuffer(), 0, (int)size);
			}
			stream.WriteByte(21);
			// Key 21 is field 2 with wire type 5, and BinaryWriter writes the float as the four
			// little-endian bytes that wire type expects.
			writer.Write(instance.distance);
			string __src0 = instance.src0;
			if(__src0 != null) {
				stream.WriteByte(26);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__src0));
			}
			string __src1 = instance.src1;
			if(__src1 != null) {
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__src1));
			}
			string __category0 = instance.category0;
			if(__category0 != null) {
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__category0));
			}
			string __category1 = instance.category1;
			if(__category1 != null) {
				stream.WriteByte(50);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__category1));
			}
			stream.WriteByte(56);
			// Casting a negative int to ulong sign-extends it, so negative values take ten varint
			// bytes.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline0);
			stream.WriteByte(64);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline1);
			string __level = instance.level;
			if(__level != null) {
				stream.WriteByte(74);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__level));
			}
			string __grid1 = instance.grid1;
			if(__grid1 != null) {
				stream.WriteByte(82);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__grid1));
			}
			string __grid2 = instance.grid2;
			if(__grid2 != null) {
				stream.WriteByte(90);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__grid2));
			}
			string __authoring_tool_id0 = instance.authoring_tool_id0;
			if(__authoring_tool_id0 != null) {
				stream.WriteByte(98);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__authoring_tool_id0));
			}
			string __authoring_tool_id1 = instance.authoring_tool_id1;
			if(__authoring_tool_id1 != null) {
				stream.WriteByte(106);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__authoring_tool_id1));
			}
			string __name = instance.name;
			if(__name != null) {
				stream.WriteByte(122);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__name));
			}
			// Field 16 varint: 16 << 3 = 128 no longer fits in seven bits, so the key is the two
			// varint bytes 128, 1.
			stream.Write(new byte[]{ 128, 1 }, 0, 2);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
			string __guid = instance.guid;
			if(__guid != null) {
				// Field 17 length-delimited: (17 << 3) | 2 = 138, written as the varint bytes 138,
				// 1.
				stream.Write(new byte[]{ 138, 1 }, 0, 2);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__guid));
			}
		}

		/// <summary>
		/// ToArray copies only the bytes written, not the spare capacity that GetBuffer would
		/// include.
		/// </summary>
		public static byte[] SerializeToBytes(ClashItem instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Message holding a clash's strings, its items as repeated field 4 and two ints. Every key it
	/// writes fits in one byte, so ReadKey is reached in its readers only for fields it does not
	/// know.
	/// </summary>
	public class Clash {
		public string name { get; set; } //1:10
		public string test { get; set; } //2:18
		public string group { get; set; } //3:26
		/// <summary>
		/// A plain field, not a property. The readers create the list when it is null and append to
		/// it, so a reused instance gathers items.
		/// </summary>
		public List<ClashItem> items; //4:34
		public string guid { get; set; } //5:42
		public string test_guid { get; set; } //6:50
		public int navisworks_status { get; set; } //7:56
		public int version { get; set; } //8:64
		public string assigned { get; set; } //9:74

		/// <summary>
		/// These overloads start from a new Clash and hand it to the matching reader that takes an
		/// instance, so no earlier values carry over.
		/// </summary>
		public static Clash Deserialize(Stream stream)
		{
			var instance = new Clash();
			Deserialize(stream, instance);
			return instance;
		}
		public static Clash DeserializeLengthDelimited(Stream stream)
		{
			var instance = new Clash();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static Clash DeserializeLength(Stream stream, int length)
		{
			var instance = new Clash();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		/// <summary>
		/// The buffer is wrapped in a MemoryStream, so the whole array is read as one message up to
		/// its end.
		/// </summary>
		public static Clash Deserialize(byte[] buffer)
		{
			var instance = new Clash();
			using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance. Strings and ints that appear replace the old values, the
		/// others stay, and items are added after the existing ones.
		/// </summary>
		public static Clash Deserialize(byte[] buffer, Clash instance)
		{
			using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
			return instance;
		}

		public static Clash Deserialize(Stream stream, Clash instance)
		{
			// The list is created only when null, so items already present stay and new ones
			// follow them.
			if(instance.items == null)
				instance.items = new List<ClashItem>();
			while (true)
			{
				int tag = stream.ReadByte();
				if (tag == -1)
				break;
				
				switch(tag)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
					continue;
					case 18:
						instance.test = ProtocolParser.ReadString(stream);
					continue;
					case 26:
						instance.group = ProtocolParser.ReadString(stream);
					continue;
					case 34:
						// Field 4 repeats: each occurrence adds one ClashItem, in stream order.
						instance.items.Add(ClashItem.DeserializeLengthDelimited(stream));
					continue;
					case 42:
						instance.guid = ProtocolParser.ReadString(stream);
					continue;
					case 50:
						instance.test_guid = ProtocolParser.ReadString(stream);
					continue;
					case 56:
						instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 64:
						instance.version = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 74:
						instance.assigned = ProtocolParser.ReadString(stream);
					continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)tag, stream);
						switch (key.Field)
						{
							
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						
					}
					
					// Every key not matched above, whether one byte or longer, is skipped by its
					// wire type unless it names field 0.
					ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}
			
			return instance;
		}

		public static Clash DeserializeLengthDelimited(Stream stream, Clash instance)
		{
			if(instance.items == null)
				instance.items = new List<ClashItem>();
			// Same prefix and limit rules as ClashItem.DeserializeLengthDelimited: the limit
			// counts from the position after the prefix.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position < limit)
				{
					
					int tag = stream.ReadByte();
					if (tag == -1)
					throw new EndOfStreamException();
					
					switch(tag)
					{
						case 10:
							instance.name = ProtocolParser.ReadString(stream);
						continue;
						case 18:
							instance.test = ProtocolParser.ReadString(stream);
						continue;
						case 26:
							instance.group = ProtocolParser.ReadString(stream);
						continue;
						case 34:
							instance.items.Add(ClashItem.DeserializeLengthDelimited(stream));
						continue;
						case 42:
							instance.guid = ProtocolParser.ReadString(stream);
						continue;
						case 50:
							instance.test_guid = ProtocolParser.ReadString(stream);
						continue;
						case 56:
							instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
						continue;
						case 64:
							instance.version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
						case 74:
							instance.assigned = ProtocolParser.ReadString(stream);
						continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)tag, stream);
							switch (key.Field)
							{
								
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							
						}
						
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				if (stream.Position == limit)
				break;
				
				throw new System.InvalidOperationException("Read past max limit");
			}
			
			return instance;
		}

		public static Clash DeserializeLength(Stream stream, int length, Clash instance)
		{
			if(instance.items == null)
				instance.items = new List<ClashItem>();
			// The caller gives the byte count. A length of 0 reads nothing and only ensures items
			// is not null.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position < limit)
				{
					
					int tag = stream.ReadByte();
					if (tag == -1)
					throw new EndOfStreamException();
					
					switch(tag)
					{
						case 10:
							instance.name = ProtocolParser.ReadString(stream);
						continue;
						case 18:
							instance.test = ProtocolParser.ReadString(stream);
						continue;
						case 26:
							instance.group = ProtocolParser.ReadString(stream);
						continue;
						case 34:
							instance.items.Add(ClashItem.DeserializeLengthDelimited(stream));
						continue;
						case 42:
							instance.guid = ProtocolParser.ReadString(stream);
						continue;
						case 50:
							instance.test_guid = ProtocolParser.ReadString(stream);
						continue;
						case 56:
							instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
						continue;
						case 64:
							instance.version = (int)ProtocolParser.ReadUInt64(stream);
						continue;
						case 74:
							instance.assigned = ProtocolParser.ReadString(stream);
						continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)tag, stream);
							switch (key.Field)
							{
								
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							
						}
						
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
				if (stream.Position == limit)
				break;
				
				throw new System.InvalidOperationException("Read past max limit");
			}
			
			return instance;
		}

		/// <summary>
		/// Null strings and a null items list are left out. navisworks_status and version are
		/// always written, so a reader always finds them, even when they are 0.
		/// </summary>
		public static void Serialize(Stream stream, Clash instance)
		{
			string __name = instance.name;
			if(__name != null) {
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__name));
			}
			string __test = instance.test;
			if(__test != null) {
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__test));
			}
			string __group = instance.group;
			if(__group != null) {
				stream.WriteByte(26);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__group));
			}
			if (instance.items != null)
			foreach(var iitems in instance.items)
			{
				stream.WriteByte(34);
				// Each item is serialized into its own MemoryStream so its length can come before
				// it under key 34. An empty list writes nothing for field 4.
				using(var ms = new MemoryStream())
				{
					ClashItem.Serialize(ms, iitems);
					var size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
			string __guid = instance.guid;
			if(__guid != null) {
				stream.WriteByte(42);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__guid));
			}
			string __test_guid = instance.test_guid;
			if(__test_guid != null) {
				stream.WriteByte(50);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__test_guid));
			}
			stream.WriteByte(56);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
			stream.WriteByte(64);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
			string __assigned = instance.assigned;
			if(__assigned != null) {
				stream.WriteByte(74);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__assigned));
			}
		}

		public static byte[] SerializeToBytes(Clash instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
	
	public partial class ClashStorage {
		/// <summary>
		/// Repeated field 4 under key 34. The reader creates the list when it is null and appends
		/// to it.
		/// </summary>
		public List<ClashStorageItem> items;
		/// <summary>
		/// Fields 1, 2, 3, 5, 6, 7, 8 and 12 are varints, under keys 8, 16, 24, 40, 48, 56, 64 and
		/// 96.
		/// </summary>
		public int iname { get; set; }
		public int itest { get; set; }
		public int igroup { get; set; }
		public int iguid { get; set; }
		public int itest_guid { get; set; }
		public int navisworks_status { get; set; }
		public int version { get; set; }
		/// <summary>
		/// Repeated field 9 under key 74. Each occurrence is appended in stream order.
		/// </summary>
		public List<string> strings { get; set; }
		/// <summary>
		/// Field 10 under key 80, read as a varint and cast to the enum.
		/// </summary>
		public SMarker.ClashStorage.CompressMethod compress_method { get; set; }
		/// <summary>
		/// Field 11 under key 90, kept as the raw length-delimited bytes.
		/// </summary>
		public byte[] compressed { get; set; }
		public int iassigned { get; set; }

		public static ClashStorage Deserialize(Stream stream)
		{
			var instance = new ClashStorage();
			Deserialize(stream, instance);
			return instance;
		}
		public static ClashStorage DeserializeLengthDelimited(Stream stream)
		{
			var instance = new ClashStorage();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static ClashStorage DeserializeLength(Stream stream, int length)
		{
			var instance = new ClashStorage();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static ClashStorage Deserialize(byte[] buffer)
		{
			var instance = new ClashStorage();
			using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
			return instance;
		}

		public static ClashStorage Deserialize(byte[] buffer, ClashStorage instance)
		{
			using (var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
			return instance;
		}

		public static ClashStorage Deserialize(Stream stream, ClashStorage instance)
		{
			if(instance.items == null)
				instance.items = new List<ClashStorageItem>();
			if(instance.strings == null)
				instance.strings = new List<string>();
			
			// Of the scalars, only compress_method is reset before reading. Data without field 10
			// therefore yields None even in a reused instance, while the other scalars keep their
			// old values.
			instance.compress_method = CompressMethod.None;

			while (true)
			{
				int tag = stream.ReadByte();
				if (tag == -1)
				break;
				
				switch(tag)
				{
					// Keys 8, 16 and 24 are fields 1 to 3 with wire type 0, so here they are
					// varints. In Clash, the same field numbers use keys 10, 18 and 26 and carry
					// strings.
					case 8:
						instance.iname = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 16:
						instance.itest = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 24:
						instance.igroup = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 34:
						instance.items.Add(ClashStorageItem.DeserializeLengthDelimited(stream));
					continue;
					case 40:
						instance.iguid = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 48:
						instance.itest_guid = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 56:
						instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 64:
						instance.version = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					case 74:
						instance.strings.Add(ProtocolParser.ReadString(stream));
					continue;
					case 80:
						instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
					continue;
					case 90:
						// Length-delimited bytes: a varint count followed by that many bytes,
						// stored as one array.
						instance.compressed = ProtocolParser.ReadBytes(stream);
					continue;
					case 96:
						instance.iassigned = (int)ProtocolParser.ReadUInt64(stream);
					continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)tag, stream);
						switch (key.Field)
						{
							
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							
						}
						
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
	}
}
}
