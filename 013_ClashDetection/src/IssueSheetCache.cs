/*
 * Keeps two kinds of state for an issue tracker. IssueSheetCache records which sheets each marker
 * (issue) appears on and which markers appear on each sheet, with positions in sheet coordinates.
 * It fills four dictionaries lazily: the first query for a key tests candidates with
 * BelongsToThisSheet, and later queries return the stored list. Document and marker change
 * handlers trim or extend those lists in place instead of rebuilding everything.
 * IssueTrackerClashOperation remembers the marker and optional clash index last applied to the
 * tree model, and its click handlers act on that remembered pair.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using aux;
using vim;
using ralveto;
using static ralveto.Project;
using System.Linq;
using System.Diagnostics;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// The two plain-marker caches are filled independently, so a marker listed under a sheet in
/// sheet2Markers may have no marker2Sheets entry yet, and the reverse.
/// </summary>
public class IssueSheetCache
{
    /// <summary>
    /// One cached hit: the UUID of a sheet and the marker's 2D position on it, as produced by
    /// BelongsToThisSheet.
    /// </summary>
    public class Sheet
    {
        public string UUID;
        public Vector2 pos;

        public Sheet(string UUID, Vector2 pos)
        {
            this.UUID = UUID;
            this.pos = pos;
        }
    }

    /// <summary>
    /// Pairs an IssueInfo (marker plus optional clash pair) with a sheet position; marker and
    /// clashId are read through info, so they cannot drift from it.
    /// </summary>
    public class MarkerCreateData
    {
        public Vector2 pos;
        public SheetIssuePins.IssueInfo info;
        public MarkerComponent marker => info.comp;
        public ClashPair? clashId => info.clashId;

        /// <summary>
        /// clashId stays null for plain issue markers; GetSheetClashMarkers passes one pair per
        /// clash that lands on the sheet.
        /// </summary>
        public MarkerCreateData(MarkerComponent marker, Vector2 pos, ClashPair? clashId = null)
        {
            info = new SheetIssuePins.IssueInfo(marker, clashId);
            this.pos = pos;
        }

        public IssueClashId GetId()
        {
            return info.GetId();
        }
    }

    // marker guid -> cached sheets
    private System.Collections.Generic.Dictionary<Guid, List<Sheet>> marker2Sheets =
        new System.Collections.Generic.Dictionary<Guid, List<Sheet>>();

    // sheet uuid -> cached markers
    private System.Collections.Generic.Dictionary<string, List<MarkerCreateData>> sheet2Markers =
        new System.Collections.Generic.Dictionary<string, List<MarkerCreateData>>();


    // issue -> clashId -> cached sheets
    private Dictionary<Guid, Dictionary<ClashPair, List<Sheet>>> issue2clash2Sheets =
        new Dictionary<Guid, Dictionary<ClashPair, List<Sheet>>>();

    // sheet uuid -> issue -> clashIds -> cached markers
    private Dictionary<string, Dictionary<Guid, List<MarkerCreateData>>> sheet2Issue2Clashes =
        new Dictionary<string, Dictionary<Guid, List<MarkerCreateData>>>();


    /// <summary>
    /// After this, the next query for any key rescans all sheets or markers.
    /// </summary>
    public void Clear()
    {
        marker2Sheets.Clear();
        sheet2Markers.Clear();

        issue2clash2Sheets.Clear();
        sheet2Issue2Clashes.Clear();
    }

    /// <summary>
    /// Returns the cached sheets with the sheet the marker was created on moved to the front.
    /// Example: cached [A, B, C] and the marker's sheet UUID is C gives index 2 and the result [C,
    /// A, B]; an index of 0 or -1 (not found) leaves the order unchanged.
    /// </summary>
    public List<Sheet> GetPossibleMarkerSheets(MarkerComponent markerComp, ClashPair? clashId)
    {
        // Copies the cached list, so the reordering below does not alter the stored order.
        List<Sheet> sheetDocs = new List<Sheet>(GetMarkerSheets(markerComp, clashId));

        if (markerComp != null)
        {
            vim.Marker.Sheet markerSheet = markerComp.selectedData.sheet;
            if (markerSheet != null)
            {
                int index = sheetDocs.FindIndex(s => s.UUID == markerSheet.UUID);
                if (index > 0)
                {
                    Sheet sd = sheetDocs[index];
                    sheetDocs.RemoveAt(index);
                    sheetDocs.Insert(0, sd);
                }
            }
        }
        return sheetDocs;
    }

    /// <summary>
    /// A null marker gets a new empty list that is not cached. With a clash pair the key is the
    /// pair inside a per-issue dictionary; without one it is the marker GUID in marker2Sheets. The
    /// returned list is the cached instance, so callers that modify it modify the cache.
    /// </summary>
    public List<Sheet> GetMarkerSheets(MarkerComponent markerComp, ClashPair? clashId)
    {
        if (markerComp == null)
            return new List<Sheet>();

        if (clashId != null)
        {
            // The per-issue inner dictionary is created on first use so CheckSheetsDict has
            // somewhere to store its result.
            if (issue2clash2Sheets.TryGetValue(markerComp.data.GUID, out Dictionary<ClashPair, List<Sheet>> id2Dict) == false)
            {
                id2Dict = new Dictionary<ClashPair, List<Sheet>>();
                issue2clash2Sheets[markerComp.data.GUID] = id2Dict;
            }
            return CheckSheetsDict(markerComp, clashId, clashId.Value, id2Dict);
        }
        else
        {
            return CheckSheetsDict(markerComp, clashId, markerComp.data.GUID, marker2Sheets);
        }
    }

    /// <summary>
    /// Computes a key's list once by testing every sheet from SheetsHelper.GetSheets. When that
    /// returns null, a new empty list is returned without caching, so a later call can still fill
    /// the entry. An empty result is cached, so a marker on no sheet is not rescanned until its
    /// entry is removed.
    /// </summary>
    List<Sheet> CheckSheetsDict<K>(MarkerComponent comp, ClashPair? clashId, K key, System.Collections.Generic.Dictionary<K, List<Sheet>> dict)
    {
        var sheets = SheetsHelper.GetSheets();
        if (sheets == null)
            return new List<Sheet>();

        if (comp == null)
            return new List<Sheet>();

        if (!dict.ContainsKey(key))
        {
            var markerSheets = new List<Sheet>();
            foreach (var sheetDoc in sheets)
            {
                if (BelongsToThisSheet(sheetDoc, comp, clashId, out Vector2 pos))
                    markerSheets.Add(new Sheet(sheetDoc.UUID, pos));
            }

            dict[key] = markerSheets;
            return dict[key];
        }

        return dict[key];
    }

    /// <summary>
    /// Fills marker2Sheets for every marker (plain, no clash) and then sheet2Markers for every
    /// sheet, logging the total number of sheet-marker hits and the elapsed seconds of each pass.
    /// With no sheets it returns before doing any work.
    /// </summary>
    public void CalculateFullCache()
    {
        var markers = Markers2.Instance.markers;
        var sheets = SheetsHelper.GetSheets();
        if (sheets == null)
            return;
        var rewinder = System.Diagnostics.Stopwatch.StartNew();
        var rew1 = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i<markers.Count; i++)
        {
            GetMarkerSheets(markers[i], null);
        }

        rew1.Stop();
        var rew2 = System.Diagnostics.Stopwatch.StartNew();
        var test = 0;
        for (int i = 0; i < sheets.Count; i++)
        {
            var shm = GetSheetMarkers(sheets[i], markers);
            // Sums the entries across all sheets; the total goes to the warning log below.
            test += shm.Count;
        }

        rew2.Stop();
        UnityEngine.Debug.LogWarning(test);


        rewinder.Stop();
        UnityEngine.Debug.LogError(" CalculateFullCache " + markers.Count + " markers to " + sheets.Count + " sheets :" + rewinder.Elapsed.TotalSeconds + " = "+ rew1.Elapsed.TotalSeconds +" + "+ rew2.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// Caches by sheet UUID, and markers is read only on the first call for that sheet; later calls
    /// return the stored list whatever list is passed. Entries are plain markers only (clashId
    /// null).
    /// </summary>
    public List<MarkerCreateData> GetSheetMarkers(ralveto.Project.Sheet sheetDoc, List<MarkerComponent> markers)
    {
        if (sheet2Markers.ContainsKey(sheetDoc.UUID) == false)
        {
            var sheetMarkers = new List<MarkerCreateData>();
            foreach (var comp in markers)
            {
                if (BelongsToThisSheet(sheetDoc, comp, null, out Vector2 markerPosOnSheet))
                    sheetMarkers.Add(new MarkerCreateData(comp, markerPosOnSheet));
            }
            sheet2Markers[sheetDoc.UUID] = sheetMarkers;
        }
        return sheet2Markers[sheetDoc.UUID];
    }

    /// <summary>
    /// Builds, per sheet and issue GUID, one entry for each of the issue's clashes whose position
    /// maps onto this sheet. Markers without clashes get a new empty list that is not cached.
    /// </summary>
    public List<MarkerCreateData> GetSheetClashMarkers(ralveto.Project.Sheet sheetDoc, MarkerComponent marker)
    {
        if (marker == null || marker.selectedData.HasClashes() == false)
            return new List<MarkerCreateData>();

        // The per-sheet dictionary is created on the first clash query for that sheet.
        if (sheet2Issue2Clashes.TryGetValue(sheetDoc.UUID, out var issues)==false)
        {
            issues = new Dictionary<Guid, List<MarkerCreateData>>();
            sheet2Issue2Clashes[sheetDoc.UUID] = issues;
        }

        if (issues.TryGetValue(marker.data.GUID, out var clashMarkers))
        {
            return clashMarkers;
        }

        clashMarkers = new List<MarkerCreateData>();
        int clashesCount = marker.selectedData.GetClashesCount();
        // Each index from 0 to count-1 becomes a ClashPair and is tested separately; with three
        // clashes, three pairs are checked and only those that map onto the sheet are kept.
        for (int clashIndex = 0; clashIndex < clashesCount; clashIndex++)
        {
            ClashPair clashId = marker.selectedData.CreateClashIDs(clashIndex);
            if (BelongsToThisSheet(sheetDoc, marker, clashId, out Vector2 clashVisualPos))
                clashMarkers.Add(new MarkerCreateData(marker, clashVisualPos, clashId));
        }
        issues[marker.data.GUID] = clashMarkers;
        return clashMarkers;
    }

    /// <summary>
    /// True only when sheet data exists and carries a non-empty PortId.
    /// </summary>
    bool HasPortId(vim.Marker.Sheet sheetData)
    {
        if (sheetData == null)
            return false;
        return !string.IsNullOrEmpty(sheetData.PortId);
    }

    // Checks if the specific marker belongs to this sheet originally (from when the issue\clash was created)
    bool BelongsToThisSheet(ralveto.Project.Sheet sheetDoc, MarkerComponent markerComp, ClashPair? clashId, out Vector2 pos)
    {
        // Three branches: markers created on a sheet, clash positions, and plain scene markers.
        // pos stays default whenever the method returns false.
        pos = default;
        var sheet = sheetDoc.sheet;
        var marker = markerComp.selectedData;
        var vimMarkerSheet = marker.sheet;

        // Marker created on a sheet: it matches this sheet by UUID, or by the older Guid field.
        if (marker.IsMarkerCreatedOnSheet())
        {
            bool isSameSheet = false;
            if (isSameSheet == false && string.IsNullOrEmpty(vimMarkerSheet.UUID) == false)
            {
                if (sheetDoc.UUID == vimMarkerSheet.UUID)
                    isSameSheet = true;
            }

            // backwards compatibility
            if (isSameSheet == false && string.IsNullOrEmpty(vimMarkerSheet.Guid) == false)
            {
                if (sheetDoc.UUID == vimMarkerSheet.Guid)
                    isSameSheet = true;
            }

            // On the marker's own sheet, it tries to map the 3D issue position through the
            // recorded viewport. If the port id, issue position, sheet or viewport is missing, or
            // the transform fails, it uses the stored ViewMarker point instead, so this branch
            // always returns true.
            if (isSameSheet)
            {
                if (HasPortId(vimMarkerSheet))
                {
                    if (markerComp.issuePos != null)
                    {
                        if (sheet != null)
                        {
                            var vp = sheet.viewPorts.Find(p => p.Id == vimMarkerSheet.PortId);
                            if (vp != null)
                            {
                                if (sheetDoc.TransformScenePosition2Sheet(markerComp.issuePos.Value, out pos, vp, false))
                                {
                                    return true;
                                }
                            }
                        }

                    }
                }

                pos = vimMarkerSheet.ViewMarker.ToV2();
                
                return true;
            }


            // On any other sheet, the 3D issue position is transformed without a specific
            // viewport.
            if (markerComp.issuePos != null)
            {
                if (sheetDoc.TransformScenePosition2Sheet(markerComp.issuePos.Value, out pos, null, false))
                {
                    return true;
                }
            }
        }
        else if (clashId != null)
        {
            // Clash case: the clash item's 3D center is mapped onto the sheet; no center means no
            // hit.
            var pos3d = marker.GetClashItemCenter(clashId.Value);
            if (pos3d != null)
                if (sheetDoc.TransformScenePosition2Sheet(pos3d.Value, out pos, null, false))
                    return true;
        }
        else
        {
            // Plain scene marker: first the in-scene projection, which succeeds only for a marker
            // tied to a 3D view of this same sheet, then the general transform. Both need the
            // issue position and the sheet object.
            if (markerComp.issuePos != null && sheet != null)
            {
                if (ProjectOnSheetInScene(sheetDoc, markerComp, markerComp.issuePos.Value, out pos))
                    return true;
            }

            if (markerComp.issuePos != null && sheet != null)
            {
                if (sheetDoc.TransformScenePosition2Sheet(markerComp.issuePos.Value, out pos, null, false))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a plane through the marker's recorded 3D position, facing the port's view direction.
    /// It moves the issue point onto that plane, then shifts it along the normal by the port
    /// origin's signed distance to the plane, and converts the result to sheet coordinates.
    /// </summary>
    bool ProjectOnSheetInScene(ralveto.Project.Sheet sheetDoc, MarkerComponent markerComp, Vector3 issuePos, out Vector2 pos)
    {
        pos = Vector2.zero;

        SSheet sheet = sheetDoc.sheet;
        vim.Marker marker = markerComp.selectedData;
        vim.Marker.Sheet vimMarkerSheet = marker.sheet;
        // only non clashes markers and only on the same sheet
        if (marker.HasClashes() == false && vimMarkerSheet != null && vimMarkerSheet.Is3d && vimMarkerSheet.UUID == sheetDoc.UUID)
        {
            var port = sheet.GetViewPort(vimMarkerSheet.PortId);
            if (port != null)
            {
                var viewDir = SheetsHelper.GetPortViewDir(sheetDoc, port);
                                                                          // the original marker pos project onto the plane which is sheet normal at same 3D pos,
                var plane = new Plane(viewDir, vimMarkerSheet.Position3d.ToV3());

                // Maybe we have camera, do raycast from camera instead

                if (marker.Camera != null && MarkupHelper.Math2d.ApproximatelySame(marker.Camera.Position.ToV3(), issuePos))
                {
                    Vector3 dir = marker.Camera.Forward.ToV3();

                    Ray ray = new Ray(issuePos, dir);
                    if (plane.Raycast(ray, out float distance))
                    {
                        // Project the marker along the portViewDir onto the sheet plane

                        Vector3 rayPos1 = ray.origin + distance * ray.direction;


                        Vector3 sheetPos = SheetsHelper.GetPortOrigin(sheetDoc, port);
                        float sheetPosDist = plane.GetDistanceToPoint(sheetPos); // from 3D sheet position to sheet plane

                        rayPos1 +=  viewDir * sheetPosDist;

                        // No viewport is passed here, whereas the perpendicular branch below
                        // passes the port.
                        if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, rayPos1, out pos, null, true))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // Signed distance example: a point 5 units in front of the plane gives dist 5,
                    // and subtracting 5 times the normal puts it on the plane; a port origin 2
                    // units behind then adds -2 times the normal.
                    var dist = plane.GetDistanceToPoint(issuePos);
                    Vector3 pos3d = issuePos - dist * plane.normal; // Didn't raycast, just calc vertical distance from the sheet (viewDir)

                    Vector3 sheetPos = SheetsHelper.GetPortOrigin(sheetDoc, port);
                    float sheetPosDist = plane.GetDistanceToPoint(sheetPos); // from 3D sheet position to sheet plane
                    pos3d += plane.normal * sheetPosDist;

                    if (SheetsHelper.TransformScenePosition2Sheet(sheetDoc, pos3d, out pos, port, true))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Removes before adding because AddDocuments skips sheets already in a marker's list; in the
    /// other order, changed sheets would keep their old positions.
    /// </summary>
    public void HandleDocumentsChanged(List<ralveto.Project.Sheet> docs)
    {
        RemoveDocuments(docs);
        AddDocuments(docs);
    }

    /// <summary>
    /// Extends only markers already present in marker2Sheets. Entries in sheet2Markers for the new
    /// sheets are built later by GetSheetMarkers. The clash cache is cleared even when docs is
    /// empty.
    /// </summary>
    public void AddDocuments(List<ralveto.Project.Sheet> docs)
    {
        issue2clash2Sheets.Clear(); // We don'r care about clashes - just default behavior


        if (docs.Any() == false)
            return;

        foreach (var newDoc in docs)
        {
            foreach (var mrkGuid in marker2Sheets.Keys)
            {
                // Resolves the live component by GUID; cached GUIDs with no current component are
                // skipped and keep their entry.
                var comp = Markers2.Instance.markers.Find(comp => comp.data.GUID == mrkGuid);
                if (comp == null)
                    continue;


                // marker -> cached sheets
                var sheets = marker2Sheets[mrkGuid];
                if (sheets != null)
                {
                    if (sheets.Exists(sh=>sh.UUID == newDoc.UUID))
                        continue;
                }

                // A marker whose cached list is null is tested but not updated.
                if (BelongsToThisSheet(newDoc, comp, null, out Vector2 markerPos))
                    if(sheets != null)
                        sheets.Add(new Sheet(newDoc.UUID, markerPos));
            }
        }
    }

    /// <summary>
    /// Returns on an empty list before clearing the clash cache. Otherwise it removes the given
    /// sheets from every marker's list and drops their per-sheet caches, so they are rebuilt on
    /// demand.
    /// </summary>
    public void RemoveDocuments(List<ralveto.Project.Sheet> docs)
    {
        if (docs.Any() == false)
            return;

        issue2clash2Sheets.Clear(); // We don'r care about clashes - just default behavior

        foreach (var sheets in marker2Sheets.Values)
        {
            if (sheets != null)
                sheets.RemoveAll(sh => docs.Exists(removedDoc => removedDoc.UUID == sh.UUID));
        }

        foreach (var removedDoc in docs)
        {
            sheet2Markers.Remove(removedDoc.UUID);
            sheet2Issue2Clashes.Remove(removedDoc.UUID);
        }
    }

    /// <summary>
    /// Adds the marker only to sheets already cached in sheet2Markers, and skips sheets that
    /// already hold its GUID, so a second call adds no duplicates. marker2Sheets is not touched
    /// here.
    /// </summary>
    public void IncludeNewMarkerIntoSheetsCache(MarkerComponent comp)
    {
        foreach (var sheomkvp in sheet2Markers)
        {
            if (sheomkvp.Value.Exists(m => m.marker.data.GUID == comp.data.GUID) == false)
            {
                var docUUId = sheomkvp.Key;
                var sheetDoc = SheetsHelper.GetSheetDocByUUID(docUUId);
                if(sheetDoc != null)
                    if (BelongsToThisSheet(sheetDoc, comp, null, out Vector2 markerPos))
                        sheomkvp.Value.Add(new MarkerCreateData(comp, markerPos));
            }
        }
    }

    /// <summary>
    /// The removal also deletes the marker2Sheets entry and this sheet2Markers entry, so the
    /// include step finds no existing entry and recomputes the marker's positions.
    /// </summary>
    public void RefreshMarkerCache(MarkerComponent marker)
    {
        RemoveMarkersFromSheetsCache(new List<MarkerComponent>() { marker });
        IncludeNewMarkerIntoSheetsCache(marker);
    }

    /// <summary>
    /// Called when markers were destroyed (removed from cache)
    /// </summary>
    /// <param name="comps"></param>
    public void RemoveMarkersFromSheetsCache(List<MarkerComponent> comps)
    {
        // If any removed marker has clashes, the whole clash cache is dropped rather than just
        // those issues.
        if (comps.Exists(c => c.selectedData.HasClashes()))
        {
            sheet2Issue2Clashes.Clear(); // We don'r care about clashes - just default behavior
        }

        foreach (var comp in comps)
        {
            // GetMarkerSheets computes the marker's sheet list if it is not cached yet, which
            // tells the loop which sheet lists to prune; only the first matching entry in each is
            // removed.
            foreach (var sh in GetMarkerSheets(comp, null))
            {
                if (sheet2Markers.TryGetValue(sh.UUID, out List<MarkerCreateData> items))
                {
                    var itemIndex = items.FindIndex(m => m.marker.data.GUID == comp.data.GUID);
                    if (itemIndex >= 0)
                    {
                        items.RemoveAt(itemIndex);
                    }
                }
            }
            marker2Sheets.Remove(comp.data.GUID);
        }
    }
}


/// <summary>
/// currentClash and clashIndex change only through SetCurrentData; the Handle methods, GetParams
/// and GetSectionBox all read that pair.
/// </summary>
public class IssueTrackerClashOperation {
    public vim.Marker currentClash {get; private set;}
    public int? clashIndex {get; private set;}
    
    public bool Exists => currentClash!=null;
    
    /// <summary>
    /// With no tree model it reports OK without applying anything, but still records the marker
    /// with a null index.
    /// </summary>
    public async Task<SceneBuilder.TreeModelResult> ApplyClashAllAsync(vim.Marker marker, List<SceneBuilder.ClashV50> clashes, bool redClashOpaque,
        SceneBuilder.TreeModelCancelToken cancelToken) {
        var tm = model;
        var r = tm != null ? await tm.ApplyClashAllAsync(marker, clashes, redClashOpaque, cancelToken) : SceneBuilder.TreeModelResult.OK;
        SetCurrentData(marker, null);
        return r;
    }    
    
    /// <summary>
    /// Records the applied clash's index after the tree model call finishes.
    /// </summary>
    public async Task<SceneBuilder.TreeModelResult> ApplyClashOneAsync(vim.Marker marker, SceneBuilder.ClashSingleV50 clashData, bool redClashOpaque,
        SceneBuilder.TreeModelCancelToken cancelToken) {
        var tm = model;
        var r = tm != null ? await tm.ApplyClashOneAsync(marker, clashData, redClashOpaque, cancelToken) : SceneBuilder.TreeModelResult.OK;
        SetCurrentData(marker, clashData.index);
        return r;
    }
    
    /// <summary>
    /// Records the state before the tree model call. Each ClashV70 becomes a ClashV60 with the same
    /// color and opacity and the entities of its items; null Items give null Entities.
    /// </summary>
    public async Task<SceneBuilder.TreeModelResult> ApplyClashesNew(vim.Marker marker, int? clashIndex, List<SceneBuilder.ClashV70> clashColors,
        SceneBuilder.TreeModelCancelToken cancelToken) {
        SetCurrentData(marker, clashIndex);

        var tm = SceneBuilder.Instance?.TreeModel;
        if (tm != null)
            return await tm.ApplyClashesAsync(clashColors.ConvertAll(c => new SceneBuilder.ClashV60 { color = c.color, IsOpaque = c.IsOpaque, Entities = c.Items?.ConvertAll(i => i.Entity) }), cancelToken);
        return SceneBuilder.TreeModelResult.OK;
    }

    void SetCurrentData(vim.Marker marker, int? index) {
        currentClash = marker;
        clashIndex = index;
    }
    /// <summary>
    /// Resets the model's clashes if a model exists, then forgets the marker and index.
    /// </summary>
    public void Clear() {
        model?.ResetClashes();
        SetCurrentData(null, null);
    }
    /// <summary>
    /// Counts rclash items when rclash is set and clash items otherwise; null when there is no
    /// current marker or no item list.
    /// </summary>
    public int? ClashCount() {
        if (currentClash?.rclash != null)
            return currentClash?.rclash?.Items?.Count;
        return currentClash?.clash?.Items?.Count;
    }
    
    public async Task<SceneBuilder.TreeModelResult> SelectClashesAndExpandToSelectionAsync() {
        if (currentClash != null) {
            return await HelperV5.SelectClashesAndExpandToSelectionAsync(currentClash, clashIndex);
        }

        return SceneBuilder.TreeModelResult.OK;
    }
    /// <summary>
    /// Queues the isolation change as a tree-model operation and waits for its result, then
    /// switches back to the issue using the same clash id.
    /// </summary>
    public async Task<amazon.lib.Result> HandleClashIsolationClick() {
        if (currentClash != null) {
            var clashId = GetClashID();
            var ret = await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation(
                "HandleClashVisualClick: ChangeClashIsolateionButKeepEverythingElse",
                () => ClashHelper.ChangeClashIsolationButKeepEverythingElse(currentClash, clashId));

            SwitchbackHelper.SwitchbackIssue(currentClash, clashId, false);
            return ret;
        }

        return amazon.lib.Result.Ok;
    }
    
    /// <summary>
    /// Turns the recorded index into a ClashPair; null if either the marker or the index is
    /// missing.
    /// </summary>
    ClashPair? GetClashID() {
        ClashPair? clashID = null;
        if (currentClash != null)
            if (clashIndex != null)
                clashID = MarkersHelper.CreateClashIDs(currentClash, clashIndex.Value);
        return clashID;
    }

    public async Task<amazon.lib.Result> HandleClashOpaqueToggleClick() {
        if (currentClash != null) {
            var clashId = GetClashID();
            return await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("HandleClashOpaqueToggleClick",
                (cancelToken) => ClashHelper.ApplyClashes(cancelToken, currentClash, clashId));
        }
        return amazon.lib.Result.Ok;
    }
    
    // Returns null if can't get section box
    public List<vim.Marker.Plane> GetSectionBox() {
        // Only exactly six planes count as a section box; any other count, or a null list, returns
        // null.
        if(Exists)
            if (currentClash?.Sectioncuts?.Count == 6) 
                return currentClash.Sectioncuts;
        return null;
    }

    /// <summary>
    /// Unlike the other handlers, this runs synchronously and returns no result.
    /// </summary>
    public void HandleClashSectionBoxClick() {
        if (currentClash != null) {
            var clashId = GetClashID();
            ClashHelper.ApplyClashSectionSettings(currentClash);

            SwitchbackHelper.SwitchbackIssue(currentClash, clashId, false);
        }
    }

    public (vim.Marker, ClashPair?) GetParams() {
        return (currentClash, GetClashID());
    }

    /// <summary>
    /// Looked up from the SceneBuilder instance on every access; null when there is no instance.
    /// </summary>
    public SceneBuilder.ITreeModel model => SceneBuilder.Instance?.TreeModel;
    
    /// <summary>
    /// Acts on the GUI list's selected issue and clash id rather than the recorded currentClash,
    /// and does not update the recorded state. The statistic is recorded before the operation is
    /// queued.
    /// </summary>
    public async Task ApplyCurrentIssueClash() {
        var markersList = Singleton<GUIMarkersList>.Instance;
        var issue = markersList.selectedIssue;
        if (issue != null && issue.selectedData.HasClashes()) {
            Statistics.AddStat(StatActionType.IssueApplyClash);
            await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("HandleClashesOperationToggleClick",
                (cancelToken) => ClashHelper.ApplyClashes(cancelToken, issue.selectedData, markersList.selectedClashId));
        }
    }
}
