/*
 * Draws a three-point angle measurement as a polyline and places its degree label near the middle
 * vertex. The constructor wraps the given vertices in one polyline, which serves as both the
 * stroke shape and the line part of the composite shape, and moves, repositions and hit tests all
 * go through it. When exactly three vertices exist, the shape asks for one extra text.
 * RefreshAdditionalTexts then measures the angle at vertices[1], picks one of three placement
 * rules by its size, and passes the caption and position to the view for sizing.
 */
using System.Linq;
using UnityEngine;
using GalnotroNs;

namespace Measurements2D
{
    public class AngleMeasurementShape : MeasurementShape
    {
        public override string ShapeName { get { return aux.UserText.Measurements_Angle; } }

        /// <summary>
        /// Per-character allowance, in text-size units, added to the label distance so that longer
        /// captions sit further from the vertex.
        /// </summary>
        private const float CHAR_SIZE = 0.1f;

        /// <summary>
        /// Base label distance, scaled by text size, used for wide angles.
        /// </summary>
        private const float LABEL_STATIC_DIST = 2f;
        /// <summary>
        /// Factor on 1/tan(angle) for mid-range angles, so narrower angles push the label further
        /// out before the fixed extra distance is added.
        /// </summary>
        private const float LABEL_DYNAMIC_POS_COEF = 1.2f;
        private const float LABEL_DYNAMIC_ADDITIONAL_DIST = 1.5f;

        /// <summary>
        /// Never filled in this class, so GetHelpersPosition returns an empty array.
        /// </summary>
        private Vector2[] helpersPos = new Vector2[] { };

        private markup.PolylineMarkupData polyline;

        public override Vector2[] vertices { get { return polyline.vertices; } }
        public override Edge[] edges { get { return polyline.edges; } }


        #region Construction
        public AngleMeasurementShape(
                    float widthPoints,
                    Vector2[] vertices,
                    MarkupsViewDecorator mupView,
                    SheetDistanceCalculator calculator,
                    markup.IUIData uidata
                ) : base(widthPoints, mupView, calculator, uidata)
        {
            this.polyline = new markup.PolylineMarkupData(vertices);
            this.polyline.strokeThickness = strokeThickness;
            this.strokeShape = this.polyline;

            compositeShape.AddShape(polyline, MeasurementCompositeShape.ePartType.Line);
        }

        #endregion

        #region Savings and Loadings
        private string saveKey { get { return "Angle"; } }
        private string strokeColorSaveKey { get { return saveKey + "_strokeColor"; } }

        public override void SaveProps()
        {
            PlayerPrefs.SetInt(strokeColorSaveKey, (int)eStrokeColor);
        }

        public override void LoadProps()
        {
            // Text and fill colors are read from the same stroke key, so all three take the saved
            // stroke color, defaulting to Red.
            this.eStrokeColor = (markup.ColorTypeEnum)PlayerPrefs.GetInt(this.strokeColorSaveKey, (int)markup.ColorTypeEnum.Red);
            this.eTextColor = (markup.ColorTypeEnum)PlayerPrefs.GetInt(this.strokeColorSaveKey, (int)markup.ColorTypeEnum.Red);
            this.eFillColor = (markup.ColorTypeEnum)PlayerPrefs.GetInt(this.strokeColorSaveKey, (int)markup.ColorTypeEnum.Red);
        }

        #endregion


        public override Vector2[] GetHelpersPosition()
        {
            return this.helpersPos;
        }

        public override markup.IRawData GetLineRawData()
        {
            // Locks the polyline against moving before it is exported as raw data.
            polyline.SetMovable(false);
            return this.polyline.Convert2Raw();
        }


        protected override int GetCountOfAdditionalTexts()
        {
            // Only a true angle of three points gets the extra label; any other vertex count asks
            // for none.
            if (this.vertices.Length != 3)
            {
                return 0;
            }

            return 1;
        }

