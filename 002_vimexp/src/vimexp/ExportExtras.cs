/*
 * Support types for a resumable export. SheetStats gathers counters and timings, logs them as JSON
 * and reads or writes them as Protocol Buffers fields. ExportStateFile keeps an ExportState in a
 * file in a given folder. Nearly every mutator reloads the file, changes one field and rewrites
 * the whole state, so progress survives restarts and changes written by others are picked up. Two
 * extension methods copy binding ids and a converted transform onto sheet and viewpoint records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using LitJson;
using SilentOrbit.ProtocolBuffers;
using ralveto;
using vim;

namespace vimexp
{
 /// <summary>
 ///  Accumulate the export statistics and save in the file
 /// </summary>
 public class SheetStats {
	public int numSheets { get; set; }
	public int numExistingSheets { get; set; }
	public long sheetsTime { get; set; }

	public int numDocsReload { get; set; }
	public long docsReloadTime { get; set; }

	public int numRevitRestarts { get; set; }

	/// <summary>
	/// These three floats are encoded as 4-byte fixed32 fields. The other fields are varints.
	/// </summary>
	public float progress { get; set; }
	public float tm_sheets { get; set; }
	public float tm_commit { get; set; }

	public void AddDocReload(long tm) {
	 numDocsReload++;
	 docsReloadTime += tm;
	}

	public void AddSheets(int count, long tm) {
	 numSheets += count;
	 sheetsTime += tm;
	}

	/// <summary>
	/// Failures while building the JSON are logged as warnings and are not thrown.
	/// </summary>
	public void Print() {
	 try {
		var writer = new JsonWriter() {
		 PrettyPrint = true,
		 IndentValue = 2
		};
		JsonMapper.ToJson(this, writer);
		string jsonString = writer.ToString();
		Log.Write("SheetStats: " + jsonString);
	 }
	 catch (Exception e) {
		Log.Warning("printSheetStats: " + e.Message);
	 }
	}

	public static SheetStats Deserialize(Stream stream) {
	 var i = new SheetStats();
	 Deserialize(stream, i);
	 return i;
	}

	public static SheetStats DeserializeLengthDelimited(Stream stream) {
	 var i = new SheetStats();
	 DeserializeLengthDelimited(stream, i);
	 return i;
	}

	public static SheetStats DeserializeLength(Stream stream, int length) {
	 var i = new SheetStats();
	 DeserializeLength(stream, length, i);
	 return i;
	}

	public static SheetStats Deserialize(byte[] buffer) {
	 var i = new SheetStats();
	 using (var ms = new MemoryStream(buffer))
		Deserialize(ms, i);
	 return i;
	}

	public static SheetStats Deserialize(byte[] buffer, SheetStats instance) {
	 using (var ms = new MemoryStream(buffer))
		Deserialize(ms, instance);
	 return instance;
	}

	/// <summary>
	/// The BinaryReader wraps the same stream so that ReadField can read the fixed32 floats. It
	/// reads until the end of the stream.
	/// </summary>
	public static SheetStats Deserialize(Stream stream, SheetStats instance) {
	 var reader = new BinaryReader(stream);
	 while (true) {
		int keyByte = stream.ReadByte();
		if (keyByte == -1)
		 break;
		ReadField(stream, reader, keyByte, instance);
	 }
	 return instance;
	}

	public static SheetStats DeserializeLengthDelimited(Stream stream, SheetStats instance) {
	 var reader = new BinaryReader(stream);
	 long length = ProtocolParser.ReadUInt32(stream);
	 long limit = length + stream.Position;
	 while (stream.Position < limit) {
		int keyByte = stream.ReadByte();
		if (keyByte == -1)
		 throw new EndOfStreamException();
		ReadField(stream, reader, keyByte, instance);
	 }

	 if (stream.Position == limit)
		return instance;
	 throw new InvalidOperationException("Read past max limit");
	}

	public static SheetStats DeserializeLength(Stream stream, int length, SheetStats instance) {
	 var reader = new BinaryReader(stream);
	 long limit = stream.Position + length;
	 while (stream.Position < limit) {
		int keyByte = stream.ReadByte();
		if (keyByte == -1)
		 throw new EndOfStreamException();
		ReadField(stream, reader, keyByte, instance);
	 }

	 if (stream.Position == limit)
		return instance;
	 throw new InvalidOperationException("Read past max limit");
	}

	/// <summary>
	/// The keys 8 to 48 are fields 1 to 6 with varint wire type. 61, 69 and 77 are fields 7 to 9
	/// with wire type 5, so ReadSingle reads 4 bytes. Unknown fields are skipped, and field 0
	/// throws.
	/// </summary>
	static void ReadField(Stream stream, BinaryReader reader, int keyByte, SheetStats instance) {
	 switch (keyByte) {
		case 8:
		 instance.numSheets = (int)ProtocolParser.ReadUInt64(stream);
		 return;
		case 16:
		 instance.numExistingSheets = (int)ProtocolParser.ReadUInt64(stream);
		 return;
		case 24:
		 instance.sheetsTime = (long)ProtocolParser.ReadUInt64(stream);
		 return;
		case 32:
		 instance.numDocsReload = (int)ProtocolParser.ReadUInt64(stream);
		 return;
		case 40:
		 instance.docsReloadTime = (long)ProtocolParser.ReadUInt64(stream);
		 return;
		case 48:
		 instance.numRevitRestarts = (int)ProtocolParser.ReadUInt64(stream);
		 return;
		case 61:
		 instance.progress = reader.ReadSingle();
		 return;
		case 69:
		 instance.tm_sheets = reader.ReadSingle();
		 return;
		case 77:
		 instance.tm_commit = reader.ReadSingle();
		 return;
		default:
		 var key = ProtocolParser.ReadKey((byte)keyByte, stream);
		 if (key.Field == 0U)
			throw new IOException("Invalid field id: 0, something went wrong in the stream");
		 ProtocolParser.SkipKey(stream, key);
		 return;
	 }
	}

	/// <summary>
	/// Every field is written, including zeros, in the field order that ReadField expects.
	/// </summary>
	public static void Serialize(Stream stream, SheetStats instance) {
	 var writer = new BinaryWriter(stream);
	 stream.WriteByte(8);
	 ProtocolParser.WriteUInt64(stream, (ulong)instance.numSheets);
	 stream.WriteByte(16);
	 ProtocolParser.WriteUInt64(stream, (ulong)instance.numExistingSheets);
	 stream.WriteByte(24);
	 ProtocolParser.WriteUInt64(stream, (ulong)instance.sheetsTime);
	 stream.WriteByte(32);
	 ProtocolParser.WriteUInt64(stream, (ulong)instance.numDocsReload);
	 stream.WriteByte(40);
	 ProtocolParser.WriteUInt64(stream, (ulong)instance.docsReloadTime);
	 stream.WriteByte(48);
	 ProtocolParser.WriteUInt64(stream, (ulong)instance.numRevitRestarts);
	 stream.WriteByte(61);
	 writer.Write(instance.progress);
	 stream.WriteByte(69);
	 writer.Write(instance.tm_sheets);
	 stream.WriteByte(77);
	 writer.Write(instance.tm_commit);
	}

	public static byte[] SerializeToBytes(SheetStats instance) {
	 using (var ms = new MemoryStream()) {
		Serialize(ms, instance);
		return ms.ToArray();
	 }
	}
 }

 /// <summary>
 /// Session file with the export state
 /// </summary>
 public class ExportStateFile {
	/// <summary>
	/// The in-memory copy of the state. ReOpen refreshes it from the file, and WriteFile saves all
	/// of it.
	/// </summary>
	ExportState state;
	const string fileName = "export.State";
	string filePath;

	public static void Delete(string folder) {
	 ralveto.Utils.TryDeleteFile(Path.Combine(folder, fileName));
	}

	/// <summary>
	/// Used only by SetSheetIndex, IncrementSheetIndex and SetBatchSize, so those read-modify-write
	/// sequences do not interleave within this instance.
	/// </summary>
	readonly Object lockObject = new System.Object();

	/// <summary>
	/// Loads the existing file if it can. Otherwise it starts a fresh state with empty stats. That
	/// fresh state is not written until a setter runs.
	/// </summary>
	public ExportStateFile(string folder) {
	 filePath = Path.Combine(folder, fileName);
	 if (!ReOpen())
		state = new ExportState {
		 sheetStats = new SheetStats()
		};
	}

	/// update export params to state by disabling the completed parts
	public void applyStateToParams(ExportParams export_params) {
	 if (model3d_completed)
		export_params.model3d = false;
	 if (views_completed)
		export_params.views = false;
	}

	/// <summary>
	/// initial_views is recorded as true only when model3d is also requested.
	/// </summary>
	public void setFromParams(ExportParams export_params) {
	 state.initial_model3d = export_params.model3d;
	 state.initial_views = export_params.model3d && export_params.views;
	 state.initial_sheets = export_params.sheets;
	}

	/// <summary>
	/// Restores the flags recorded by setFromParams, undoing the changes made by
	/// applyStateToParams.
	/// </summary>
	public void restoreParams(ExportParams export_params) {
	 export_params.model3d = state.initial_model3d;
	 export_params.views = state.initial_views;
	 export_params.sheets = state.initial_sheets;
	}

	// Check if state has changed since last time read/opened
	public bool ReOpen()
	{
	 // Returns false when the file is missing or TryIO reports a failure. On the first load the
	 // file's state is taken whole. Later loads copy only the progress fields, the lists and the
	 // stats, so commited, userInfo and the initial flags keep their in-memory values.
	 // changedOnReopen compares only model3d, views and sheet_index.
	 changedOnReopen = false;
	 if (!File.Exists(filePath))
		return false;

	 return ralveto.Utils.TryIO(() => {
		using (var f = File.OpenRead(filePath)) {
		 var state_file = ExportState.Deserialize(f);

		 if (state != null) {
			changedOnReopen = state.model3d != state_file.model3d ||
									state.sheet_index != state_file.sheet_index ||
									state.views != state_file.views;

			state.model3d = state_file.model3d;
		  state.views = state_file.views;
			state.sheet_index = state_file.sheet_index;
			state.sheet_batch_size = state_file.sheet_batch_size;
			state.has_more_sheets = state_file.has_more_sheets;
			state.existing_sheets = state_file.existing_sheets;
			state.batch_sizes = state_file.batch_sizes;
			// Copies the stats with a serialize-then-deserialize round trip, so the in-memory
			// state does not share the file object's instance.
			state.sheetStats = (state_file.sheetStats != null) ?
				SheetStats.Deserialize(SheetStats.SerializeToBytes(state_file.sheetStats)) : null;

			state.docInfos = (state_file.docInfos != null) ? new List<DocInfo>(state_file.docInfos) : null;
		 }
		 else
			state = state_file;
		}
	 }, "ExportStateFile.ReOpen", false).IsOk;
	}

	public bool changedOnReopen { get; private set; }

	public bool model3d_completed => state.model3d;
	public bool views_completed => state.views;
	public int sheet_index	=> state.sheet_index;
	public int sheet_batch_size {
	 get => state.sheet_batch_size;
	 set => state.sheet_batch_size = value;
	}
	public bool has_more_sheets => state.has_more_sheets;
	public bool commited => state.commited;
	public string user_info => state.userInfo;

	public bool initial_model => state.initial_model3d;
	public bool initial_views => state.initial_views;
	public bool initial_sheets => state.initial_sheets;

	/// <summary>
	/// These getters return new lists, or empty ones when the state has none, so callers cannot
	/// change the stored lists.
	/// </summary>
	public List<string> existingSheets {
	 get => (state.existing_sheets != null) ?
		new List<string>(state.existing_sheets) : new List<string>();
	}

	public List<int> batchSizes {
	 get => (state.batch_sizes != null) ?
		new List<int>(state.batch_sizes) : new List<int>();
	}

	public List<DocInfo> docInfos {
	 get => (state.docInfos != null) ?
		new List<DocInfo>(state.docInfos) : new List<DocInfo>();
	}

	// sessin info
	public bool FirstSheetStep => state.sheet_index == 0;

	/// <summary>
	/// Reports 0 when there are no stats.
	/// </summary>
	public float Progress => state.sheetStats?.progress ?? 0;
	public float ProgressTmCommit => state.sheetStats?.tm_commit ?? 0;
	public float ProgressTmSheets => state.sheetStats?.tm_sheets ?? 0;

	/// <summary>
	/// Recreates the file and writes the full state. Returns whether TryIO reported success.
	/// </summary>
	public bool WriteFile() {
	 return ralveto.Utils.TryIO(() => {
		using (var file = File.Create(filePath)) {
		 ExportState.Serialize(file, state);
		 file.Flush();
		}
	 }, "ExportStateFile.WriteFile", false).IsOk;
	}

	/// <summary>
	/// Reloads the file first, like every setter below, then changes one field and rewrites the
	/// file. batches must be non-empty, because the first entry becomes the current batch size and
	/// the index restarts at 0.
	/// </summary>
	public void SetBatches(List<int> batches) {
	 ReOpen();
	 Log.Write("ExportStateFile.SetBatches");
	 state.batch_sizes = new List<int>(batches);
	 state.sheet_index = 0;
	 state.sheet_batch_size = batches[0];
	 WriteFile();
	}

	public void SetModel3D() {
	 ReOpen();
	 Log.Write("ExportStateFile.SetModel3D");
	 state.model3d = true;
	 WriteFile();
	}

	public void SetViews() {
	 ReOpen();
	 Log.Write("ExportStateFile.SetViews");
	 state.views = true;
	 WriteFile();
	}

	public void SetSheetIndex(int i) {
	 lock (lockObject) {
		ReOpen();
		Log.Write("ExportStateFile.SetSheetIndex #" + i);
		state.sheet_index = i;
		WriteFile();
	 }
	}

	/// <summary>
	/// The increment applies to the index just reloaded from the file, so it builds on the value
	/// last written there.
	/// </summary>
	public void IncrementSheetIndex() {
	 lock (lockObject) {
		ReOpen();
		state.sheet_index++;
		Log.Write("ExportStateFile.SetSheetIndex #" + state.sheet_index);
		WriteFile();
	 }
	}

	public void SetBatchSize(int i) {
	 lock (lockObject) {
		ReOpen();
		Log.Write("ExportStateFile.SetBatchSize #" + i);
		state.sheet_batch_size = i;
		WriteFile();
	 }
	}

	public void SetHasMoreSheets(bool value) {
	 ReOpen();
	 Log.Write("ExportStateFile.SetHasMoreSheets : " + value);
	 state.has_more_sheets = value;
	 WriteFile();
	}

	public void SetCommited(bool value) {
	 ReOpen();
	 Log.Write("ExportStateFile.SetCommited : " + value);
	 state.commited = value;
	 WriteFile();
	}

	public void SetErrorMessage(string msg) {
	 ReOpen();
	 state.userInfo = msg;
	 WriteFile();
	}

	public void SetExistingSheets(List<string> lst) {
	 ReOpen();
	 state.existing_sheets = new List<string>(lst);
	 WriteFile();
	}

	// Document Stats

	public void StatsAddDocReload(long tm) {
	 // Calls through a null sheetStats do nothing, but the file is still rewritten.
	 ReOpen();
	 state.sheetStats?.AddDocReload(tm);
	 WriteFile();
	}

	// Session Stats
	public void StatsSetProgtess(float progress) {
	 ReOpen();
	 if (state.sheetStats != null)
		state.sheetStats.progress = progress;
	 WriteFile();
	}

	public void StatsSetPSTimes(float tm_commit, float tm_sheets) {
	 ReOpen();
	 if (state.sheetStats != null) {
		state.sheetStats.tm_commit = tm_commit;
		state.sheetStats.tm_sheets = tm_sheets;
	 }
	 WriteFile();
	}

	public void StatsAddSheets(int count, long tm) {
	 ReOpen();
	 state.sheetStats?.AddSheets(count, tm);
	 WriteFile();
	}

	/// <summary>
	/// Unlike the other stats setters, this one writes the file only when stats exist.
	/// </summary>
	public void StatsAddRevitRestart() {
	 ReOpen();
	 if (state.sheetStats != null) {
		state.sheetStats.numRevitRestarts = state.sheetStats.numRevitRestarts + 1;
		WriteFile();
	 }
	}

	public void SetDocInfos(List<DocInfo> lst) {
	 ReOpen();
	 state.docInfos = new List<DocInfo>(lst);
	 WriteFile();
	}

	/// <summary>
	/// Logs the stats that are present after a refresh from the file.
	/// </summary>
	public void PrintSheetStats() {
	 if (state.sheetStats != null) {
		ReOpen();
		state.sheetStats.Print();
	 }
	 else
		Log.Write("SheetStats: null");
	}

	/// <summary>
	/// Returns true to rebuild when other is null, when other has no doc list, or when this state
	/// has no docs. It also returns true when the lists differ in length, or when any document
	/// differs in name or sheet count at the same position. For example, counts [3, 5] against [3,
	/// 6] return true at index 1.
	/// </summary>
	public bool IsNeedRebuildState(ExportState other) {
	 if (other == null || other.docInfos == null || docInfos.Count == 0)
		return true;

	 if (other.docInfos.Count != docInfos.Count) {
		Log.Warning($"SheetDocStateChanged: numDocs mismatch!! cur:{docInfos.Count}, prev:{other.docInfos.Count}");
		return true;
	 }

	 for (var i = 0; i < other.docInfos.Count; i++) {
		if (other.docInfos[i].name != docInfos[i].name) {
		 Log.Warning("SheetDocStateChanged: docNames mismatch!!");
		 return true;
		}

		if (other.docInfos[i].num_sheets != docInfos[i].num_sheets) {
		 Log.Write($"SheetDocStateChanged: doc: '{Path.GetFileName(other.docInfos[i].name)}' num_sheets mismatch!! {docInfos[i].num_sheets}->{other.docInfos[i].num_sheets}");
		 return true;
		}
	 }

	 return false;
	}
 }

 public static class SSheetExtensions {
	/// <summary>
	/// Copies the binding ids and converts the world transform. A null transform leaves rel_to_abs
	/// null. Here the unique id is cast to ulong; the viewpoint version assigns it without a cast.
	/// </summary>
	public static void SetBindingData(this SSheet s, BindingData bindData) {
	 s.instance_cad_part_id = bindData.bindId.instance_cad_part_id;
	 s.sceneBindUniqueId = (ulong)bindData.bindId.sceneBindUniqueId;
	 s.rel_to_abs = bindData.worldTransform?.ConvertCADToViewerCS();
	}
 }

 public static class SViewpointExtensions {
	public static void SetBindingData(this SViewPoint5 s, BindingData bindData) {
	 s.instance_cad_part_id = bindData.bindId.instance_cad_part_id;
	 s.sceneBindUniqueId = bindData.bindId.sceneBindUniqueId;
	 s.rel_to_abs = bindData.worldTransform?.ConvertCADToViewerCS();
	}
 }
}
