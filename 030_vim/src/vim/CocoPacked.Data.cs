// WARNING! This is a SilentOrbit code-generated class file!
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{

		public partial class Comment
		{
            /// <summary>
            /// Members are numbered from 0 in declaration order, so Text is 0, Attachment 1,
            /// Differences 2 and Markups 3. That number is what goes on the wire as field 1, so
            /// reordering or inserting members changes how stored comments decode.
            /// </summary>
            public enum CommentType { Text, Attachment, Differences, Markups }

            /// <summary>
            /// Reads one comment whose bytes are preceded by a varint length, fills the given
            /// instance in place and returns it. Single-byte keys for fields 1 to 15 are matched
            /// directly in the first switch. Any other key goes to ReadKey, which decodes the
            /// two-byte keys of fields 16 to 23 and skips fields it does not know. After the loop,
            /// AfterDeserialize rebuilds GUID from the guid string.
            /// </summary>
            public static Comment DeserializeLengthDelimited(System.IO.Stream stream, SMarker.Comment instance)
			{
				// Only type and the two differences halves are reset here; every other field keeps
				// its previous value unless the stream contains it. An existing markups list is
				// kept, so markups decoded here are appended after whatever it already holds.
				instance.type = CommentType.Text;
				instance.differences0 = Field0.None;
                if (instance.markups == null) instance.markups = new List<Markup>();
                instance.differences1 = Field1.None;
                // The prefix is relative, so adding the current position turns it into an absolute
                // end offset. A prefix of 40 read while the stream stands at 100 makes the loop
                // stop at 140.
                long length = ProtocolParser.ReadUInt32(stream);
				length += stream.Position;
				while (stream.Position < length)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();

					// Each case value is a complete key byte: the field number shifted left by
					// three, OR'd with the wire type. So 8 is field 1 as a varint, 18 is field 2
					// length-delimited, 66 is field 8 length-delimited and 122 is field 15
					// length-delimited. A matching case reads its value and continues the loop, so
					// the key never reaches ReadKey.
					switch (keyByte)
					{
                        case 8: {			
							// A number outside the declared members still casts into CommentType
							// without error and produces an unnamed enum value.
							instance.type = (SMarker.Comment.CommentType)ProtocolParser.ReadUInt64(stream);
							continue; }
                        case 18:
                        {
							instance.reporter = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 26:
                        {
							instance.guid = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 32: {			
							// The varint holds DateTime.Ticks exactly as Serialize writes it, so
							// the kind does not survive the trip; a DateTime built from ticks
							// alone comes back as Unspecified.
							instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
							continue; }
                        case 42:
                        {
							instance.author = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 50:
                        {
							instance.text = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 58:
                        {
							instance.mime_type = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 66: {			
							// LinksStruct is a struct, so it is passed by ref; the decoder then
							// writes original and small straight into this instance's links field
							// instead of into a copy.
							LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
							continue; }
                        case 72: {			
							instance.size = (Int64)ProtocolParser.ReadUInt64(stream);
							continue; }
                        case 82:
                        {
							instance.filename = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 90:
                        {
                            instance.buffer_original = ProtocolParser.ReadBytes(stream);
							continue;
                        }
                        case 98:
                        {
							instance.buffer_small = ProtocolParser.ReadBytes(stream);
							continue;
                        }
                        case 104: {			
							// Field 13 carries only the low 32 bits of the combined differences
							// value; field 21 supplies the high half.
							instance.differences0 = (SMarker.Field0)ProtocolParser.ReadUInt64(stream);
							continue; }
                        case 114:
                        {
                            // An existing Diff is refilled in place rather than replaced, so any
                            // other holder of the same object sees the new values.
                            if (instance.prev_marker == null) instance.prev_marker = SMarker.Diff.DeserializeLengthDelimited(stream); else SMarker.Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
							continue;
                        }
                        case 122:
                        {
                            if (instance.new_marker == null) instance.new_marker = SMarker.Diff.DeserializeLengthDelimited(stream); else SMarker.Diff.DeserializeLengthDelimited(stream, instance.new_marker);
							continue;
                        }
					}

					// Reached only when the key byte matched none of the cases above. That
					// includes every field numbered 16 or higher, because their keys take two
					// bytes. ReadKey uses this first byte plus the continuation bytes to rebuild
					// the field number and wire type.
					SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					// These case labels are field numbers, not key bytes. Case 18 here is
					// sub_markups, while key byte 18 in the switch above was reporter, which is
					// field 2.
					switch (key.Field)
					{
						// An unknown field is skipped according to its wire type, and break
						// returns to the while loop, which reads the next key.
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
                        // Field number 0 is not valid in protocol buffers, so a key that decodes
                        // to it means the reader is out of step with the data.
                        case 0:
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        case 16:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							// The varint is cast back to Int32, which undoes the sign extension
							// done when writing. An id of -1 goes out as 0xFFFFFFFFFFFFFFFF and
							// truncates back to -1 here.
							instance.id = (Int32)ProtocolParser.ReadUInt64(stream);
							continue;
                        }
                        case 17:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
							// Each occurrence of field 17 carries one markup, so repeated keys
							// build the list in stream order.
							instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
							continue;
                        }
                        case 18:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
							instance.sub_markups = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 19:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
							// As with the Diff fields, an existing InternalProperties object is
							// refilled rather than replaced.
							if (instance.internal_properties == null) instance.internal_properties = SMarker.InternalProperties.DeserializeLengthDelimited(stream); else SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
							continue;
                        }
                        case 20:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							instance.sub_markups_type = (Int32)ProtocolParser.ReadUInt64(stream);
							continue;
                        }
                        case 21:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							instance.differences1 = (SMarker.Field1)ProtocolParser.ReadUInt64(stream);
							continue;
                        }
                        case 22:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							instance.clash_sync = ProtocolParser.ReadBool(stream);
							continue;
                        }
                        case 23:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							instance.rclash_sync = ProtocolParser.ReadBool(stream);
							continue;
                        }
					}
				}
				// A nested field that reads beyond the end leaves the position past it, so the
				// position must be exactly equal to the end, not merely at or past it.
				if (stream.Position != length)
					throw new InvalidOperationException("Read past max limit");
				// This must run after all fields are in, because it derives GUID from guid, and
				// guid may appear anywhere in the stream.
				instance.AfterDeserialize();
				return instance;
			}

            /// <summary>
            /// Decodes the same way as DeserializeLengthDelimited, but the caller supplies the byte
            /// count instead of a prefix, so the data starts directly with the first key. A length
            /// of 30 given at position 0 reads until position 30 and must end exactly there.
            /// </summary>
            public static Comment DeserializeLength(System.IO.Stream stream, int length, SMarker.Comment instance)
			{
				instance.type = CommentType.Text;
				instance.differences0 = Field0.None;
                if (instance.markups == null) instance.markups = new List<Markup>();
                instance.differences1 = Field1.None;
                long endPosition = stream.Position + length;
				while (stream.Position < endPosition)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					switch (keyByte)
					{
                        case 8: {			
							instance.type = (SMarker.Comment.CommentType)ProtocolParser.ReadUInt64(stream);
							continue; }
                        case 18:
                        {
							instance.reporter = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 26:
                        {
							instance.guid = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 32: {			
							instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
							continue; }
                        case 42:
                        {
							instance.author = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 50:
                        {
							instance.text = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 58:
                        {
							instance.mime_type = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 66: {			
							LinksStruct.DeserializeLengthDelimited(stream, ref instance.links);
							continue; }
                        case 72: {			
							instance.size = (Int64)ProtocolParser.ReadUInt64(stream);
							continue; }
                        case 82:
                        {
							instance.filename = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 90:
                        {
                            instance.buffer_original = ProtocolParser.ReadBytes(stream);
							continue;
                        }
                        case 98:
                        {
							instance.buffer_small = ProtocolParser.ReadBytes(stream);
							continue;
                        }
                        case 104: {			
							instance.differences0 = (SMarker.Field0)ProtocolParser.ReadUInt64(stream);
							continue; }
                        case 114:
                        {
                            if (instance.prev_marker == null) instance.prev_marker = SMarker.Diff.DeserializeLengthDelimited(stream); else SMarker.Diff.DeserializeLengthDelimited(stream, instance.prev_marker);
							continue;
                        }
                        case 122:
                        {
                            if (instance.new_marker == null) instance.new_marker = SMarker.Diff.DeserializeLengthDelimited(stream); else SMarker.Diff.DeserializeLengthDelimited(stream, instance.new_marker);
							continue;
                        }
					}
					// As in the length-delimited reader, the two-byte keys of fields 16 to 23 and
					// all unknown fields end up here.
					SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
                        case 0:
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        case 16:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							instance.id = (Int32)ProtocolParser.ReadUInt64(stream);
							continue;
                        }
                        case 17:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
							instance.markups.Add(SMarker.Markup.DeserializeLengthDelimited(stream));
							continue;
                        }
                        case 18:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
							instance.sub_markups = ProtocolParser.ReadString(stream);
							continue;
                        }
                        case 19:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited) break;
							if (instance.internal_properties == null) instance.internal_properties = SMarker.InternalProperties.DeserializeLengthDelimited(stream); else SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
							continue;
                        }
                        case 20:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							instance.sub_markups_type = (Int32)ProtocolParser.ReadUInt64(stream);
							continue;
                        }
                        case 21:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							instance.differences1 = (SMarker.Field1)ProtocolParser.ReadUInt64(stream);
							continue;
                        }
                        case 22:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							instance.clash_sync = ProtocolParser.ReadBool(stream);
							continue;
                        }
                        case 23:
                        {
                            if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint) break;
							instance.rclash_sync = ProtocolParser.ReadBool(stream);
							continue;
                        }
					}
				}
				if (stream.Position != endPosition)
					throw new InvalidOperationException("Read past max limit");
				instance.AfterDeserialize();
				return instance;
			}

            /// <summary>
            /// Writes the comment without a length prefix, in field order 1 to 23. Numeric and bool
            /// fields are always written, even when zero or false. Strings, byte arrays and nested
            /// messages are written only when non-null, so on reading, such a field keeps whatever
            /// the target instance already held. BeforeSerialize runs first so the guid string
            /// reflects GUID.
            /// </summary>
            public static void Serialize(System.IO.Stream stream, SMarker.Comment instance)
			{
				instance.BeforeSerialize();

                // Key byte 8 is field 1 as a varint; the enum's numeric value follows it.
                stream.WriteByte((byte)8);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
                string __reporter = (string)instance.reporter;
                if (__reporter != null)
                {
                    stream.WriteByte((byte)18);
                    // A string goes out as a varint byte count followed by its UTF-8 bytes, the
                    // layout that ReadString reads back.
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__reporter));
                }
                string __guid = (string)instance.guid;
                if (__guid != null)
                {
                    stream.WriteByte((byte)26);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__guid));
                }
                stream.WriteByte((byte)32);
                // created is stored as its raw tick count; the readers build a new DateTime from
                // the same ticks.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
                string __author = (string)instance.author;
                if (__author != null)
                {
                    stream.WriteByte((byte)42);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__author));
                }
                string __text = (string)instance.text;
                if (__text != null)
                {
                    stream.WriteByte((byte)50);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__text));
                }
                string __mime_type = (string)instance.mime_type;
                if (__mime_type != null)
                {
                    stream.WriteByte((byte)58);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__mime_type));
                }
                // links is a struct and is always written, even when both of its strings are null.
                // In that case the nested length is 0, and only key 66 and a zero byte go out.
                stream.WriteByte((byte)66);
                // The nested message is built in a scratch MemoryStream first, because its length
                // must be written before its bytes.
                using (System.IO.MemoryStream __links_stream = new System.IO.MemoryStream())
				{
                    LinksStruct.Serialize(__links_stream, instance.links);
					uint __links_size = (uint)__links_stream.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __links_size);
					// GetBuffer returns the stream's internal array, which can be longer than the
					// data written, so the count limits the copy to the real size.
					stream.Write(__links_stream.GetBuffer(), 0, (int)__links_size);
				}
                stream.WriteByte((byte)72);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
                string __filename = (string)instance.filename;
                if (__filename != null)
                {
                    stream.WriteByte((byte)82);
                    ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__filename));
                }
                byte[] _buffer_original = instance.buffer_original;
				if (_buffer_original != null)
				{
					stream.WriteByte((byte)90);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, _buffer_original);
				}
                byte[] _buffer_small = (byte[])instance.buffer_small;
				if (_buffer_small != null)
				{
					stream.WriteByte((byte)98);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, _buffer_small);
				}
                // differences0 holds the low 32 bits of differences; the high half goes out later
                // as field 21.
                stream.WriteByte((byte)104);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.differences0);
                Diff _prev_marker = (Diff)instance.prev_marker;
				if (_prev_marker != null)
				{
					stream.WriteByte((byte)114);
					using (System.IO.MemoryStream __prev_marker_stream = new System.IO.MemoryStream())
					{
						Diff.Serialize(__prev_marker_stream, _prev_marker);
						uint __prev_marker_size = (uint)__prev_marker_stream.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __prev_marker_size);
						stream.Write(__prev_marker_stream.GetBuffer(), 0, (int)__prev_marker_size);
					}
				}
                Diff _new_marker = (Diff)instance.new_marker;
				if (_new_marker != null)
				{
					stream.WriteByte((byte)122);
					using (System.IO.MemoryStream __new_marker_stream = new System.IO.MemoryStream())
					{
						Diff.Serialize(__new_marker_stream, _new_marker);
						uint __new_marker_size = (uint)__new_marker_stream.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __new_marker_size);
						stream.Write(__new_marker_stream.GetBuffer(), 0, (int)__new_marker_size);
					}
				}

                // Fields from 16 up need a two-byte varint key. 0x80 0x01 is 128, which is field
                // 16 shifted left by three with wire type 0. The later pairs follow the same rule:
                // 0x8A 0x01 is 138, which is field 17 with wire type 2.
                stream.Write(new byte[] { 0x80, 0x01 }, 0, 2);
                // A negative id is sign-extended to 64 bits here, so it takes ten varint bytes;
                // the reader's Int32 cast restores it.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
                // A null list and an empty list both produce no field 17 entries, and both decode
                // back to an empty list.
                if (instance.markups != null)
                {
                    foreach (Markup __instance_markups in instance.markups)
                    {
                        stream.Write(new byte[] { 0x8A, 0x01 }, 0, 2);
                        using (System.IO.MemoryStream __markups_stream = new System.IO.MemoryStream())
                        {
                            SMarker.Markup.Serialize(__markups_stream, __instance_markups);
                            uint __markups_size = (uint)__markups_stream.Length;
                            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __markups_size);
                            stream.Write(__markups_stream.GetBuffer(), 0, (int)__markups_size);
                        }
                    }
                }
                string __sub_markups = (string)instance.sub_markups;
				if (__sub_markups != null)
				{
                    stream.Write(new byte[] { 0x92, 0x01 }, 0, 2);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__sub_markups));
				}
                InternalProperties __internal_properties = (InternalProperties)instance.internal_properties;
				if (__internal_properties != null)
				{
                    stream.Write(new byte[] { 0x9A, 0x01 }, 0, 2);
					using (System.IO.MemoryStream __internal_properties_stream = new System.IO.MemoryStream())
					{
						InternalProperties.Serialize(__internal_properties_stream, __internal_properties);
						uint __internal_properties_size = (uint)__internal_properties_stream.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, __internal_properties_size);
						stream.Write(__internal_properties_stream.GetBuffer(), 0, (int)__internal_properties_size);
					}
				}
                // 0xA0 0x01 is 160, field 20 as a varint. The next three pairs encode fields 21,
                // 22 and 23, all of them varints.
                stream.Write(new byte[] { 0xA0, 0x01 }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.sub_markups_type);
                stream.Write(new byte[] { 0xA8, 0x01 }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.differences1);
                stream.Write(new byte[] { 0xB0, 0x01 }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.clash_sync);
                stream.Write(new byte[] { 0xB8, 0x01 }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.rclash_sync);
            }

			/// <summary>
			/// Returns a new array holding exactly the bytes Serialize wrote, with no length
			/// prefix; ToArray copies only the used part of the stream.
			/// </summary>
			public static byte[] SerializeToBytes(SMarker.Comment instance)
			{
				using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

            /// <summary>
            /// Copies GUID into its string form before writing. An empty GUID leaves guid
            /// unchanged, so a string that failed to parse is saved as it was read.
            /// </summary>
            public void update_guid()
            {
                if (GUID != Guid.Empty)
                    guid = GUID.ToString();
            }

            /// <summary>
            /// Rebuilds GUID from the guid string after reading. A null, empty or unparseable
            /// string gives Guid.Empty rather than an exception.
            /// </summary>
            public void update_GUID()
            {
                if (string.IsNullOrEmpty(guid))
                {
                    GUID = Guid.Empty;
                }
                else
                {
                    try
                    {
                        GUID = new Guid(guid);
                    }
                    catch
                    {
                        GUID = Guid.Empty;
                    }
                }
            }

            public void BeforeSerialize()
            {
                update_guid();
            }

            public void AfterDeserialize()
            {
                update_GUID();
            }

            /// <summary>
            /// Joins the two 32-bit enum halves, stored on the wire as fields 13 and 21, into one
            /// 64-bit flag value. Setting 0x0000000500000003 stores differences0 = 3 and
            /// differences1 = 5, and reading then gives back 0x500000003.
            /// </summary>
            public Marker.Field differences
            {
                // Casting differences0 to UInt32 zero-extends it, so the upper 32 bits of the
                // combined value come only from differences1.
                get { return (Marker.Field)((UInt32)this.differences0 | (Int64)this.differences1 << 32); }
                set { this.differences0 = (Field0)((UInt64)value & 0xffffffff); this.differences1 = (Field1)(((UInt64)value >> 32) & 0xffffffff); }
            }

            /// <summary>
            /// Creates the property holder on first use. When set returns false and the holder is
            /// then empty, it is dropped back to null, so Serialize writes no field 19 at all.
            /// </summary>
            public void InternalPropertySet(string key, byte[] value)
            {
                if (internal_properties == null) internal_properties = new InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    // Clean Empty InternalProperties for optimization
                    if (internal_properties.isEmpty()) internal_properties = null;
                }
            }
            /// <summary>
            /// Same holder handling as the byte array overload, for a string value.
            /// </summary>
            public void InternalPropertySet(string key, string value)
            {
                if (internal_properties == null) internal_properties = new InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    // Clean Empty InternalProperties for optimization
                    if (internal_properties.isEmpty()) internal_properties = null;
                }
            }
            /// <summary>
            /// Same holder handling as the byte array overload, for a Guid value.
            /// </summary>
            public void InternalPropertySet(string key, Guid value)
            {
                if (internal_properties == null) internal_properties = new InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    // Clean Empty InternalProperties for optimization
                    if (internal_properties.isEmpty()) internal_properties = null;
                }
            }

            /// <summary>
            /// value is preset so callers get null together with false when the comment has no
            /// internal properties.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out byte[] value)
            {
                value = null;
                if (internal_properties == null) return false;
                return internal_properties.tryGet(key, out value);
            }
            public bool InternalPropertyTryGet(string key, out string value)
            {
                value = null;
                if (internal_properties == null) return false;
                return internal_properties.tryGet(key, out value);
            }
            /// <summary>
            /// Here Guid.Empty takes the place that null has in the other overloads.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out Guid value)
            {
                value = Guid.Empty;
                if (internal_properties == null) return false;
                return internal_properties.tryGet(key, out value);
            }

            /// <summary>
            /// Whether a small version exists is decided from mime_type alone, through
            /// Marker.BaseAttachmentComment.
            /// </summary>
            public bool ExistSmall()
            { return Marker.BaseAttachmentComment.ExistSmall(mime_type); }

            /// <summary>
            /// Copies every field from s by plain assignment. Reference fields such as the markups
            /// list and the Diff and InternalProperties objects therefore end up shared by both
            /// comments, and a change made through one is seen through the other. Both GUID and
            /// guid are copied, and differences goes through the property so both halves follow.
            /// </summary>
            public void from(SMarker.Comment s)
            {
                this.type = s.type;
                this.reporter = s.reporter;
                this.GUID = s.GUID;
                this.guid = s.guid;
                this.id = s.id;
                this.created = s.created;
                this.author = s.author;
                this.text = s.text;
                this.links = s.links;
                this.mime_type = s.mime_type;
                this.size = s.size;
                this.filename = s.filename;
                this.data_original = s.data_original;
                this.data_small = s.data_small;
                this.differences = s.differences;
                this.prev_marker= s.prev_marker;
                this.new_marker = s.new_marker;
                this.markups = s.markups;
                this.sub_markups = s.sub_markups;
                this.internal_properties = s.internal_properties;
                this.sub_markups_type = s.sub_markups_type;
                this.clash_sync = s.clash_sync;
                this.rclash_sync = s.rclash_sync;
            }

            /// <summary>
            /// Turns this comment into a fresh differences record: empty flags, two new Diff
            /// objects, a new GUID, and a creation time in UTC shifted by
            /// ralveto.Utils.LocalClockOffset seconds. update_guid is called at once so the guid
            /// string matches GUID before any serialization. Returns this, so the call can be
            /// chained after a constructor.
            /// </summary>
            public Comment initDifferences(string reporter)
            {
                this.type = CommentType.Differences;
                differences = Marker.Field.None;
                this.prev_marker = new Diff();
                this.new_marker = new Diff();
                GUID = Guid.NewGuid();
                created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
                this.reporter = reporter;
                update_guid();
                return this;
            }

            /// <summary>
            /// Builds a generic name that keeps only the last extension of the file name.
            /// "photo.jpeg" with small true gives "small.jpeg", and "backup.tar.gz" with small
            /// false gives "origin.gz". A name without a dot, such as "README", gives just "small"
            /// or "origin". Null or empty input is returned unchanged.
            /// </summary>
            static public string attachmentShortName(string FileName, bool small)
            {
                string filename = FileName;
                string small_text = "small";
                string origin_text = "origin";
                if (string.IsNullOrEmpty(filename)) return filename;
                int pos = filename.LastIndexOf('.');
                if (pos >= 0)
                {
                    string ext = filename.Substring(pos);
                    return small ? small_text + ext : origin_text + ext;
                }
                return small ? small_text : origin_text;
            }

            public string attachmentShortName(bool small)
            { return attachmentShortName(filename, small); }

            /// <summary>
            /// Holds the two link strings carried in field 8, stored as fields 1 and 2 inside it,
            /// together with its own decoders and encoder. Being a struct it is copied on
            /// assignment, which is why the decoders take it by ref.
            /// </summary>
            public struct LinksStruct
			{
                public string original { get; set; }
                public string small { get; set; }

				public static LinksStruct Deserialize(System.IO.Stream stream)
				{
					LinksStruct instance = new LinksStruct();
					Deserialize(stream, ref instance);
					return instance;
				}

				public static LinksStruct DeserializeLengthDelimited(System.IO.Stream stream)
				{
					LinksStruct instance = new LinksStruct();
					DeserializeLengthDelimited(stream, ref instance);
					return instance;
				}
				public static LinksStruct DeserializeLength(System.IO.Stream stream, int length)
				{
					LinksStruct instance = new LinksStruct();
					DeserializeLength(stream, length, ref instance);
					return instance;
				}

				public static LinksStruct Deserialize(byte[] buffer)
				{
					LinksStruct instance = new LinksStruct();
					using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
						Deserialize(ms, ref instance);
					return instance;
				}

				/// <summary>
				/// The instance is filled through ref, and a copy of the filled struct is also
				/// returned.
				/// </summary>
				public static LinksStruct Deserialize(byte[] buffer, ref LinksStruct instance)
				{
					using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
						Deserialize(ms, ref instance);
					return instance;
				}

				/// <summary>
				/// Reads until the stream ends, with no length prefix, so it suits a buffer that
				/// holds just this struct. Key 10 is field 1 and key 18 is field 2, both
				/// length-delimited strings.
				/// </summary>
				public static LinksStruct Deserialize(System.IO.Stream stream, ref LinksStruct instance)
				{
					while (true)
					{
						int data = stream.ReadByte();
						if (data == -1)
							break;
    
						switch (data)
						{
							case 10: {
								instance.original = ProtocolParser.ReadString(stream);
								continue;
                            }
							case 18: {
								instance.small = ProtocolParser.ReadString(stream);
								continue;
                            }
						}

						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)data, stream);
						switch (key.Field)
						{
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
					}
					return instance;
				}

                /// <summary>
                /// Reads a varint length first and stops at exactly that many bytes further on;
                /// this is the form the Comment decoders use for field 8.
                /// </summary>
                public static LinksStruct DeserializeLengthDelimited(System.IO.Stream stream, ref LinksStruct instance)
				{
					long length = ProtocolParser.ReadUInt32(stream);
					length += stream.Position;
					while (stream.Position < length)
					{
						int data = stream.ReadByte();
						if (data == -1) throw new EndOfStreamException();

						switch (data)
						{
							case 10: {
								instance.original = ProtocolParser.ReadString(stream);
								continue;
                            }
							case 18: {
								instance.small = ProtocolParser.ReadString(stream);
								continue;
                            }
						}

						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)data, stream);
						switch (key.Field)
						{
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
					}
					if (stream.Position != length)
						throw new InvalidOperationException("Read past max limit");
					return instance;
				}

				/// <summary>
				/// Like the length-delimited form, but the caller supplies the byte count and the
				/// data starts directly with a key.
				/// </summary>
				public static LinksStruct DeserializeLength(System.IO.Stream stream, int length, ref LinksStruct instance)
				{
                    long limit = stream.Position + length;
					while (stream.Position < limit)
					{
						int data = stream.ReadByte();
						if (data == -1)
							throw new System.IO.EndOfStreamException();

						switch (data)
						{
							case 10: {
								instance.original = ProtocolParser.ReadString(stream);
								continue;
                            }
							case 18: {
								instance.small = ProtocolParser.ReadString(stream);
								continue;
                            }
						}
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)data, stream);
						switch (key.Field)
						{
							default:
								ProtocolParser.SkipKey(stream, key);
								break;
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
					}
					if (stream.Position != limit)
						throw new InvalidOperationException("Read past max limit");
					return instance;
				}

				/// <summary>
				/// Only non-null strings are written, so a struct with both strings null serializes
				/// to zero bytes.
				/// </summary>
				public static void Serialize(System.IO.Stream stream, LinksStruct instance)
				{
				string __original = (string)instance.original;
				if (__original != null)
				{
                    stream.WriteByte((byte)10);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__original));
				}
				string __small = (string)instance.small;
				if (__small != null)
				{
                    stream.WriteByte((byte)18);
					ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(__small));
				}
				}

				public static byte[] SerializeToBytes(LinksStruct instance)
				{
					using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
					{
						Serialize(ms, instance);
						return ms.ToArray();
					}
				}
            }
			
		}

	}

}
