/*
 * Editable rectangle markup that also serves text and ellipse shapes, chosen by innerData.type.
 * The center, size and rotation in degrees are kept in innerData. It has nine handles: four
 * corners and four edge middles taken from the polygon, plus a rotation handle beyond the edge at
 * index 2, joined to it by a line. DragHandle turns mouse offsets into the shape's unrotated
 * frame, so resizing works the same at any angle, and it records the rotation start on the first
 * call of a drag. OnMouseUp ends the drag and makes the size positive again. DrawSelection redraws
 * the lines, handles and rotation helper only while selectionChanged is set.
 */
using aux;
using static aux.MarkupHelper;
using vim;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

namespace markup.create {
public class MPRect : SingleEditableMarkupShape<RectMarkupData>, ICreatableByDrag {

    public Vector2 Position {
        get { return position; }
    }

    public Vector2 Size {
        get { return size; }
    }

    public override StatActionType? StatisticsEvent {
        get {
            switch (type) {
            case eRectType.RECT:
                return StatActionType.CREATED_RECT;
            case eRectType.TEXT:
                return StatActionType.CREATED_TEXT;
            case eRectType.ELLIPSE:
                return StatActionType.CREATED_ELLIPSE;
            // Types other than the three listed fall back to the rect event. SavePropsKey below
            // falls back to "rect" in the same way.
            default:
                return StatActionType.CREATED_RECT;
            }
        }
    }

    protected override string SavePropsKey {
        get {
            switch (type) {
            case eRectType.RECT:
                return "rect";
            case eRectType.TEXT:
                return "text";
            case eRectType.ELLIPSE:
                return "ellipse";
            default:
                return "rect";
            }
        }
    }

    protected override IPositionData GetCurrentPositionData() {
        return new PositionData(position, size, rotation);
    }

    public override void SetPositionFromData(IPositionData pData) {
        PositionData rectPDAta = pData as PositionData;
        if (rectPDAta != null) {
            SetPosition(rectPDAta.position, rectPDAta.size, rectPDAta.rotation);
        }
    }

    /// <summary>
    /// Even indices are corners and odd indices are edge middles. This matches the static
    /// GetHandlePosition, which maps index i to edges[i / 2]: its start point when i is even, its
    /// middle when i is odd. For example, TOP_MIDDLE = 3 gives the middle of edges[1].
    /// ROTATION_HANDLE comes after the eight polygon handles, which is why HANDLES_COUNT is 9.
    /// </summary>
    private const int BOTTOM_LEFT = 0;
    private const int LEFT_MIDDLE = 1;
    private const int TOP_LEFT = 2;
    private const int TOP_MIDDLE = 3;
    private const int TOP_RIGHT = 4;
    private const int RIGHT_MIDDLE = 5;
    private const int BOTTOM_RIGHT = 6;
    private const int BOTTOM_MIDDLE = 7;
    private const int ROTATION_HANDLE = 8;
    private const int HANDLES_COUNT = 9;

    public eRectType type {
        get { return innerData.type; }
    }

    public Vector2 position {
        get { return innerData.position; }
    }

    public Vector2 size {
        get { return innerData.size; }
    }

    public float rotation {
        get { return innerData.rotation; }
    }

    public float rotationRad {
        get { return innerData.rotationRad; }
    }

    public Polygon polygon {
        get { return innerData.polygon; }
    }

    public static MPRect CreateDummy(eRectType type, IUIData auxData) {
        return new MPRect(RectMarkupData.CreateDummy((type)), auxData);
    }

    public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
    /// <summary>
    /// This line joins an edge middle to the rotation handle. RedrawHandles spawns it lazily, and
    /// ClearHandles and ReleaseSelection recycle it.
    /// </summary>
    ISelectionLine rotationHandleLine;
    private bool isDrawRotationHandler = false;
    /// <summary>
    /// End point of the rotation helper line drawn while rotating. It is either the raw mouse
    /// position or that position projected onto the snapped direction.
    /// </summary>
    private Vector2 lastSnappingMousePos = Vector2.zero;

    public MPRect (RectMarkupData baseData, IUIData auxData) : base (baseData, auxData) {
    }

    public void SetPosition(Vector2 positionCenter, Vector2 pSize, float pRotation) {
        innerData.SetPosition(positionCenter, pSize, pRotation);
    }

