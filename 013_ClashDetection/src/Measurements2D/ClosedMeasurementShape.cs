/*
 * Runs a closed outline measurement, shown with the polyline name, that draws per-edge length
 * labels and an optional total-length label but no area. The vertices live in a polygon markup,
 * which is also used for hit testing and to tell inside from outside when placing labels. Three
 * inspector toggles control label side, segment lengths and total length. These options are stored
 * in PlayerPrefs under "Polyline"-prefixed keys and share their defaults with the area shape.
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
	public class ClosedMeasurementShape : MeasurementShape
	{
		private bool _showTotalLength;
		private PolygonMarkupData polygon;

		public override string ShapeName => UserText.Measurements_Polyline;
		public override Vector2[ ] vertices => polygon.vertices;
		public override Edge[ ] edges => polygon.polygon.edges;

        protected override bool isShapeClosed => true;

        /// <summary>
        /// The setter calls RebuildTexts, so every assignment, including from LoadProps, triggers a
        /// label rebuild.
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
        private bool drawTextInsideShape = true;

        #region Construct
        public ClosedMeasurementShape(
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
			polygon = new PolygonMarkupData(vertices, null);
			compositeShape.AddShape(polygon, MeasurementCompositeShape.ePartType.Line);
			polygon.strokeThickness = strokeThickness;

			strokeShape = polygon;


			// Position is applied last, after the polygon is created, registered and assigned as
			// strokeShape.
			SetPosition(vertices);
		}

		#endregion



        #region Props save/load
        private string saveKey => "Polyline";
        private string strokeColorSaveKey => saveKey + "_strokeColor";
        private string showSegmentsSaveKey => saveKey + "_showSegments";
        private string showTotalLengthSaveKey => saveKey + "_showTotalLength";
        private string drawLabelInsideShapeSaveKey => saveKey + "_drawLabelInsideShape";


        /// <summary>
        /// Each bool is saved as 1 or 0 under its Polyline_ key.
        /// </summary>
        public override void SaveProps()
        {
            PlayerPrefs.SetInt(strokeColorSaveKey, (int)eStrokeColor);
            PlayerPrefs.SetInt(showSegmentsSaveKey, ShowSegmentsLength ? 1 : 0);
            PlayerPrefs.SetInt(showTotalLengthSaveKey, showTotalLength ? 1 : 0);
            PlayerPrefs.SetInt(drawLabelInsideShapeSaveKey, drawTextInsideShape ? 1 : 0);
        }
        public override void LoadProps()
        {
            // All three colors read the stroke-color key, so stroke, text and fill load as the
            // same value, with Blue as the default.
            eStrokeColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)ColorTypeEnum.Blue);
            eTextColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)ColorTypeEnum.Blue);
            eFillColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)ColorTypeEnum.Blue);

            // Missing keys fall back to segment lengths on, total length off and labels inside.
            ShowSegmentsLength = PlayerPrefs.GetInt(showSegmentsSaveKey, 1) == 1;
            showTotalLength = PlayerPrefs.GetInt(showTotalLengthSaveKey, 0) == 1;
            drawTextInsideShape = PlayerPrefs.GetInt(drawLabelInsideShapeSaveKey, 1) == 1;
        }
        #endregion
        #region Inspector

        /// <summary>
        /// Each toggle is seeded with the shape's current state before its handler is attached.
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
        /// Removes the same three handlers SubscribeToInspector added, so the inspector stops
        /// calling this shape.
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


		#region Rebuild

		/// <summary>
		/// Label side is decided by probing 0.001 along the offset direction. If the probe's
		/// inside/outside result differs from drawTextInsideShape, the label flips to origin -
		/// edgeDir.
		/// </summary>
		protected override void RefreshTextMP(
			RectMarkupData text,
			float length,
			Edge edge,
			float tSize, int level = 0)
        {

            Measurements2DHelper.GetEdgePosAndDir(edge, tSize, out Vector2 origin, out Vector2 edgeDir, level);
            Vector2 newPosition = origin + edgeDir;
            Vector2 out1 = origin + edgeDir.normalized * 0.001f;

            bool out1_Inside = polygon.polygon.IsPointInside(out1);
            if (out1_Inside != drawTextInsideShape)
            {
                newPosition = origin - edgeDir;
            }

            float angle = Measurements2DHelper.GetEdgeUpVectorAnle(edge);
            string s = GetLengthStr(length);
            // Text size and position are applied in the callback, once the view has measured the
            // string.
            mupView.GetTextLineExtents(
                s,
                tSize,
                (w, h) =>
                {
                    RefreshTextSize(s, text, tSize, newPosition, w, h, angle);
                }
            );
        }

        public override Vector2[ ] GetHelpersPosition()
        {
            // Indexing vertices[0] requires a non-empty vertex array.
            return new Vector2[ ] { vertices[0] };
        }

        /// <summary>
        /// With no area label here, the total-length label is always the last text. Level 1 keeps
        /// it apart from the last edge's segment label when segment lengths are shown.
        /// </summary>
        protected override void RefreshAdditionalTexts(float tsize)
		{
			if (showTotalLength)
			{
				int index = texts.Count - 1;
                if (index >= 0 && index < texts.Count)
                {
                    RectMarkupData text = texts[index];
                    Edge edge = edges[edges.Length - 1];
                    RefreshTextMP(text, totalLength, edge, tsize, ShowSegmentsLength ? 1 : 0);
                }
            }
		}

        #endregion

		#region Utils

        public override IRawData GetLineRawData()
        {
            // The polygon is made non-movable before conversion to raw data.
            polygon.SetMovable(false);
            return polygon.Convert2Raw();
        }

        #endregion

        #region Set/move position

        protected override void InternalSetPosition(Vector2[ ] vertices)
        {
            polygon.SetPosition(vertices);
            renderShapeChanged = true;
        }
        private Vector2 GetAreaTextPos()
        {
            return MarkupHelper.Math2d.GetMassCenter(vertices);
        }


        /// <summary>
        /// A click inside the polygon counts as a hit; otherwise it must fall within lineThreshold
        /// of some edge.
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
        #region Additional texts

        /// <summary>
        /// Only the total-length label adds a slot, matching the single index
        /// RefreshAdditionalTexts reads.
        /// </summary>
        protected override int GetCountOfAdditionalTexts() {
            int additionalTextsCount = 0;

            if (showTotalLength) additionalTextsCount++;

            return additionalTextsCount;
        }

        #endregion
    }
}
