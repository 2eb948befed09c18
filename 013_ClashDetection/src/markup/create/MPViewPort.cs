/*
 * Axis-aligned rectangle markup without rotation: the center and size live in innerData, and every
 * setter here passes rotation 0. Its handles reuse MPRect's static layout, two per polygon edge,
 * and DragHandle applies the mouse offset directly in world axes. Selection lines are spawned once
 * and repositioned whenever selectionChanged is set. OnMouseUp turns negative sizes positive, as
 * MPRect does.
 */
using UnityEngine;
using static aux.MarkupHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup.create {
public class MPViewPort : SingleEditableMarkupShape<ViewportMarkupData> {
    public override StatActionType? StatisticsEvent {
        get { return StatActionType.CREATED_RECT; }
    }

    protected override string SavePropsKey {
        get { return "MPViewPort"; }
    }

    public Vector2 center {
        get { return innerData.position; }
    }

    public Vector2 size {
        get { return innerData.size; }
    }

    public Polygon polygon {
        get { return innerData.polygon; }
    }

    /// <summary>
    /// Rotation is stored as 0, and SetPositionFromData reads back only position and size.
    /// </summary>
    protected override IPositionData GetCurrentPositionData() {
        return new PositionData(center, size, 0.0f);
    }

    public override void SetPositionFromData(IPositionData pData) {
        PositionData rectPDAta = pData as PositionData;
        if (rectPDAta != null) {
            SetPosition(rectPDAta.position, rectPDAta.size);
        }
    }

    public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();

    const int HANDLE_MAX = 8;
    public MPViewPort (ViewportMarkupData baseData, IUIData data) : base (baseData, data) {
    }

    /// <summary>
    /// Recolors only lines that already exist. DrawSelection spawns lines only while the list is
    /// empty, so lines spawned after this call keep their default color.
    /// </summary>
    public void SetSelectionColor(Color col) {
        foreach (var sl in spawnedLines) {
            sl.SetSelectionColor(col);
        }
    }

    public void SetPosition(Vector2 positionCenter, Vector2 pSize) {
        innerData.SetPosition(positionCenter, pSize, 0.0f);
    }

    #region handles
    public override Vector2 GetMassCenter() {
        return center;
    }

    public override void DrawSelection() {
        if (!selectionChanged)
            return;
        selectionChanged = false;
        if (!spawnedLines.Any()) {
            for (int i = 0; i < polygon.vcount; i++) {
                var sl = uidata.SpawnLine();
                
                spawnedLines.Add(sl);
            }
            refreshRect = true;
        }
        PositionLines(polygon.edges, spawnedLines);
        if (isHandlesVisible)
            RedrawHandles();
    }

    public override void Move(Vector2 offset) {
        // Moves by shifting the center through SetPosition, which keeps rotation at 0.
        SetPosition(center + offset, size);
    }

    /// <summary>
    /// Same handle layout as MPRect but with no rotation, so the offset is used in world axes as it
    /// is. For example, handle 4 dragged by (2, 1) moves the center by (1, 0.5) and grows the size
    /// by (2, 1). Indices 8 and above fall to default and are ignored.
    /// </summary>
    public override void DragHandle(Vector2 p1, Vector2 p2, int handle) {
        if (handle < 0)
            return;
        Vector2 offset = p2 - p1;
        switch (handle) {
        case 0:
            //center  move by half of offset
            //size minus offset
            SetPosition(center + (offset / 2.0f), size - offset);
            break;
        case 1:
            //size x not changed
            Vector2 normOffset1 = new Vector2(0.0f, offset.y);
            Vector2 centerOffset = normOffset1 / 2.0f;
            SetPosition(center + centerOffset, size - normOffset1);
            break;
        case 2:
            Vector2 EO = new Vector2(offset.x, -offset.y);
            SetPosition(center + offset / 2.0f, size + EO);
            break;
        case 3:
            //size y not changed
            Vector2 normOffset3 = new Vector2(offset.x, 0.0f);
            Vector2 centerOffset3 = normOffset3 / 2.0f;

            SetPosition(center + centerOffset3, size + normOffset3);
            break;
        case 4:
            SetPosition(center + offset / 2.0f, size + offset);
            break;
        case 5:
            //size x not changed
            Vector2 normOffset5 = new Vector2(0.0f, offset.y);
            Vector2 centerOffset5 = normOffset5 / 2.0f;

            SetPosition(center + centerOffset5, size + normOffset5);
            break;
        case 6:
            Vector2 RM = new Vector2(-offset.x, offset.y);
            SetPosition(center + offset / 2.0f, size + RM);
            break;
        case 7:
            //size y not changed
            Vector2 normOffset7 = new Vector2(offset.x, 0.0f);
            Vector2 centerOffset7 = normOffset7 / 2.0f;
            SetPosition(center + centerOffset7, size - normOffset7);
            break;
        default:
            return;
        }
    }

    public override void OnMouseUp() {
        base.OnMouseUp();

        //Normalize size
        Vector2 normalSize = size;
        bool wasApplied = false;
        if (normalSize.x < 0) {
            normalSize.x = -normalSize.x;
            wasApplied = true;
        }

        if (normalSize.y < 0) {
            normalSize.y = -normalSize.y;
            wasApplied = true;
        }

        if (wasApplied) {
            SetPosition(center, normalSize);
        }
    }

    public override bool IsRotationHandler(int handleIndx) {
        return false;
    }

    public override bool IsClickedOnText(Vector2 pos) {
        return false;
    }

    public override bool IsClicked(Vector2 pos) {
        // A click counts if pos is within lineThreshold of any edge or inside the polygon, so the
        // whole area is clickable and not just the border.
        for (int i = 0; i < polygon.edges.Length; i++) {
            if (Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold)) {
                return true;
            }
        }

        if (polygon.IsPointInside(pos)) {
            return true;
        }

        return false;
    }

    protected override int InnerGetHandlesCount() {
        // Two handles per edge, a corner and a middle, indexed the way MPRect.GetHandlePosition
        // expects.
        return polygon.edges.Length * 2;
    }

    public override Vector2 GetHandlePosition(HandleIndex handle) {
        return MPRect.GetHandlePosition(handle, polygon);
    }
    #endregion

    protected override void ReleaseSelection() {
        base.ReleaseSelection();
        RecycleItems(spawnedLines);
    }

    public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData) {
    }

    [Serializable]
    public class PositionData : IPositionData {
        public Vector2 position;
        public Vector2 size;
        public float rotation;

        public Vector2 positionJoint;
        public Vector2 positionEnd;

        public PositionData(Vector2 position, Vector2 size, float rotation) {
            this.position = position;
            this.size = size;
            this.rotation = rotation;
        }
    }
}
}