    /// <summary>
    /// Moves this corner while keeping the opposite corner at bottomLeft and the rotation
    /// unchanged. The diagonal is turned by -rotationRad into the unrotated frame, where it becomes
    /// the new size; its components may be negative until OnMouseUp. The center is the midpoint of
    /// the two world-space corners.
    /// </summary>
    private void Set_TOP_RIGHT_PositionWithSameRotation(Vector2 bottomLeft, Vector2 topRight) {
        Vector2 rightTopWithRotation = Math2d.RotateVertex(topRight - bottomLeft, -rotationRad);
        // With Shift held, the local diagonal is made square from its larger absolute component
        // while each sign is kept, so (4, -2) becomes (4, -4). It is then rotated back so that
        // topRight lands on the squared corner.
        if (IsShift()) {
            Vector2 pos = rightTopWithRotation;
            Vector2 restrictedSize;
            if (Mathf.Abs(pos.x) > Mathf.Abs(pos.y)) {
                restrictedSize = new Vector2(pos.x, Mathf.Sign(pos.y) * Mathf.Abs(pos.x));
            } else {
                restrictedSize = new Vector2(Mathf.Sign(pos.x) * Mathf.Abs(pos.y), pos.y);
            }
            Vector2 restrictedTopRightWRotation = Math2d.RotateVertex(restrictedSize, rotationRad);
            topRight = bottomLeft + restrictedTopRightWRotation;
            rightTopWithRotation = restrictedSize;
        }
        SetPosition((topRight + bottomLeft) / 2.0f, rightTopWithRotation, rotation);
    }

    #region handles
    public override Vector2 GetMassCenter() {
        return position;
    }

    public override void DrawSelection() {
        if (!selectionChanged)
            return;
        selectionChanged = false;
        // Edge lines are spawned only while the list is empty, one per polygon vertex. After that
        // they are reused and repositioned on every redraw.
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
        // While rotating, the helper runs from the center to lastSnappingMousePos, both converted
        // to GUI coordinates.
        if (isDrawRotationHandler) {
            var positionGUI = relative2gui(position);
            var mousePosGUI = relative2gui(lastSnappingMousePos);
            DrawRotationHelper(positionGUI, mousePosGUI);
        }
    }

    public override void Move(Vector2 offset) {
        innerData.Move(offset);
    }

