#pragma warning disable CS0612
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
namespace vim
{
	public partial class SMarker
	{
		public partial class Diff
		{
			/// <summary>
			/// Merges the encoded message into the given instance and returns that same instance,
			/// so the caller must pass a non-null Diff. List fields are created only when null and
			/// otherwise appended to, so repeated fields accumulate across calls on a reused
			/// instance. String and scalar fields keep their old values unless the stream sets
			/// them.
			/// </summary>
			public static Diff DeserializeLengthDelimited(Stream stream, Diff instance)
			{
				// The reader wraps the same stream and is used only for the fixed32 float in field
				// 28; every other read goes through ProtocolParser directly on the stream.
				var br = new BinaryReader(stream);
				if (instance.lines == null)
					instance.lines = new List<Line>();
				// Status, visibility and priority are reset to their defaults on every call, so a
				// field absent from the stream yields the default rather than a value left over
				// from earlier use of the instance. No other scalar is reset this way.
				instance.status = StatusEnum.Open;
				if (instance.watchers == null)
					instance.watchers = new List<string>();
				instance.visibility = VisibilityEnum.All;
				if (instance.tags == null)
					instance.tags = new List<string>();
				if (instance.selections == null)
					instance.selections = new List<Selection>();
				if (instance.sectioncuts == null)
					instance.sectioncuts = new List<Plane>();
				instance.priority = PriorityEnum.None;
				if (instance.selection_names == null)
					instance.selection_names = new List<SelectionName>();
				// The varint prefix counts only the message body, so adding the position after the
				// prefix gives the absolute end. For example, a prefix of 5 that leaves the stream
				// at 101 gives a limit of 106.
				var limit = (long)ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					// Each pass consumes one field. The stream must support reading Position,
					// since it is checked on every pass. A length of zero falls straight to the
					// equality branch and returns the instance with only the defaults applied.
					if (stream.Position < limit)
					{
						var keyByte = stream.ReadByte();
						// A result of -1 means the stream ended before the declared length was
						// used up.
						if (keyByte == -1) throw new EndOfStreamException();
						// A one-byte key is the field number shifted left three bits plus the wire
						// type. So 10 is field 1 with wire type 2 (length-delimited), 32 is field
						// 4 with type 0 (varint), and 122 is field 15 with type 2. A known field
						// arriving with a different wire type does not match here, lands in
						// default, and is handled by field number below.
						switch (keyByte)
						{
							case 10:
								instance.reporter = ProtocolParser.ReadString(stream);
							break;
							case 18:
								// Repeated message: each occurrence reads its own length prefix
								// and adds a new Line, so the list order follows the stream order.
								instance.lines.Add(Line.DeserializeLengthDelimited(stream));
							break;
							case 26:
								instance.title = ProtocolParser.ReadString(stream);
							break;
							case 32:
								// The varint is cast straight to the enum, so a number with no
								// named member is kept as that numeric value rather than rejected.
								instance.status = (StatusEnum)ProtocolParser.ReadUInt64(stream);
							break;
							case 42:
								instance.assigned = ProtocolParser.ReadString(stream);
							break;
							case 50:
								instance.watchers.Add(ProtocolParser.ReadString(stream));
							break;
							case 56:
								instance.visibility = (VisibilityEnum)ProtocolParser.ReadUInt64(stream);
							break;
							case 66:
								instance.tags.Add(ProtocolParser.ReadString(stream));
							break;
							case 72:
								// The varint holds DateTime ticks. A value above long.MaxValue
								// turns negative after the cast and, like any tick count past
								// DateTime.MaxValue, makes the DateTime constructor throw
								// ArgumentOutOfRangeException.
								instance.deadline = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
							break;
							case 90:
								// Singular embedded message: a second occurrence merges into the
								// existing CameraTransform through the overload that takes an
								// instance, instead of replacing it. The same pattern holds for
								// every other singular message field below.
								if (instance.camera == null)
									instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
								else
									CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
							break;
							case 98:
								if (instance.snapshot == null)
									instance.snapshot = Snapshot.DeserializeLengthDelimited(stream);
								else
									Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
							break;
							case 106:
								instance.selections.Add(Selection.DeserializeLengthDelimited(stream));
							break;
							case 114:
								instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
							break;
							case 122:
								if (instance.sheet == null)
									instance.sheet = Sheet.DeserializeLengthDelimited(stream);
								else
									Sheet.DeserializeLengthDelimited(stream, instance.sheet);
							break;
							default:
								// Keys for field 16 and above take more than one byte, as do any
								// first bytes not matched above. ReadKey combines the byte already
								// read with any continuation bytes to recover the field number and
								// wire type.
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									default:
										// Unknown fields are skipped according to their wire type,
										// so a message carrying fields this code does not handle
										// still parses.
										ProtocolParser.SkipKey(stream, key);
									break;
									// Field number 0 is never valid in protocol buffers, so
									// reaching it means the reader is misaligned or the data is
									// corrupt.
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									// Each handled case checks the wire type before reading and
									// uses continue to go straight back to the loop for the next
									// key.
									case 16:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.clash == null)
												instance.clash = Clash.DeserializeLengthDelimited(stream);
											else
												Clash.DeserializeLengthDelimited(stream, instance.clash);
											continue;
										}
									break;
									case 17:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.vis_select == null)
												instance.vis_select = VisSelect.DeserializeLengthDelimited(stream);
											else
												VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
											continue;
										}
									break;
									case 18:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.color_select == null)
												instance.color_select = ColorSelect.DeserializeLengthDelimited(stream);
											else
												ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
											continue;
										}
									break;
									case 19:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.phase_select == null)
												instance.phase_select = PhaseSelect.DeserializeLengthDelimited(stream);
											else
												PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
											continue;
										}
									break;
									case 20:
										if(key.WireType == Wire.Varint)
										{
											// The 64-bit varint is narrowed to int.
											instance.version = (int)ProtocolParser.ReadUInt64(stream);
											continue;
										}
									break;
									case 21:
										if(key.WireType == Wire.Varint)
										{
											instance.priority = (PriorityEnum)ProtocolParser.ReadUInt64(stream);
											continue;
										}
									break;
									case 22:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.bind3d == null)
												instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
											else
												Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
											continue;
										}
									break;
									case 23:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.selections_storage == null)
												instance.selections_storage = SelectionStorage.DeserializeLengthDelimited(stream);
											else
												SelectionStorage.DeserializeLengthDelimited(stream, instance.selections_storage);
											continue;
										}
									break;
									case 24:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.clash_storage == null)
												instance.clash_storage = ClashStorage.DeserializeLengthDelimited(stream);
											else
												ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
											continue;
										}
									break;
									case 25:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.internal_properties == null)
												instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
											else
												InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
											continue;
										}
									break;
									case 26:
										if(key.WireType == Wire.Varint)
										{
											instance.stamp_color = (int)ProtocolParser.ReadUInt64(stream);
											continue;
										}
									break;
									case 27:
										if(key.WireType == Wire.LengthDelimited)
										{
											instance.stamp_abbr = ProtocolParser.ReadString(stream);
											continue;
										}
									break;
									case 28:
										if(key.WireType == Wire.Fixed32)
										{
											// Fixed32 carries four raw bytes, read here as a
											// single-precision float through the BinaryReader
											// rather than through ProtocolParser.
											instance.stamp_scale = br.ReadSingle();
											continue;
										}
									break;
									case 29:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.procore == null)
												instance.procore = Procore.DeserializeLengthDelimited(stream);
											else
												Procore.DeserializeLengthDelimited(stream, instance.procore);
											continue;
										}
									break;
									case 30:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.pin == null)
												instance.pin = Pin.DeserializeLengthDelimited(stream);
											else
												Pin.DeserializeLengthDelimited(stream, instance.pin);
											continue;
										}
									break;
									case 31:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.cde_links == null)
												instance.cde_links = CDELinks.DeserializeLengthDelimited(stream);
											else
												CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
											continue;
										}
									break;
									case 32:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.compare_sheet == null)
												instance.compare_sheet = CompareSheet.DeserializeLengthDelimited(stream);
											else
												CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
											continue;
										}
									break;
									case 33:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.visual_operations == null)
												instance.visual_operations = VisualOperations.DeserializeLengthDelimited(stream);
											else
												VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
											continue;
										}
									break;
									case 34:
										if(key.WireType == Wire.LengthDelimited)
										{
											// Unlike the other fields from 16 upward, field 34 is
											// repeated, so each occurrence appends a new
											// SelectionName instead of merging.
											instance.selection_names.Add(SelectionName.DeserializeLengthDelimited(stream));
											continue;
										}
									break;
									case 35:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.selection_names_storage == null)
												instance.selection_names_storage = SelectionNameStorage.DeserializeLengthDelimited(stream);
											else
												SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_names_storage);
											continue;
										}
									break;
									case 36:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.rclash == null)
												instance.rclash = RClash.DeserializeLengthDelimited(stream);
											else
												RClash.DeserializeLengthDelimited(stream, instance.rclash);
											continue;
										}
									break;
									case 37:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.rclash_storage == null)
												instance.rclash_storage = RClashStorage.DeserializeLengthDelimited(stream);
											else
												RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
											continue;
										}
									break;
									case 38:
										if(key.WireType == Wire.Varint)
										{
											// Field 38 is the only boolean and is carried as a
											// varint.
											instance.status_auto = ProtocolParser.ReadBool(stream);
											continue;
										}
									break;
									case 39:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.prop == null)
												instance.prop = Prop.DeserializeLengthDelimited(stream);
											else
												Prop.DeserializeLengthDelimited(stream, instance.prop);
											continue;
										}
									break;
								}
								// After the inner switch, control returns to the top of the loop,
								// so the position is checked against the limit before the next key
								// is read.
								continue;
						}
					}
					else if (stream.Position == limit)
					{
						// Ending exactly on the limit is the only normal exit from the loop.
						break;
					}
					else
					{
						// Overshooting means a read consumed bytes past this message's end, which
						// happens when the length prefix disagrees with the encoded contents.
						throw new System.InvalidOperationException("Read past max limit");
					}
				}
				// Returns the same object that was passed in, so callers may use either reference.
				return instance;
			}
			/// <summary>
			/// Decodes the same fields as DeserializeLengthDelimited, but for callers that already
			/// know the body length and have placed the stream at the first key, so no prefix is
			/// read.
			/// </summary>
			public static Diff DeserializeLength(Stream stream, int length, Diff instance)
			{
				var br = new BinaryReader(stream);
				if (instance.lines == null)
					instance.lines = new List<Line>();
				// Defaults are reset here just as in the length-delimited form. Lists are reused
				// when present.
				instance.status = StatusEnum.Open;
				if (instance.watchers == null)
					instance.watchers = new List<string>();
				instance.visibility = VisibilityEnum.All;
				if (instance.tags == null)
					instance.tags = new List<string>();
				if (instance.selections == null)
					instance.selections = new List<Selection>();
				if (instance.sectioncuts == null)
					instance.sectioncuts = new List<Plane>();
				instance.priority = PriorityEnum.None;
				if (instance.selection_names == null)
					instance.selection_names = new List<SelectionName>();
				// The end comes from the caller's length: at position 40 with length 12, the loop
				// stops at 52. A negative length puts the end behind the current position, so the
				// first pass throws Read past max limit.
				var endPosition = stream.Position + length;
				while (true)
				{
					if (stream.Position < endPosition)
					{
						// Key handling matches the length-delimited form case for case. Both loops
						// must be kept identical when a field is added or changed.
						var keyByte = stream.ReadByte();
						if (keyByte == -1) throw new EndOfStreamException();
						switch (keyByte)
						{
							case 10:
								instance.reporter = ProtocolParser.ReadString(stream);
							break;
							case 18:
								instance.lines.Add(Line.DeserializeLengthDelimited(stream));
							break;
							case 26:
								instance.title = ProtocolParser.ReadString(stream);
							break;
							case 32:
								instance.status = (StatusEnum)ProtocolParser.ReadUInt64(stream);
							break;
							case 42:
								instance.assigned = ProtocolParser.ReadString(stream);
							break;
							case 50:
								instance.watchers.Add(ProtocolParser.ReadString(stream));
							break;
							case 56:
								instance.visibility = (VisibilityEnum)ProtocolParser.ReadUInt64(stream);
							break;
							case 66:
								instance.tags.Add(ProtocolParser.ReadString(stream));
							break;
							case 72:
								// Ticks are decoded as above, with the same overflow behaviour for
								// values past long.MaxValue or DateTime.MaxValue.
								instance.deadline = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
							break;
							case 90:
								if (instance.camera == null)
									instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
								else
									CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
							break;
							case 98:
								if (instance.snapshot == null)
									instance.snapshot = Snapshot.DeserializeLengthDelimited(stream);
								else
									Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
							break;
							case 106:
								instance.selections.Add(Selection.DeserializeLengthDelimited(stream));
							break;
							case 114:
								instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
							break;
							case 122:
								if (instance.sheet == null)
									instance.sheet = Sheet.DeserializeLengthDelimited(stream);
								else
									Sheet.DeserializeLengthDelimited(stream, instance.sheet);
							break;
							default:
								// Multi-byte keys and unmatched first bytes are decoded by field
								// number, as in the other method.
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									default:
										ProtocolParser.SkipKey(stream, key);
									break;
									case 0:
										throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
									case 16:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.clash == null)
												instance.clash = Clash.DeserializeLengthDelimited(stream);
											else
												Clash.DeserializeLengthDelimited(stream, instance.clash);
											continue;
										}
									break;
									case 17:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.vis_select == null)
												instance.vis_select = VisSelect.DeserializeLengthDelimited(stream);
											else
												VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
											continue;
										}
									break;
									case 18:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.color_select == null)
												instance.color_select = ColorSelect.DeserializeLengthDelimited(stream);
											else
												ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
											continue;
										}
									break;
									case 19:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.phase_select == null)
												instance.phase_select = PhaseSelect.DeserializeLengthDelimited(stream);
											else
												PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
											continue;
										}
									break;
									case 20:
										if(key.WireType == Wire.Varint)
										{
											instance.version = (int)ProtocolParser.ReadUInt64(stream);
											continue;
										}
									break;
									case 21:
										if(key.WireType == Wire.Varint)
										{
											instance.priority = (PriorityEnum)ProtocolParser.ReadUInt64(stream);
											continue;
										}
									break;
									case 22:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.bind3d == null)
												instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
											else
												Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
											continue;
										}
									break;
									case 23:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.selections_storage == null)
												instance.selections_storage = SelectionStorage.DeserializeLengthDelimited(stream);
											else
												SelectionStorage.DeserializeLengthDelimited(stream, instance.selections_storage);
											continue;
										}
									break;
									case 24:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.clash_storage == null)
												instance.clash_storage = ClashStorage.DeserializeLengthDelimited(stream);
											else
												ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
											continue;
										}
									break;
									case 25:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.internal_properties == null)
												instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
											else
												InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
											continue;
										}
									break;
									case 26:
										if(key.WireType == Wire.Varint)
										{
											instance.stamp_color = (int)ProtocolParser.ReadUInt64(stream);
											continue;
										}
									break;
									case 27:
										if(key.WireType == Wire.LengthDelimited)
										{
											instance.stamp_abbr = ProtocolParser.ReadString(stream);
											continue;
										}
									break;
									case 28:
										if(key.WireType == Wire.Fixed32)
										{
											// As in the length-delimited form, the float is read
											// through the reader created at the top of this
											// method.
											instance.stamp_scale = br.ReadSingle();
											continue;
										}
									break;
									case 29:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.procore == null)
												instance.procore = Procore.DeserializeLengthDelimited(stream);
											else
												Procore.DeserializeLengthDelimited(stream, instance.procore);
											continue;
										}
									break;
									case 30:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.pin == null)
												instance.pin = Pin.DeserializeLengthDelimited(stream);
											else
												Pin.DeserializeLengthDelimited(stream, instance.pin);
											continue;
										}
									break;
									case 31:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.cde_links == null)
												instance.cde_links = CDELinks.DeserializeLengthDelimited(stream);
											else
												CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
											continue;
										}
									break;
									case 32:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.compare_sheet == null)
												instance.compare_sheet = CompareSheet.DeserializeLengthDelimited(stream);
											else
												CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
											continue;
										}
									break;
									case 33:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.visual_operations == null)
												instance.visual_operations = VisualOperations.DeserializeLengthDelimited(stream);
											else
												VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
											continue;
										}
									break;
									case 34:
										if(key.WireType == Wire.LengthDelimited)
										{
											instance.selection_names.Add(SelectionName.DeserializeLengthDelimited(stream));
											continue;
										}
									break;
									case 35:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.selection_names_storage == null)
												instance.selection_names_storage = SelectionNameStorage.DeserializeLengthDelimited(stream);
											else
												SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_names_storage);
											continue;
										}
									break;
									case 36:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.rclash == null)
												instance.rclash = RClash.DeserializeLengthDelimited(stream);
											else
												RClash.DeserializeLengthDelimited(stream, instance.rclash);
											continue;
										}
									break;
									case 37:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.rclash_storage == null)
												instance.rclash_storage = RClashStorage.DeserializeLengthDelimited(stream);
											else
												RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
											continue;
										}
									break;
									case 38:
										if(key.WireType == Wire.Varint)
										{
											instance.status_auto = ProtocolParser.ReadBool(stream);
											continue;
										}
									break;
									case 39:
										if(key.WireType == Wire.LengthDelimited)
										{
											if (instance.prop == null)
												instance.prop = Prop.DeserializeLengthDelimited(stream);
											else
												Prop.DeserializeLengthDelimited(stream, instance.prop);
											continue;
										}
									break;
								}
								continue;
						}
					}
					else if (stream.Position == endPosition)
					{
						// Landing exactly on the caller's end position is the normal exit.
						break;
					}
					else
					{
						// A position past the end means a field or nested message ran beyond the
						// length the caller supplied.
						throw new System.InvalidOperationException("Read past max limit");
					}
				}
				// The caller's instance is returned after merging.
				return instance;
			}
		}
	}
}
#pragma warning restore CS0612
