// New in the build: written from its callers (vimexp.Project.ExportContext, the DorviLin client, the exporters
// and importers), in the style of ImportLocalLocation.
namespace vim
{
	/// <summary>
	/// Export request sent to a CAD host or importer, and its answer: the project, revision and document to
	/// write into, the export and merge settings, and on the way back the result code (res, an amazon.lib.Result
	/// value) with its messages.
	/// </summary>
	public class ExportArgs
	{
		/// <summary>
		/// The nested enum and constant classes reuse the shared Result codes, so any of them
		/// compares directly with res.
		/// </summary>
		public enum Result
		{
			Error = (int)amazon.lib.Result.Error,
			Busy = (int)amazon.lib.Result.Busy,
		}

		public static class ERRORS
		{
			public const int INTERNAL_ERROR = (int)amazon.lib.Result.InternalError;
			public const int BUSY = (int)amazon.lib.Result.Busy;
		}

		public static class ResCode
		{
			public const int ERR_UNKNOWN = (int)amazon.lib.Result.Unknown;
		}

		public enum SSTATUS
		{
			SST_OK = (int)amazon.lib.Result.Ok,
			SST_CANCEL = (int)amazon.lib.Result.UserCancel,
		}

		/// <summary>
		/// The result code as a plain int; it is serialized every time, even when zero.
		/// </summary>
		public int res { get; set; }
		public string error_message { get; set; }
		public string user_message { get; set; }
		public string project_folder_name { get; set; }
		public int project_revision_id { get; set; }
		public int document_cad_id { get; set; }
		public string bucket_name { get; set; }
		public string branch_folder { get; set; }
		public bool only_selected { get; set; }
		public bool is_night { get; set; }
		public bool save_changes { get; set; }
		public ExportParams export_params { get; set; }
		public CadMergeData scene_merge_params { get; set; }
		public SceneReferenceLocation sceneReferenceLocation { get; set; }

		/// <summary>
		/// Reads the whole buffer as one top-level message with no length prefix. Parsing stops
		/// only when the stream runs out, and unknown fields are skipped, so input carrying extra
		/// fields still loads.
		/// </summary>
		public static ExportArgs Deserialize(byte[] buffer)
		{
			ExportArgs instance = new ExportArgs();
			using (var stream = new System.IO.MemoryStream(buffer))
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 1:
							// Varints come back as ulong and are cast down. A negative int written
							// as a ten-byte sign-extended varint, e.g. -1 as 0xFFFFFFFFFFFFFFFF,
							// truncates back to -1.
							instance.res = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 2:
							instance.error_message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 3:
							instance.user_message = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 4:
							instance.project_folder_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 5:
							instance.project_revision_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 6:
							instance.document_cad_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 7:
							instance.bucket_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 8:
							instance.branch_folder = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 9:
							instance.only_selected = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 10:
							instance.is_night = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 11:
							instance.save_changes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 12:
							// When field 12 appears more than once, later copies are merged into
							// the existing object instead of replacing it. Each nested body is
							// read after its length prefix, matching what SerializeToBytes writes.
							if (instance.export_params == null)
								instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
							else
								ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
							continue;
						case 13:
							if (instance.scene_merge_params == null)
								instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
							else
								CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
							continue;
						case 14:
							if (instance.sceneReferenceLocation == null)
								instance.sceneReferenceLocation = SceneReferenceLocation.DeserializeLengthDelimited(stream);
							else
								SceneReferenceLocation.DeserializeLengthDelimited(stream, instance.sceneReferenceLocation);
							continue;
						// Field number 0 can't occur in a valid key, so it marks a corrupt stream.
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							// SkipKey uses the key's wire type to step over the unknown field's
							// payload.
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
			}
			return instance;
		}

		public static byte[] SerializeToBytes(ExportArgs instance)
		{
			using (var stream = new System.IO.MemoryStream())
			{
				// Key byte 8 is field 1 with wire type 0. Every key is field << 3 | wire type,
				// e.g. 18 = 2<<3|2 for the string in field 2.
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
				// Strings and nested messages are written only when not null. Ints and bools are
				// always written, so a reader sees explicit zeros and falses.
				if (instance.error_message != null)
				{
					stream.WriteByte(18);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.error_message);
				}
				if (instance.user_message != null)
				{
					stream.WriteByte(26);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.user_message);
				}
				if (instance.project_folder_name != null)
				{
					stream.WriteByte(34);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.project_folder_name);
				}
				// 40 and 48 are fields 5 and 6 as varints; casting to ulong sign-extends a
				// negative id to a ten-byte varint.
				stream.WriteByte(40);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.project_revision_id);
				stream.WriteByte(48);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.document_cad_id);
				if (instance.bucket_name != null)
				{
					stream.WriteByte(58);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.bucket_name);
				}
				if (instance.branch_folder != null)
				{
					stream.WriteByte(66);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.branch_folder);
				}
				// 72, 80 and 88 are fields 9, 10 and 11 as varint bools.
				stream.WriteByte(72);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.only_selected);
				stream.WriteByte(80);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.is_night);
				stream.WriteByte(88);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.save_changes);
				if (instance.export_params != null)
				{
					// 98 is field 12 with wire type 2. The nested message is built in a scratch
					// stream first because its byte length must be written before it.
					stream.WriteByte(98);
					using (var ms = new System.IO.MemoryStream())
					{
						ExportParams.Serialize(ms, instance.export_params);
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						// GetBuffer can be longer than the data written, so only ms.Length bytes
						// are copied.
						stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
					}
				}
				if (instance.scene_merge_params != null)
				{
					stream.WriteByte(106);
					using (var ms = new System.IO.MemoryStream())
					{
						CadMergeData.Serialize(ms, instance.scene_merge_params);
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
					}
				}
				if (instance.sceneReferenceLocation != null)
				{
					stream.WriteByte(114);
					using (var ms = new System.IO.MemoryStream())
					{
						SceneReferenceLocation.Serialize(ms, instance.sceneReferenceLocation);
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
					}
				}
				// ToArray copies just the written bytes, so the result is exactly the message.
				return stream.ToArray();
			}
		}
	}
}
