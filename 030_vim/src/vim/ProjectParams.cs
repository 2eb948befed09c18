/*
 * Holds a project's settings as plain properties and converts them to and from the Protocol
 * Buffers wire format using the SilentOrbit ProtocolBuffers helpers. A nested ClouderStorage
 * message does the same for its own three fields. Each type has three readers: Deserialize reads
 * fields until the stream ends, DeserializeLengthDelimited first reads a varint size prefix and
 * stops at that offset, and DeserializeLength stops after a byte count the caller passes. The
 * other overloads only create an instance or wrap a byte array in a MemoryStream and forward to
 * these readers. Serialize writes each field as a key (field number shifted left three bits, ORed
 * with the wire type) followed by its value. Nested messages are written with a size prefix so the
 * parent can read them back with DeserializeLengthDelimited.
 */
using pb = global::SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Filled by the static readers below, which merge into the instance they are given: scalar and
	/// string fields are overwritten when their key appears, nested messages are merged into an
	/// existing object, and source_id_list only grows.
	/// </summary>
	public class ProjectParams
	{
		/// <summary>
		/// Every ProjectParams reader presets this to -1, so a message without field 1 leaves it at
		/// -1; Serialize always writes it, so a round trip keeps whatever value it had.
		/// </summary>
		public int revision { get; set; }
		public string bucket_name { get; set; }
		public User author { get; set; }
		public string last_scene { get; set; }
		public string revit_file_path { get; set; }
		public string title { get; set; }
		public string campos { get; set; }
		/// <summary>
		/// need_commit, need_bake and no_sync_vimed (fields 9, 10 and 14) follow the same rules as
		/// revision: preset to -1 on read and always written.
		/// </summary>
		public int need_commit { get; set; }
		public int need_bake { get; set; }
		public Tags tags { get; set; }
		public string file_name { get; set; }
		public ClouderStorage cloud_storage { get; set; }
		public int no_sync_vimed { get; set; }
		/// <summary>
		/// Field 15, repeated: each occurrence in the input appends one entry, and Serialize writes
		/// one key 122 per entry in list order; entries must not be null, since
		/// Encoding.UTF8.GetBytes throws on a null string.
		/// </summary>
		public System.Collections.Generic.List<string> source_id_list { get; set; }
		/// <summary>
		/// This and the six properties after it use field numbers 16 to 22, whose keys take two
		/// varint bytes, so the readers handle them in their default branch rather than with a
		/// single-byte case.
		/// </summary>
		public string main_scene_source_id { get; set; }
		public string settings_file { get; set; }
		public string skybox_file { get; set; }
		public string watermark_file { get; set; }
		public string settings_full_path { get; set; }
		public string skybox_full_path { get; set; }
		public string watermark_full_path { get; set; }
		
		/// <summary>
		/// Nested message stored in cloud_storage (field 13 of ProjectParams); the parent writes it
		/// with a size prefix and reads it back with DeserializeLengthDelimited.
		/// </summary>
		public class ClouderStorage
		{
			public string api { get; set; }
			public string local_dir { get; set; }
			/// <summary>
			/// Field 3, a varint bool; unlike the two strings it is written by Serialize even when
			/// false, so a serialized ClouderStorage always holds at least the key 24 and the bool
			/// byte.
			/// </summary>
			public bool inited { get; set; }
			
			/// <summary>
			/// Reads fields until the stream reports end of data, so the stream must hold exactly
			/// one ClouderStorage and nothing after it.
			/// </summary>
			public static ClouderStorage Deserialize(System.IO.Stream stream)
			{
				var instance = new ClouderStorage();
				Deserialize(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// Reads a varint size prefix, then exactly that many bytes of fields into a new
			/// instance.
			/// </summary>
			public static ClouderStorage DeserializeLengthDelimited(System.IO.Stream stream)
			{
				ClouderStorage instance = new ClouderStorage();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			
			/// <summary>
			/// For callers that know the byte count themselves; no prefix is read.
			/// </summary>
			public static ClouderStorage DeserializeLength(System.IO.Stream stream, int length)
			{
				ClouderStorage instance = new ClouderStorage();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			
			/// <summary>
			/// Wraps the whole buffer in a MemoryStream, so every byte of the array is parsed as
			/// ClouderStorage fields.
			/// </summary>
			public static ClouderStorage Deserialize(byte[] buffer)
			{
				ClouderStorage instance = new ClouderStorage();
				using (var ms = new global::System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// Merges the buffer's fields into the given instance and returns that same object;
			/// fields absent from the buffer keep their current values.
			/// </summary>
			public static ClouderStorage Deserialize(byte[] buffer, ClouderStorage instance)
			{
				using (var ms = new global::System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			
			/// <summary>
			/// Loops over key bytes, sends the known single-byte keys to typed reads and skips
			/// anything else; it stops only when ReadByte reports end of stream between fields.
			/// </summary>
			public static ClouderStorage Deserialize(global::System.IO.Stream stream, ClouderStorage instance)
			{
				while (true)
				{
					// -1 means the stream ended exactly at a field boundary, which is the normal
					// exit for this reader.
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					
					switch (keyByte)
					{
						// Key bytes are (field << 3) | wire type: 10 is field 1 with wire type 2
						// (length-delimited string), 18 is field 2 with wire type 2, and 24 is
						// field 3 with wire type 0 (varint).
						case 10:
							instance.api = pb::ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.local_dir = pb::ProtocolParser.ReadString(stream);
							continue;
						case 24:
							instance.inited = pb::ProtocolParser.ReadBool(stream);
							continue;
						default:
							// Any other byte is the first byte of a key; ReadKey finishes decoding
							// it and may consume more varint bytes for field numbers of 16 and up.
							pb::Key key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								// Field number 0 is never valid in the wire format, so a key that
								// decodes to it means the stream is not positioned at a key.
								case 0:
								{
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							// Unknown fields are skipped according to their wire type, so data
							// carrying extra fields still parses.
							pb::ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				return instance;
			}
			
			/// <summary>
			/// Bounded reader for a message embedded with a size prefix, as the ProjectParams
			/// readers use for cloud_storage.
			/// </summary>
			public static ClouderStorage DeserializeLengthDelimited(global::System.IO.Stream stream, ClouderStorage instance)
			{
				long length = pb::ProtocolParser.ReadUInt32(stream);
				// Turns the size into an absolute end offset: a prefix of 5 that leaves Position
				// at 10 gives an end of 15. This needs a stream that reports Position.
				length += stream.Position;
				while (stream.Position < length)
				{
					int keyByte = stream.ReadByte();
					// Unlike the unbounded reader, running out of data before the end offset
					// throws.
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							instance.api = pb::ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.local_dir = pb::ProtocolParser.ReadString(stream);
							continue;
						case 24:
							instance.inited = pb::ProtocolParser.ReadBool(stream);
							continue;
						default:
							pb::Key key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							pb::ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				// A field whose value ran across the end offset leaves Position beyond it; that is
				// rejected rather than returning a partly read message.
				if (stream.Position != length)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			/// <summary>
			/// Same bounds checks as DeserializeLengthDelimited, but the caller supplies the byte
			/// count and no prefix is read; a length of 0 reads nothing and returns the instance
			/// unchanged.
			/// </summary>
			public static ClouderStorage DeserializeLength(global::System.IO.Stream stream, int length, ClouderStorage instance)
			{
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte)
					{
						case 10:
							instance.api = pb::ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.local_dir = pb::ProtocolParser.ReadString(stream);
							continue;
						case 24:
							instance.inited = pb::ProtocolParser.ReadBool(stream);
							continue;
						default:
							pb::Key key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
								{
									throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								}
							}
							pb::ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			/// <summary>
			/// Writes fields in field-number order; null strings are left out entirely, while an
			/// empty string is still written as its key and a zero length.
			/// </summary>
			public static void Serialize(global::System.IO.Stream stream, ClouderStorage instance)
			{
				// WriteBytes emits a varint length followed by the UTF-8 bytes, the form
				// ReadString reads back.
				if (instance.api != null)
				{ 
					stream.WriteByte(10);
					pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.api));
				}
				if (instance.local_dir != null)
				{ 
					stream.WriteByte(18);
					pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.local_dir));
				}
				{ 
					// inited has no null state, so it is always written.
					stream.WriteByte(24);
					pb::ProtocolParser.WriteBool(stream, instance.inited);
				}
			}
			
			/// <summary>
			/// ToArray copies only the written length, unlike GetBuffer, so the result has no
			/// trailing spare capacity.
			/// </summary>
			public static byte[] SerializeToBytes(ClouderStorage instance)
			{
				using (var ms = new global::System.IO.MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			
		}
		
		/// <summary>
		/// Parses a stream holding exactly one ProjectParams with no size prefix, reading until end
		/// of stream.
		/// </summary>
		public static ProjectParams Deserialize(global::System.IO.Stream stream)
		{
			var instance = new ProjectParams();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads a size-prefixed ProjectParams, the layout used when one is embedded in another
		/// message.
		/// </summary>
		public static ProjectParams DeserializeLengthDelimited(global::System.IO.Stream stream)
		{
			ProjectParams instance = new ProjectParams();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads exactly length bytes of fields into a new instance; the stream must already be
		/// past any prefix.
		/// </summary>
		public static ProjectParams DeserializeLength(global::System.IO.Stream stream, int length)
		{
			ProjectParams instance = new ProjectParams();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		/// <summary>
		/// The whole array is treated as one message.
		/// </summary>
		public static ProjectParams Deserialize(byte[] buffer)
		{
			ProjectParams instance = new ProjectParams();
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Merges into an existing instance; only the four int fields are reset before parsing, as
		/// in Deserialize(Stream, ProjectParams).
		/// </summary>
		public static ProjectParams Deserialize(byte[] buffer, ProjectParams instance)
		{
			using (var ms = new global::System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Before parsing, resets only the four int fields to -1 and makes sure source_id_list
		/// exists. Strings, nested messages and existing list entries are kept unless the stream
		/// overwrites or extends them, so reusing an instance mixes old and new data.
		/// </summary>
		public static ProjectParams Deserialize(global::System.IO.Stream stream, ProjectParams instance)
		{
			// -1 marks an int field absent from the stream; every ProjectParams reader does this
			// reset before its loop.
			instance.revision = -1;
			instance.need_commit = -1;
			instance.need_bake = -1;
			instance.no_sync_vimed = -1;
			// The list is created only when null, so parsing into an instance that already has
			// entries appends after them.
			if(instance.source_id_list == null)
				instance.source_id_list = new System.Collections.Generic.List<string>();
			while (true)
			{
				// End of stream between fields is the normal way this reader finishes.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// Key 8 is field 1 with wire type 0: a varint read as 64 bits and truncated to
					// int. In an unchecked context the ten-byte varint Serialize writes for -1
					// decodes to ulong.MaxValue and casts back to -1.
					case 8:
						instance.revision = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.bucket_name = pb::ProtocolParser.ReadString(stream);
						continue;
					// Key 26 is field 3, a length-delimited nested User; an existing author is
					// merged into rather than replaced, and the size-prefixed User reader is used
					// because the nested bytes carry their length.
					case 26:
						if(instance.author == null)
							instance.author = vim.User.DeserializeLengthDelimited(stream);
						else
							vim.User.DeserializeLengthDelimited(stream, instance.author);
						continue;
					case 34:
						instance.last_scene = pb::ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.revit_file_path = pb::ProtocolParser.ReadString(stream);
						continue;
					// Key 58 is field 7; no case handles field 6, so it goes to the default branch
					// and is skipped like any unknown field.
					case 58:
						instance.title = pb::ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.campos = pb::ProtocolParser.ReadString(stream);
						continue;
					// Keys 72 and 80 are fields 9 and 10, varints truncated to int like revision.
					case 72:
						instance.need_commit = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.need_bake = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					// Key 90 is field 11; tags is merged into an existing object the same way as
					// author.
					case 90:
						if(instance.tags == null)
							instance.tags = vim.Tags.DeserializeLengthDelimited(stream);
						else
							vim.Tags.DeserializeLengthDelimited(stream, instance.tags);
						continue;
					case 98:
						instance.file_name = pb::ProtocolParser.ReadString(stream);
						continue;
					// Key 106 is field 13; ClouderStorage's size-prefixed reader checks that it
					// ends exactly on the boundary its prefix gives.
					case 106:
						if(instance.cloud_storage == null)
							instance.cloud_storage = vim.ProjectParams.ClouderStorage.DeserializeLengthDelimited(stream);
						else
							vim.ProjectParams.ClouderStorage.DeserializeLengthDelimited(stream, instance.cloud_storage);
						continue;
					// Key 112 is field 14, a varint like revision.
					case 112:
						instance.no_sync_vimed = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					// Key 122 is field 15 with wire type 2; each occurrence appends one string, so
					// list order matches stream order.
					case 122:
						instance.source_id_list.Add(pb::ProtocolParser.ReadString(stream));
						continue;
					default:
						// Keys for fields 16 and above do not fit in one byte, so their first byte
						// lands here and ReadKey reads the rest; for example field 16 with wire
						// type 2 arrives as bytes 130 then 1.
						pb::Key key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
							{
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							// Fields 16 to 22 are strings and are read only when the decoded wire
							// type is length-delimited.
							case 16:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.main_scene_source_id = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 17:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.settings_file = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 18:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.skybox_file = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 19:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.watermark_file = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 20:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.settings_full_path = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 21:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.skybox_full_path = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 22:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.watermark_full_path = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
						}
						// Every other field number is skipped by its wire type.
						pb::ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			return instance;
		}
		
		/// <summary>
		/// Same field handling and presets as the unbounded reader, but it stops at the offset
		/// given by the size prefix and throws on a short stream or an overrun.
		/// </summary>
		public static ProjectParams DeserializeLengthDelimited(global::System.IO.Stream stream, ProjectParams instance)
		{
			instance.revision = -1;
			instance.need_commit = -1;
			instance.need_bake = -1;
			instance.no_sync_vimed = -1;
			if(instance.source_id_list == null)
				instance.source_id_list = new System.Collections.Generic.List<string>();
			// The end offset is the prefix plus the position just after it, so the stream must
			// support Position.
			long length = (long)pb::ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// Running out of data before the end offset throws, unlike the unbounded reader.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.revision = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.bucket_name = pb::ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.author == null)
							instance.author = vim.User.DeserializeLengthDelimited(stream);
						else
							vim.User.DeserializeLengthDelimited(stream, instance.author);
						continue;
					case 34:
						instance.last_scene = pb::ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.revit_file_path = pb::ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.title = pb::ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.campos = pb::ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.need_commit = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.need_bake = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
						if(instance.tags == null)
							instance.tags = vim.Tags.DeserializeLengthDelimited(stream);
						else
							vim.Tags.DeserializeLengthDelimited(stream, instance.tags);
						continue;
					case 98:
						instance.file_name = pb::ProtocolParser.ReadString(stream);
						continue;
					case 106:
						if(instance.cloud_storage == null)
							instance.cloud_storage = vim.ProjectParams.ClouderStorage.DeserializeLengthDelimited(stream);
						else
							vim.ProjectParams.ClouderStorage.DeserializeLengthDelimited(stream, instance.cloud_storage);
						continue;
					case 112:
						instance.no_sync_vimed = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 122:
						instance.source_id_list.Add(pb::ProtocolParser.ReadString(stream));
						continue;
					default:
						pb::Key key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
							{
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							case 16:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.main_scene_source_id = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 17:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.settings_file = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 18:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.skybox_file = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 19:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.watermark_file = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 20:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.settings_full_path = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 21:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.skybox_full_path = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 22:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.watermark_full_path = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
						}
						pb::ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			// Position past the end means the last field ran over the stated size.
			if (stream.Position != length)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Like the size-prefixed reader, but the caller passes the byte count and the stream must
		/// already be positioned at the first key.
		/// </summary>
		public static ProjectParams DeserializeLength(global::System.IO.Stream stream, int length, ProjectParams instance)
		{
			instance.revision = -1;
			instance.need_commit = -1;
			instance.need_bake = -1;
			instance.no_sync_vimed = -1;
			if(instance.source_id_list == null)
				instance.source_id_list = new System.Collections.Generic.List<string>();
			// limit is absolute: with Position 40 and length 12, reading stops at offset 52.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.revision = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.bucket_name = pb::ProtocolParser.ReadString(stream);
						continue;
					case 26:
						if(instance.author == null)
							instance.author = vim.User.DeserializeLengthDelimited(stream);
						else
							vim.User.DeserializeLengthDelimited(stream, instance.author);
						continue;
					case 34:
						instance.last_scene = pb::ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.revit_file_path = pb::ProtocolParser.ReadString(stream);
						continue;
					case 58:
						instance.title = pb::ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.campos = pb::ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.need_commit = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 80:
						instance.need_bake = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 90:
						if(instance.tags == null)
							instance.tags = vim.Tags.DeserializeLengthDelimited(stream);
						else
							vim.Tags.DeserializeLengthDelimited(stream, instance.tags);
						continue;
					case 98:
						instance.file_name = pb::ProtocolParser.ReadString(stream);
						continue;
					case 106:
						if(instance.cloud_storage == null)
							instance.cloud_storage = vim.ProjectParams.ClouderStorage.DeserializeLengthDelimited(stream);
						else
							vim.ProjectParams.ClouderStorage.DeserializeLengthDelimited(stream, instance.cloud_storage);
						continue;
					case 112:
						instance.no_sync_vimed = (int)pb::ProtocolParser.ReadUInt64(stream);
						continue;
					case 122:
						instance.source_id_list.Add(pb::ProtocolParser.ReadString(stream));
						continue;
					default:
						pb::Key key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
							{
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							}
							case 16:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.main_scene_source_id = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 17:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.settings_file = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 18:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.skybox_file = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 19:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.watermark_file = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 20:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.settings_full_path = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 21:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.skybox_full_path = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
							case 22:
							if(key.WireType == pb::Wire.LengthDelimited)
							{
								instance.watermark_full_path = pb::ProtocolParser.ReadString(stream);
								continue;
							}
							continue;
						}
						pb::ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			
			// A field that crossed limit is rejected here.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Writes fields in field-number order. The four int fields are always written, even at -1,
		/// while strings and nested messages are written only when not null.
		/// </summary>
		public static void Serialize(global::System.IO.Stream stream, ProjectParams instance)
		{
			// Casting a negative int to ulong sign-extends it, so -1 is written as ulong.MaxValue,
			// which takes ten varint bytes and reads back as -1.
			stream.WriteByte(8);
			pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.revision);
			if (instance.bucket_name != null)
			{ 
				stream.WriteByte(18);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.bucket_name));
			}
			// A nested message is first serialized into a temporary MemoryStream so its byte
			// length is known, then written as key, varint length and bytes, the layout the
			// size-prefixed readers expect.
			if (instance.author != null)
			{
				stream.WriteByte(26);
				var msInstanceauthor = new global::System.IO.MemoryStream();
				try
				{
					vim.User.Serialize(msInstanceauthor, instance.author);
					uint sizeInstanceauthor = (uint)msInstanceauthor.Length;
					pb::ProtocolParser.WriteUInt32(stream, sizeInstanceauthor);
					// GetBuffer can return an array longer than the data, so the count limits the
					// write to the serialized bytes.
					stream.Write(msInstanceauthor.GetBuffer(), 0, (int)sizeInstanceauthor);
				}
				finally
				{
					// Disposed in finally so the temporary stream is released even if the nested
					// Serialize throws.
					msInstanceauthor.Dispose();
				}
			}
			if (instance.last_scene != null)
			{ 
				stream.WriteByte(34);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.last_scene));
			}
			if (instance.revit_file_path != null)
			{ 
				stream.WriteByte(42);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.revit_file_path));
			}
			if (instance.title != null)
			{ 
				stream.WriteByte(58);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.title));
			}
			if (instance.campos != null)
			{ 
				stream.WriteByte(66);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.campos));
			}
			// Keys 72 and 80 (fields 9 and 10) are written unconditionally, like revision.
			stream.WriteByte(72);
			pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.need_commit);
			stream.WriteByte(80);
			pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.need_bake);
			// tags uses the same buffer-then-prefix pattern as author.
			if (instance.tags != null)
			{
				stream.WriteByte(90);
				var msInstancetags = new global::System.IO.MemoryStream();
				try
				{
					vim.Tags.Serialize(msInstancetags, instance.tags);
					uint sizeInstancetags = (uint)msInstancetags.Length;
					pb::ProtocolParser.WriteUInt32(stream, sizeInstancetags);
					stream.Write(msInstancetags.GetBuffer(), 0, (int)sizeInstancetags);
				}
				finally
				{
					msInstancetags.Dispose();
				}
			}
			if (instance.file_name != null)
			{ 
				stream.WriteByte(98);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.file_name));
			}
			// cloud_storage is written the same way, with ClouderStorage.Serialize producing the
			// body.
			if (instance.cloud_storage != null)
			{
				stream.WriteByte(106);
				var msInstancecloud_storage = new global::System.IO.MemoryStream();
				try
				{
					vim.ProjectParams.ClouderStorage.Serialize(msInstancecloud_storage, instance.cloud_storage);
					uint sizeInstancecloud_storage = (uint)msInstancecloud_storage.Length;
					pb::ProtocolParser.WriteUInt32(stream, sizeInstancecloud_storage);
					stream.Write(msInstancecloud_storage.GetBuffer(), 0, (int)sizeInstancecloud_storage);
				}
				finally
				{
					msInstancecloud_storage.Dispose();
				}
			}
			// Key 112 (field 14) is always written.
			stream.WriteByte(112);
			pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.no_sync_vimed);
			// A null list and an empty list both write nothing, so both read back as an empty
			// list.
			if(instance.source_id_list != null)
			foreach(var item in instance.source_id_list)
			{
				stream.WriteByte(122);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(item));
			}
			// Fields 16 to 22 need two-byte key varints: (16 << 3) | 2 is 130, whose low seven
			// bits are 2 with the continuation bit set, giving 130, followed by 1 for the
			// remaining bit. Each later field adds 8 to the first byte, up to 178 for field 22.
			if (instance.main_scene_source_id != null)
			{
				stream.Write(new byte[]{130,1}, 0, 2);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.main_scene_source_id));
			}
			if (instance.settings_file != null)
			{
				stream.Write(new byte[]{138,1}, 0, 2);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.settings_file));
			}
			if (instance.skybox_file != null)
			{
				stream.Write(new byte[]{146,1}, 0, 2);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.skybox_file));
			}
			if (instance.watermark_file != null)
			{
				stream.Write(new byte[]{154,1}, 0, 2);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.watermark_file));
			}
			if (instance.settings_full_path != null)
			{
				stream.Write(new byte[]{162,1}, 0, 2);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.settings_full_path));
			}
			if (instance.skybox_full_path != null)
			{
				stream.Write(new byte[]{170,1}, 0, 2);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.skybox_full_path));
			}
			if (instance.watermark_full_path != null)
			{
				stream.Write(new byte[]{178,1}, 0, 2);
				pb::ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.watermark_full_path));
			}
		}
		
		/// <summary>
		/// Serializes into a MemoryStream and returns exactly the written bytes with no size
		/// prefix; Deserialize(byte[]) reads it back.
		/// </summary>
		public static byte[] SerializeToBytes(ProjectParams instance)
		{
			using (var ms = new global::System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
	
}
