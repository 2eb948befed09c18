/*
 * Exposes Marker's state as properties, most of them paired with a t_ timestamp of their last
 * change. Public setters stamp the current UTC time shifted by Utils.LocalClockOffset seconds.
 * Many setters first compare the old and new value, so assigning an unchanged value leaves the
 * stamp alone. Setters for view-related data (camera, selections, section cuts, lines, and
 * visibility, colour and phase selection) also clear the BcfViewGuid internal property. The _setX
 * methods instead take a value and a caller-supplied timestamp and clear nothing, so values loaded
 * this way keep their given time.
 */
using amazon;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using amazon.lib;
using System.Security.Cryptography;


namespace vim
{
	public partial class Marker
	{
		public int Id { get; private set; }
		public string Author { get; private set; }
		internal long db_id { get; set; }
		public Guid GUID { get; private set; }
		public DateTime Created { get; private set; }

		public CameraTransform Camera {
			get { return _Camera; }
			// Assigns without comparing, so every assignment stamps a new time and drops
			// BcfViewGuid.
			private set { _Camera = value; t_Camera = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); InternalPropertySet("BcfViewGuid", (byte[])null); }
		}
		public DateTime t_Camera { get; private set; }
		protected internal void _setCamera(Marker.CameraTransform scamera, DateTime st_camera) { _Camera = scamera; t_Camera = st_camera; }
		/// <summary>
		/// Builds a CameraTransform from the serialized camera and bind data, or sets null when no
		/// camera is given. The timestamp is set in either case.
		/// </summary>
		protected internal void _setCamera(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.CameraTransform scamera, DateTime st_camera) { if (scamera != null) _Camera = new CameraTransform(isValidBind, bind, scamera); else _Camera = null; t_Camera = st_camera; }

