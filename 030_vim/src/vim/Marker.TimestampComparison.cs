using System;

namespace vim {
public partial class Marker {
	/// <summary>
	/// State shared by compareTimestamp, compareTimestampOnly, compareChange and recordSaveConflict
	/// (Marker.PlaneAndCamera.cs): the current time the new timestamps are clamped to, the
	/// comparison result, and where a save conflict is recorded.
	/// </summary>
	private struct TimestampComparison {
		public DateTime t_cur;
		public bool eq;
		public bool gt;
		public bool lt;
		public MarkerAPI.Cache cache;
		public ralveto.ProjectReference projectReference;
		public SMarkerOperation.Src src;
	}
}
}