    public override void DragHandle(Vector2 p1, Vector2 p2, int handle) {
        if (handle < 0)
            return;
        // The first call of a drag records the start state: a point one unit from the center in
        // the current rotation direction, plus the starting rotation. OnMouseUp clears isDrag, so
        // the next drag records these afresh. Rotation is then measured from this start and not
        // added up step by step.
        if (!isDrag) {
            startingRotationPos = position + Math2d.RotateVertex(new Vector2(0, 1), rotation * Mathf.Deg2Rad);
            startDragRotation = rotation;
            realDeltaAngle = 0.0f;
        }
        isDrag = true;

        Vector2 offset = p2 - p1;
        // prevOffset is the mouse offset in the unrotated frame. currentSize is the size turned
        // into world axes, used to find the opposite corner for TOP_RIGHT.
        Vector2 prevOffset = Math2d.RotateVertex(offset, -rotationRad);
        Vector2 currentSize = Math2d.RotateVertex(size, rotationRad);
        switch (handle) {
        case BOTTOM_LEFT:
            //center  move by half of offset
            //size minus offset
            SetPosition(position + (offset / 2.0f), size - prevOffset, rotation);
            // For an unrotated rect, an offset of (2, 2) moves the center by (1, 1) and shrinks
            // the size by (2, 2), so the far corner stays where it is.
            break;
        case LEFT_MIDDLE:
            //size x not changed
            Vector2 prevOffsetLM = new Vector2(0.0f, prevOffset.y);
            // Edge handles keep one local component, rotate it back to world axes and move the
            // center by half of it, so the opposite edge stays fixed.
            Vector2 deltaOffsetLM = Math2d.RotateVertex(prevOffsetLM, rotationRad) / 2.0f;

            SetPosition(position + deltaOffsetLM, size - prevOffsetLM, rotation);
            break;
        case TOP_LEFT:
            Vector2 EO = new Vector2(prevOffset.x, -prevOffset.y);
            SetPosition(position + offset / 2.0f, size + EO, rotation);
            break;
        case TOP_MIDDLE:
            Vector2 prevOffsetTM = new Vector2(prevOffset.x, 0.0f);
            Vector2 deltaOffsetTM = Math2d.RotateVertex(prevOffsetTM, rotationRad) / 2.0f;

            SetPosition(position + deltaOffsetTM, size + prevOffsetTM, rotation);
            //size y not changed
            break;
        case TOP_RIGHT:
            Vector2 bottomLeft = position - currentSize / 2.0f;
            // This handle uses the absolute mouse point p2 rather than the offset, so the corner
            // tracks the cursor. GetCreationHandleData hands out this same handle for creation by
            // dragging.
            Set_TOP_RIGHT_PositionWithSameRotation(bottomLeft, p2);
            break;
        case RIGHT_MIDDLE:
            //size x not changed
            Vector2 prevOffsetRM = new Vector2(0.0f, prevOffset.y);
            Vector2 deltaOffsetRM = Math2d.RotateVertex(prevOffsetRM, rotationRad) / 2.0f;

            SetPosition(position + deltaOffsetRM, size + prevOffsetRM, rotation);
            break;
        case BOTTOM_RIGHT:
            Vector2 RM = new Vector2(-prevOffset.x, prevOffset.y);
            SetPosition(position + offset / 2.0f, size + RM, rotation);
            break;
        case BOTTOM_MIDDLE:
            Vector2 prevOffsetBM = new Vector2(prevOffset.x, 0.0f);
            Vector2 deltaOffsetBM = Math2d.RotateVertex(prevOffsetBM, rotationRad) / 2.0f;

            SetPosition(position + deltaOffsetBM, size - prevOffsetBM, rotation);
            break;
        case ROTATION_HANDLE:
            // The angle between the start direction and the current mouse direction, both measured
            // from the center, is added to the rotation at drag start. A zero-length vector gives
            // a delta of 0 because it cannot be normalized.
            Vector2 centerToRot = startingRotationPos - position;
            Vector2 centerToMouse = p2 - position;
            if (centerToRot == Vector2.zero || centerToMouse == Vector2.zero) {
                realDeltaAngle = 0;
            } else {
                realDeltaAngle = Math2d.AngleRad(centerToRot.normalized, centerToMouse.normalized) * Mathf.Rad2Deg;
            }
            // The remainder keeps the delta between -360 and 360.
            realDeltaAngle = realDeltaAngle % 360.0f;

            float newRotAngle = startDragRotation + realDeltaAngle;
            // The angle snaps to the nearest multiple of snapAngle when it is within
            // snapRadiusDeg. For example, if snapAngle were 15 and snapRadiusDeg were 3, then 46
            // rounds to 45, and since 1 < 3 the rotation becomes 45; 52 would stay 52.
            int nearestStep = Mathf.RoundToInt(newRotAngle / snapAngle) * snapAngle;
            if (Mathf.Abs(newRotAngle - nearestStep) < snapRadiusDeg) {
                newRotAngle = nearestStep;
                // When snapped, the helper end point is the mouse projected onto the snapped
                // direction, so the drawn line lies on the snapped angle.
                var endVertexBeforeSnappingDir = Math2d.RotateVertex(Vector2.up, nearestStep * Mathf.Deg2Rad);
                var mouseToCenterDir = p2 - position;

                float projectionDist = Vector2.Dot(endVertexBeforeSnappingDir, mouseToCenterDir);

                lastSnappingMousePos = position + endVertexBeforeSnappingDir * projectionDist;
            } else {
                lastSnappingMousePos = p2;
            }
            SetPosition(position, size, newRotAngle);
            break;
        }
    }

    public void SetCanEditText(bool value) {
        innerData.SetCanEditText(value);
    }

    private bool isDrag;
    private Vector2 startingRotationPos;
    private float startDragRotation;
    private float realDeltaAngle;
    public override void OnMouseUp() {
        base.OnMouseUp();
        // Ends the drag and, if the rotation helper was shown, hides it and flags a redraw.
        isDrag = false;
        if (isDrawRotationHandler) {
            isDrawRotationHandler = false;
            ClearRotationHelper();
            selectionChanged = true;
        }

        //Normalize size
        float deltaRotation = 0.0f;
        // Dragging a handle past the opposite side leaves negative size components. They are
        // flipped positive while the center and rotation are kept, so (-3, 5) becomes (3, 5).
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
            SetPosition(position, normalSize, rotation + deltaRotation);
        }
    }

    public override bool IsRotationHandler(int handleIndx) {
        return handleIndx == ROTATION_HANDLE;
    }

