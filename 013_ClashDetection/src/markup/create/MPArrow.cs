/*
 * Line or arrow markup defined by two endpoints held in innerData as an Edge, with one handle at
 * each end and a single line drawn as its selection. Dragging a handle, or the initial creation
 * drag, moves one endpoint and keeps the other fixed. With Shift held, the direction from the
 * fixed end is snapped. SavePropsKey picks the "line" or "arrow" property set from the arrowheads
 * or from flags set by LoadArrowProps and LoadLineProps, and isLineCreation decides which
 * inspector opens.
 */
using UnityEngine;
using iGUI;
using aux;
using markup.create;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class MPArrow : SingleEditableMarkupShape<ArrowMarkupData>, ICreatableByDrag
    {
        private const int FIRST_HANDLE = 0;
        private const int SECOND_HANDLE = 1;
        public ISelectionLine spawnedLine;

        /// <summary>
        /// Midpoint of the two endpoints, the same point GetMassCenter returns.
        /// </summary>
        public Vector2 Position
        {
            get
            {
                return (position.p2 + position.p1) / 2.0f;
            }
        }

        public Vector2 pos1
        {
            get
            {
                return position.p1;
            }
        }

        public Vector2 pos2
        {
            get
            {
                return position.p2;
            }
        }
        
        public Edge position
        {
            get
            {
                return innerData.position;
            }
        }
        
        public override StatActionType? StatisticsEvent { get { return StatActionType.DRAG_LINE; } }

        protected override string SavePropsKey
        {
            // The forced flags override the arrowheads; otherwise the shape counts as a line only
            // when both ends have no arrowhead.
            get
            {
                if (forceLoadArrowProps)
                {
                    return "arrow";
                }
                else if (forceLoadLineProps)
                {
                    return "line";
                }
                else if (this.eArrowEnd == ArrowheadTypeEnum.None && this.eArrowStart == ArrowheadTypeEnum.None)
                {
                    return "line";
                }
                else
                {
                    return "arrow";
                }
            }
        }

        bool forceLoadArrowProps;
        bool forceLoadLineProps;
        private bool isLineCreation;

        public MPArrow(ArrowMarkupData innerData, IUIData data, bool isLineCreation = false) : base(innerData, data)
        {
            this.isLineCreation = isLineCreation;
        }

        public void SetMovable(bool value)
        {
            innerData.SetMovable(value);
        }
        
        /// <summary>
        /// The flag is raised only for the duration of this LoadProps call, so the "arrow" key is
        /// used whatever the current arrowheads are.
        /// </summary>
        public void LoadArrowProps()
        {
            forceLoadArrowProps = true;
            this.LoadProps();
            forceLoadArrowProps = false;
        }

        public void LoadLineProps()
        {
            forceLoadLineProps = true;
            this.LoadProps();
            forceLoadLineProps = false;
        }

        protected override IPositionData GetCurrentPositionData()
        {
            return new PositionData(this.position);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            // Data of any other type is ignored and the position stays unchanged.
            var po = pData as PositionData;
            if (po != null)
            {
                this.SetPosition(po.position.p1, po.position.p2);
            }
        }

        public override void DrawSelection()
        {
            // Redraws only after something raised selectionChanged, and clears the flag first so
            // each change is drawn once.
            if (!selectionChanged)
            {
                return;
            }
            selectionChanged = false;
            // The selection line is spawned lazily; a new GUI object requires a rect refresh.
            if (spawnedLine == null)
            {
                spawnedLine = this.uidata.SpawnLine();
                refreshRect = true;
            }
            spawnedLine.SetPosition(this.relative2gui(this.position.p1), this.relative2gui(this.position.p2));
            // Handles are moved only while visible, because spawnedHandles is empty otherwise.
            if (this.isHandlesVisible)
            {
                this.RedrawHandles();
            }
        }

        public void SetPosition(Vector2 start, Vector2 end)
        {        
            innerData.SetPosition(start, end);
        }

        /// <summary>
        /// Unlike SetPosition, this goes through SetPosition2, so Shift snapping applies during
        /// creation.
        /// </summary>
        public void SetPositionWhileCreation(Vector2 start, Vector2 end)
        {
            SetPosition2(start, end);
        }

        public override Vector2 GetMassCenter()
        {
            return position.GetMiddle();
        }

        public override void Move(Vector2 offset)
        {
            this.SetPosition(this.position.p1 + offset, this.position.p2 + offset);
        }

        public void SetPositionByDragStart(Vector2 pos, float imgWidth)
        {
            // Creation starts as a zero-length segment at the press point; the drag then moves the
            // second end.
            SetPositionWhileCreation(pos, pos);
        }

        protected override int InnerGetHandlesCount()
        {
            return 2;
        }

        public Vector2 GetDirection()
        {
            return position.p2 - position.p1;
        }

        public HandleData GetCreationHandleData()
        {
            // Creation drags the second handle, so p1 stays at the press point.
            return this.GetHandleByIndex(new HandleIndex(SECOND_HANDLE));
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            if (handle.isNormal)
            {
                if (handle.val == FIRST_HANDLE)
                {
                    return this.position.p1;
                }
                else if (handle.val == SECOND_HANDLE)
                {
                    return this.position.p2;
                }
            }
            // Any other index, including a body hit, returns zero.
            return Vector2.zero;
        }

        /// <summary>
        /// Sets one endpoint directly, with no Shift snapping; negative and unknown indexes change
        /// nothing.
        /// </summary>
        public void SetHandlePosition(int handle, Vector2 pos)
        {
            if (handle < 0)
            {
                return;
            }
            if (handle == FIRST_HANDLE)
            {
                this.SetPosition(pos, this.position.p2);
            }
            else if (handle == SECOND_HANDLE)
            {
                this.SetPosition(this.position.p1, pos);
            }
        }

        public override void DragHandle(Vector2 p1, Vector2 finish, int handle)
        {
            if (handle < 0)
            {
                return;
            }
            switch (handle)
            {
                case FIRST_HANDLE:
                    // The fixed p2 is the anchor, and switched = true swaps the pair back, so the
                    // snapped point becomes p1 while p2 stays put.
                    SetPosition2(this.position.p2, finish, true);
                    break;
                case SECOND_HANDLE:
                    SetPosition2(this.position.p1, finish);
                    break;
            }
        }

        private void SetPosition2(Vector2 v1, Vector2 v2, bool switched = false)
        {
            // Snaps the offset from the fixed end v1 with MarkupHelper.Math2d.GetSnap, so only v2
            // moves.
            if (this.IsShift())
            {
                var num = 15;
                var vector = v2 - v1;
                vector = MarkupHelper.Math2d.GetSnap(vector, num, num + 1);
                v2 = v1 + vector;
            }
            if (switched)
            {
                this.SetPosition(v2, v1);
                return;
            }
            this.SetPosition(v1, v2);
        }
        
        /// <summary>
        /// Also recycles the selection line; DrawSelection spawns a new one the next time
        /// selectionChanged is raised.
        /// </summary>
        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();

            RecycleLine(ref this.spawnedLine);
        }

        public class PositionData : IPositionData
        {
            public Edge position;

            public PositionData(Edge position)
            {
                this.position = position;
            }
        }

        #region IDashMenuCaller
        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            // The same shape opens the line inspector when created as a line, and the arrow
            // inspector otherwise.
            if (this.isLineCreation)
            {
                inspectors.HandleShowLine(this, dummyInspector, openData);
            }
            else
            {
                inspectors.HandleShowArrow(this, dummyInspector, openData);
            }
        }
        #endregion // IDashMenuCaller
    }
}
