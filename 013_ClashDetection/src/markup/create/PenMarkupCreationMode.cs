/*
 * Builds a freehand pen stroke. The creation mode starts a PenMarkupCreatingSubMode only when a
 * drag starts, and that sub mode adds the new MPPen to the context, opens its inspector and hides
 * the cursor. Each Drag call then either appends a vertex or moves the last one, depending on how
 * far the drag direction has turned and how long it has been since the last append. FinishDrag
 * saves the stroke to history, rebuilds its polygon, releases it and raises OnCreated. Close
 * instead removes any stroke that is still being drawn.
 */
using System;
using UnityEngine;

namespace markup.create
{
    public class PenMarkupCreationMode : MarkupCreationMode<MPPen>
    {

        public PenMarkupCreationMode(IContext context) : base(context, context.toolbar.pen, false) { }

        protected override IMarkupCreationSubMode CreatingModeGetterByDragStart(Vector2 mousefrom, Vector2 delta)
        {
            // ConstuctorWithProps comes from the base mode and is handed to the sub mode, which
            // calls it once in its constructor to get the shape it draws.
            var mp = new PenMarkupCreatingSubMode(context, ConstuctorWithProps, mousefrom, delta);
            SubscribeCreatingMode(mp);
            return mp;
        }

        protected override MPPen Constuctor()
        {
            // Starts from dummy pen data. The stroke's points come later from AddVertex and
            // ReplaceLastVertex calls in the sub mode.
            return new MPPen(PenMarkupData.CreateDummy(), context.GetAuxData());
        }

        public override bool OverridePenModeClicked()
        {
            return true;
        }

        /// <summary>
        /// Always returns null, because in this mode only a drag start builds a creating sub mode.
        /// </summary>
        protected override Func<IMarkupCreationSubMode> GetCreationModeGetterByClick(Vector2 mouse, IEditableMarkup mp)
        {
            return null;
        }
    }

    public class PenMarkupCreatingSubMode : ICreatingSubMode<MPPen>
    {
        private IContext context;
        private MPPen shape;

        public event Action OnInspectorClose;
        public event Action OnInspectorDelete;
        public event Action<MPPen> OnCreated;

        /// <summary>
        /// ANGLE_THRESHOLD is in degrees. cosThreshold turns it into a dot-product limit of cos 10°
        /// ≈ 0.985, so two unit directions whose dot product is below that differ by more than 10°.
        /// </summary>
        private const int ANGLE_THRESHOLD = 10;
        private const float DOTS_PER_SECOND = 5;

        /// <summary>
        /// Seconds between forced appends. Even a perfectly straight drag gets a new vertex once
        /// more than 0.2 s have passed since the last one.
        /// </summary>
        private float deltaAdd = 0.2f;
        private float cosThreshold = Mathf.Cos(ANGLE_THRESHOLD * Mathf.Deg2Rad);
        /// <summary>
        /// Starts at 0, so the first Drag after Time.time passes 0.2 appends a vertex however
        /// straight the drag is.
        /// </summary>
        private float lastAddTime = 0;
        Vector2 lastDirNormalized = Vector2.one;

        public PenMarkupCreatingSubMode(IContext context, Func<MPPen> constuctor, Vector2 mouseFrom, Vector2 delta)
        {
            this.context = context;
            shape = constuctor();
            shape.UpdateRenderShape = true;
            shape.ShowSelection = false;
            shape.buildCreationLinesOnAddVertex = true;
            // Two vertices, the start and the start plus delta, give the stroke a visible first
            // segment before any Drag call. lastDirNormalized is seeded from the same delta.
            shape.AddVertex(context.TransformPointToLocal(mouseFrom));
            shape.AddVertex(context.TransformPointToLocal(mouseFrom + delta));
            context.AddMarkup(shape);
            lastDirNormalized = delta.normalized;
            shape.CallInspector(context, false, new InspectorOpenData() 
            {
                HandleCloseClick = HandeInspectorCloseClick,
                HandleDeleteClick = HandleInspectorDeleteClick
            });

            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
        }

        /// <summary>
        /// Drops all subscribers and closes the inspector. The stroke is removed only while it is
        /// unfinished; after FinishDrag, shape is null and the created markup stays.
        /// </summary>
        public void Close()
        {
            this.OnInspectorClose = null;
            this.OnInspectorDelete = null;
            this.OnCreated = null;
            this.context.CloseInspector();
            if (shape != null) { this.context.RemoveMarkup(shape); shape = null; }
        }


        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return true;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // Drags that arrive after FinishDrag has released the shape are ignored.
            if (shape == null) return; 
            Debug.Assert(this.shape != null);
            var direction = delta.normalized;
            // A vertex is appended when the direction turned by more than 10° or more than 0.2 s
            // have passed. For example, with a previous direction of (1,0) and a new one of
            // (0.94,0.34), the dot product is 0.94 < 0.985, so a vertex is added. Otherwise the
            // last vertex just follows the pointer, so straight, quick movement keeps stretching
            // one segment.
            if ((Vector2.Dot(direction, lastDirNormalized) < cosThreshold) 
                || (Time.time - lastAddTime > deltaAdd)
                )
            {
                shape.AddVertex(context.TransformPointToLocal(mouseFrom + delta));
                lastAddTime = Time.time;
                // Only an append resets the reference direction and time. Replacing the last
                // vertex keeps both, so small turns add up against the direction of the last
                // append.
                lastDirNormalized = direction;
            } else
            {
                shape.ReplaceLastVertex(context.TransformPointToLocal(mouseFrom + delta));
            }
        }

        public void FinishDrag()
        {
            if (shape != null)
            {
                shape.buildCreationLinesOnAddVertex = false;
                aux.MarkupHelper.SaveCreatedMarkupHistory(context, this.shape);
                this.shape.CallRebuildPolygon();
                var closedShape = this.shape;
                // The field is cleared before OnCreated, so a later Close leaves the finished
                // stroke in place and further Drag calls do nothing.
                this.shape = null;
                // The statistic is recorded only when the shape reports an event.
                if (closedShape.StatisticsEvent != null) { Statistics.AddStat(closedShape.StatisticsEvent.Value); }
                if (OnCreated != null) OnCreated(closedShape);
            }
        }

        private void HandeInspectorCloseClick()
        {
            if (OnInspectorClose != null) OnInspectorClose();
        }

        private void HandleInspectorDeleteClick()
        {
            if (OnInspectorDelete != null) OnInspectorDelete();
        }

        /// <summary>
        /// Click, DoubleClick, Hover and Press all report true without touching the stroke; only
        /// drags change it.
        /// </summary>
        public bool Click(Vector2 mouse)
        {
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return true;
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // Deleting the stroke in progress through history is only logged, and the stroke
            // stays.
            if (shape == this.shape)
            {
                Debug.LogError("not supported");
            }
        }

        public bool Hover(Vector2 mouse)
        {
            return true;
        }


        public void Tick()
        {
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Press(Vector2 mouse)
        {
            return true;
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
        {
            return null;
        }

        public IEditableMarkup GetSelectedMarkup()
        {
            return null;
        }
    }
}
