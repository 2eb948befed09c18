/*
 * Provides the static sheet utilities for a sheet viewer: revision and date queries, CDE-link and
 * edit-rights checks, markup filtering, and the two-way mapping between 2D sheet positions and 3D
 * scene positions through viewports. A sheet position in [0..1] sheet space is turned into a
 * viewport rectangle by GetPortRectUV, then into viewport units by GetPortMinMax_Units, and
 * finally into world space by the matrix from GetViewportMatrix. Belongs2PortData and
 * ProjectOnViewport run the same chain backwards with the inverse matrix. Shared mutable state is
 * limited to the static sheet-pair offset list and the fixed culture used for month names.
 * Unlinking from a CDE runs TaskUnlinkFromCDE.DoAsync on a worker task: it loads bodies, builds
 * previews, converts each sheet to a local body and asks the skip callbacks how to handle
 * failures.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using ralveto;
using ralveto.db;
using vim;
using static amazon.lib.RevisionControl;
using amazon.lib;
using System.IO;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using ICSharpCode.SharpZipLib.Zip;

public static class SheetsHelper
{
    public const float MaxZoomViewInPts = 200f;

    public const float DefaultViewInPts = 600f;

    /// <summary>
    /// Besides its public use, this class reuses the 0.9 value as a threshold: for the
    /// view-direction-versus-up test when mapping a sheet point to the scene, and for the
    /// axis-snapping test when estimating a viewport from the camera.
    /// </summary>
    public const float FocusOnRectZoomFactor = 0.9f;

    public const string NONE_FILTER_FIXED_STRING = "Pending";

    /// <summary>
    /// Converts a wheel value into a vertical drag offset in WheelStrategy; for example a value of
    /// 0.1 becomes a drag of (0, -50).
    /// </summary>
    const float wheelDragKf = 500f;

    /// <summary>
    /// Returns true unless cad_creator equals either of the two listed codes.
    /// </summary>
    public static bool IsSheetEvaluatedForPreciseViewports(this SSheet ssheet)
    {
        return ssheet.cad_creator != 23 && ssheet.cad_creator != 8;
    }

    /// <summary>
    /// Scales the image width and height by 0.75; for example a 1000 x 800 image gives (750, 600).
    /// </summary>
    public static Vector2 GetExtents(this TiledImage ti)
    {
        return new Vector2((float)ti.width, (float)ti.height) * 0.75f;
    }

    /// <summary>
    /// Height divided by width; a zero width yields infinity, or NaN when the height is also zero,
    /// because this is float division.
    /// </summary>
    public static float GetAspect(this Rect rect) { return rect.size.y / rect.size.x; }

    /// <summary>
    /// Returns a fresh empty list when no project is loaded, so callers can iterate without a null
    /// check.
    /// </summary>
    public static List<Project.Sheet> GetSheets()
    {
        var proj = LoadedProject.Instance;
        if (proj != null)
            return proj.GetListSheets();

        return new List<Project.Sheet>();
    }

    /// <summary>
    /// One stored offset between two sheets. The pair is looked up in either order, and the order
    /// of UUID1 and UUID2 gives the direction in which offsetPoints applies.
    /// </summary>
    private struct Sheet2SheetOffset
    {
        public readonly string UUID1;
        public readonly string UUID2;
        public readonly Vector2 offsetPoints;

        public Sheet2SheetOffset(string UUID1, string UUID2, Vector2 offsetPoints)
        {
            this.UUID1 = UUID1;
            this.UUID2 = UUID2;
            this.offsetPoints = offsetPoints;
        }

    };

    /// <summary>
    /// Process-wide store shared by SetAlignOffsetPoints and GetAlignOffsetPoints. It is searched
    /// linearly, has no locking and is never cleared in this class.
    /// </summary>
    static private List<Sheet2SheetOffset> sheet2SheetOffsetPoints = new List<Sheet2SheetOffset>();

    #region sheetOffset

    /// <summary>
    /// Inserts or replaces the offset for an unordered pair of sheets; a null id on either side is
    /// ignored. A match in reversed order is overwritten with the new order, so the stored
    /// direction follows the latest call. For example, Set(A,B,(3,4)) followed by Set(B,A,(1,0))
    /// leaves a single entry (B,A,(1,0)), and Get(A,B) then returns (-1,0).
    /// </summary>
    public static void SetAlignOffsetPoints(string UUID1, string UUID2, Vector2 offsetPoints)
    {
        if (UUID1 == null || UUID2 == null)
            return;

        Sheet2SheetOffset newData = new Sheet2SheetOffset(UUID1, UUID2, offsetPoints);

        int idx = sheet2SheetOffsetPoints.FindIndex(s => s.UUID1 == UUID1 && s.UUID2 == UUID2);

        // Only when no entry stores the pair in the given order is the reversed order searched, so
        // each pair keeps at most one entry.
        if (idx < 0)
            idx = sheet2SheetOffsetPoints.FindIndex(s => s.UUID2 == UUID1 && s.UUID1 == UUID2);

        if (idx >= 0)
            sheet2SheetOffsetPoints[idx] = newData;
        else
            sheet2SheetOffsetPoints.Add(newData);
    }

    /// <summary>
    /// Returns the stored offset, negated when the pair was stored in the opposite order, and
    /// Vector2.zero when the pair is unknown. For example, with the entry (A,B,(5,-2)) stored,
    /// Get(B,A) returns (-5,2).
    /// </summary>
    public static Vector2 GetAlignOffsetPoints(string UUID1, string UUID2)
    {
        int coef = 1;

        int idx = sheet2SheetOffsetPoints.FindIndex(s => s.UUID1 == UUID1 && s.UUID2 == UUID2);

        if (idx < 0)
        {
            idx = sheet2SheetOffsetPoints.FindIndex(s => s.UUID2 == UUID1 && s.UUID1 == UUID2);

            if (idx >= 0)
                coef = -1;
        }

        if (idx >= 0)
            return sheet2SheetOffsetPoints[idx].offsetPoints * coef;

        return Vector2.zero;
    }

    #endregion sheetOffset

    public static Project.Sheet GetSheetDoc(this vim.Marker.Sheet sheetStruct)
    {
        return GetSheetDoc(sheetStruct.UUID, sheetStruct.Guid);
    }

    /// <summary>
    /// Because both arguments are the same id, the guid fallback in GetSheetDoc is skipped and only
    /// one lookup by UUID is made.
    /// </summary>
    public static Project.Sheet GetSheetDocByUnknownId(string id)
    {
        return GetSheetDoc(id, id);
    }

    /// <summary>
    /// Returns null when no project is loaded. The UUID is tried first, then the guid, but the guid
    /// only when it is non-empty and differs from the UUID; if both are null or empty the result is
    /// null.
    /// </summary>
    public static Project.Sheet GetSheetDoc(string UUID, string guid)
    {
        Project proj = LoadedProject.Instance;

        if (proj == null)
            return null;

        Project.Sheet resDoc = null;

        if (resDoc == null && !string.IsNullOrEmpty(UUID))
            resDoc = proj.GetSheet(UUID);

        if (resDoc == null && !string.IsNullOrEmpty(guid) && guid != UUID)
            resDoc = proj.GetSheet(guid);

        return resDoc;
    }

    /// <summary>
    /// Converts to local time, then formats with the en-US month abbreviation, so the month name
    /// does not depend on the user's locale; the fifth day of March gives "Mar 5, " followed by the
    /// year.
    /// </summary>
    public static string GetDateStringFixedCulture(DateTime date)
    {
        // ToLocalTime leaves a value of Local kind as it is and treats an Unspecified kind as UTC.
        date = date.ToLocalTime();

        string month = date.ToString("MMM", fixedCulture);
        return $"{month} {date.Day}, {date.Year}";
    }

    static CultureInfo fixedCulture = new CultureInfo("en-US");

    /// <summary>
    /// Either field may be null: dateEvvirelSync_Utc when the current revision is missing or local,
    /// and cdeData when the loader has no CDE date.
    /// </summary>
    public struct CompleteDateInfo
    {
        public DateTime? dateEvvirelSync_Utc;
        public SheetCDEDate.Date? cdeData;
    }

    /// <summary>
    /// Combines the creation time of the current synced revision with the CDE date that the loader
    /// reports for the same sheet. The two values are fetched independently.
    /// </summary>
    public static CompleteDateInfo GetCompleteDateInfo_UTC(Project.Sheet document)
    {
        var revtoSyncDate = IsLastRevisionSynced_UTC(document);
        var cdeDate = SheetCDEDate.Loader.Instance.GetCdeDate_UTC(document);

        return new CompleteDateInfo() { dateEvvirelSync_Utc = revtoSyncDate, cdeData = cdeDate };
    }

    /// <summary>
    /// Shows the None text when the sheet has no cloud body revision; otherwise it shows the latest
    /// cloud body revision time in local time.
    /// </summary>
    public static string GetLastBodySyncDateString_Local(Project.Sheet sheet)
    {
        var date = GetLastBodySynDate_UTC(sheet);

        if (!date.HasValue)
            return UserText.None;

        return Markers2.GetDateString_ToLocal(date.Value, true, true);
    }

    /// <summary>
    /// Shows the Pending text when the current revision is missing or on the viewer branch.
    /// </summary>
    public static string GetsLastRevisionDateString_Local(Project.Sheet sheet)
    {
        var date = IsLastRevisionSynced_UTC(sheet);

        if (!date.HasValue)
            return UserText.Pending;

        return Markers2.GetDateString_ToLocal(date.Value, true, true);
    }

    /// <summary>
    /// Returns the creation time of the current revision, marked as UTC, only for a cloud revision.
    /// A null sheet is logged and gives null. A null revision also gives null, because of the rev
    /// != null check, even though IsCloudRevision treats null as cloud.
    /// </summary>
    public static DateTime? IsLastRevisionSynced_UTC(Project.Sheet sheet)
    {
        if (sheet == null)
        {
            Debug.LogError("Exception: IsLastRevisionSynced");
            return null;
        }

        var rev = sheet.Revision();

        // Returns the creation time only when the current revision exists and is not local.
        if (rev != null && IsCloudRevision(rev))
            return TypeHelper.ConvertUnspecifiedUtc_To_Utc(rev.created);

        return null;
    }

    /// <summary>
    /// Sorts the body revisions in ascending order of creation time, then FindLast picks the newest
    /// one that is not on the viewer branch. For example, with times t1 &lt; t2 &lt; t3 where t3 is
    /// a viewer revision, the result is t2. A null sheet or list gives null.
    /// </summary>
    public static DateTime? GetLastBodySynDate_UTC(Project.Sheet sheet)
    {
        var list = sheet?.Revisions(DocumentContentType.body);

        if (list != null)
        {
            list.Sort((a, b) => a.created.CompareTo(b.created));

            var result = list.FindLast(IsCloudRevision);

            if (result != null )
                return TypeHelper.ConvertUnspecifiedUtc_To_Utc(result.created);
        }

        return null;
    }

    /// <summary>
    /// Returns the given sheet when its current revision already has the requested uuid; otherwise
    /// it returns the sheet produced by SelectRevision for that revision.
    /// </summary>
    public static NN<Project.Sheet> GetSheetByRevision(NN<Project.Sheet> sheetDoc, NN<ProjectRev> dbRevision)
    {
        if (sheetDoc.nn.Revision().uuid == dbRevision.nn.uuid)
            return sheetDoc;

        return NN<Project.Sheet>.TryCreate(sheetDoc.nn.SelectRevision(dbRevision.nn) as Project.Sheet).Value;
    }

    /// <summary>
    /// Makes rev the current revision while keeping the sheet's folder location. A null argument is
    /// a no-op that records no statistic.
    /// </summary>
    public static void MakeCurrent(Project.Sheet sheetDoc, ProjectRev rev)
    {
        if (rev == null || sheetDoc == null)
            return;

        Statistics.AddStat(StatActionType.REVERT_DLG_ACCEPT);

        // remember position
        var path = new List<string>(sheetDoc.path);

        // make current
        sheetDoc.RestoreRevision(rev);

        // restore position
        {
            // The final path element is taken from after the restore and the folders from before
            // it. For example, an old path [F1, F2, A] and a restored path ending in B give [F1,
            // F2, B]. Both paths must be non-empty, since Last and RemoveAt fail on an empty list.
            string name = sheetDoc.path.Last();
            sheetDoc.path.Clear();
            path.RemoveAt(path.Count - 1);
            sheetDoc.path.AddRange(path);
            sheetDoc.path.Add(name);
            sheetDoc.SaveChanges();
        }
    }

    /// <summary>
    /// Every branch type except viewer counts as cloud. A null revision also counts as cloud, so
    /// callers that must reject a missing revision test for null first, as HasLocalChanges and
    /// IsLastRevisionSynced_UTC do.
    /// </summary>
    public static bool IsCloudRevision(ProjectRev rev)
    {
        if (rev == null)
            return true;
        return rev.branch_type != ProjectBranchType.viewer;
    }

    /// <summary>
    /// Revision numbers are shown 1-based, so number 0 is displayed as "1"; a viewer-branch
    /// revision is displayed as "-".
    /// </summary>
    public static string GetRevisionNumberForView(NN<ProjectRev> revData)
    {
        if (!IsCloudRevision(revData.nn))
            return PENDING_REVISON_UI;

        return (revData.nn.number + 1).ToString();
    }

    /// <summary>
    /// A pending revision is the same viewer branch type that IsCloudRevision excludes.
    /// </summary>
    const ProjectBranchType PENDING_REVISON = ProjectBranchType.viewer;
    const string PENDING_REVISON_UI = "-";

    /// <summary>
    /// Sort comparison: a pending revision comes before any other, and the rest are in descending
    /// order of number. For example, pending, #1 and #3 sort as pending, #3, #1. Two pending
    /// revisions are also ordered by descending number.
    /// </summary>
    public static int RevisionsCompare(ProjectRev a, ProjectRev b)
    {
        if (a.branch_type == PENDING_REVISON && b.branch_type != PENDING_REVISON)
            return -1;

        if (b.branch_type == PENDING_REVISON && a.branch_type != PENDING_REVISON)
            return 1;

        return b.number.CompareTo(a.number);
    }

    /// <summary>
    /// A sheet has local changes when it has no current revision or when that revision is on the
    /// viewer branch.
    /// </summary>
    public static bool HasLocalChanges(Project.Sheet sheet)
    {
        var rev = sheet.Revision();

        return rev == null || SheetsHelper.IsCloudRevision(rev) == false;
    }

    public static bool SheetHasViewports(Project.Sheet sheetDoc)
    {
        return sheetDoc != null && sheetDoc.sheet != null && sheetDoc.sheet.viewPorts != null
            && sheetDoc.sheet.viewPorts.Count > 0;
    }

    /// <summary>
    /// Like SheetHasViewports, but a sheet that has only user-defined viewports also counts.
    /// </summary>
    public static bool SheetHasViewportsOrCustomViewports(Project.Sheet sheetDoc)
    {
        return    sheetDoc                != null
               && sheetDoc.sheet          != null
               && (  (   sheetDoc.sheet.viewPorts     != null
                      && sheetDoc.sheet.viewPorts.Count   > 0)
                   || (  sheetDoc.sheet.userViewports != null
                      && sheetDoc.sheet.userViewports.Count > 0));
    }

    /// <summary>
    /// Unlike GetSheetDoc, there is no guid fallback; the id is passed straight to GetSheet.
    /// </summary>
    public static Project.Sheet GetSheetDocByUUID(string UUID)
    {
        var proj = LoadedProject.Instance;

        if (proj == null)
            return null;

        return proj.GetSheet(UUID);
    }

    public static Page GetPage(Project.Sheet sheetDoc)
    {
        return new Page(sheetDoc.PageNumber, sheetDoc.Rotation);
    }

    /// <summary>
    /// After this call GetSheetSize returns (1,1), GetPortRectUV falls back to the full unit
    /// rectangle, and the sheet-to-scene mapping finds nothing, because each of these checks the
    /// outline first.
    /// </summary>
    public static void Nullify3dViewports(this SSheet ssheet)
    {
        ssheet.outline = null;
        ssheet.viewPorts = null;
        ssheet.titleBlocksExtents = null;
    }

    /// <summary>
    /// Linear search that returns the first viewport whose Id matches; null for a null sheet, an
    /// empty id or no viewports.
    /// </summary>
    public static SViewPort GetViewPort(this SSheet sheet, string portId)
    {
        if (sheet == null ||
            string.IsNullOrEmpty(portId))
            return null;

        if (sheet.viewPorts == null ||
            sheet.viewPorts.Count == 0)
            return null;

        for (int i = 0; i < sheet.viewPorts.Count; i++)
        {
            SViewPort port = sheet.viewPorts[i];

            if (port.Id == portId)
            {
                return port;
            }
        }

        return null;
    }

    /// <summary>
    /// Normalizes the port's sheet box against the title block bounds. For example, bounds
    /// (0,0)-(40,30) and a port box (10,6)-(30,21) give the rectangle (0.25, 0.2, 0.5, 0.5). Bounds
    /// of zero width or height make the divisions produce infinity or NaN.
    /// </summary>
    static Rect GetFixedPortRectUV(SViewPort port, BoundingBox2 titleBlocksBbox)
    {
        Vector2 actualExtents = new Vector2(
            (float)(titleBlocksBbox.maxPt.x - titleBlocksBbox.minPt.x),
            (float)(titleBlocksBbox.maxPt.y - titleBlocksBbox.minPt.y));

        return new Rect(
            (port.boxMin.x - (float)titleBlocksBbox.minPt.x) / actualExtents.x,
            (port.boxMin.y - (float)titleBlocksBbox.minPt.y) / actualExtents.y,
            (port.boxMax.x - port.boxMin.x) / actualExtents.x,
            (port.boxMax.y - port.boxMin.y) / actualExtents.y);
    }

    /// <summary>
    /// Starts from the outline-based rectangle and corrects it by the ratio of the outline aspect
    /// to the aspect of actualExtents. For example, an outline aspect of 2 against an actual aspect
    /// of 1.5 gives coef ≈ 1.333, and x and width are multiplied by it; when the outline aspect is
    /// not larger, y and height are divided by coef instead.
    /// </summary>
    [Obsolete]
    public static Rect GetFixedPortRectUV_Deprecated(SSheet sheet, SViewPort port, vim.Vector2 actualExtents)
    {
        var r = GetPortRectUVIgnoreDocExtents(sheet, port);

        var sheetExtents = GetSheetSize(sheet);

        float aspectTitleBlockActual = actualExtents.x / actualExtents.y;
        float aspectTitleBlockDocExtents = sheetExtents.x / sheetExtents.y;

        float coef = aspectTitleBlockDocExtents / aspectTitleBlockActual;

        if (aspectTitleBlockDocExtents > aspectTitleBlockActual)
        {
            r.x *= coef;
            r.width *= coef;
        }
        else
        {
            r.y /= coef;
            r.height /= coef;
        }

        return r;
    }

    /// <summary>
    /// For odd rotation values the extents are swapped: an extent of (800, 600) becomes (600, 800);
    /// even values keep the original extents.
    /// </summary>
    public static Vector2 GetRotatedExtent(this VectorDocumentPageDesc pageDesc, Project.Sheet sheetDoc)
    {
        if ((sheetDoc.Rotation & 1) == 1)
        {
            return new Vector2(pageDesc.Extents.y, pageDesc.Extents.x);
        }
        else
        {
            return pageDesc.Extents;
        }
    }

    /// <summary>
    /// Result of mapping one sheet point into one viewport: the viewport, the point in that
    /// viewport's [0..1] space, the world position and the direction to view it from.
    /// </summary>
    public class Transfrom2SceneData
    {
        public SViewPort port;
        public Vector2  portUV;
        public Vector3  scenePos;
        public Vector3  viewDir; // default view direction

        public string portId { get { return port.Id; } }

        public Transfrom2SceneData(SViewPort port, Vector2 portUV, Vector3 scenePos, Vector3 viewDir)
        {
            this.port = port;
            this.portUV = portUV;
            this.scenePos = scenePos;
            this.viewDir = viewDir;
        }
    }

    /// <summary>
    /// Collects one result for every viewport whose rectangle contains the point, so overlapping
    /// viewports each add an entry. Returns an empty list when there is no sheet or outline.
    /// </summary>
    public static List<Transfrom2SceneData> TransformSheetPosition2Scene(Project.Sheet sheetDoc, Vector2 pos)
    {
        List<Transfrom2SceneData> res = new List<Transfrom2SceneData>();
        var sheet = sheetDoc.sheet;

        if (sheet == null || sheet.outline == null)
            return res;

        foreach (var port in sheet.viewPorts)
        {
            var data = TransformSheetPosition2Scene(sheetDoc, sheet, port, pos);

            if (data != null)
                res.Add(data);
        }

        return res;
    }

    /// <summary>
    /// Stops at the first viewport in list order that contains the point. On false, data is null.
    /// </summary>
    public static bool TransformSheetPosition2Scene(Project.Sheet sheetDoc, Vector2 pos, out Transfrom2SceneData data)
    {
        data = null;
        var sheet = sheetDoc?.sheet;

        if (sheet == null || sheet.outline == null)
            return false;

        foreach (var port in sheet.viewPorts)
        {
            data = TransformSheetPosition2Scene(sheetDoc, sheet, port, pos);

            if (data != null)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null when the point lies outside this viewport's sheet rectangle. Otherwise it
    /// rescales the point into the viewport's own [0..1] space and maps it to the world.
    /// </summary>
    private static Transfrom2SceneData TransformSheetPosition2Scene(Project.Sheet sheetDoc, SSheet sheet, SViewPort port, Vector2 pos)
    {
        var portRect = SheetsHelper.GetPortRectUV(sheet, port);

        if (!portRect.Contains(pos))
            return null;

        // For example, a port rectangle (0.25, 0.2, 0.5, 0.5) and pos (0.5, 0.45) give portPos
        // (0.5, 0.5).
        var portPos = new Vector2((pos.x - portRect.x) / portRect.width, (pos.y - portRect.y) / portRect.height);
        var scenePos = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, portPos);

        var m = SheetsHelper.GetViewportMatrix(sheetDoc, port);
        Vector3 viewDir = -(Vector3)m.GetColumn(1);

        // When the viewport direction is within about 26 degrees of vertical (|cos| > 0.9), the
        // current camera forward is used instead.
        if (Mathf.Abs(Vector3.Dot(viewDir.normalized, Vector3.up)) > SheetsHelper.FocusOnRectZoomFactor)
            viewDir = UnityHelpers.CameraTransform.forward;

        return new Transfrom2SceneData(port, portPos, scenePos, viewDir);
    }

    // Vmin an Vmax in units in port coordinate system
    public static void GetPortMinMax_Units(SViewPort port, out Vector2 Vmin, out Vector2 Vmax)
    {
        // For example, a center of (2,3), a half size of (1,1) and a scale of 100 give Vmin
        // (100,200) and Vmax (300,400).
        GetPortMinMax_Raw(port, out Vmin, out Vmax);

        float scale = SheetsHelper.GetViewportScale(port);
        Vmin *= scale;
        Vmax *= scale;
    }

    // Vmin an Vmax in feet in port coordinate system
    public static void GetPortMinMax_Raw(SViewPort port, out Vector2 Vmin, out Vector2 Vmax)
    {
        // Combines the crop-box center in X and Z with the size of the port's sheet box from
        // boxMin and boxMax.
        var center = SheetsHelper.GetCropBoxOutlineCenter_Raw(port);
        var halfSize = 0.5f * SheetsHelper.GetViewportSize_Raw(port);

        Vmin = center - halfSize;
        Vmax = center + halfSize;
    }

    // size in units of port in port coordinate system (not raw feet!)
    public static Vector2 GetViewportSize_Units(SViewPort port)
    {
        return SheetsHelper.GetViewportScale(port) * SheetsHelper.GetViewportSize_Raw(port);
    }

    // size in feet, in port coordinate system
    public static Vector2 GetViewportSize_Raw(SViewPort port)
    {
        return new Vector2(port.boxMax.x - port.boxMin.x, port.boxMax.y - port.boxMin.y);
    }

    // returns in units of port coordinate system, not raw feet!
    static Vector2 GetCropBoxOutlineCenter_Units(SViewPort port)
    {
        return SheetsHelper.GetViewportScale(port) * SheetsHelper.GetCropBoxOutlineCenter_Raw(port);
    }

    // returns in feet in port coordinate system
    static Vector2 GetCropBoxOutlineCenter_Raw(SViewPort port)
    {
        // X and Z are used because the viewport plane spans local X and Z; local Y is the depth
        // axis that Belongs2PortData measures.
        var bb = port.cropBox;
        return 0.5f * new Vector2((float)bb.minPt.x + (float)bb.maxPt.x, (float)bb.minPt.z + (float)bb.maxPt.z);
    }

    /// <summary>
    /// A zero scale falls back to 100; any other value, including a negative one, is returned as
    /// is.
    /// </summary>
    public static float GetViewportScale(SViewPort port)
    {
        if (port.cropBoxScale != 0f)
            return port.cropBoxScale;
        return 100f;
    }

    /// <summary>
    /// Without an outline this returns (1,1), which keeps the later divisions finite.
    /// </summary>
    public static Vector2 GetSheetSize(SSheet sheet)
    {
        if (sheet.outline == null)
            return Vector2.one;

        var bb = sheet.outline;
        return new Vector2((float)(bb.maxPt.x - bb.minPt.x), (float)(bb.maxPt.y - bb.minPt.y));
    }

    /// <summary>
    /// Title block extents take precedence over the sheet outline when both are present.
    /// </summary>
    public static Rect GetPortRectUV(SSheet sheet, SViewPort port)
    {
        // override with title block extents if present
        if (sheet.titleBlocksExtents != null)
        {
            return SheetsHelper.GetFixedPortRectUV(port, sheet.titleBlocksExtents);
        }
        else
        {
            return SheetsHelper.GetPortRectUVIgnoreDocExtents(sheet, port);
        }
    }

    /// <summary>
    /// Without an outline the viewport covers the whole sheet, (0,0,1,1); otherwise the box is
    /// normalized by the outline the same way as in GetFixedPortRectUV.
    /// </summary>
    private static Rect GetPortRectUVIgnoreDocExtents(SSheet sheet, SViewPort port)
    {
        if (sheet?.outline == null)
            return new Rect(0, 0, 1, 1);

        var bb = sheet.outline;
        var sheetSize = SheetsHelper.GetSheetSize(sheet);

        return new Rect(
            (port.boxMin.x - (float)bb.minPt.x) / sheetSize.x,
            (port.boxMin.y - (float)bb.minPt.y) / sheetSize.y,
            (port.boxMax.x - port.boxMin.x) / sheetSize.x,
            (port.boxMax.y - port.boxMin.y) / sheetSize.y);
    }

    public static Plane GetSheetPlane(Project.Sheet sheetDoc, SViewPort port)
    {
        // The plane passes through the viewport origin, and its normal is the matrix's column 1
        // because GetPortViewDir returns the negated column.
        var M = SheetsHelper.GetViewportMatrix(sheetDoc, port);
        var pos = M.MultiplyPoint(Vector3.zero);

        // normal is Y or zero
        return new Plane(-SheetsHelper.GetPortViewDir(sheetDoc, port), pos);
    }

    /// <summary>
    /// The point at UV (0.5, 0.5) of the viewport, that is, the center of the viewport's area, not
    /// of the whole sheet.
    /// </summary>
    public static Vector3 GetSheetCenter(Project.Sheet sheetDoc, SViewPort port)
    {
        return SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 0.5f));
    }

    public static void GetSheetPlaneExtended(Project.Sheet sheetDoc, SViewPort port, out Plane plane, out Vector3 centerPos)
    {
        plane = SheetsHelper.GetSheetPlane(sheetDoc, port);
        centerPos = SheetsHelper.GetSheetCenter(sheetDoc, port);
    }

    /// <summary>
    /// Maps a point in the viewport's [0..1] space to the world. It interpolates between the unit
    /// bounds, negates both axes, places the result in the local XZ plane at depth 0, and applies
    /// the viewport matrix.
    /// </summary>
    public static Vector3 TransformPortPos2Scene(Project.Sheet sheetDoc, SViewPort port, Vector2 portUV)
    {
        GetPortMinMax_Units(port, out var VminE, out var VmaxE);

        // x and y in units
        var x = portUV.x * (VmaxE.x - VminE.x) + VminE.x;
        // For example, Vmin (100,200), Vmax (300,400) and portUV (0.5, 0.25) give x = 200 and y =
        // 250, so the local point is (-200, 0, -250).
        var y = portUV.y * (VmaxE.y - VminE.y) + VminE.y;

        x = -x;  // port X is inverted for both top and section viewports
        y = -y;  // port Z is inverted for both top and section viewports

        var M = SheetsHelper.GetViewportMatrix(sheetDoc, port);
        return M.MultiplyPoint(new Vector3((float)x, 0, (float)y));
    }

    /// <summary>
    /// The view direction is the negated BasisY column, which matches the viewDir used when mapping
    /// sheet points to the scene.
    /// </summary>
    public static Vector3 GetPortViewDir(this Project.Sheet sheetDoc, SViewPort port)
    {
        var m = GetViewportMatrix(sheetDoc, port);
        return -(Vector3)m.GetColumn(1);
    }

    /// <summary>
    /// The up direction is the negated BasisZ column.
    /// </summary>
    public static Vector3 GetPortUp(this Project.Sheet sheetDoc, SViewPort port)
    {
        var m = GetViewportMatrix(sheetDoc, port);
        return -(Vector3)m.GetColumn(2);
    }

    /// <summary>
    /// The world position of the viewport origin, which is column 3 of the matrix.
    /// </summary>
    public static Vector3 GetPortOrigin(Project.Sheet sheetDoc, SViewPort port)
    {
        var m = GetViewportMatrix(sheetDoc, port);
        return m.MultiplyPoint(Vector3.zero);
    }

    // position and forward in world coords
    // outline in sheet in fraq units [0..1]
    // portUV in port coords, fraq units in *Eq.x space [0..1]
    public static void SetTransformFromPort(Project.Sheet sheetDoc, SViewPort port, Transform tr)
    {
        var m = SheetsHelper.GetViewportMatrix(sheetDoc, port);

        tr.position = m.MultiplyPoint(Vector3.zero);
        // The forward and up vectors are the same negated columns that GetPortViewDir and
        // GetPortUp return.
        tr.rotation = Quaternion.LookRotation(-(Vector3)m.GetColumn(1), -(Vector3)m.GetColumn(2));
    }

    public static SViewPort EstimateSheetPortFromCurentView(Project.Sheet sheetDoc, Rect portUV, Rect outline, Plane plane)
    {
        var cameraTransform = UnityHelpers.CameraTransform;

        // inputs:
        // plane - plane of the sheet in world coordinates
        // camera - camera position and orientation
        // correspondings between screen points and plane points
        // requirention:
        // ortho camera is used (perspective is not yet supported)
        // outline - outline of the sheet in units
        // portUV - uv of the viewport in units (if the whole sheet considered as a viewport, then outline corresponds to portUV)
        /*
         *  algorith:
         *  1. find all x and y on the plane, wich is camera right and up in view space
         *  2. project screen center to the plane
         *  3. using this x and y and plane center pos, build an affine transformation from units in raw feets,
         *    according to the projection scale (depends on the distance)
         *  4. using this transofrmation and portUV make a 3x3 affine transformation matrix and decompose it to x,y,center,scale
         *  5. build a viewport from this x,y,center,scale
         *  */

        var plane_normal = -plane.normal;

        // find x, y
        var screenX_plane = ProjectOnPlane(plane, cameraTransform.right).normalized;

        // On a horizontal plane whose screen X has no vertical part, X is snapped to the world X
        // or Z axis when that component exceeds 0.9, so the resulting viewport is aligned to the
        // axes.
        if (Mathf.Abs(screenX_plane.y) < 0.000001f &&
            Mathf.Abs(plane_normal.y) > 0.9999f)
        {
            var maxDeviation = SheetsHelper.FocusOnRectZoomFactor;
            // use either x or z
            if (Mathf.Abs(screenX_plane.x) > maxDeviation)
                screenX_plane = new Vector3(1, 0, 0) * Mathf.Sign(screenX_plane.x);
            else if (Mathf.Abs(screenX_plane.z) > maxDeviation)
                screenX_plane = new Vector3(0, 0, 1) * Mathf.Sign(screenX_plane.z);
        }

        // Perpendicular to screen X within the plane; the sign follows from the order of the cross
        // product operands.
        var screenY_plane = Vector3.Cross(screenX_plane, plane.normal).normalized;

        // find cent
        var cameraOffset = plane.GetDistanceToPoint(cameraTransform.position);
        var planeFloor = cameraTransform.position - plane.normal * cameraOffset;
        var viewTarget = Vector3.zero;
        var viewDistance = 100f;
        bool targetIsValid = false;

        var cameraRay = new Ray(cameraTransform.position, cameraTransform.forward);
        // When the forward ray hits the plane, |offset| / hitDistance is the cosine of the angle
        // between the ray and the normal. For example, an offset of 10 with a hit at 15 gives
        // 0.667 > 0.5, within 60 degrees, so the hit point is used; a hit at 30 gives 0.333 and
        // falls back to a 60-degree ray.
        if (plane.Raycast(cameraRay, out float delta00))
        {
            const float lookAngle = 60;

            if (Mathf.Abs(cameraOffset) / delta00 > Mathf.Cos(lookAngle * Mathf.Deg2Rad))
            {
                viewDistance = delta00;
                viewTarget = cameraRay.origin + delta00 * cameraRay.direction;
                targetIsValid = true;
            } else
            {
                // direction matches
                var directionVector = ProjectOnPlane(plane, cameraTransform.forward).normalized;
                // tan(60°) along the projected forward minus the normal makes a ray tilted exactly
                // 60 degrees from the plane normal, in the direction the camera faces.
                var pointingVector =
                    Mathf.Tan(lookAngle * Mathf.Deg2Rad) * directionVector -
                    plane.normal;

                var lookRay = new Ray(cameraTransform.position, pointingVector);

                if (plane.Raycast(lookRay, out float lookRayDistance))
                {
                    viewDistance = lookRayDistance;
                    viewTarget = lookRay.origin + lookRayDistance * lookRay.direction;

                    targetIsValid = true;
                }
                else
                {
                    Debug.LogError("MISTAKE");
                }
            }
        }

        // offset up for better view
        if (!targetIsValid)
        {
            viewDistance = Mathf.Abs(cameraOffset);

            viewTarget = planeFloor;
        }

        // Adds a 1.6 margin to the viewing distance.
        viewDistance *= 1.6f;

        // The distance is divided by the larger covered dimension. For example, a hit at 10
        // becomes 16, and with a 1 x 1 outline and portUV of width 0.5 and height 0.4 the scale is
        // 0.5, giving 32.
        var scale = Mathf.Max(outline.width * portUV.width, outline.height * portUV.height);
        viewDistance /= scale;

        // apply everything
        var portX = viewDistance * outline.width * screenX_plane;
        var portY = viewDistance * outline.height * screenY_plane;

        // Chooses the origin so that the center of the portUV rectangle lands on viewTarget: the
        // origin is moved back by the rectangle's offset plus half its size.
        var portOrigin = viewTarget - (
            portUV.x * portX +
            portUV.y * portY) -
            0.5f * (
                portUV.width * portX +
                portUV.height * portY
            );

        SetPortFromTransform(sheetDoc, portOrigin, screenX_plane, plane_normal, screenY_plane, viewDistance, out var resPort, outline, portUV);

        return resPort;
    }

    static Vector3 ProjectOnPlane(Plane plane, Vector3 vector)
    {
        return vector - plane.normal * Vector3.Dot(plane.normal, vector);
    }

    // returns x, y and center positions according to the position of outline and portUV in this outline in sheet space
    public static void SetPortFromTransform(Project.Sheet sheetDoc, Vector3 origin, Vector3 right, Vector3 forward, Vector3 up, float scale, out SViewPort port, Rect outline, Rect portUV)
    {
        portUV.width *= outline.width;
        portUV.x *= outline.width;
        portUV.height *= outline.height;
        portUV.y *= outline.height;

        // convert to raq format, in feets
        var boxXZ_min = new Vector3(portUV.xMin, 0, portUV.yMin);
        var boxXZ_max = new Vector3(portUV.xMax, 0, portUV.yMax);

        portUV.x += outline.x;
        portUV.y += outline.y;
        var box_min = new Vector3(portUV.xMin, portUV.yMin, 0);
        var box_max = new Vector3(portUV.xMax, portUV.yMax, 0);

        // create new viewport
        port = new SViewPort();

        port.creationType = SViewPort.CreationType.Manual;
        // A fresh 32-hex-digit id without dashes, so each estimated viewport is distinct from any
        // existing one.
        port.Id = Guid.NewGuid().ToString("N");

        port.cropBoxScale = scale;
        port.boxMin = box_min.ToVimVector3();    // in inches?
        port.boxMax = box_max.ToVimVector3();    // in inches?

        // The crop box and its transform must exist before UpdateViewport, which writes into
        // port.cropBox.transform.
        port.cropBox = new BoundingBoxXYZ();

        port.cropBox.minPt = boxXZ_min.ToVimVector3d();    // in units?
        port.cropBox.maxPt = boxXZ_max.ToVimVector3d();    // in units?

        port.cropBox.transform = new Transform_d();

        // this also sets box.transform
        UpdateViewport(sheetDoc, port, -right, -forward, -up, origin);
    }

    /// <summary>
    /// Finds the candidate viewport nearest in depth that contains the world point and converts the
    /// point into sheet UV. Only desiredPort is tried when one is given. Returns false with pos at
    /// its default when there is no sheet or outline, or when no viewport accepts the point.
    /// </summary>
    public static bool TransformScenePosition2Sheet(this Project.Sheet sheetDoc, Vector3 scenePos, out Vector2 pos, SViewPort desiredPort = null, bool IgnoreDistanceToSheet = false)
    {
        pos = default;

        if (sheetDoc.sheet == null)
            return false;

        var sheet = sheetDoc.sheet;
        if (sheet.outline == null)
            return false;

        List<SViewPort> viewPorts;

        if (desiredPort != null)
        {
            viewPorts = new List<SViewPort>();
            viewPorts.Add(desiredPort);
        }
        else
            viewPorts = sheet.viewPorts;

        List<PortSort> data = new List<PortSort>();

        foreach (var port in viewPorts)
        {
            var written = Belongs2PortData(sheetDoc, scenePos, port, IgnoreDistanceToSheet);

            if (written != null)
                data.Add(written);
        }

        if (data.Count > 0)
        {
            // Ascending sort by absolute depth, so data[0] is the viewport whose plane is closest
            // to the point; List.Sort does not keep the order of equal keys.
            data.Sort((x, y) => x.dist.CompareTo(y.dist));

            var sel = data[0];
            var findedPort = sel.viewport;
            var portUV = sel.portUV;

            pos = TransformPortUV2SheetUV(sheet, findedPort, portUV);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A candidate viewport with the point's viewport UV and its absolute depth distance, used for
    /// the nearest-first selection.
    /// </summary>
    private class PortSort
    {
        public SViewPort viewport;
        public Vector2  portUV;
        public float    dist;
    }

    /// <summary>
    /// The inverse of the sheet-to-viewport rescaling. For example, portUV (0.5, 0.5) in the
    /// rectangle (0.25, 0.2, 0.5, 0.5) gives (0.5, 0.45).
    /// </summary>
    public static Vector2 TransformPortUV2SheetUV(SSheet sheet, SViewPort viewport, Vector2 portUV)
    {
        var portRect = SheetsHelper.GetPortRectUV(sheet, viewport);
        return new Vector2(portUV.x * portRect.width + portRect.x, portUV.y * portRect.height + portRect.y);
    }

    public static bool IsHorisontalViewport(Project.Sheet sheetDoc, SViewPort port)
    {
        var mt = SheetsHelper.GetViewportMatrix(sheetDoc, port);
        return IsHorisontalViewport(mt);
    }

    /// <summary>
    /// Row 1 holds the world Y components of BasisX, BasisY, BasisZ and the origin. The viewport
    /// counts as horizontal when BasisX and BasisZ have almost no world Y (below 0.01), so the
    /// plane of the viewport is level.
    /// </summary>
    public static bool IsHorisontalViewport(Matrix4x4 m)
    {
        var viewDir = (Vector3)m.GetRow(1);

        return Mathf.Abs(viewDir.x) < (float)MIN_OFFSET &&
               Mathf.Abs(viewDir.z) < (float)MIN_OFFSET;
    }

    /// <summary>
    /// Accepts a world point for a viewport when its depth lies within the viewport's bounds, with
    /// a MIN_OFFSET tolerance, and its projection falls inside the viewport rectangle. A missing
    /// crop box rejects the point.
    /// </summary>
    private static PortSort Belongs2PortData(Project.Sheet sheetDoc, Vector3 scenePos, SViewPort port, bool IgnoreDistanceToSheet)
    {
        if (port.cropBox == null)
            return null;

        var m = SheetsHelper.GetViewportMatrix(sheetDoc, port);
        var imt = m.inverse;

        var pport = imt.MultiplyPoint(scenePos);
        // All three axes are negated to undo the x and z negation that TransformPortPos2Scene
        // applies.
        pport = new Vector3(-pport.x, -pport.y, -pport.z);

        var viewDir = (Vector3)m.GetRow(1);
        // This equals the original local Y times the sign of BasisY's world Y (Mathf.Sign gives 1
        // for zero), so depth is measured consistently whichever way the basis points vertically.
        var dist = -pport.y * Mathf.Sign(viewDir.y);

        bool correct;

        if (IgnoreDistanceToSheet)
        {
            correct = true;
        }
        else
        {
            CalculateViewportBounds(sheetDoc, port, out var upperBound, out var lowerBound);

            // A null bound is unlimited on that side. For example, with bounds 8.858 and -1.640, a
            // depth of 9.0 is rejected and a depth of 2.0 passes.
            bool correctHigh = upperBound == null || dist < upperBound.Value + MIN_OFFSET;
            bool correctLow = lowerBound == null || dist > lowerBound.Value - MIN_OFFSET;
            correct = correctHigh && correctLow;
        }

        if (!correct)
            return null;

        SheetsHelper.GetPortMinMax_Units(port, out var Vmin, out var Vmax);

        var portUV = Vector2.zero;
        portUV.x = (pport.x - Vmin.x) / (Vmax.x - Vmin.x);
        portUV.y = (pport.z - Vmin.y) / (Vmax.y - Vmin.y);

        // Points that project outside the [0..1] viewport square are rejected.
        if (portUV.x < 0 || portUV.y < 0 || portUV.x > 1 || portUV.y > 1)
            return null;

        var written = new PortSort()
        {
            viewport = port,
            dist = Mathf.Abs(dist),
            portUV = portUV,
        };

        return written;
    }

    /// <summary>
    /// An unlimited level gives a null bound; otherwise the level's cut offset is used.
    /// </summary>
    private static double? GetBoundFromLevel(UserRangeData level)
    {
        if (level.isUnlimited)
            return null;
        return level.CutOffset;
    }

    private static double? GetBoundFromLevel(LevelData level)
    {
        if (level.isUnlimited)
            return null;
        return level.CutOffset;
    }

    /// <summary>
    /// Same bounds as CalculateViewportBounds, but an unlimited side is replaced by the default
    /// floor-height or under-floor constant, so callers always get numbers.
    /// </summary>
    public static void CalculateFiniteViewportBounds(Project.Sheet sheetDoc, SViewPort port, out double upperBoundValue, out double lowerBoundValue)
    {
        CalculateViewportBounds(sheetDoc, port, out double? upperBound, out double? lowerBound);
        upperBoundValue = upperBound == null ? FLOOR_HEIGHT : (float)upperBound;
        lowerBoundValue = lowerBound == null ? UNDER_FLOOR : (float)lowerBound;
    }

    /// <summary>
    /// Default depth bounds: the first two for horizontal viewports and for missing finite bounds,
    /// the third as a symmetric limit for other viewports.
    /// </summary>
    const double FLOOR_HEIGHT = 8.858268f;
    const double UNDER_FLOOR = -1.64042f;
    const double THRESHOLD_DIST = 5.577428f;

    /// <summary>
    /// Picks the depth bounds in priority order: the user view range when it has both levels, then
    /// the view range when it has both levels, then far clipping, then the horizontal defaults,
    /// then ±THRESHOLD_DIST. With far clipping enabled the range is [Offset, 0]; when disabled,
    /// upper is 0 and lower is unlimited.
    /// </summary>
    public static void CalculateViewportBounds(Project.Sheet sheetDoc, SViewPort port, out double? upperBound, out double? lowerBound)
    {
        var userRange = port.userViewRange;
        var range = port.viewRange;
        var farClip = port.farClipping;

        if (userRange != null && userRange.LevelTop != null && userRange.LevelBottom != null)
        {
            upperBound = GetBoundFromLevel(userRange.LevelTop);
            lowerBound = GetBoundFromLevel(userRange.LevelBottom);
            return;
        }

        if (range != null && range.LevelTop != null && range.LevelBottom != null)
        {
            upperBound = GetBoundFromLevel(range.LevelTop);
            lowerBound = GetBoundFromLevel(range.LevelBottom);
            return;
        }

        if (farClip != null)
        {
            if (farClip.Enabled)
            {
                upperBound = 0;
                lowerBound = farClip.Offset;
            }
            else
            {
                upperBound = 0;
                lowerBound = null;
            }
        }
        else if (IsHorisontalViewport(sheetDoc, port))
        {
            upperBound = FLOOR_HEIGHT;
            lowerBound = UNDER_FLOOR;
        }
        else
        {
            upperBound = THRESHOLD_DIST;
            lowerBound = -THRESHOLD_DIST;
        }
    }

    /// <summary>
    /// The tolerance used both by the horizontal-viewport test and as slack on the depth bounds.
    /// </summary>
    const double MIN_OFFSET = 0.01;  // in feet

    /// <summary>
    /// The same projection as Belongs2PortData without the depth test. uv is still written when the
    /// result is false, so callers can read out-of-range values.
    /// </summary>
    public static bool ProjectOnViewport(Project.Sheet sheetDoc, Vector3 scenePos, SViewPort port, out Vector2 uv)
    {
        uv = Vector2.zero;

        if (port.cropBox == null)
            return false;

        var m = SheetsHelper.GetViewportMatrix(sheetDoc, port);
        var imt = m.inverse;

        var pport = imt.MultiplyPoint(scenePos);
        pport = new Vector3(-pport.x, -pport.y, -pport.z);

        SheetsHelper.GetPortMinMax_Units(port, out var Vmin, out var Vmax);

        uv.x = (pport.x - Vmin.x) / (Vmax.x - Vmin.x);
        uv.y = (pport.z - Vmin.y) / (Vmax.y - Vmin.y);

        return !(uv.x < 0 || uv.y < 0 || uv.x > 1 || uv.y > 1);
    }

    /// <summary>
    /// Builds the world matrix of the viewport from its crop-box transform, which is stored
    /// relative to the sheet's transform. The port's cropBox must be non-null.
    /// </summary>
    public static Matrix4x4 GetViewportMatrix(Project.Sheet sheetDoc, SViewPort port)
    {
        var box = port.cropBox;
        var t = box.transform;
        t = Transform_d.RelToAbs(sheetDoc.transform, t);

        Matrix4x4 m = default(Matrix4x4);
        m.SetColumn(0, convert(t.BasisX));
        m.SetColumn(1, convert(t.BasisY));
        m.SetColumn(2, convert(t.BasisZ));
        m.SetColumn(3, convert(t.Orig));
        // The default matrix is all zeros, so only m33 has to be set to make the bottom row
        // (0,0,0,1) of an affine transform.
        m.m33 = 1;

        return m;
    }

    /// <summary>
    /// The inverse of GetViewportMatrix: it converts an absolute basis and origin into a transform
    /// relative to the sheet and stores it on the existing crop box.
    /// </summary>
    public static void UpdateViewport(Project.Sheet sheetDoc, SViewPort port, Vector3 x, Vector3 y, Vector3 z, Vector3 orig)
    {
        var t = new Transform_d();
        t.BasisX = x.ToVimVector3d();
        t.BasisY = y.ToVimVector3d();
        t.BasisZ = z.ToVimVector3d();
        t.Orig = orig.ToVimVector3d();

        t = Transform_d.AbsToRel(sheetDoc.transform, t) ;
        port.cropBox.transform = t;
    }

    /// <summary>
    /// Converts each component from double to float.
    /// </summary>
    public static Vector3 convert(Vector3d v)
    {
        return new Vector3((float)v.x, (float)v.y, (float)v.z);
    }

    /// <summary>
    /// Missing predicates default to "accept all" and "force nothing". Only issues whose selected
    /// markups have a non-null markupsOverSheet produce an entry.
    /// </summary>
    public static List<IssueAndMarkupsPack> GetMarkupsOnCurrentSheet(
        Project.Sheet sheetDocument, vim.Marker exception = null,
        Predicate<MarkerComponent> predicate = null,
        Predicate<MarkerComponent> predicateForceInclude = null)
    {
        List<IssueAndMarkupsPack> list = new List<IssueAndMarkupsPack>();

        if (sheetDocument != null)
        {
            if (predicate == null)
                predicate = (issue) => true;

            if (predicateForceInclude == null)
                predicateForceInclude = (issue) => false;

            var res = Markers2.Instance.markers.FindAll(
                (issue) => IsIssueMarkupVisibleOnSheet(issue, sheetDocument, exception, predicate, predicateForceInclude));

            foreach (var issue in res)
            {
                var markupsOverSheet = issue.selectedMarkups.markupsOverSheet;

                if (markupsOverSheet != null)
                {
                    list.Add(new IssueAndMarkupsPack(issue, markupsOverSheet));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Checks in order: the issue passed the filter or is force-included, it is not the excluded
    /// marker (compared by GUID), it was created on this sheet, and it satisfies the predicate.
    /// Force-inclusion bypasses only the filter test. sheetDocument must be non-null.
    /// </summary>
    static public bool IsIssueMarkupVisibleOnSheet(MarkerComponent issue, Project.Sheet sheetDocument, vim.Marker exception, Predicate<MarkerComponent> predicate, Predicate<MarkerComponent> predicateForceInclude)
    {
        if (issue.IsPassedFilter.Value || predicateForceInclude(issue))
        {
            if (exception == null || issue.data.GUID != exception.GUID)
            {
                if (MarkersHelper.IsMarkerCreatedOnSheet(issue.selectedData, sheetDocument.UUID))
                {
                    if (predicate(issue))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public static SheetMarkerData GetSheetData(Project.Sheet sheet, vim.Marker.SheetRevision sheetRevision, Vector2 pos)
    {
        // prepare data
        var sheetMarkerData = new SheetMarkerData(sheet, sheetRevision, pos, 1f);

        // The 3D mapping is attached only when the position falls inside a viewport; the first
        // such viewport in list order is used.
        if (sheet.sheet != null &&
            SheetsHelper.TransformSheetPosition2Scene(sheet, pos, out var data))
        {
            var marker3dData = new SheetMarkerMappingData(data.port, data.portUV, data.scenePos, data.viewDir);

            sheetMarkerData.Set3dData(marker3dData);
        }

        return sheetMarkerData;
    }

    /// <summary>
    /// Returns null when GetReivisionVimData cannot build revision data; otherwise it wraps that
    /// data with the settings and offset.
    /// </summary>
    public static SheetCompare.AllData? GetCompareData(SheetRevision comparingSheet, SheetCompare.ModeSettings settings, Vector2 offset)
    {
        SheetCompare.AllData? allData = null;

        var revDataOpt = GeneralHelper.CreateNN(SheetsHelper.GetReivisionVimData(comparingSheet));

        if (revDataOpt != null)
        {
            allData = new SheetCompare.AllData(revDataOpt.Value, new SheetCompare.Settings(settings, offset));
        }

        return allData;
    }

    /// <summary>
    /// Null input gives null. For a CDE-linked sheet the full CDE revision data must resolve, or an
    /// error is logged and null is returned. For other sheets the CDE part is null.
    /// </summary>
    public static vim.Marker.SheetRevision GetReivisionVimData(SheetRevision sheetData)
    {
        vim.Marker.SheetRevision sheetRevision = null;

        if (sheetData != null)
        {
            vim.Marker.CDELink cdeRevData = null;

            bool success = true;

            if (sheetData.cde != null)
            {
                cdeRevData = sheetData.cde.TryGetFullRevisionDataWithCurrentProject();

                if (cdeRevData == null)
                    success = false;
            }

            if (success)
            {
                sheetRevision = new vim.Marker.SheetRevision(sheetData.sheetDoc.nn.UUID, sheetData.dbRevision.nn.uuid, cdeRevData);
            }
            else
                Debug.LogError("Exception: HandleIssueCreated unexpected state: compare data invalid");
        }

        return sheetRevision;
    }

    public enum eSheetActions
    {
        EXPORT,
        DELETE,
        RENAME,
        MOVE,
        TAG,
        OVERLAY,
        REVERT_REVISION,
        DETACH_FROM_CDE,
        EDIT_VIEWPORTS,
    }

    /// <summary>
    /// Export is allowed for any non-null sheet. Editing actions need edit rights, and detaching
    /// also needs a CDE link. A value not handled by the switch is logged and denied, so new enum
    /// members must be added here.
    /// </summary>
    public static bool HasActionRights(this Project.Sheet doc, eSheetActions action)
    {
        if (doc == null)
            return false;

        switch (action)
        {
            case eSheetActions.EXPORT:
                return true;
            case eSheetActions.DELETE:
            case eSheetActions.RENAME:
            case eSheetActions.MOVE:
            case eSheetActions.TAG:
            case eSheetActions.OVERLAY:
            case eSheetActions.REVERT_REVISION:
            case eSheetActions.EDIT_VIEWPORTS:
                return HasEditRights(doc);
            case eSheetActions.DETACH_FROM_CDE:
                return HasEditRights(doc) && IsConnectedToCDE(doc);
        }

        Debug.LogError("Exception: unknown rights, add to the switch-case " + action);

        return false;
    }

    /// <summary>
    /// Two null sheets count as the same and one null as different; otherwise the body locations
    /// are compared, with a missing body passing a null location.
    /// </summary>
    public static bool IsSameBody(Project.Sheet sheet0, Project.Sheet sheet1)
    {
        if (sheet0 == null || sheet1 == null)
            return sheet0 == null && sheet1 == null;

        return vim.SheetLocation.IsLocalEquals(sheet0.body?.location, sheet1.body?.location);
    }

    /// <summary>
    /// A body exists when the sheet-subtype content is not empty or is a CDE link.
    /// </summary>
    public static bool IsExistBody(Project.Sheet sheet)
    {
        var content = sheet.Body;

        var index = content.GetIndexBySubtype(Project.ContentSubtype.Sheet);

        // Be careful: IsEmpty can becomes true, because content has error 500 (the body content was not load yet);
        //   but sheet.body contains non empty ItemLocation
        return content.IsEmpty(index) == false || content.IsCDELinkByIndex(index);
    }

    public static NN<ProjectRev> GetRevisionNN(this NN<Project.Sheet> doc)
    {
        return GeneralHelper.CreateNN(doc.nn.Revision()).Value;
    }

    // sheet is connected to CDE
    public static bool IsConnectedToCDE(Project.Sheet doc)
    {
        return GetCdeLink(doc) != null;
    }

    public static ICde GetCdeType(Project.Sheet doc)
    {
        return CdeHelper.GetCdeType(GetCdeLink(doc));
    }

    /// <summary>
    /// Null when the sheet or its body is null; otherwise the body's CDE link for the sheet
    /// subtype.
    /// </summary>
    public static Project.CDELink GetCdeLink(Project.Sheet doc)
    {
        if (doc == null)
            return null;
        return doc.Body?.GetCDELink(Project.ContentSubtype.Sheet);
    }

    public static bool IsConnectedToSheet(CdeFileLink link)
    {
        return GetConnectedSheet(link) != null;
    }

    /// <summary>
    /// Several sheets may share the same provider and file id; only the first is returned. Returns
    /// null when no project is loaded.
    /// </summary>
    public static Project.Sheet GetConnectedSheet(CdeFileLink link)
    {
        string toolName = link.cdeObj.nn.Provider();
        string fileId = link.fileId;
        var connected = LoadedProject.Instance?.GetSheetsByCDELink(toolName, fileId);

        if (connected != null && connected.Count > 0)
            return connected[0];

        return null;
    }

    public static bool HasEditRights(Project.Sheet doc)
    {
        var project = LoadedProject.Instance;
        return project != null && project.IsEnableEdit(doc);
    }

    /// <summary>
    /// In zoom mode the wheel zooms. In scroll mode it zooms only while a control key is held;
    /// otherwise it starts a synthetic vertical drag and finishes it only if DragStart accepted it.
    /// DragStart and FinishDrag are called without null checks, so they must be set for scroll
    /// mode.
    /// </summary>
    public static void WheelStrategy(bool wheelIsZoom, Vector2 center, float value, Action<Vector2, float> WheelZoom, Func<Vector2, Vector2, bool> DragStart, Action FinishDrag)
    {
        if (wheelIsZoom)
        {
            WheelZoom?.Invoke(center, value);
        }
        else
        {
            if (InputHelper.IsAnyControlPressed)
            {
                WheelZoom?.Invoke(center, value);
            }
            else
            {
                bool res = DragStart(center, new Vector2(0, -wheelDragKf * value));

                if (res)
                    FinishDrag();
            }
        }
    }

    /// <summary>
    /// PDF maps to the PDF subtype, both DWF types to the DWF subtype, and anything else to the
    /// default.
    /// </summary>
    public static DocumentContentSubType ContentSubType(this VectorDocumentProcessor.DocumentType docType)
    {
        switch (docType)
        {
            case VectorDocumentProcessor.DocumentType.PDF:
                return DocumentContentSubType.sheet_pdf;
            case VectorDocumentProcessor.DocumentType.DWF:
            case VectorDocumentProcessor.DocumentType.DWFx:
                return DocumentContentSubType.sheet_dwf;
            case VectorDocumentProcessor.DocumentType.Unknown:
            default:
                return DocumentContentSubType._default;
        }
    }

    /// <summary>
    /// Asks for confirmation only when the sheet has local changes and a non-local project is
    /// loaded; act runs only on OK, and Cancel does nothing. In every other case act runs at once.
    /// </summary>
    public static void ShowConfirmationCreateUnsyncedIssueMessageOrAct(Project.Sheet sheet, Action act)
    {
        if (sheet != null)
        {
            if (SheetsHelper.HasLocalChanges(sheet))
            {
                if (LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal)
                {
                    Action<bool> onAnswer = (bool _continue) =>
                    {
                        if (_continue)
                        {
                            act?.Invoke();
                        }
                    };

                    MessageBoxPopup.Instance.ShowConfirmation(UserText.issueUnsyncedSheet, UserText.OK, UserText.Cancel, onAnswer);
                }
                else
                {
                    // Act if there is a Local project, because local project only create Local issue and this issue will be send to CDE when local project will be save to CDE.
                    act?.Invoke();
                }
            }
            else
            {
                // Act if there is no local changes.
                act?.Invoke();
            }
        }
        else
        {
            // Act if sheet is null.
            act?.Invoke();
        }
    }

    /// <summary>
    ///   now, one call of this function unlinks ONE CDE link! (for all sheets if there is some)
    ///   make sure all sheets which having body linked to the same CDE link are in the same project
    /// </summary>
    public static IEnumerable<float> UnlinkFromCDE(List<Project.Sheet> sheets, bool tryLoad, Action<ResultInfo> answer, Action<Project.Sheet, ResultInfo, Action<bool?>> skipLoad = null, Action<Project.Sheet, ResultInfo, Action<bool>> skipConvert = null)
    {
        // A null answer stops before any work starts. The iterator body runs lazily, so the unlink
        // task starts only when the caller begins enumerating, for example from a coroutine.
        if (answer == null)
            yield break;

        // The progress object is shared between the worker continuation and this enumerator; its
        // TaskEnded flag ends the loop.
        var progress = new ProgressAsync(null);
        var resInfo = ResultInfo.Ok;

        // progress has to be send through yields to get messagebox updated
        Task.Run(() =>
        {
            new TaskUnlinkFromCDE(skipLoad, skipConvert).DoAsync(sheets, tryLoad, progress).ContinueWith((t) =>
            {
                try
                {
                    // Reading Result rethrows a fault of the unlink task as an AggregateException,
                    // which is caught below.
                    var taskRes = t.Result;

                    resInfo = taskRes.resInfo;

                    // If t.Result throws, the exception is logged and an error result is
                    // delivered instead.
                    progress.TaskEnded = true;
                }
                catch (Exception e)
                {
                    Log.Write("{0}", e.ToString());
                    resInfo = new ResultInfo(Result.eError, e.Message);
                    progress.TaskEnded = true;
                }
            });
        });

        // Each step yields the current progress value, and answer is then called on the
        // enumerating thread after the worker has finished.
        while (!progress.TaskEnded)
        {
            yield return progress.Get();
        }

        answer(resInfo);
    }

    /// <summary>
    /// Fire-and-forget form: the answer is queued onto the main thread. If the task faults, it is
    /// logged and answer is called with an error result.
    /// </summary>
    public static void RequestUnlinkFromCDE(List<Project.Sheet> sheets, bool tryLoad, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, Action<Project.Sheet, ResultInfo, Action<bool?>> skipLoad = null, Action<Project.Sheet, ResultInfo, Action<bool>> skipConvert = null)
    {
        // A null answer means nothing is started.
        if (answer == null)
            return;

        Task.Run(() =>
        {
            new TaskUnlinkFromCDE(skipLoad, skipConvert).DoAsync(sheets, tryLoad, progress).ContinueWith((t) =>
            {
                try
                {
                    var taskRes = t.Result;

                    // The answer is queued to the main thread instead of being called on the
                    // continuation's thread.
                    vim.MainThreadActions.Add(() =>
                    {
                        answer(taskRes.resInfo);
                    });
                }
                catch (Exception e)
                {
                    Log.Write("{0}", e.ToString());
                    var errInfo = new ResultInfo(Result.eError, e.Message);
                    vim.MainThreadActions.Add(() =>
                    {
                        answer(errInfo);
                    });
                }
            });
        });
    }

    /// <summary>
    /// One unlink operation. task_res is the result object that DoAsync returns. cancel_request and
    /// tcs_current are shared with the cancel listener under tcs_access. parentProject, when set,
    /// replaces each body's own project when looking up cache files.
    /// </summary>
    public class TaskUnlinkFromCDE : ITaskSheetsUnlinkFromCDE
    {
        TaskSheetsUnlinkFromCDERes task_res = new TaskSheetsUnlinkFromCDERes()
        {
            resInfo = ResultInfo.Ok,
        };

        Action<Project.Sheet, ResultInfo, Action<bool?>> skipLoad;
        Action<Project.Sheet, ResultInfo, Action<bool>> skipConvert;
        Project parentProject;

        bool cancel_request;
        TaskCompletionSource<bool> tcs_current;
        object tcs_access = new object();

        public TaskUnlinkFromCDE(Action<Project.Sheet, ResultInfo, Action<bool?>> skipLoad = null, Action<Project.Sheet, ResultInfo, Action<bool>> skipConvert = null, Project parentProject = null)
        {
            this.skipLoad = skipLoad;
            this.skipConvert = skipConvert;
            this.parentProject = parentProject;
        }

        /// <summary>
        /// Turns the callback-based skipConvert into a Task. If cancellation was already requested
        /// the answer is false at once. Otherwise the pending source is registered so that a later
        /// cancellation can complete it with false, and the user's answer applies only while the
        /// source is still current. skipConvert must be non-null.
        /// </summary>
        private Task<bool> requestSkipConvertAsync(Project.Sheet sheet, ResultInfo resInfo)
        {
            var tcs = new TaskCompletionSource<bool>();
            
            lock (tcs_access)
            {
                if (cancel_request)
                {
                    tcs.SetResult(false);
                    return tcs.Task;
                }

                tcs_current = tcs;
            }

            skipConvert(sheet, resInfo, (bool skip) =>
            {
                lock (tcs_access)
                {
                    // Ignores a late answer when cancellation has already completed this source.
                    if (tcs_current == tcs)
                    {
                        tcs_current = null;
                        tcs.TrySetResult(skip);
                    }
                }
            });

            return tcs.Task;
        }
        
        /// <summary>
        /// Runs load, preview and conversion in that order for each CDE-linked sheet. It stops on
        /// the first failure that is not skipped, on a load error or on cancellation, and returns
        /// task_res with the outcome.
        /// </summary>
        public async Task<TaskSheetsUnlinkFromCDERes> DoAsync(
            List<Project.Sheet> sheets,
            bool tryLoad,
            ProgressAsyncInterface progress = null)
        {
            // load bodies
            var sheetsWithBody = new List<Project.Sheet>(sheets.Count);

            foreach (var sheet in sheets)
            {
                if (sheet.Body.IsCDELink(Project.ContentSubtype.Sheet))
                    sheetsWithBody.Add(sheet);
            }

            // Sheets whose body is not a CDE link for the sheet subtype are ignored; if none
            // remain, the Ok result is returned without touching progress.
            if (sheetsWithBody.Count == 0)
                return task_res; // nothing to do

            // UUIDs of sheets the user chose to skip after a load failure. The set is locked
            // because the skip answers arrive through callbacks.
            HashSet<string> exceptBecauseCouldntLoad = new HashSet<string>();

            if (progress == null)
                progress = new ProgressAsync(null);

            // Cancellation sets the flag and releases any pending skip question with false, so a
            // waiting DoAsync resumes.
            progress.AddCancelRequestListener(() =>
            {
                lock (tcs_access)
                {
                    cancel_request = true;
                    
                    if (tcs_current != null)
                    {
                        tcs_current.TrySetResult(false);
                        tcs_current = null;
                    }
                }
            });

            if (tryLoad)
            {
                var datalinks = sheetsWithBody.Select((sheet) => sheet.Body).ToList();

                Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> SkipLoad = null;

                // Adapts the sheet-level skipLoad to the content-level callback that
                // TaskRequestContents expects. A content that maps to no sheet is answered false,
                // and a true answer marks the sheet to be left out of conversion.
                if (skipLoad != null)
                    SkipLoad = (prj, content, itemLocation, resInfo, answer) =>
                    {
                        var sheet = prj.GetSheetByContent(content as Project.SheetContent);

                        if (sheet != null)
                        {
                            skipLoad(sheet, resInfo, (bool? skip) =>
                            {
                                lock (exceptBecauseCouldntLoad)
                                {
                                    if (skip == true)
                                    {
                                        if (!exceptBecauseCouldntLoad.Contains(sheet.UUID))
                                            exceptBecauseCouldntLoad.Add(sheet.UUID);
                                    }
                                }

                                answer(skip);
                            });
                        }
                        else
                            answer(false);
                    };

                // Load progress fills the first 80% of the overall progress.
                var progressLoad = new ProgressAsync((progr) =>
                {
                    var p = progr.Get(out var message);
                    progress.set(p * .8f, message);
                }, progress.IsMainThreadUpdate());

                progress.AddCancelRequestListener(() =>
                {
                    progressLoad.CancelRequest();
                });

                var task = new TaskRequestContents();

                var loadData = await task.DoAsync(datalinks, Project.ContentSubtype.Sheet, progressLoad, skipRequest: SkipLoad);

                // A load failure aborts the whole operation with the load result.
                if (!loadData.resInfo.IsOk)
                {
                    task_res.resInfo = loadData.resInfo;
                    return task_res;
                }
            }

            // Splits the remaining progress equally among the sheets. For example, after loading
            // reaches 0.8 with 4 sheets, each sheet adds 0.05; with a fresh progress at 0 and no
            // loading, each adds 0.25.
            float coef = (1f - (float)progress.Get()) / sheetsWithBody.Count;

            foreach (var sheet in sheetsWithBody)
            {
                // Cancellation is checked only between sheets, not during one sheet's preview or
                // conversion.
                if (progress.isCancelRequest())
                {
                    task_res.resInfo = new ResultInfo(Result.eCancel);
                    return task_res;
                }

                // Skipped sheets still advance progress, so the total reaches the end.
                if (exceptBecauseCouldntLoad.Contains(sheet.UUID))
                {
                    progress.inc(coef);
                    continue;
                }

                var body = sheet.Body;
                Project.CDELink cdeLink = body.GetCDELink(Project.ContentSubtype.Sheet);
                Project activeProject = body.project;
                
                if (parentProject != null)
                    activeProject = parentProject;

                string filePath = activeProject.GetCacheFilePath(cdeLink);

                string pathImageNew = null;
                string pathImageMeta = null;

                // A missing cache file leaves filePath null and skips the preview, so the sheet is
                // converted without a file. A preview is built only when the file exists.
                if (!string.IsNullOrEmpty(filePath))
                {
                    if (!File.Exists(filePath))
                    {
                        filePath = null;
                    }
                    else
                    {
                        var resPreview = await new TaskSheetPreview().DoAsync(sheet, filePath);

                        if (resPreview.result)
                        {
                            pathImageNew = resPreview.preview_path;
                            pathImageMeta = resPreview.metaPath;
                        }
                        else
                        {
                            // A preview failure asks skipConvert. With no callback or a false
                            // answer the operation stops with this error; a true answer carries on
                            // to conversion with no preview paths.
                            var resInfo2 = new ResultInfo(Result.eError, "Error create sheet preview");

                            bool skip = false;

                            if (skipConvert != null)
                                skip = await requestSkipConvertAsync(sheet, resInfo2);

                            if (!skip)
                            {
                                task_res.resInfo = resInfo2;
                                return task_res;
                            }
                        }
                    }
                }

                // convert sheets to local
                {
                    // Converts the sheet to a local body, keeping its page, rotation, sheet data
                    // and sheet revision; the revision is an empty string when there is no sheet
                    // data.
                    var resInfo = sheet.UpdateRegular(pathImageNew, filePath, pathImageMeta, Project.Sheet.SubType(filePath), sheet.PageNumber, sheet.Rotation, sheet.sheet, sheet.sheet == null ? string.Empty : sheet.sheet.GetRevision());
                    
                    // The temporary preview files are deleted whatever the conversion result, and
                    // delete errors are ignored.
                    if (!string.IsNullOrEmpty(pathImageNew))
                        try {File.Delete(pathImageNew); } catch { }

                    if (!string.IsNullOrEmpty(pathImageMeta))
                        try { File.Delete(pathImageMeta); } catch { }

                    // A conversion failure follows the same skip rule as a preview failure; when
                    // skipped, the sheet still advances progress.
                    if (!resInfo.IsOk)
                    {
                        bool skip = false;

                        if (skipConvert != null)
                            skip = await requestSkipConvertAsync(sheet, resInfo);

                        if (!skip)
                        {
                            task_res.resInfo = resInfo;
                            return task_res;
                        }
                    }
                }

                progress.inc(coef);
            }
            
            return task_res;
        }

        /// <summary>
        /// Wraps the callback-based preview generator in a Task. Both temporary paths are returned
        /// with the result flag, whether or not generation succeeded.
        /// </summary>
        public class TaskSheetPreview
        {
            public struct Res
            {
                public bool result;
                public string preview_path;
                public string metaPath;
            }

            public Task<Res> DoAsync(Project.Sheet sheet, string bodyPath)
            {
                var tcs = new TaskCompletionSource<Res>();

                // Temporary file names for the preview image and its metadata, obtained from the
                // zip library's helper.
                string preview_path = ICSharpCode.SharpZipLib.Zip.ZipConstants.GetTempFileName();
                string metaPath = ICSharpCode.SharpZipLib.Zip.ZipConstants.GetTempFileName();

                VectorDocumentProcessor.Instance.AsyncGetSheetPreview(
                    bodyPath, sheet.PageNumber, sheet.Rotation, preview_path, null, metaPath, () => true, (res) =>
                    {   
                        tcs.SetResult(new Res() { result = res, preview_path = preview_path, metaPath = metaPath });
                    }
                );

                return tcs.Task;
            }

        }
    }
}
