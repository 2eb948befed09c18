/*
 * Converts marker data to and from the protocol-buffer wire format using the SilentOrbit
 * ProtocolParser helpers, writing each key byte by hand as (field number << 3) | wire type.
 * Diff.Serialize writes every field of a Diff in ascending field-number order. Nested messages are
 * first serialized into a scratch MemoryStream so that their length prefix can be written ahead of
 * the body. Diff.create fills a Diff from a Marker, and small helpers keep the optional
 * internal_properties container null until something is stored in it. MarkupRect and MarkupArrow
 * each have a set of Deserialize entry points that share one key-dispatch loop, plus a Serialize
 * and SerializeToBytes for MarkupRect.
 */
namespace vim {
	using System;
	using System.IO;
	using System.Collections.Generic;
	using SilentOrbit.ProtocolBuffers;

	public partial class SMarker {
		public partial class Diff {
			/// <summary>
			/// Writes the Diff straight to the stream with no outer length prefix. Reference-typed
			/// fields that are null are left out. Enum, number and bool fields are always written,
			/// even when they hold zero or false, so any Diff produces at least the keys for fields
			/// 4, 7, 9, 20, 21, 26, 28 and 38.
			/// </summary>
			public static void Serialize(Stream stream, Diff instance) {
				BinaryWriter bw = new BinaryWriter(stream);
				
				
				// Key 10 = 1 << 3 | 2, so field 1 uses the length-delimited wire type. WriteBytes
				// writes a varint byte count and then the UTF-8 bytes, so a null reporter writes
				// nothing while an empty string still writes the key and a zero length.
				if(instance.reporter != null) {
					stream.WriteByte(10);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.reporter));
				}

				// Repeated fields are not packed: each element gets its own key 18 (field 2, wire
				// type 2) and length prefix. A null list and an empty list both write nothing.
				if (instance.lines != null) {
					foreach (var elem in instance.lines) {
						stream.WriteByte(18);
						// The varint length has to come before the body, and the body's size is
						// only known once it has been written, so each element is serialized into
						// its own scratch stream first.
						using (var ms = new MemoryStream()) {
							Line.Serialize(ms, elem);
							var length = (uint)(ms.Length);
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							// GetBuffer returns the MemoryStream's internal array, which can be
							// longer than the data written to it, so only the first ms.Length
							// bytes are copied out.
							stream.Write(ms.GetBuffer(), 0, (int)(length));
						}
					}
				}
				
