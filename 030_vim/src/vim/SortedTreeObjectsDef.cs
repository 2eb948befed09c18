/*
 * Reads and writes a tree header record and three nested record types (collider node, node, sorted
 * item) in Protocol Buffers wire format, using the SilentOrbit ProtocolParser for varints and
 * keys. Every type has three core readers: one that reads until the stream ends, one that first
 * reads a varint length prefix, and one that takes the length from the caller. The other
 * Deserialize overloads create an instance, or wrap a byte array in a MemoryStream, and then hand
 * off to those readers. Decoding matches known single-byte keys, stores those fields and skips
 * every other field, while Serialize writes the fields in field-number order and SerializeToBytes
 * captures that output. The header nests a StorageDef as a length-delimited field and relies on
 * StorageDef's own methods to read and write it.
 */
namespace vim {
	/// <summary>
	/// Holds counts, a root index, an offset and an optional storage block. The nested structs are
	/// not fields of this class, so each is read and written on its own by its own methods.
	/// </summary>
	public class SortedTreeObjectsDef {
		/// <summary>
		/// Field 1. Serialize leaves it out when it is CATEGORY_FAMILY_OBJECT (0), and every core
		/// Deserialize sets it back to that value before parsing, so an absent field decodes as 0.
		/// </summary>
		public SortedTreeObjectsDef.TreeType tree_type { get; set; }
		public int colliders_count { get; set; }
		public int group_nodes_count { get; set; }
		public int all_nodes_count { get; set; }
		public int root_node_index { get; set; }
		/// <summary>
		/// Field 6, read and written with the 32-bit varint helpers, unlike the int fields, which
		/// go through the 64-bit helpers.
		/// </summary>
		public uint sorted_list_offset_div4 { get; set; }
		/// <summary>
		/// Field 7, an embedded length-delimited message. When it is null nothing is written for
		/// it, and on reading it is created only if the stream contains the field.
		/// </summary>
		public StorageDef storage { get; set; }
	