        protected override void RefreshAdditionalTexts(float tsize)
        {
            if (this.vertices.Length == 3)
            {
                Vector2 pos;
                // The angle caption goes into the last text slot.
                var txtMP = this.texts[this.texts.Count - 1];

                var pointOne = this.vertices[0] - this.vertices[1];
                var pointTwo = this.vertices[2] - this.vertices[1];
                // Averaging the two unit arm directions gives the bisector pointing into the
                // angle; for a straight 180° angle it is zero, and normalizing it later leaves the
                // label on the vertex.
                var dirToCenter = (pointOne.normalized + pointTwo.normalized) / 2f;

                // The shorter arm length caps how far the mid-range label may travel, so it stays
                // between the arms.
                var maxLengthOfSegmentS = Mathf.Min(pointOne.magnitude, pointTwo.magnitude);
                var angleDeg = aux.MarkupHelper.Math2d.AngleRad(pointOne, pointTwo) * Mathf.Rad2Deg;
                // Folds reflex results back so the caption shows the inner angle, e.g. 300°
                // becomes 60°.
                if (angleDeg > 180)
                {
                    angleDeg = 360 - angleDeg;
                }

                var caption = UnitsConverter.FormatAngleToString(angleDeg,
                    aux.Singleton<SettingsService>.Instance.CurrentSettings.AngularUnits,
                    settings.MeterAccuracyEnum.METER_001);

                // At 70° or more the label sits on the bisector at a fixed distance; under 23° the
                // arms are too close, so it goes directly above or below the vertex; in between,
                // the distance grows as the angle narrows.
                if (angleDeg >= 70)
                {
                    pos = GetAngleTextPos(dirToCenter, tsize, caption.Length);
                }
                else if (angleDeg < 23)
                {
                    // Angle of the bisector against the +x axis; above 180° the label is placed
                    // under the vertex.
                    float a = aux.MarkupHelper.Math2d.AngleRad(dirToCenter, new Vector2(1f, 0f)) * Mathf.Rad2Deg;
                    pos = GetPointUnderCenter(tsize, a > 180f);
                }
                else
                {
                    pos = GetAngleForLessThan45deg(dirToCenter, angleDeg * Mathf.Deg2Rad, tsize, maxLengthOfSegmentS, caption.Length);
                }

                // Text extents come back through a callback, and only then is the caption applied
                // at pos with its measured width and height.
                mupView.GetTextLineExtents(caption, tsize, (float w, float h) => { this.RefreshTextSize(caption, txtMP, tsize, pos, w, h); });
            }
        }

        #region Position details

        private Vector2 GetPointUnderCenter(float tsize, bool under)
        {
            // Offsets straight up or down from the vertex by one text size.
            return vertices[1] + new Vector2(0, 1) * (under ? -1 : 1) * tsize;
        }

        private Vector2 GetAngleForLessThan45deg(Vector2 dir, float angleRad, float tSize, float maxLength, int captionLength)
        {
            const float CHAR_SIZE = 0.1f;
            // Example for 30°, tSize 1 and a five-character caption: 1.2/tan(30°) ≈ 2.08, plus 1.5
            // + 0.5 = 2.0, gives about 4.08 along the bisector; if the shorter arm is 3, the label
            // is pulled back to 3.
            var dist = LABEL_DYNAMIC_POS_COEF * ((1) / (Mathf.Tan(angleRad)));
            dir = dir.normalized * dist * tSize + dir.normalized * (LABEL_DYNAMIC_ADDITIONAL_DIST + captionLength * CHAR_SIZE) * tSize;
            if (dir.magnitude > maxLength)
            {
                dir = dir.normalized * maxLength;
            }

            return vertices[1] + dir;
        }

        private Vector2 GetAngleTextPos(Vector2 dir, float tSize, int captionLength)
        {
            // For a five-character caption and tSize 1, the label sits 2 + 0.5 = 2.5 units from
            // the vertex along the bisector.
            return vertices[1] + dir.normalized * (LABEL_STATIC_DIST + captionLength * CHAR_SIZE) * tSize;
        }

        #endregion

        protected override void InternalMove(Vector2 offset)
        {
            polyline.Move(offset);
        }

        protected override void InternalSetPosition(Vector2[] vertices)
        {
            polyline.SetPosition(vertices);
        }

        protected override bool IsBoundsClicked(Vector2 pos)
        {
            // A click counts when it lies within lineThreshold of any arm.
            for (int i = 0; i < polyline.edges.Length; i++)
            {
                if (aux.MarkupHelper.Math2d.IsPointNearLine(polyline.edges[i], pos, lineThreshold))
                {
                    return true;
                }
            }

            return false;
        }

        public override bool ShowSegmentsLength => false;

        public override bool CanAngleSnappingOnTablet => false;
    }
}
