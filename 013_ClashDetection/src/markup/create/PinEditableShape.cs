/*
 * Wraps a PinShape as an editable markup. Position, size, visibility, hit testing and the mass
 * center all come from the inner shape, and moves go straight to it. The pin has no drag handles,
 * so handle dragging does nothing and every handle position is the origin. Undo data is only the
 * pin position: it is captured in PositionData and restored through SetPositionFromData. The
 * selection outline is one spawned line per edge of the inner polygon; these lines are rebuilt
 * only when the edge count changes and are recycled on release. Text, stroke and arrow settings
 * are auto-properties that keep whatever is set without touching the inner shape.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
	public class PinEditableShape : EditableMarkupShapeBase<PinShape>, IPinMarkup
    {
        /// <summary>
        /// With zero handles, DragHandle and GetHandlePosition never have a real handle to serve.
        /// </summary>
        private const int totalHandles = 0;

        private Edge[] PolygonEdges { get { return innerData.PolygonEdges; } }

        public bool isStampPin { get { return false; } }

        public bool PinVisible { get { return innerData.Visible; } set { innerData.Visible = value; } }
        public float PinSize { get { return innerData.PinSize; } set { innerData.PinSize = value; } }

        public Vector2 PinPosition { get { return innerData.Position; } }

        /// <summary>
        /// One selection line per polygon edge. The list is kept across redraws and recycled by
        /// ReleaseSelection.
        /// </summary>
        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
	    public PinEditableShape(PinShape shape, IUIData data) : base(shape, data)
	    {
	    }

        public override StatActionType? StatisticsEvent => null;
        public override bool CanEditText => false;
        public override bool Movable => true;
        /// <summary>
        /// Lets callers reach the pin interface through the base type without a cast.
        /// </summary>
        public override IPinMarkup As2DPin()
        {
            return this; 
        }

        public override bool hasCalloutBorder 
        { 
            get => false;
            set { }
        }

        /// <summary>
        /// Always opens the regular-pin inspector; dummyInspector is not used.
        /// </summary>
        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            inspectors.HandleShowRegularPin(this, openData);
        }

        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
        }

        public override void Move(Vector2 offset)
        {
            this.innerData.Move(offset);
        }

        public override void DrawSelection()
        {
            // Redraws only after the selection state has changed. The flag is reset first, so the
            // work runs once per change.
            if (!selectionChanged) return;
            selectionChanged = false;
            var edges = PolygonEdges;
            // Lines are re-spawned only when the counts differ. For example, 4 lines and 6 edges
            // recycles all 4 lines and spawns 6; with equal counts, the existing lines are only
            // repositioned and refreshRect stays untouched.
            if (spawnedLines.Count != edges.Length)
            {
                foreach (var line in spawnedLines)
                {
                    line.Recycle();
                }
                spawnedLines.Clear();

                for (int i = 0; i < edges.Length; i++)
                {
                    var line = uidata.SpawnLine();
                    spawnedLines.Add(line);
                }
                refreshRect = true;
            }
            this.PositionLines(edges, spawnedLines);

            if (isHandlesVisible) RedrawHandles();
            
        }

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();
            // Recycles the edge lines after the base release has run.
            this.RecycleItems(spawnedLines);
        }

        public override Vector2 GetHandlePosition(HandleIndex handleIndex)
        {
            return Vector2.zero;
        }

        public override Vector2 GetMassCenter()
        {
            return this.innerData.GetMassCenter();
        }

        public override bool IsClicked(Vector2 pos)
        {
            return this.innerData.IsClickedWithoutCheckForVisible(pos);
        }

        public override void LoadProps()
        {

        }

        public override void SaveProps()
        {

        }

        public class PositionData : IPositionData
        {
            public Vector2 pos;
            public PositionData(Vector2 pos)
            {
                this.pos = pos;
            }
        }
        /// <summary>
        /// The undo snapshot holds only the position; size and visibility are not captured.
        /// </summary>
        protected override IPositionData GetCurrentPositionData()
        {
            return new PositionData(this.innerData.Position);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            // Data of any other type is ignored, and the pin stays where it is.
            if (pData is PositionData data)
            {
                this.innerData.SetPosition(data.pos);
            }
        }

        protected override int InnerGetHandlesCount()
        {
            return totalHandles;
        }

        /// <summary>
        /// This auto-property, like the others below it, stores the value without passing it to the
        /// inner shape.
        /// </summary>
        public override string text
        {
            get;
            set;
        }

        public override ColorTypeEnum eTextColor 
        {
            get;
            set;
        }

        public override float textSize 
        {
            get;
            set;
        }

        public override TextAlignmentEnum textAlignment 
        {
            get;
            set;
        }

        public override float strokeThickness 
        {
            get;
            set;
        }

        /// <summary>
        /// Stroke and fill colors are default and opacity is fixed at 1, whatever the matching enum
        /// properties are set to.
        /// </summary>
        public override Color strokeColor => default;

        public override ColorTypeEnum eStrokeColor 
        {
            get;
            set;
        }

        public override LineTypeEnum eStrokeType 
        {
            get;
            set;
        }

        public override Color fillColor => default;

        public override ColorTypeEnum eFillColor 
        {
            get;
            set;
        }

        

        public override float opacity => 1;

        public override OpacityTypeEnum eOpacity 
        {
            get;
            set;
        } 

        public override float arrowSize 
        {
            get; 
            set;
        }

        public override ArrowheadTypeEnum eArrowStart 
        {
            get;
            set; 
        }

        public override ArrowheadTypeEnum eArrowEnd 
        {
            get;
            set; 
        }

    }
}
