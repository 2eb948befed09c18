/*
 * Polyline measurement that shows a length label for each segment and can also show the summed
 * length. A single PolylineMarkupData supplies the vertices and edges and is registered as both
 * strokeShape and the line part before SetPosition runs, so the first RebuildTexts sees real
 * geometry. Two inspector toggles switch the segment and total labels, and each change rebuilds
 * the labels. SaveProps and LoadProps keep the colour and both toggles in PlayerPrefs. The total
 * label is the last text, placed under the last edge and one level lower when segment labels are
 * also shown.
 */
using aux;
using UnityEngine;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;
using GalnotroNs;

namespace Measurements2D
{
    /// <summary>
    /// Polyline measurement shape
    /// </summary>
    public class OpenedMeasurementShape : MeasurementShape
    {
        public override string ShapeName { get { return UserText.Measurements_Polyline; } }
        public override Vector2[] vertices { get { return polylineMP.vertices; } }
        public override Edge[] edges { get { return polylineMP.edges; } }

        private bool _showTotalLength;
        /// <summary>
        /// The setter rebuilds the labels immediately, so the label count follows the toggle.
        /// </summary>
        private bool showTotalLength
        {
            get { return _showTotalLength; }
            set
            {
                _showTotalLength = value;
                RebuildTexts();
            }
        }

        markup.PolylineMarkupData polylineMP;
        public OpenedMeasurementShape(float widthPoints, Vector2[] vertices, MarkupsViewDecorator mupView, SheetDistanceCalculator calculator, markup.IUIData uidata)
            : base(widthPoints, mupView, calculator, uidata)
        {
            polylineMP = new markup.PolylineMarkupData(vertices, null);
            // Copies the thickness computed by the base constructor, because strokeShape was still
            // null when that value was set.
            polylineMP.strokeThickness = strokeThickness;
            strokeShape = polylineMP;
            compositeShape.AddShape(polylineMP, MeasurementCompositeShape.ePartType.Line);
            // LoadProps is not called here, so the labels start from the field defaults: segment
            // labels on and the total off.
            SetPosition(vertices);
        }

        public override void SubscribeToInspector(MeasurementInspector inspector)
        {
            // The inspector toggles are set to the current values before the handlers are
            // attached.
            inspector.EnableToggleSegmentsLength(ShowSegmentsLength);
            inspector.OnToggleSegmentsLengthChangeValue += Inspector_OnToggleSegmentsLengthChangeValue;
            inspector.EnableToggleTotalLength(showTotalLength);
            inspector.OnToggleTotalLengthChangeValue += Inspector_OnToggleTotalLengthChangeValue;
        }

        /// <summary>
        /// Detaches both handlers, so inspector toggles no longer change this shape.
        /// </summary>
        public override void UnsubscribeFromInspector(MeasurementInspector inspector)
        {
            inspector.OnToggleSegmentsLengthChangeValue -= Inspector_OnToggleSegmentsLengthChangeValue;
            inspector.OnToggleTotalLengthChangeValue -= Inspector_OnToggleTotalLengthChangeValue;
        }

        private void Inspector_OnToggleSegmentsLengthChangeValue(bool value)
        {
            ShowSegmentsLength = value;
        }

        private void Inspector_OnToggleTotalLengthChangeValue(bool value)
        {
            showTotalLength = value;
        }

        private string saveKey { get { return "Polyline"; } }
        private string strokeColorSaveKey
        {
            get { return saveKey + "_strokeColor"; }
        }

        private string showSegmentsSaveKey
        {
            get { return saveKey + "_showSegments"; }
        }

        private string showTotalLengthSaveKey
        {
            get { return saveKey + "_showTotalLength"; }
        }

        /// <summary>
        /// Only the stroke colour is stored; LoadProps reuses it for the text and fill colours.
        /// </summary>
        public override void SaveProps()
        {
            PlayerPrefs.SetInt(strokeColorSaveKey, (int)eStrokeColor);
            PlayerPrefs.SetInt(showSegmentsSaveKey, ShowSegmentsLength ? 1 : 0);
            PlayerPrefs.SetInt(showTotalLengthSaveKey, showTotalLength ? 1 : 0);
        }

        public override void LoadProps()
        {
            // The defaults are red, segments shown and total hidden. The two toggle setters each
            // call RebuildTexts, so loading rebuilds the labels twice.
            eStrokeColor = (markup.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)markup.ColorTypeEnum.Red);
            eTextColor = (markup.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)markup.ColorTypeEnum.Red);
            eFillColor = (markup.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)markup.ColorTypeEnum.Red);
            ShowSegmentsLength = PlayerPrefs.GetInt(showSegmentsSaveKey, 1) == 1 ? true : false;
            showTotalLength = PlayerPrefs.GetInt(showTotalLengthSaveKey, 0) == 1 ? true : false;
        }

        public override Vector2[] GetHelpersPosition()
        {
            // With four vertices this returns vertices 0 and 2; with two or fewer it returns an
            // empty array.
            if (vertices.Length > 2)
            {
                return new Vector2[] { vertices[0], vertices[vertices.Length - 2] };
            }
            else
            {
                return new Vector2[0];
            }
        }

        protected override void InternalSetPosition(Vector2[] vertices)
        {
            polylineMP.SetPosition(vertices);
        }

        private Vector2 GetAreaTextPos()
        {
            return MarkupHelper.Math2d.GetMassCenter(vertices);
        }

        /// <summary>
        /// A hit is any edge within lineThreshold of the point, and the first hit returns.
        /// </summary>
        protected override bool IsBoundsClicked(Vector2 pos)
        {
            for
                (int j = 0; j < polylineMP.edges.Length; j++)
            {
                if (MarkupHelper.Math2d.IsPointNearLine(polylineMP.edges[j], pos, lineThreshold))
                {
                    return true;
                }
            }
            return false;
        }

        protected override void InternalMove(Vector2 offset)
        {
            polylineMP.Move(offset);
        }

        protected override void RefreshAdditionalTexts(float tsize)
        {
            // Relies on the total label being the last entry, which GetCountOfAdditionalTexts
            // reserves. It needs at least one edge. Level 1 places it below the last segment label
            // when segment labels are shown.
            if (showTotalLength)
            {
                var last = texts[texts.Count - 1];
                var lastEdge = edges[edges.Length - 1];
                RefreshTextMP(last, totalLength, lastEdge, tsize, ShowSegmentsLength ? 1 : 0);
            }
        }

        protected override int GetCountOfAdditionalTexts()
        {
            if (!showTotalLength)
                return 0;
            return 1;
        }

        public override markup.IRawData GetLineRawData()
        {
            // The polyline is made non-movable before it is converted for export.
            polylineMP.SetMovable(false);
            return polylineMP.Convert2Raw();
        }
    }
}