				if(instance.title != null) {
					stream.WriteByte(26);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.title));
				}

				
				// Key 32 = 4 << 3 | 0, so field 4 is a varint. The enum is widened to ulong before
				// it is written.
				stream.WriteByte(32);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
				
				if(instance.assigned != null) {
					stream.WriteByte(42);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.assigned));
				}

				if (instance.watchers != null) {
					foreach (var elem in instance.watchers) {
						stream.WriteByte(50);
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(elem));
					}
				}
				
				stream.WriteByte(56);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.visibility);

				if (instance.tags != null) {
					foreach (var elem in instance.tags) {
						stream.WriteByte(66);
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(elem));
					}
				}
				
				// Key 72 = 9 << 3 | 0. The deadline is stored as its raw Ticks count, converted to
				// ulong.
				stream.WriteByte(72);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.deadline.Ticks);
				
				SMarker.CameraTransform camera = instance.camera;
				if (camera != null) {
					// Key 90 = 11 << 3 | 2, so field 11 comes right after field 9 in the output.
					stream.WriteByte(90);
					
					using (var ms = new MemoryStream()) {
						SMarker.CameraTransform.Serialize(ms, camera);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.Snapshot snapshot = instance.snapshot;
				if (snapshot != null) {
					stream.WriteByte(98);
					
					using (var ms = new MemoryStream()) {
						SMarker.Snapshot.Serialize(ms, snapshot);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}

				if (instance.selections != null)
				{
					foreach (Selection elem in instance.selections)
					{
						stream.WriteByte(106);
						using (MemoryStream ms = new MemoryStream())
						{
							Selection.Serialize(ms, elem);
							uint length = (uint)ms.Length;
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
							
						}
					}
				}

				if (instance.sectioncuts != null)
				{
					foreach (var elem in instance.sectioncuts) {
						stream.WriteByte(114);
						using (var ms = new MemoryStream()) {
							Plane.Serialize(ms, elem);
							var length = (uint)(ms.Length);
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)(length));
						}
					}
				}
				
				SMarker.Sheet sheet = instance.sheet;
				if (sheet != null) {
					stream.WriteByte(122);
					
					using (var ms = new MemoryStream()) {
						SMarker.Sheet.Serialize(ms, sheet);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.Clash clash = instance.clash;
				if (clash != null) {
					// Field numbers of 16 and above no longer fit in a one-byte key, so the key is
					// written as a two-byte varint. For example, 130, 1 decodes as (130 - 128) + 1
					// * 128 = 130 = 16 << 3 | 2, which is field 16, length-delimited.
					stream.Write(new byte[] { 130, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.Clash.Serialize(ms, clash);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.VisSelect vis_select = instance.vis_select;
				if (vis_select != null) {
					stream.Write(new byte[] { 138, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.VisSelect.Serialize(ms, vis_select);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.ColorSelect color_select = instance.color_select;
				if (color_select != null) {
					stream.Write(new byte[] { 146, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.ColorSelect.Serialize(ms, color_select);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.PhaseSelect phase_select = instance.phase_select;
				if (phase_select != null) {
					stream.Write(new byte[] { 154, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.PhaseSelect.Serialize(ms, phase_select);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				// 160, 1 decodes as 32 + 128 = 160 = 20 << 3 | 0, so version is field 20, written
				// as a varint. The same layout with 168, 1 gives priority as field 21.
				stream.Write(new byte[] { 160, 1 }, 0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.version);

				stream.Write(new byte[] { 168, 1 }, 0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.priority);
				
				SMarker.Bind3d bind3d = instance.bind3d;
				if (bind3d != null) {
					stream.Write(new byte[] { 178, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.Bind3d.Serialize(ms, bind3d);
						uint length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.SelectionStorage selections_storage = instance.selections_storage;
				if (selections_storage != null) {
					stream.Write(new byte[] { 186, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.SelectionStorage.Serialize(ms, selections_storage);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.ClashStorage clash_storage = instance.clash_storage;
				if (clash_storage != null) {
					stream.Write(new byte[] { 194, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.ClashStorage.Serialize(ms, clash_storage);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				InternalProperties internal_properties = instance.internal_properties;
				if (internal_properties != null) {
					stream.Write(new byte[] { 202, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						InternalProperties.Serialize(ms, internal_properties);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				// 208, 1 decodes as 80 + 128 = 208 = 26 << 3 | 0, so stamp_color is field 26,
				// written as a varint.
				stream.Write(new byte[] { 208, 1 }, 0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.stamp_color);
				
				if(instance.stamp_abbr != null) {
					stream.Write(new byte[] { 218, 1 }, 0, 2);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.stamp_abbr));
				}

                // 229, 1 decodes as 101 + 128 = 229 = 28 << 3 | 5, which is the fixed 32-bit wire
                // type. BinaryWriter writes a float as four little-endian bytes, which matches the
                // br.ReadSingle calls used by the readers below.
                stream.Write(new byte[] { 229, 1 }, 0, 2);
                bw.Write(instance.stamp_scale);
				
				SMarker.Procore procore = instance.procore;
				if (procore != null) {
					stream.Write(new byte[] { 234, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.Procore.Serialize(ms, procore);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.Pin pin = instance.pin;
				if (pin != null) {
					stream.Write(new byte[] { 242, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.Pin.Serialize(ms, pin);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.CDELinks cde_links = instance.cde_links;
				if (cde_links != null) {
					stream.Write(new byte[] { 250, 1 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.CDELinks.Serialize(ms, cde_links);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.CompareSheet compare_sheet = instance.compare_sheet;
				if (compare_sheet != null) {
					// Keys in this range need a second byte of 2. For example, 130, 2 decodes as 2
					// + 2 * 128 = 258 = 32 << 3 | 2, which is field 32.
					stream.Write(new byte[] { 130, 2 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.CompareSheet.Serialize(ms, compare_sheet);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.VisualOperations visual_operations = instance.visual_operations;
				if (visual_operations != null) {
					stream.Write(new byte[] { 138, 2 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.VisualOperations.Serialize(ms, visual_operations);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}

				// Each selection name is written as its own field 34 entry (146, 2 decodes to 274
				// = 34 << 3 | 2), each with its own length prefix.
				if (instance.selection_names != null)
				{
					foreach (SelectionName elem in instance.selection_names)
					{
						stream.Write(new byte[] { 146, 2 }, 0, 2);
						using (MemoryStream ms = new MemoryStream())
						{
							SelectionName.Serialize(ms, elem);
							uint length = (uint)ms.Length;
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
						}
					}
				}
				
				SMarker.SelectionNameStorage selection_names_storage = instance.selection_names_storage;
				if (selection_names_storage != null) {
					stream.Write(new byte[] { 154, 2 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.SelectionNameStorage.Serialize(ms, selection_names_storage);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.RClash rclash = instance.rclash;
				if (rclash != null) {
					stream.Write(new byte[] { 162, 2 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.RClash.Serialize(ms, rclash);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}
				
				SMarker.RClashStorage rclash_storage = instance.rclash_storage;
				if (rclash_storage != null) {
					stream.Write(new byte[] { 170, 2 }, 0, 2);
					
					using (var ms = new MemoryStream()) {
						SMarker.RClashStorage.Serialize(ms, rclash_storage);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)(length));
					}
				}

				// 176, 2 decodes as 48 + 256 = 304 = 38 << 3 | 0, so status_auto is field 38, a
				// varint written by WriteBool.
				stream.Write(new byte[] { 176, 2 }, 0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.status_auto);
				
				SMarker.Prop prop = instance.prop;
				if (prop != null) {
					stream.Write(new byte[] { 186, 2 }, 0, 2);
					using (MemoryStream ms = new MemoryStream())
					{
						SMarker.Prop.Serialize(ms, prop);
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}
			
			/// <summary>
			/// Runs Serialize against a fresh MemoryStream. ToArray returns a new array trimmed to
			/// exactly the written bytes, unlike GetBuffer above.
			/// </summary>
			public static byte[] SerializeToBytes(Diff instance) {
				using (var ms = new MemoryStream()) {
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
			
			/// <summary>
			/// Creates internal_properties on demand before storing the value. If set returns false
			/// and the container reports itself empty, the field is reset to null, so Serialize
			/// leaves field 25 out for it.
			/// </summary>
			public void InternalPropertySet(string key, byte[] value)
			{
				if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
				if (!internal_properties.set(key, value)) {
					if (internal_properties.isEmpty())
						internal_properties = null;
				}
			}

			
			public void InternalPropertySet(string key, string value) 
			{
				if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
				if (!internal_properties.set(key, value)) {
					if (internal_properties.isEmpty())
						internal_properties = null;
				}
			}

			
			public void InternalPropertySet(string key, Guid value) 
			{
				if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
				if (!internal_properties.set(key, value)) {
					if (internal_properties.isEmpty())
						internal_properties = null;
				}
			}

			
			/// <summary>
			/// The out value is cleared first so that callers get null whenever false is returned.
			/// With no container the call returns false without looking up the key.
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
			/// Guid.Empty is the out value whenever there is no container to look the key up in.
			/// </summary>
			public bool InternalPropertyTryGet(string key, out Guid value) 
			{
				value = Guid.Empty;
				if (internal_properties == null) return false;
				return internal_properties.tryGet(key, out value);
			}

			/// <summary>
			/// Builds a Diff from a Marker, copying field by field. Enum fields are cast from the
			/// Marker's values, and nested objects are converted through their own create methods
			/// only when they are non-null, so absent parts stay null and Serialize skips them.
			/// </summary>
			public static Diff create (Marker m)
			{
				Diff res = new Diff();

				res.reporter = m.Reporter;
				if (m.Lines != null)
				{
					// The new list is given the source count as its capacity, and each element is
					// converted through its own create method.
					res.lines = new List<Line>(m.Lines.Count);
					foreach (var l in m.Lines)
						res.lines.Add(l.create());
				}
				res.title = m.Title;
				res.status = (StatusEnum)m.Status;
				res.status_auto = m.StatusIsAuto;
				res.priority = (PriorityEnum)m.Priority;
				res.assigned = m.Assigned;
				if (m.Watchers != null)
				{
					// Watchers and tags are copied into new lists. Later adds or removes on the
					// Marker's lists therefore do not change the Diff, although the string
					// references themselves are shared.
					res.watchers = new List<string>(m.Watchers.Count);
					foreach (var l in m.Watchers)
						res.watchers.Add(l);
				}
				res.visibility = (VisibilityEnum)m.Visibility;
				if (m.Tags != null)
				{
					res.tags = new List<string>(m.Tags.Count);
					foreach (var l in m.Tags)
						res.tags.Add(l);
				}
				res.deadline = m.Deadline;
				if (m.bind3d != null) res.bind3d = m.bind3d.create();
				if (m.Camera != null) res.camera = m.Camera.create();
				if (m.snapshot != null) res.snapshot = m.snapshot.create();
				// These four values are assigned exactly as the Marker's getters return them, with
				// no null check and no per-item conversion here.
				res.selections = m.getSelections();
				res.selection_names = m.getSelectionNames();
				res.visual_operations = m.getVisualOperations();
				res.sectioncuts = m.getSectioncuts();
				if (m.sheet != null) res.sheet = m.sheet.create();
				if (m.compare_sheet != null) res.compare_sheet = m.compare_sheet.create();
				if (m.clash != null) res.clash = m.clash.create();
				if (m.rclash != null) res.rclash = m.rclash.create();
				if (m.visSelect != null) res.vis_select = m.visSelect.create();
				if (m.colorSelect != null) res.color_select = m.colorSelect.create();
				if (m.phaseSelect != null) res.phase_select = m.phaseSelect.create();
				// A new InternalProperties is constructed from the Marker's container rather than
				// assigning the same reference.
				if (m.internal_properties != null)
					res.internal_properties = new InternalProperties(m.internal_properties);
				
				res.stamp_abbr = m.StampAbbr;
				res.stamp_color = m.StampColor;
				res.stamp_scale = m.StampScale;
				if (m.pin != null) res.pin = m.pin.create();
				if (m.procore != null) res.procore = m.procore.create();
				if (m.cde_links != null) res.cde_links = m.cde_links.create();
				// Only the Marker prop's internal_body is taken, not a converted copy of the prop.
				if (m.prop != null) res.prop = m.prop.internal_body;

				return res;
			}
		}

		/// <summary>
		/// Holds a rectangle as a center and a size (fields 1 and 2, nested Vector2 messages) plus
		/// a rotation (field 3, a fixed 32-bit float).
		/// </summary>
		public class MarkupRect
		{
			public SMarker.Vector2 center;
			public SMarker.Vector2 size;
			public float rotation { get; set; }

			/// <summary>
			/// Reads until the stream ends, so this overload suits a stream that holds a single
			/// MarkupRect and nothing else.
			/// </summary>
			public static MarkupRect Deserialize(Stream stream)
			{
				MarkupRect instance = new MarkupRect();
				Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Expects a varint length prefix before the body and stops once that many bytes have
			/// been consumed, so it can read a MarkupRect embedded inside a larger message.
			/// </summary>
			public static MarkupRect DeserializeLengthDelimited(Stream stream)
			{
				MarkupRect instance = new MarkupRect();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			
			/// <summary>
			/// Like the length-delimited form, except that the caller supplies the byte count and
			/// no prefix is read from the stream.
			/// </summary>
			public static MarkupRect DeserializeLength(Stream stream, int length)
			{
				MarkupRect instance = new MarkupRect();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static MarkupRect Deserialize(byte[] buffer)
			{
				MarkupRect instance = new MarkupRect();
				using (MemoryStream stream = new MemoryStream(buffer))
					Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// Fills an existing instance. Only fields that appear in the buffer are overwritten,
			/// and every other field keeps its current value.
			/// </summary>
			public static MarkupRect Deserialize(byte[] buffer, MarkupRect instance)
			{
				using (MemoryStream stream = new MemoryStream(buffer))
					Deserialize(stream, instance);
				return instance;
			}

			
			/// <summary>
			/// Each pass reads one key and one value. The first key byte is matched directly
			/// against the known single-byte keys, and anything else falls through to the generic
			/// key decoder.
			/// </summary>
			public static MarkupRect Deserialize(Stream stream, MarkupRect instance)
			{
				BinaryReader br = new BinaryReader(stream);
				while(true)
				{
					int keyByte = stream.ReadByte();
					// Running out of bytes at a key boundary is the normal way to finish. Running
					// out in the middle of a value is left to the reader that is consuming that
					// value.
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							// Passed by ref so the nested reader writes into the center field
							// itself. This matters if Vector2 is a value type, since it would
							// otherwise fill a copy.
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						case 18:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.size);
							continue;
						// Key 29 = 3 << 3 | 5: field 3, fixed 32-bit. ReadSingle reads four
						// little-endian bytes.
						case 29:
							instance.rotation = br.ReadSingle();
							continue;

 						default:
							// ReadKey takes the byte that has already been read as the start of a
							// possibly multi-byte varint key and reads the rest from the stream.
							// Unknown fields are then skipped according to their wire type, so
							// newer fields do not break older readers.
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								default:
										// A field number of 0 cannot appear in valid data, so it
										// signals that the stream has lost alignment with the key
										// boundaries.
										if (key.Field == 0)
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
										global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                            }
					}
				}

				
				
				return instance;
			}

			public static MarkupRect DeserializeLengthDelimited(Stream stream, MarkupRect instance)
			{
				BinaryReader br = new BinaryReader(stream);
				// The prefix is converted into an absolute end position. For example, a prefix of
				// 12 read when Position is 40 gives a limit of 52. The stream must therefore
				// support Position.
				long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				length += stream.Position;
				while(stream.Position < length) {
					
					int keyByte = stream.ReadByte();
					// Inside a length-bounded body, reaching the end of the stream before the
					// limit means the data is truncated, so an exception is thrown instead of
					// returning.
					if (keyByte == -1)
						throw new global::System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						case 18:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.size);
							continue;
						case 29:
							instance.rotation = br.ReadSingle();
							continue;

                         default:
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								default:
										if (key.Field == 0)
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
										global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                            }
					}
				}
				// If the last field's value crossed the limit, the loop ends beyond it. For
				// example, it might stop at 54 when the limit is 52, and that case is rejected
				// here.
				if (stream.Position != length)
					throw new System.InvalidOperationException("Read past max limit");
				
				return instance;
			}
			
			public static MarkupRect DeserializeLength(Stream stream, int length, MarkupRect instance)
			{
				BinaryReader br = new BinaryReader(stream);
				// The limit is worked out from the caller's length and the current Position, using
				// the same check as the length-delimited reader.
				var limit = stream.Position + length;
				while(stream.Position < limit) {
					
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new global::System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.center);
							continue;
						case 18:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.size);
							continue;
						case 29:
							instance.rotation = br.ReadSingle();
							continue;

						default:
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								default:
										if (key.Field == 0)
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
										global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                            }
					}
				}
				if (stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				
				return instance;
			}


			/// <summary>
			/// Always writes all three fields: center and size as length-prefixed nested messages
			/// (keys 10 and 18) and rotation as a four-byte float under key 29, matching what the
			/// readers above dispatch on.
			/// </summary>
			public static void Serialize(Stream stream, MarkupRect instance)
			{
				BinaryWriter bw = new BinaryWriter(stream);
				stream.WriteByte(10);
				// Each Vector2 is serialized into a scratch stream first so that its length can be
				// written ahead of it. Only ms.Length bytes of the internal buffer are copied.
				using (var ms = new MemoryStream())
				{
					SMarker.Vector2.Serialize(ms, instance.center);
					var size = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
				
				stream.WriteByte(18);
				using (var ms = new MemoryStream())
				{
					SMarker.Vector2.Serialize(ms, instance.size);
					var size = (uint)ms.Length;
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}

                stream.WriteByte(29);
                bw.Write(instance.rotation);
            }
			
			/// <summary>
			/// Returns a trimmed copy of the serialized bytes. Deserialize(byte[]) accepts the same
			/// layout.
			/// </summary>
			public static byte[] SerializeToBytes(MarkupRect instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		public partial class MarkupArrow
		{
			/// <summary>
			/// Holds an arrow as start and end points (fields 1 and 2, nested Vector2 messages), a
			/// size (field 3, a fixed 32-bit float) and two style values (fields 4 and 5, varints).
			/// </summary>
			public SMarker.Vector2 start;
			public SMarker.Vector2 end;
			public float size { get; set; }
			public int startType { get; set; }
			public int endType { get; set; }

			public static MarkupArrow Deserialize(Stream stream)
			{
				MarkupArrow instance = new MarkupArrow();
				Deserialize(stream, instance);
				return instance;
			}

			public static MarkupArrow DeserializeLengthDelimited(Stream stream)
			{
				MarkupArrow instance = new MarkupArrow();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			
			public static MarkupArrow DeserializeLength(Stream stream, int length)
			{
				MarkupArrow instance = new MarkupArrow();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static MarkupArrow Deserialize(byte[] buffer)
			{
				MarkupArrow instance = new MarkupArrow();
				using (MemoryStream stream = new MemoryStream(buffer))
					Deserialize(stream, instance);
				return instance;
			}

			public static MarkupArrow Deserialize(byte[] buffer, MarkupArrow instance)
			{
				using (MemoryStream stream = new MemoryStream(buffer))
					Deserialize(stream, instance);
				return instance;
			}

			
			/// <summary>
			/// Reads until the stream ends, dispatching on the same single-byte keys as the
			/// length-delimited reader below. Fields missing from the input keep their current
			/// values.
			/// </summary>
			public static MarkupArrow Deserialize(Stream stream, MarkupArrow instance)
			{
				BinaryReader br = new BinaryReader(stream);
				while(true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					switch (keyByte)
					{
						case 10:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 18:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
						case 29:
							instance.size = br.ReadSingle();
							continue;
						// Keys 32 and 40 are fields 4 and 5 with the varint wire type. The value
						// is decoded as a 64-bit unsigned varint and cast to int, which keeps its
						// low 32 bits, so a negative int that was written sign-extended to 64 bits
						// reads back as the same negative value.
						case 32:
							instance.startType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.endType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;

						default:
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								default:
										if (key.Field == 0)
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
										global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                            }
					}
				}

				
				
				return instance;
			}

			/// <summary>
			/// Reads a varint length prefix, turns it into an absolute end position, and parses
			/// fields until that position is reached. It throws if the stream ends early or if the
			/// last field runs past the limit.
			/// </summary>
			public static MarkupArrow DeserializeLengthDelimited(Stream stream, MarkupArrow instance)
			{
				BinaryReader br = new BinaryReader(stream);
				long length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				length += stream.Position;
				while(stream.Position < length) {
					
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new global::System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 10:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.start);
							continue;
						case 18:
							SMarker.Vector2.DeserializeLengthDelimited(stream, ref instance.end);
							continue;
						case 29:
							instance.size = br.ReadSingle();
							continue;
						case 32:
							instance.startType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.endType = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;

						 default:
							global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch(key.Field)
							{
								default:
										if (key.Field == 0)
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
										global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                            }
					}
				}
				if (stream.Position != length)
					throw new System.InvalidOperationException("Read past max limit");
				
				return instance;
			}
		}
	}
}
