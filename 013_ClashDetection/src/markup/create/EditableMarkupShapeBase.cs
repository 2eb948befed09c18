/*
 * Wraps a drawable markup data object (innerData) with editing behaviour: selection display,
 * draggable handles, a rotation gizmo, position snapshots for change records, and conversion
 * between relative and GUI coordinates. Rendering, bounds, hit testing and layer members forward
 * to innerData. Subclasses supply the geometry through GetHandlePosition, InnerGetHandlesCount,
 * DragHandle, Move and GetCurrentPositionData. Relative coordinates are pixels divided by the
 * image width, with y flipped so it grows upward, and handle hit tests compare squared relative
 * distances against a pixel radius scaled to those units. SavePositionData must run before
 * GetChangePositionData, which uses up the snapshot.
 */
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using GalnotroNs;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public abstract class EditableMarkupShapeBase<DATA> : IEditableMarkup, IDraggableAndSelectableMarkup, ISelectableMarkup, IDrawbleMarkup, IDraggableMarkup where DATA : IDrawbleMarkup
    {
        protected DATA innerData;
        /// <summary>
        /// Ratio between the maximum and minimum allowed values: maxThickness and maxTextSize are
        /// each 100 times their minimum.
        /// </summary>
        private const float ValuesRange = 100f;
        protected IUIData uidata;
        protected List<ISelectionHandle> spawnedHandles;
        protected bool _showSelection;
        protected bool isHandlesVisible;
        protected bool isRotationHandlerVisible;
        /// <summary>
        /// The 1000 default is replaced in the constructor by uidata.initialWidthPoints;
        /// minThickness and minTextSize are divided by it.
        /// </summary>
        protected float widthPoints = 1000f;
        protected IPositionData oldPositionData;
        /// <summary>
        /// Squared grab radius in GUI pixels (11 px); handleThresholdSqr converts it to squared
        /// relative units.
        /// </summary>
        protected float _handleThresholdSqr = 11 * 11;
        protected float _dist2RotationHandle = 30f;
        /// <summary>
        /// Degrees between rotation gizmo ticks. DrawRotationHelper draws 360 / snapAngle ticks and
        /// uses 45 / snapAngle as the long-tick period, so a value above 45 makes that period zero
        /// and the modulo throws.
        /// </summary>
        protected int snapAngle = 15;
        protected float snapRadiusDeg = 2;
        private List<ISelectionLine> rotationGizmoLines = new List<ISelectionLine>();
        private ISelectionLine mouseRotationDragLine;
        private ISelectionHandle mouseRotationDragHandle;
        /// <summary>
        /// Indexes of handles marked as selected; kept while handle objects are respawned and
        /// reapplied by RefreshSelectedHandles.
        /// </summary>
        private HashSet<int> selectedHandleIndexes = new HashSet<int>();

        public abstract StatActionType? StatisticsEvent { get; }

        public Vector2 imgSize
        {
            get
            {
                return this.innerData.imgSize;
            }
        }

        public bool renderShapeChanged
        {
            get
            {
                return this.innerData.renderShapeChanged;
            }
            set
            {
                this.innerData.renderShapeChanged = value;
            }
        }

        public bool UpdateRenderShape
        {
            get
            {
                return this.innerData.UpdateRenderShape;
            }
            set
            {
                // Writes only on a real change; ForceSetUpdateRenderShape writes even when the
                // value is the same.
                if (this.innerData.UpdateRenderShape != value)
                {
                    this.innerData.UpdateRenderShape = value;
                }
            }
        }

        public void ForceSetUpdateRenderShape(bool value)
        {
            this.innerData.UpdateRenderShape = value;
        }

        public virtual void ClearView()
        {
            this.innerData.ClearView();
            // Hiding the selection releases the rotation gizmo objects, and hiding the handles
            // recycles every spawned handle.
            ShowSelection = false;
            ToggleHandlesVisible(false);
        }

        public bool ShowSelection
        {
            get
            {
                return _showSelection;
            }
            set
            {
                // Setting the current value returns early, so the selectionChanged and refreshRect
                // flags are raised only on an actual toggle.
                if (_showSelection == value)
                {
                    return;
                }
                _showSelection = value;
                // Only switching off releases the gizmo objects; both directions flag a selection
                // redraw and a rect refresh.
                if (!_showSelection)
                {
                    ReleaseSelection();
                }
                selectionChanged = true;
                refreshRect = true;
            }
        }

        public bool selectionChanged
        {
            get
            {
                return this.innerData.selectionChanged;
            }
            set
            {
                this.innerData.selectionChanged = value;
            }
        }

        protected float handleThresholdSqr
        {
            get
            {
                // Relative units are pixels / width, so squared pixels divide by width squared.
                // Example: width 1100 gives 121 / 1210000 = 0.0001, a relative radius of 0.01,
                // which is 11 px.
                float threshold = _handleThresholdSqr / (imgSize.x * imgSize.x);
                if (InputHelper.IsCurrentFingerTouch)
                {
                    // A touch quadruples the squared threshold, which doubles the grab radius to
                    // 22 px.
                    return 4f * threshold;
                }
                return threshold;
            }
        }

        protected float dist2RotationHandle
        {
            get
            {
                // Converts the 30 px offset to relative units, e.g. 30 / 1000 = 0.03 for a 1000 px
                // wide image.
                return _dist2RotationHandle / imgSize.x;
            }
        }

        public bool refreshRect { get; set; }

        public EditableMarkupShapeBase(DATA innerData, IUIData uidata)
        {
            this.innerData = innerData;
            this.uidata = uidata;
            this.widthPoints = uidata.initialWidthPoints;
            // innerData must already be assigned here, because ChangeImageSize forwards to it and
            // imgSize reads back from it.
            this.ChangeImageSize(uidata.initialImgSize);
            this.spawnedHandles = new List<ISelectionHandle>();
            // Both flags start raised, so the first render pass builds the shape and recomputes
            // its rect.
            this.innerData.renderShapeChanged = true;
            refreshRect = true;
        }

        public void SavePositionData()
        {
            oldPositionData = GetCurrentPositionData();
        }

        /// <summary>
        /// Returns null when no snapshot was saved or the subclass reports no current position.
        /// Otherwise it pairs the old and new data and clears the snapshot, so a second call
        /// without a new SavePositionData returns null.
        /// </summary>
        public MarkupChangePositionData GetChangePositionData()
        {
            if (oldPositionData == null)
            {
                return null;
            }
            var newPositionData = GetCurrentPositionData();
            if (newPositionData == null)
            {
                return null;
            }
            var data = new MarkupChangePositionData(this.oldPositionData, newPositionData);
            this.oldPositionData = null;
            return data;
        }

        protected abstract IPositionData GetCurrentPositionData();
        
        public abstract void SetPositionFromData(IPositionData pData);

        public abstract void DragHandle(Vector2 p1, Vector2 p2, int handle);

        public abstract void Move(Vector2 offset);

        public abstract Vector2 GetMassCenter();

        protected abstract int InnerGetHandlesCount();

        public abstract Vector2 GetHandlePosition(HandleIndex handleIndex);

        public abstract void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData);

        public abstract void SaveProps();

        public abstract void LoadProps();

        public abstract IPinMarkup As2DPin();

        public abstract bool CanEditText { get; }

        public abstract string text { get; set; }

        public abstract ColorTypeEnum eTextColor { get; set; }

        public abstract float textSize { get; set; }

        public abstract TextAlignmentEnum textAlignment { get; set; }

        public abstract float strokeThickness { get; set; }

        public abstract Color strokeColor { get; }

        public abstract ColorTypeEnum eStrokeColor { get; set; }

        public abstract LineTypeEnum eStrokeType { get; set; }

        public abstract Color fillColor { get; }

        public abstract ColorTypeEnum eFillColor { get; set; }

        public abstract float opacity { get; }

        public abstract OpacityTypeEnum eOpacity { get; set; }

        public abstract float arrowSize { get; set; }

        public abstract ArrowheadTypeEnum eArrowStart { get; set; }

        public abstract ArrowheadTypeEnum eArrowEnd { get; set; }

        public abstract bool hasCalloutBorder { get; set; }

        public virtual bool IsClickedOnText(Vector2 pos)
        {
            return false;
        }

        public bool IsTextElement()
        {
            return innerData.IsTextElement();
        }

        public void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            innerData.RefreshWithTextExtents(tWidth, tHeight);
        }
        
        public abstract void DrawSelection();

        public virtual bool IsClicked(Vector2 pos)
        {
            return innerData.IsClicked(pos);
        }

        public Rect GetBounds()
        {
            return innerData.GetBounds();
        }

        public virtual void OnMouseUp()
        {
        }

        #region IDraggableMarkup

        public virtual void OnBeforeRender()
        {
            this.innerData.OnBeforeRender();
        }

        /// <summary>
        /// Recycles the rotation gizmo ticks, drag line and drag handle and nulls their fields so
        /// DrawRotationHelper spawns them again. Subclasses override this to release their own
        /// selection objects and call base.
        /// </summary>
        protected virtual void ReleaseSelection()
        {
            ClearRotationHelper();

            RecycleLine(ref mouseRotationDragLine);
            if (mouseRotationDragHandle != null)
            {
                mouseRotationDragHandle.Recycle();
                mouseRotationDragHandle = null;
            }
        }
        
        public abstract bool Movable { get; }

        public void ChangeImageSize(Vector2 size)
        {
            this.innerData.ChangeImageSize(size);
        }

        public bool IsShift()
        {
            // Only the left Shift key counts.
            return Input.GetKey(KeyCode.LeftShift);
        }

        /// <summary>
        /// Returns the nearest handle within reach, a body hit with index -1 and the move cursor,
        /// or null when pos misses both.
        /// </summary>
        public HandleData? GetHandleByPosition(Vector2 pos)
        {
            Vector2 handlePos;
            var handleIndex = GetHandleIndex(pos, out handlePos);
            if (handleIndex.HasValue)
            {
                var cursor = GetCursor(handleIndex.Value);
                return new HandleData(handleIndex.Value, cursor, handlePos);
            }
            return null;
        }

        protected HandleData GetHandleByIndex(HandleIndex handleIndex)
        {
            Vector2 handlePos;
            // For an index that is not isNormal, the position is zero, as in GetHandleIndex for a
            // body hit.
            if (handleIndex.isNormal)
            {
                handlePos = GetHandlePosition(handleIndex);
            }
            else
            {
                handlePos = Vector2.zero;
            }
            var cursor = GetCursor(handleIndex);
            return new HandleData(handleIndex, cursor, handlePos);
        }

        public bool IsHandlesEnabled { get; private set; }

        protected int GetHandlesCount()
        {
            return InnerGetHandlesCount();
        }

        /// <summary>
        /// -1 means the shape has no rotate handle; GetCursor compares handle indexes with this
        /// value.
        /// </summary>
        public virtual int GetRotateHandleIndex()
        {
            return -1;
        }

        /// <summary>
        /// Does nothing when visibility is unchanged. Showing respawns handle objects only when
        /// their count differs from GetHandlesCount, reapplies selection marks to the new objects,
        /// then moves every handle to its shape position. Hiding recycles them all.
        /// </summary>
        public virtual void ToggleHandlesVisible(bool select)
        {
            if (isHandlesVisible == select)
            {
                return;
            }

            isHandlesVisible = select;
            if (select)
            {
                int count = GetHandlesCount();
                if (spawnedHandles.Count != count)
                {
                    ClearHandles();
                    for (int i = 0; i < count; i++)
                    {
                        spawnedHandles.Add(uidata.SpawnHandle());
                    }
                    RefreshSelectedHandles();
                }
                RedrawHandles();
            }
            else
            {
                ClearHandles();
            }

            refreshRect = true;
        }

        protected virtual void ClearHandles()
        {
            foreach (var handle in spawnedHandles)
            {
                handle.Recycle();
            }
            spawnedHandles.Clear();
        }

        protected virtual void RedrawHandles()
        {
            // Indexes spawnedHandles by GetHandlesCount, so the list must already hold that many
            // handles, as ToggleHandlesVisible ensures before it calls this.
            for (int i = 0; i < GetHandlesCount(); i++)
            {
                var handlePos = GetHandlePosition(new HandleIndex(i));
                var guiPos = this.relative2gui(handlePos);
                spawnedHandles[i].SetPosition(guiPos);
            }
        }

        /// <summary>
        /// HashSet.Add returns false for an index already present and Remove for one that is
        /// absent, so handle visuals are refreshed only when membership really changes.
        /// </summary>
        public void ToggleSelection(HandleData handle, bool state)
        {
            bool changed = false;
            if (state)
            {
                changed = selectedHandleIndexes.Add(handle.index.val);
            }
            else
            {
                changed = selectedHandleIndexes.Remove(handle.index.val);
            }
            if (changed)
            {
                this.RefreshSelectedHandles();
            }                        
        }

        private void RefreshSelectedHandles()
        {
            // Walks the spawned handles rather than the selected set, so a selected index with no
            // spawned handle has no effect.
            for (int i = 0; i < this.spawnedHandles.Count; i++)
            {
                this.spawnedHandles[i].ToggleSelection(this.selectedHandleIndexes.Contains(i));
            }
        }

        protected CursorManager.CURSOR GetCursor(HandleIndex handle)
        {
            CursorManager.CURSOR res;
            if (handle.isNormal)
            {
                if (handle.val == GetRotateHandleIndex())
                {
                    res = CursorManager.CURSOR.eROTATE;
                }
                else
                {
                    res = CursorManager.CURSOR.eDRAG;
                }
            }
            else
            {
                res = CursorManager.CURSOR.eMOVE;
            }
            return res;
        }

        /// <summary>
        /// Picks the nearest handle strictly inside the threshold; on equal distances the earlier
        /// index wins. Example: squared distances 0.00005 and 0.00003 under a threshold of 0.0001
        /// select the second handle. If no handle is in reach, a hit on the shape body returns
        /// index -1 and handlePos stays zero.
        /// </summary>
        protected HandleIndex? GetHandleIndex(Vector2 pos, out Vector2 handlePos)
        {
            float minDistanceSqr = float.MaxValue;
            int minIndex = -1;
            handlePos = Vector2.zero;
            for (int i = 0; i < GetHandlesCount(); i++)
            {
                var curHandlePos = GetHandlePosition(new HandleIndex(i));
                Vector2 diff = pos - curHandlePos;
                float sqrDist = diff.sqrMagnitude;
                if (sqrDist < this.handleThresholdSqr && sqrDist < minDistanceSqr)
                {
                    minDistanceSqr = sqrDist;
                    minIndex = i;
                    handlePos = curHandlePos;
                }
            }
            if (minIndex >= 0)
            {
                return new HandleIndex(minIndex);
            }
            else if (IsClicked(pos))
            {
                return new HandleIndex(-1);
            }
            return null;
        }

        public virtual void ShowIfRotationHandler(int handleIndx, Vector2 mouseposRelative)
        {
        }

        public virtual bool IsRotationHandler(int handleIndx)
        {
            return false;
        }

        /// <summary>
        /// Example with snapAngle 15: 24 ticks, mod 3, so ticks at 0°, 45°, 90° and so on are 40 px
        /// long and the rest 20 px. Each tick starts 130 px from the centre and points outward.
        /// </summary>
        protected void DrawRotationHelper(Vector2 centerPosGui, Vector2 mousePosGui)
        {
            const int innerCircleRadius = 130;
            const int smallMarkersLength = 20;
            const int bigMarkersLength = 40;
            int count = 360 / snapAngle;
            int mod = 45 / snapAngle;
            // Tick lines are respawned only when the tick count changes; otherwise the existing
            // lines are moved.
            if (rotationGizmoLines.Count != count)
            {
                ClearRotationHelper();
                for (int i = 0; i < count; i++)
                {
                    var line = uidata.SpawnLine();
                    rotationGizmoLines.Add(line);
                }
                // New GUI objects were added, so the bounding rect must be recomputed.
                refreshRect = true;
            }
            for (int i = 0; i < count; i++)
            {
                var line = rotationGizmoLines[i];
                float angleRad = snapAngle * i * Mathf.Deg2Rad;
                float length = (i % mod == 0) ? bigMarkersLength : smallMarkersLength;
                Vector2 dir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
                line.SetPosition(centerPosGui + dir * innerCircleRadius, centerPosGui + dir * (innerCircleRadius + length));
            }
            // The drag line and drag handle are spawned once and then moved on each call to follow
            // the mouse.
            if (mouseRotationDragLine == null)
            {
                mouseRotationDragLine = uidata.SpawnLine();
            }
            if (mouseRotationDragHandle == null)
            {
                mouseRotationDragHandle = uidata.SpawnHandle();
            }
            mouseRotationDragHandle.SetPosition(mousePosGui);
            mouseRotationDragLine.SetPosition(centerPosGui, mousePosGui);
        }

        protected void ClearRotationHelper()
        {
            rotationGizmoLines.ForEach(ln => { ln.Recycle(); });
            rotationGizmoLines.Clear();
            if (mouseRotationDragHandle != null)
            {
                mouseRotationDragHandle.Recycle();
                mouseRotationDragHandle = null;
            }
            RecycleLine(ref mouseRotationDragLine);
        }
        
        /// <summary>
        /// Recycles every item and empties the list so it can be refilled.
        /// </summary>
        protected void RecycleItems<R>(List<R> lines) where R: IRecyclable
        {
            foreach (var line in lines)
            {
                line.Recycle();
            }
            lines.Clear();
        }

        /// <summary>
        /// Taking the field by ref lets it be set to null, which the lazy null checks rely on to
        /// spawn a new object.
        /// </summary>
        protected void RecycleLine(ref ISelectionLine item)
        {
            if (item != null)
            {
                item.Recycle();
                item = null;
            }
        }

        protected void PositionLines(Edge[] edges, List<ISelectionLine> lines)
        {
            // Does nothing when counts differ, so callers must spawn exactly one line per edge
            // before positioning.
            if (edges.Length != lines.Count)
            {
                return;
            }
            for (int i = 0; i < edges.Length; i++)
            {
                var edge = edges[i];
                lines[i].SetPosition(this.relative2gui(edge.p1), this.relative2gui(edge.p2));
            }
        }

        /// <summary>
        /// Flips y, then divides both axes by the width. Example: imgSize (1000, 500) and gui (250,
        /// 100) give y = 400, then (0.25, 0.4).
        /// </summary>
        protected Vector2 gui2relative(Vector2 gui)
        {
            gui.y = imgSize.y - gui.y;
            gui /= imgSize.x;
            return gui;
        }

        /// <summary>
        /// Inverse of gui2relative, rounded up to whole pixels. Example: (0.25, 0.4) at (1000, 500)
        /// becomes (250, 400), then y = 100. Because of the rounding up, a round trip can shift a
        /// point by up to one pixel.
        /// </summary>
        public Vector2 relative2gui(Vector2 relative)
        {
            Vector2 coords = relative * imgSize.x;
            coords.y = imgSize.y - coords.y;
            coords.x = Mathf.Ceil(coords.x);
            coords.y = Mathf.Ceil(coords.y);
            iGUIHelper.CheckPositionForSmallVaules(ref coords);
            return coords;
        }

        /// <summary>
        /// Sizes are extents, so y is scaled by the width like x but is not flipped.
        /// </summary>
        protected Vector2 relative2guiSize(Vector2 relativeSize)
        {
            Vector2 size = relativeSize * imgSize.x;
            size.x = Mathf.Ceil(size.x);
            size.y = Mathf.Ceil(size.y);
            iGUIHelper.CheckPositionForSmallVaules(ref size);
            return size;
        }

        /// <summary>
        /// With widthPoints 1000: minimum 0.0002, maximum 0.02, and thiknessToInt 5000, so the
        /// minimum thickness maps to 1.
        /// </summary>
        public float minThickness
        {
            get
            {
                return .2f / widthPoints;
            }
        }
        public float maxThickness
        {
            get
            {
                return EditableMarkupShapeBase<DATA>.ValuesRange * this.minThickness;
            }
        }
        public float thiknessToInt
        {
            get
            {
                return 1f / this.minThickness;
            }
        }

        /// <summary>
        /// With widthPoints 1000: minimum 0.001, maximum 0.1, and textSizeToInt equals widthPoints.
        /// </summary>
        public float minTextSize
        {
            get
            {
                return 1f / widthPoints;
            }
        }
        public float maxTextSize
        {
            get
            {
                return EditableMarkupShapeBase<DATA>.ValuesRange * this.minTextSize;
            }
        }
        public float textSizeToInt
        {
            get
            {
                return 1f / this.minTextSize;
            }
        } 

        /// <summary>
        /// Each step scales by (1 + speed × time). Example: 10 with speed 0.5 and time 0.1 gives
        /// 10.5; a negative speed shrinks the size. No clamping to the min or max happens here.
        /// </summary>
        public float ChangeTextSize(float curSize, float speed, float time)
        {
            return curSize + curSize * speed * time;
        }

        public int partsCount
        {
            get
            {
                return innerData.partsCount;
            }
        }
        #endregion // IDraggableMarkup

        public List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            return this.innerData.GetRenderData();
        }

        #region IDrawbleMarkup
        public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            return innerData.UpdateIn(holder, mupView);
        }

        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            return innerData.ChangeMarkupLayerIn(holder, mupView, layer);
        }

        public IVectorMarkupDrawablePart TextExtentsPart_ToUpdate()
        {
            return innerData.TextExtentsPart_ToUpdate();
        }

        public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            innerData.RemoveMarkupPartsIn(holder, mupView);
        }
        #endregion //IDrawbleMarkup
        public IRawData Convert2Raw()
        {
            return innerData.Convert2Raw();
        }
    }
}
