/*
 * Turns stored markup records and issue pin data into shape objects that can be drawn or edited on
 * a 2D sheet. Each RawVimMarkupData subclass wraps one Markup record and rebuilds a shape-data
 * object from the fields its kind needs. When those fields are absent it returns null, and it
 * wraps the shape in an MP editor when one is requested. The pin kinds (regular pin and stamp)
 * hold a position converted with the sheet size and convert it back when asked for issue pin data.
 * MarkupsPack2D subclasses join a list of raw markups with one freshly built pin, inserted at a
 * clamped index on each Unpack call. StampShapeData combines a stroke rectangle and a text
 * rectangle into a CompositeShape and rebuilds both whenever color, size or visibility change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using markup.create;
using GalnotroNs;
using static vim.Marker;
using static VectorDocumentProcessor;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
    /// <summary>
    /// Base for markups backed by a Markup record: issue saving yields exactly that record, and
    /// IsIssue2DPin reports null, so these markups are never treated as pins.
    /// </summary>
    public abstract class RawVimMarkupData : IRawData
    {
        /// <summary>
        /// Both flags default to true and no subclass in this file changes or reads them.
        /// </summary>
        public bool lineMoveable = true;
        public bool textEditable = true;

        /// <summary>
        /// Every shape getter in the subclasses reads this object's fields on each call, so changes
        /// to the record appear in the next shape built from it.
        /// </summary>
        public Markup vimMarkup;
        public abstract IEditableMarkup GetEditableMarkup(IUIData viewData);
        public abstract IDrawbleMarkup GetDrawbleMarkup();
        protected RawVimMarkupData(Markup vimMarkup) { this.vimMarkup = vimMarkup; }

        /// <summary>
        /// Lazily yields the single wrapped record; pin kinds yield nothing here and report their
        /// data through IsIssue2DPin instead.
        /// </summary>
        public IEnumerable<Markup> GetVimMarkupDataForIssueSave()
        {
            yield return vimMarkup;
        }

        /// <summary>
        /// Always null for record-backed markups, in contrast with the pin classes, which return
        /// converted pin data.
        /// </summary>
        public aux.MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin() {
            return null;
        }
    }

    public abstract class MarkupsPack2D : IMarkupsPack, IVectorPack
    {
        /// <summary>
        /// Holds the caller's list reference and may be null; Unpack copies it before inserting the
        /// pin, so the stored list itself never gains pin entries.
        /// </summary>
        private List<IRawData> markups;

        public MarkupsPack2D(List<IRawData> markups = null)
        {
            this.markups = markups;
        }
        /// <summary>
        /// Subclasses return the pin markup and the position at which Unpack should insert it into
        /// the markup list.
        /// </summary>
        public abstract IRawData CreatePinMarkup(Vector2 sheetSize, out int pinIndex);

        // implementing IMarkupsPack
        List<IRawData> IMarkupsPack.Unpack(Vector2 sheetSize)
        {
            // A new list on every call, so repeated Unpack calls each produce one pin and do not
            // accumulate pins in the stored markups.
            List<IRawData> result = new List<IRawData>();
            if (markups != null)
            {
                result.AddRange(markups);
            }
            int pinIndex;
            var pinMarkup = this.CreatePinMarkup(sheetSize, out pinIndex);
            if (pinMarkup != null)
            {
                // safety check
                pinIndex = Mathf.Clamp(pinIndex, 0, result.Count);
                result.Insert(pinIndex, pinMarkup);
            }
            else
            {
                // When no pin can be built, the markups are still returned, just without a pin.
                Debug.LogError("could not create pin markup");
            }
            return result;
        }

        // implementing IVectorPack
        List<VectorDocumentProcessor.MarkupData> IVectorPack.UnpackVector(Vector2 extents)
        {
            // Vector unpacking is delegated to MarkupHelper with this pack as the source.
            return MarkupHelper.UnpackVector(this, extents);
        }
    }

    public class RawArrowMarkupData : RawVimMarkupData
    {
        public RawArrowMarkupData(Markup vimMarkup) : base(vimMarkup) {}

        /// <summary>
        /// Builds arrow shape data only when the record has an arrow; start and end are converted
        /// with TypeHelper.ToV2, and this raw object is passed so the shape can refer back to it.
        /// </summary>
        ArrowMarkupData TryGetArrowShapeData() {
            var arr = this.vimMarkup.arrow;
            if (arr != null) {
                return new ArrowMarkupData(TypeHelper.ToV2(arr.start), TypeHelper.ToV2(arr.end), this);
            }
            return null;
        }
        public override IDrawbleMarkup GetDrawbleMarkup() {
            return TryGetArrowShapeData();
        }
        /// <summary>
        /// A record without arrow data yields no editor rather than an empty one.
        /// </summary>
        public override IEditableMarkup GetEditableMarkup(IUIData viewData) {
            var data = TryGetArrowShapeData();
            if (data == null) return null;

            return new MPArrow(data, viewData, false);
        }
    }

    /// <summary>
    /// Pin markup with no backing Markup record; its position is stored in markup space and must be
    /// converted back with the sheet size it was created for.
    /// </summary>
    public class RegularPinMarkupRaw : IRawData
    {
        /// <summary>
        /// sheetSize travels with the position so the reverse conversion in Convert(MarkupData)
        /// uses the same sheet size as the forward one.
        /// </summary>
        public struct MarkupData
        {
            public Vector2 pos;
            public float scale;
            public Vector2 sheetSize;
            public bool visible;

            public MarkupData(Vector2 pos, float scale, Vector2 sheetSize, bool visible) {
                this.pos = pos;
                this.scale = scale;
                this.sheetSize = sheetSize;
                this.visible = visible;
            }
        }

        /// <summary>
        /// A struct, so the PinShape created from it receives its own copy; edits on the shape do
        /// not change this field.
        /// </summary>
        MarkupData data;

        public RegularPinMarkupRaw(MarkupHelper.RegularIssuePinData pinData, Vector2 sheetSize) {
            this.data = Convert(pinData, sheetSize);
        }
        public RegularPinMarkupRaw(MarkupData data) {
            this.data = data;
        }
        /// <summary>
        /// Passed to PinShape as a factory, so an edited shape can produce a new raw pin from its
        /// own copy of the data.
        /// </summary>
        static RegularPinMarkupRaw Constructor(MarkupData data) {
            return new RegularPinMarkupRaw(data);
        }

        public IDrawbleMarkup GetDrawbleMarkup() {
            return CreateShape();
        }
        /// <summary>
        /// Each call builds a new shape from the stored data, so separate editors do not share one
        /// shape instance.
        /// </summary>
        public IEditableMarkup GetEditableMarkup(IUIData viewData) {
            return new PinEditableShape(CreateShape(), viewData);
        }
        PinShape CreateShape() {
            return new PinShape(this.data, RegularPinMarkupRaw.Constructor);
        }
        public IEnumerable<Markup> GetVimMarkupDataForIssueSave()
        {
            // Yields nothing: a pin is not stored as a Markup record for the issue.
            yield break;
        }
        public MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin() {
            // Converts the stored markup position back to issue space using the stored sheetSize.
            return Convert(this.data);
        }

        #region convert
        // pins have sheetsize dependant conversion and must be converted BACK using the sheet size
        static MarkupData Convert(MarkupHelper.RegularIssuePinData pinData, Vector2 sheetSize) {
            // Issue positions depend on the sheet size, so the same pinData placed on a different
            // sheet size yields a different markup position.
            var pos = MarkupHelper.ConvertIssue2MarkupPos(pinData.pos, sheetSize);
            var scale = pinData.scale;
            return new MarkupData(pos, scale, sheetSize, pinData.visible);
        }
        static MarkupHelper.RegularIssuePinData Convert(MarkupData data) {
            var pos = MarkupHelper.ConvertMarkup2IssuePos(data.pos, data.sheetSize);
            var scale = data.scale;
            return new MarkupHelper.RegularIssuePinData(pos, scale, data.visible);
        }
        #endregion
    }

    /// <summary>
    /// The pin index is fixed at construction; each CreatePinMarkup call builds a new pin for the
    /// sheet size it is given.
    /// </summary>
    public class Regular2DMarkupsPack : MarkupsPack2D
    {
        MarkupHelper.RegularIssuePinData pinData;
        int pinIndex;
        public Regular2DMarkupsPack(MarkupHelper.RegularIssuePinData pinData, int pinIndex, List<IRawData> rawMarkups = null) : base(rawMarkups) {
            this.pinData = pinData;
            this.pinIndex = pinIndex;
        }
        public override IRawData CreatePinMarkup(Vector2 sheetSize, out int pinIndex) {
            pinIndex = this.pinIndex;
            return new RegularPinMarkupRaw(this.pinData, sheetSize);
        }
    }

    public class RawCalloutMarkupData : RawVimMarkupData
    {

        public RawCalloutMarkupData(Markup vimMarkup) : base(vimMarkup) {}

        /// <summary>
        /// A callout needs both a rect and an arrow; if either is missing, no shape is built.
        /// </summary>
        private CalloutMarkupData TryGetCalloutShapeData() {
            MarkupRect rect = this.vimMarkup.rect;
            MarkupArrow arrow = this.vimMarkup.arrow;
            if (rect != null && arrow != null) {
                return new CalloutMarkupData(
                    TypeHelper.ToV2(rect.center), TypeHelper.ToV2(rect.size), rect.rotation,
                    TypeHelper.ToV2(arrow.start), TypeHelper.ToV2(arrow.end),
                    this.vimMarkup.calloutBorder, this);
            }
            return null;
        }
        public override IDrawbleMarkup GetDrawbleMarkup() {
            return TryGetCalloutShapeData();
        }
        public override IEditableMarkup GetEditableMarkup(IUIData viewData) {
            var data = TryGetCalloutShapeData();
            if (data == null) return null;

            return new MPCallout(data, viewData);
        }
    }

    public class RawPenMarkupData : RawVimMarkupData
    {

        public RawPenMarkupData(Markup vimMarkup) : base(vimMarkup) { }

        /// <summary>
        /// Pen strokes accept a single point, unlike polygons and polylines, which need two or
        /// more; points are converted into a new List.
        /// </summary>
        private PenMarkupData TryGetPenMarkupData() { 
            List<vim.Marker.Vector2> penPoints = this.vimMarkup.points;
            if(penPoints != null && penPoints.Count > 0)
            {
                 return new PenMarkupData(penPoints.ConvertAll(v => TypeHelper.ToV2(v)), this); 
            }
            return null;
        }

        public override IDrawbleMarkup GetDrawbleMarkup() {
            return TryGetPenMarkupData();
        }

        public override IEditableMarkup GetEditableMarkup(IUIData viewData) {
            var data = TryGetPenMarkupData();
            if (data == null) return null;

            return new MPPen(data, viewData);
        }
    }

    public class RawPolygonMarkupData : RawVimMarkupData
    {

        public RawPolygonMarkupData(Markup vimMarkup) : base(vimMarkup) {}

        /// <summary>
        /// Needs at least two points; the converted points are passed as an array.
        /// </summary>
        private PolygonMarkupData TryGetPolygonMarkupData() { 
            List<vim.Marker.Vector2> polygonPoints = this.vimMarkup.points;
            if(polygonPoints != null && polygonPoints.Count > 1)
            {
                 return new PolygonMarkupData(polygonPoints.ConvertAll(v => TypeHelper.ToV2(v)).ToArray(), this); 
            }
            return null; 
        }

        public override IDrawbleMarkup GetDrawbleMarkup() {
            return TryGetPolygonMarkupData();
        }

        public override IEditableMarkup GetEditableMarkup(IUIData viewData) {
            var data = TryGetPolygonMarkupData();
            if (data == null) return null;

            return new MPPolygon(data, viewData);
        }
    }

    public class RawPolylineMarkupData : RawVimMarkupData
    {
        public RawPolylineMarkupData(Markup vimMarkup) : base(vimMarkup) { }

        public override IDrawbleMarkup GetDrawbleMarkup() {
            return TryGetMarkupData();
        }

        public override IEditableMarkup GetEditableMarkup(IUIData viewData) {
            var data = TryGetMarkupData();
            if (data == null) return null;

            return new MPPolyline(data, viewData);
        }

        /// <summary>
        /// Same two-point minimum as polygons: a record with zero or one point yields no shape and
        /// no editor.
        /// </summary>
        private PolylineMarkupData TryGetMarkupData() {
            List<vim.Marker.Vector2> polylinePoints = this.vimMarkup.points;
            if (polylinePoints != null && polylinePoints.Count > 1)
            {
                return new PolylineMarkupData(polylinePoints.ConvertAll(v => TypeHelper.ToV2(v)).ToArray(), this);
            }
            return null;
        }
    }

    public class RawRectMarkupData : RawVimMarkupData
    {

        /// <summary>
        /// Text style and margins are stored with the raw data but are not used when this class
        /// builds RectMarkupData.
        /// </summary>
        public TextStyleEnum eTextStyle { get; private set; }
        public float margins { get; private set; }

        public RawRectMarkupData(Markup vimMarkup, TextStyleEnum eTextStyle, float margins) : base(vimMarkup) {
            this.eTextStyle = eTextStyle;
            this.margins = margins;
        }

        private RectMarkupData TryGetRectMarkupData() { 
            MarkupRect rect = this.vimMarkup.rect;
            if (rect != null)
            {
                eRectType rectType;
                // Record type picks the rect kind: Ellipse maps to ELLIPSE, Text to TEXT, and any
                // other type to RECT, all sharing the center, size and rotation from the rect.
                if (this.vimMarkup.type == MarkupType.Ellipse)
                {
                    rectType = eRectType.ELLIPSE;
                } else
                if (this.vimMarkup.type == MarkupType.Text)
                {
                    rectType = eRectType.TEXT;
                }
                else {
                    rectType = eRectType.RECT;
                }
                    return new RectMarkupData(rectType, TypeHelper.ToV2(rect.center), TypeHelper.ToV2(rect.size), rect.rotation, this);
            }
            return null; 
        }

        public override IDrawbleMarkup GetDrawbleMarkup() {
            return TryGetRectMarkupData();
        }

        public override IEditableMarkup GetEditableMarkup(IUIData viewData) {
            var data = TryGetRectMarkupData();
            if (data == null) return null;

            return new MPRect(data, viewData);
        }
    }

    /// <summary>
    /// Same packing as Regular2DMarkupsPack, but the pin is a stamp that also carries color and
    /// abbreviation.
    /// </summary>
    public class Stamp2DMarkupsPack : MarkupsPack2D
    {
        MarkupHelper.StampPinData pinData;
        int pinIndex;
        public Stamp2DMarkupsPack(MarkupHelper.StampPinData pinData, int pinIndex, List<IRawData> rawMarkups = null) : base(rawMarkups) {
            this.pinData = pinData;
            this.pinIndex = pinIndex;
        }
        public override IRawData CreatePinMarkup(Vector2 sheetSize, out int pinIndex) {
            pinIndex = this.pinIndex;
            return new StampMarkupRaw(this.pinData, sheetSize);
        }
    }

    public class StampMarkupRaw : IRawData
    {
        /// <summary>
        /// abr and sheetSize have private setters, so after construction only pos, scale, color and
        /// visible can be assigned; the sheet size used for conversion stays fixed.
        /// </summary>
        public struct MarkupData
        {
            public Vector2 pos;
            public float scale;
            public ColorTypeEnum color;
            public string abr { get; private set; }
            public Vector2 sheetSize { get; private set; }
            public bool visible;

            public MarkupData(Vector2 pos, float scale, ColorTypeEnum color, string abr, Vector2 sheetSize, bool visible) {
                this.pos = pos;
                this.scale = scale;
                this.color = color;
                this.abr = abr;
                this.sheetSize = sheetSize;
                this.visible = visible;
            }
        }

        MarkupData data;

        /// <summary>
        /// The position is converted into markup space with this sheet size, which is stored for
        /// the reverse conversion.
        /// </summary>
        public StampMarkupRaw(MarkupHelper.StampPinData pinData, Vector2 sheetSize) {
            this.data = Convert(pinData, sheetSize);
        }
        public StampMarkupRaw(MarkupData data) {
            this.data = data;
        }
        static StampMarkupRaw Constructor(MarkupData data) {
            return new StampMarkupRaw(data);
        }

        public IDrawbleMarkup GetDrawbleMarkup() {
            return CreateShape();
        }
        public IEditableMarkup GetEditableMarkup(IUIData viewData) {
            return new StampEditableShape(CreateShape(), viewData);
        }
        StampShapeData CreateShape()
        {
            return new StampShapeData(this.data, StampMarkupRaw.Constructor);
        }
        public IEnumerable<Markup> GetVimMarkupDataForIssueSave() {
            yield break;
        }
        public MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin() {
            return Convert(this.data);
        }

        #region convert
        // pins have sheetsize dependant conversion and must be converted BACK using the sheet size
        static MarkupData Convert(MarkupHelper.StampPinData pinData, Vector2 sheetSize) {
            // Scale, color, abbreviation and visibility pass through unchanged; only the position
            // depends on the sheet size.
            var pos = MarkupHelper.ConvertIssue2MarkupPos(pinData.pos, sheetSize);
            var scale = pinData.scale;
            return new MarkupData(pos, scale, pinData.color, pinData.abr, sheetSize, pinData.visible);
        }
        /// <summary>
        /// Reverses the position conversion using the stored sheet size so a round trip keeps the
        /// issue position.
        /// </summary>
        static MarkupHelper.StampPinData Convert(MarkupData data) {
            var pos = MarkupHelper.ConvertMarkup2IssuePos(data.pos, data.sheetSize);
            var scale = data.scale;
            return new MarkupHelper.StampPinData(pos, scale, data.color, data.abr, data.visible);
        }
        #endregion
    }

    /// <summary>
    /// Drawable stamp made of two rect parts, a stroke and a text, held together in a
    /// CompositeShape that handles rendering, layers and view updates.
    /// </summary>
    public class StampShapeData: IDrawbleMarkup
    {
        /// <summary>
        /// A struct copy of the raw data; edits here stay local until Convert2Raw builds a new
        /// StampMarkupRaw through the constructor delegate.
        /// </summary>
        StampMarkupRaw.MarkupData data;
        RectMarkupData stroke;
        RectMarkupData text;
        CompositeShape compositeShape;

        Func<StampMarkupRaw.MarkupData, StampMarkupRaw> constructor;

        #region StampShapeData-Specific
        /// <summary>
        /// Hit-testing and bounds come from the stroke part only.
        /// </summary>
        public Polygon polygon { get { return this.stroke.polygon; } }
        public Vector2 Position { get { return this.data.pos; } }
        public ColorTypeEnum PinColor {
            get { return this.data.color; }
            // Color, size and visibility changes rebuild both parts and the composite, whereas
            // moving only shifts the existing parts.
            set { this.data.color = value; FullShapeRefreshFromData(); }
        }
        public float PinSize {
            get { return this.data.scale; }
            set {this.data.scale = value; FullShapeRefreshFromData(); }
        }
        public bool Visible {
            get { return this.data.visible; }
            set { this.data.visible = value; FullShapeRefreshFromData(); }
        }

        #endregion

        public bool UpdateRenderShape {
            get { return this.compositeShape.UpdateRenderShape; }
            set { this.compositeShape.UpdateRenderShape = value; }
        }
        public bool renderShapeChanged
        {
            get { return this.compositeShape.renderShapeChanged; }
            set { this.compositeShape.renderShapeChanged = value; }
        }
        public int partsCount
        {
            get { return this.compositeShape.partsCount; }
        }
        public Vector2 imgSize 
        { 
            get { return this.compositeShape.imgSize; }
        }
        public bool selectionChanged
        {
            get {return this.compositeShape.selectionChanged;}
            set {this.compositeShape.selectionChanged = value;}
        }

        public StampShapeData(StampMarkupRaw.MarkupData data, Func<StampMarkupRaw.MarkupData, StampMarkupRaw> constructor) {
            this.data = data;
            this.constructor = constructor;
            // Only the sheet width (sheetSize.x) is passed to the stamp builder.
            StampsHelper.CreateMarkups(data.color, data.abr, data.sheetSize.x, data.pos, data.scale, data.visible, out stroke, out text);
            compositeShape = new CompositeShape(new List<SingleShapeData>() { (SingleShapeData)stroke, (SingleShapeData)text });
        }

        void FullShapeRefreshFromData() {
            // The old parts are saved first because CreateMarkups overwrites the stroke and text
            // fields through its out parameters.
            var tstroke = this.stroke; var ttext = this.text;
            StampsHelper.CreateMarkups(data.color, data.abr, data.sheetSize.x, data.pos, data.scale, data.visible, out stroke, out text);
            // Copies IDs and size from the old parts onto the rebuilt ones, so the new parts keep
            // the identity the old ones had.
            MarkupHelper.SetIDAndSizeFromOldShape(this.stroke, tstroke);
            MarkupHelper.SetIDAndSizeFromOldShape(this.text, ttext);
            compositeShape = new CompositeShape(new List<SingleShapeData>() { (SingleShapeData)stroke, (SingleShapeData)text });
        }

        /// <summary>
        /// Moves in place: the stored position and both parts shift by the same offset, and the
        /// composite keeps its existing parts.
        /// </summary>
        public void Move(Vector2 offset) {
            this.data.pos += offset;

            stroke.Move(offset);
            text.Move(offset);
        }

        /// <summary>
        /// Converts an absolute position into an offset: with data.pos at (10,5) and pos at (12,2),
        /// both parts move by (2,-3).
        /// </summary>
        public void SetPosition(Vector2 pos) {
            Vector2 toMove = pos - data.pos;
            Move(toMove);
        }

        public IRawData Convert2Raw() { return this.constructor(data); }

        #region ISelectable for IEditableMarkup
        /// <summary>
        /// Bounds, click tests and mass center use the stroke only, so the text part never affects
        /// selection.
        /// </summary>
        public Rect GetBounds() {
            return stroke.GetBounds();
        }
        public bool IsClicked(Vector2 pos) {
            return stroke.IsRectOrBoundsClicked(pos);
        }
        public Vector2 GetMassCenter() {
            return stroke.position;
        }
        #endregion

        public List<VectorDocumentProcessor.MarkupData> GetRenderData() { return compositeShape.GetRenderData(); }
        public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView) { return compositeShape.UpdateIn(holder, mupView); }
        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer) { return compositeShape.ChangeMarkupLayerIn(holder, mupView, layer); }
        public void RemoveMarkupPartsIn (IMarkupTextureHolder holder, MarkupsViewDecorator mupView) { compositeShape.RemoveMarkupPartsIn(holder, mupView); }

        /// <summary>
        /// No part is offered for text-extent updates, and the stamp does not report itself as a
        /// text element.
        /// </summary>
        public  IVectorMarkupDrawablePart TextExtentsPart_ToUpdate () { return null; }

        public  bool IsTextElement()  { return false; }

        /// <summary>
        /// Any text extents reported are forwarded to the composite unchanged.
        /// </summary>
        public  void RefreshWithTextExtents ( float tWidth ,  float tHeight ) {
            compositeShape.RefreshWithTextExtents(tWidth, tHeight);
        }

        public void OnBeforeRender() { compositeShape.OnBeforeRender(); }

        /// <summary>
        /// Image size changes and view clearing are handled by the composite on behalf of both
        /// parts.
        /// </summary>
        public void ChangeImageSize(Vector2 size) {
            compositeShape.ChangeImageSize(size);
        }

        public void ClearView() { compositeShape.ClearView(); }
    }
}
