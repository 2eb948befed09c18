/*
 * Runs a closed polygon measurement that shows per-edge length labels, an optional total-length
 * label and an area label. The area label is shown only when the polygon has at least three
 * vertices and no self-crossing edges. The polygon markup holds the vertices, and position updates
 * set a flag that makes the crossing test run again. Label placement on either side of an edge
 * follows an inspector toggle, and three display options round-trip through PlayerPrefs under
 * "Area"-prefixed keys.
 */
using System;
using aux;
using markup;
using settings;
using UnityEngine;
using Debug = UnityEngine.Debug;
using GalnotroNs;

namespace Measurements2D
{
	public class AreaMeasurementShape : MeasurementShape
	{
        private bool _showTotalLength;
        /// <summary>
        /// Cached result of the edge-crossing test, read by HasIntersectingEdges.
        /// </summary>
        private bool areAnyEdgesIntersecting;
        /// <summary>
        /// Set by InternalSetPosition so that HasIntersectingEdges recomputes the crossing test
        /// instead of returning the cached value.
        /// </summary>
        private bool needRecalcEdgeIntersetion;
        private PolygonMarkupData polygon;

        public override string ShapeName => UserText.Measurements_Polygon;
		public override Vector2[ ] vertices => polygon.vertices;
		public override Edge[ ] edges => polygon.polygon.edges;

        /// <summary>
        /// Setting this immediately calls RebuildTexts, so assigning it, including from LoadProps,
        /// rebuilds the labels at once.
        /// </summary>
        private bool showTotalLength

        {
            get => _showTotalLength;
            set

            {
                _showTotalLength = value;
                RebuildTexts();
            }
        }

        protected override bool isShapeClosed => true;
        private bool drawTextInsideShape = true;
        /// <summary>
        /// The area label needs at least three vertices and no crossing edges;
        /// GetCountOfAdditionalTexts and TryToDrawAreaText both use this test.
        /// </summary>
        private bool canDrawAreaText => vertices.Length >= 3 && !HasIntersectingEdges();


        #region Construct
		public AreaMeasurementShape(
			float widthPoints,
			Vector2[ ] vertices,
			MarkupsViewDecorator mupView,
			SheetDistanceCalculator calculator, IUIData uidata
		) : base(
			widthPoints,
			mupView,
			calculator,
			uidata
		)
        {
            // Opacity is set on the shape first and then copied onto the polygon below, together
            // with fill color and stroke thickness.
            eOpacity = OpacityTypeEnum.Opacity20;

            polygon = new PolygonMarkupData(vertices, null);
            compositeShape.AddShape(polygon, MeasurementCompositeShape.ePartType.Line);
            polygon.eOpacity = eOpacity;
            polygon.eFillColor = eFillColor;
            polygon.strokeThickness = strokeThickness;

            strokeShape = polygon;

            // SetPosition runs last, after the polygon exists and is registered as strokeShape.
            SetPosition(vertices);
        }

		#endregion


		#region  Inspector
		/// <summary>
		/// Seeds each inspector toggle with the shape's current value before attaching the handler.
		/// </summary>
		public override void SubscribeToInspector(MeasurementInspector inspector)
		{
            inspector.EnableToggleDrawLabelInsideShape(drawTextInsideShape);
            inspector.OnToggleDrawLabelInsideShapeChangeValue += OnInspector_ToggleDrawLabelInsideShapeChangeValue;
			
			inspector.EnableToggleSegmentsLength(ShowSegmentsLength);
			inspector.OnToggleSegmentsLengthChangeValue += OnInspector_ToggleSegmentsLengthChangeValue;

			inspector.EnableToggleTotalLength(showTotalLength);
			inspector.OnToggleTotalLengthChangeValue += OnInspector_ToggleTotalLengthChangeValue;
        }

		/// <summary>
		/// Detaches exactly the three handlers added in SubscribeToInspector; if any stayed
		/// attached, the inspector would keep invoking this shape.
		/// </summary>
		public override void UnsubscribeFromInspector(MeasurementInspector inspector)
		{
			inspector.OnToggleDrawLabelInsideShapeChangeValue -= OnInspector_ToggleDrawLabelInsideShapeChangeValue;
			inspector.OnToggleSegmentsLengthChangeValue -= OnInspector_ToggleSegmentsLengthChangeValue;
			inspector.OnToggleTotalLengthChangeValue -= OnInspector_ToggleTotalLengthChangeValue;
        }

        private void OnInspector_ToggleDrawLabelInsideShapeChangeValue(bool value)
        {
            drawTextInsideShape = value;
            RebuildTexts();
        }
        private void OnInspector_ToggleSegmentsLengthChangeValue(bool value)
		{
			ShowSegmentsLength = value;
		}
		private void OnInspector_ToggleTotalLengthChangeValue(bool value)
		{
			showTotalLength = value;
		}
        #endregion


        #region Props save/load
        private string saveKey => "Area";
        private string strokeColorSaveKey => saveKey + "_strokeColor";
        private string showSegmentsSaveKey => saveKey + "_showSegments";
        private string showTotalLengthSaveKey => saveKey + "_showTotalLength";
        private string drawLabelInsideShapeSaveKey => saveKey + "_drawLabelInsideShape";


