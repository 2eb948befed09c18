/*
 * Reads one length-prefixed protobuf message from a stream into an existing SMarker, filling
 * scalar fields, nested messages and repeated lists one field at a time. It first makes sure each
 * list it may append to exists and resets status, visibility and priority to their defaults. It
 * then reads a varint length and loops over key/value pairs until exactly that many bytes have
 * been consumed. Single-byte keys for field numbers 1 to 15 are matched directly. Larger field
 * numbers go through a second switch on the decoded field number, which also checks the wire type,
 * and AfterDeserialize runs once the whole message has been read.
 */
using System;

namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// Merges into the passed instance rather than building a fresh object. Lists are appended
		/// to and existing nested objects are updated in place. Any field missing from the stream
		/// keeps the value the instance already had, except status, visibility and priority, which
		/// are reset below. The stream must be positioned at the length prefix and must support
		/// Position, because the end of the message is tracked by byte offset.
		/// </summary>
		public static SMarker DeserializeLengthDelimited(System.IO.Stream stream, SMarker instance)
		{
			// The reader is used only for the fixed32 float in field 63. BinaryReader.ReadSingle
			// takes four bytes in little-endian order, which matches protobuf fixed32 encoding;
			// all other values are read straight from the stream through ProtocolParser.
			var br = new System.IO.BinaryReader(stream);
			// Absolute stream offset where this message ends; it is set once from the length
			// prefix and compared on each turn of the loop.
			long pos;

			// Lists are created only when missing, so a list that already holds items keeps them
			// and new repeated entries go after them. Reading the same bytes twice into one
			// instance leaves each list with its entries twice.
			if (instance.lines == null)
				instance.lines = new System.Collections.Generic.List<Line>();
			// These three enum fields are reset before reading, so a message that omits them
			// yields the default value rather than whatever the instance held before.
			instance.status = StatusEnum.Open;
			if (instance.watchers == null)
				instance.watchers = new System.Collections.Generic.List<string>();
			instance.visibility = VisibilityEnum.All;
			if (instance.tags == null)
				instance.tags = new System.Collections.Generic.List<string>();
			if (instance.comments == null)
				instance.comments = new System.Collections.Generic.List<Comment>();
			if (instance.selections == null)
				instance.selections = new System.Collections.Generic.List<Selection>();
			if (instance.sectioncuts == null)
				instance.sectioncuts = new System.Collections.Generic.List<Plane>();
			if (instance.markups == null)
				instance.markups = new System.Collections.Generic.List<Markup>();
			instance.priority = PriorityEnum.None;
			if (instance.selection_names == null)
				instance.selection_names = new System.Collections.Generic.List<SelectionName>();
			
			// The prefix is a varint byte count that excludes its own bytes, so adding the
			// position after reading it gives the end offset. Example: at position 10 a one-byte
			// prefix of 30 leaves the stream at 11, so pos becomes 41 and the loop stops when
			// Position reaches 41.
			pos = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			pos += stream.Position;
			while (true)
			{
				// This check runs before each key read, so a message of length zero reads no keys
				// at all. Landing exactly on pos ends the loop. Being past it means a value or
				// nested message consumed bytes that belong to whatever follows, and an exception
				// is thrown instead of returning a mixed-up object.
				if (stream.Position >= pos)
				{
					if (stream.Position == pos)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				// Running out of bytes before pos is reached means the stream is shorter than its
				// length prefix claimed.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				// Each case value is a whole protobuf key byte: the field number shifted left by
				// three, ORed with the wire type. Example: 8 is field 1 with wire type 0 (varint),
				// and 18 is field 2 with wire type 2 (length-delimited). Only field numbers up to
				// 15 fit in one key byte, so these cases cover fields 1 to 15 with their expected
				// wire types. Any other byte, including a known field sent with a different wire
				// type, falls to default.
				switch (keyByte)
				{
					case 8:
						// The varint is read as 64 bits and narrowed to int.
						instance.id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.author = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 32:
						// Timestamps are stored as the raw tick count of DateTime. The unsigned
						// value is cast to long and passed to the DateTime(long) constructor,
						// which throws ArgumentOutOfRangeException for counts outside its range; a
						// value of 0 gives DateTime.MinValue.
						instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					// Key 42 is field 5, length-delimited. When no camera exists yet, one is
					// created through the one-argument overload. Otherwise the existing camera is
					// filled in place through the two-argument overload, so its fields that are
					// absent from this occurrence stay as they were.
					case 42:
						if (instance.camera == null)
						{
							instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
						}
						else
						{
							CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						}
						continue;
					// Key 50 is field 6, length-delimited, and follows the same create-or-merge
					// rule as the camera.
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
					case 56:
						// Key 56 is field 7, a varint decoded as a boolean.
						instance.unread = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 64:
						instance.unread_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 74:
						instance.reporter = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.t_reporter = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 90:
						// Key 90 is field 11, length-delimited. Each occurrence adds one Line, so
						// the list order follows the order in the stream.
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
					case 120:
						// Key 120 is field 15, the highest field number that has a one-byte key.
						// The varint is cast to the enum without checking that a matching member
						// exists, so an unknown number is stored as read.
						instance.status = (StatusEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// A key byte with the high bit set is the first byte of a multi-byte
						// varint key, and ReadKey combines it with the following bytes into a
						// field number and wire type. Example: field 16 as a varint has key 128,
						// sent as bytes 0x80 0x01, so keyByte is 128 and ReadKey reads the 0x01.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// The cases here are decoded field numbers, not key bytes: field 42 below
						// is a varint timestamp, unrelated to key byte 42 above, which is field 5.
						// Case order does not matter to the switch, which is why timestamp fields
						// numbered 42 to 50 sit next to the values they belong with.
						switch (key.Field)
						{
							case 0:
								// Field number 0 is not valid in protobuf, so reaching it means
								// the key bytes were misread or the data is not this message.
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 42:
								// A wire type mismatch breaks out of this switch to the SkipKey
								// call after it, instead of decoding the value the wrong way. Each
								// case below follows this pattern with its own expected wire type.
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_camera = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 43:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_snapshot = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 16:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_status = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 17:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							case 18:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_assigned = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 19:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Each field-19 entry appends one string, so two entries produce
								// two items in watchers.
								instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								continue;
							case 20:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_watchers = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 21:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.visibility = (VisibilityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 22:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_visibility = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 23:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
								continue;
							case 24:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_tags = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 25:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.deadline = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 26:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_deadline = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 27:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Each field-27 entry is a separate length-delimited Comment and
								// adds one element to the list.
								instance.comments.Add(Comment.DeserializeLengthDelimited(stream));
								continue;
							case 28:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_changes = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 29:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 30:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.last_request_order_comments = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 31:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Field 31 entries accumulate in selections in stream order, after
								// any items the list already held.
								instance.selections.Add(Selection.DeserializeLengthDelimited(stream));
								continue;
							case 44:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_selections = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 32:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
								continue;
							case 45:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_sectioncuts = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 33:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Once the wire-type check passes, field 33 uses the same
								// create-or-merge rule as the one-byte nested fields.
								if (instance.sheet == null)
								{
									instance.sheet = Sheet.DeserializeLengthDelimited(stream);
								}
								else
								{
									Sheet.DeserializeLengthDelimited(stream, instance.sheet);
								}
								continue;
							case 46:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_sheet = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 34:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.clash == null)
								{
									instance.clash = Clash.DeserializeLengthDelimited(stream);
								}
								else
								{
									Clash.DeserializeLengthDelimited(stream, instance.clash);
								}
								continue;
							case 47:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_clash = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 35:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								// This value is narrowed to int like the other int fields.
								instance.version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 36:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
								continue;
							case 37:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_markups = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 38:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.markups_comment_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							case 39:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.vis_select == null)
								{
									instance.vis_select = VisSelect.DeserializeLengthDelimited(stream);
								}
								else
								{
									VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
								}
								continue;
							case 48:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_vis_select = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 40:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.color_select == null)
								{
									instance.color_select = ColorSelect.DeserializeLengthDelimited(stream);
								}
								else
								{
									ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
								}
								continue;
							case 49:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_color_select = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 41:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.phase_select == null)
								{
									instance.phase_select = PhaseSelect.DeserializeLengthDelimited(stream);
								}
								else
								{
									PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
								}
								continue;
							case 50:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_phase_select = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 51:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.selection_storage == null)
								{
									instance.selection_storage = SelectionStorage.DeserializeLengthDelimited(stream);
								}
								else
								{
									SelectionStorage.DeserializeLengthDelimited(stream, instance.selection_storage);
								}
								continue;
							case 52:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.clash_storage == null)
								{
									instance.clash_storage = ClashStorage.DeserializeLengthDelimited(stream);
								}
								else
								{
									ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
								}
								continue;
							case 53:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								// Field 53 is cast to the enum without a range check, the same as
								// status above.
								instance.priority = (PriorityEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 54:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_priority = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 55:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.bind3d == null)
								{
									instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
								}
								else
								{
									Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
								}
								continue;
							case 56:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_bind3d = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 57:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.internal_properties == null)
								{
									instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
								}
								else
								{
									InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
								}
								continue;
							case 58:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_internal_properties = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 59:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.stamp_color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
								continue;
							case 60:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_stamp_color = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 61:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								instance.stamp_abbr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
								continue;
							case 62:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_stamp_abbr = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 63:
								// Field 63 is the only fixed-width field here. Wire type 5 means
								// exactly four bytes follow, and they are read through the
								// BinaryReader rather than as a varint.
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
									break;
								instance.stamp_scale = br.ReadSingle();
								continue;
							case 64:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_stamp_scale = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 65:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.procore == null)
								{
									instance.procore = Procore.DeserializeLengthDelimited(stream);
								}
								else
								{
									Procore.DeserializeLengthDelimited(stream, instance.procore);
								}
								continue;
							case 66:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_procore = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 67:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.pin == null)
								{
									instance.pin = Pin.DeserializeLengthDelimited(stream);
								}
								else
								{
									Pin.DeserializeLengthDelimited(stream, instance.pin);
								}
								continue;
							case 68:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_pin = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 69:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.cde_links == null)
								{
									instance.cde_links = CDELinks.DeserializeLengthDelimited(stream);
								}
								else
								{
									CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
								}
								continue;
							case 70:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_cde_links = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 71:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.compare_sheet == null)
								{
									instance.compare_sheet = CompareSheet.DeserializeLengthDelimited(stream);
								}
								else
								{
									CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
								}
								continue;
							case 72:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance.t_compare_sheet = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 73:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.visual_operations == null)
								{
									instance.visual_operations = VisualOperations.DeserializeLengthDelimited(stream);
								}
								else
								{
									VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
								}
								continue;
							case 74:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_visual_operations = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 75:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								// Field 75 entries are added to selection_names, the list created
								// at the start if it was null.
								instance.selection_names.Add(SelectionName.DeserializeLengthDelimited(stream));
								continue;
							case 76:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_selection_names = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 77:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.selection_name_storage == null)
								{
									instance.selection_name_storage = SelectionNameStorage.DeserializeLengthDelimited(stream);
								}
								else
								{
									SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_name_storage);
								}
								continue;
							case 78:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.rclash == null)
								{
									instance.rclash = RClash.DeserializeLengthDelimited(stream);
								}
								else
								{
									RClash.DeserializeLengthDelimited(stream, instance.rclash);
								}
								continue;
							case 79:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_rclash = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							case 80:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.rclash_storage == null)
								{
									instance.rclash_storage = RClashStorage.DeserializeLengthDelimited(stream);
								}
								else
								{
									RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
								}
								continue;
							case 81:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								// Field 81 is a varint decoded as a boolean.
								instance.status_auto = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
								continue;
							case 82:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
									break;
								if (instance.prop == null)
								{
									instance.prop = Prop.DeserializeLengthDelimited(stream);
								}
								else
								{
									Prop.DeserializeLengthDelimited(stream, instance.prop);
								}
								continue;
							case 83:
								if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
									break;
								instance._t_prop = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
								continue;
							// Field numbers not handled here are consumed according to their wire
							// type and discarded. The loop then continues at the next key without
							// changing the instance.
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
						// A known field with an unexpected wire type is skipped the same way.
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
					continue;
				}
			}

			// This runs only after the loop ends exactly at pos. If an exception is thrown above,
			// the instance is left partly filled and AfterDeserialize is not called.
			instance.AfterDeserialize();
			// Returns the same object that was passed in, already updated.
			return instance;
		}
	}

}
