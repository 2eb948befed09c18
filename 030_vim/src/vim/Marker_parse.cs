/*
 * Declares the private backing state of Marker: fields for viewpoint data, clash data, sheets and
 * issue attributes, plus comment caches, cached internal properties and stamp settings. The
 * property accessors in the partial class read and write these fields, and most fields are paired
 * there with a timestamp of their own.
 */
using amazon;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using ralveto;
using amazon.lib;
using System.Security.Cryptography;


namespace vim
{
	public partial class Marker
	{
		private Marker.CameraTransform _Camera;
        private Marker.Bind3d _bind3d;
        private Marker.Snapshot _snapshot;
        private List<Marker.Selection> _Selections;     
		private Marker.SelectionNames _SelectionNames;

        /// <summary>
        /// Unlike its neighbours, this field holds the serialized SMarker type directly instead of
        /// a Marker nested type.
        /// </summary>
        private SMarker.VisualOperations _visual_operations;

        private List<Marker.Plane> _Sectioncuts;
        private Marker.Sheet _sheet;

        private Marker.CompareSheet _compare_sheet;

        private Marker.Clash _clash;        
        private Marker.RClash _rclash;
        private Marker.VisSelect _visSelect;

        private Marker.ColorSelect _colorSelect;

        private Marker.PhaseSelect _phaseSelect;

		private string reporter;
		private List<Marker.Line> lines;
		private List<Marker.Markup> markups;
		private string title;
		private bool status_auto;
        private string assigned;
		private List<string> watchers;
        /// <summary>
        /// A case-insensitive lookup copy of watchers, rebuilt by updateWatchersSet whenever
        /// Watchers changes.
        /// </summary>
        public HashSet<string> watchersSet;
        private Marker.VisibilityEnum visibility;
        private List<string> tags;
        public HashSet<string> tagsSet;
        private DateTime deadline;

        protected internal List<Action<amazon.lib.ResultInfo, int, Marker>> requestsSyncComments;
        protected internal List<SMarkerOperation> cacheCommentsInExecSyncComments;
        private List<Marker.Comment> cachedComments;
        private List<Marker.Comment> cachedOrderComments;

        public object data;
        protected internal SMarker.InternalProperties internal_properties;
        protected internal DateTime t_internal_properties;

        private int stampColor;
        string stampAbbr;
        private float stampScale;

        private Pin _pin;
        private CDELinks _cde_links;
        private Marker.Prop _prop;
        /// <summary>
        /// Static, so a single instance is shared by every Marker.
        /// </summary>
        private static MarkerAPI markerAPI;
	}
}
