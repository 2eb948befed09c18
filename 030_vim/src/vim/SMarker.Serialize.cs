/*
 * Turns an SMarker into protocol-buffers bytes and into JSON. Serialize writes each field as a
 * protocol-buffers key followed by its payload straight onto the caller's stream. Nested messages
 * are first encoded into a scratch MemoryStream so their byte length can be written ahead of them.
 * SerializeToBytes wraps this to return a byte array. ToJson hands a JsonWriter to the
 * marker-level toJson, while the helper overloads here write single values: dates in one invariant
 * format, enums as fixed strings or numbers, and each timestamped property as an object holding
 * its value and, when offline, its timestamp. fix_proto3 walks a VisGroup tree and copies two
 * fields into their proto3 counterparts.
 */
using System;
using System.IO;
using LitJson;
using System.Globalization;
using System.Text;
using ICSharpCode.SharpZipLib.GZip;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SMarker
	{
		/// <summary>
		/// Writes the whole marker in one pass, with no buffering of the outer message, so the
		/// stream's position advances field by field. Timestamp and scalar fields are written
		/// unconditionally, even at their default values. Strings and nested messages are skipped
		/// when null. A failure partway through leaves a partial message on the stream.
		/// </summary>
		public static void Serialize(global::System.IO.Stream stream, global::vim.SMarker instance)
		{
			// Runs before any byte is written, so whatever it changes on the instance is reflected
			// in the output.
			instance.BeforeSerialize();
			// Used only for the single fixed-width field further down. It is never disposed, so
			// the caller's stream is not closed by it.
			var binaryWriter = new BinaryWriter(stream);
			// Each key byte is field number times 8 plus wire type. 8 is field 1 with wire type 0
			// (varint), and 18 is field 2 with wire type 2 (length-delimited).
			stream.WriteByte(8);
			// id is cast to ulong and written as a varint, so small values take a single byte.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
			// A null string writes nothing, not even its key. An empty string still writes the key
			// and a zero length.
			if (instance.author != null)
			{
				stream.WriteByte(18);
				// The text is UTF-8 encoded and written as a length-delimited payload, so the
				// length counts bytes, not characters.
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.author));
			}
			if (instance.guid != null)
			{
				stream.WriteByte(26);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.guid));
			}
			stream.WriteByte(32);
			// DateTime values go out as their Ticks count in a varint. DateTime.MinValue has zero
			// ticks and encodes as a single 0 byte.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
			{
				// Copying the property into a local means the getter is read once, for both the
				// null check and the encoding.
				var instanceCamera = instance.camera;
				if (instanceCamera != null)
				{
					stream.WriteByte(42);
					// A length-delimited field needs its byte count before its content, so the
					// child message is encoded into this scratch stream first.
					using (var msCamera = new MemoryStream())
					{
						vim.SMarker.CameraTransform.Serialize(msCamera, instanceCamera);
						// The length prefix is written as a varint. For example, a 300-byte child
						// takes two prefix bytes.
						var lenCamera = (uint)msCamera.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenCamera);
						// GetBuffer exposes the internal array without copying, and that array can
						// be longer than the data. Writing exactly lenCamera bytes keeps the slack
						// out of the output.
						stream.Write(msCamera.GetBuffer(), 0, (int)lenCamera);
					}
				}
			}
			// Keys for field numbers 16 and up need two varint bytes. Here 208 contributes 80 and
			// the 2 contributes 2 × 128, giving 336, which is field 42 with wire type 0.
			stream.Write(new byte[]{208, 2}, 0, 2);
			// This timestamp's field number (42) is higher than the fields that follow it.
			// Protocol-buffers readers match fields by number, not by position, so the written
			// order does not have to ascend.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_camera.Ticks);
			{
				var instanceSnapshot = instance.snapshot;
				if (instanceSnapshot != null)
				{
					stream.WriteByte(50);
					using (var msSnapshot = new MemoryStream())
					{
						vim.SMarker.Snapshot.Serialize(msSnapshot, instanceSnapshot);
						var lenSnapshot = (uint)msSnapshot.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenSnapshot);
						stream.Write(msSnapshot.GetBuffer(), 0, (int)lenSnapshot);
					}
				}
			}
			// 216 gives 88, plus 2 × 128 gives 344, so this is field 43, a varint.
			stream.Write(new byte[]{216, 2}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_snapshot.Ticks);
			stream.WriteByte(56);
			// The boolean is written as a varint, so it always takes one byte after its key.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.unread);
			stream.WriteByte(64);
			// unread_comments is cast to ulong before varint encoding.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.unread_comments);
			if (instance.reporter != null)
			{
				stream.WriteByte(74);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.reporter));
			}
			stream.WriteByte(80);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_reporter.Ticks);
			// A repeated field gets one key-and-payload record per element. A null list and an
			// empty list both produce nothing, so a reader cannot tell them apart.
			if (instance.lines != null)
			{
				foreach (var instanceLines in instance.lines)
				{
					stream.WriteByte(90);
					using (var msLines = new MemoryStream())
					{
						// Each line gets its own scratch stream, so each element carries its own
						// length prefix.
						vim.SMarker.Line.Serialize(msLines, instanceLines);
						var lenLines = (uint)msLines.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenLines);
						stream.Write(msLines.GetBuffer(), 0, (int)lenLines);
					}
				}
			}
			stream.WriteByte(96);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_lines.Ticks);
			if (instance.title != null)
			{
				stream.WriteByte(106);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.title));
			}
			stream.WriteByte(112);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_title.Ticks);
			stream.WriteByte(120);
			// The enum's underlying value is written as a varint, which is the number toJson later
			// maps back to a status name.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
			// 128 contributes 0 and the 1 contributes 128, giving 128, which is field 16 with wire
			// type 0.
			stream.Write(new byte[]{128, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_status.Ticks);
			if (instance.assigned != null)
			{
				stream.Write(new byte[]{138, 1}, 0, 2);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.assigned));
			}
			stream.Write(new byte[]{144, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_assigned.Ticks);
			if (instance.watchers != null)
			{
				// Each watcher string is written as its own length-delimited record with the same
				// two-byte key.
				foreach (var instanceWatchers in instance.watchers)
				{
					stream.Write(new byte[]{154, 1}, 0, 2);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instanceWatchers));
				}
			}
			stream.Write(new byte[]{160, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_watchers.Ticks);
			stream.Write(new byte[]{168, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.visibility);
			stream.Write(new byte[]{176, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_visibility.Ticks);
			if (instance.tags != null)
			{
				foreach (var instanceTags in instance.tags)
				{
					stream.Write(new byte[]{186, 1}, 0, 2);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instanceTags));
				}
			}
			stream.Write(new byte[]{192, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_tags.Ticks);
			stream.Write(new byte[]{200, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.deadline.Ticks);
			stream.Write(new byte[]{208, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_deadline.Ticks);
			if (instance.comments != null)
			{
				foreach (var instanceComments in instance.comments)
				{
					// Each comment is a separate field 27 record, length-prefixed like the other
					// nested messages.
					stream.Write(new byte[]{218, 1}, 0, 2);
					using (var msComments = new MemoryStream())
					{
						vim.SMarker.Comment.Serialize(msComments, instanceComments);
						var lenComments = (uint)msComments.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenComments);
						stream.Write(msComments.GetBuffer(), 0, (int)lenComments);
					}
				}
			}
			stream.Write(new byte[]{224, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.last_changes.Ticks);
			stream.Write(new byte[]{232, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.last_order_comments);
			stream.Write(new byte[]{240, 1}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.last_request_order_comments);
			if (instance.selections != null)
			{
				foreach (var instanceSelections in instance.selections)
				{
					// 250 gives 122, plus 128 gives 250, so this is field 31 with wire type 2.
					stream.Write(new byte[]{250, 1}, 0, 2);
					using (var msSelections = new MemoryStream())
					{
						vim.SMarker.Selection.Serialize(msSelections, instanceSelections);
						var lenSelections = (uint)msSelections.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenSelections);
						stream.Write(msSelections.GetBuffer(), 0, (int)lenSelections);
					}
				}
			}
			// 224 gives 96, plus 2 × 128 gives 352, so this is the selections timestamp on field
			// 44, written after the list it belongs to.
			stream.Write(new byte[]{224, 2}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_selections.Ticks);
			if (instance.sectioncuts != null)
			{
				foreach (var instanceSectioncuts in instance.sectioncuts)
				{
					// 130 gives 2, plus 2 × 128 gives 258, so this is field 32 with wire type 2,
					// one record per section cut.
					stream.Write(new byte[]{130, 2}, 0, 2);
					using (var msSectioncuts = new MemoryStream())
					{
						vim.SMarker.Plane.Serialize(msSectioncuts, instanceSectioncuts);
						var lenSectioncuts = (uint)msSectioncuts.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenSectioncuts);
						stream.Write(msSectioncuts.GetBuffer(), 0, (int)lenSectioncuts);
					}
				}
			}
			stream.Write(new byte[]{232, 2}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_sectioncuts.Ticks);
			{
				var instanceSheet = instance.sheet;
				if (instanceSheet != null)
				{
					stream.Write(new byte[]{138, 2}, 0, 2);
					using (var msSheet = new MemoryStream())
					{
						vim.SMarker.Sheet.Serialize(msSheet, instanceSheet);
						var lenSheet = (uint)msSheet.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenSheet);
						stream.Write(msSheet.GetBuffer(), 0, (int)lenSheet);
					}
				}
			}
			stream.Write(new byte[]{240, 2}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_sheet.Ticks);
			{
				var instanceClash = instance.clash;
				if (instanceClash != null)
				{
					stream.Write(new byte[]{146, 2}, 0, 2);
					using (var msClash = new MemoryStream())
					{
						vim.SMarker.Clash.Serialize(msClash, instanceClash);
						var lenClash = (uint)msClash.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenClash);
						stream.Write(msClash.GetBuffer(), 0, (int)lenClash);
					}
				}
			}
			stream.Write(new byte[]{248, 2}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_clash.Ticks);
			stream.Write(new byte[]{152, 2}, 0, 2);
			// version is written as a plain varint, with no timestamp field beside it.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
			if (instance.markups != null)
			{
				foreach (var instanceMarkups in instance.markups)
				{
					stream.Write(new byte[]{162, 2}, 0, 2);
					using (var msMarkups = new MemoryStream())
					{
						vim.SMarker.Markup.Serialize(msMarkups, instanceMarkups);
						var lenMarkups = (uint)msMarkups.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenMarkups);
						stream.Write(msMarkups.GetBuffer(), 0, (int)lenMarkups);
					}
				}
			}
			stream.Write(new byte[]{168, 2}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_markups.Ticks);
			if (instance.markups_comment_guid != null)
			{
				// markups_comment_guid is written without a following timestamp field, unlike most
				// string properties in this method.
				stream.Write(new byte[]{178, 2}, 0, 2);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.markups_comment_guid));
			}
			{
				var instanceVis_select = instance.vis_select;
				if (instanceVis_select != null)
				{
					stream.Write(new byte[]{186, 2}, 0, 2);
					using (var msVis_select = new MemoryStream())
					{
						vim.SMarker.VisSelect.Serialize(msVis_select, instanceVis_select);
						var lenVis_select = (uint)msVis_select.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenVis_select);
						stream.Write(msVis_select.GetBuffer(), 0, (int)lenVis_select);
					}
				}
			}
			// This timestamp, field 48, comes after the vis_select message, field 39, in the
			// written order.
			stream.Write(new byte[]{128, 3}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_vis_select.Ticks);
			{
				var instanceColor_select = instance.color_select;
				if (instanceColor_select != null)
				{
					stream.Write(new byte[]{194, 2}, 0, 2);
					using (var msColor_select = new MemoryStream())
					{
						vim.SMarker.ColorSelect.Serialize(msColor_select, instanceColor_select);
						var lenColor_select = (uint)msColor_select.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenColor_select);
						stream.Write(msColor_select.GetBuffer(), 0, (int)lenColor_select);
					}
				}
			}
			stream.Write(new byte[]{136, 3}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_color_select.Ticks);
			{
				var instancePhase_select = instance.phase_select;
				if (instancePhase_select != null)
				{
					stream.Write(new byte[]{202, 2}, 0, 2);
					using (var msPhase_select = new MemoryStream())
					{
						vim.SMarker.PhaseSelect.Serialize(msPhase_select, instancePhase_select);
						var lenPhase_select = (uint)msPhase_select.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenPhase_select);
						stream.Write(msPhase_select.GetBuffer(), 0, (int)lenPhase_select);
					}
				}
			}
			stream.Write(new byte[]{144, 3}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_phase_select.Ticks);
			{
				var instanceSelection_storage = instance.selection_storage;
				if (instanceSelection_storage != null)
				{
					// selection_storage and clash_storage, next, have no timestamp fields written
					// after them.
					stream.Write(new byte[]{154, 3}, 0, 2);
					using (var msSelection_storage = new MemoryStream())
					{
						vim.SMarker.SelectionStorage.Serialize(msSelection_storage, instanceSelection_storage);
						var lenSelection_storage = (uint)msSelection_storage.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenSelection_storage);
						stream.Write(msSelection_storage.GetBuffer(), 0, (int)lenSelection_storage);
					}
				}
			}
			{
				var instanceClash_storage = instance.clash_storage;
				if (instanceClash_storage != null)
				{
					stream.Write(new byte[]{162, 3}, 0, 2);
					using (var msClash_storage = new MemoryStream())
					{
						vim.SMarker.ClashStorage.Serialize(msClash_storage, instanceClash_storage);
						var lenClash_storage = (uint)msClash_storage.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenClash_storage);
						stream.Write(msClash_storage.GetBuffer(), 0, (int)lenClash_storage);
					}
				}
			}
			stream.Write(new byte[]{168, 3}, 0, 2);
			// priority's enum value is written as a varint, the same way as status.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.priority);
			stream.Write(new byte[]{176, 3}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_priority.Ticks);
			{
				var instanceBind3d = instance.bind3d;
				if (instanceBind3d != null)
				{
					stream.Write(new byte[]{186, 3}, 0, 2);
					using (var msBind3d = new MemoryStream())
					{
						vim.SMarker.Bind3d.Serialize(msBind3d, instanceBind3d);
						var lenBind3d = (uint)msBind3d.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenBind3d);
						stream.Write(msBind3d.GetBuffer(), 0, (int)lenBind3d);
					}
				}
			}
			stream.Write(new byte[]{192, 3}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_bind3d.Ticks);
			{
				var instanceInternal_properties = instance.internal_properties;
				if (instanceInternal_properties != null)
				{
					stream.Write(new byte[]{202, 3}, 0, 2);
					using (var msInternal_properties = new MemoryStream())
					{
						vim.SMarker.InternalProperties.Serialize(msInternal_properties, instanceInternal_properties);
						var lenInternal_properties = (uint)msInternal_properties.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenInternal_properties);
						stream.Write(msInternal_properties.GetBuffer(), 0, (int)lenInternal_properties);
					}
				}
			}
			stream.Write(new byte[]{208, 3}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_internal_properties.Ticks);
			stream.Write(new byte[]{216, 3}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.stamp_color);
			stream.Write(new byte[]{224, 3}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_stamp_color.Ticks);
			if (instance.stamp_abbr != null)
			{
				stream.Write(new byte[]{234, 3}, 0, 2);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.stamp_abbr));
			}
			stream.Write(new byte[]{240, 3}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_stamp_abbr.Ticks);
			// 253 gives 125, plus 3 × 128 gives 509, so this is field 63 with wire type 5, a fixed
			// 32-bit value rather than a varint.
			stream.Write(new byte[]{253, 3}, 0, 2);
			// BinaryWriter writes the value's fixed-size little-endian bytes straight to the same
			// stream, right after the two key bytes written above.
			binaryWriter.Write(instance.stamp_scale);
			// 128 gives 0, plus 4 × 128 gives 512, so this is field 64, a varint.
			stream.Write(new byte[]{128, 4}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_stamp_scale.Ticks);
			{
				var instanceProcore = instance.procore;
				if (instanceProcore != null)
				{
					stream.Write(new byte[]{138, 4}, 0, 2);
					using (var msProcore = new MemoryStream())
					{
						vim.SMarker.Procore.Serialize(msProcore, instanceProcore);
						var lenProcore = (uint)msProcore.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenProcore);
						stream.Write(msProcore.GetBuffer(), 0, (int)lenProcore);
					}
				}
			}
			stream.Write(new byte[]{144, 4}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_procore.Ticks);
			{
				var instancePin = instance.pin;
				if (instancePin != null)
				{
					stream.Write(new byte[]{154, 4}, 0, 2);
					using (var msPin = new MemoryStream())
					{
						vim.SMarker.Pin.Serialize(msPin, instancePin);
						var lenPin = (uint)msPin.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenPin);
						stream.Write(msPin.GetBuffer(), 0, (int)lenPin);
					}
				}
			}
			stream.Write(new byte[]{160, 4}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_pin.Ticks);
			{
				var instanceCde_links = instance.cde_links;
				if (instanceCde_links != null)
				{
					stream.Write(new byte[]{170, 4}, 0, 2);
					using (var msCde_links = new MemoryStream())
					{
						// cde_links is encoded like the other single nested messages: a key, then
						// a varint length, then the scratch buffer's bytes.
						vim.SMarker.CDELinks.Serialize(msCde_links, instanceCde_links);
						var lenCde_links = (uint)msCde_links.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenCde_links);
						stream.Write(msCde_links.GetBuffer(), 0, (int)lenCde_links);
					}
				}
			}
			stream.Write(new byte[]{176, 4}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_cde_links.Ticks);
			{
				var instanceCompare_sheet = instance.compare_sheet;
				if (instanceCompare_sheet != null)
				{
					stream.Write(new byte[]{186, 4}, 0, 2);
					using (var msCompare_sheet = new MemoryStream())
					{
						vim.SMarker.CompareSheet.Serialize(msCompare_sheet, instanceCompare_sheet);
						var lenCompare_sheet = (uint)msCompare_sheet.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenCompare_sheet);
						stream.Write(msCompare_sheet.GetBuffer(), 0, (int)lenCompare_sheet);
					}
				}
			}
			stream.Write(new byte[]{192, 4}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_compare_sheet.Ticks);
			{
				var instanceVisual_operations = instance.visual_operations;
				if (instanceVisual_operations != null)
				{
					stream.Write(new byte[]{202, 4}, 0, 2);
					using (var msVisual_operations = new MemoryStream())
					{
						vim.SMarker.VisualOperations.Serialize(msVisual_operations, instanceVisual_operations);
						var lenVisual_operations = (uint)msVisual_operations.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenVisual_operations);
						stream.Write(msVisual_operations.GetBuffer(), 0, (int)lenVisual_operations);
					}
				}
			}
			stream.Write(new byte[]{208, 4}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_visual_operations.Ticks);
			if (instance.selection_names != null)
			{
				foreach (var instanceSelection_names in instance.selection_names)
				{
					// 218 gives 90, plus 4 × 128 gives 602, so this is field 75 with wire type 2,
					// written once per selection name.
					stream.Write(new byte[]{218, 4}, 0, 2);
					using (var msSelection_names = new MemoryStream())
					{
						vim.SMarker.SelectionName.Serialize(msSelection_names, instanceSelection_names);
						var lenSelection_names = (uint)msSelection_names.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenSelection_names);
						stream.Write(msSelection_names.GetBuffer(), 0, (int)lenSelection_names);
					}
				}
			}
			stream.Write(new byte[]{224, 4}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_selection_names.Ticks);
			{
				var instanceSelection_name_storage = instance.selection_name_storage;
				if (instanceSelection_name_storage != null)
				{
					stream.Write(new byte[]{234, 4}, 0, 2);
					using (var msSelection_name_storage = new MemoryStream())
					{
						vim.SMarker.SelectionNameStorage.Serialize(msSelection_name_storage, instanceSelection_name_storage);
						var lenSelection_name_storage = (uint)msSelection_name_storage.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenSelection_name_storage);
						stream.Write(msSelection_name_storage.GetBuffer(), 0, (int)lenSelection_name_storage);
					}
				}
			}
			{
				var instanceRclash = instance.rclash;
				if (instanceRclash != null)
				{
					// rclash and rclash_storage follow the same nested pattern. Only rclash gets a
					// timestamp field after it.
					stream.Write(new byte[]{242, 4}, 0, 2);
					using (var msRclash = new MemoryStream())
					{
						vim.SMarker.RClash.Serialize(msRclash, instanceRclash);
						var lenRclash = (uint)msRclash.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenRclash);
						stream.Write(msRclash.GetBuffer(), 0, (int)lenRclash);
					}
				}
			}
			stream.Write(new byte[]{248, 4}, 0, 2);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_rclash.Ticks);
			{
				var instanceRclash_storage = instance.rclash_storage;
				if (instanceRclash_storage != null)
				{
					stream.Write(new byte[]{130, 5}, 0, 2);
					using (var msRclash_storage = new MemoryStream())
					{
						vim.SMarker.RClashStorage.Serialize(msRclash_storage, instanceRclash_storage);
						var lenRclash_storage = (uint)msRclash_storage.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenRclash_storage);
						stream.Write(msRclash_storage.GetBuffer(), 0, (int)lenRclash_storage);
					}
				}
			}
			stream.Write(new byte[]{136, 5}, 0, 2);
			// status_auto is written as a boolean varint, with no timestamp field.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.status_auto);
			{
				var instanceProp = instance.prop;
				if (instanceProp != null)
				{
					stream.Write(new byte[]{146, 5}, 0, 2);
					using (var msProp = new MemoryStream())
					{
						vim.SMarker.Prop.Serialize(msProp, instanceProp);
						var lenProp = (uint)msProp.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lenProp);
						stream.Write(msProp.GetBuffer(), 0, (int)lenProp);
					}
				}
			}
			stream.Write(new byte[]{152, 5}, 0, 2);
			// The last timestamp written. Nothing marks the end of the message, so the caller has
			// to know where this message ends on the stream.
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_prop.Ticks);
		}

		/// <summary>
		/// Returns the encoded marker as a new array, and nothing is written to any external
		/// stream.
		/// </summary>
		public static byte[] SerializeToBytes(global::vim.SMarker instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// ToArray copies exactly Length bytes, unlike GetBuffer, so the array has no
				// trailing slack.
				return ms.ToArray();
			}
		}

        /// <summary>
        /// A fresh writer is used on every call, so nothing carries over between calls. The flags
        /// are passed to the marker-level toJson, and test_error only changes the returned text.
        /// </summary>
        public static string ToJson(SMarker m,
            bool all,
            bool online,
            bool debug = false,
            bool test_error = false
            )
        {
            var w = new JsonWriter();
            toJson(m, all, w, online, debug);
            // The appended suffix follows the complete JSON text, so the returned string no longer
            // parses as JSON.
            if (test_error) return w.ToString() + " test_error]";
            else return w.ToString();
        }

        /// <summary>
        /// Writes a date as a JSON string, formatted with the invariant culture so the output does
        /// not depend on the machine's locale.
        /// </summary>
        internal static void toJson(DateTime value, JsonWriter w)
        {
            // MinValue is replaced by dateZero before formatting, so an unset date is written as
            // that value and not as year 1.
            if(value == DateTime.MinValue) value = dateZero;
            // The pattern uses a 24-hour clock, whole seconds, and no time zone. Fractional
            // seconds and DateTimeKind are lost.
            JsonMapper.ToJson(value.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
        }

        internal static void toJson(SMarker.StatusEnum value, JsonWriter w)
        {
            // Each status maps to one lowercase name. These names are the JSON contract, so
            // renaming enum members does not change the output.
            switch(value)
            {
                case StatusEnum.InProgress:
                    JsonMapper.ToJson("in_progress", w);
                    break;
                case StatusEnum.Closed:
                    JsonMapper.ToJson("closed", w);
                    break;
                case StatusEnum.Solved:
                    JsonMapper.ToJson("solved", w);
                    break;
                // The default label shares a section with Open, so any value outside the listed
                // members, such as a number cast to the enum, is written as "open".
                default: // just in case
                case StatusEnum.Open:
                    JsonMapper.ToJson("open", w);
                    break;
            }
        }

        /// <summary>
        /// Writes the flag as the number 1 or 0, not as a JSON boolean.
        /// </summary>
        internal static void toJsonStatusAuto(Boolean value, JsonWriter w)
        {
            JsonMapper.ToJson(value ? 1 : 0, w);
        }

        internal static void toJson(SMarker.PriorityEnum value, JsonWriter w)
        {
            // Priority names are written the same way as status names: one fixed lowercase string
            // per member.
            switch (value)
            {
                case PriorityEnum.Trivial:
                    JsonMapper.ToJson("trivial", w);
                    break;
                case PriorityEnum.Minor:
                   JsonMapper.ToJson("minor", w);
                   break;
                case PriorityEnum.Major:
                    JsonMapper.ToJson("major", w);
                    break;
                case PriorityEnum.Critical:
                    JsonMapper.ToJson("critical", w);
                    break;
                case PriorityEnum.Blocker:
                    JsonMapper.ToJson("blocker", w);
                     break;
                // Any undefined priority value falls into the None section and is written as
                // "none".
                default: // just in case
                case PriorityEnum.None:
                    JsonMapper.ToJson("none", w);
                    break;
            }

        }

        internal static void toJson(SMarker.VisibilityEnum value, JsonWriter w)
        {
            // Visibility is written as a number: Watchers becomes 0, and every other value becomes
            // 1.
            switch (value)
            {
                case VisibilityEnum.Watchers:
                    JsonMapper.ToJson(0, w);
                    break;
                default:
                case VisibilityEnum.All:
                    JsonMapper.ToJson(1, w);
                    break;
            }
        }

        /// <summary>
        /// Bind3dWrap is used to serialize guids as strings.
        /// </summary>
        private static void toJson(SMarker.Bind3d value, JsonWriter w)
        {
            // Each identifier is turned into its ToString form before mapping. This method is
            // reached only after an `is` check, and `is` is false for null, so value is never null
            // here.
            Bind3dWrap value_wrap = new Bind3dWrap();
            value_wrap.scene_id = value.scene_id.ToString();
            value_wrap.cad_id = value.cad_id.ToString();
            value_wrap.instance_cad_part_id = value.instance_cad_part_id.ToString();
            JsonMapper.ToJson(value_wrap, w);
        }

        private static void toJson(SMarker.CDELinks value, JsonWriter w)
        {
            // Null items are written as the shared empty_array, so readers get an array either
            // way.
            if (value.items != null)
            {
                // The link items are converted by CDELinkWrap.toWrap first, and the wrapped form
                // is what JsonMapper serializes.
                JsonMapper.ToJson(CDELinkWrap.toWrap(value.items), w);
            }
            else
            {
                JsonMapper.ToJson(empty_array, w);
            }
        }

        private static void toJson(
            string property,
            SMarker.Snapshot.LinksStruct value,
            JsonWriter w)
        {
            // Writes the property name and then the mapped struct directly, with no
            // value/timestamp wrapper object around it.
            w.WritePropertyName(property);
            JsonMapper.ToJson(value, w);
        }

        /// <summary>
        /// Writes a property as "name": {"value": ..., "timestamp": ...}. Both keys are optional:
        /// "value" is left out for a snapshot outside debug mode, and "timestamp" is left out
        /// online.
        /// </summary>
        internal static void toJson(
            string property,
            object value,
            DateTime timestamp,
            JsonWriter w,
            bool online,
            bool debug = false
            )
        {

            // skip if timestamp is null
            //
            if (timestamp == DateTime.MinValue) return;

            // The name and the object start are written only after the timestamp check. A skipped
            // property therefore leaves no partial output in the writer.
            w.WritePropertyName(property);
            w.WriteObjectStart();

            // a snapshot value is only written in debug mode.
            //
            if (!(value is Snapshot) | debug)
            {
                // The check above uses the non-short-circuit | operator, so both sides are
                // evaluated, but the result is the same as ||. With a snapshot, debug off and
                // online on, the object written is empty: {}.
                w.WritePropertyName("value");

                // The `is` checks match boxed values by runtime type, so each enum or struct
                // reaches its own overload. Anything not matched and not null goes to JsonMapper's
                // general mapping.
                if (value is DateTime)
                {
                    toJson((DateTime)value, w);
                }
                else if (value is StatusEnum)
                {
                    toJson((StatusEnum)value, w);
                }
                else if (value is PriorityEnum)
                {
                    toJson((PriorityEnum)value, w);
                }
                else if (value is VisibilityEnum)
                {
                    toJson((VisibilityEnum)value, w);
                }
                else if (value is SMarker.Bind3d)
                {
                    // Bind3d and CDELinks use the private overloads in this class, which reshape
                    // the data before mapping.
                    toJson((Bind3d)value, w);
                }
                else if (value is SMarker.CDELinks)
                {
                    toJson((SMarker.CDELinks)value, w);
                }
                else if (value == null)
                {
                    // a null value is written as an empty array.
                    JsonMapper.ToJson(empty_array, w);
                }
                else
                {
                    // Strings, numbers and any other objects are mapped by JsonMapper, for example
                    // "title": {"value": "x", ...}.
                    JsonMapper.ToJson(value, w);
                }
            }

            // Timestamps are written only when not online, with the same invariant pattern as the
            // date overload. They are not replaced by dateZero, because MinValue has already
            // caused an early return.
            if (!online)
            {
                w.WritePropertyName("timestamp");
                JsonMapper.ToJson(timestamp.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
            }
            w.WriteObjectEnd();
        }

        /// <summary>
        /// Same object shape as the generic overload, but the value is always written, as 1 or 0,
        /// with no snapshot gate.
        /// </summary>
        internal static void toJsonStatusAuto(
            string property,
            bool value,
            DateTime timestamp,
            JsonWriter w,
            bool online,
            bool debug = false
            )
        {

            // skip if timestamp is null
            //
            if (timestamp == DateTime.MinValue) return;

            w.WritePropertyName(property);
            w.WriteObjectStart();

            w.WritePropertyName("value");
                // This calls the single-value overload, which writes a number rather than true or
                // false.
                toJsonStatusAuto(value, w);

            if (!online)
            {
                w.WritePropertyName("timestamp");
                JsonMapper.ToJson(timestamp.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
            }
            w.WriteObjectEnd();
        }

        /// <summary>
        /// Walks the group tree depth-first and sets proto3_flags and proto3_type on every node
        /// from its flags and type. The recursion goes as deep as the tree.
        /// </summary>
        private static void fix_proto3(VisGroup group)
        {

            // The null check covers both a null root and null entries inside a childs list, since
            // every child passes through this line.
            if (group == null) return;

            // The copy is made before descending, so each parent is updated before its children.
            group.proto3_flags = group.flags;
            group.proto3_type = group.type;

            if (group.childs != null)
            {
                // An empty or null childs list ends the recursion at that node.
                foreach(VisGroup child in group.childs)
                    fix_proto3(child);
            }

        }
    
    }


}