		public Bind3d bind3d {
			get { return _bind3d; }
			private set { _bind3d = value; t_bind3d = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); }
		}
		public DateTime t_bind3d { get; private set; }
		protected internal void _setBind3d(Marker.Bind3d sbind3d, DateTime st_bind3d) { _bind3d = sbind3d; t_bind3d = st_bind3d; }
		protected internal void _setBind3d(SMarker.Bind3d sbind3d, DateTime st_bind3d) { if (sbind3d != null) _bind3d = new Bind3d(sbind3d); else _bind3d = null; t_bind3d = st_bind3d; }
		public Snapshot snapshot {
            get { return _snapshot; }
            // Unlike setSnapshot, this setter stamps the current time and leaves BcfViewGuid in
            // place.
            protected internal set { _snapshot = value; t_snapshot = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); }
        }
        public DateTime t_snapshot { get; private set; }
		
		/// <summary>
		/// Sets the snapshot with an explicit time and, unlike _setSnapshot, also clears
		/// BcfViewGuid.
		/// </summary>
		public void setSnapshot(Snapshot new_snapshot, DateTime new_t_snapshot)
        {
			_snapshot = new_snapshot;
			t_snapshot = new_t_snapshot;
			InternalPropertySet("BcfViewGuid", (byte[])null);
		}
		protected internal void _setSnapshot(Snapshot new_snapshot, DateTime new_t_snapshot)
		{
			_snapshot = new_snapshot;
			t_snapshot = new_t_snapshot;
		}
		/// <summary>
		/// Resets the timestamp to DateTime.MinValue along with the snapshot.
		/// </summary>
		protected internal void clearSnapshot()
		{
			_snapshot = null;
            t_snapshot= DateTime.MinValue;    
			InternalPropertySet("BcfViewGuid", (byte[])null);
		}

		public List<Selection> Selections {
            get { return _Selections; }
            // Selection.IsEquals decides whether the list changed. Only a change updates the stamp
            // and clears BcfViewGuid.
            set { if (!Selection.IsEquals(_Selections, value)) { _Selections = value; t_Selections = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); InternalPropertySet("BcfViewGuid", (byte[])null); } }
        }
        public DateTime t_Selections { get; private set; }
        protected internal void _setSelections(List<Selection> sSelections, DateTime st_Selections) { _Selections = sSelections; t_Selections = st_Selections; }

        public SelectionNames selectionNames {
            get { return _SelectionNames; }
            set { if (!SelectionNames.IsEquals(_SelectionNames, value)) { _SelectionNames = value; t_SelectionNames = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); } }
        }
        public DateTime t_SelectionNames { get; private set; }
        protected internal void _setSelectionNames(SelectionNames sSelectionNames, DateTime st_SelectionNames) { _SelectionNames = sSelectionNames; t_SelectionNames = st_SelectionNames; }

        public SMarker.VisualOperations visual_operations
        {
            get { return _visual_operations; }
            set { if (!SMarker.VisualOperations.IsEquals(_visual_operations, value)) { _visual_operations = value; t_visual_operations = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); } }
        }
        public DateTime t_visual_operations { get; private set; }
        protected internal void _set_visual_operations(SMarker.VisualOperations s_visual_operations, DateTime st_visual_operations) { _visual_operations = s_visual_operations; t_visual_operations = st_visual_operations; }

        public List<Plane> Sectioncuts {
            get { return _Sectioncuts; }
            private set { _Sectioncuts = value; t_Sectioncuts = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); InternalPropertySet("BcfViewGuid", (byte[])null); }
        }
        public DateTime t_Sectioncuts { get; private set; }
        protected internal void _setSectioncuts(List<Plane> sSectioncuts, DateTime st_Sectioncuts) { _Sectioncuts = sSectioncuts; t_Sectioncuts = st_Sectioncuts; }

        public Sheet sheet {
            get { return _sheet; }
            private set { _sheet = value; t_sheet = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); }
        }
        public DateTime t_sheet { get; private set; }
		protected internal void _setSheet(Sheet ssheet, DateTime st_sheet) { _sheet = ssheet; t_sheet = st_sheet; }

        public CompareSheet compare_sheet {
            get { return _compare_sheet; }
            set { _compare_sheet = value; t_compare_sheet = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); }
        }
        public DateTime t_compare_sheet { get; private set; }

		public Clash clash {
			get { return _clash; }
			// An equal clash, as judged by Clash.IsEquals with its third argument true, leaves
			// both the field and the stamp untouched.
			set { if (!Clash.IsEquals(_clash, value,true)) { _clash = value; t_clash = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); } }
		}
		public DateTime t_clash { get; private set; }
		protected internal void _setClash(Marker.Clash sclash, DateTime st_clash) { _clash = sclash; t_clash = st_clash; }		
        public RClash rclash {
            get { return _rclash; }
            set { if (!RClash.IsEquals(_rclash, value)) { _rclash = value; t_rclash = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); } }
        }
        public DateTime t_rclash { get; private set; }

        public VisSelect visSelect {
            get { return _visSelect;  }
            set { if (!VisSelect.IsEquals(_visSelect, value)) { _visSelect = value; t_visSelect = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); InternalPropertySet("BcfViewGuid", (byte[])null); } }
        }
        public DateTime t_visSelect { get; private set; }
        protected internal void _setVisSelect(VisSelect svisSelect, DateTime st_visSelect) { _visSelect = svisSelect; t_visSelect = st_visSelect; }

        public ColorSelect colorSelect {
            get { return _colorSelect; }
            set { if (!ColorSelect.IsEquals(_colorSelect, value)) { _colorSelect = value; t_colorSelect = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); InternalPropertySet("BcfViewGuid", (byte[])null); } }
        }
        public DateTime t_colorSelect { get; private set; }
        protected internal void _setColorSelect(ColorSelect scolorSelect, DateTime st_colorSelect) { _colorSelect = scolorSelect; t_colorSelect = st_colorSelect; }

        public PhaseSelect phaseSelect {
            get { return _phaseSelect; }
            set { if (!PhaseSelect.IsEquals(_phaseSelect, value)) { _phaseSelect = value; t_phaseSelect = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); InternalPropertySet("BcfViewGuid", (byte[])null); } }
        }
        public DateTime t_phaseSelect { get; private set; }
        protected internal void _setPhaseSelect(PhaseSelect sphase, DateTime st_phase) { _phaseSelect = sphase; t_phaseSelect = st_phase; }

        
        public int Version { get; private set; }
        public bool Unread { get; protected internal set; }
        public int UnreadComments { get; protected internal set; }
		
		public string Reporter {
            get { return reporter; }
            set { if (!object.Equals(reporter, value)) { reporter = value; t_Reporter = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); } }
        }
        public DateTime t_Reporter { get; private set; }
		protected internal void _setReporter(string sreporter, DateTime st_reporter) { reporter = sreporter; t_Reporter = st_reporter; }
		public List<Line> Lines {
            get { return lines; }
            // List<T> does not override Equals, so object.Equals compares references. A new list
            // with the same lines still counts as a change, but reassigning the same list after
            // editing it in place does not.
            set { if (!object.Equals(lines, value)) { lines = value; t_Lines = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); InternalPropertySet("BcfViewGuid", (byte[])null); } }
        }
        public DateTime t_Lines { get; private set; }
        protected internal void _setLines(List<Line> slines, DateTime st_lines) { lines = slines; t_Lines = st_lines; }
		public List<Markup> Markups {
            get { return markups; }
            private set { if (!object.Equals(markups, value)) { markups = value; t_Markups = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); } }
        }
        public DateTime t_Markups { get; private set; }
        public Guid MarkupsCommentGUID { get; private set; }
        /// <summary>
        /// Sets the markups, their timestamp and the associated comment GUID together.
        /// </summary>
        protected internal void _setMarkups(List<Markup> smarkups, DateTime st_Markups, Guid sMarkupsCommentGUID) { markups = smarkups; t_Markups = st_Markups; MarkupsCommentGUID = sMarkupsCommentGUID; }
        public string Title {
            get { return title; }
            // Null is kept as it is. Longer text is cut to its first 254 characters before the
            // comparison, so a 300-character title stores characters 0 to 253, and assigning the
            // same title again counts as no change.
            set { string val = value; if (val != null) { val = val.Length > 254 ? val.Substring(0, 254) : val; } if (!object.Equals(title, val)) { title = val; t_Title = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); } }
        }
        public DateTime t_Title { get; private set; }
        public StatusEnum Status {
			get { return status; }
			// Setting Status always marks it as manual by building a StatusExt with IsAuto false.
			// So assigning the current status still counts as a change if that status was
			// automatic.
			set { StatusExtend = new StatusExt(value,false); }
		}
        public bool StatusIsAuto { get => status_auto; }
        public bool StatusIsManual { get => !status_auto; }
        public StatusExt StatusExtend {
			get {
                // A new StatusExt is built from the two fields on each read.
                return new StatusExt(status, status_auto);
            }
            set {
                // The stamp moves only when the status value or the auto flag differs from what is
                // stored.
                if (value.Status != status || value.IsAuto != status_auto) { status = value.Status; status_auto = value.IsAuto; t_Status = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); }                
            }
		}
        public DateTime t_Status { get; private set; }

        public PriorityEnum Priority {
            get { return priority; }
            // object.Equals compares the boxed enum values, so assigning the same priority does
            // not stamp a new time.
            set { if (!object.Equals(priority, value)) { priority = value; t_Priority = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); } }
        }
        public DateTime t_Priority { get; private set; }
        protected internal void _setPriority(PriorityEnum spriority, DateTime st_priority) { priority = spriority; t_Priority = st_priority; }
        public string Assigned {
            get { return assigned; }
            set { if (!object.Equals(assigned, value)) { assigned = value; t_Assigned = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); } }
        }
        public DateTime t_Assigned { get; private set; }
        protected internal void _setAssigned(string sassigned, DateTime st_assigned) { assigned = sassigned; t_Assigned = st_assigned; }
        public List<string> Watchers {
            get { return watchers; }
            // IsEquals decides whether the list changed. On a change, the lookup set is rebuilt
            // right after the stamp.
            set { if (!IsEquals(watchers, value)) { watchers = value; t_Watchers = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset); updateWatchersSet(); } }
        }
        public DateTime t_Watchers { get; private set; }
        /// <summary>
        /// Clears the set, then, if Watchers is non-null, creates the set on first use and refills
        /// it with a case-insensitive comparer, so "Bob" and "bob" become one entry. With a null
        /// Watchers, an existing set ends up empty and a set never created stays null.
        /// </summary>
        public void updateWatchersSet() { if (watchersSet != null) watchersSet.Clear(); if (Watchers != null) { if (watchersSet == null) watchersSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase); foreach (var e in Watchers) { if (!watchersSet.Contains(e)) watchersSet.Add(e); } } }
    }
}
