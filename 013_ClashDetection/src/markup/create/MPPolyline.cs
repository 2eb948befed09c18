/*
 * Editable polyline markup shape. Its vertices live in innerData, and the drawn selection is a
 * pool of lines, one per edge, plus an optional snap marker on the second-to-last vertex. The
 * toggle methods set selectionChanged, and DrawSelection redraws only while that flag is set, then
 * clears it. Each vertex is also a handle, so dragging handle i moves vertex i. PositionData holds
 * a copy of the vertices, used to save and restore the shape's position.
 */
using aux;
using static aux.MarkupHelper;
using vim;
using System.Collections.Generic;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

namespace markup.create {
public class MPPolyline : SingleEditableMarkupShape<PolylineMarkupData> {
    public Vector2 position;
    public Vector2 size;

    public override StatActionType? StatisticsEvent {
        get { return StatActionType.CREATED_POLYLINE; }
    }

    protected override string SavePropsKey {
        get { return "openPolyline"; }
    }

    public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
    private bool drawSnap = false;
    private bool drawLastEdge = true;
    private ISnap spawnedSnap;
    private Vector2[] vertices {
        get { return innerData.vertices; }
    }

    public MPPolyline (PolylineMarkupData baseData, IUIData auxData) : base (baseData, auxData) {
    }

    /// <summary>
    /// A polyline with two or fewer vertices, or none at all, gives no position snapshot (null).
    /// Otherwise the vertices are copied into PositionData.
    /// </summary>
    protected override IPositionData GetCurrentPositionData() {
        if (vertices != null && vertices.Length > 2) {
            return new PositionData(vertices);
        } else {
            return null;
        }
    }

    public override void SetPositionFromData(IPositionData pData) {
        PositionData polylinePDAta = pData as PositionData;
        if (polylinePDAta != null) {
            SetPosition(polylinePDAta.vertices);
        }
    }

    public void SetPosition(Vector2[] vertices) {
        innerData.SetPosition(vertices);
    }

    /// <summary>
    /// Only a real change sets selectionChanged, so repeating the same value does not force
    /// DrawSelection to redraw.
    /// </summary>
    public void ToggleDrawLastEdge(bool drawLastEdge) {
        if (this.drawLastEdge != drawLastEdge) {
            this.drawLastEdge = drawLastEdge;
            selectionChanged = true;
        }
    }

    /// <summary>
    /// This also sets refreshRect. Turning snap off recycles the marker at once instead of waiting
    /// for DrawSelection.
    /// </summary>
    public void ToggleDrawSnapAroundEndPoint(bool drawSnap) {
        if (this.drawSnap != drawSnap) {
            this.drawSnap = drawSnap;
            selectionChanged = true;
            refreshRect = true;
            if (!drawSnap && spawnedSnap != null)
                RecycleSnap();
        }
    }

    protected void RecycleSnap() {
        if (spawnedSnap != null) {
            spawnedSnap.Recycle();
            spawnedSnap = null;
        }
    }

    public override Vector2 GetMassCenter() {
        return Math2d.GetMassCenter(vertices);
    }

    /// <summary>
    /// Both toggles go through their setters, so each one flags a redraw if it was on.
    /// </summary>
    public override void ClearView() {
        base.ClearView();
        ToggleDrawLastEdge(false);
        ToggleDrawSnapAroundEndPoint(false);
    }

    public override void DrawSelection() {
        if (!selectionChanged)
            return;
        selectionChanged = false;

        Edge[] edgesWOClipping = new Edge[innerData.edges.Length];

        for (int i = 0; i < edgesWOClipping.Length; i++) {
            edgesWOClipping[i] = innerData.edges[i];
        }
        // Lines are pooled one per edge. When the count no longer matches, every line is recycled
        // and respawned and refreshRect is set. For example, 3 pooled lines and 4 edges means 3
        // are recycled and 4 are spawned.
        if (spawnedLines.Count != edgesWOClipping.Length) {
            foreach (var sl in spawnedLines) {
                sl.Recycle();
            }

            spawnedLines.Clear();

            for (int i = 0; i < edgesWOClipping.Length; i++) {
                var sl = uidata.SpawnLine();
                spawnedLines.Add(sl);
            }
            refreshRect = true;
        }
        // The marker is spawned or recycled here to match drawSnap before it is positioned.
        if (drawSnap && spawnedSnap == null) {
            spawnedSnap = uidata.SpawnSnap();
        } else if (!drawSnap && spawnedSnap != null) {
            RecycleSnap();
        }
        // Marks the second-to-last vertex, so at least two vertices are needed. With fewer, the
        // snap is not positioned.
        if (drawSnap && vertices.Length > 1) {
            // With 5 vertices this marks vertices[3], converted from relative to GUI coordinates.
            var sp = relative2gui(vertices[vertices.Length - 2]);
            spawnedSnap.SetPosition(sp);
        }
        PositionLines(edgesWOClipping, spawnedLines);
        if (isHandlesVisible)
            RedrawHandles();
    }

    public override void Move(Vector2 offset) {
        innerData.Move(offset);
    }

    #region handles
    /// <summary>
    /// The handle index is the vertex index, and out-of-range handles are ignored. The vertex is
    /// changed in place, then the same array is passed to SetPosition so that innerData applies the
    /// new position.
    /// </summary>
    public override void DragHandle(Vector2 p1, Vector2 p2, int handle) {
        if (handle < 0 || handle >= vertices.Length)
            return;
        Vector2 offset = p2 - p1;
        vertices[handle] = vertices[handle] + offset;
        SetPosition(vertices);
    }

    public override Vector2 GetHandlePosition(HandleIndex handle) {
        return vertices[handle.val];
    }

    protected override int InnerGetHandlesCount() {
        return vertices.Length;
    }
    #endregion

    /// <summary>
    /// Frees the pooled edge lines and the snap marker together with the base selection.
    /// </summary>
    protected override void ReleaseSelection() {
        base.ReleaseSelection();
        RecycleItems(spawnedLines);
        RecycleSnap();
    }

    public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData) {
        inspectors.HandleShowPolyline(this, dummyInspector, openData);
    }

    [System.Serializable]
    public class PositionData : IPositionData {
        public Vector2[] vertices;

        /// <summary>
        /// The vertices are copied one by one, so later in-place edits such as DragHandle's do not
        /// change a saved snapshot.
        /// </summary>
        public PositionData(Vector2[] pvertices) {
            vertices = new Vector2[pvertices.Length];
            for (int i = 0; i < pvertices.Length; i++) {
                vertices[i] = pvertices[i];
            }
        }
    }
}
}
