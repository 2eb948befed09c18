/*
 * Builds and compares markers and the section-cut planes and camera views attached to them. A
 * marker is made in one of three ways: from a serialized SMarker, from creation arguments, or from
 * a diff. Timestamp helpers compare incoming edits against local ones and record save conflicts in
 * a cache. Plane and CameraTransform each hold two copies of their data: a local value and a
 * "bind" value. The shared MarkerAPI.BindTransform (offset, toLocal, toWorld) converts between
 * them, and the switch MarkerAPI.IsLocalCoordSystem decides whether any conversion happens.
 * makeBind must run after the local values and target are set, because it derives the bind copy
 * from them.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.BZip2;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using vim.Switchback;
using Result = amazon.lib.Result;

namespace vim {
public partial class Marker {
	/// <summary>
	/// Takes the current UTC time corrected by the local clock offset and passes it to GTE with
	/// both assignment timestamps. The result is true only when GTE holds, the cache permits
	/// OP.EditAssigned for s, and the assignee differs.
	/// </summary>
	public bool isChangedAssigned(vim.MarkerAPI.Cache cache, SMarker s) {
		var UTCnow = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
		return GTE(t_Assigned, s.t_assigned, UTCnow) && cache.IsEnable(s, OP.EditAssigned, false, false) && assigned != s.assigned;
	}

	/// <summary>
	/// Returns a new SMarker that to() fills from this marker's state.
	/// </summary>
	public SMarker create() {
		var m = new SMarker();
		to(m);
		return m;
	}

	/// <summary>
	/// Creates the link container on first use. Links are appended without checking for an existing
	/// provider/FileId pair, so the same pair can be stored twice.
	/// </summary>
	public void AddCDELink(ralveto.Project project, string provider, string FileId, string Name, string Url) {
		if (cde_links == null) cde_links = new CDELinks();
		cde_links.items.Add(new CDELink(project, provider, FileId, Name, Url, null));
		cde_links = cde_links;
	}

	/// <summary>
	/// Nothing happens when there are no links. Only the first entry matching both provider and
	/// FileId is removed; string.Equals compares ordinally and case-sensitively.
	/// </summary>
	public void RemoveCDELink(string provider, string FileId) {
		if (cde_links == null) return;
		for (int i = 0; i < cde_links.items.Count; i++) {
			var cde_link = cde_links.items[i];
			if (string.Equals(cde_link.Provider, provider) && string.Equals(cde_link.FileId, FileId)) {
				cde_links.items.RemoveAt(i);
				cde_links = cde_links;
				break;
			}
		}
	}

	/// <summary>
	/// Defaults for a marker that has not yet been filled from data.
	/// </summary>
	StatusEnum status = StatusEnum.Open;
	PriorityEnum priority = PriorityEnum.None;

	/// <summary>
	/// DateTime.MinValue serves as the "never" value for these timestamps.
	/// </summary>
	internal DateTime commented = DateTime.MinValue;
	internal DateTime updated = DateTime.MinValue;

	public Marker(SMarker s, bool includeComments) {
		@from(s, false, true, includeComments, false, false, false);
	}

	public Marker(SMarker s, bool onlyChanges, bool includeUndears) {
		@from(s, onlyChanges, includeUndears, false, false, false, false);
	}

	/// <summary>
	/// Builds a brand-new marker. The reporter becomes the assignee and the only watcher, the
	/// deadline is MinValue, and Version starts at 1.
	/// </summary>
	public Marker(NewArgs args) {
		// The generated GUID is written back into args, so the caller can read the id the marker
		// received.
		if (args.GUID == Guid.Empty) args.GUID = Guid.NewGuid();
		GUID = args.GUID;

		if (!string.IsNullOrEmpty(args.title)) Title = args.title;
		Created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
		Reporter = args.reporter;

		snapshot = args.snapshot;
		visual_operations = args.visual_operations;
		selectionNames = args.selection_names;
		clash = args.clash;
		rclash = args.rclash;
		prop = args.prop;

		Assigned = args.reporter;
		Watchers = new List<string>(1) { args.reporter };
		Deadline = DateTime.MinValue;

		Markups = args.markups;

		MarkupsCommentGUID = Guid.Empty;
		Version = 1;

		// t is used below for the camera, the cuts and the sheet, whatever GetBindTransform
		// returned. bind3d itself is stored only when the call succeeds and args.bind3d is
		// non-null.
		MarkerAPI.BindTransform t;
		if ((api.GetBindTransform(args.bind3d, out t)) && args.bind3d != null)
			bind3d = args.bind3d;
		if (args.camera != null) {
			Camera = new CameraTransform(args.camera);
			Camera.makeBind(t);
		}
		if (args.sectioncuts != null) {
			// Plane is a struct, so makeBind must run on n before the Add. The list stores a copy,
			// and binding afterwards would not reach it.
			var sectioncuts = new List<Plane>(args.sectioncuts.Count);
			foreach (var s in args.sectioncuts) {
				var n = new Plane(s);
				n.makeBind(t);
				sectioncuts.Add(n);
			}
			this.Sectioncuts = sectioncuts;
		}
		if (args.sheet != null) {
			sheet = new Sheet(args.sheet);
			sheet.makeBind(t);
		}
	}

	/// <summary>
	/// Rebuilds a marker from a diff. Lists are copied into new lists so the marker shares no list
	/// with s, and null lists stay null. Numeric status, priority and visibility values are cast
	/// straight to the enums. Nested values are assigned to underscore fields with no makeBind,
	/// whereas the NewArgs constructor sets Camera and Sectioncuts and binds them.
	/// </summary>
	public Marker(SMarker.Diff s) {
		reporter = s.reporter;

		if (s.lines != null) {
			lines = new List<Line>(s.lines.Count);
			foreach (var l in s.lines)
				lines.Add(new Line(l));
		}
		else {
			lines = null;
		}
		title = s.title;
		status = (StatusEnum)s.status;
		status_auto = s.status_auto;
		priority = (PriorityEnum)s.priority;
		assigned = s.assigned;
		if (s.watchers != null) {
			watchers = new List<string>(s.watchers.Count);
			foreach (var w in s.watchers)
				watchers.Add(w);
		}
		else {
			watchers = null;
		}
		visibility = (VisibilityEnum)s.visibility;
		if (s.tags != null) {
			tags = new List<string>(s.tags.Count);
			foreach (var m in s.tags)
				tags.Add(m);
		}
		else {
			tags = null;
		}
		deadline = s.deadline;

		if (s.bind3d != null)
			_bind3d = new Bind3d(s.bind3d);
		if (s.camera != null)
			_Camera = new CameraTransform(s.camera);
		if (s.snapshot != null)
			snapshot = new Snapshot(s.snapshot);
		if (s.selections != null) {
			_Selections = new List<Selection>(s.selections.Count);
			foreach (var selection in s.selections)
				_Selections.Add(new Selection(selection));
		}
		if (s.selection_names != null) {
			var sl_names = new List<SelectionName>(s.selection_names.Count);
			foreach (var sn in s.selection_names)
				sl_names.Add(new SelectionName(sn));
			_SelectionNames = new SelectionNames(sl_names);
		}
		if (s.visual_operations != null) {
			_visual_operations = new SMarker.VisualOperations(s.visual_operations);
		}
		if (s.sectioncuts != null) {
			_Sectioncuts = new List<Plane>(s.sectioncuts.Count);
			foreach (var sectioncut in s.sectioncuts)
				_Sectioncuts.Add(new Plane(sectioncut));
		}
		if (s.sheet != null)
			_sheet = new Sheet(s.sheet);
		if (s.compare_sheet != null)
			_compare_sheet = new CompareSheet(s.compare_sheet);
		if (s.clash != null)
			_clash = new Clash(s.clash);
		if (s.rclash != null)
			_rclash = new RClash(s.rclash);
		if (s.vis_select != null)
			_visSelect = new VisSelect(s.vis_select);
		if (s.color_select != null)
			_colorSelect = new ColorSelect(s.color_select);
		if (s.phase_select != null)
			_phaseSelect = new PhaseSelect(s.phase_select);
		if (s.internal_properties != null)
			internal_properties = new SMarker.InternalProperties(s.internal_properties);
		stampColor = s.stamp_color;
		stampAbbr = s.stamp_abbr;
		stampScale = s.stamp_scale;
		if (s.pin != null)
			_pin = new Pin(s.pin);
		if (s.procore != null)
			procore = new Procore(s.procore);
		if (s.cde_links != null)
			_cde_links = new CDELinks(s.cde_links);
		if (s.prop != null)
			prop = new Prop(s.prop);
	}

	/// <summary>
	/// A single MarkerAPI is created by the static constructor and shared by every marker.
	/// </summary>
	public static MarkerAPI api {
		get { return markerAPI; }
	}

	static Marker() {
		markerAPI = new MarkerAPI();
	}

	/// <summary>
	/// Clamps _new to a.t_cur so a timestamp from the future counts as "now". Exactly one of eq, gt
	/// and lt ends up true. Example: t_cur 10:00, _new 10:05, _prev 10:00 clamps to 10:00, giving
	/// eq true and gt and lt false.
	/// </summary>
	private void compareTimestamp(DateTime _new, DateTime _prev, ref TimestampComparison a) {
		var clampedNew = _new;
		if (clampedNew > a.t_cur)
			clampedNew = a.t_cur;

		a.eq = clampedNew == _prev;
		a.gt = clampedNew > _prev;
		a.lt = clampedNew < _prev;
	}

	/// <summary>
	/// Same as compareTimestamp, except that a clamped time equal to both _prev and a.t_cur also sets
	/// gt. For example, with _new and _prev both at t_cur, eq and gt are both true.
	/// </summary>
	private void compareTimestampOnly(DateTime _new, DateTime _prev, ref TimestampComparison a) {
		// With t_cur 10:00, _new 10:05 and _prev 10:00, the clamp gives 10:00. eq is true and gt
		// is also true here, where compareTimestamp would leave gt false.
		var clampedNew = _new;
		if (clampedNew > a.t_cur) clampedNew = a.t_cur;

		a.eq = clampedNew == _prev;
		a.gt = clampedNew > _prev || a.eq && clampedNew == a.t_cur;
		a.lt = clampedNew < _prev;
	}

	/// <summary>
	/// If the values are equal, lt and gt are cleared, eq is left untouched, and the result is
	/// false. If the values differ under equal timestamps, gt is forced on and the result is true.
	/// Otherwise nothing changes and the result is false.
	/// </summary>
	private bool compareChange(bool equals, ref TimestampComparison a) {
		if (equals) {
			a.lt = a.gt = false;
			return false;
		}
		else {
			if (a.eq) {
				a.gt = true;
				return true;

			}
			else
				return false;
		}
	}

	/// <summary>
	/// Picks Save_LCV_Behind when the incoming time was older (a.lt) and Save_LCV_BehindMe
	/// otherwise. The conflict is logged as a Change operation carrying a fresh snapshot of this
	/// marker and the field bitmask.
	/// </summary>
	private void recordSaveConflict(Field field, ref TimestampComparison a) {
		var info = new ResultInfo(a.lt ? Result.Save_LCV_Behind : Result.Save_LCV_BehindMe, null, null);

		a.cache.ErrorsAdd(new SMarkerOperation() {
			projectReference = a.projectReference,
			code = SMarkerOperation.Code.Change,
			in_marker = create(),
			src = a.src,
			uploading_fields = (ulong)field,
			result = new SMarkerOperation.Result(info)
		});
	}

	/// <summary>
	/// Pairs a status with whether it was set automatically. Equality and hashing both use the
	/// (Status, IsAuto) pair, so AutoClosed and ManualyClosed are unequal although both are Closed.
	/// </summary>
	public struct StatusExt : IEquatable<StatusExt> {
		public bool Equals(StatusExt a) {
			return (Status == a.Status && IsAuto == a.IsAuto);
		}

		public override bool Equals(object o) {
			if (o is StatusExt) {
				var st = (StatusExt)o;
				return Equals(st);
			}
			return (false);
		}

		public override int GetHashCode() {
			return (new ValueTuple<StatusEnum, bool>(Status, IsAuto).GetHashCode());
		}

		public static bool operator ==(StatusExt lhs, StatusExt rhs) {
			return (lhs.Equals(rhs));
		}

		public static bool operator !=(StatusExt lhs, StatusExt rhs) {
			return (!(lhs == rhs));
		}

		public static readonly StatusExt AutoClosed = new StatusExt(Marker.StatusEnum.Closed, true);
		public static readonly StatusExt ManualyClosed = new StatusExt(Marker.StatusEnum.Closed, false);

		public StatusEnum Status { get; }
		public bool IsAuto { get; }

		public StatusExt(StatusEnum Status, bool IsAuto) {
			this.Status = Status;
			this.IsAuto = IsAuto;
		}
	}

	public struct Vector2 {
		public float x;
		public float y;

		/// <summary>
		/// Both components must differ by strictly less than epsilon. A difference exactly equal to
		/// epsilon counts as unequal.
		/// </summary>
		public static bool IsEquals(Vector2 v0, Vector2 v1, float epsilon) {
			return Math.Abs(v0.x - v1.x) < epsilon && Math.Abs(v0.y - v1.y) < epsilon;
		}

		public Vector2(SMarker.Vector2 s) {
			x = s.x;
			y = s.y;
		}

		public SMarker.Vector2 createVector2() {
			var v = new SMarker.Vector2();
			v.x = x;
			v.y = y;
			return v;
		}
	}

	/// <summary>
	/// normal and dist are the plane in local coordinates. normalBind and distBind (double
	/// precision) are the bound copy, and they count only while IsExistBind is true.
	/// </summary>
	public struct Plane {
		public Vector3 normal { get; private set; }
		public float dist { get; private set; }

		public bool IsExistBind { get; private set; }

		public Vector3 normalBind { get; private set; }
		public double distBind { get; private set; }

		/// <summary>
		/// Only the flag is reset. The old bind values stay in place but are ignored by IsEquals
		/// and ToSPlane5.
		/// </summary>
		public void ClearBind() {
			IsExistBind = false;
		}

		/// <summary>
		/// Normal and distance must match within 0.001. Bind values are compared only when both
		/// planes carry a bind; a bound plane never equals an unbound one.
		/// </summary>
		public static bool IsEquals(Plane p0, Plane p1) {
			const float epsilon = 0.001f;

			if (!Vector3.IsEquals(p0.normal, p1.normal, epsilon))
				return false;

			if (Math.Abs(p0.dist - p1.dist) >= epsilon)
				return false;

			if (p0.IsExistBind != p1.IsExistBind)
				return false;

			if (p0.IsExistBind) {
				if (!Vector3.IsEquals(p0.normalBind, p1.normalBind, epsilon))
					return false;

				if (Math.Abs(p0.distBind - p1.distBind) >= epsilon)
					return false;
			}

			return true;
		}

		/// <summary>
		/// A null list equals null or an empty list. Otherwise the lists are compared as unordered
		/// collections. Each plane in s0 is matched to the first still-unused equal plane in s1,
		/// and the compare fails as soon as one finds no partner. Example: [A,B] against [B,A]
		/// matches A to index 1 and B to index 0, so the result is true.
		/// </summary>
		public static bool IsEquals(List<Plane> s0, List<Plane> s1) {
			if (s0 == null)
				return s1 == null || s1.Count == 0;

			if (s1 == null)
				return s0 == null || s0.Count == 0;

			if (s0.Count != s1.Count)
				return false;

			int s0_Count = s0.Count;

			// Up to 32 planes, the used flags fit in one uint bit mask. Longer lists fall back to
			// a bool array.
			if (s0_Count <= 32) {
				uint mask = 0;

				for (int i = 0; i < s0_Count; i++) {
					bool findEq = false;

					// mask_i is the bit for index j. It is shifted once per skipped j, so bit j
					// always marks s1[j] as used.
					uint mask_i = 1u;

					for (int j = 0; j < s0_Count; j++) {
						if ((mask & mask_i) == 0 && IsEquals(s0[i], s1[j])) {
							mask |= mask_i;
							findEq = true;
							break;
						}

						mask_i <<= 1;
					}

					if (!findEq) {
						return false;
					}
				}
			}
			else {
				bool[] mask = new bool[s0_Count];

				for (int i = 0; i < s0_Count; i++) {
					bool findEq = false;

					for (int j = 0; j < s0_Count; j++) {
						if (!mask[j] && IsEquals(s0[i], s1[j])) {
							mask[j] = true;
							findEq = true;
							break;
						}
					}

					if (!findEq) {
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// A null input stays null, so the null and empty rules of the list comparison still apply
		/// after conversion.
		/// </summary>
		private static List<Plane> listPlanes(List<SMarker.Plane> sl) {
			if (sl == null)
				return null;
			var tl = new List<Plane>(sl.Count);
			foreach (var s in sl)
				tl.Add(new Plane(s));
			return tl;
		}

		public static bool IsEquals(List<SMarker.Plane> _s0, List<SMarker.Plane> _s1) {
			List<Plane> s0 = listPlanes(_s0);
			List<Plane> s1 = listPlanes(_s1);
			return IsEquals(s0, s1);
		}

		/// <summary>
		/// : this() zero-initialises every auto-property so the struct is fully assigned before the
		/// setters run.
		/// </summary>
		public Plane(Plane other)
			: this() {
			this.normal = other.normal;
			this.dist = other.dist;
			this.IsExistBind = other.IsExistBind;
			this.normalBind = other.normalBind;
			this.distBind = other.distBind;
		}

		public Plane(Vector3 normal, float dist)
			: this() {
			this.normal = normal;
			this.dist = dist;
		}

		public Plane(SMarker.Plane p)
			: this() {
			this.normal = p.normal;
			this.dist = p.dist;
			this.IsExistBind = p.exist_bind;
			this.normalBind = p.normal_bind;
			this.distBind = p.dist_bind;
		}

		/// <summary>
		/// SPlane5 carries no bind, so the result is unbound, and dist is narrowed to float.
		/// </summary>
		public Plane(SPlane5 p)
			: this() {
			this.normal = p.normal;
			this.dist = (float)p.dist;
		}

		/// <summary>
		/// Reads a serialized (world) plane. In local coordinate mode it replaces normal and dist
		/// with local values. A valid bind is normalised and mapped with toLocal when present, or
		/// else with the inverse offset. Without a bind, the stored plane gets the inverse offset.
		/// Outside local mode the copy stays as read.
		/// </summary>
		public Plane(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.Plane p)
			: this(p) {
			if (MarkerAPI.IsLocalCoordSystem) {
				Plane3d plane;
				plane = new Plane3d();

				if (IsExistBind && isValidBind) {
					plane = new Plane3d {
						normal = normalBind.ToVector3d(),
						dist = distBind
					};
					plane.normal.Normalise();

					if (bind.toLocal != null)
						plane = bind.toLocal.TransformPlane(plane);
					else
						plane = bind.offset.TransformPlaneInv(plane);
				}
				else {
					plane = new Plane3d {
						normal = normal.ToVector3d(),
						dist = dist
					};

					plane = bind.offset.TransformPlaneInv(plane);
				}

				normal = plane.normal.ToVector3();
				dist = (float)plane.dist;
			}
		}

		public SMarker.Plane createPlane() {
			SMarker.Plane p = new SMarker.Plane {
				normal = normal,
				dist = dist,
				exist_bind = IsExistBind,
				normal_bind = normalBind,
				dist_bind = distBind
			};

			return p;
		}

		/// <summary>
		/// The reverse of the bind-taking constructor: the serialized normal and dist are turned
		/// into world values. A valid bind goes through toWorld when toLocal exists or is used
		/// as-is, and an unbound plane gets the offset.
		/// </summary>
		public SMarker.Plane createPlane(bool isValidBind, MarkerAPI.BindTransform bind) {
			SMarker.Plane p = createPlane();

			if (MarkerAPI.IsLocalCoordSystem) {

				if (IsExistBind && isValidBind) {
					if (bind.toLocal != null) {
						var plane = new Plane3d {
							normal = p.normal_bind.ToVector3d(),
							dist = p.dist_bind
						};

						plane = bind.toWorld.TransformPlane(plane);
						p.normal = plane.normal.ToVector3();
						p.dist = (float)plane.dist;
					}
					else {
						p.normal = p.normal_bind;
						p.dist = (float)p.dist_bind;
					}
				}
				else {
					var plane = new Plane3d {
						normal = p.normal.ToVector3d(),
						dist = p.dist
					};

					plane = bind.offset.TransformPlane(plane);
					p.normal = plane.normal.ToVector3();
					p.dist = (float)plane.dist;
				}
			}

			return p;
		}

		/// <summary>
		/// Like createPlane(bind), but the bind fields are also rewritten to world values and
		/// exist_bind is forced on for planes that lacked a bind. Outside local mode, a plane that
		/// is already bound is returned unchanged.
		/// </summary>
		public SMarker.Plane createPlaneWorldBind(bool isValidBind, MarkerAPI.BindTransform bind) {
			SMarker.Plane p = createPlane();

			if (MarkerAPI.IsLocalCoordSystem) {
				if (IsExistBind && isValidBind) {
					if (bind.toLocal != null) {
						var plane = new Plane3d {
							normal = p.normal_bind.ToVector3d(),
							dist = p.dist_bind
						};

						plane = bind.toWorld.TransformPlane(plane);
						p.normal_bind = plane.normal.ToVector3();
						p.dist_bind = plane.dist;
					}
					p.normal = p.normal_bind;
					p.dist = (float)p.dist_bind;
				}
				else {
					var plane = new Plane3d {
						normal = p.normal.ToVector3d(),
						dist = p.dist
					};

					plane = bind.offset.TransformPlane(plane);

					p.normal = plane.normal.ToVector3();
					p.dist = (float)plane.dist;
					p.normal_bind = p.normal;
					p.dist_bind = plane.dist;
					p.exist_bind = true;
				}
			}
			else if (!IsExistBind) {
				p.normal_bind = p.normal;
				p.dist_bind = p.dist;
				p.exist_bind = true;
			}

			return p;
		}

		/// <summary>
		/// If no bind exists yet, one is derived from the local plane: offset-transformed in local
		/// mode, copied otherwise. When toLocal is set, the inverse of toWorld is then applied.
		/// That step runs whether or not a bind already existed, so each call applies it once more.
		/// </summary>
		public void makeBind(MarkerAPI.BindTransform bind) {
			var offsetPlane = default(Plane3d?);

			if (!IsExistBind) {
				if (MarkerAPI.IsLocalCoordSystem) {
					var plane = new Plane3d() {
						normal = normal.ToVector3d(),
						dist = dist
					};
					plane = bind.offset.TransformPlane(plane);

					normalBind = plane.normal.ToVector3();
					distBind = plane.dist;

					offsetPlane = plane;
				}
				else {
					normalBind = normal;
					distBind = dist;
				}
			}

			if (bind.toLocal != null) {
				// Reuses the double-precision offsetPlane when one was just computed, instead of
				// rebuilding from the Vector3 normalBind.
				var plane = offsetPlane ?? new Plane3d() {
					normal = normalBind.ToVector3d(),
					dist = distBind
				};

				plane = bind.toWorld.TransformPlaneInv(plane);

				normalBind = plane.normal.ToVector3();
				distBind = plane.dist;
			}

			IsExistBind = true;
		}

		/// <summary>
		/// Bind values are used only when both binded is requested and a bind exists. Otherwise the
		/// local plane is returned.
		/// </summary>
		public SPlane5 ToSPlane5(bool binded = false) {
			return new SPlane5() {
				normal = (binded && IsExistBind) ? normalBind : normal,
				dist = (binded && IsExistBind) ? distBind : dist
			};
		}
	}

	/// <summary>
	/// A class, not a struct: its copies share state unless copied through a constructor.
	/// PositionBind and TargetBind are double precision, unlike their local counterparts.
	/// </summary>
	public class CameraTransform {
		public enum CameraType { Perspective, Orthogonal }
		/// <summary>The type of camera that was used with this set of settings.</summary>
		public CameraType Type { get; private set; }
		/// <summary>The position of the camera in the viewer.</summary>
		public Vector3 Position { get; private set; }
		public Vector3 Forward { get; private set; }
		public Vector3 Up { get; private set; }
		public float Fov { get; private set; }

		public float ViewToWorldScale { get; private set; }

		public bool IsExistTarget { get; private set; }

		public Vector3 Target { get; private set; }

		public bool IsExistBind { get; protected internal set; }

		public Vector3d PositionBind { get; private set; }
		public Vector3 ForwardBind { get; private set; }
		public Vector3 UpBind { get; private set; }

		public Vector3d TargetBind { get; private set; }

		/// <summary>
		/// Copies pose, field of view, scale and target but leaves out the bind. The clone
		/// therefore accepts SetTarget, which throws once a bind exists.
		/// </summary>
		public CameraTransform CloneForSet() {
			var c = new CameraTransform(Type, Position, Forward, Up, Fov, ViewToWorldScale);
			c.IsExistTarget = this.IsExistTarget;
			c.Target = this.Target;
			return (c);
		}

		/// <summary>
		/// Two nulls are equal, and one null is not. Fov and scale pass when they differ by no more
		/// than 0.001. Bind target points are compared only when IsExistTarget is set.
		/// </summary>
		public static bool IsEquals(CameraTransform t0, CameraTransform t1) {
			if (t0 == null) {
				return t1 == null;
			}
			else if (t1 == null) {
				return t0 == null;
			}

			const float epsilon = 0.001f;

			if (t0.Type != t1.Type)
				return false;

			if (!Vector3.IsEquals(t0.Position, t1.Position, epsilon))
				return false;

			if (!Vector3.IsEquals(t0.Forward, t1.Forward, epsilon))
				return false;

			if (!Vector3.IsEquals(t0.Up, t1.Up, epsilon))
				return false;

			if (Math.Abs(t0.Fov - t1.Fov) > epsilon)
				return false;

			if (Math.Abs(t0.ViewToWorldScale - t1.ViewToWorldScale) > epsilon)
				return false;

			if (t0.IsExistTarget != t1.IsExistTarget)
				return false;

			if (t0.IsExistTarget) {
				if (!Vector3.IsEquals(t0.Target, t1.Target, epsilon))
					return false;
			}

			if (t0.IsExistBind != t1.IsExistBind)
				return false;

			if (t0.IsExistBind) {
				if (!Vector3d.IsEquals(t0.PositionBind, t1.PositionBind, epsilon))
					return false;

				if (!Vector3.IsEquals(t0.ForwardBind, t1.ForwardBind, epsilon))
					return false;

				if (!Vector3.IsEquals(t0.UpBind, t1.UpBind, epsilon))
					return false;

				if (t0.IsExistTarget) {
					if (!Vector3d.IsEquals(t0.TargetBind, t1.TargetBind, epsilon))
						return false;
				}
			}

			return true;
		}

		public static bool IsEquals(SMarker.CameraTransform _t0, SMarker.CameraTransform _t1) {
			CameraTransform t0 = null;
			CameraTransform t1 = null;

			if (_t0 != null)
				t0 = new CameraTransform(_t0);
			if (_t1 != null)
				t1 = new CameraTransform(_t1);

			return IsEquals(t0, t1);
		}

		/// <summary>
		/// !(dist &gt; 0) rejects zero, negatives and NaN, leaving the old scale in place. For
		/// example, SetViewToWorldScale(0) does nothing.
		/// </summary>
		public void SetViewToWorldScale(float dist) {
			if (!(dist > 0))
				return;

			ViewToWorldScale = dist;
		}

		/// <summary>
		/// The target must be set before makeBind, because makeBind derives TargetBind only for an
		/// existing target.
		/// </summary>
		public void SetTarget(Vector3 Target) {
			if (IsExistBind)
				throw new Exception("Invoke 'SetTarget' after 'makeBind'");

			this.Target = Target;
			IsExistTarget = true;
		}

		/// <summary>
		/// Same as SetTarget without the bind check, for callers inside the assembly that set a
		/// target after binding.
		/// </summary>
		protected internal void setTarget(Vector3 Target) {
			this.Target = Target;
			IsExistTarget = true;
		}

		public CameraTransform(CameraTransform other) {
			this.Type = other.Type;
			this.Position = other.Position;
			this.Forward = other.Forward;
			this.Up = other.Up;
			this.Fov = other.Fov;
			this.ViewToWorldScale = other.ViewToWorldScale;
			this.IsExistTarget = other.IsExistTarget;
			this.Target = other.Target;
			this.IsExistBind = other.IsExistBind;
			this.PositionBind = other.PositionBind;
			this.ForwardBind = other.ForwardBind;
			this.UpBind = other.UpBind;
			this.TargetBind = other.TargetBind;
		}

		/// <summary>
		/// Type is cast numerically. The local fields take the switchback values narrowed to
		/// Vector3, while the bind fields keep its originals even though IsExistBind is false.
		/// </summary>
		public CameraTransform(CameraSwitchback other) {
			this.Type = (CameraType)other.Type;
			this.Position = other.Position.ToVector3();
			this.Forward = other.Forward;
			this.Up = other.Up;
			this.Fov = other.FieldOfView;
			this.ViewToWorldScale = other.ViewToWorldScale;
			this.IsExistTarget = other.HasTarget;
			this.Target = other.Target.ToVector3();
			this.IsExistBind = false;
			// #CoordinateSystem: invalid value
			this.PositionBind = other.Position;
			this.ForwardBind = other.Forward;
			this.UpBind = other.Up;
			this.TargetBind = other.Target;
		}

		/// <summary>
		/// Type defaults to Perspective, and ViewToWorldScale is 0 with no target.
		/// </summary>
		public CameraTransform(Vector3 position, Vector3 forward, Vector3 up, float fov) {
			this.Position = position;
			this.Forward = forward;
			this.Up = up;
			this.Fov = fov;
		}

		public CameraTransform(CameraType type, Vector3 position, Vector3 forward, Vector3 up, float fov, float viewToWorldScale) {
			this.Type = type;
			this.Position = position;
			this.Forward = forward;
			this.Up = up;
			this.Fov = fov;
			this.ViewToWorldScale = viewToWorldScale;
		}

		public CameraTransform(SMarker.CameraTransform s) {
			Type = (CameraType)s.type;
			Position = s.position;
			Forward = s.forward;
			Up = s.up;
			Fov = s.fov;
			ViewToWorldScale = s.viewToWorldScale;
			IsExistTarget = s.exist_target;
			Target = s.target;
			IsExistBind = s.exist_bind;
			PositionBind = s.position_bind;
			ForwardBind = s.forward_bind;
			UpBind = s.up_bind;
			TargetBind = s.target_bind;
		}

		/// <summary>
		/// Reads a serialized (world) camera. In local mode a valid bind is mapped with toLocal
		/// when present, or else with the inverse offset. Without a bind, the stored pose gets the
		/// inverse offset. Target is converted only when IsExistTarget is set.
		/// </summary>
		public CameraTransform(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.CameraTransform s)
			: this(s) {
			if (MarkerAPI.IsLocalCoordSystem) {
				if (IsExistBind && isValidBind) {
					if (bind.toLocal != null) {
						Position = bind.toLocal.TransformPoint(PositionBind).ToVector3();
						Forward = bind.toLocal.TransformNormal(ForwardBind);
						Up = bind.toLocal.TransformNormal(UpBind);

						if (IsExistTarget)
							Target = bind.toLocal.TransformPoint(TargetBind).ToVector3();
					}
					else {
						Position = bind.offset.TransformPointInv(PositionBind).ToVector3();
						Forward = bind.offset.TransformNormalInv(ForwardBind);
						Up = bind.offset.TransformNormalInv(UpBind);

						if (IsExistTarget)
							Target = bind.offset.TransformPointInv(TargetBind).ToVector3();
					}
				}
				else {
					Position = bind.offset.TransformPointInv(Position);
					Forward = bind.offset.TransformNormalInv(Forward);
					Up = bind.offset.TransformNormalInv(Up);

					if (IsExistTarget)
						Target = bind.offset.TransformPointInv(Target);
				}
			}
		}

		/// <summary>
		/// Applies the same local-mode conversion as the SMarker overload to a camera built from a
		/// CameraSwitchback.
		/// </summary>
		public CameraTransform(bool isValidBind, MarkerAPI.BindTransform bind, CameraSwitchback s)
			: this(s) {
			if (MarkerAPI.IsLocalCoordSystem) {
				if (IsExistBind && isValidBind) {
					if (bind.toLocal != null) {
						Position = bind.toLocal.TransformPoint(PositionBind).ToVector3();
						Forward = bind.toLocal.TransformNormal(ForwardBind);
						Up = bind.toLocal.TransformNormal(UpBind);
						if (IsExistTarget)
							Target = bind.toLocal.TransformPoint(TargetBind).ToVector3();
					}
					else {
						Position = bind.offset.TransformPointInv(PositionBind).ToVector3();
						Forward = bind.offset.TransformNormalInv(ForwardBind);
						Up = bind.offset.TransformNormalInv(UpBind);
						if (IsExistTarget)
							Target = bind.offset.TransformPointInv(TargetBind).ToVector3();
					}
				}
				else {
					Position = bind.offset.TransformPointInv(Position);
					Forward = bind.offset.TransformNormalInv(Forward);
					Up = bind.offset.TransformNormalInv(Up);
					if (IsExistTarget)
						Target = bind.offset.TransformPointInv(Target);
				}
			}
		}

		/// <summary>
		/// Copies every field unchanged, local and bind alike, with no coordinate conversion.
		/// </summary>
		public SMarker.CameraTransform create() {
			var ct = new SMarker.CameraTransform {
				type = (SMarker.CameraTransform.CameraType)Type,
				position = Position,
				forward = Forward,
				up = Up,
				fov = Fov,
				viewToWorldScale = ViewToWorldScale,
				exist_target = IsExistTarget,
				target = Target,
				exist_bind = IsExistBind,
				position_bind = PositionBind,
				forward_bind = ForwardBind,
				up_bind = UpBind,
				target_bind = TargetBind
			};

			return ct;
		}

		/// <summary>
		/// Turns the pose into world coordinates, the reverse of the bind-taking constructor. It
		/// uses toWorld when toLocal exists, the raw bind values when a bind is valid but toLocal
		/// is absent, and the offset for an unbound camera. The result is logged in local mode.
		/// </summary>
		public SMarker.CameraTransform create(bool isValidBind, MarkerAPI.BindTransform bind) {
			var ct = create();

			if (MarkerAPI.IsLocalCoordSystem) {
				if (IsExistBind && isValidBind) {
					if (bind.toLocal != null) {
						ct.position = bind.toWorld.TransformPoint(ct.position_bind).ToVector3();
						ct.forward = bind.toWorld.TransformNormal(ct.forward_bind);
						ct.up = bind.toWorld.TransformNormal(ct.up_bind);

						if (IsExistTarget)
							ct.target = bind.toWorld.TransformPoint(ct.target_bind).ToVector3();
					}
					else {
						ct.position = ct.position_bind.ToVector3();
						ct.forward = ct.forward_bind;
						ct.up = ct.up_bind;

						if (IsExistTarget)
							ct.target = ct.target_bind.ToVector3();
					}
				}
				else {
					ct.position = bind.offset.TransformPoint(ct.position);
					ct.forward = bind.offset.TransformNormal(ct.forward);
					ct.up = bind.offset.TransformNormal(ct.up);

					if (IsExistTarget)
						ct.target = bind.offset.TransformPoint(ct.target);
				}

				Log.Write(ralveto.Utils.GlobalConfig.LogFlag.Content, string.Format("marker position: bind: {0} -> world: {1}", ct.position_bind, ct.position.ToVector3d()));

			}
			return ct;
		}

		/// <summary>
		/// Like create(bind), but the bind fields are also rewritten to world values, and
		/// exist_bind is forced on for a camera that had no bind.
		/// </summary>
		public SMarker.CameraTransform createWorldBind(bool isValidBind, MarkerAPI.BindTransform bind) {
			var ct = create();

			if (MarkerAPI.IsLocalCoordSystem) {
				if (IsExistBind && isValidBind) {
					if (bind.toLocal != null) {
						ct.position_bind = bind.toWorld.TransformPoint(ct.position_bind);
						ct.forward_bind = bind.toWorld.TransformNormal(ct.forward_bind);
						ct.up_bind = bind.toWorld.TransformNormal(ct.up_bind);

						if (IsExistTarget)
							ct.target_bind = bind.toWorld.TransformPoint(ct.target_bind);
					}
					ct.position = ct.position_bind.ToVector3();
					ct.forward = ct.forward_bind;
					ct.up = ct.up_bind;

					if (IsExistTarget)
						ct.target = ct.target_bind.ToVector3();
				}
				else {
					ct.position = bind.offset.TransformPoint(ct.position);
					ct.forward = bind.offset.TransformNormal(ct.forward);
					ct.up = bind.offset.TransformNormal(ct.up);
					ct.target = bind.offset.TransformPoint(ct.target);

					ct.position_bind = ct.position.ToVector3d();
					ct.forward_bind = ct.forward;
					ct.up_bind = ct.up;

					if (IsExistTarget)
						ct.target_bind = ct.target.ToVector3d();

					ct.exist_bind = true;
				}
			}
			else if (!IsExistBind) {
				ct.position_bind = ct.position.ToVector3d();
				ct.forward_bind = ct.forward;
				ct.up_bind = ct.up;

				if (IsExistTarget) {
					ct.target_bind = ct.target.ToVector3d();
				}

				ct.exist_bind = true;
			}

			return ct;
		}

		/// <summary>
		/// Derives the bind fields from the local pose when there is no bind: offset-mapped in
		/// local mode, copied otherwise. When toLocal is set it then applies the inverse of
		/// toWorld, and it finally marks the camera as bound.
		/// </summary>
		protected internal void makeBind(MarkerAPI.BindTransform bind) {
			if (!IsExistBind) {
				if (MarkerAPI.IsLocalCoordSystem) {
					PositionBind = bind.offset.TransformPoint(Position.ToVector3d());
					ForwardBind = bind.offset.TransformNormal(Forward);
					UpBind = bind.offset.TransformNormal(Up);

					if (IsExistTarget)
						TargetBind = bind.offset.TransformPoint(Target.ToVector3d());
				}
				else {
					PositionBind = Position.ToVector3d();
					ForwardBind = Forward;
					UpBind = Up;

					if (IsExistTarget)
						TargetBind = Target.ToVector3d();
				}
			}

			if (bind.toLocal != null) {
				PositionBind = bind.toWorld.TransformPointInv(PositionBind);
				ForwardBind = bind.toWorld.TransformNormalInv(ForwardBind);
				UpBind = bind.toWorld.TransformNormalInv(UpBind);

				if (IsExistTarget)
					TargetBind = bind.toWorld.TransformPointInv(TargetBind);
			}

			IsExistBind = true;
		}
	}

	public partial class Bind3d {
		public ulong SceneId { get; private set; }
		public int cad_id { get; private set; }
		public int instance_cad_part_id { get; private set; }

		/// <summary>
		/// Two nulls are equal and one null is not. Otherwise the scene, CAD and instance part ids
		/// must all match exactly.
		/// </summary>
		public static bool IsEquals(Bind3d b0, Bind3d b1) {
			if (b0 == null) {
				return b1 == null;
			}
			else if (b1 == null) {
				return b0 == null;
			}

			bool result = b0.SceneId == b1.SceneId && b0.cad_id == b1.cad_id && b0.instance_cad_part_id == b1.instance_cad_part_id;

			return result;
		}

		public static bool IsEquals(SMarker.Bind3d b0, SMarker.Bind3d b1) {
			if (b0 == null) {
				return b1 == null;
			}
			else if (b1 == null) {
				return b0 == null;
			}

			bool result = b0.scene_id == b1.scene_id && b0.cad_id == b1.cad_id && b0.instance_cad_part_id == b1.instance_cad_part_id;

			return result;
		}
	}
}
}
