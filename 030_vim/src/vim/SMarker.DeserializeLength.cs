/*
 * Reads an SMarker from a protocol buffers stream into an instance the caller supplies, stopping
 * after a given number of bytes. Before reading, it resets the three enum fields to their defaults
 * and creates any list that is null. A reused instance therefore keeps its earlier list items and
 * nested objects, and its scalars change only when their field appears. Each loop pass reads one
 * key byte. Fields 1 to 15 fit in that single byte and are matched directly, while higher field
 * numbers need a multi-byte key decoded by ReadKey and are then matched on field number and wire
 * type. Nested messages go to their own DeserializeLengthDelimited methods, and unknown fields are
 * skipped so the stream stays aligned on the next key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// Consumes exactly length bytes from the stream's current position and returns the same
		/// instance it was given. The stream must support Position, because both the loop bound and
		/// the final check use it. It throws EndOfStreamException if the stream ends before the
		/// limit, IOException on field number 0, and InvalidOperationException if the last field
		/// read ends beyond the limit.
		/// </summary>
		public static SMarker DeserializeLength(Stream stream, int length, SMarker instance)
		{
			// The reader wraps the same stream and is used only for the fixed32 float in field 63.
			// BinaryReader reads little-endian, which is the byte order protocol buffers uses for
			// fixed32 values.
			var reader = new BinaryReader(stream);
			// Lists are created only when missing. An existing list is not cleared, so repeated
			// fields decoded here are appended after whatever the instance already holds.
			if (instance.lines == null)
				instance.lines = new List<Line>();
			// Unlike the lists, the enum fields are reset every time, so a reused instance gets
			// Open status unless field 15 is present in this message.
			instance.status = StatusEnum.Open;
			if (instance.watchers == null)
				instance.watchers = new List<string>();
			// Visibility falls back to All when field 21 is absent from the message.
			instance.visibility = VisibilityEnum.All;
			if (instance.tags == null)
				instance.tags = new List<string>();
			if (instance.comments == null)
				instance.comments = new List<Comment>();
			if (instance.selections == null)
				instance.selections = new List<Selection>();
			if (instance.sectioncuts == null)
				instance.sectioncuts = new List<Plane>();
			if (instance.markups == null)
				instance.markups = new List<Markup>();
			// Priority falls back to None when field 53 is absent from the message.
			instance.priority = PriorityEnum.None;
			if (instance.selection_names == null)
				instance.selection_names = new List<SelectionName>();
			// The limit is an absolute stream position: with Position 100 and length 40, reading
			// stops once Position reaches 140. A length of 0 skips the loop entirely, so only the
			// defaults and AfterDeserialize apply.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				// A protocol buffers key is a varint of (field number << 3) | wire type. For
				// fields 1 to 15 with small wire types the key is one byte below 128, which is why
				// the outer switch can match the raw byte.
				var key = stream.ReadByte();
				// ReadByte returns -1 only at end of stream, meaning the data ended before the
				// declared length was consumed.
				if (key == -1)
					throw new EndOfStreamException();
				switch (key)
				{
					// 8 is field 1 with wire type 0 (varint): 1 << 3 | 0.
					case 8:
						// The cast to int keeps only the low 32 bits in an unchecked context, so a
						// varint of 4294967297 becomes 1.
						instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// 18 is field 2 with wire type 2 (length-delimited): 2 << 3 | 2 = 18.
					case 18:
						instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// 32 is field 4 as a varint, taken as a DateTime tick count. A value above
					// long.MaxValue turns negative after the cast, and any tick count outside
					// DateTime's range makes the constructor throw ArgumentOutOfRangeException.
					case 32:
						instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					// 42 here is the key byte for field 5, length-delimited (5 << 3 | 2). It is
					// not field number 42, which is handled in the inner switch.
					case 42:
						if (instance.camera == null)
						{
							instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
						}
						else
						{
							// When a camera already exists, the overload taking an instance reads
							// into that object rather than allocating a new one.
							CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						}

						continue;
					// 50 is field 6, length-delimited, handled the same way as the camera.
					case 50:
						if (instance.snapshot == null)
						{
							instance.snapshot = Snapshot.DeserializeLengthDelimited(stream);
						}
						else
						{
							Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
						}

						continue;
					// 56 is field 7 as a varint, read as a bool.
					case 56:
						instance.unread = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					// 64 is field 8 as a varint, truncated to int the same way as id.
					case 64:
						instance.unread_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 74:
						instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// 80 is field 10 as a varint, converted to a DateTime from ticks.
					case 80:
						instance.t_reporter = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					// 90 is field 11, length-delimited. Each occurrence adds one Line, so the list
					// grows with every repeat of the field.
					case 90:
						instance.lines.Add(Line.DeserializeLengthDelimited(stream));
						continue;
					case 96:
						instance.t_lines = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 106:
						instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 112:
						instance.t_title = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					// 120 is field 15 as a varint, the highest field number whose key fits in one
					// byte. The cast to StatusEnum is not range-checked, so an unknown number is
					// stored as is.
					case 120:
						instance.status = (StatusEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// Any other byte is either the first byte of a multi-byte key or a single-byte
					// key whose field or wire type differs from the cases above, for example field
					// 1 sent as length-delimited (key 10).
					default:
						// ReadKey receives the byte already consumed so it can finish decoding the
						// varint key from the stream. For example, bytes 0x80 0x01 give 128, which
						// is field 16 with wire type 0.
						var fieldKey = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
						// Inner cases are field numbers, not key bytes, and each one checks the
						// wire type before reading anything.
						switch (fieldKey.Field)
						{
							// Field 0 is never valid in protocol buffers, so a zero field number
							// means the stream is not positioned on a key.
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							// Field number 42 has the key 42 << 3 = 336, which takes two bytes on
							// the wire and so cannot collide with the outer case 42.
							case 42:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_camera = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								// continue moves on to the next key. Only the break above falls
								// through to the SkipKey after this switch.
								continue;
							case 43:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_snapshot = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 16:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_status = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 17:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								else
									break;
								continue;
							case 18:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_assigned = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 19:
								// Field 19 is repeated: each string read is appended to watchers.
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								else
									break;
								continue;
							case 20:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_watchers = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 21:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.visibility = (VisibilityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								else
									break;
								continue;
							case 22:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_visibility = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 23:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								else
									break;
								continue;
							case 24:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_tags = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							// deadline uses the same tick conversion and range limits as the other
							// DateTime fields.
							case 25:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.deadline = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 26:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_deadline = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							// Each Comment message becomes a new list entry. On a reused instance,
							// earlier entries stay ahead of the new ones.
							case 27:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.comments.Add(Comment.DeserializeLengthDelimited(stream));
								else
									break;
								continue;
							case 28:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.last_changes = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 29:
								// Truncated to int the same way as id.
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.last_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								else
									break;
								continue;
							case 30:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.last_request_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								else
									break;
								continue;
							case 31:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.selections.Add(Selection.DeserializeLengthDelimited(stream));
								else
									break;
								continue;
							// Case order carries no meaning here. The switch matches on value, and
							// fields may arrive in any order in the stream.
							case 44:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_selections = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 32:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
								else
									break;
								continue;
							case 45:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_sectioncuts = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 33:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									// For this singular nested message, a repeated field 33 is
									// read into the existing Sheet object instead of replacing it.
									if (instance.sheet == null)
									{
										instance.sheet = Sheet.DeserializeLengthDelimited(stream);
									}
									else
									{
										Sheet.DeserializeLengthDelimited(stream, instance.sheet);
									}
								}
								else
								{
									break;
								}
								continue;
							case 46:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_sheet = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 34:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.clash == null)
									{
										instance.clash = Clash.DeserializeLengthDelimited(stream);
									}
									else
									{
										Clash.DeserializeLengthDelimited(stream, instance.clash);
									}
								}
								else
								{
									break;
								}
								continue;
							case 47:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_clash = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 35:
								// version is a varint truncated to int.
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								else
									break;
								continue;
							case 36:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
								else
									break;
								continue;
							case 37:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_markups = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 38:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.markups_comment_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								else
									break;
								continue;
							case 39:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.vis_select == null)
									{
										instance.vis_select = VisSelect.DeserializeLengthDelimited(stream);
									}
									else
									{
										VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
									}
								}
								else
								{
									break;
								}
								continue;
							case 48:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_vis_select = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 40:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.color_select == null)
									{
										instance.color_select = ColorSelect.DeserializeLengthDelimited(stream);
									}
									else
									{
										ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
									}
								}
								else
								{
									break;
								}
								continue;
							case 49:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_color_select = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 41:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.phase_select == null)
									{
										instance.phase_select = PhaseSelect.DeserializeLengthDelimited(stream);
									}
									else
									{
										PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
									}
								}
								else
								{
									break;
								}
								continue;
							case 50:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_phase_select = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 51:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.selection_storage == null)
									{
										instance.selection_storage = SelectionStorage.DeserializeLengthDelimited(stream);
									}
									else
									{
										SelectionStorage.DeserializeLengthDelimited(stream, instance.selection_storage);
									}
								}
								else
								{
									break;
								}
								continue;
							case 52:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.clash_storage == null)
									{
										instance.clash_storage = ClashStorage.DeserializeLengthDelimited(stream);
									}
									else
									{
										ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
									}
								}
								else
								{
									break;
								}
								continue;
							// The value is cast without checking that it names a defined
							// PriorityEnum member.
							case 53:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.priority = (PriorityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								else
									break;
								continue;
							case 54:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_priority = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 55:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.bind3d == null)
									{
										instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
									}
									else
									{
										Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
									}
								}
								else
								{
									break;
								}
								continue;
							case 56:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_bind3d = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 57:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.internal_properties == null)
									{
										instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
									}
									else
									{
										InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
									}
								}
								else
								{
									break;
								}
								continue;
							case 58:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_internal_properties = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 59:
								// stamp_color is a varint truncated to int.
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.stamp_color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								else
									break;
								continue;
							case 60:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_stamp_color = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 61:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.stamp_abbr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								else
									break;
								continue;
							case 62:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_stamp_abbr = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 63:
								// Field 63 is the only fixed32 field. It is read as four bytes
								// through the BinaryReader, not as a varint.
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Fixed32)
									instance.stamp_scale = reader.ReadSingle();
								else
									break;
								continue;
							case 64:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_stamp_scale = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 65:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.procore == null)
									{
										instance.procore = Procore.DeserializeLengthDelimited(stream);
									}
									else
									{
										Procore.DeserializeLengthDelimited(stream, instance.procore);
									}
								}
								else
								{
									break;
								}
								continue;
							case 66:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_procore = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 67:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.pin == null)
									{
										instance.pin = Pin.DeserializeLengthDelimited(stream);
									}
									else
									{
										Pin.DeserializeLengthDelimited(stream, instance.pin);
									}
								}
								else
								{
									break;
								}
								continue;
							case 68:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_pin = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 69:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.cde_links == null)
									{
										instance.cde_links = CDELinks.DeserializeLengthDelimited(stream);
									}
									else
									{
										CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
									}
								}
								else
								{
									break;
								}
								continue;
							case 70:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_cde_links = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 71:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.compare_sheet == null)
									{
										instance.compare_sheet = CompareSheet.DeserializeLengthDelimited(stream);
									}
									else
									{
										CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
									}
								}
								else
								{
									break;
								}
								continue;
							case 72:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.t_compare_sheet = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 73:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.visual_operations == null)
									{
										instance.visual_operations = VisualOperations.DeserializeLengthDelimited(stream);
									}
									else
									{
										VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
									}
								}
								else
								{
									break;
								}
								continue;
							case 74:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_visual_operations = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							// Each SelectionName message appends one entry to selection_names.
							case 75:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									instance.selection_names.Add(SelectionName.DeserializeLengthDelimited(stream));
								else
									break;
								continue;
							case 76:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_selection_names = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 77:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.selection_name_storage == null)
									{
										instance.selection_name_storage = SelectionNameStorage.DeserializeLengthDelimited(stream);
									}
									else
									{
										SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_name_storage);
									}
								}
								else
								{
									break;
								}
								continue;
							case 78:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.rclash == null)
									{
										instance.rclash = RClash.DeserializeLengthDelimited(stream);
									}
									else
									{
										RClash.DeserializeLengthDelimited(stream, instance.rclash);
									}
								}
								else
								{
									break;
								}
								continue;
							case 79:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_rclash = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							case 80:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.rclash_storage == null)
									{
										instance.rclash_storage = RClashStorage.DeserializeLengthDelimited(stream);
									}
									else
									{
										RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
									}
								}
								else
								{
									break;
								}
								continue;
							case 81:
								// Field 81 is a varint read as a bool.
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance.status_auto = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								else
									break;
								continue;
							case 82:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
								{
									if (instance.prop == null)
									{
										instance.prop = Prop.DeserializeLengthDelimited(stream);
									}
									else
									{
										Prop.DeserializeLengthDelimited(stream, instance.prop);
									}
								}
								else
								{
									break;
								}
								continue;
							case 83:
								if (fieldKey.WireType == SilentOrbit.ProtocolBuffers.Wire.Varint)
									instance._t_prop = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								else
									break;
								continue;
							// Unknown field numbers are skipped according to their wire type, so
							// fields this reader does not handle are passed over without stopping
							// the read.
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, fieldKey);
								continue;
						}
						// A known field with an unexpected wire type breaks out of the inner
						// switch and is skipped the same way, so the position stays aligned.
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, fieldKey);
						continue;
				}
			}

			// The loop exits once Position reaches or passes the limit. Landing past it means the
			// last field's data ran beyond the declared length, for example a limit of 140 with a
			// string ending at 145.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			// Runs after every field and default has been applied, just before the instance is
			// returned.
			instance.AfterDeserialize();
			// The object passed in is returned, so a caller that kept its own reference can ignore
			// the result.
			return instance;
		}
	}
}
