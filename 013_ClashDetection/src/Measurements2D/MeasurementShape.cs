/*
 * Abstract base for a measurement drawn over a sheet image. Subclasses supply the vertices, edges,
 * line markup and any extra labels. This class keeps one length label per edge, plus those extras,
 * as text markups inside a MeasurementCompositeShape. Geometry and setting changes end in
 * RebuildTexts, which resizes the label list, rescales the edges by the image aspect ratio, asks
 * the SheetDistanceCalculator for per-edge distances, sums totalLength and places each label
 * before RefreshAdditionalTexts runs. Style setters copy values to strokeShape or the labels and
 * raise renderShapeChanged.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;
using GalnotroNs;

namespace Measurements2D
{
    public abstract class MeasurementShape : markup.IDrawbleMarkup
    {
        /// <summary>
        /// Hit tolerance in image pixels; lineThreshold divides it by the image width.
        /// </summary>
        protected float _lineThreshold = 6;

        #region Shape Properties
        /// <summary>
        /// For example, with imgSize.x 1200 and strokeThickness 0.001, the threshold is 0.0005 +
        /// 6/1200 = 0.0055.
        /// </summary>
        public float lineThreshold
        {
            get { return strokeThickness * 0.5f + _lineThreshold / imgSize.x; }
        }

        /// <summary>
        /// Shapes that almost fits diagonal with direction to upper left need this value tobe false.
        /// </summary>
        public virtual bool CanShiftSnappingOnEdit
        {
            get { return true; }
        }
        /// <summary>
        /// This need to be false for (calibration line) or angle not snaps 
        /// because after snaping shape became too short.
        /// </summary>
        public virtual bool CanAngleSnappingOnTablet
        {
            get { return true; }
        }

        private bool _showFragmentsLength = true;
        public virtual bool ShowSegmentsLength
        {
            get { return _showFragmentsLength; }
            set
            {
                _showFragmentsLength = value;
                RebuildTexts();
            }
        }

        protected virtual bool isShapeClosed { get { return false; } }

        /// <summary>
        /// Per-edge labels come first when ShowSegmentsLength is on, followed by the additional
        /// labels, so subclasses can find their extra label at the end of the list.
        /// </summary>
        protected List<markup.RectMarkupData> texts = new List<markup.RectMarkupData>();

        public bool UpdateRenderShape
        {
            // Forwards to the composite, whose setter only affects line parts.
            get { return compositeShape.UpdateRenderShape; }
            set { compositeShape.UpdateRenderShape = value; }
        }
        public bool renderShapeChanged
        {
            get
            {
                return compositeShape.renderShapeChanged;
            }
            set
            {
                compositeShape.renderShapeChanged = value;
            }
        }

        public int partsCount
        {
            get { return compositeShape.partsCount; }
        }

        public Vector2 imgSize
        {
            get { return compositeShape.imgSize; }
        }

        public bool selectionChanged
        {
            get { return compositeShape.selectionChanged; }
            set { compositeShape.selectionChanged = value; }
        }
        #endregion


        /// <summary>
        /// Set by the subclass to its line markup; the style setters mirror their values into it
        /// once it is non-null.
        /// </summary>
        protected markup.SingleShapeData strokeShape;
        protected MeasurementCompositeShape compositeShape;
        protected readonly SheetDistanceCalculator calculator;
        protected markup.IUIData uidata;
        /// <summary>
        /// Divisor for both the stroke thickness and the label text size, so it must be nonzero.
        /// </summary>
        protected float widthPoints;

        public MeasurementShape(float widthPoints, MarkupsViewDecorator mupView, SheetDistanceCalculator calculator, markup.IUIData uidata)
        {
            this.widthPoints = widthPoints;
            this.uidata = uidata;
            this.calculator = calculator;
            this.mupView = mupView;
            // The composite must exist before strokeThickness is assigned, because that setter
            // writes renderShapeChanged through compositeShape.
            compositeShape = new MeasurementCompositeShape();
            // With widthPoints 100 this gives 12 / 100 * 0.1 = 0.012. Since strokeShape is still
            // null here, the setter only raises the redraw flag.
            strokeThickness = 12 / widthPoints * 0.1f;
        }

        public virtual void SubscribeToInspector(MeasurementInspector inspector)
        {

        }

        public virtual void UnsubscribeFromInspector(MeasurementInspector inspector)
        {

        }

        /// <summary>
        /// This function must be called after <see cref="Measurements2D.ViewStates.MeasurementController.onDocumentLoaded"/> event
        /// </summary>
        public void SetPosition(Vector2[] vertices)
        {
            // The geometry is set first because RebuildTexts reads vertices and edges to count and
            // place the labels.
            InternalSetPosition(vertices);
            RebuildTexts();
        }

        public List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            return compositeShape.GetRenderData();
        }

        /// <summary>
        /// Empty labels are skipped, such as those produced for non-positive distances. Each
        /// exported label is made non-editable before it is converted.
        /// </summary>
        public void AddTextsRawDataToList(List<markup.IRawData> list)
        {
            foreach (var text in texts)
            {
                if (!string.IsNullOrWhiteSpace(text.text))
                {
                    text.SetCanEditText(false);
                    list.Add(text.Convert2Raw());
                }
            }
        }

        public void AddLinesRawDataToList(List<markup.IRawData> list)
        {
            list.Add(GetLineRawData());
        }

        #region UI Operations
        public bool UpdateIn(markup.IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            return compositeShape.UpdateIn(holder, mupView);
        }

        public bool ChangeMarkupLayerIn(markup.IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            return compositeShape.ChangeMarkupLayerIn(holder, mupView, layer);
        }

        public void RemoveMarkupPartsIn(markup.IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            compositeShape.RemoveMarkupPartsIn(holder, mupView);
        }

        /// <summary>
        /// The labels are moved along with the shape, then placed again by RebuildTexts from the
        /// new edges.
        /// </summary>
        public void Move(Vector2 offset)
        {
            InternalMove(offset);
            foreach (var text in texts)
            {
                text.Move(offset);
            }
            RebuildTexts();
        }

        public markup.IVectorMarkupDrawablePart TextExtentsPart_ToUpdate()
        {
            return null;
        }

        public bool IsTextElement()
        {
            return false;
        }

        public void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            compositeShape.RefreshWithTextExtents(tWidth, tHeight);
        }

        public void OnBeforeRender()
        {
            compositeShape.OnBeforeRender();
        }

        public void ChangeImageSize(Vector2 size)
        {
            compositeShape.ChangeImageSize(size);
        }

        public bool IsClicked(Vector2 pos)
        {
            return IsBoundsClicked(pos);
        }

        public void ClearView()
        {
            compositeShape.ClearView();
        }

        /// <summary>
        /// The exported record carries the CanEditText and Movable flags of this shape.
        /// </summary>
        public markup.IRawData Convert2Raw()
        {
            var raw = aux.MarkupHelper.CreateRaw(Convert2Vim());

            raw.textEditable = CanEditText;
            raw.lineMoveable = Movable;

            return raw;
        }
        #endregion

        /// <summary>
        /// Each label is removed from both the view and the composite, so the composite's
        /// partsCount drops too. A later RebuildTexts creates the labels again if they are needed.
        /// </summary>
        public void ClearText()
        {
            foreach (var text in texts)
            {
                this.mupView.MarkupsView.RemoveMarkup(text);
                compositeShape.RemoveShape(text);
            }
            texts.Clear();
        }

        /// <summary>
        /// Trimming from the end keeps the surviving labels at their indexes. New labels start at
        /// vertices[0] with zero size, so at least one vertex must exist; RebuildTexts then places
        /// them.
        /// </summary>
        protected void ReinstantiateTextRectMarkups(int neededTexts)
        {
            while (texts.Count > neededTexts)
            {
                var lastItem = texts[texts.Count - 1];
                texts.RemoveAt(texts.Count - 1);
                this.mupView.MarkupsView.RemoveMarkup(lastItem);
                compositeShape.RemoveShape(lastItem);
            }

            while (texts.Count < neededTexts)
            {
                var newItem = new markup.RectMarkupData(markup.eRectType.TEXT, this.vertices[0], Vector2.zero, 0, null);
                newItem.eOpacity = markup.OpacityTypeEnum.None;
                newItem.eStrokeType = markup.LineTypeEnum.None;
                newItem.eTextColor = eTextColor;
                newItem.textAlignment = markup.TextAlignmentEnum.Center;
                texts.Add(newItem);
                compositeShape.AddShape(newItem, MeasurementCompositeShape.ePartType.Text);
            }
        }

        public abstract string ShapeName { get; }
        public abstract UnityEngine.Vector2[] vertices { get; }
        public abstract Edge[] edges { get; }

        public abstract Vector2[] GetHelpersPosition();

        /// <summary>
        /// Copies every vertex in order into an open-polyline markup that has only a stroke; the
        /// arrow, fill, rect and text are null.
        /// </summary>
        protected vim.Marker.Markup Convert2Vim()
        {
            var arrow = (MarkupArrow)null;
            var vimStroke = GetVimStroke();
            var fill = (MarkupFill)null;
            var rect = (MarkupRect)null;
            var text = (MarkupText)null;
            var points = new List<vim.Marker.Vector2>();

            for (int i = 0; i < vertices.Length; i++)
            {
                points.Add(new vim.Marker.Vector2
                {
                    x = vertices[i].x,
                    y = vertices[i].y
                });
            }
            var vimMarkup = new Markup(MarkupType.OpenPolyline, rect, fill, vimStroke, text, arrow, points, false);

            return vimMarkup;
        }

        public abstract void SaveProps();
        public abstract void LoadProps();

        protected abstract void InternalSetPosition(Vector2[] vertices);

        protected abstract void InternalMove(Vector2 offset);

        protected abstract int GetCountOfAdditionalTexts();

        /// <summary>
        /// With widthPoints 100 the text size is 0.12, clamped between 0.01 and 1.0.
        /// </summary>
        public void RebuildTexts()
        {
            var tsize = 12 / widthPoints;
            var minsize = 1 / widthPoints;
            var maxsize = 100 * minsize;
            tsize = Mathf.Clamp(tsize, minsize, maxsize);

            // Needs at least two vertices and a known image size. Otherwise only
            // RefreshAdditionalTexts runs, and the per-edge labels keep their previous state.
            if (vertices.Length > 1 && imgSize != Vector2.zero)
            {
                var needTexts = GetCountOfTexts();

                if (needTexts != texts.Count)
                {
                    ReinstantiateTextRectMarkups(needTexts);
                }

                totalLength = 0;
                var distances = new float[0];
                var tempEdges = new Edge[edges.Length];

                for (int i = 0; i < edges.Length; i++)
                {
                    var p1 = edges[i].p1;
                    var p2 = edges[i].p2;
                    // Multiplying y by width/height puts both axes in the same unit as x. For
                    // example, on a 2000x1000 image y = 0.5 becomes 1.0.
                    p1.y = p1.y * imgSize.x / imgSize.y;
                    p2.y = p2.y * imgSize.x / imgSize.y;

                    tempEdges[i] = new Edge(p1, p2);
                }

                // The bool result is ignored, and the labels follow whatever distances array the
                // calculator outputs.
                calculator.TryCalculate(tempEdges, out distances);

                // The total is kept only when the shape has three or more vertices and is not a
                // closed shape still being created.
                var hasLimitVertex = vertices.Length > 2;
                var isCreating = IsCreating && isShapeClosed;

                var limitEdge = edges.Length - 1;
                if (isCreating)
                {
                    limitEdge -= 1;
                }

                // texts[i] is valid here because GetCountOfTexts reserved one label per edge at
                // the front whenever ShowSegmentsLength is on.
                for (int i = 0; i < distances.Length; i++)
                {
                    totalLength += distances[i];

                    if (ShowSegmentsLength)
                        RefreshTextMP(texts[i], distances[i], edges[i], tsize);
                }

                // For example, a two-vertex shape ends with totalLength 0 even though its single
                // distance was added.
                if (isCreating || !hasLimitVertex)
                {
                    totalLength = 0;
                }
            }
            // Runs even when the geometry branch was skipped, using whatever totalLength was set
            // before.
            RefreshAdditionalTexts(tsize);
        }

        /// <summary>
        /// For example, three edges with segment labels on, plus one additional text, gives four
        /// labels.
        /// </summary>
        private int GetCountOfTexts()
        {
            int textsCount = 0;
            if (ShowSegmentsLength)
            {
                textsCount += edges.Length;
            }
            textsCount += GetCountOfAdditionalTexts();
            return textsCount;
        }

        protected virtual void RefreshAdditionalTexts(float tsize)
        {

        }

        protected float totalLength;
        public bool IsCreating;

        public bool Movable { get; private set; }
        public bool CanEditText { get; private set; }

        protected abstract bool IsBoundsClicked(Vector2 pos);

        public abstract markup.IRawData GetLineRawData();

        /// <summary>
        /// Zero and negative distances give an empty string, which AddTextsRawDataToList later
        /// skips.
        /// </summary>
        protected string GetLengthStr(float distance)
        {
            string str = "";

            if (distance > 0f)
            {
                str = UnitsConverter.FormatLengthToString(Math.Abs(distance), true);
            }

            return str;
        }

        protected readonly MarkupsViewDecorator mupView;

        /// <summary>
        /// The level moves the label further beneath the edge, so stacked labels do not overlap.
        /// The position and angle are computed now, and the size is applied in the callback once
        /// the text extents are known.
        /// </summary>
        protected virtual void RefreshTextMP(markup.RectMarkupData text, float length,
                                            Edge edge, float tSize, int level = 0)
        {
            var newPosition = Measurements2DHelper.GetPointUnderLine(edge, tSize, level);

            var angle = Measurements2DHelper.GetEdgeUpVectorAnle(edge);

            var str = GetLengthStr(length);

            mupView.GetTextLineExtents(str, tSize, (w, h) =>
            {
                RefreshTextSize(str, text, tSize, newPosition, w, h, angle);
            });
        }

        /// <summary>
        /// For example, with tsize 0.12, w 0.5 and h 0.1, the box is 0.644 by 0.22. A null label is
        /// ignored.
        /// </summary>
        protected void RefreshTextSize(string str, markup.RectMarkupData text, float tsize,
                                        Vector2 pos, float w, float h, float angle = 0)
        {
            if (text != null)
            {
                text.text = str;
                text.textSize = tsize;
                text.SetPosition(pos,
                                new Vector2(1.2f * text.textSize + w, text.textSize + h), angle);
            }
        }

        protected MarkupStroke GetVimStroke()
        {
            return new MarkupStroke((int)eStrokeColor, strokeThickness, (int)eStrokeType);
        }

        public UnityEngine.Rect GetBounds()
        {
            return MarkupHelper.Math2d.CalculateAABB(vertices);
        }

        /// <summary>
        /// This placeholder is replaced by the value computed in the constructor.
        /// </summary>
        float _strokeThickness = 0.0001f;
        public float strokeThickness
        {
            get { return _strokeThickness; }
            // Acts only on a real change: it copies the value to strokeShape if present and raises
            // the redraw flag. The colour, type, fill and opacity setters below follow the same
            // pattern.
            set
            {
                if (_strokeThickness != value)
                {
                    _strokeThickness = value;
                    if (strokeShape != null)
                    {
                        strokeShape.strokeThickness = value;
                    }
                    renderShapeChanged = true;
                }
            }
        }

        public Color strokeColor
        {
            get { return ColorsDef.ConvertToColor(eStrokeColor); }
        }

        private markup.ColorTypeEnum _eStrokeColor = markup.ColorTypeEnum.Red;
        public markup.ColorTypeEnum eStrokeColor
        {
            get { return _eStrokeColor; }
            set
            {
                if (_eStrokeColor != value)
                {
                    _eStrokeColor = value;
                    if (strokeShape != null)
                    {
                        strokeShape.eStrokeColor = value;
                    }
                    renderShapeChanged = true;
                }
            }
        }

        private markup.LineTypeEnum _eStrokeType = markup.LineTypeEnum.Type1;
        public markup.LineTypeEnum eStrokeType
        {
            get { return _eStrokeType; }
            set
            {
                if (_eStrokeType != value)
                {
                    _eStrokeType = value;
                    if (strokeShape != null)
                    {
                        strokeShape.eStrokeType = value;
                    }
                    renderShapeChanged = true;
                }
            }
        }

        public Color fillColor
        {
            get { return ColorsDef.ConvertToColor(eFillColor); }
        }

        private markup.ColorTypeEnum _eFillColor;
        public markup.ColorTypeEnum eFillColor
        {
            get { return _eFillColor; }
            set
            {
                if (_eFillColor != value)
                {
                    _eFillColor = value;
                    if (strokeShape != null)
                    {
                        strokeShape.eFillColor = value;
                    }
                    renderShapeChanged = true;
                }
            }
        }

        public float opacity
        {
            get { return MarkupHelper.opacityValues[eOpacity]; }
        }

        private markup.OpacityTypeEnum _eOpacity;
        public markup.OpacityTypeEnum eOpacity
        {
            get { return _eOpacity; }
            set
            {
                if (_eOpacity != value)
                {
                    _eOpacity = value;
                    if (strokeShape != null)
                    {
                        strokeShape.eOpacity = value;
                    }
                    renderShapeChanged = true;
                }
            }
        }

        private markup.TextStyleEnum _eTextStyle;
        public markup.TextStyleEnum textStyle
        {
            get { return _eTextStyle; }
            set
            {
                if (_eTextStyle != value)
                {
                    _eTextStyle = value;
                    // Applies only to labels that already exist.
                    texts?.ForEach(t => t.textStyle = value);
                    renderShapeChanged = true;
                }
            }
        }

        public Color textColor
        {
            get { return ColorsDef.ConvertToColor(eTextColor); }
        }

        private markup.ColorTypeEnum _eTextColor = markup.ColorTypeEnum.Red;
        public markup.ColorTypeEnum eTextColor
        {
            get { return _eTextColor; }
            set
            {
                if (_eTextColor != value)
                {
                    _eTextColor = value;
                    texts?.ForEach(t => t.eTextColor = value);
                    renderShapeChanged = true;
                }
            }
        }
    }
}
