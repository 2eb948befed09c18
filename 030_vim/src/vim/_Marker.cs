/*
 * Nested in the partial Marker class, this code defines the enums a marker uses and small classes
 * that mirror SMarker types. The enums cover operations with their alias names, 64-bit
 * change-field flags, status, priority, discipline bits, markup kinds and roles. Most classes
 * build themselves from an SMarker object and rebuild a new one through create(); their static
 * IsEquals overloads first turn both sides into the SMarker form, or wrap them, and then compare.
 * CDELinks adds Diff, which splits two link lists into removed and appended items, and IsEnable,
 * which checks that split against remove and append permissions. PropsAcum gathers distinct
 * non-empty names into a set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ralveto;

namespace vim {

    public partial class Marker {
	/// <summary>
	/// Members from CreateMarker to EditIssuePositionProperties take consecutive values from 0, so
	/// SIZE equals the number of members declared before it. Inserting a member in the middle
	/// shifts every later value, and with it every alias bound to a later member. The aliases
	/// follow SIZE and each names an existing member, so they add no new value and leave SIZE
	/// unchanged.
	/// </summary>
	public enum OP {
	    CreateMarker = 0,
	    CreateTag,
	    CreateComment,
	    DeleteMarker,
	    EditReporter,
	    EditTitle,
	    EditStatus,
	    EditAssigned,
	    EditWatchers,
	    EditIAmWathcher,
	    EditVisibility,
	    EditTags,
	    EditDeadline,
	    EditMarkup,
	    CloseIssue,
	    Edit3d,
	    Append3d,
	    Edit2d,
	    Append2d,
	    EditVideotracks,
	    EditViewpoints,
	    ViewPublicIssue,
	    ManageProjectRights,
	    RevertProjectToOlderRevision,
	    ChangeProjectOwner,
	    CreateProject,
	    DeleteProject,
	    InviteNewLicenseMember,
	    ChangeGuest,
	    ChangeCollaborator,
	    ChangeContentCreator,
	    ChangeAdministrate,
	    ChangeSuperAdministrate,
	    ChangeMetadata,
	    ControlSyncVimed,
	    ArchiveProject,
	    ManageIssueTagsAcrossProject,
	    ChangeCamera,
	    ChangeSelection,
	    ChangeSectioncuts,
	    ChangeClash,
	    ChangeVisibilitySelection,
	    ChangePhaseSelection,
	    ChangeColorSelection,
	    ChangeSheet,
	    EditPriority,
	    ManageIssueFilterSet,

	    ExportSheetsToPdf,
            ExportProjectToExe,
            ChangeInternalProperties,

	    ChangeStampColor,
	    ChangeStampAbbr,
            ChangeStampScale,

	    ManageIssuePreset,
	    AttachProjectToProcore,
	    AttachIssueToProcore,
	    DetachIssueFromProcore,
	    DetachProjectFromProcore,
	    ChangePin,

	    ChangeProjectConnectionToProcore,
	    AttachProjectToBox,
	    DetachProjectFromBox,
	    ChangeConnectedShortcutsToExternalService,
	    AppendCDELink,
	    DeleteCDELink,
	    AttachProjectToForge,
	    DetachProjectFromForge,

	    ManageSearchSets,
	    ManageFavoriteAttribs,
	    ManageObjectProperties,
	    AssignObjectProperties,
	    ManageAppearanceTemplates,

	    AllowClashSync,
	    ExportProjectToIfc,
	    ClashTestAdmin,
	    CreateClashTest,
	    ViewPublicClashTest,

	    EditIssuePositionProperties,
	    SIZE,

	    // the viewer's clash-test and setup names of the operations above (aliases, no values of their own)
	    ClashTests = ClashTestAdmin, ClashAdmin = ClashTestAdmin, CLASHADMIN = ClashTestAdmin, CLASH_ADMIN_RIGHTS = ClashTestAdmin, ClashTestsEditror = ClashTestAdmin,
	    CreateAndEditClashTests = CreateClashTest, ClashCreateTest = CreateClashTest,
	    ViewPublicClashTests = ViewPublicClashTest,
	    searchSetGetPut = ManageSearchSets,
	    AdHocCreateTags = CreateTag,
	    // the viewer's names of another API generation for the operations above (aliases, no values of their own)
	    EDIT3D = Edit3d, RP_Edit3DScene = Edit3d,
	    EDIT_STATUS = EditStatus,
	    text = EditMarkup,
	    PROCORE_ATTACH = AttachIssueToProcore, PROCORE_DETACH = DetachIssueFromProcore,
	    AttachProjectToProcoreRFI = AttachProjectToProcore, DetachProjectFromProcoreRFI = DetachProjectFromProcore,
	    ManageBoxIntegration = AttachProjectToBox,
	    UpdateViewpoint = EditViewpoints, VIEWPOINT_EDIT_TOOLBAR = EditViewpoints, VIEWPOINT_SETHOME = EditViewpoints,
	    RECORD_VIDEO_TRACK = EditVideotracks, delete_video_track = EditVideotracks,
	    SET_ROLE = ManageProjectRights, PERMISSIONS_VIEW = ManageProjectRights, PERMISSIONS_ASSIGNMENT_EDIT = ManageProjectRights, modify = ManageProjectRights,
	    OP_PROJECT_CHANGE = ChangeProjectOwner,
	    FILE_USER_CONTROLS_SAVE = RevertProjectToOlderRevision,
	    ManageStamps = ManageIssuePreset,
	    MARKER_TOGGLE_VISIBILITY_MODELS = ChangeVisibilitySelection,
	    // project settings and metadata with no operation of their own
	    GRIDS_AND_LEVELS = ChangeMetadata, _16_ENTITY_ELEMENT_VIEW = ChangeMetadata, ZONE_LIST = ChangeMetadata, LEVELS_CUSTOM = ChangeMetadata,
	    OpenCustomGridsDialog = ChangeMetadata, VISUAL_TAB = ChangeMetadata, SORTING_2D = ChangeMetadata, manageProjectDBSettings = ChangeMetadata,
	    EDIT_SETTINGS = ChangeMetadata, EDIT_TRANSFORM = ChangeMetadata,
	}

	/// <summary>
	/// Each member is a distinct power of two so several can be combined in one value; for example
	/// Title | Status gives 8 + 16 = 24. The ulong base is needed because SelectionNames, RClash
	/// and Prop lie above the 32-bit range.
	/// </summary>
	[System.Flags]
	public enum Field : ulong {
	    None = 0,
	    Header = 1,
	    Reporter = 2,
	    Lines = 4,
	    Title = 8,
	    Status = 16,
	    Assigned = 32,
	    Watchers = 64,
	    Visibility = 128,
	    Tags = 256,
	    Deadline = 512,
	    Markups = 1024,
	    Camera = 2048,
	    Snapshot = 4096,
	    Selections = 8192,
	    Sectioncuts = 16384,
	    Sheet = 32768,
	    Clash = 65536,
	    VisSelect = 131072,
	    ColorSelect = 262144,
	    PhaseSelect = 524288,
	    Priority = 1048576,
	    Bind3d = 2097152,
	    
	    InternalProperties = 4194304,

	    StampColor = 8388608,
	    StampAbbr = 16777216,
	    StampScale = 33554432,
	    Procore = 67108864,
	    Pin = 134217728,
	    CDELinks = 268435456,
	    CompareSheet = 536870912,
	    VisualOperations = 1073741824,
	    SelectionNames = 4294967296,
	    RClash = 8589934592,
	    Prop = 17179869184,
	}

	public enum VisibilityEnum {
	    All,
	    Watchers
	}

	public enum StatusEnum {
	    Open = 0,
	    InProgress,
	    Solved,
	    Closed
	}

	public enum PriorityEnum {
	    None = 0,
	    Trivial,
	    Minor,
	    Major,
	    Critical,
	    Blocker,
	}

	/// <summary>
	/// Values are single bits meant to be combined in an int. PropsAcum.add(int) tests each bit in
	/// turn, so 0x05 yields the names Architecture and Mechanical.
	/// </summary>
	public enum DisciplineEnum {
	    None         = 0x00,
	    Architecture = 0x01,
	    Structure    = 0x02,
	    Mechanical   = 0x04,
	    Electrical   = 0x08,
	    Pipes        = 0x10,
	}

	public enum ClashProp {
	    Test = 0,
	    SourceFile,
	    Category,
	    Discipline,
	    Level,
	    GridLine1,
	    GridLine2,
	    SIZE
	}

	/// <summary>
	/// Repeats ClashProp's first seven members with the same values and adds Room, Zone, Area and
	/// Space, so ClashProp.SIZE is 7 while PropEnum.SIZE is 11.
	/// </summary>
	public enum PropEnum {
	    Test = 0,
	    SourceFile,
	    Category,
	    Discipline,
	    Level,
	    GridLine1,
	    GridLine2,
	    Room, Zone, Area, Space,
	    SIZE
	}

	public enum MarkupAlignment {
	    Left = 0,
	    Center,
	    Right
	}

	public enum MarkupType {
	    None = 0,
	    Arrow,
	    Rect,
	    Ellipse,
	    Text,
	    Callout,
	    Polyline,
	    Pen,
	    OpenPolyline,
	}

	/// <summary>
	/// Roles are bits, so one value can hold several; for example Author | User is 5.
	/// </summary>
	[System.Flags]
	public enum PermissionRole {
	    Author = 0x1,
	    Assigned = 0x2,
	    User = 0x4,
	}

	public partial class Markup {
	    public MarkupText text_data { get; private set; }
	    public MarkupArrow arrow { get; private set; }
	    public List<Vector2> points { get; private set; }
	    public bool calloutBorder { get; private set; }

	    /// <summary>
	    /// Copies each sub-object from the serialized markup only when it is present, so absent
	    /// parts stay null here too. The type is cast by number, so MarkupType and
	    /// SMarker.MarkupType must list their kinds in the same order.
	    /// </summary>
	    public Markup(SMarker.Markup s) {
		type = (MarkupType) s.type;
		if(s.rect != null)
		    rect = new MarkupRect(s.rect);
		if(s.fill != null)
		    fill = new MarkupFill(s.fill);
		if(s.stroke != null)
		    stroke = new MarkupStroke(s.stroke);
		if(s.text_data != null)
		    text_data = new MarkupText(s.text_data);
		if(s.arrow != null)
		    arrow = new MarkupArrow(s.arrow);
		// A null point list stays null while an empty one becomes an empty list; each point is
		// converted into a new Vector2.
		if(s.points != null) {
		    int n = s.points.Count;
		    this.points = new List<Vector2>(n);
		    for(int i = 0; i < n; i++) {
			this.points.Add(new Vector2(s.points[i]));
		    }
		}        
		calloutBorder = s.calloutBorder;
	    }

            /// <summary>
            /// Stores the given objects as they are, so the points list held here is the caller's
            /// own list, not a copy.
            /// </summary>
            public Markup(MarkupType type, MarkupRect rect, MarkupFill fill, MarkupStroke stroke, MarkupText text_data, MarkupArrow arrow, List<Vector2> points, bool calloutBorder = false) {
		this.type = type;
		this.rect = rect;
		this.fill = fill;
		this.stroke = stroke;
		this.text_data = text_data;
		this.arrow = arrow;
		this.points = points;
		this.calloutBorder = calloutBorder;
            }

	    /// <summary>
	    /// Builds a new serialized markup, converting each present sub-object through its own
	    /// create() and copying the points into a fresh list of SMarker.Vector2. Null parts and a
	    /// null point list stay null on the serialized side.
	    /// </summary>
	    public SMarker.Markup create() {
		SMarker.Markup mmm = new SMarker.Markup() {
		    type = (SMarker.MarkupType) type,
		    rect = this.rect != null ? this.rect.create() : null,
		    fill = this.fill != null ? this.fill.create() : null,
		    stroke = this.stroke != null ? this.stroke.create() : null,
		    text_data = this.text_data != null ? this.text_data.create() : null,
		    arrow = this.arrow != null ? this.arrow.create() : null,
		};
		if(points != null) {
		    int n = points.Count;
		    mmm.points = new List<SMarker.Vector2>(n);
		    for(int i = 0; i < n; i++) {
			mmm.points.Add(new SMarker.Vector2() {
			    x = points[i].x,
			    y = points[i].y,
			});
		    }
		}
		mmm.calloutBorder = calloutBorder;
		return mmm;
	    }
	}

	/// <summary>
	/// Keeps its own clone of the group on the way in and hands out another clone from create(), so
	/// later changes to either side's group do not reach the other.
	/// </summary>
	public class VisSelect {
	    public VisGroup group { get; private set; }
	    public SViewPoint.ViewDiscipline discipline { get; private set; }
	    public int sceneVisibility { get; private set; }

	    public VisSelect(int sceneVisibility, VisGroup group, SViewPoint.ViewDiscipline discipline) {
		this.sceneVisibility = sceneVisibility;
		if(group != null)
		    this.group = group.clone();
		this.discipline = discipline;
	    }

	    public VisSelect(SMarker.VisSelect sselect) {
		this.sceneVisibility = sselect.sceneVisibility;
		if(sselect.group != null)
		    this.group = sselect.group.clone();
		this.discipline = (SViewPoint.ViewDiscipline) sselect.discipline;
	    }

	    public SMarker.VisSelect create() {
		SMarker.VisSelect sls = new SMarker.VisSelect();
		sls.sceneVisibility = this.sceneVisibility;
		
		if(this.group != null)
		    sls.group = this.group.clone();
		 
		sls.discipline = (int) this.discipline;
		return sls;
	    }

	    /// <summary>
	    /// Both sides are converted to SMarker.VisSelect, with a null side passed on as null. The
	    /// comparison, null cases included, is left to SMarker.VisSelect.IsEquals.
	    /// </summary>
	    public static bool IsEquals(VisSelect p0, VisSelect p1) {
		SMarker.VisSelect d0 = null;
		SMarker.VisSelect d1 = null;
		if(p0 != null)
		    d0 = p0.create();
		if(p1 != null)
		    d1 = p1.create();
		return SMarker.VisSelect.IsEquals(d0, d1);
	    }

	    public static bool IsEquals(VisSelect p0, SMarker.VisSelect p1) {
		SMarker.VisSelect d0 = null;
		if(p0 != null)
		    d0 = p0.create();
		return SMarker.VisSelect.IsEquals(d0, p1);
	    }

	}

	/// <summary>
	/// Handles its group with the same clone-in, clone-out rule as VisSelect and holds no other
	/// state.
	/// </summary>
	public class ColorSelect {
	    public ColorGroup group { get; private set; }
	    public ColorSelect(ColorGroup group) {
		if(group != null)
		    this.group = group.clone();
	    }

	    public ColorSelect(SMarker.ColorSelect sselect) {
		if(sselect.group != null)
		    this.group = sselect.group.clone();
	    }

	    public SMarker.ColorSelect create() {
		SMarker.ColorSelect sls = new SMarker.ColorSelect();

		if(this.group != null)
		    sls.group = this.group.clone();

		return sls;
	    }

	    public static bool IsEquals(ColorSelect p0, ColorSelect p1) {
		SMarker.ColorSelect d0 = null;
		SMarker.ColorSelect d1 = null;
		if(p0 != null)
		    d0 = p0.create();
		if(p1 != null)
		    d1 = p1.create();
		return SMarker.ColorSelect.IsEquals(d0, d1);
	    }

	    public static bool IsEquals(ColorSelect p0, SMarker.ColorSelect p1) {
		SMarker.ColorSelect d0 = null;
		if(p0 != null)
		    d0 = p0.create();
		return SMarker.ColorSelect.IsEquals(d0, p1);
	    }

	}

	/// <summary>
	/// Holds only an int, a string and an int, so it copies them directly without cloning. Its
	/// IsEquals overloads convert to SMarker.PhaseSelect and let that type decide, nulls included.
	/// </summary>
	public class PhaseSelect {
	    public int sceneState { get; private set; }
	    public string activeName { get; private set; }
	    public int filter { get; private set; }

	    public PhaseSelect(int sceneState, string activeName, int filter) {
		this.sceneState = sceneState;
		this.activeName = activeName;
		this.filter = filter;
	    }

	    public PhaseSelect(SMarker.PhaseSelect sselect) {
		this.sceneState = sselect.sceneState;
		this.activeName = sselect.activeName;
		this.filter = sselect.filter;
	    }

	    public SMarker.PhaseSelect create() {
		SMarker.PhaseSelect sls = new SMarker.PhaseSelect();
		sls.sceneState = this.sceneState;
		sls.activeName = this.activeName;
		sls.filter = this.filter;
		return sls;
	    }

	    public static bool IsEquals(PhaseSelect p0, PhaseSelect p1) {
		SMarker.PhaseSelect d0 = null;
		SMarker.PhaseSelect d1 = null;
		if(p0 != null)
		    d0 = p0.create();
		if(p1 != null)
		    d1 = p1.create();
		return SMarker.PhaseSelect.IsEquals(d0, d1);
	    }

	    public static bool IsEquals(PhaseSelect p0, SMarker.PhaseSelect p1) {
		SMarker.PhaseSelect d0 = null;
		if(p0 != null)
		    d0 = p0.create();
		return SMarker.PhaseSelect.IsEquals(d0, p1);
	    }
	}

	/// <summary>
	/// Copies the nine fields of a serialized Procore record one to one, in both directions.
	/// </summary>
	public class Procore {
	    public string id { get; private set; }
	    public string link { get; private set; }
	    public string status { get; private set; }
	    public string RFILink { get; private set; }
	    public string type { get; private set; }
	    public string RFINumber { get; private set; }
	    public bool RFIDraft { get; private set; }
	    public string RFISubject { get; private set; }
	    public string officialReply { get; private set; }

	    public Procore(SMarker.Procore procore) {
		id = procore.id;
		link = procore.link;
		status = procore.status;
		RFILink = procore.RFILink;
		type = procore.type;
		RFINumber = procore.RFINumber;
		RFIDraft = procore.RFIDraft;
		RFISubject = procore.RFISubject;
		officialReply = procore.officialReply;
	    }

	    public SMarker.Procore create() {
		SMarker.Procore mProcore = new SMarker.Procore();
		mProcore.id = id;
		mProcore.link = link;
		mProcore.status = status;
		mProcore.RFILink = RFILink;
		mProcore.type = type;
		mProcore.RFINumber = RFINumber;
		mProcore.RFIDraft = RFIDraft;
		mProcore.RFISubject = RFISubject;
		mProcore.officialReply = officialReply;
		return mProcore;
	    }

	    /// <summary>
	    /// Two nulls are equal and one null is not. Otherwise fields are compared with the static
	    /// string.Equals, which is ordinal and treats two null strings as equal, and the first
	    /// mismatch returns false.
	    /// </summary>
	    public static bool IsEquals(Procore p0, Procore p1) {
		if(p0 == null) {
		    if(p1 == null)
			return true;
		    return false;
		}
		if(p1 == null)
		    return false;
		if(!string.Equals(p0.id, p1.id))
		    return false;
		if(!string.Equals(p0.link, p1.link))
		    return false;
		if(!string.Equals(p0.status, p1.status))
		    return false;
		if(!string.Equals(p0.RFILink, p1.RFILink))
		    return false;
		if(!string.Equals(p0.type, p1.type))
		    return false;
		if(!string.Equals(p0.RFINumber, p1.RFINumber))
		    return false;
		if(!string.Equals(p0.id, p1.id))
		    return false;
		if(!string.Equals(p0.RFISubject, p1.RFISubject))
		    return false;
		if(p0.RFIDraft != p1.RFIDraft)
		    return false;
		if(!string.Equals(p0.id, p1.id))
		    return false;
		if(!string.Equals(p0.officialReply, p1.officialReply))
		    return false;
		return true;
	    }

	    /// <summary>
	    /// Maps a null serialized value to null, which lets the SMarker overload of IsEquals reuse
	    /// the null rules above.
	    /// </summary>
	    public static Procore New(SMarker.Procore s) {
		if(s == null)
		    return null;
		return new Procore(s);
	    }

	    public static bool IsEquals(SMarker.Procore p0, SMarker.Procore p1) {
		return IsEquals(New(p0), New(p1));
	    }
	}

	public class Pin {
	    public bool Visibility { get; private set; }
	    public float Scale { get; private set; }
	    public int Index { get; private set; }

	    public Pin(SMarker.Pin spin) {
		this.Visibility = spin.visibility;
		this.Scale = spin.scale;
		this.Index = spin.index;
	    }

	    public Pin(bool Visibility, float Scale, int Index) {
		this.Visibility = Visibility;
		this.Scale = Scale;
		this.Index = Index;
	    }

	    public SMarker.Pin create() {
		SMarker.Pin spin = new SMarker.Pin();
		spin.visibility = this.Visibility;
		spin.scale = this.Scale;
		spin.index = this.Index;
		return spin;
	    }

	    /// <summary>
	    /// Comparison goes through the serialized form, so SMarker.Pin.IsEquals decides how
	    /// visibility, scale and index are matched and how nulls are treated.
	    /// </summary>
	    public static bool IsEquals(Pin p0, Pin p1) {
		SMarker.Pin d0 = null;
		SMarker.Pin d1 = null;
		if(p0 != null)
		    d0 = p0.create();
		if(p1 != null)
		    d1 = p1.create();
		return SMarker.Pin.IsEquals(d0, d1);
	    }

	    public static bool IsEquals(Pin p0, SMarker.Pin p1) {
		SMarker.Pin d0 = null;
		if(p0 != null)
		    d0 = p0.create();
		return SMarker.Pin.IsEquals(d0, p1);
	    }
	}

	/// <summary>
	/// Extends ralveto.Project.CDELink; the constructors here only fill the inherited properties.
	/// </summary>
	public class CDELink : ralveto.Project.CDELink {
	    public CDELink(SMarker.CDELink s) {
		Provider = s.provider;
		FileId = s.file_id;
		Name = s.name;
		Url = s.url;
		CompanyId = s.company_id;
		ProjectId = s.project_id;
		VersionId = s.version_id;
	    }

	    public CDELink(Marker.CDELink s) : base(s) {
	    }

	    /// <summary>
	    /// Company and project ids are filled only when the provider is ProviderProcore or
	    /// ProviderForge and the project's whole ExternalLinks chain for that provider is present;
	    /// otherwise they keep their defaults. Procore ids are numbers turned into strings, while
	    /// Forge already supplies string ids.
	    /// </summary>
	    public CDELink(ralveto.Project project, string provider, string FileId, string Name, string Url, string versionId = null) {
		Provider = provider;
		this.FileId = FileId;
		this.Name = Name;
		this.Url = Url;	
		this.VersionId = versionId;
		if(project != null && provider == ProviderProcore && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.procore != null) {
		    CompanyId = project.Params.ExternalLinks.procore.externalCompanyId.ToString();
		    ProjectId = project.Params.ExternalLinks.procore.relatedId.ToString();
		}
		if(project != null && provider == ProviderForge && project.Params != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.forge != null) {
		    CompanyId = project.Params.ExternalLinks.forge.externalCompanyIdString;
		    ProjectId = project.Params.ExternalLinks.forge.relatedIdString;
		}
	    }
	}

	/// <summary>
	/// Every constructor gives items a list, so items is not null after construction; null entries
	/// in the serialized form are skipped.
	/// </summary>
	public class CDELinks {
	    public List<CDELink> items { get; private set; }

	    public CDELinks() {
		this.items = new List<CDELink>();
	    }

	    public CDELinks(SMarker.CDELinks s) {
		this.items = new List<CDELink>();
		if(s.items != null) {
		    foreach(var x in s.items) if(x != null)
			    this.items.Add(new CDELink(x));
		}
	    }

	    /// <summary>
	    /// Writes a new list even when there are no links, and leaves out null entries.
	    /// </summary>
	    public SMarker.CDELinks create() {
		SMarker.CDELinks mCDELinks = new SMarker.CDELinks();
		mCDELinks.items = new List<SMarker.CDELink>();
		if(items != null) {
		    foreach(var x in items) if(x != null)
			    mCDELinks.items.Add(x.create());
		}
		return mCDELinks;
	    }

	    /// <summary>
	    /// After the null, null-list and count checks on the serialized sides, both are wrapped and
	    /// compared by the overload below.
	    /// </summary>
	    public static bool IsEquals(SMarker.CDELinks c0, SMarker.CDELinks c1) {
		if(c0 == null) {
		    if(c1 == null)
			return true;
		    return false;
		}
		if(c1 == null)
		    return false;
		if(c0.items == null) {
		    if(c1.items == null)
			return true;
		    return false;
		}
		if(c1.items == null)
		    return false;
		if(c0.items.Count != c1.items.Count)
		    return false;
		return IsEquals(new CDELinks(c0), new CDELinks(c1));
	    }

	    /// <summary>
	    /// Equal counts are required. Each link in c0 must then match some link in c1 through
	    /// CDELink.IsEquals, and the search for each link stops at its first match.
	    /// </summary>
	    public static bool IsEquals(CDELinks c0, CDELinks c1) {
		if(c0 == null) {
		    if(c1 == null)
			return true;
		    return false;
		}
		if(c1 == null)
		    return false;
		if(c0.items == null) {
		    if(c1.items == null)
			return true;
		    return false;
		}
		if(c1.items == null)
		    return false;
		if(c0.items.Count != c1.items.Count)
		    return false;
		foreach(var x in c0.items) {
		    bool B = false;
		    foreach(var y in c1.items) {
			B = CDELink.IsEquals(x, y);
			if(B) {
			    break;
			}
		    }
		    if(!B)
			return false;
		}
		return true;
	    }

	    /// <summary>
	    /// Returns true when anything changed. removed holds links found only in prev and appended
	    /// holds links found only in _new; when a list has nothing in it, it is null rather than
	    /// empty. When both sides are null, or one side is null and the other has no items, the
	    /// method returns false with both lists null.
	    /// </summary>
	    public static bool Diff(CDELinks prev, CDELinks _new, out List<CDELink> removed, out List<CDELink> appended) {
		removed = null;
		appended = null;
		if(prev == null) {
		    if(_new == null) {
			return false;
		    }
		    if(_new.items != null && _new.items.Count > 0) {
			appended = new System.Collections.Generic.List<CDELink>();
			foreach(var new_item in _new.items)
			    appended.Add(new_item);
			return true;
		    }
		    return false;
		}
		if(_new == null) {
		    if(prev.items != null && prev.items.Count > 0) {
			removed = new System.Collections.Generic.List<CDELink>();
			foreach(var item in prev.items)
			    removed.Add(item);
			return true;
		    }
		    return false;
		}
		// removed starts as a copy of prev's links, and each new link strikes out one matching
		// entry; whatever is left was removed. For example, prev [A, B] and new [B, C] leave
		// removed [A] and appended [C], and the method returns true. Because each match strikes
		// out only one entry, prev [A, A] and new [A] still report one A as removed.
		removed = new System.Collections.Generic.List<CDELink>();
		if(prev.items != null) {
		    foreach(var x in prev.items)
			removed.Add(x);
		}
		if(_new.items != null) {
		    foreach(var x in _new.items) if(x != null) {
			    bool B = false;
			    for(int i = 0; i < removed.Count; i++) {
				if(CDELink.IsEquals(x, removed[i])) {
				    B = true;
				    removed.RemoveAt(i);
				    break;
				}
			    }
			    if(!B) {
				if(appended == null)
				    appended = new List<CDELink>();
				appended.Add(x);
			    }
			}
		}
		if(removed.Count == 0)
		    removed = null;
		return removed != null || appended != null;
	    }

	    /// <summary>
	    /// When both kinds of change are allowed, no diff is needed. Otherwise the stored links are
	    /// diffed against the new ones, and the change is refused if it removes a link without
	    /// remove permission or adds one without append permission. For example, with removal
	    /// disallowed, going from [A] to no links returns false.
	    /// </summary>
	    public static bool IsEnable(SMarker.CDELinks sprev, CDELinks _new, bool isEnableRemove, bool isEnableAppend) {
		if(isEnableRemove && isEnableAppend)
		    return true;
		List<CDELink> removed, appended;
		CDELinks prev = null;
		if(sprev != null)
		    prev = new CDELinks(sprev);
		Diff(prev, _new, out removed, out appended);
		if(removed != null && !isEnableRemove)
		    return false;
		if(appended != null && !isEnableAppend)
		    return false;
		return true;
	    }
	}

	/// <summary>
	/// Wraps a serialized Prop without copying it. Every property reads straight from the wrapped
	/// object, so later changes to that object show here.
	/// </summary>
	public class Prop {
	    SMarker.Prop s;
	    public string Level => s.Level;
	    public string Room => s.Room;
	    public string Zone => s.Zone;
	    public string Area => s.Area;
	    public string Space => s.Space;
	    public SGrid ClosestGrid => s.ClosestGrid;
	    public List<SGridPair> GridIntersectionsInProximity => s.GridIntersectionsInProximity;
	    public SMarker.Prop internal_body => s;

	    /// <summary>
	    /// Compares the five location strings ordinally, then the closest grid and the nearby grid
	    /// intersections through their own IsEquals.
	    /// </summary>
	    public static bool IsEquals(SMarker.Prop c0, SMarker.Prop c1) {
		if(!string.Equals(c0.Level, c1.Level))
		    return false;
		if(!string.Equals(c0.Room, c1.Room))
		    return false;
		if(!string.Equals(c0.Zone, c1.Zone))
		    return false;
		if(!string.Equals(c0.Area, c1.Area))
		    return false;
		if(!string.Equals(c0.Space, c1.Space))
		    return false;
		if(!SGrid.IsEquals(c0.ClosestGrid, c1.ClosestGrid))
		    return false;
		if(!SGridPair.IsEquals(c0.GridIntersectionsInProximity, c1.GridIntersectionsInProximity))
		    return false;
		return true;
	    }
	    /// <summary>
	    /// Two null wrappers are equal and one null is not; otherwise the wrapped objects are
	    /// compared field by field.
	    /// </summary>
	    public static bool IsEquals(Prop c0, Prop c1) {
		if(c0 == null && c1 == null)
		    return true;
		if(c0 == null || c1 == null)
		    return false;
		return IsEquals(c0.internal_body, c1.internal_body);
	    }
	    public static bool IsEquals(Prop c0, SMarker.Prop c1) {
		if(c0 == null && c1 == null)
		    return true;
		if(c0 == null || c1 == null)
		    return false;
		if(!IsEquals(c0.s, c1))
		    return false;
		return true;
	    }

	    public Prop(SMarker.Prop s) {
		this.s = s;
	    }

	    /// <summary>
	    /// Returns null for null, so callers can wrap an optional value without a separate check.
	    /// </summary>
	    public static Prop New(SMarker.Prop s) {
		if(s == null)
		    return null;
		return new Prop(s);
	    }
	}

	/// <summary>
	/// Collects distinct non-empty names in set; null and empty strings are ignored.
	/// </summary>
	private class PropsAcum {
	    public void add(int d) {
		if((d & (int)DisciplineEnum.Architecture) != 0)
		    add(DisciplineEnum.Architecture.ToString());
		if((d & (int)DisciplineEnum.Structure) != 0)
		    add(DisciplineEnum.Structure.ToString());
		if((d & (int)DisciplineEnum.Mechanical) != 0)
		    add(DisciplineEnum.Mechanical.ToString());
		if((d & (int)DisciplineEnum.Electrical) != 0)
		    add(DisciplineEnum.Electrical.ToString());
		if((d & (int)DisciplineEnum.Pipes) != 0)
		    add(DisciplineEnum.Pipes.ToString());
	    }
	    public void add(string item) {
		if(string.IsNullOrEmpty(item))
		    return;
		if(!set.Contains(item))
		    set.Add(item);
	    }
	    /// <summary>
	    /// B picks which side of the grid pair is taken: ItemA when false, ItemB when true. An
	    /// empty name adds nothing.
	    /// </summary>
	    void add(SGridPair gridPair, bool B) {
		if(!B) {
		    if(!string.IsNullOrEmpty(gridPair.ItemA)) {
			if(!set.Contains(gridPair.ItemA))
			    set.Add(gridPair.ItemA);
		    }
		} else {
		    if(!string.IsNullOrEmpty(gridPair.ItemB)) {
			if(!set.Contains(gridPair.ItemB))
			    set.Add(gridPair.ItemB);
		    }
		}
	    }
	    /// <summary>
	    /// A null grid adds nothing; otherwise its grid pair is handled by the overload above.
	    /// </summary>
	    public void add(SGrid grid, bool B) {
		if(grid == null)
		    return;
		add(grid.GridPair, B);
	    }
	    /// <summary>
	    /// A null list adds nothing; each pair in the list goes through the same side choice given
	    /// by B.
	    /// </summary>
	    public void add(List<SGridPair> lst, bool B) {
		if(lst == null)
		    return;
		foreach(var item in lst)
		    add(item, B);
	    }
	    public System.Collections.Generic.HashSet<string> set = new System.Collections.Generic.HashSet<string>();
	    /// <summary>
	    /// Returns null when nothing was collected. Otherwise the list follows the HashSet's
	    /// enumeration order, which is not guaranteed to be insertion order.
	    /// </summary>
	    public List<string> result() {
		int n = set.Count;
		if(n == 0)
		    return null;
		var item = new List<string>(n);
		foreach(var x in set)
		    item.Add(x);
		return item;
	    }
	}

	/// <summary>
	/// Bundles the values for a new marker as public fields; reference fields left unset stay null.
	/// </summary>
	public struct NewArgs {
	    public System.Guid GUID;
	    public string title, reporter;
	    public Bind3d bind3d;
	    public CameraTransform camera;
	    public Snapshot snapshot;
	    public SMarker.VisualOperations visual_operations;
	    public SelectionNames selection_names;
	    public List<Plane> sectioncuts;
	    public Sheet sheet;
	    public Clash clash;
	    public RClash rclash;
	    public List<Markup> markups;
	    public Prop prop;
	}
    }
}
