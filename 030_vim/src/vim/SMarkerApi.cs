/*
 * Encodes and decodes one message in the protocol-buffers wire format as a mutable object: an
 * operation code plus optional marker, comment, team, location, window and clash payloads. The
 * public Deserialize overloads funnel into three readers that differ only in where a message ends:
 * at end of stream, at a varint length prefix, or at a byte count given by the caller. Each reader
 * walks the stream key by key, fills the matching property and hands nested messages to the
 * SMarker, SMarker.Comment, SProjectTeam, MProjectLocation, SWindowPos and ClashTest decoders.
 * Serialize writes fields in ascending field-number order, and SerializeToBytes wraps it for byte
 * arrays. Reading into an existing instance merges into it: repeated fields are appended to and
 * nested messages are updated in place.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// One message object: code names the operation and the other properties hold whatever payloads
	/// the message carries; nested messages and strings left null are not written.
	/// </summary>
	public class SMarkerApi
	{
		/// <summary>
		/// Codes travel as a varint in field 1, and a read casts the number to Code with no range
		/// check, so a number with no name here still decodes. Several names are aliases that share
		/// a number (OnOpenDoc, NCODE_DOCUMENT_ACTIVE and OnDocumentOpened are all 35), so they
		/// compare equal and can't be separate case labels in one switch.
		/// </summary>
		public enum Code {
			GetLoaded = 0,
			GetAllLoaded = 1,
			SyncList = 2,
			SyncComments = 3,
			Add = 4,
			Change = 5,
			Delete = 6,
			Readed = 7,
			AddComments = 8,
			ReadedComments = 9,
			OnMarkerAdded = 10,
			OnMarkerChanged = 11,
			OnMarkerDeleted = 12,
			OnMarkerAddedComments = 13,
			RequestAttachment = 14,
			RequestSnapshot = 15,
			ExportToBCF = 16,
			ImportFromBCF = 17,
			Export = 18,
			Import = 19,
			ProjectTeam = 20,
			OnCacheChanged = 21,
			SelectMarker = 22,
			OnMarkerView = 23,
			OpNewMarker = 24,
			ShowMarkerDialog = 25,
			HideMarkerDialog = 26,
			OnFilterChanged = 27,
			OnNewMarker = 28,
			SetProjectLocation = 29,
			OnWindowClosed = 30,
			GetWindowPos = 31,
			OnMarkersUnreadedComments = 32,
			CloseMarkersLocal = 33,
			OnViewActivated = 34,
			OnDocumentOpened = 35,
			OnDocumentClosed = 36,
			OnDocumentRenamed = 37,
			/// <summary>
			/// Alias entries reuse existing numbers and take none of their own, so numbering
			/// resumes at 38 below.
			/// </summary>
			NCODE_DOCUMENT_ACTIVE = OnDocumentOpened,
			NCODE_DOCUMENT_RENAME = OnDocumentRenamed,
			NCODE_DOCUMENT_CLOSE = OnDocumentClosed,
			ShowAccountDialog = 38,
			ShowSharingDialog = 39,
			HideSharingDialog = 40,
			UpdateViewSheetPortMarker = 41,
			IssueTrackerState = 42,
			ClashesGetPreview = 43,
			ClashesGet = 44,
			HostExtensions = 45,
			ClashesUpdate = 46,
			// a CAD plug-in's document changed; file_name holds its path
			OnNewModelPathCallback = 47,
			// switchback from an issue or a clash, which the plug-ins serve through their switchback RPCs
			SwitchbackToolFromIssue = 48,
			SwitchbackToolFromClash = 49,
			// the service asks a CAD plug-in (014) to export its model or a part of it
			do_export = 50,
			do_export_part = 51,
			// markup, annotation and switchback-link messages that the ArchiCAD bridge (017) is handed
			MARKUP_TO_EVVIREL = 52,
			ANNOTATION_TO_EVVIREL = 53,
			MARKUP_RESPONSE_LINK = 54,
			VIEW_SWITCHBACK_LINK_HOLDER = 55,
			// the Revit plug-in's document broadcasts and its project-location answer
			OnOpenDoc = OnDocumentOpened,
			OnCloseDoc = OnDocumentClosed,
			OnDocumentSavedAs = OnDocumentRenamed,
			OnCreateDoc = 56,
			OnGetProjectLocation = 57,
			AP_IPC_MSG_PASS_PARAM_CLASHES_SHORT = ClashesGetPreview,
			AP_IPC_MSG_PASS_PARAM_CLASHES_FULL = ClashesGet,
			AP_IPC_MSG_PASS_PARAM_CLASH_PARAM_UPDATE = ClashesUpdate,
			// Navisworks names its active document (opened, saved or renamed) as the CAD master client and the service read it
			AP_IPC_CMD_CLASH_FILENAME_CHANGED = NCODE_DOCUMENT_ACTIVE,
			// the issue tracker takes the host's selection modally (Navisworks)
			setModalSelection = 58,
			// the service tells a plug-in that it is available, or its state (Navisworks)
			AP_IPC_CMD_AVAILABILITY_NOTIFY = 59,
			AP_IPC_CMD_PASS_PARAM_SYSTEM_STATE_NOTIFY = 60,
			// the service GUI's clash requests to a CAD (009 rpcRequestClashes)
			I2_BUILD_CLASH_TEST_PREVIEW = ClashesGetPreview,
			I2_BUILD_CLASH_TEST = ClashesGet,
			UPDATE_CLASH_MARKER = ClashesUpdate,
		}

		/// <summary>
		/// Values for the int result property, which is not typed as this enum, so callers cast. A
		/// negative value such as Failed is written as a ten-byte varint: Serialize casts -1 to
		/// ulong, giving 2^64-1, and the (int) cast on read turns it back into -1.
		/// </summary>
		public enum ResultStatus {
			Failed = -1,
			Success = 0,
			Aborted = 1,
			Cancelled = 2,
			Revit_OperationIsNotAllowed = -101,
		}

		/// <summary>
		/// Field 1, key byte 8. It is always written, and every reader resets it to GetLoaded (0)
		/// first, so a message without field 1 decodes as GetLoaded.
		/// </summary>
		public SMarkerApi.Code code { get; set; }

		/// <summary>
		/// Field 2, key byte 18: field number shifted left three bits, OR wire type 2
		/// (length-delimited). If already set on read, incoming bytes merge into the existing
		/// object.
		/// </summary>
		public SMarker marker { get; set; }

		/// <summary>
		/// Field 3, repeated: one key 26 and a length prefix per element. Reads append, so decoding
		/// into an instance that already holds items keeps the old ones.
		/// </summary>
		public List<SMarker> markers { get; set; }

		/// <summary>
		/// Field 4, varint, always written even when zero; see ResultStatus for values.
		/// </summary>
		public int result { get; set; }

		/// <summary>
		/// Field 5, varint, always written; read as ulong and cast to int, which keeps the low 32
		/// bits.
		/// </summary>
		public int progress { get; set; }

		/// <summary>
		/// Field 6, repeated like markers, and appended to on read.
		/// </summary>
		public List<SMarker.Comment> comments { get; set; }

		/// <summary>
		/// Field 7, a single nested comment that merges on read like marker.
		/// </summary>
		public SMarker.Comment comment { get; set; }

		/// <summary>
		/// Field 8, a varint bool, always written.
		/// </summary>
		public bool small { get; set; }

		/// <summary>
		/// Field 9, written as UTF-8 bytes with a length prefix.
		/// </summary>
		public string file_name { get; set; }

		/// <summary>
		/// Field 10, nested message that merges on read.
		/// </summary>
		public SProjectTeam team { get; set; }

		/// <summary>
		/// Field 11, varint, always written.
		/// </summary>
		public int changed_fields { get; set; }

		public bool cache_changed { get; set; }

		/// <summary>
		/// Field 13, carried as a full 64-bit varint with no cast either way.
		/// </summary>
		public ulong h_wnd { get; set; }

		/// <summary>
		/// Field 14, key byte 114.
		/// </summary>
		public MProjectLocation project_location { get; set; }

		/// <summary>
		/// Field 15, key byte 122, the last field whose key fits in one byte; field 16 shifted by
		/// three is 128, which needs a second varint byte.
		/// </summary>
		public SWindowPos window_pos { get; set; }

		/// <summary>
		/// Fields 16 to 23 have two-byte keys, so readers find them only after ReadKey in the
		/// default branch, and Serialize writes their keys as byte pairs.
		/// </summary>
		public string file_name_prev { get; set; }

		public bool is_cloud_project { get; set; }

		/// <summary>
		/// Field 18, repeated; read one element per occurrence and appended.
		/// </summary>
		public List<ClashTest> clash_tests { get; set; }

		public bool hide_scene { get; set; }

		public string model_name { get; set; }

		public bool clash_import_xml { get; set; }

		public bool clash_box_height_as_level { get; set; }

		/// <summary>
		/// Field 23, wire type 5 (fixed32): four little-endian bytes through BinaryReader and
		/// BinaryWriter rather than a varint.
		/// </summary>
		public Single clash_box_scale { get; set; }

		/// <summary>
		/// Reads until the stream ends, so the stream must hold exactly one message; any bytes
		/// after it would be parsed as more fields.
		/// </summary>
		public static SMarkerApi Deserialize(Stream stream)
		{
			var instance = new SMarkerApi();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the message and stops there, leaving the stream at
		/// whatever follows, so several messages can be read from one stream.
		/// </summary>
		public static SMarkerApi DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SMarkerApi();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// For callers that know the message length from outside the stream; no prefix is read.
		/// </summary>
		public static SMarkerApi DeserializeLength(Stream stream, int length)
		{
			var instance = new SMarkerApi();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// The whole buffer is taken as one message.
		/// </summary>
		public static SMarkerApi Deserialize(byte[] buffer)
		{
			var instance = new SMarkerApi();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges into the given instance under the rules of Deserialize(Stream, SMarkerApi) and
		/// returns that same object.
		/// </summary>
		public static SMarkerApi Deserialize(byte[] buffer, SMarkerApi instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SMarkerApi Deserialize(Stream stream, SMarkerApi instance)
		{
			// Used only for field 23; BinaryReader reads a float as four little-endian bytes, the
			// byte order fixed32 uses.
			var br = new BinaryReader(stream);
			// Only code is reset; other scalar properties keep whatever a reused instance held
			// when the message lacks their fields.
			instance.code = SMarkerApi.Code.GetLoaded;
			// Lists are created only when missing; existing ones are appended to, not cleared.
			if(instance.markers == null)
				instance.markers = new List<SMarker>();
			if(instance.comments == null)
				instance.comments = new List<SMarker.Comment>();
			if(instance.clash_tests == null)
				instance.clash_tests = new List<ClashTest>();
			while (true)
			{
				// ReadByte returns -1 at end of stream, the only normal exit from this loop.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Single-byte keys are matched directly: the upper bits are the field number
					// and the low three bits the wire type, so 8 is field 1 as a varint. Each case
					// reads only the value, since the key byte is already consumed.
					case 8:
						instance.code = (SMarkerApi.Code)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					// A second occurrence of a singular nested message merges into the first, as
					// protocol buffers specify, rather than replacing it.
					case 18:
						if (instance.marker == null)
							instance.marker = SMarker.DeserializeLengthDelimited(stream);
						else
							SMarker.DeserializeLengthDelimited(stream, instance.marker);
						continue;
					// Each occurrence of a repeated field adds one new element.
					case 26:
						instance.markers.Add(SMarker.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.result = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.progress = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						if (instance.comment == null)
							instance.comment = SMarker.Comment.DeserializeLengthDelimited(stream);
						else
							SMarker.Comment.DeserializeLengthDelimited(stream, instance.comment);
						continue;
					case 64:
						instance.small = ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						// ReadString reads a varint length and then that many UTF-8 bytes.
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 82:
						if (instance.team == null)
							instance.team = SProjectTeam.DeserializeLengthDelimited(stream);
						else
							SProjectTeam.DeserializeLengthDelimited(stream, instance.team);
						continue;
					case 88:
						instance.changed_fields = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 96:
						instance.cache_changed = ProtocolParser.ReadBool(stream);
						continue;
					case 104:
						instance.h_wnd = ProtocolParser.ReadUInt64(stream);
						continue;
					case 114:
						if (instance.project_location == null)
							instance.project_location = MProjectLocation.DeserializeLengthDelimited(stream);
						else
							MProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
						continue;
					case 122:
						if (instance.window_pos == null)
							instance.window_pos = SWindowPos.DeserializeLengthDelimited(stream);
						else
							SWindowPos.DeserializeLengthDelimited(stream, instance.window_pos);
						continue;
					default:
						// ReadKey continues the varint from the byte already read; bytes 130 then
						// 1 give 130, which is field 16 with wire type 2.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							// Field number 0 is never valid in protocol buffers, so it means the
							// reader has lost its place in the stream.
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							// Each of these fields is read only when its wire type matches the one
							// Serialize writes for it.
							case 16:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.file_name_prev = ProtocolParser.ReadString(stream);
								continue;
							case 17:
								if(key.WireType != Wire.Varint)
									continue;
								instance.is_cloud_project = ProtocolParser.ReadBool(stream);
								continue;
							case 18:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.clash_tests.Add(ClashTest.DeserializeLengthDelimited(stream));
								continue;
							case 19:
								if(key.WireType != Wire.Varint)
									continue;
								instance.hide_scene = ProtocolParser.ReadBool(stream);
								continue;
							case 20:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.model_name = ProtocolParser.ReadString(stream);
								continue;
							case 21:
								if(key.WireType != Wire.Varint)
									continue;
								instance.clash_import_xml = ProtocolParser.ReadBool(stream);
								continue;
							case 22:
								if(key.WireType != Wire.Varint)
									continue;
								instance.clash_box_height_as_level = ProtocolParser.ReadBool(stream);
								continue;
							case 23:
								if(key.WireType != Wire.Fixed32)
									continue;
								instance.clash_box_scale = br.ReadSingle();
								continue;
						}
						// Fields not listed above are skipped by their wire type, so messages with
						// extra fields still decode. This includes any one-byte key that is not an
						// exact match, such as field 1 sent with wire type 2 (key byte 10).
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Field handling is the same as in Deserialize(Stream, SMarkerApi); only the end test
		/// differs.
		/// </summary>
		public static SMarkerApi DeserializeLengthDelimited(Stream stream, SMarkerApi instance)
		{
			var br = new BinaryReader(stream);
			instance.code = SMarkerApi.Code.GetLoaded;
			if(instance.markers == null)
				instance.markers = new List<SMarker>();
			if(instance.comments == null)
				instance.comments = new List<SMarker.Comment>();
			if(instance.clash_tests == null)
				instance.clash_tests = new List<ClashTest>();
			// The prefix is turned into the absolute end position, which needs a stream that
			// supports Position. Example: a prefix of 20 read when Position becomes 5 gives a
			// limit of 25.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Reaching the limit exactly ends the message; a position past it means a field
				// ran beyond the declared length, and that throws.
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				// End of stream before the limit means a truncated message, so here it is an error
				// rather than the normal exit it is in Deserialize(Stream, SMarkerApi).
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.code = (SMarkerApi.Code)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						if (instance.marker == null)
							instance.marker = SMarker.DeserializeLengthDelimited(stream);
						else
							SMarker.DeserializeLengthDelimited(stream, instance.marker);
						continue;
					case 26:
						instance.markers.Add(SMarker.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.result = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.progress = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						if (instance.comment == null)
							instance.comment = SMarker.Comment.DeserializeLengthDelimited(stream);
						else
							SMarker.Comment.DeserializeLengthDelimited(stream, instance.comment);
						continue;
					case 64:
						instance.small = ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 82:
						if (instance.team == null)
							instance.team = SProjectTeam.DeserializeLengthDelimited(stream);
						else
							SProjectTeam.DeserializeLengthDelimited(stream, instance.team);
						continue;
					case 88:
						instance.changed_fields = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 96:
						instance.cache_changed = ProtocolParser.ReadBool(stream);
						continue;
					case 104:
						instance.h_wnd = ProtocolParser.ReadUInt64(stream);
						continue;
					case 114:
						if (instance.project_location == null)
							instance.project_location = MProjectLocation.DeserializeLengthDelimited(stream);
						else
							MProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
						continue;
					case 122:
						if (instance.window_pos == null)
							instance.window_pos = SWindowPos.DeserializeLengthDelimited(stream);
						else
							SWindowPos.DeserializeLengthDelimited(stream, instance.window_pos);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.file_name_prev = ProtocolParser.ReadString(stream);
								continue;
							case 17:
								if(key.WireType != Wire.Varint)
									continue;
								instance.is_cloud_project = ProtocolParser.ReadBool(stream);
								continue;
							case 18:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.clash_tests.Add(ClashTest.DeserializeLengthDelimited(stream));
								continue;
							case 19:
								if(key.WireType != Wire.Varint)
									continue;
								instance.hide_scene = ProtocolParser.ReadBool(stream);
								continue;
							case 20:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.model_name = ProtocolParser.ReadString(stream);
								continue;
							case 21:
								if(key.WireType != Wire.Varint)
									continue;
								instance.clash_import_xml = ProtocolParser.ReadBool(stream);
								continue;
							case 22:
								if(key.WireType != Wire.Varint)
									continue;
								instance.clash_box_height_as_level = ProtocolParser.ReadBool(stream);
								continue;
							case 23:
								if(key.WireType != Wire.Fixed32)
									continue;
								instance.clash_box_scale = br.ReadSingle();
								continue;
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Same as the length-delimited reader, but the caller supplies the length.
		/// </summary>
		public static SMarkerApi DeserializeLength(Stream stream, int length, SMarkerApi instance)
		{
			var br = new BinaryReader(stream);
			instance.code = SMarkerApi.Code.GetLoaded;
			if(instance.markers == null)
				instance.markers = new List<SMarker>();
			if(instance.comments == null)
				instance.comments = new List<SMarker.Comment>();
			if(instance.clash_tests == null)
				instance.clash_tests = new List<ClashTest>();
			// With length 0 the loop exits at once, leaving code as GetLoaded and the lists empty.
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position >= limit)
				{
					if(stream.Position == limit)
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
						instance.code = (SMarkerApi.Code)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						if (instance.marker == null)
							instance.marker = SMarker.DeserializeLengthDelimited(stream);
						else
							SMarker.DeserializeLengthDelimited(stream, instance.marker);
						continue;
					case 26:
						instance.markers.Add(SMarker.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.result = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.progress = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 50:
						instance.comments.Add(SMarker.Comment.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						if (instance.comment == null)
							instance.comment = SMarker.Comment.DeserializeLengthDelimited(stream);
						else
							SMarker.Comment.DeserializeLengthDelimited(stream, instance.comment);
						continue;
					case 64:
						instance.small = ProtocolParser.ReadBool(stream);
						continue;
					case 74:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 82:
						if (instance.team == null)
							instance.team = SProjectTeam.DeserializeLengthDelimited(stream);
						else
							SProjectTeam.DeserializeLengthDelimited(stream, instance.team);
						continue;
					case 88:
						instance.changed_fields = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 96:
						instance.cache_changed = ProtocolParser.ReadBool(stream);
						continue;
					case 104:
						instance.h_wnd = ProtocolParser.ReadUInt64(stream);
						continue;
					case 114:
						if (instance.project_location == null)
							instance.project_location = MProjectLocation.DeserializeLengthDelimited(stream);
						else
							MProjectLocation.DeserializeLengthDelimited(stream, instance.project_location);
						continue;
					case 122:
						if (instance.window_pos == null)
							instance.window_pos = SWindowPos.DeserializeLengthDelimited(stream);
						else
							SWindowPos.DeserializeLengthDelimited(stream, instance.window_pos);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 16:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.file_name_prev = ProtocolParser.ReadString(stream);
								continue;
							case 17:
								if(key.WireType != Wire.Varint)
									continue;
								instance.is_cloud_project = ProtocolParser.ReadBool(stream);
								continue;
							case 18:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.clash_tests.Add(ClashTest.DeserializeLengthDelimited(stream));
								continue;
							case 19:
								if(key.WireType != Wire.Varint)
									continue;
								instance.hide_scene = ProtocolParser.ReadBool(stream);
								continue;
							case 20:
								if(key.WireType != Wire.LengthDelimited)
									continue;
								instance.model_name = ProtocolParser.ReadString(stream);
								continue;
							case 21:
								if(key.WireType != Wire.Varint)
									continue;
								instance.clash_import_xml = ProtocolParser.ReadBool(stream);
								continue;
							case 22:
								if(key.WireType != Wire.Varint)
									continue;
								instance.clash_box_height_as_level = ProtocolParser.ReadBool(stream);
								continue;
							case 23:
								if(key.WireType != Wire.Fixed32)
									continue;
								instance.clash_box_scale = br.ReadSingle();
								continue;
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Fields go out in ascending field order. Scalars are written even at default values,
		/// nested messages and strings only when non-null, and repeated fields once per element. No
		/// outer length prefix is written, so a reader must either see the stream end after this
		/// message or be told its length.
		/// </summary>
		public static void Serialize(Stream stream, SMarkerApi instance)
		{
			// Used only for the float in field 23, written last.
			var bw = new BinaryWriter(stream);
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			// Each nested message is serialized into a scratch MemoryStream first, because its
			// length prefix must come before its bytes.
			if (instance.marker != null)
			{
				stream.WriteByte(18);
				using (var msm = new MemoryStream())
				{
					SMarker.Serialize(msm, instance.marker);
					// GetBuffer returns the internal array, which can be longer than the data
					// written, so only Length bytes are copied out.
					var buffer = msm.GetBuffer();
					var length = (uint)msm.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(buffer, 0, (int)length);
				}
			}
			// A null list and an empty list both write nothing, and either reads back as an empty
			// list.
			if (instance.markers != null)
			{
				foreach (var i in instance.markers)
				{
					stream.WriteByte(26);
					using (var msm = new MemoryStream())
					{
						SMarker.Serialize(msm, i);
						var buffer = msm.GetBuffer();
						var length = (uint)msm.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(buffer, 0, (int)length);
					}
				}
			}
			// A negative result is cast to ulong here and is restored by the (int) cast on read.
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.result);
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.progress);
			if (instance.comments != null)
			{
				foreach (var i in instance.comments)
				{
					stream.WriteByte(50);
					using (var msi = new MemoryStream())
					{
						SMarker.Comment.Serialize(msi, i);
						var buffer = msi.GetBuffer();
						var length = (uint)msi.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(buffer, 0, (int)length);
					}
				}
			}
			if (instance.comment != null)
			{
				stream.WriteByte(58);
				using (var msc = new MemoryStream())
				{
					SMarker.Comment.Serialize(msc, instance.comment);
					var buffer = msc.GetBuffer();
					var length = (uint)msc.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(buffer, 0, (int)length);
				}
			}
			stream.WriteByte(64);
			ProtocolParser.WriteBool(stream, instance.small);
			// A null string writes no field, so reading leaves the property at whatever the target
			// instance held, null for a new one.
			if (instance.file_name != null)
			{
				stream.WriteByte(74);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name));
			}
			if (instance.team != null)
			{
				stream.WriteByte(82);
				using (var mst = new MemoryStream())
				{
					SProjectTeam.Serialize(mst, instance.team);
					var buffer = mst.GetBuffer();
					var length = (uint)mst.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(buffer, 0, (int)length);
				}
			}
			stream.WriteByte(88);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.changed_fields);
			stream.WriteByte(96);
			ProtocolParser.WriteBool(stream, instance.cache_changed);
			stream.WriteByte(104);
			ProtocolParser.WriteUInt64(stream, instance.h_wnd);
			if (instance.project_location != null)
			{
				stream.WriteByte(114);
				using (var msp = new MemoryStream())
				{
					MProjectLocation.Serialize(msp, instance.project_location);
					var buffer = msp.GetBuffer();
					var length = (uint)msp.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(buffer, 0, (int)length);
				}
			}
			if (instance.window_pos != null)
			{
				stream.WriteByte(122);
				using (var msw = new MemoryStream())
				{
					SWindowPos.Serialize(msw, instance.window_pos);
					var buffer = msw.GetBuffer();
					var length = (uint)msw.Length;
					ProtocolParser.WriteUInt32(stream, length);
					stream.Write(buffer, 0, (int)length);
				}
			}
			if (instance.file_name_prev != null)
			{
				// Two-byte varint key: 130 then 1 decodes to 130, which is 16 shifted left three,
				// OR 2 (length-delimited).
				stream.Write(new byte[]{130, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.file_name_prev));
			}
			// 136 then 1 decodes to 136: field 17, wire type 0 (varint).
			stream.Write(new byte[]{136, 1}, 0, 2);
			ProtocolParser.WriteBool(stream, instance.is_cloud_project);
			if (instance.clash_tests != null)
			{
				foreach (var i in instance.clash_tests)
				{
					// 146 then 1 decodes to 146: field 18, length-delimited, repeated once per
					// clash test.
					stream.Write(new byte[]{146, 1}, 0, 2);
					using (var ms = new MemoryStream())
					{
						ClashTest.Serialize(ms, i);
						var buffer = ms.GetBuffer();
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(buffer, 0, (int)length);
					}
				}
			}
			stream.Write(new byte[]{152, 1}, 0, 2);
			ProtocolParser.WriteBool(stream, instance.hide_scene);
			if (instance.model_name != null)
			{
				stream.Write(new byte[]{162, 1}, 0, 2);
				ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.model_name));
			}
			stream.Write(new byte[]{168, 1}, 0, 2);
			ProtocolParser.WriteBool(stream, instance.clash_import_xml);
			stream.Write(new byte[]{176, 1}, 0, 2);
			ProtocolParser.WriteBool(stream, instance.clash_box_height_as_level);
			// 189 then 1 decodes to 189, which is 23 times 8 plus 5: field 23 with wire type 5
			// (fixed32).
			stream.Write(new byte[]{189, 1}, 0, 2);
			// BinaryWriter writes the float as four little-endian bytes, the form the readers
			// expect for field 23.
			bw.Write(instance.clash_box_scale);
		}

		/// <summary>
		/// Returns only the message bytes with no length prefix, which suits Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(SMarkerApi instance)
		{
			using (var ms = new MemoryStream())
			{
				SMarkerApi.Serialize(ms, instance);
				// ToArray copies just the bytes written, unlike GetBuffer, so the array length
				// equals the message length.
				return ms.ToArray();
			}
		}

	}

}
