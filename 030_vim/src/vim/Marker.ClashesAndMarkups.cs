/*
 * Converts marker data between its serialized SMarker forms and the in-memory model: sheets, sheet
 * comparisons, two kinds of clash records (Clash/ClashItem and RClash/RClashItem), and markup
 * shapes. Each model class is built from its serialized counterpart and writes it back through
 * create(). For sheets, the 3D position is moved between local and bound coordinates whenever
 * MarkerAPI.IsLocalCoordSystem is set. The static IsEquals helpers compare floats within 0.001,
 * and many of them accept an object pair in either order. Clash centers can be converted to viewer
 * coordinates through project.bind3D.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace vim {
	public partial class Marker {
		public partial class Sheet {
			/// <summary>
			/// Builds the sheet from the serialized data through this(s), then converts Position3d
			/// into local coordinates when the local system is active. With a valid stored bind, it
			/// maps Position3dBind through toLocal, or through the inverse of offset when toLocal
			/// is absent. Otherwise it applies the inverse offset to the stored position.
			/// create(bool, bind) performs the reverse steps, so the two must be changed together.
			/// </summary>
			public Sheet(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.Sheet s) : this(s) {
				if (vim.MarkerAPI.IsLocalCoordSystem) {
					if (IsExistBind && isValidBind) {
						if (bind.toLocal != null) {
							Position3d = bind.toLocal.TransformPoint(Position3dBind).ToVector3();
						} else {
							Position3d = bind.offset.TransformPointInv(Position3dBind).ToVector3();
						}
					} else {
						// This step applies to sheets with no valid bind. Their serialized
						// position is in offset space, so the inverse offset turns it into local
						// coordinates.
						Position3d = bind.offset.TransformPointInv(Position3d);
					}
				}
				// A missing revision leaves Revision null, and create() writes null back for it.
				if (s.revision != null) Revision = new Marker.SheetRevision(s.revision);
			}

			/// <summary>
			/// Writes every field exactly as held, with Position3d in whatever space the sheet
			/// currently uses. Callers that need the serialized coordinate space should use
			/// create(bool, bind) instead.
			/// </summary>
			public SMarker.Sheet create() {
				var s = new SMarker.Sheet {
					name = Name,
					number = Number,
					id = Id,
					guid = Guid,
					viewCenter = new() { x = ViewCenter.x, y = ViewCenter.y },
					viewScale = ViewScale,
					viewMarker = new() { x = ViewMarker.x, y = ViewMarker.y },
					portId = PortId,
					position3d = new() { x = Position3d.x, y = Position3d.y, z = Position3d.z },
					is3d = Is3d,
					aspect = Aspect,
					uuid = UUID,
					exist_bind = IsExistBind,
					position3d_bind = Position3dBind,
					revision = Revision != null ? Revision.create() : null
				};
				return s;
			}
			/// <summary>
			/// Reverses the constructor's conversion on a fresh copy, leaving this sheet unchanged.
			/// With a valid bind and toLocal, it maps the bind position through toWorld. With a
			/// valid bind and no toLocal, it uses the bind position as is. Without a valid bind, it
			/// applies offset.TransformPoint, which undoes the constructor's TransformPointInv.
			/// </summary>
			public SMarker.Sheet create(bool isValidBind, MarkerAPI.BindTransform bind) {
				var s = create();
				if (vim.MarkerAPI.IsLocalCoordSystem) {
					if (IsExistBind && isValidBind) {
						if (bind.toLocal != null) {
							s.position3d = bind.toWorld.TransformPoint(s.position3d_bind).ToVector3();
						} else {
							s.position3d = s.position3d_bind.ToVector3();
						}
					} else {
						s.position3d = bind.offset.TransformPoint(s.position3d);
					}
				}
				return s;
			}

			/// <summary>
			/// Records Position3dBind, the form the constructor and create(bool, bind) later read
			/// back. When no bind exists yet, it derives one from Position3d: through offset when
			/// the local system is active, or as a direct copy otherwise.
			/// </summary>
			protected internal void makeBind(MarkerAPI.BindTransform bind) {
				if (!IsExistBind) {
					if (vim.MarkerAPI.IsLocalCoordSystem) {
						Position3dBind = bind.offset.TransformPoint(Position3d.ToVector3d());
					} else {
						Position3dBind = Position3d.ToVector3d();
					}
				}
				// With a toLocal transform, the bind position is re-expressed through the inverse
				// of toWorld. This step runs whether or not a bind already existed.
				if (bind.toLocal != null) {
					Position3dBind = bind.toWorld.TransformPointInv(Position3dBind);
				}

				// From now on, the constructor and create(bool, bind) take the bind path, provided
				// the caller reports the bind as valid.
				IsExistBind = true;
			}
		}

		/// <summary>
		/// Holds comparison settings for a sheet: a revision, an integer mode with one parameter,
		/// and a 2D offset. The constructors copy the revision rather than sharing it.
		/// </summary>
		public class CompareSheet {
			public SheetRevision Revision { get; private set; }
			public int Mode { get; private set; }
			public int modeParam1 { get; private set; }
			public Vector2 offset { get; private set; }

			/// <summary>
			/// Two nulls are equal, and one null is unequal. Otherwise it compares the revision
			/// through SheetRevision.IsEquals, requires Mode and modeParam1 to match exactly, and
			/// lets each offset component differ by at most 0.001.
			/// </summary>
			public static bool IsEquals(CompareSheet s0, CompareSheet s1) {
				if (s0 == null) {
					return s1 == null;
				} else if (s1 == null) {
					return s0 == null;
				}
				if (!Marker.SheetRevision.IsEquals(s0.Revision, s1.Revision)) return false;
				if (s0.Mode != s1.Mode) return false;
				if (s0.modeParam1 != s1.modeParam1) return false;
				var epsilon = 0.001f;
				if (!Marker.Vector2.IsEquals(s0.offset, s1.offset, epsilon)) return false;
				return true;
			}

			/// <summary>
			/// Makes a deep copy of the revision and keeps it null if the source's is null. other
			/// itself must not be null.
			/// </summary>
			public CompareSheet(CompareSheet other) {
				if (other.Revision != null) Revision = new Marker.SheetRevision (other.Revision);
				Mode = other.Mode;
				modeParam1 = other.modeParam1;
				offset = other.offset;
			}
			
			/// <summary>
			/// Mode and modeParam1 keep their default of 0 here.
			/// </summary>
			public CompareSheet(SheetRevision revision) {
				Revision = new Marker.SheetRevision(revision);
			}
			public CompareSheet(SheetRevision revision, int mode, int mode_param1, Vector2 offset) {
				Revision = new Marker.SheetRevision (revision);
				Mode = mode;
				modeParam1 = mode_param1;
				this.offset = offset;
			}
			/// <summary>
			/// A null serialized revision stays null rather than being copied.
			/// </summary>
			public CompareSheet(SMarker.CompareSheet s) {
				if (s.revision != null) Revision = new Marker.SheetRevision(s.revision);
				Mode = s.mode;
				modeParam1 = s.mode_param1;
				offset = new Vector2(s.offset);
			}

			public SMarker.CompareSheet create() {
				var s = new SMarker.CompareSheet {
					revision = Revision != null ? Revision.create() : null,
					mode = Mode,
					mode_param1 = modeParam1,
					offset = new() { x = offset.x, y = offset.y }
				};
				return s;
			}
		}

		/// <summary>
		/// One clash between two objects, as stored in the serialized marker. The object pairs
		/// (sources, categories, disciplines, grids, tool ids) are compared regardless of order.
		/// </summary>
		public class ClashItem {
			public const float epsilon = 0.001f;
			/// <summary>
			/// The item's two objects as selection storage items (by authoring tool id), read by the viewer's clash
			/// selection; bind_uid is the scene binding of a linked model, 0 for these clashes (they name none).
			/// </summary>
			public SearchProto.SelectionStorageItemsLIILS VIMSLIS => new SearchProto.SelectionStorageItemsLIILS {
				items = new List<SearchProto.SelectionStorageItemLIILS> {
					new SearchProto.SelectionStorageItemLIILS { authoring_tool_id = AuthoringToolId0 },
					new SearchProto.SelectionStorageItemLIILS { authoring_tool_id = AuthoringToolId1 } } };
			public long bind_uid => 0;
			internal Vector3 Center { get; set; }
			public float Distance { get; private set; }
			public string Src0 { get; private set; }
			public string Src1 { get; private set; }
			public string Category0 { get; private set; }
			public string Category1 { get; private set; }
			public int Discipline0 { get; private set; }
			public int Discipline1 { get; private set; }
			public string Level { get; private set; }
			public string Grid1 { get; private set; }
			public string Grid2 { get; private set; }
			public string AuthoringToolId0 { get; private set; }
			public string AuthoringToolId1 { get; private set; }
			public string Name { get; private set; }
			public Clash.NavisworksClashStatus navisworks_status { get; private set; }
			public string Guid { get; private set; }
			/// <summary>
			/// cache0 and cache1 are entity id lists assigned from outside. create() does not
			/// serialize them.
			/// </summary>
			public List<ralveto.Project.Props5.EntityID> cache0 { get; set; }
			public List<ralveto.Project.Props5.EntityID> cache1 { get; set; }


			/// <summary>
			/// Category, level and grid strings pass through api.Intern, so many items share the
			/// same string instances.
			/// </summary>
			public ClashItem(SMarker.ClashItem s) {
				Center = s.center;
				Distance = s.distance;
				Src0 = s.src0;
				Src1 = s.src1;
				Category0 = api.Intern(s.category0);
				Category1 = api.Intern(s.category1);
				Discipline0 = s.discipline0;
				Discipline1 = s.discipline1;
				Level = api.Intern(s.level);
				Grid1 = api.Intern(s.grid1);
				Grid2 = api.Intern(s.grid2);
				AuthoringToolId0 = s.authoring_tool_id0;
				AuthoringToolId1 = s.authoring_tool_id1;
				Name = s.name;
				// The integer is cast to the enum without a range check, so UNMERGED (256) or any
				// other value is kept as is.
				navisworks_status = (Marker.Clash.NavisworksClashStatus)s.navisworks_status;
				Guid = s.guid;
			}

			/// <summary>
			/// Copies Center into a new Vector3 and writes the status back as its integer value.
			/// cache0 and cache1 are left out.
			/// </summary>
			public SMarker.ClashItem create() {
				var s = new SMarker.ClashItem {
					center = new Vector3 { x = Center.x, y = Center.y, z = Center.z },
					distance = Distance,
					src0 = Src0,
					src1 = Src1,
					category0 = Category0,
					category1 = Category1,
					discipline0 = Discipline0,
					discipline1 = Discipline1,
					level = Level,
					grid1 = Grid1,
					grid2 = Grid2,
					authoring_tool_id0 = AuthoringToolId0,
					authoring_tool_id1 = AuthoringToolId1,
					name = Name,
					navisworks_status = (int)navisworks_status,
					guid = Guid
				};
				return s;
			}

			/// <summary>
			/// Center and Distance may differ by up to epsilon, while Level, status and Guid must
			/// match exactly. Each value of c0's pairs only has to appear somewhere among c1's two
			/// values. For example, Src "A"/"B" against "B"/"A" passes.
			/// </summary>
			public static bool IsEquals(ClashItem c0, ClashItem c1, bool compareAuthoringToolIds) {
				if(c0 == null && c1 == null) return true;
				if (c0 == null || c1 == null) return false;
				if(!Vector3.IsEquals(c0.Center, c1.Center, epsilon)) return false;
				if(Math.Abs(c0.Distance - c1.Distance) > epsilon) return false;
				if (!string.Equals(c0.Src0, c1.Src0) && !string.Equals(c0.Src0, c1.Src1)) return false;
				if (!string.Equals(c0.Src1, c1.Src0) && !string.Equals(c0.Src1, c1.Src1)) return false;
				if (!string.Equals(c0.Category0, c1.Category0) && !string.Equals(c0.Category0, c1.Category1)) return false;
				if (!string.Equals(c0.Category1, c1.Category0) && !string.Equals(c0.Category1, c1.Category1)) return false;
				if (c0.Discipline0 != c1.Discipline0 && c0.Discipline0 != c1.Discipline1) return false;
				if (c0.Discipline1 != c1.Discipline0 && c0.Discipline1 != c1.Discipline1) return false;
				if (!string.Equals(c0.Level, c1.Level)) return false;
				if (!string.Equals(c0.Grid1, c1.Grid1) && !string.Equals(c0.Grid1, c1.Grid2)) return false;
				if (!string.Equals(c0.Grid2, c1.Grid1) && !string.Equals(c0.Grid2, c1.Grid2)) return false;
				// Authoring tool ids are checked only when the caller asks. Clash.IsEquals asks
				// only when both clashes are at version Ver45 or later.
				if (compareAuthoringToolIds) {
					if(!string.Equals(c0.AuthoringToolId0, c1.AuthoringToolId0) && !string.Equals(c0.AuthoringToolId0, c1.AuthoringToolId1)) return false;
					if(!string.Equals(c0.AuthoringToolId1, c1.AuthoringToolId0) && !string.Equals(c0.AuthoringToolId1, c1.AuthoringToolId1)) return false;
				}
				if (c0.navisworks_status != c1.navisworks_status) return false;
				if (!string.Equals(c0.Guid, c1.Guid)) return false;
				return true;
			}

			/// <summary>
			/// Without a project it returns a copy of the stored center. With one, it converts the
			/// center from world to viewer coordinates through project.bind3D.
			/// </summary>
			public Vector3 GetCenter(ralveto.Project project) {
				if (project == null) {
					return new Vector3() { x = Center.x, y = Center.y, z = Center.z };
				} else {
					return project.bind3D.ConvertWorldToViewer(Center);
				}
			}
		}

		/// <summary>
		/// A named clash from a clash test, holding its items, its status and the user it is
		/// assigned to.
		/// </summary>
		public class Clash {
			public string Name { get; private set; }
			/// <summary>
			/// Selection of the clash's objects: IsNot takes them out of the selection; Tolerance is the clash test's
			/// (not stored with the clash).
			/// </summary>
			public bool IsNot { get; set; }
			public float Tolerance { get; set; }
			public string Test { get; private set; }
			public string Group { get; private set; }
			public List<ClashItem> Items { get; private set; }

			public string guid { get; private set; }
			public string test_guid { get; private set; }
			public NavisworksClashStatus navisworks_status { get; set; }
			public Version version { get; private set; }
			public string assigned { get; set; }

			/// <summary>
			/// cacheRevision is set from outside and is not written by create().
			/// </summary>
			public int cacheRevision { get; set; }

			/// <summary>
			/// NEW through REVIEWED are 0 to 4, and NUM is 5. UNMERGED is 1 &lt;&lt; 8 = 256, which
			/// lies outside that range.
			/// </summary>
			public enum NavisworksClashStatus { NEW, ACTIVE, APPROVED, RESOLVED, REVIEWED, NUM, UNMERGED = 1 << 8 };
			/// <summary>
			/// The values are Init = 0, Ver45 = 1, Ver48 = 2 and BimTrack = 3, so any "&gt;= Ver45"
			/// test also accepts BimTrack.
			/// </summary>
			public enum Version { Init, Ver45, Ver48, /* 009: clashes synced from BIM Track */ BimTrack };
			/// <summary>The newest clash format the viewer writes; the viewer reads Navisworks statuses only from clash data at least this new.</summary>
			public const Version LATEST_CLASH_VERSION = Version.Ver48;


			/// <summary>
			/// Status and version are cast from integers without a range check. Null serialized
			/// items leave Items null rather than empty.
			/// </summary>
			public Clash(SMarker.Clash s) {
				guid = s.guid;
				test_guid = s.test_guid;
				Name = s.name;
				Test = s.test;
				Group = s.group;
				navisworks_status = (NavisworksClashStatus)s.navisworks_status;
				version = (Version)s.version;
				assigned = s.assigned;
				if(s.items != null) {
					int count = s.items.Count;
					Items = new List<ClashItem>(count);
					for (int i = 0; i < count; i++) {
						Items.Add(new ClashItem(s.items[i]));
					}
				}
			}

			/// <summary>
			/// When Items is null, s.items is not assigned.
			/// </summary>
			public SMarker.Clash create() {
				var s = new SMarker.Clash {
					guid = guid,
					test_guid = test_guid,
					name = Name,
					test = Test,
					group = Group,
					navisworks_status = (int)navisworks_status,
					version = (int)version,
					assigned = assigned
				};
				if(Items != null) {
					int count = Items.Count;
					s.items = new List<SMarker.ClashItem>(count);
					for (int i = 0; i < count; i++) s.items.Add(Items[i].create());
				}
				return s;
			}

			/// <summary>
			/// Name, Test, Group, guid and test_guid must match exactly. Status and assignee are
			/// checked only when checkStatusAssigned is true. Items are compared by count, and then
			/// each item of c0 is searched for anywhere in c1's list. Order therefore does not
			/// matter: items [x, y] match [y, x].
			/// </summary>
			public static bool IsEquals(Clash c0, Clash c1, bool checkStatusAssigned = true) {
				if (c0 == null && c1 == null) return true;
				if (c0 == null || c1 == null) return false;
				if (!string.Equals(c0.Name, c1.Name)) return false;
				if (!string.Equals(c0.Test, c1.Test)) return false;
				if (!string.Equals(c0.Group, c1.Group)) return false;
				if (!string.Equals(c0.guid, c1.guid)) return false;
				if (!string.Equals(c0.test_guid, c1.test_guid)) return false;
				if (checkStatusAssigned) {
					if(c0.navisworks_status != c1.navisworks_status) return false;
					//Notice: we need compare assigned only if one of them isn't null (to cover reading legacy markup)
					if(!string.IsNullOrEmpty(c0.assigned) || !string.IsNullOrEmpty(c1.assigned))
						if (!string.Equals(c0.assigned, c1.assigned)) return false;
				}
				// Two null item lists are equal. Two empty lists also end as equal, because the
				// loop below never runs and res stays true.
				if(c0.Items == null && c1.Items == null) return true;
				if(c0.Items == null || c1.Items == null) return false;
				if(c0.Items.Count != c1.Items.Count) return false;
				bool res = true;
				// For example, Ver48 against Init gives false, so clashes read from older data are
				// matched without their tool ids.
				bool compareAuthoringToolIds = c0.version >= Version.Ver45 && c1.version >= Version.Ver45;
				foreach (var item0 in c0.Items) {
					res = false;
					foreach (var item1 in c1.Items) {
						if(ClashItem.IsEquals(item0, item1, compareAuthoringToolIds)) {
							res = true;
							break;
						}
					}
					if(!res) {
						break;
					}
				}
				return res;
			}

			/// <summary>
			/// A null-tolerant factory that lets the serialized overloads below pass null through
			/// as null.
			/// </summary>
			public static Clash New(SMarker.Clash s) {
				if (s == null) return null;
				return new Clash(s);
			}
			/// <summary>
			/// Converts both serialized clashes to models first, so the same rules apply as for two
			/// model instances.
			/// </summary>
			public static bool IsEquals(SMarker.Clash s0, SMarker.Clash s1, bool checkStatusAssigned = true) {
				return IsEquals(New(s0), New(s1), checkStatusAssigned);
			}

			public static bool IsEquals(Clash s0, SMarker.Clash s1, bool checkStatusAssigned = true) {
				return IsEquals(s0, New(s1), checkStatusAssigned);
			}

			/// <summary>
			/// Averages the item centers in world space and then converts the result to viewer
			/// space when a project is given. For example, items at (0,0,0) and (2,4,0) give
			/// (1,2,0). With no items, the default value is used.
			/// </summary>
			public Vector3 GetCenter(ralveto.Project project) {
				Vector3 center = default;
				if (Items?.Count > 0) {
					foreach (var item in Items) {
						center += item.Center;
					}
					center /= Items.Count;
				}
				if (project == null) {
					return center;
				} else {
					return project.bind3D.ConvertWorldToViewer(center);
				}
			}
		}

		/// <summary>
		/// Wraps a serialized clash item. Its properties read straight from the wrapped value, and
		/// its flags are bits of s.state.
		/// </summary>
		public class RClashItem {
			public const float epsilon = 0.001f;

			SMarker.RClashItem s;

			/// <summary>
			/// The A (or B) object: its model's scene binding and its geometry's Evvirel id.
			/// </summary>
			public ClashObject GetObject(bool a) {
				// Both the binding and the geometry id are cast to long to fill the selection
				// storage item.
				long bind = (long)(a ? s.sceneBindUniqueIdA : s.sceneBindUniqueIdB);
				long id = (long)(a ? s.geometryA_evvirel_id : s.geometryB_evvirel_id);
				return new ClashObject { bind_uid = bind, VIMSLIS = new SearchProto.SelectionStorageItemsLIILS {
					items = new List<SearchProto.SelectionStorageItemLIILS> { new SearchProto.SelectionStorageItemLIILS { sceneBindUniqueId = bind, entity_id = id } } } };
			}

			public Guid GUID { get { return s.GUID; } }
			public string Name { get { return s.Name; } }
			/// <summary>
			/// Rebuilds the stored ticks as a DateTime marked UTC. ApprovedAt does the same.
			/// </summary>
			public DateTime FoundAt { get { return new DateTime(s.FoundAt.Ticks, DateTimeKind.Utc); } }
			public long Number { get { return s.Number; } }
			/// <summary>
			/// This flag is bit 6 (0b1000000 = 64) of state. The flags below use bits 2 to 5
			/// (values 4, 8, 16 and 32).
			/// </summary>
			public bool IsCollideAsFirstObject { get { return (s.state & 0b1000000) != 0;  } }

			public bool IsNew { get { return (s.state & (1 << 2)) != 0; } }
			public bool IsClashing { get { return (s.state & (1 << 3)) != 0; } }
			public bool IsApproved { get { return (s.state & (1 << 4)) != 0; } }
			public string ApprovedBy { get { return s.ApprovedBy; } }
			public string ApprovedByEmail { get { return s.ApprovedBy; } }
			public DateTime ApprovedAt { get { return new DateTime(s.ApprovedAt.Ticks, DateTimeKind.Utc); } }

			public bool IsUserDefinedView { get { return (s.state & (1 << 5)) != 0; } }

			/// <summary>
			/// Clashing plus approved gives Approved, and clashing alone gives Clashing. If the
			/// clashing bit is clear, the result is Resolved whatever the approved bit says. For
			/// example, state 24 (8 | 16) gives Approved, and state 16 gives Resolved.
			/// </summary>
			public Evvirel.Clashes.ClashStatus Status {
				get {
					if (IsClashing) {
						if (IsApproved) return Evvirel.Clashes.ClashStatus.Approved;
						return Evvirel.Clashes.ClashStatus.Clashing;
					} else {
						return Evvirel.Clashes.ClashStatus.Resolved;
					}
				}
			}

			/// <summary>
			/// Without a project it returns the absolute center. With one, it looks up the instance
			/// for the A side's scene binding and, when both it and its transform are found, maps
			/// the bound center through that transform. If either lookup fails, the absolute center
			/// is kept. The result is then converted to viewer coordinates.
			/// </summary>
			public Vector3d GetCenter(ralveto.Project project) {
				var center = s.center.Abs;
				if(project == null) {
					return center;
				} else {
					var bimInstanceId = new ralveto.Project.PermanentInstanceCadPartId() { sceneBindUniqueId = (long)s.sceneBindUniqueIdA };
					bool isFindRefBimInstance = project.bind3D.Find(bimInstanceId, out var bimInstanceEntityId);
					if (isFindRefBimInstance) {
						bool isFindTransform = project.bind3D.GetTransform(bimInstanceEntityId, out var bimInstanceTransform, false);
						if (isFindTransform) {
							center = bimInstanceTransform.TransformPoint(s.center.Bind);
						}
					}
					return project.bind3D.ConvertWorldToViewer(center);
				}
			}
			/// <summary>
			/// Returns null when there are no contacts. Otherwise each contact is resolved the same
			/// way as GetCenter: absolute without a project, or the A side's instance transform
			/// applied to the bound point when found, then converted to viewer space.
			/// </summary>
			public List<Vector3d> GetContacts(ralveto.Project project) {
				if (s.Contacts?.Count > 0) {
					var contacts = new List<Vector3d>(s.Contacts.Count);
					if (project == null) {
						foreach (var item in s.Contacts) {
							contacts.Add(item.Abs);
						}
					} else {

						var bimInstanceId = new ralveto.Project.PermanentInstanceCadPartId() { sceneBindUniqueId = (long)s.sceneBindUniqueIdA };
						bool isFindRefBimInstance = project.bind3D.Find(bimInstanceId, out var bimInstanceEntityId);
						foreach (var item in s.Contacts) {
							var vector = item.Abs;
							bool isFindTransform = project.bind3D.GetTransform(bimInstanceEntityId, out var bimInstanceTransform, false);
							if (isFindTransform) {
								vector = bimInstanceTransform.TransformPoint(item.Bind);
							}


							contacts.Add(project.bind3D.ConvertWorldToViewer(vector));
						}
					}
					return contacts;
				}
				return null;
			}

			public string Level { get { return s.Level; } }
			public string Room { get { return s.Room; } }
			public string Zone { get { return s.Zone; } }
			public string Area { get { return s.Area; } }
			public string Space { get { return s.Space; } }

			public SGrid ClosestGrid { get { return s.ClosestGrid; } }
			public List<SGridPair> GridIntersectionsInProximity { get { return s.GridIntersectionsInProximity; } }

			public string SrcA {  get { return s.SrcA; } }
			public string SrcB { get { return s.SrcB; } }

			/// <summary>
			/// A per-item entity cache that starts from 0. RClash.ResetEntitiesCache resets it for
			/// every item.
			/// </summary>
			public Evvirel.Clashes.ClashEntitySlots slots = new Evvirel.Clashes.ClashEntitySlots(0);

			/// <summary>
			/// Returns a reference to the wrapped value, so the static comparers can take it by
			/// ref. Any change made through it affects this item.
			/// </summary>
			public ref SMarker.RClashItem internal_body { get { return ref s; } }

			/// <summary>
			/// Checks only what a screenshot shows: GUID, state, absolute center within epsilon,
			/// and the absolute contacts in index order. Null and empty contact lists count as
			/// equal, and bound positions are ignored.
			/// </summary>
			public static bool IsEqualsForScreenshot(ref SMarker.RClashItem c0, ref SMarker.RClashItem c1) {
				if (c0.GUID != c1.GUID) return false;

				if (c0.state != c1.state) return false;
				if (!Vector3d.IsEquals(c0.center.Abs, c1.center.Abs, epsilon)) return false;
				if(c0.Contacts?.Count > 0) {
					if(c1.Contacts?.Count > 0) {
						int c0count = c0.Contacts.Count;
						if (c0count != c1.Contacts.Count) return false;
						for (int i = 0; i < c0count; i++) {
							if(!Vector3d.IsEquals(c0.Contacts[i].Abs, c1.Contacts[i].Abs, epsilon)) return false;
						}
						return true;
					} else {
						return false;
					}
				} else if(c1.Contacts?.Count > 0) {
					return false;
				}
				return true;
			}
			/// <summary>
			/// Adds the descriptive fields on top of the screenshot check. Scene bindings,
			/// first-object ids, geometry ids and sources may appear in either A/B order, while
			/// location strings and grids must match exactly.
			/// </summary>
			public static bool IsEquals(ref SMarker.RClashItem c0, ref SMarker.RClashItem c1) {
				if (!IsEqualsForScreenshot(ref c0, ref c1)) return false;

				if (!string.Equals(c0.Name, c1.Name)) return false;
				if (c0.Number != c1.Number) return false;
				if (c0.FoundAt.Ticks != c1.FoundAt.Ticks) return false;

				if (!string.Equals(c0.ApprovedBy, c1.ApprovedBy)) return false;
				if (c0.ApprovedAt.Ticks != c1.ApprovedAt.Ticks) return false;

				if (c0.sceneBindUniqueIdA != c1.sceneBindUniqueIdA && c0.sceneBindUniqueIdA != c1.sceneBindUniqueIdB) return false;
				if (c0.sceneBindUniqueIdB != c1.sceneBindUniqueIdA && c0.sceneBindUniqueIdB != c1.sceneBindUniqueIdB) return false;
				if (c0.firstObjectA_evvirel_id != c1.firstObjectA_evvirel_id && c0.firstObjectA_evvirel_id != c1.firstObjectB_evvirel_id) return false;
				if (c0.firstObjectB_evvirel_id != c1.firstObjectA_evvirel_id && c0.firstObjectB_evvirel_id != c1.firstObjectB_evvirel_id) return false;
				if (c0.geometryA_evvirel_id != c1.geometryA_evvirel_id && c0.geometryA_evvirel_id != c1.geometryB_evvirel_id) return false;
				if (c0.geometryB_evvirel_id != c1.geometryA_evvirel_id && c0.geometryB_evvirel_id != c1.geometryB_evvirel_id) return false;
				if (!string.Equals(c0.Level, c1.Level)) return false;
				if (!string.Equals(c0.Room, c1.Room)) return false;
				if (!string.Equals(c0.Zone, c1.Zone)) return false;
				if (!string.Equals(c0.Area, c1.Area)) return false;
				if (!string.Equals(c0.Space, c1.Space)) return false;
				if (!SGrid.IsEquals(c0.ClosestGrid, c1.ClosestGrid)) return false;
				if (!SGridPair.IsEquals(c0.GridIntersectionsInProximity, c1.GridIntersectionsInProximity)) return false;
				if (!string.Equals(c0.SrcA, c1.SrcA) && !string.Equals(c0.SrcA, c1.SrcB)) return false;
				if (!string.Equals(c0.SrcB, c1.SrcA) && !string.Equals(c0.SrcB, c1.SrcB)) return false;
				
				return true;
			}
			/// <summary>
			/// Two nulls are equal, and one null is unequal. Otherwise it compares the wrapped
			/// values by reference.
			/// </summary>
			public static bool IsEquals(RClashItem c0, RClashItem c1) {
				if(c0 == null && c1 == null) return true;
				if (c0 == null || c1 == null) return false;
				return IsEquals(ref c0.internal_body, ref c1.internal_body);
			}

			public RClashItem(SMarker.RClashItem s) {
				this.s = s;
			}
			/// <summary>
			/// Hands back the wrapped serialized value itself, with nothing rebuilt.
			/// </summary>
			public SMarker.RClashItem create() {
				return s;
			}
		}
		/// <summary>
		/// One object of a clash side: the scene binding of its model and the object as a selection storage item.
		/// </summary>
		public class ClashObject {
			public long bind_uid { get; set; }
			public SearchProto.SelectionStorageItemsLIILS VIMSLIS { get; set; }
		}

		/// <summary>
		/// The objects of one side of a clash list.
		/// </summary>
		public class ClashObjects {
			public List<ClashObject> Items { get; set; }
		}

		/// <summary>
		/// Wraps a serialized clash list and keeps an RClashItem for each serialized item.
		/// </summary>
		public class RClash {
			SMarker.RClash s;
			/// <summary>
			/// Selection of the clashes' objects: IsNot takes them out of the selection; the distances are the
			/// test's (not stored with the clashes).
			/// </summary>
			public bool IsNot { get; set; }
			public float MinDistance { get; set; }
			public float MaxDistance { get; set; }
			/// <summary>The A objects of the items (Group1) and the B objects (Group2); null without items.</summary>
			public ClashObjects Group1 => Items == null ? null : new ClashObjects { Items = Items.ConvertAll(i => i.GetObject(true)) };
			public ClashObjects Group2 => Items == null ? null : new ClashObjects { Items = Items.ConvertAll(i => i.GetObject(false)) };

			/// <summary>
			/// Bit 0 (value 1) of state gives IsManul, and bit 1 (value 2) gives IsSingleClash.
			/// </summary>
			public bool IsManul { get { return (s.state & 1) != 0; } }
			public bool IsSingleClash { get { return (s.state & 2) != 0; } }
			public Guid GUID { get { return s.GUID; } }
			public string Name { get { return s.Name; } }
			public long Number { get { return s.Number; } }
			public string TestName { get { return s.test; } }
			public Guid TestGUID { get { return s.testGUID; } }
			public int ColorSelectionA { get { return s.ColorSelectionA; } }
			public int ColorSelectionB { get { return s.ColorSelectionB; } }
			public int ColorResolvedIgnored { get { return s.ColorResolvedIgnored; } }

			public List<RClashItem> Items { get; private set; }

			/// <summary>
			/// Clears the per-item entity slots so they can be filled again. It does nothing when
			/// there are no items.
			/// </summary>
			public void ResetEntitiesCache() {
				if(Items != null) {
					foreach (var item in Items) {
						item.slots.Reset();
					}
				}
			}

			/// <summary>
			/// Averages every item center and every contact point with equal weight. Each point is
			/// already converted by the item, so viewer space is used when a project is given. For
			/// example, a center at (0,0,0) with contacts at (2,0,0) and (4,0,0) gives (2,0,0).
			/// </summary>
			public Vector3d GetCenter(ralveto.Project project) {
				Vector3d center = default;
				int countPoint = 0;
				if (Items?.Count > 0) {
					foreach (var item in Items) {
						center += item.GetCenter(project);
						++countPoint;

						var contacts = item.GetContacts(project);
						if(contacts?.Count > 0) {
							foreach (var item2 in contacts) {
								center += item2;
								++countPoint;
							}
						}
					}
				}
				// With no points at all, it skips the division and returns the default value.
				if (countPoint > 0) center /= countPoint;
				return center;
			}

			/// <summary>
			/// Compares only what affects a screenshot: GUID, the three colors, and the items in
			/// index order through RClashItem.IsEqualsForScreenshot. Names, numbers and the test
			/// are ignored. Null and empty item lists count as equal.
			/// </summary>
			public static bool IsEqualsForScreenshot(RClash c0, RClash c1) {
				if (c0 == null && c1 == null) return true;
				if (c0 == null || c1 == null) return false;

				if (c0.GUID != c1.GUID) return false;
				if (c0.ColorSelectionA != c1.ColorSelectionA) return false;
				if (c0.ColorSelectionB != c1.ColorSelectionB) return false;
				if (c0.ColorResolvedIgnored != c1.ColorResolvedIgnored) return false;

				// The items are read from the serialized list s.items, not from the wrapped Items.
				if (c0.s.items == null || c0.s.items.Count == 0) {
					return c1.s.items == null || c1.s.items.Count == 0;
				} else if (c1.s.items == null || c1.s.items.Count == 0) {
					return c0.s.items == null || c0.s.items.Count == 0;
				}
				if (c0.s.items.Count != c1.s.items.Count) return false;
				int countItem0 = c0.s.items.Count;
				for (int i = 0; i < countItem0; i++) {
					var r0 = c0.s.items[i];
					var r1 = c1.s.items[i];
					if (!RClashItem.IsEqualsForScreenshot(ref r0, ref r1)) return false;
				}
				return true;
			}
			/// <summary>
			/// Header fields, state included, must match exactly. Items are compared in index order
			/// only when checkItems is true, and null and empty lists count as equal.
			/// </summary>
			public static bool IsEquals(SMarker.RClash c0, SMarker.RClash c1, bool checkItems = true) {
				if (c0.state != c1.state) return false;
				if (c0.GUID != c1.GUID) return false;
				if (!string.Equals(c0.Name, c1.Name)) return false;
				if (c0.Number != c1.Number) return false;
				if (!string.Equals(c0.test, c1.test)) return false;
				if (c0.testGUID != c1.testGUID) return false;
				if (c0.ColorSelectionA != c1.ColorSelectionA) return false;
				if (c0.ColorSelectionB != c1.ColorSelectionB) return false;
				if (c0.ColorResolvedIgnored != c1.ColorResolvedIgnored) return false;

				if (checkItems) {
					if (c0.items == null || c0.items.Count == 0) {
						return c1.items == null || c1.items.Count == 0;
					} else if (c1.items == null || c1.items.Count == 0) {
						return c0.items == null || c0.items.Count == 0;
					}
					if (c0.items.Count != c1.items.Count) return false;
					int countItem0 = c0.items.Count;
					for (int i = 0; i < countItem0; i++) {
						var r0 = c0.items[i];
						var r1 = c1.items[i];
						if (!RClashItem.IsEquals(ref r0, ref r1)) return false;
					}
				}
				return true;
			}
			/// <summary>
			/// Checks the headers through the serialized overload with checkItems false, then
			/// compares both s.items lists in index order using the full item comparison.
			/// </summary>
			public static bool IsEquals(RClash c0, RClash c1) {
				if (c0 == null && c1 == null) return true;
				if (c0 == null || c1 == null) return false;
				if (!IsEquals(c0.s, c1.s, false)) return false;
				if (c0.s.items == null || c0.s.items.Count == 0) {
					return c1.s.items == null || c1.s.items.Count == 0;
				} else if (c1.s.items == null || c1.s.items.Count == 0) {
					return c0.s.items == null || c0.s.items.Count == 0;
				}
				if (c0.s.items.Count != c1.s.items.Count) return false;
				int countItem0 = c0.s.items.Count;
				for (int i = 0; i < countItem0; i++) {
					var r0 = c0.s.items[i];
					var r1 = c1.s.items[i];
					if (!RClashItem.IsEquals(ref r0, ref r1)) return false;
				}
				return true;
			}
			/// <summary>
			/// Works like the overload above, but takes the second clash in serialized form.
			/// </summary>
			public static bool IsEquals(RClash c0, SMarker.RClash c1) {
				if (c0 == null && c1 == null) return true;
				if (c0 == null || c1 == null) return false;
				if (!IsEquals(c0.s, c1, false)) return false;
				if (c0.s.items == null || c0.s.items.Count == 0) {
					return c1.items == null || c1.items.Count == 0;
				} else if (c1.items == null || c1.items.Count == 0) {
					return c0.s.items == null || c0.s.items.Count == 0;
				}
				if (c0.s.items.Count != c1.items.Count) return false;
				int countItem0 = c0.s.items.Count;
				for (int i = 0; i < countItem0; i++) {
					var r0 = c0.s.items[i];
					var r1 = c1.items[i];
					if (!RClashItem.IsEquals(ref r0, ref r1)) return false;
				}
				return true;
			}

			/// <summary>
			/// Keeps the serialized value and builds an RClashItem for each item. Null items leave
			/// Items null.
			/// </summary>
			public RClash(SMarker.RClash _s) {
				s = _s;
				if (s.items != null) {
					Items = new List<RClashItem>(s.items.Count);
					foreach (var item in s.items) Items.Add(new RClashItem(item));
				}
			}
			public static RClash New(SMarker.RClash s) {
				if (s == null) return null;
				return new RClash(s);
			}
			/// <summary>
			/// Rebuilds the serialized item list from Items, so it reflects the current item
			/// wrappers. When Items is null, the held items list is left as is.
			/// </summary>
			public SMarker.RClash create() {
				var _s = s;
				if (Items != null) {
					_s.items = new List<SMarker.RClashItem>(Items.Count);
					foreach (var item in Items) _s.items.Add(item.create());
				}
				return _s;
			}
		}

		/// <summary>
		/// A rectangle markup given by center, size and rotation. create() copies the vectors into
		/// new serialized values.
		/// </summary>
		public class MarkupRect {
			public Vector2 center { get; private set; }
			public Vector2 size { get; private set; }
			public float rotation { get; private set; }

			public MarkupRect(SMarker.MarkupRect s) {
				center = new Vector2(s.center);
				size = new Vector2(s.size);
				rotation = s.rotation;
			}
			public MarkupRect(Vector2 center, Vector2 size, float rotation) {
				this.center = center;
				this.size = size;
				this.rotation = rotation;
			}
			public SMarker.MarkupRect create() {
				var s = new SMarker.MarkupRect {
					center = new() { x = center.x, y = center.y },
					size = new() { x = size.x, y = size.y },
					rotation = rotation
				};
				return s;
			}
		}

		/// <summary>
		/// An arrow markup from start to end with a size. startType and endType are stored as plain
		/// integers and copied unchanged.
		/// </summary>
		public class MarkupArrow {
			public Vector2 start { get; private set; }
			public Vector2 end { get; private set; }
			public float size { get; private set; }
			public int startType { get; private set; }
			public int endType { get; private set; }

			public MarkupArrow(SMarker.MarkupArrow s) {
				start = new Vector2(s.start);
				end = new Vector2(s.end);
				size = s.size;
				startType = s.startType;
				endType = s.endType;
			}
			public MarkupArrow(Vector2 start, Vector2 end, float size, int startType, int endType) {
				this.start = start;
				this.end = end;
				this.size = size;
				this.startType = startType;
				this.endType = endType;
			}
			public SMarker.MarkupArrow create() {
				var s = new SMarker.MarkupArrow {
					start = new() { x = start.x, y = start.y },
					end = new() { x = end.x, y = end.y },
					size = size,
					startType = startType,
					endType = endType
				};
				return s;
			}
		}
		/// <summary>
		/// The stroke of a markup: color, thickness and an integer type, all copied as is.
		/// </summary>
		public class MarkupStroke {
			public int color { get; private set; }
			public float thickness { get; private set; }
			public int type { get; private set; }

			public MarkupStroke(SMarker.MarkupStroke s) {
				color = s.color;
				thickness = s.thickness;
				type = s.type;
			}
			public MarkupStroke(int color, float thickness, int type) {
				this.color = color;
				this.thickness = thickness;
				this.type = type;
			}
			public SMarker.MarkupStroke create() {
				var s = new SMarker.MarkupStroke {
					color = color,
					thickness = thickness,
					type = type
				};
				return s;
			}
		}
		/// <summary>
		/// The fill of a markup: color and opacity, copied as is.
		/// </summary>
		public class MarkupFill {
			public int color { get; private set; }
			public float opacity { get; private set; }

			public MarkupFill(SMarker.MarkupFill s) {
				color = s.color;
				opacity = s.opacity;
			}
			public MarkupFill(int color, float opacity) {
				this.color = color;
				this.opacity = opacity;
			}
			public SMarker.MarkupFill create() {
				var s = new SMarker.MarkupFill {
					color = color,
					opacity = opacity
				};
				return s;
			}
		}
		/// <summary>
		/// A text markup. Its alignment is converted between MarkupAlignment and
		/// SMarker.MarkupAlignment by integer value, so the two enums must keep the same numbering.
		/// </summary>
		public class MarkupText {
			public string text { get; private set; }
			public int color { get; private set; }
			public float size { get; private set; }
			public MarkupAlignment alignment { get; private set; }

			public MarkupText(SMarker.MarkupText s) {
				text = s.text;
				color = s.color;
				size = s.size;
				alignment = (MarkupAlignment)s.alignment;
			}
			public MarkupText(string text, int color, float size, MarkupAlignment alignment) {
				this.text = text;
				this.color = color;
				this.size = size;
				this.alignment = alignment;
			}
			public SMarker.MarkupText create() {
				var s = new SMarker.MarkupText {
					text = text,
					color = color,
					size = size,
					alignment = (SMarker.MarkupAlignment)alignment
				};
				return s;
			}
		}
		public partial class Markup {
			/// <summary>
			/// These properties of Markup have private setters, so they can only be assigned within
			/// the Markup class.
			/// </summary>
			public MarkupType type { get; private set; }
			public MarkupRect rect { get; private set; }
			public MarkupFill fill { get; private set; }
			public MarkupStroke stroke { get; private set; }
		}
	}
}
