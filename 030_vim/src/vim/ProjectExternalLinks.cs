/*
 * Holds a project's external link records (an email, a Procore link, a Box list of shortcuts and a
 * Forge link) and converts them to and from the protocol buffers wire format through the
 * SilentOrbit ProtocolParser helpers. Each message class follows one pattern: thin Deserialize
 * overloads create an instance, or wrap a byte array in a MemoryStream, and pass the work to a
 * stream reader. Nested messages are read through a length-delimited reader that stops at the byte
 * limit given by their prefix. Serialize writes each field as a key byte plus value, buffering
 * nested messages in a temporary MemoryStream so their length can be written first. Static
 * IsEquals and Clone compare and deep-copy the top-level record and its Procore, Box and Forge
 * links field by field.
 */
namespace vim {
	/// <summary>
	/// Top-level message with fields 1 to 4. Any of its properties may be null, and a null property
	/// is simply left out when serialized.
	/// </summary>
	public class ProjectExternalLinks {
		#region Properties
		/// <summary>
		/// Field 1, key 0xA. A null email is not written, while an empty string is written with a
		/// zero length prefix.
		/// </summary>
		public string email { get; set; }

		/// <summary>
		/// Field 2, key 0x12. When this field appears during deserialization, it is merged into any
		/// Procore object already set here.
		/// </summary>
		public ProjectExternalLinks.Procore procore { get; set; }

		/// <summary>
		/// Field 3, key 0x1A, holding the list of shortcuts.
		/// </summary>
		public ProjectExternalLinks.Box box { get; set; }

		/// <summary>
		/// Field 4, key 0x22.
		/// </summary>
		public ProjectExternalLinks.Forge forge { get; set; }
		#endregion

		/// <summary>
		/// Two nulls count as equal, and one null against one non-null does not. Otherwise the
		/// email is compared, and the three nested links through their own IsEquals methods.
		/// </summary>
		public static bool IsEquals(ProjectExternalLinks o0, ProjectExternalLinks o1) {
			if(o0 == null) {
				if(o1 == null) {
					return true;
				} else {
					return false;
				}
			} else {
				if(o1 == null) {
					return false;
				} else {
					// email
					if(!string.Equals(o0.email, o1.email)) {
						return false;
					}
					// procore
					if(!ProjectExternalLinks.Procore.IsEquals(o0.procore, o1.procore)) {
						return false;
					}
					// box
					if(!ProjectExternalLinks.Box.IsEquals(o0.box, o1.box)) {
						return false;
					}
					// forge
					if(!ProjectExternalLinks.Forge.IsEquals(o0.forge, o1.forge)) {
						return false;
					}
					return true;
				}
			}
		}

		/// <summary>Creates a deep copy of the given object</summary>
		public static ProjectExternalLinks Clone(ProjectExternalLinks _this) {
			if(_this == null) {
				return null;
			} else {
				// Strings are immutable, so sharing the email reference is enough; the nested
				// links go through their own Clone methods so the copy shares no mutable object
				// with the source.
				var that = new ProjectExternalLinks();
				that.email = _this.email;
				that.procore = ProjectExternalLinks.Procore.Clone(_this.procore);
				that.box = ProjectExternalLinks.Box.Clone(_this.box);
				that.forge = ProjectExternalLinks.Forge.Clone(_this.forge);
				return that;
			}
		}