    /// <summary>
    /// The rotation helper starts drawing as soon as the rotation handle is pressed, anchored at
    /// the current mouse position.
    /// </summary>
    public override void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative) {
        if (handleIndx == ROTATION_HANDLE) {
            isDrawRotationHandler = true;
            selectionChanged = true;
            lastSnappingMousePos = mouseposRelative;
        }
    }

    public override int GetRotateHandleIndex() {
        return ROTATION_HANDLE;
    }

    public HandleData GetCreationHandleData() {
        return GetHandleByIndex(new HandleIndex(TOP_RIGHT));
    }

    /// <summary>
    /// A created shape starts at pos with zero size and no rotation. The TOP_RIGHT drag then grows
    /// it from that point.
    /// </summary>
    public void SetPositionByDragStart(Vector2 pos, float imgWidth) {
        SetPosition(pos, Vector2.zero, 0.0f);
    }

    public override Vector2 GetHandlePosition(HandleIndex handle) {
        if (handle.val == GetRotateHandleIndex()) {
            // The rotation handle sits beyond the middle of edges[2] by dist2RotationHandle, along
            // the direction from the center. If that middle equals the center, the direction
            // normalizes to zero and the handle sits on the middle itself.
            int margeStart = TOP_LEFT;
            //len from center to top middle
            Edge topEdge = polygon.edges[margeStart];
            var topMiddle = topEdge.GetMiddle();
            var toTopEdgeDir = (topMiddle - position).normalized;
            return topMiddle + toTopEdgeDir * dist2RotationHandle;
        } else {
            return GetHandlePosition(handle, polygon);
        }
    }

    public static Vector2 GetHandlePosition(HandleIndex handle, Polygon polygon) {
        if (handle.isNormal) {
            int handlePos = handle.val;
            Edge edge = polygon.edges[handlePos / 2];
            if (handlePos % 2 == 0) {
                return edge.p1;
            } else {
                return edge.GetMiddle();
            }
        } else {
            // For a handle index that is not normal, an error is logged and Vector2.zero is
            // returned.
            Debug.LogError("Wrong call GetHandlePosition");
        }
        return Vector2.zero;
    }

    protected override void RedrawHandles() {
        base.RedrawHandles();
        int margeStart = TOP_LEFT;
        Edge topEdge = polygon.edges[margeStart];
        var topMiddle = topEdge.GetMiddle();

        // The line is spawned once and reused. ClearHandles recycles it and sets it to null, so
        // the next redraw spawns a new one.
        if (rotationHandleLine == null) {
            rotationHandleLine = uidata.SpawnLine();
        }
        var rotationHandle = GetHandlePosition(new HandleIndex(GetRotateHandleIndex()));
        rotationHandleLine.SetPosition(relative2gui(topMiddle), relative2gui(rotationHandle));
    }

    protected override int InnerGetHandlesCount() {
        return HANDLES_COUNT;
    }

    public override bool IsClickedOnText(Vector2 pos) {
        // Only text shapes report clicks on text; every other type returns false.
        if (type != eRectType.TEXT) {
            return false;
        }
        return IsClicked(pos);
    }

    public override bool IsClicked(Vector2 pos) {
        if (ShowSelection) { // if selection shown merge selection rect
            return innerData.IsRectOrBoundsClicked(pos);
        } else {
            return base.IsClicked(pos);
        }
    }

    protected override void ClearHandles() {
        base.ClearHandles();
        if (rotationHandleLine != null) {
            rotationHandleLine.Recycle();
        }
        rotationHandleLine = null;
    }
    #endregion

    protected override void ReleaseSelection() {
        base.ReleaseSelection();

        RecycleItems(spawnedLines);
        RecycleLine(ref rotationHandleLine);
    }

    public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData) {
        // The inspector is chosen by type. Anything other than text or ellipse gets the rect
        // inspector.
        if (type == eRectType.TEXT) {
            inspectors.HandleShowText(this, dummyInspector, openData);
        } else if (type == eRectType.ELLIPSE) {
            inspectors.HandleShowEllipse(this, dummyInspector, openData);
        } else {
            inspectors.HandleShowRect(this, dummyInspector, openData);
        }
    }

    [Serializable]
    public class PositionData : IPositionData {
        public Vector2 position;
        public Vector2 size;
        public float rotation;

        public Vector2 positionJoint;
        public Vector2 positionEnd;


        /// <summary>
        /// The constructor fills only position, size and rotation.
        /// </summary>
        public PositionData(Vector2 position, Vector2 size, float rotation) {
            this.position = position;
            this.size = size;
            this.rotation = rotation;
        }
    }
}
}
