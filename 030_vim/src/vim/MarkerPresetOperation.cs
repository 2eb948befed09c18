using System;
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// Request and response for preset operations, in the shape of LinkPresetOperation: code selects
	/// the action, in_ lists carry input and out_ lists carry results.
	/// </summary>
	public class MarkerPresetOperation
	{
		public enum Code
		{
			GetAll = 0,
			Add = 1,
			Create = Add,
			Edit = 2,
			Delete = 3,
			// The names the server client (031) uses.
			getAll = GetAll,
			add = Add,
			edit = Edit,
			delete = Delete,
			// Remote codes the notifier (031) forwards
			REQUEST = 10,
			DATA = 11,
			ERROR = 12,
		}

		public ralveto.ProjectReference projectReference;
		public string projectUUID;
		public bool sync_complete;
		public long db_request_id { get; set; }
		public MarkerPresetOperation.Code code { get; set; }
		public List<MarkerPreset> in_presets { get; set; }
		public List<MarkerPreset> out_presets { get; set; }
		public bool exist_errors { get; set; }
	}

	/// <summary>
	/// Request and response for search set operations: in_sets carry input and out_sets results.
	/// </summary>
	public class MarkerSearchSetOperation
	{
		public enum Code
		{
			GetAll = 0,
			Add = 1,
			Edit = 2,
			Delete = 3,
			// The names the server client (031) uses.
			getAll = GetAll,
			add = Add,
			edit = Edit,
			delete = Delete,
			// Remote codes the notifier (031) forwards
			REQUEST = 10,
			DATA = 11,
			ERROR = 12,
		}

		public ralveto.ProjectReference projectReference;
		public string projectUUID;
		public bool sync_complete;
		public long db_request_id { get; set; }
		public MarkerSearchSetOperation.Code code { get; set; }
		public List<MarkerSearchSet> in_sets { get; set; }
		public List<MarkerSearchSet> out_sets { get; set; }
		public bool exist_errors { get; set; }
	}

	/// <summary>
	/// One filter preset and the fields that changed in it.
	/// </summary>
	public class MarkerFilterPresetChanges
	{
		public MarkerFilterPreset Preset { get; set; }
		public MarkerFilterPreset.Field Fields { get; set; }
	}
}