		/// <summary>
		/// Reads until the stream ends, so the stream must hold exactly one top-level message; a
		/// message embedded in a larger stream must be read with DeserializeLengthDelimited
		/// instead.
		/// </summary>
		public static ProjectExternalLinks Deserialize(System.IO.Stream stream) {
			var instance = new ProjectExternalLinks();
			ProjectExternalLinks.Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the message body, in the form Serialize writes for
		/// nested fields.
		/// </summary>
		public static ProjectExternalLinks DeserializeLengthDelimited(System.IO.Stream stream) {
			var instance = new ProjectExternalLinks();
			ProjectExternalLinks.DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// The caller supplies the byte count. The stream must support Position, because the reader
		/// measures its progress against Position plus length.
		/// </summary>
		public static ProjectExternalLinks DeserializeLength(System.IO.Stream stream, int length) {
			var instance = new ProjectExternalLinks();
			ProjectExternalLinks.DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The buffer is wrapped in a MemoryStream that is disposed once parsing finishes; the
		/// returned object holds no reference to that stream.
		/// </summary>
		public static ProjectExternalLinks Deserialize(byte[] buffer) {
			var instance = new ProjectExternalLinks();
			using(var ms = new System.IO.MemoryStream(buffer))
				ProjectExternalLinks.Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges the buffer's fields into an existing instance: fields present in the buffer
		/// overwrite or merge, and fields absent from it keep their prior values.
		/// </summary>
		public static ProjectExternalLinks Deserialize(byte[] buffer, ProjectExternalLinks instance) {
			using(var ms = new System.IO.MemoryStream(buffer))
				ProjectExternalLinks.Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Each key byte is a protocol buffers tag, the field number shifted left three bits and
		/// ORed with the wire type. So 0xA, 0x12, 0x1A and 0x22 are fields 1 to 4 with wire type 2
		/// (length-delimited). Single-byte keys are matched directly, and anything else goes to the
		/// default branch.
		/// </summary>
		public static ProjectExternalLinks Deserialize(System.IO.Stream stream, ProjectExternalLinks instance) {
			while(true) {
				// ReadByte returns -1 only at the end of the stream, which is the only normal exit
				// from this loop.
				int keyByte = stream.ReadByte();
				if(keyByte == -1) {
					break;
				}
				switch(keyByte) {
					case 0xA:
					{
						// ReadString reads a varint length and then that many UTF-8 bytes. If
						// field 1 appears twice, the later value replaces the earlier one.
						instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					}
					case 0x12:
					{

						// When procore already exists, the new bytes are merged into it instead of
						// replacing it. This happens on a second occurrence of field 2 or when
						// reading into a filled instance, and fields absent from the later
						// occurrence keep their values.
						if(instance.procore == null) {
							instance.procore = ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream);
						} else {
							ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream, instance.procore);
						}
						break;
					}
					case 0x1A:
					{

						if(instance.box == null) {
							instance.box = ProjectExternalLinks.Box.DeserializeLengthDelimited(stream);
						} else {
							ProjectExternalLinks.Box.DeserializeLengthDelimited(stream, instance.box);
						}
						break;
					}
					case 0x22:
					{

						if(instance.forge == null) {
							instance.forge = ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream);
						} else {
							ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream, instance.forge);
						}
						break;
					}
					default:
					{
						// A key byte not matched above may be an unknown field or the first byte
						// of a multi-byte key; ReadKey finishes decoding the key from this byte
						// and the stream. Field number 0 is not allowed by protocol buffers, so it
						// marks corrupt input and stops parsing.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						// SkipKey moves past the value according to the key's wire type. Skipped
						// fields are not stored, so serializing the result drops them.
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			return instance;
		}

		public static ProjectExternalLinks DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks instance) {
			// The prefix is read as an unsigned varint and narrowed to int; DeserializeLength then
			// bounds the read to that many bytes.
			long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			return ProjectExternalLinks.DeserializeLength(stream, (int)length, instance);
		}

		public static ProjectExternalLinks DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks instance) {
			// Example: Position 10 and length 5 give limit 15, and the loop runs while Position is
			// below 15.
			long limit = stream.Position + length;
			while(stream.Position < limit) {
				int keyByte = stream.ReadByte();
				// Running out of bytes inside the declared length means a truncated message, so
				// this throws rather than stopping quietly as the unbounded reader does.
				if(keyByte ==- 1)
					throw new System.IO.EndOfStreamException();
				switch(keyByte) {
					case 0xA:
					{
						instance.email = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					}
					case 0x12:
					{

						if(instance.procore == null) {
							instance.procore = ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream);
						} else {
							ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream, instance.procore);
						}
						break;
					}
					case 0x1A:
					{

						if(instance.box == null) {
							instance.box = ProjectExternalLinks.Box.DeserializeLengthDelimited(stream);
						} else {
							ProjectExternalLinks.Box.DeserializeLengthDelimited(stream, instance.box);
						}
						break;
					}
					case 0x22:
					{

						if(instance.forge == null) {
							instance.forge = ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream);
						} else {
							ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream, instance.forge);
						}
						break;
					}
					default:
					{
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					}
				}
			}
			// A field whose value crosses the limit leaves Position beyond it. With limit 15, a
			// string ending at 17 leaves Position at 17 and this throws, instead of accepting
			// bytes that belong to the enclosing message.
			if(stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Fields are written in field-number order, with the same key bytes the readers match.
		/// instance must not be null, since its members are read at once.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, ProjectExternalLinks instance) {
			if(instance.email != null) {
				stream.WriteByte((byte)0xA);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.email));
			}
			if(instance.procore != null) {
				// The nested Procore is serialized into a temporary MemoryStream first, because
				// the length prefix must come before the body and is not known until the body is
				// written. Example: a 12-byte body is written as key 0x12, varint 12, then the 12
				// bytes.
				stream.WriteByte((byte)0x12);
				using(var ms = new System.IO.MemoryStream()) {
					ProjectExternalLinks.Procore.Serialize(ms, instance.procore);
					var data = ms.ToArray();
					// An array's Length is never negative, so the cast to uint keeps its value.
					uint length = (uint)data.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(data, 0, data.Length);
				}
			}
			if(instance.box != null) {
				stream.WriteByte((byte)0x1A);
				using(var ms = new System.IO.MemoryStream()) {
					ProjectExternalLinks.Box.Serialize(ms, instance.box);
					var data = ms.ToArray();
					uint length = (uint)data.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(data, 0, data.Length);
				}
			}
			if(instance.forge != null) {
				stream.WriteByte((byte)0x22);
				using(var ms = new System.IO.MemoryStream()) {
					ProjectExternalLinks.Forge.Serialize(ms, instance.forge);
					var data = ms.ToArray();
					uint length = (uint)data.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
					stream.Write(data, 0, data.Length);
				}
			}
		}

		/// <summary>
		/// Returns the encoded bytes, which Deserialize(byte[]) reads back.
		/// </summary>
		public static byte[] SerializeToBytes(ProjectExternalLinks instance) {
			using(var ms = new System.IO.MemoryStream()) {
				ProjectExternalLinks.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// A Box entry with two string fields: path_id is field 1 and name is field 2. It has no
		/// IsEquals or Clone of its own; Box compares and copies these two fields inline.
		/// </summary>
		public class Shortcut {
			#region Properties
			public string path_id { get; set; }

			public string name { get; set; }
			#endregion

			public static ProjectExternalLinks.Shortcut Deserialize(System.IO.Stream stream) {
				var instance = new ProjectExternalLinks.Shortcut();
				ProjectExternalLinks.Shortcut.Deserialize(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Shortcut DeserializeLengthDelimited(System.IO.Stream stream) {
				var instance = new ProjectExternalLinks.Shortcut();
				ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Shortcut DeserializeLength(System.IO.Stream stream, int length) {
				var instance = new ProjectExternalLinks.Shortcut();
				ProjectExternalLinks.Shortcut.DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectExternalLinks.Shortcut Deserialize(byte[] buffer) {
				var instance = new ProjectExternalLinks.Shortcut();
				using(var ms = new System.IO.MemoryStream(buffer))
					ProjectExternalLinks.Shortcut.Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.Shortcut Deserialize(byte[] buffer, ProjectExternalLinks.Shortcut instance) {
				using(var ms = new System.IO.MemoryStream(buffer))
					ProjectExternalLinks.Shortcut.Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Same loop as the top-level reader, but with only keys 0xA and 0x12. It reads to the
			/// end of the stream, which is why Box reads each entry through
			/// DeserializeLengthDelimited.
			/// </summary>
			public static ProjectExternalLinks.Shortcut Deserialize(System.IO.Stream stream, ProjectExternalLinks.Shortcut instance) {
				while(true) {
					int keyByte = stream.ReadByte();
					if(keyByte == -1) {
						break;
					}
					switch(keyByte) {
						case 0xA:
						{
							instance.path_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x12:
						{
							instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				return instance;
			}

			public static ProjectExternalLinks.Shortcut DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Shortcut instance) {
				long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				// The varint prefix written by Box.Serialize for each entry sets how far this
				// entry's fields extend.
				return ProjectExternalLinks.Shortcut.DeserializeLength(stream, (int)length, instance);
			}

			/// <summary>
			/// Bounded reader used for the entries inside a Box. Its limit and truncation checks
			/// work as in the top-level DeserializeLength.
			/// </summary>
			public static ProjectExternalLinks.Shortcut DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Shortcut instance) {
				long limit = stream.Position + length;
				while(stream.Position < limit) {
					int keyByte = stream.ReadByte();
					if(keyByte ==- 1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte) {
						case 0xA:
						{
							instance.path_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x12:
						{
							instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Null strings are skipped, so a shortcut with both fields null serializes to zero
			/// bytes, and Box then writes it as key 0xA followed by length 0.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Shortcut instance) {
				if(instance.path_id != null) {
					stream.WriteByte((byte)0xA);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.path_id));
				}
				if(instance.name != null) {
					stream.WriteByte((byte)0x12);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
				}
			}

			public static byte[] SerializeToBytes(ProjectExternalLinks.Shortcut instance) {
				using(var ms = new System.IO.MemoryStream()) {
					ProjectExternalLinks.Shortcut.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Link with two 64-bit ids, two names and optional connection settings. The ids are fields
		/// 1 and 5 with varint wire type (keys 0x8 and 0x28), the names are fields 2 and 3, and the
		/// settings are field 4.
		/// </summary>
		public class Procore {
			#region Properties
			public long relatedId { get; set; }

			public string externalCompanyName { get; set; }

			public string externalProjectName { get; set; }

			public ProjectExternalLinks.Procore.ConnectionSettings externalConnectionSettings { get; set; }

			/// <summary>
			/// Missing settings count as enabled: the result is true when no settings object exists
			/// or when procore_coordination_issues is any nonzero value. Example: settings present
			/// with value 0 give false; values 1 or -1 give true.
			/// </summary>
			public bool EnableCoordinationIssues {
				get {
					return externalConnectionSettings == null || externalConnectionSettings.procore_coordination_issues != 0;
				}
			}

			/// <summary>
			/// Same rule as EnableCoordinationIssues, applied to procore_documents.
			/// </summary>
			public bool EnableDocuments {
				get {
					return externalConnectionSettings == null || externalConnectionSettings.procore_documents != 0;
				}
			}

			public long externalCompanyId { get; set; }
			#endregion

			/// <summary>
			/// Compares the ids and names first, then the settings by their two ints, with null
			/// settings on both sides counting as equal. The settings check comes last, so its
			/// returns decide the result only after every other field has matched.
			/// </summary>
			public static bool IsEquals(ProjectExternalLinks.Procore o0, ProjectExternalLinks.Procore o1) {
				if(o0 == null) {
					if(o1 == null) {
						return true;
					} else {
						return false;
					}
				} else {
					if(o1 == null) {
						return false;
					} else {
						// relatedId
						if(!(o0.relatedId == o1.relatedId)) {
							return false;
						}
						// externalCompanyName
						if(!string.Equals(o0.externalCompanyName, o1.externalCompanyName)) {
							return false;
						}
						// externalCompanyId
						if(!(o0.externalCompanyId == o1.externalCompanyId)) {
							return false;
						}
						// externalProjectName
						if(!string.Equals(o0.externalProjectName, o1.externalProjectName)) {
							return false;
						}
						// externalConnectionSettings
						if(o0.externalConnectionSettings == null) {
							if(o1.externalConnectionSettings == null) {
								return true;
							} else {
								return false;
							}
						} else {
							if(o1.externalConnectionSettings == null) {
								return false;
							} else {
								if(!(o0.externalConnectionSettings.procore_coordination_issues == o1.externalConnectionSettings.procore_coordination_issues)) {
									return false;
								}
								if(!(o0.externalConnectionSettings.procore_documents == o1.externalConnectionSettings.procore_documents)) {
									return false;
								}
								return true;
							}
						}
					}
				}
			}

			/// <summary>Creates a deep copy of the given object</summary>
			public static ProjectExternalLinks.Procore Clone(ProjectExternalLinks.Procore _this) {
				// ConnectionSettings has no Clone method, so its two ints are copied into a new
				// object here; this keeps the copy's settings independent of the source.
				if(_this == null) {
					return null;
				} else {
					var that = new ProjectExternalLinks.Procore();
					that.relatedId = _this.relatedId;
					that.externalCompanyName = _this.externalCompanyName;
					that.externalCompanyId = _this.externalCompanyId;
					that.externalProjectName = _this.externalProjectName;
					if(_this.externalConnectionSettings != null) {
						that.externalConnectionSettings = new global::vim.ProjectExternalLinks.Procore.ConnectionSettings();
						that.externalConnectionSettings.procore_coordination_issues = _this.externalConnectionSettings.procore_coordination_issues;
						that.externalConnectionSettings.procore_documents = _this.externalConnectionSettings.procore_documents;
					}
					return that;
				}
			}

			public static ProjectExternalLinks.Procore Deserialize(System.IO.Stream stream) {
				var instance = new ProjectExternalLinks.Procore();
				ProjectExternalLinks.Procore.Deserialize(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Procore DeserializeLengthDelimited(System.IO.Stream stream) {
				var instance = new ProjectExternalLinks.Procore();
				ProjectExternalLinks.Procore.DeserializeLengthDelimited(stream, instance);
				// Used by the top-level readers for field 2, so only the bytes named by the prefix
				// are consumed.
				return instance;
			}

			public static ProjectExternalLinks.Procore DeserializeLength(System.IO.Stream stream, int length) {
				var instance = new ProjectExternalLinks.Procore();
				ProjectExternalLinks.Procore.DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectExternalLinks.Procore Deserialize(byte[] buffer) {
				var instance = new ProjectExternalLinks.Procore();
				using(var ms = new System.IO.MemoryStream(buffer))
					ProjectExternalLinks.Procore.Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.Procore Deserialize(byte[] buffer, ProjectExternalLinks.Procore instance) {
				using(var ms = new System.IO.MemoryStream(buffer))
					ProjectExternalLinks.Procore.Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.Procore Deserialize(System.IO.Stream stream, ProjectExternalLinks.Procore instance) {
				while(true) {
					int keyByte = stream.ReadByte();
					if(keyByte == -1) {
						break;
					}
					switch(keyByte) {
						case 0x8:
						{
							// The varint is read as unsigned and cast to long, which reverses the
							// (ulong) cast in Serialize. A negative id written as a ten-byte
							// varint therefore comes back with its sign: -5 becomes 2^64-5 on the
							// wire and -5 again here.
							instance.relatedId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							break;
						}
						case 0x12:
						{
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x1A:
						{
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x22:
						{

							// Merges into existing settings, as the top-level reader does for its
							// nested links.
							if(instance.externalConnectionSettings == null) {
								instance.externalConnectionSettings = ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream);
							} else {
								ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream, instance.externalConnectionSettings);
							}
							break;
						}
						case 0x28:
						{
							// Field 5 is placed after the settings only to follow field numbers;
							// in the stream it may come in any position.
							instance.externalCompanyId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							break;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				return instance;
			}

			public static ProjectExternalLinks.Procore DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Procore instance) {
				// Reads the varint prefix that Procore.Serialize's caller writes before the body.
				long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				return ProjectExternalLinks.Procore.DeserializeLength(stream, (int)length, instance);
			}

			/// <summary>
			/// Bounded reader used when Procore is nested in the top-level message. It throws on
			/// truncation or overrun as described for the top-level DeserializeLength.
			/// </summary>
			public static ProjectExternalLinks.Procore DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Procore instance) {
				long limit = stream.Position + length;
				while(stream.Position < limit) {
					int keyByte = stream.ReadByte();
					if(keyByte ==- 1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte) {
						case 0x8:
						{
							instance.relatedId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							break;
						}
						case 0x12:
						{
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x1A:
						{
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x22:
						{

							if(instance.externalConnectionSettings == null) {
								instance.externalConnectionSettings = ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream);
							} else {
								ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream, instance.externalConnectionSettings);
							}
							break;
						}
						case 0x28:
						{
							instance.externalCompanyId = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							break;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Unlike the string fields, relatedId and externalCompanyId are always written, even
			/// when zero, so every serialized Procore carries keys 0x8 and 0x28. Example: relatedId
			/// 300 is written as 0x8 followed by the varint bytes 0xAC 0x02.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Procore instance) {
				stream.WriteByte((byte)0x8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.relatedId);
				if(instance.externalCompanyName != null) {
					stream.WriteByte((byte)0x12);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.externalCompanyName));
				}
				if(instance.externalProjectName != null) {
					stream.WriteByte((byte)0x1A);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.externalProjectName));
				}
				// The settings body is buffered in its own MemoryStream so its length is known
				// before it is written after key 0x22.
				if(instance.externalConnectionSettings != null) {
					stream.WriteByte((byte)0x22);
					using(var ms = new System.IO.MemoryStream()) {
						ProjectExternalLinks.Procore.ConnectionSettings.Serialize(ms, instance.externalConnectionSettings);
						var data = ms.ToArray();
						uint length = (uint)data.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(data, 0, data.Length);
					}
				}
				stream.WriteByte((byte)0x28);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.externalCompanyId);
			}

			public static byte[] SerializeToBytes(ProjectExternalLinks.Procore instance) {
				using(var ms = new System.IO.MemoryStream()) {
					ProjectExternalLinks.Procore.Serialize(ms, instance);
					return ms.ToArray();
				}
			}

			/// <summary>
			/// Two int flags stored as varint fields 1 and 2 (keys 0x8 and 0x10). Procore's Enable
			/// properties treat any nonzero value as on.
			/// </summary>
			public class ConnectionSettings {
				#region Properties
				public int procore_coordination_issues { get; set; }

				public int procore_documents { get; set; }
				#endregion

				public static ProjectExternalLinks.Procore.ConnectionSettings Deserialize(System.IO.Stream stream) {
					var instance = new ProjectExternalLinks.Procore.ConnectionSettings();
					ProjectExternalLinks.Procore.ConnectionSettings.Deserialize(stream, instance);
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings DeserializeLengthDelimited(System.IO.Stream stream) {
					var instance = new ProjectExternalLinks.Procore.ConnectionSettings();
					ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLengthDelimited(stream, instance);
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings DeserializeLength(System.IO.Stream stream, int length) {
					var instance = new ProjectExternalLinks.Procore.ConnectionSettings();
					ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLength(stream, length, instance);
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings Deserialize(byte[] buffer) {
					var instance = new ProjectExternalLinks.Procore.ConnectionSettings();
					using(var ms = new System.IO.MemoryStream(buffer))
						ProjectExternalLinks.Procore.ConnectionSettings.Deserialize(ms, instance);
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings Deserialize(byte[] buffer, ProjectExternalLinks.Procore.ConnectionSettings instance) {
					using(var ms = new System.IO.MemoryStream(buffer))
						ProjectExternalLinks.Procore.ConnectionSettings.Deserialize(ms, instance);
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings Deserialize(System.IO.Stream stream, ProjectExternalLinks.Procore.ConnectionSettings instance) {
					while(true) {
						int keyByte = stream.ReadByte();
						if(keyByte == -1) {
							break;
						}
						switch(keyByte) {
							case 0x8:
							{
								// The value is read as a 64-bit varint and narrowed to int. A
								// negative int written by Serialize, such as -1 sent as
								// 0xFFFFFFFFFFFFFFFF, casts back to -1.
								instance.procore_coordination_issues = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								break;
							}
							case 0x10:
							{
								instance.procore_documents = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								break;
							}
							default:
							{
								var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
							}
						}
					}
					return instance;
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Procore.ConnectionSettings instance) {
					// Procore's readers reach this through key 0x22, so the prefix bounds the two
					// flag fields.
					long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
					return ProjectExternalLinks.Procore.ConnectionSettings.DeserializeLength(stream, (int)length, instance);
				}

				public static ProjectExternalLinks.Procore.ConnectionSettings DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Procore.ConnectionSettings instance) {
					long limit = stream.Position + length;
					while(stream.Position < limit) {
						int keyByte = stream.ReadByte();
						if(keyByte ==- 1)
							throw new System.IO.EndOfStreamException();
						switch(keyByte) {
							case 0x8:
							{
								instance.procore_coordination_issues = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								break;
							}
							case 0x10:
							{
								instance.procore_documents = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								break;
							}
							default:
							{
								var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
								if(key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								break;
							}
						}
					}
					if(stream.Position != limit)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}

				/// <summary>
				/// Both fields are always written, even when 0, so an encoded ConnectionSettings is
				/// never empty. It takes at least four bytes: one key byte and one varint byte per
				/// field.
				/// </summary>
				public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Procore.ConnectionSettings instance) {
					stream.WriteByte((byte)0x8);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.procore_coordination_issues);
					stream.WriteByte((byte)0x10);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.procore_documents);
				}

				public static byte[] SerializeToBytes(ProjectExternalLinks.Procore.ConnectionSettings instance) {
					using(var ms = new System.IO.MemoryStream()) {
						ProjectExternalLinks.Procore.ConnectionSettings.Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Holds repeated field 1 of Shortcut entries, each encoded as its own length-delimited
		/// message under key 0xA.
		/// </summary>
		public class Box {
			#region Properties
			public System.Collections.Generic.List<ProjectExternalLinks.Shortcut> shortcuts { get; set; }
			#endregion

			/// <summary>
			/// Lists are compared in order, element by element, on path_id and name, after first
			/// requiring equal counts; so [a, b] and [b, a] are unequal. A null list and an empty
			/// list are unequal, and a null element matches only a null element at the same index.
			/// </summary>
			public static bool IsEquals(ProjectExternalLinks.Box o0, ProjectExternalLinks.Box o1) {
				if(o0 == null) {
					if(o1 == null) {
						return true;
					} else {
						return false;
					}
				} else {
					if(o1 == null) {
						return false;
					} else {
						// shortcuts
						if(o0.shortcuts == null) {
							if(o1.shortcuts == null) {
								return true;
							} else {
								return false;
							}
						} else {
							if(o1.shortcuts == null) {
								return false;
							} else {
								if(!(o0.shortcuts.Count == o1.shortcuts.Count)) {
									return false;
								}
								for(int i = 0; i < o0.shortcuts.Count; i++) {
									vim.ProjectExternalLinks.Shortcut __e0 = o0.shortcuts[i];
									vim.ProjectExternalLinks.Shortcut __e1 = o1.shortcuts[i];
									if(__e0 == null) {
										if(__e1 == null) {
									    	continue;
									    } else {
									    	return false;
									    }
									}
									if(__e1 == null) {
										return false;
									}
									if(!string.Equals(__e0.path_id, __e1.path_id)) {
										return false;
									}
									if(!string.Equals(__e0.name, __e1.name)) {
										return false;
									}
								}
								return true;
							}
						}
					}
				}
			}

			/// <summary>Creates a deep copy of the given object</summary>
			public static ProjectExternalLinks.Box Clone(ProjectExternalLinks.Box _this) {
				if(_this == null) {
					return null;
				} else {
					// Each shortcut is rebuilt from its two strings, so the copy's list and
					// entries are new objects, while a null list stays null.
					var that = new ProjectExternalLinks.Box();
					if(_this.shortcuts != null) {
						that.shortcuts = new System.Collections.Generic.List<global::vim.ProjectExternalLinks.Shortcut>();
						foreach(var __e in _this.shortcuts) {
							that.shortcuts.Add(new global::vim.ProjectExternalLinks.Shortcut(){path_id = __e.path_id,name = __e.name});
						}
					}
					return that;
				}
			}

			public static ProjectExternalLinks.Box Deserialize(System.IO.Stream stream) {
				var instance = new ProjectExternalLinks.Box();
				ProjectExternalLinks.Box.Deserialize(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Box DeserializeLengthDelimited(System.IO.Stream stream) {
				var instance = new ProjectExternalLinks.Box();
				ProjectExternalLinks.Box.DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Box DeserializeLength(System.IO.Stream stream, int length) {
				var instance = new ProjectExternalLinks.Box();
				ProjectExternalLinks.Box.DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectExternalLinks.Box Deserialize(byte[] buffer) {
				var instance = new ProjectExternalLinks.Box();
				using(var ms = new System.IO.MemoryStream(buffer))
					ProjectExternalLinks.Box.Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.Box Deserialize(byte[] buffer, ProjectExternalLinks.Box instance) {
				using(var ms = new System.IO.MemoryStream(buffer))
					ProjectExternalLinks.Box.Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// The list is created before reading, so any Box produced by these readers has a
			/// non-null shortcuts list, even for an empty message. Repeated key 0xA entries are
			/// appended, so reading into an instance that already has entries adds to them rather
			/// than replacing them.
			/// </summary>
			public static ProjectExternalLinks.Box Deserialize(System.IO.Stream stream, ProjectExternalLinks.Box instance) {
				if(instance.shortcuts == null)
					instance.shortcuts = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
				while(true) {
					int keyByte = stream.ReadByte();
					if(keyByte == -1) {
						break;
					}
					switch(keyByte) {
						case 0xA:
						{
							// Each entry carries its own length prefix, so
							// DeserializeLengthDelimited stops exactly at the entry's end before
							// the next key is read.
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							break;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				return instance;
			}

			/// <summary>
			/// Creates the list before reading the prefix, as the other Box readers do, so a
			/// zero-length body still yields an empty list.
			/// </summary>
			public static ProjectExternalLinks.Box DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Box instance) {
				if(instance.shortcuts == null)
					instance.shortcuts = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
				long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				return ProjectExternalLinks.Box.DeserializeLength(stream, (int)length, instance);
			}

			/// <summary>
			/// Bounded reader used when Box is nested in the top-level message. Entries are
			/// appended until Position reaches the limit, and the same overrun check applies.
			/// </summary>
			public static ProjectExternalLinks.Box DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Box instance) {
				if(instance.shortcuts == null)
					instance.shortcuts = new System.Collections.Generic.List<ProjectExternalLinks.Shortcut>();
				long limit = stream.Position + length;
				while(stream.Position < limit) {
					int keyByte = stream.ReadByte();
					if(keyByte ==- 1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte) {
						case 0xA:
						{
							instance.shortcuts.Add(ProjectExternalLinks.Shortcut.DeserializeLengthDelimited(stream));
							break;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Each entry is written as its own key 0xA plus a length-prefixed body, which is the
			/// repeated-field encoding. A null or empty list writes nothing, and reading that back
			/// gives an empty list, not null.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Box instance) {
				if(instance.shortcuts != null) {
					foreach(var __item in instance.shortcuts) {
						stream.WriteByte((byte)0xA);
						using(var ms = new System.IO.MemoryStream()) {
							ProjectExternalLinks.Shortcut.Serialize(ms, __item);
							var data = ms.ToArray();
							uint length = (uint)data.Length;
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							stream.Write(data, 0, data.Length);
						}
					}
				}
			}

			public static byte[] SerializeToBytes(ProjectExternalLinks.Box instance) {
				using(var ms = new System.IO.MemoryStream()) {
					ProjectExternalLinks.Box.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Link whose ids are stored as strings. All four fields are length-delimited strings
		/// (fields 1 to 4, keys 0xA, 0x12, 0x1A and 0x22), and each is left out when null.
		/// </summary>
		public class Forge {
			#region Properties
			public string relatedIdString { get; set; }

			public string externalCompanyName { get; set; }

			public string externalProjectName { get; set; }

			public string externalCompanyIdString { get; set; }
			#endregion

			/// <summary>
			/// All four strings are compared with ordinal string.Equals, where two nulls are equal;
			/// the order of the checks does not change the result.
			/// </summary>
			public static bool IsEquals(ProjectExternalLinks.Forge o0, ProjectExternalLinks.Forge o1) {
				if(o0 == null) {
					if(o1 == null) {
						return true;
					} else {
						return false;
					}
				} else {
					if(o1 == null) {
						return false;
					} else {
						// relatedIdString
						if(!string.Equals(o0.relatedIdString, o1.relatedIdString)) {
							return false;
						}
						// externalCompanyName
						if(!string.Equals(o0.externalCompanyName, o1.externalCompanyName)) {
							return false;
						}
						// externalCompanyIdString
						if(!string.Equals(o0.externalCompanyIdString, o1.externalCompanyIdString)) {
							return false;
						}
						// externalProjectName
						if(!string.Equals(o0.externalProjectName, o1.externalProjectName)) {
							return false;
						}
						return true;
					}
				}
			}

			/// <summary>Creates a deep copy of the given object</summary>
			public static ProjectExternalLinks.Forge Clone(ProjectExternalLinks.Forge _this) {
				if(_this == null) {
					return null;
				} else {
					// Copying each field is a full copy here, since every field is an immutable
					// string.
					var that = new ProjectExternalLinks.Forge();
					that.relatedIdString = _this.relatedIdString;
					that.externalCompanyName = _this.externalCompanyName;
					that.externalCompanyIdString = _this.externalCompanyIdString;
					that.externalProjectName = _this.externalProjectName;
					return that;
				}
			}

			public static ProjectExternalLinks.Forge Deserialize(System.IO.Stream stream) {
				var instance = new ProjectExternalLinks.Forge();
				ProjectExternalLinks.Forge.Deserialize(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Forge DeserializeLengthDelimited(System.IO.Stream stream) {
				var instance = new ProjectExternalLinks.Forge();
				ProjectExternalLinks.Forge.DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectExternalLinks.Forge DeserializeLength(System.IO.Stream stream, int length) {
				var instance = new ProjectExternalLinks.Forge();
				ProjectExternalLinks.Forge.DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectExternalLinks.Forge Deserialize(byte[] buffer) {
				var instance = new ProjectExternalLinks.Forge();
				using(var ms = new System.IO.MemoryStream(buffer))
					ProjectExternalLinks.Forge.Deserialize(ms, instance);
				return instance;
			}

			public static ProjectExternalLinks.Forge Deserialize(byte[] buffer, ProjectExternalLinks.Forge instance) {
				using(var ms = new System.IO.MemoryStream(buffer))
					ProjectExternalLinks.Forge.Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream; each of the four string keys overwrites its
			/// property, so a repeated key keeps its last value.
			/// </summary>
			public static ProjectExternalLinks.Forge Deserialize(System.IO.Stream stream, ProjectExternalLinks.Forge instance) {
				while(true) {
					int keyByte = stream.ReadByte();
					if(keyByte == -1) {
						break;
					}
					switch(keyByte) {
						case 0xA:
						{
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x12:
						{
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x1A:
						{
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x22:
						{
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				return instance;
			}

			public static ProjectExternalLinks.Forge DeserializeLengthDelimited(System.IO.Stream stream, ProjectExternalLinks.Forge instance) {
				long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				// The prefix is an unsigned varint narrowed to int, giving the byte count for the
				// bounded reader below.
				return ProjectExternalLinks.Forge.DeserializeLength(stream, (int)length, instance);
			}

			/// <summary>
			/// Bounded reader used when Forge is nested in the top-level message. It throws on a
			/// truncated body or on a field that runs past the limit.
			/// </summary>
			public static ProjectExternalLinks.Forge DeserializeLength(System.IO.Stream stream, int length, ProjectExternalLinks.Forge instance) {
				long limit = stream.Position + length;
				while(stream.Position < limit) {
					int keyByte = stream.ReadByte();
					if(keyByte ==- 1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte) {
						case 0xA:
						{
							instance.relatedIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x12:
						{
							instance.externalCompanyName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x1A:
						{
							instance.externalProjectName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						case 0x22:
						{
							instance.externalCompanyIdString = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						}
						default:
						{
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
						}
					}
				}
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}

			/// <summary>
			/// Writes fields in field-number order. An object with every field null serializes to
			/// an empty byte array, which reads back as a Forge with all fields null.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ProjectExternalLinks.Forge instance) {
				if(instance.relatedIdString != null) {
					stream.WriteByte((byte)0xA);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.relatedIdString));
				}
				if(instance.externalCompanyName != null) {
					stream.WriteByte((byte)0x12);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.externalCompanyName));
				}
				if(instance.externalProjectName != null) {
					stream.WriteByte((byte)0x1A);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.externalProjectName));
				}
				if(instance.externalCompanyIdString != null) {
					stream.WriteByte((byte)0x22);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.externalCompanyIdString));
				}
			}

			public static byte[] SerializeToBytes(ProjectExternalLinks.Forge instance) {
				using(var ms = new System.IO.MemoryStream()) {
					ProjectExternalLinks.Forge.Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
	}
}