        /// <summary>
        /// Booleans are stored as 1 or 0 because PlayerPrefs has no bool type.
        /// </summary>
        public override void SaveProps()
        {
            PlayerPrefs.SetInt(strokeColorSaveKey, (int)eStrokeColor);
            PlayerPrefs.SetInt(showSegmentsSaveKey, ShowSegmentsLength ? 1 : 0);
            PlayerPrefs.SetInt(showTotalLengthSaveKey, showTotalLength ? 1 : 0);
            PlayerPrefs.SetInt(drawLabelInsideShapeSaveKey, drawTextInsideShape? 1 : 0);
        }
        public override void LoadProps()
        {
            // Stroke, text and fill colors are all read from the one stroke-color key, so they
            // come back identical; Blue is the default.
            eStrokeColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)ColorTypeEnum.Blue);
            eTextColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)ColorTypeEnum.Blue);
            eFillColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)ColorTypeEnum.Blue);

            // Defaults when no key exists: segment lengths shown, total length hidden, labels
            // drawn inside the shape.
            ShowSegmentsLength = PlayerPrefs.GetInt(showSegmentsSaveKey, 1) == 1;
            showTotalLength = PlayerPrefs.GetInt(showTotalLengthSaveKey, 0) == 1;
            drawTextInsideShape = PlayerPrefs.GetInt(drawLabelInsideShapeSaveKey, 1) == 1;
        }
        #endregion


        #region Rebuild


        /// <summary>
        /// Places a length label beside an edge, on the inside or the outside of the polygon
        /// depending on drawTextInsideShape.
        /// </summary>
        protected override void RefreshTextMP(
			RectMarkupData text,
			float length,
			Edge edge,
			float tSize, int level = 0)
		{
            Measurements2DHelper.GetEdgePosAndDir(edge, tSize, out Vector2 origin, out Vector2 edgeDir, level);
            Vector2 newPosition = origin + edgeDir;
            // Probes a point 0.001 along the offset direction to find which side of the edge faces
            // the polygon interior.
            Vector2 out1 = origin + edgeDir.normalized * 0.001f;

            bool out1_Inside = polygon.polygon.IsPointInside(out1);
			// If the probed side does not match the requested side, the label moves to the mirror
			// position. Example: drawTextInsideShape true and the probe lands outside, so origin -
			// edgeDir is used.
			if (out1_Inside != drawTextInsideShape){
                newPosition = origin - edgeDir;
            }

            float angle = Measurements2DHelper.GetEdgeUpVectorAnle(edge);
			string s = GetLengthStr(length);
			// The label size is applied in the callback, once the view supplies the measured width
			// and height of the string.
			mupView.GetTextLineExtents(
				s,
				tSize,
				(w, h) =>
				{
					RefreshTextSize(s, text, tSize, newPosition, w, h, angle);
				}
			);
		}

        public override Vector2[] GetHelpersPosition()
        {
            // Returns a single helper at the first vertex, so at least one vertex must exist.
            return new Vector2[] { vertices[0] };
        }

        /// <summary>
        /// The area label, when drawn, takes the last slot in texts, and the total-length label
        /// sits one slot before it. Example: with 5 texts and the area drawn, total length uses
        /// index 3; otherwise it uses index 4.
        /// </summary>
        protected override void RefreshAdditionalTexts(float tsize)
		{
            bool areaTextDrawed = TryToDrawAreaText(tsize);
            if (showTotalLength)
            {
                int index = texts.Count - 1;
                if (areaTextDrawed) index--;
                if (index >= 0 && index < texts.Count)
                {
                    RectMarkupData text = texts[index];
                    Edge edge = edges[edges.Length - 1];
                    // Level is 1 when segment lengths are shown, so the total-length label on the
                    // last edge is placed at a different level than that edge's own segment label.
                    RefreshTextMP(text, totalLength, edge, tsize, ShowSegmentsLength? 1: 0);
                }
			}
        }

        /// <summary>
        /// Returns true whenever canDrawAreaText holds, even if the calculator yields no area and
        /// the label string stays empty.
        /// </summary>
        private bool TryToDrawAreaText(float tsize)
        {
            bool drawed = false;
            if (canDrawAreaText)
            {
				RectMarkupData text = texts[texts.Count - 1];

                float area = 0;
                string s = string.Empty;
                var scalededVertices = new Vector2[vertices.Length];
                Array.Copy(vertices, scalededVertices, vertices.Length);
                for (int i = 0; i < scalededVertices.Length; i++)
                {
                    // Each y is multiplied by imgSize.x / imgSize.y before the area is computed.
                    // Example: a 2000×1000 image turns y = 0.25 into 0.5.
                    scalededVertices[i].y *= imgSize.x / imgSize.y;
                }
                if (calculator.TryGetArea(scalededVertices, out area))
                {
                    // Abs removes any negative sign from the computed area, so the label is never
                    // negative.
                    s = UnitsConverter.FormatAreaFeetToString(Math.Abs(area), true);
                }
				mupView.GetTextLineExtents(
					s,
					tsize,
					(w, h) =>
					{
						// Area labels are unrotated (angle 0) and centered on the polygon's mass
						// center.
						RefreshTextSize(s, text, tsize, GetAreaTextPos(), w, h, 0);
					}
				);
                drawed = true;
            }

            return drawed;
        }

        /// <summary>
        /// Recomputes the crossing test only while needRecalcEdgeIntersetion is set; otherwise it
        /// returns the cached areAnyEdgesIntersecting.
        /// </summary>
        private bool HasIntersectingEdges()
        {
            if (needRecalcEdgeIntersetion)
            {
                areAnyEdgesIntersecting = AnyEdgesIntersecting();
                return areAnyEdgesIntersecting;
            }
            else
            {
                return areAnyEdgesIntersecting;
            }
        }

        /// <summary>
        /// Compares every ordered pair of non-adjacent edges, so each pair is tested twice, and
        /// stops at the first crossing found.
        /// </summary>
        private bool AnyEdgesIntersecting()
        {
            for (int i = 0; i < edges.Length; i++)
            {
                for (int k = 0; k < edges.Length; k++)
                {
                    if (!IsIndexesNeigboursOrSame(i, k))
                    {
                        if (HasIntersect(edges[i], edges[k]))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true for the same index, consecutive indices, and the pair of first and last
        /// edge, which share a vertex in a closed polygon. Example with 4 edges: (0,3) and (1,2)
        /// give true, (0,2) gives false.
        /// </summary>
        private bool IsIndexesNeigboursOrSame(int i, int k)
        {
            int delta = Mathf.Abs(i - k);

            if(i != k)
            {
                if(!(i == 0 && k == edges.Length - 1))
                {
                    if (i != edges.Length - 1 || k != 0)
                    {
                        if(delta > 1)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Standard orientation test: d1 is negative when b's endpoints lie on opposite sides of a,
        /// and d2 likewise for a against b.
        /// </summary>
        private bool HasIntersect(Edge a, Edge b)
        {
            float d1 = CounterClockwiseDir(a.p1, a.p2, b.p1) * CounterClockwiseDir(a.p1, a.p2, b.p2);
            float d2 = CounterClockwiseDir(b.p1, b.p2, a.p1) * CounterClockwiseDir(b.p1, b.p2, a.p2);

            if(d1 == 0 && d2 == 0)
            {
                //лежат на одной прямой - не считаем это пересечением!
                return false;
            }

            // A positive product means both endpoints lie on one side, so there is no crossing. A
            // single zero with the other product negative, as when an endpoint touches the other
            // segment, counts as an intersection. Example: a=(0,0)-(2,0) and b=(1,-1)-(1,1) give
            // d1=-4 and d2=-4, so the edges cross.
            if(d1 > 0 || d2 > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the 2D cross product of (b-a) and (c-a): positive when c is left of a→b,
        /// negative when right, zero when collinear.
        /// </summary>
        private float CounterClockwiseDir(Vector2 a, Vector2 b, Vector2 c)
        {
            return ((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y));
        }

        #endregion


        #region Utils
        public override IRawData GetLineRawData()
        {
            // The polygon is made non-movable before its raw data is produced.
            polygon.SetMovable(false);
            return polygon.Convert2Raw();
        }
        #endregion


        #region Set/move position
        protected override void InternalSetPosition(Vector2[] vertices)
        {
            polygon.SetPosition(vertices);
            renderShapeChanged = true;
            // Any vertex change invalidates the cached edge-crossing result.
            needRecalcEdgeIntersetion = true;
        }
        private Vector2 GetAreaTextPos()
        {
            return MarkupHelper.Math2d.GetMassCenter(vertices);
        }

        /// <summary>
        /// A click hits the shape when it falls inside the polygon or within lineThreshold of any
        /// edge.
        /// </summary>
        protected override bool IsBoundsClicked(Vector2 pos)
        {
            bool res = false;

            //check inside poly
            if (polygon.polygon.IsPointInside(pos))
            {
                res = true;
            }
            //check edge bounds
            else
            {
                res = IsAnyEdgeClicked(pos);
            }

            return res;
        }

        private bool IsAnyEdgeClicked(Vector2 pos)
        {
            for (int i = 0; i < edges.Length; i++)
            {
                if (MarkupHelper.Math2d.IsPointNearLine(edges[i], pos, lineThreshold))
                {
                    return true;
                }
            }

            return false;
        }

        protected override void InternalMove(Vector2 offset)
        {
            polygon.Move(offset);
        }
        #endregion


        /// <summary>
        /// The count follows the same conditions RefreshAdditionalTexts uses to pick indices: one
        /// slot for the area label, one for total length.
        /// </summary>
        protected override int GetCountOfAdditionalTexts() {
            int additionalTextsCount = 0;
            if (canDrawAreaText) additionalTextsCount++;
            if (showTotalLength) additionalTextsCount++;
            return additionalTextsCount;
        }
    }
}