		/// <summary>
		/// Parses the bytes as Protocol Buffers representation of SortedTreeObjectsDef
		/// </summary>
		public static SortedTreeObjectsDef Deserialize(System.IO.Stream stream)
		{
			// Reads until the stream reports end of data, so the stream must hold this one message
			// and nothing after it, since any trailing bytes would be parsed as more fields.
			SortedTreeObjectsDef instance = new SortedTreeObjectsDef();
			Deserialize(stream, instance);
			return instance;
		}
	
	
		/// <summary>
		/// Expects a varint length prefix before the message and stops exactly at the end of the
		/// record, which leaves the stream ready for whatever follows. Several records can
		/// therefore be read back to back.
		/// </summary>
		public static SortedTreeObjectsDef DeserializeLengthDelimited(System.IO.Stream stream)
		{
			SortedTreeObjectsDef instance = new SortedTreeObjectsDef();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
	
	
		/// <summary>
		/// The caller supplies the byte count instead of a prefix, and no length is read from the
		/// stream.
		/// </summary>
		public static SortedTreeObjectsDef DeserializeLength(System.IO.Stream stream, int length)
		{
			SortedTreeObjectsDef instance = new SortedTreeObjectsDef();
			DeserializeLength(stream, length, instance);
			return instance;
		}
	
	
		/// <summary>
		/// The whole array is treated as one message, because the wrapped MemoryStream ends where
		/// the array ends.
		/// </summary>
		public static SortedTreeObjectsDef Deserialize(byte[] buffer)
		{
			SortedTreeObjectsDef instance = new SortedTreeObjectsDef();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
	
	
		/// <summary>
		/// Fills the given instance and returns that same object. Fields missing from the bytes
		/// keep their previous values, except tree_type, which the core reader resets.
		/// </summary>
		public static SortedTreeObjectsDef Deserialize(byte[] buffer, SortedTreeObjectsDef instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
	
		/// <summary>
		/// Core reader for an unframed message. It loops over keys until ReadByte returns -1 at a
		/// key position, which counts as a normal end of the message.
		/// </summary>
		public static SortedTreeObjectsDef Deserialize(System.IO.Stream stream, SortedTreeObjectsDef instance)
		{
			// Reset needed because Serialize omits a zero tree_type. Without it, a reused instance
			// that held LEVEL_CATEGORY_FAMILY_OBJECT would keep that value after reading bytes
			// written for CATEGORY_FAMILY_OBJECT.
			instance.tree_type = TreeType.CATEGORY_FAMILY_OBJECT;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
	
				// Each key byte is the field number shifted left by 3, or-ed with the wire type.
				// For example, 8 is field 1 as a varint, 48 is field 6 as a varint, and 58 =
				// 7<<3|2 is field 7 as length-delimited. Only these exact single-byte keys are
				// matched, so a known field number arriving with another wire type falls to
				// default and is skipped.
				switch (keyByte)
				{
					case 8:
						// The enum cast is unchecked, so a stored value such as 5 is kept as
						// (TreeType)5 rather than rejected.
						instance.tree_type = (SortedTreeObjectsDef.TreeType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						// The 64-bit varint is cast back to int, keeping its low 32 bits. This
						// undoes the sign extension done by Serialize, so a written -1 reads back
						// as -1.
						instance.colliders_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.group_nodes_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.all_nodes_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.root_node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.sorted_list_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
						continue;
					case 58:
						// A repeated field 7 is merged into the existing StorageDef instead of
						// replacing it, which matches how Protocol Buffers combines repeated
						// embedded messages. The nested reader consumes its own length prefix.
						if (instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					default:
						// The byte already read is passed to ReadKey so it can finish decoding a
						// key that spans several bytes. SkipKey then discards the value according
						// to its wire type, so unknown or newer fields do not stop parsing.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// Field number 0 is not valid in the wire format, so decoding one means
						// the stream is out of step, and parsing stops with an IOException.
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
	
	
		public static SortedTreeObjectsDef DeserializeLengthDelimited(System.IO.Stream stream, SortedTreeObjectsDef instance)
		{
			instance.tree_type = TreeType.CATEGORY_FAMILY_OBJECT;
			// The length prefix counts only the bytes after itself, so limit is taken from
			// Position after the prefix has been read. ReadUInt32 advances the stream first, then
			// Position is added, and the sum marks the first byte past this record.
			// This requires a seekable stream that reports Position.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Reaching the limit exactly ends the record. Going past it means a field value
				// ran beyond the prefixed length, which raises InvalidOperationException. For
				// example, prefix 5 read with Position ending at 10 gives a limit of 15, and the
				// loop exits only at Position 15.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Unlike the unframed reader, running out of data before the limit is an error
				// here, because the prefix promised more bytes.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.tree_type = (SortedTreeObjectsDef.TreeType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.colliders_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.group_nodes_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.all_nodes_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.root_node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.sorted_list_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
						continue;
					case 58:
						// StorageDef reads its own prefix and keeps its own limit. If it consumed
						// more bytes than this record's limit allows, the check at the top of the
						// loop throws on the next pass.
						if (instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
	
	
		/// <summary>
		/// Same loop as the prefixed reader, but the limit comes from the caller's length. With
		/// length 0 it returns at once, having changed only tree_type.
		/// </summary>
		public static SortedTreeObjectsDef DeserializeLength(System.IO.Stream stream, int length, SortedTreeObjectsDef instance)
		{
			instance.tree_type = TreeType.CATEGORY_FAMILY_OBJECT;
			// Needs a stream that reports Position. The limit is absolute, so reads are checked
			// against where the stream stood when the call began.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.tree_type = (SortedTreeObjectsDef.TreeType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.colliders_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.group_nodes_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.all_nodes_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.root_node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.sorted_list_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
						continue;
					case 58:
						if (instance.storage == null)
							instance.storage = StorageDef.DeserializeLengthDelimited(stream);
						else
							StorageDef.DeserializeLengthDelimited(stream, instance.storage);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
	
	
	
		/// <summary>
		/// Writes fields 1 to 7 in order. Only tree_type and storage are conditional, and the
		/// counts, index and offset are always written even when zero. A freshly constructed
		/// instance produces 10 bytes: 16 0 24 0 32 0 40 0 48 0.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SortedTreeObjectsDef instance)
		{
			// Zero is the default that every reader restores, so it does not need to be written.
			if (instance.tree_type != 0) // default
			{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.tree_type);
			}
			stream.WriteByte(16);
			// Casting a negative int to ulong sign-extends it, so -1 becomes 0xFFFFFFFFFFFFFFFF
			// and takes a 10-byte varint. The reader's int cast turns it back into -1.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.colliders_count);
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.group_nodes_count);
			stream.WriteByte(32);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.all_nodes_count);
			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.root_node_index);
			stream.WriteByte(48);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instance.sorted_list_offset_div4);
			if (instance.storage != null)
			{
				stream.WriteByte(58);
				// The length prefix must be written before the body, so the nested message is
				// first serialized into a temporary stream to learn its size.
				using (var msStorage = new System.IO.MemoryStream())
				{
					StorageDef.Serialize(msStorage, instance.storage);
					uint storageLength = (uint)msStorage.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, storageLength);
					// GetBuffer returns the stream's backing array, which can be longer than the
					// data written, so only storageLength bytes are copied.
					stream.Write(msStorage.GetBuffer(), 0, (int)storageLength);
				}
			}
		}
	
	
		/// <summary>
		/// ToArray returns a copy holding exactly the bytes Serialize wrote, without the backing
		/// buffer's spare capacity.
		/// </summary>
		public static byte[] SerializeToBytes(SortedTreeObjectsDef instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	
	
		/// <summary>
		/// Leaves every property at its default: tree_type 0, all counts and indices 0, and storage
		/// null.
		/// </summary>
		public SortedTreeObjectsDef()
		{
		}
		/// <summary>
		/// Record with fields 1 to 3, all varints. Because it is a value type, the ref overloads
		/// exist so that parsing writes into the caller's variable rather than into a copy.
		/// </summary>
		public struct ColliderNode
		{
			public int parent_node_index { get; set; }
			public uint name_string_list_offset_div4 { get; set; }
			public int family_index { get; set; }
		
			/// <summary>
			/// Parses the bytes as Protocol Buffers representation of ColliderNode
			/// </summary>
			public static SortedTreeObjectsDef.ColliderNode Deserialize(System.IO.Stream stream)
			{
				// A new struct starts all zero, so fields absent from the stream read as 0.
				SortedTreeObjectsDef.ColliderNode instance = new SortedTreeObjectsDef.ColliderNode();
				Deserialize(stream, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.ColliderNode DeserializeLengthDelimited(System.IO.Stream stream)
			{
				SortedTreeObjectsDef.ColliderNode instance = new SortedTreeObjectsDef.ColliderNode();
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.ColliderNode DeserializeLength(System.IO.Stream stream, int length)
			{
				SortedTreeObjectsDef.ColliderNode instance = new SortedTreeObjectsDef.ColliderNode();
				DeserializeLength(stream, length, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.ColliderNode Deserialize(byte[] buffer)
			{
				SortedTreeObjectsDef.ColliderNode instance = new SortedTreeObjectsDef.ColliderNode();
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
		
		
			/// <summary>
			/// Updates the caller's variable through ref and also returns its value. Fields missing
			/// from the bytes keep whatever the variable held before, since nothing is reset here.
			/// </summary>
			public static SortedTreeObjectsDef.ColliderNode Deserialize(byte[] buffer, ref SortedTreeObjectsDef.ColliderNode instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
		
			/// <summary>
			/// Reads keys until end of stream. Bytes 8, 16 and 24 are fields 1, 2 and 3 as varints,
			/// and anything else is skipped unless its field number is 0.
			/// </summary>
			public static SortedTreeObjectsDef.ColliderNode Deserialize(System.IO.Stream stream, ref SortedTreeObjectsDef.ColliderNode instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
		
					switch (keyByte)
					{
						case 8:
							// Truncating cast to int, the inverse of Serialize's sign-extending
							// cast to ulong.
							instance.parent_node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.name_string_list_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							continue;
						case 24:
							instance.family_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.ColliderNode DeserializeLengthDelimited(System.IO.Stream stream, ref SortedTreeObjectsDef.ColliderNode instance)
			{
				// Same framing as the header's prefixed reader: the varint prefix is added to
				// Position after it is read, the loop stops exactly at that limit, and it throws
				// if a value overruns the limit or the data ends early.
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.parent_node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.name_string_list_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							continue;
						case 24:
							instance.family_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.ColliderNode DeserializeLength(System.IO.Stream stream, int length, ref SortedTreeObjectsDef.ColliderNode instance)
			{
				// The caller gives the length and no prefix is read. The absolute limit is taken
				// from the current Position, so the stream must report one.
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.parent_node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.name_string_list_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							continue;
						case 24:
							instance.family_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
		
		
		
			/// <summary>
			/// Writes all three fields every time, with no default omitted. A zeroed node gives 6
			/// bytes (8 0 16 0 24 0), and a parent_node_index of -1 alone takes 10 varint bytes.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, SortedTreeObjectsDef.ColliderNode instance)
			{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.parent_node_index);
				stream.WriteByte(16);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instance.name_string_list_offset_div4);
				stream.WriteByte(24);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.family_index);
			}
		
		
			public static byte[] SerializeToBytes(SortedTreeObjectsDef.ColliderNode instance)
			{
				using (var ms = new System.IO.MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
		/// <summary>
		/// Record with fields 1 to 8, all varints. The two uint fields use the 32-bit helpers and
		/// the rest are int values carried as 64-bit varints.
		/// </summary>
		public struct Node
		{
			public int parent_node_index { get; set; }
			public uint name_string_list_offset_div4 { get; set; }
			public int scene_index { get; set; }
			public int level_index { get; set; }
			public int category_index { get; set; }
			public int family_index { get; set; }
			public int childrens_count { get; set; }
			public uint childrens_offset_div4 { get; set; }
		
			/// <summary>
			/// Parses the bytes as Protocol Buffers representation of Node
			/// </summary>
			public static SortedTreeObjectsDef.Node Deserialize(System.IO.Stream stream)
			{
				// Starts from an all-zero struct, so any field missing from the stream stays 0.
				SortedTreeObjectsDef.Node instance = new SortedTreeObjectsDef.Node();
				Deserialize(stream, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.Node DeserializeLengthDelimited(System.IO.Stream stream)
			{
				SortedTreeObjectsDef.Node instance = new SortedTreeObjectsDef.Node();
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.Node DeserializeLength(System.IO.Stream stream, int length)
			{
				SortedTreeObjectsDef.Node instance = new SortedTreeObjectsDef.Node();
				DeserializeLength(stream, length, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.Node Deserialize(byte[] buffer)
			{
				SortedTreeObjectsDef.Node instance = new SortedTreeObjectsDef.Node();
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.Node Deserialize(byte[] buffer, ref SortedTreeObjectsDef.Node instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
		
			/// <summary>
			/// Reads keys until end of stream. Bytes 56 and 64 are fields 7 and 8 as varints, and
			/// this type has no length-delimited field, so any wire-type-2 key is skipped.
			/// </summary>
			public static SortedTreeObjectsDef.Node Deserialize(System.IO.Stream stream, ref SortedTreeObjectsDef.Node instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
		
					switch (keyByte)
					{
						case 8:
							instance.parent_node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.name_string_list_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							continue;
						case 24:
							instance.scene_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.level_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.category_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 48:
							instance.family_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 56:
							// The int cast keeps the low 32 bits of the decoded varint, matching
							// how Serialize widened the value.
							instance.childrens_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 64:
							instance.childrens_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.Node DeserializeLengthDelimited(System.IO.Stream stream, ref SortedTreeObjectsDef.Node instance)
			{
				// The prefix length is relative, so it becomes an absolute limit only after
				// Position has moved past the prefix itself.
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.parent_node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.name_string_list_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							continue;
						case 24:
							instance.scene_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.level_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.category_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 48:
							instance.family_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 56:
							instance.childrens_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 64:
							instance.childrens_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.Node DeserializeLength(System.IO.Stream stream, int length, ref SortedTreeObjectsDef.Node instance)
			{
				// Limit comes from the caller's length. Exceeding it throws
				// InvalidOperationException, and ending before it throws EndOfStreamException.
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.parent_node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.name_string_list_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							continue;
						case 24:
							instance.scene_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.level_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.category_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 48:
							instance.family_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 56:
							instance.childrens_count = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 64:
							instance.childrens_offset_div4 = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
		
		
		
			/// <summary>
			/// Writes all eight fields in order with no omission of zeros, so a default node
			/// encodes as 16 bytes, two for each field.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, SortedTreeObjectsDef.Node instance)
			{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.parent_node_index);
				stream.WriteByte(16);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instance.name_string_list_offset_div4);
				stream.WriteByte(24);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.scene_index);
				stream.WriteByte(32);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.level_index);
				stream.WriteByte(40);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.category_index);
				stream.WriteByte(48);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.family_index);
				stream.WriteByte(56);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.childrens_count);
				stream.WriteByte(64);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, instance.childrens_offset_div4);
			}
		
		
			public static byte[] SerializeToBytes(SortedTreeObjectsDef.Node instance)
			{
				using (var ms = new System.IO.MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
		/// <summary>
		/// Record with a single varint field, field 1.
		/// </summary>
		public struct SortedItem
		{
			public int node_index { get; set; }
		
			/// <summary>
			/// Parses the bytes as Protocol Buffers representation of SortedItem
			/// </summary>
			public static SortedTreeObjectsDef.SortedItem Deserialize(System.IO.Stream stream)
			{
				// Returned with node_index 0 if the stream holds no field 1.
				SortedTreeObjectsDef.SortedItem instance = new SortedTreeObjectsDef.SortedItem();
				Deserialize(stream, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.SortedItem DeserializeLengthDelimited(System.IO.Stream stream)
			{
				SortedTreeObjectsDef.SortedItem instance = new SortedTreeObjectsDef.SortedItem();
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.SortedItem DeserializeLength(System.IO.Stream stream, int length)
			{
				SortedTreeObjectsDef.SortedItem instance = new SortedTreeObjectsDef.SortedItem();
				DeserializeLength(stream, length, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.SortedItem Deserialize(byte[] buffer)
			{
				SortedTreeObjectsDef.SortedItem instance = new SortedTreeObjectsDef.SortedItem();
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.SortedItem Deserialize(byte[] buffer, ref SortedTreeObjectsDef.SortedItem instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}
		
			/// <summary>
			/// Reads keys until end of stream, stores field 1 and skips every other field. A
			/// repeated field 1 overwrites the earlier value.
			/// </summary>
			public static SortedTreeObjectsDef.SortedItem Deserialize(System.IO.Stream stream, ref SortedTreeObjectsDef.SortedItem instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
		
					switch (keyByte)
					{
						case 8:
							instance.node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.SortedItem DeserializeLengthDelimited(System.IO.Stream stream, ref SortedTreeObjectsDef.SortedItem instance)
			{
				// The prefix counts only the bytes after itself, so the limit is the prefix plus
				// Position taken once the prefix has been read.
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
		
		
			public static SortedTreeObjectsDef.SortedItem DeserializeLength(System.IO.Stream stream, int length, ref SortedTreeObjectsDef.SortedItem instance)
			{
				// The limit is absolute, built from the current Position and the caller's length.
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new System.InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.node_index = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
		
		
		
			/// <summary>
			/// Always writes the field. node_index 0 gives the two bytes 8 0, and 300 gives 8 0xAC
			/// 0x02, since the low seven bits with a continuation flag come first and the remaining
			/// bits follow.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, SortedTreeObjectsDef.SortedItem instance)
			{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.node_index);
			}
		
		
			public static byte[] SerializeToBytes(SortedTreeObjectsDef.SortedItem instance)
			{
				// ToArray trims the output to the bytes actually written.
				using (var ms = new System.IO.MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
		
		/// <summary>
		/// The three tree kinds stored in tree_type. Value 0 is the default that Serialize omits
		/// and every header reader restores before parsing.
		/// </summary>
		public enum TreeType
		{
			CATEGORY_FAMILY_OBJECT = 0,
			LEVEL_CATEGORY_FAMILY_OBJECT = 1,
			SCENE_LEVEL_CATEGORY_FAMILY_OBJECT = 2,
		}
	}
}
