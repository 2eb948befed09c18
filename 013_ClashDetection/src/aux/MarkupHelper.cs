/*
 * Static helpers for a 2D markup editor: they turn stored raw markups into vector render data,
 * find the markup under the cursor, map raw integers and floats onto the markup enums, and record
 * undo entries through an IHistorySaver. When an issue is saved, sheet markups are split into
 * ordinary markups and at most one 2D pin. That pin becomes an index-bearing record whose apply
 * data later writes pin settings onto a Marker. Pin outlines come from a fixed vertex template
 * that GetPinVerts scales by pin size and sheet width. The nested Intersection and Math2d classes
 * hold the segment-intersection, angle, bounding-box, centroid and vertex-transform math,
 * including overloads for the ruler snapping edge types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using Object = UnityEngine.Object;
using System.Text;
using markup;
using markup.create;
using static vim.Marker;
using Random = UnityEngine.Random;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace aux
{
    using Marker = vim.Marker;
    /// <summary>
    /// Stateless apart from the public static fields lastMarkupId and opacityValues, which every
    /// caller shares and can overwrite.
    /// </summary>
    public static class MarkupHelper
    {
        /// <summary>
        /// Arrow size limits and the minimum thickness multiplier; ChangeArrowSize and
        /// ChangeThickness below do not apply them.
        /// </summary>
        public const float MAX_ARROW_SIZE = 5f;
        public const float MIN_ARROW_SIZE = 0.1f;
        public const float MIN_THICKNESS_MULTIPLIER = 0.2f;

        /// <summary>
        /// Pin sizes are kept inside [MIN_PIN_SIZE, MAX_PIN_SIZE] by ClampPinSize.
        /// </summary>
        public const float MIN_PIN_SIZE = 0.15f;
        public const float MAX_PIN_SIZE = 1.5f;
        public const float DEFAULT_REGULAR_PIN_SIZE_ON_SHEET = 0.75f;
        public const float DEFAULT_STAMP_PIN_SIZE_ON_SHEET = 0.75f;
        public const float pixel2points = 0.75f;

        /// <summary>
        /// Clamps a pin size into [0.15, 1.5]; for example 2.0 becomes 1.5 and 0.05 becomes 0.15,
        /// while 0.75 passes unchanged.
        /// </summary>
        public static float ClampPinSize(float value)
        {
            return Mathf.Clamp(value, MIN_PIN_SIZE, MAX_PIN_SIZE);
        }


        /// <summary>
        /// Flattens raw markups into one render-data list, keeping input order. A null list gives
        /// an empty list. Markups without a drawable, and drawables whose render data is null or
        /// empty, are skipped without error.
        /// </summary>
        public static List<VectorDocumentProcessor.MarkupData> ConvertRawToVector(List<IRawData> rawMarkups)
        {
            List<VectorDocumentProcessor.MarkupData> res = new List<VectorDocumentProcessor.MarkupData>();
            if (rawMarkups != null)
            {
                foreach (var rawMarkup in rawMarkups)
                {
                    // A single raw markup may expand into several render entries, so each
                    // drawable's results are appended as a range.
                    var drawble = rawMarkup.GetDrawbleMarkup();
                    if (drawble != null)
                    {
                        var subRes = drawble.GetRenderData();
                        if (subRes != null && subRes.Any())
                        {
                            res.AddRange(subRes);
                        }
                    }
                }    
            }
            return res;
        }

        /// <summary>
        /// Unpacks the pack at the given extents and converts the result. rawpack is dereferenced
        /// directly, so it must not be null; a null unpack result still yields an empty list
        /// through ConvertRawToVector.
        /// </summary>
        public static List<VectorDocumentProcessor.MarkupData> UnpackVector(IMarkupsPack rawpack, Vector2 extents)
        {
            var rawMarkups = rawpack.Unpack(extents);
            return ConvertRawToVector(rawMarkups);
        }

        /// <summary>
        /// Grows the thickness multiplicatively as cur * (1 + speed * time), so the change is
        /// proportional to the current value. For example 2 with speed 0.5 over 0.1 s gives 2.1,
        /// and a negative speed shrinks it. The result is not clamped.
        /// </summary>
        public static float ChangeThickness(float curThickness, float speed, float time)
        {
            return curThickness + curThickness * speed * time;
        }

        /// <summary>
        /// Same proportional growth as ChangeThickness, applied to arrow size: 1 with speed 2 over
        /// 0.25 s gives 1.5. No MIN/MAX clamp is applied.
        /// </summary>
        public static float ChangeArrowSize(float curSize, float speed, float time)
        {
            return curSize + curSize * speed * time;
        }

        /// <summary>
        /// CanEditText is checked first, so IsClickedOnText is never called on markups whose text
        /// cannot be edited.
        /// </summary>
        public static bool IsMouseOverText(IEditableMarkup markup, Vector2 mouseTransformed)
        {
            return markup.CanEditText && markup.IsClickedOnText(mouseTransformed);
        }
        public static bool IsMouseOver(IEditableMarkup markup, Vector2 mouseTransformed)
        {
            return markup.IsClicked(mouseTransformed);
        }

        /// <summary>
        /// The mouse point is converted to the context's local space once, before the predicate
        /// runs, so every candidate is tested against the same transformed point.
        /// </summary>
        public static IEditableMarkup GetMarkupUnderMouse(IContext context, Vector2 mouse)
        {
            Vector2 mouseTransformed = context.TransformPointToLocal(mouse);
            return context.GetFrontMarkupByCondition(m => IsMouseOver(m, mouseTransformed));
        }
        /// <summary>
        /// Hit-tests text only. The currently selected markup wins whenever the cursor is over its
        /// text, even if another markup is in front of it; otherwise the context's front-most text
        /// hit is returned, or null when nothing matches.
        /// </summary>
        public static IEditableMarkup GetTextMarkupUnderMouseFirstSelected(IContext context, IEditableMarkup selectedMarkup,
            Vector2 mouse)
        {
            Vector2 mouseTransformed = context.TransformPointToLocal(mouse);
            if (selectedMarkup != null && IsMouseOverText(selectedMarkup, mouseTransformed))
            {
                return selectedMarkup;
            }
            IEditableMarkup resultMarkup = context.GetFrontMarkupByCondition(m => IsMouseOverText(m, mouseTransformed));
            if (resultMarkup != null)
            {
                return resultMarkup;
            }
            return null;
        }
        
        /// <summary>
        /// Extension on int that casts to ColorTypeEnum only when the value equals a declared
        /// member; any other integer falls back to defaulValue, which is Red unless the caller
        /// passes another.
        /// </summary>
        public static ColorTypeEnum Convert2ColorEnum(this int color, ColorTypeEnum defaulValue = ColorTypeEnum.Red)
        {
            if (Enum.IsDefined(typeof(ColorTypeEnum), color))
            {
                return (ColorTypeEnum) color;
            } 
            return defaulValue;
        }
        /// <summary>
        /// Undefined integers map to ArrowheadTypeEnum.None.
        /// </summary>
        public static ArrowheadTypeEnum Convert2ArrowEnum(int arrow)
        {
            if (Enum.IsDefined(typeof(ArrowheadTypeEnum), arrow))
            {
                return (ArrowheadTypeEnum) arrow;
            }
            return ArrowheadTypeEnum.None;
        }
        /// <summary>
        /// Undefined integers map to OpacityTypeEnum.None.
        /// </summary>
        public static OpacityTypeEnum Convert2OpacityEnumFromInt(int opacity)
        {
            if (Enum.IsDefined(typeof(OpacityTypeEnum), opacity))
            {
                return (OpacityTypeEnum) opacity;
            }
            return OpacityTypeEnum.None;
        }
        /// <summary>
        /// Turns a 0..1 opacity into an integer step 0..10 by clamping and rounding up. For example
        /// 0.35 becomes ceil(3.5) = 4, and 1.7 clamps to 1 and becomes 10. The step is cast only if
        /// OpacityTypeEnum declares it; otherwise the result is None.
        /// </summary>
        public static OpacityTypeEnum Convert2OpacityEnum(float opacity)
        {
            var op = Mathf.CeilToInt(10f * Mathf.Clamp01(opacity));
            if (Enum.IsDefined(typeof(OpacityTypeEnum), op))
            {
                return (OpacityTypeEnum) op;
            }
            return OpacityTypeEnum.None;
        }

        /// <summary>
        /// Undefined integers map to LineTypeEnum.Type1 rather than to a "no stroke" value.
        /// </summary>
        public static LineTypeEnum Convert2StrokeEnum(int stroke)
        {
            if (Enum.IsDefined(typeof(LineTypeEnum), stroke))
            {
                return (LineTypeEnum) stroke;
            }
            return LineTypeEnum.Type1;
        }
        /// <summary>
        /// Undefined integers map to TextAlignmentEnum.Left.
        /// </summary>
        public static TextAlignmentEnum Convert2AlignmentEnum(int alignment)
        {
            if (Enum.IsDefined(typeof(TextAlignmentEnum), alignment))
            {
                return (TextAlignmentEnum) alignment;
            }
            return TextAlignmentEnum.Left;
        }
        /// <summary>
        /// Any MarkupAlignment other than Left, Center or Right falls through to Left.
        /// </summary>
        public static TextAlignmentEnum Convert2AlignmentEnum(MarkupAlignment alignment)
        {
            switch (alignment)
            {
                case MarkupAlignment.Left:
                    return TextAlignmentEnum.Left;
                case MarkupAlignment.Center:
                    return TextAlignmentEnum.Center;
                case MarkupAlignment.Right:
                    return TextAlignmentEnum.Right;
            }
            return TextAlignmentEnum.Left;
        }
        /// <summary>
        /// Inverse of the MarkupAlignment overload above; unmatched values again fall back to Left.
        /// </summary>
        public static MarkupAlignment Convert2VimAlignmentEnum(TextAlignmentEnum alignment)
        {
            switch (alignment)
            {
                case TextAlignmentEnum.Left:
                    return MarkupAlignment.Left;
                case TextAlignmentEnum.Center:
                    return MarkupAlignment.Center;
                case TextAlignmentEnum.Right:
                    return MarkupAlignment.Right;
            }
            return MarkupAlignment.Left;
        }

        /// <summary>
        /// Rescales only y by height/width of the sheet and leaves x unchanged. For a 200x100
        /// sheet, (0.5, 0.4) becomes (0.5, 0.2).
        /// </summary>
        public static Vector2 ConvertIssue2MarkupPos(Vector2 pos, Vector2 sheetSize)
        {
            return new Vector2(pos.x, pos.y*(sheetSize.y / sheetSize.x));
        }

        /// <summary>
        /// Exact inverse of ConvertIssue2MarkupPos: y is multiplied by width/height, so (0.5, 0.2)
        /// on a 200x100 sheet returns to (0.5, 0.4). A sheet of zero height or width makes the
        /// factor non-finite.
        /// </summary>
        public static Vector2 ConvertMarkup2IssuePos(Vector2 pos, Vector2 sheetSize)
        {
            return new Vector2(pos.x, pos.y * (sheetSize.x / sheetSize.y));
        }


        /// <summary>
        /// Collects the issue-save form of every markup in order; one raw markup can contribute
        /// several Markup entries. A null list gives an empty result.
        /// </summary>
        public static List<Markup> ConvertMarkupsForIssueSave(List<IRawData> markups)
        {
            List<Markup> res = new List<Markup>();
            if (markups != null)
            {
                for (int i = 0; i < markups.Count; i++)
                {
                    var markup = markups[i];
                    // Pins are not expected in this set, so any pin is logged and left out instead
                    // of being saved as a regular markup.
                    var pin = markup.IsIssue2DPin();
                    if (pin != null)
                    {
                        Debug.LogError("pin appears in regular markup set");
                        continue;
                    }
                    foreach (var markupData in markup.GetVimMarkupDataForIssueSave())
                    {
                        res.Add(markupData);
                    }
                }
            }
            return res;
        }


        /// <summary>
        /// Splits sheet markups into ordinary issue markups and the 2D pin. The pin's index is its
        /// position in the whole sheet list, counting non-pin entries. If several pins are present,
        /// each one overwrites pinData, so the last one wins. Image markups are appended only when
        /// a pin was found; with no pin, result holds only sheet markups and pinData stays null.
        /// </summary>
        public static void ExtractDataFor2DIssue(List<IRawData> sheetMarkups, List<IRawData> imageMarkups, 
            out List<Markup> result, out IIssuePinDataWithIndex pinData)
        {
            result = new List<Markup>();
            pinData = null;
            if (sheetMarkups != null)
            {
                for (int i = 0; i < sheetMarkups.Count; i++)
                {
                    var markup = sheetMarkups[i];
                    var pin = markup.IsIssue2DPin();
                    if (pin != null)
                    {
                        pinData = pin.GenerateFullData(i);
                        continue;
                    }
                    foreach (var markupData in markup.GetVimMarkupDataForIssueSave())
                    {
                        result.Add(markupData);
                    }
                }
            }
            if (pinData != null && imageMarkups != null)
            {
                result.AddRange(ConvertMarkupsForIssueSave(imageMarkups));
            }
        }


        /// <summary>
        /// Builds render data for a stored PDF path at the given position. width and height are
        /// both set to scale, and the path's own width and height only feed the returned bounds.
        /// For example, a 10x4 path at scale 2 gives bounds of 20x8 starting at position. The
        /// stroke width is multiplied by the same scale.
        /// </summary>
        public static VectorDocumentProcessor.MarkupData GetArbitraryShapeVector(VectorDocumentProcessor.Shape shape,
            Vector2 position, float scale, bool overrideFillColor, OpacityTypeEnum eOpacity,
            ColorTypeEnum eFillColor, out Rect bounds)
        {
            VectorDocumentProcessor.MarkupData data = new VectorDocumentProcessor.MarkupData();
            data.markupType = VectorDocumentProcessor.EMarkupType.PdfContent;

            VectorDocumentProcessor.PathObject p = shape.Desc;

            data.left = position.x;
            data.top = position.y;
            data.width = scale;
            data.height = scale;

            Color fillColor = ColorsDef.ConvertToColor(eFillColor);

            // The dictionary indexer throws KeyNotFoundException for an OpacityTypeEnum value
            // outside its eleven keys.
            float opacity = opacityValues[eOpacity];

            data.strokeColor = ApplyOpacityARGB(p.strokeColor, opacity);
            data.strokeThinkness = p.strokeWidth * scale;
            
            // A fill counts as present only when the top (alpha) byte of the path's ARGB fill is
            // non-zero, so fully transparent fills are never overridden.
            bool hasFill = (p.fillColor & 0xff000000) != 0;

            // The override path returns a BGRA integer built from the palette colour with alpha
            // set to opacity. The other path keeps the path's own ARGB value and only scales its
            // alpha byte.
            data.fillColor = overrideFillColor && hasFill ?
                FillColorBGRA(fillColor, opacity) :
                ApplyOpacityARGB(p.fillColor, opacity);

            data.handle = p.hPdfPathObject;
            var size = new Vector2(p.width, p.height) * scale;

            bounds = new Rect(position, size);

            return data;
        }

        /// <summary>
        /// Copies the colour, replaces its alpha with opacity (0..1), and packs it through
        /// TypeHelper.ToIntBGRA.
        /// </summary>
        public static int FillColorBGRA(Color fillColor, float opacity)
        {
            Color FIt = fillColor;
            FIt.a = opacity;
            return TypeHelper.ToIntBGRA(FIt);
        }
        
        /// <summary>
        /// Keeps the RGB bytes and scales the alpha byte by opacity, truncating toward zero. For
        /// example alpha 255 with opacity 0.5 gives 127.5, stored as 127 in the top byte.
        /// </summary>
        private static int ApplyOpacityARGB(int argb, float opacity)
        {
            uint alpha = ((uint) (argb & 0xff000000)) >> 24;
            return (argb & 0x00ffffff) | ((int) (((uint)(opacity*alpha)) << 24));
        }

        /// <summary>
        /// Link render entry: the rect gives left/top/width/height, the handle is IntPtr.Zero
        /// because no PDF object backs it, and the URL is carried as UTF-8 bytes in textString.
        /// </summary>
        public static VectorDocumentProcessor.MarkupData GetHyperlinkVector(Rect rect, string urlString)
        {
            VectorDocumentProcessor.MarkupData data = new VectorDocumentProcessor.MarkupData
            {
                markupType = VectorDocumentProcessor.EMarkupType.PdfContent,
                left = rect.xMin,
                top = rect.yMin,
                width = rect.width,
                height = rect.height,
                handle = IntPtr.Zero,
                textString = Encoding.UTF8.GetBytes(urlString),
                
            };

            return data;
        }

        /// <summary>
        /// Maps a stored vim markup onto the matching raw editor type. A null input, or a
        /// MarkupType not listed in the switch, returns null, so callers must handle null.
        /// </summary>
        public static RawVimMarkupData CreateRaw(vim.Marker.Markup vimMarkup)
        {
            if (vimMarkup == null)
            {
                return null;
            }

            switch (vimMarkup.type)
            {
                case MarkupType.Arrow:
                    return new RawArrowMarkupData(vimMarkup);

                case MarkupType.Callout:
                    return new RawCalloutMarkupData(vimMarkup);

                case MarkupType.Ellipse:
                case MarkupType.Rect:
                case MarkupType.Text:
                    // Ellipse, rectangle and text all share the rect raw type (RectMarkupData writes them).
                    return new RawRectMarkupData(vimMarkup, TextStyleEnum.Regular, 0.5f);

                case MarkupType.Polyline:
                    return new RawPolygonMarkupData(vimMarkup);

                case MarkupType.OpenPolyline:
                    return new RawPolylineMarkupData(vimMarkup);

                case MarkupType.Pen:
                    return new RawPenMarkupData(vimMarkup);
            }

            return null;
        }

        /// <summary>
        /// Pin outline template in pixel-like units with the first vertex at the origin;
        /// GetPinVerts copies it, so this shared array is never modified by that method.
        /// </summary>
        static UnityEngine.Vector2[] pinVerts = new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2(-5, 5),
            new Vector2(-14, 5),
            new Vector2(-16, 6),
            new Vector2(-17, 8),
            new Vector2(-17, 27),
            new Vector2(-16, 29),
            new Vector2(-14, 30),
            new Vector2(14, 30),
            new Vector2(16, 29),
            new Vector2(17, 27), 
            new Vector2(17, 8),
            new Vector2(16, 6),
            new Vector2(14, 5),
            new Vector2(5, 5), 
        };

        /// <summary>
        /// Null-safe: a null markup returns false instead of throwing.
        /// </summary>
        public static bool Is2DPin(this IEditableMarkup markup)
        {
            return markup?.As2DPin() != null;
        }

        /// <summary>
        /// Chooses which history view an edit belongs to. Image-layer markups always go to IMAGE,
        /// and sheet markups go to SHEET_PIN_2D only if they are 2D pins. Any other layer type is
        /// logged and also treated as IMAGE.
        /// </summary>
        public static HistoryOverView GetViewType(this IEditableMarkup markup, MarkupLayerType layerType)
        {
            HistoryOverView historyView;
            if (layerType == MarkupLayerType.IMAGE)
            {
                historyView = HistoryOverView.IMAGE;
            }
            else if (layerType == MarkupLayerType.SHEET)
            {
                if (markup.Is2DPin())
                {
                    historyView = HistoryOverView.SHEET_PIN_2D;
                }
                else
                {
                    historyView = HistoryOverView.SHEET;
                }                
            }
            else
            {
                Debug.LogError("unknown markupLayerType");
                historyView = HistoryOverView.IMAGE;
            }
            return historyView;
        }
        

        /// <summary>
        /// Transfers identity and image size from the shape being replaced, so history and lookups
        /// keep referring to the same markup.
        /// </summary>
        public static void SetIDAndSizeFromOldShape(SingleShapeData newShape, SingleShapeData oldShape)
        {
            newShape.SetIdFromOtherShape(oldShape.Id);
            newShape.ChangeImageSize(oldShape.imgSize);
        }        

        /// <summary>
        /// Each Save* helper passes SaveMarkupHistoryElem a factory that receives the history view
        /// and index chosen by the saver, and builds the matching MarkupsHistory record from them.
        /// </summary>
        public static void SaveChangePositionMarkupHistory(IHistorySaver saver, IEditableMarkup markup, MarkupChangePositionData changeData)
        {
            saver.SaveMarkupHistoryElem(markup,
                (historyView, index) => new MarkupsHistory.MarkupMoved(historyView, index, changeData));
        }

        /// <summary>
        /// Convert2Raw runs inside the factory, so the raw snapshot reflects the markup at the
        /// moment the saver calls the factory, not when this helper is called.
        /// </summary>
        public static void SaveCreatedMarkupHistory(IHistorySaver saver, IEditableMarkup markup)
        {
            saver.SaveMarkupHistoryElem(markup,
                (historyView, index) =>
                {
                    var raw = markup.Convert2Raw();
                    return new MarkupsHistory.MarkupCreated(historyView, index, raw);
                });
        }

        /// <summary>
        /// As with creation, the raw copy is taken inside the factory; it must run before the
        /// markup's data is torn down for the deletion to be restorable.
        /// </summary>
        public static void SaveDeletingMarkupHistory(IHistorySaver saver, IEditableMarkup markup)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) =>
            {
                var raw = markup.Convert2Raw();
                return new MarkupsHistory.MarkupDeleted(historyView, index, raw);
            });
        }

        /// <summary>
        /// Records old and new text together with the position data, so a single entry can restore
        /// both.
        /// </summary>
        public static void SaveMarkupTextHistory(IHistorySaver saver, IEditableMarkup markup, MarkupChangePositionData changeData, string textOld, string textNew)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.TextPropChanged(historyView, index, changeData, textOld, textNew));
        }

        public static void SaveMarkupTextSizeHistoryChanged(this IHistorySaver saver, IEditableMarkup markup, MarkupChangePositionData changeData, float textOld, float textNew)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.TextSizePropChanged(historyView, index, changeData, textOld, textNew));
        }
        
        public static void SaveMarkupStrokeSizeHistoryChanged(this IHistorySaver saver, IEditableMarkup markup, MarkupChangePositionData changeData, float strokeOld, float strokeNew)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StrokeThicknessPropChanged(historyView, index, changeData, strokeOld, strokeNew));
        }

        public static void SaveMarkupArrowSizePropChanged(this IHistorySaver saver, IEditableMarkup markup, float oldValue, float newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.ArrowSizePropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupStrokeTypePropChanged(this IHistorySaver saver, IEditableMarkup markup, LineTypeEnum oldValue, LineTypeEnum newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StrokeTypePropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupTextColorPropChanged(this IHistorySaver saver, IEditableMarkup markup, ColorTypeEnum oldValue, ColorTypeEnum newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.TextColorPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupStrokeColorPropChanged(this IHistorySaver saver, IEditableMarkup markup, ColorTypeEnum oldValue, ColorTypeEnum newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StrokeColorPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupFillColorPropChanged(this IHistorySaver saver, IEditableMarkup markup, ColorTypeEnum oldValue, ColorTypeEnum newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.FillColorPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupTextAlignmentPropChanged(this IHistorySaver saver, IEditableMarkup markup, TextAlignmentEnum oldValue, TextAlignmentEnum newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.TextAlignmentPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupOpacityPropChanged(this IHistorySaver saver, IEditableMarkup markup, OpacityTypeEnum oldValue, OpacityTypeEnum newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.OpacityPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupArrowStartPropChanged(this IHistorySaver saver, IEditableMarkup markup, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.ArrowStartPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveMarkupArrowEndPropChanged(this IHistorySaver saver, IEditableMarkup markup, ArrowheadTypeEnum oldValue, ArrowheadTypeEnum newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.ArrowEndPropChanged(historyView, index, oldValue, newValue));
        }

        /// <summary>
        /// Only the previous order value is stored; the new order is not passed to the record.
        /// </summary>
        public static void SaveMarkupOrderChanged(IHistorySaver saver, IEditableMarkup markup, int oldValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.MarkupOrderChanged(historyView, index, oldValue));
        }

        /// <summary>
        /// Stamp and regular-pin helpers take concrete shape types instead of IEditableMarkup, so
        /// only those shapes can produce these records.
        /// </summary>
        public static void SaveStampPinColorPropChanged(IHistorySaver saver, StampEditableShape markup, ColorTypeEnum oldValue,
            ColorTypeEnum newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StampColorPropChanged(historyView, index, oldValue, newValue));
        }

        public static void SaveStampPinSizeHistoryChanged(IHistorySaver saver, StampEditableShape markup, float oldValue, float newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StampSizePropChanged(historyView, index, oldValue, newValue));
        }
        public static void SaveStampVisibilityHistoryChanged(IHistorySaver saver, StampEditableShape markup, bool oldValue, bool newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.StampVisibilityPropChanged(historyView, index, oldValue, newValue));
        }


        public static void SavePinSizeHistoryChanged(IHistorySaver saver, PinEditableShape markup, float oldValue, float newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.RegularPinSizePropChanged(historyView, index, oldValue, newValue));
        }      
        public static void SavePinVisibilityHistoryChanged(IHistorySaver saver, PinEditableShape markup, bool oldValue, bool newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.RegularPinVisibilityPropChanged(historyView, index, oldValue, newValue));
        }


        public static void SaveCalloutBorderVisibilityPropChanged(this IHistorySaver saver, IEditableMarkup markup, bool oldValue, bool newValue)
        {
            saver.SaveMarkupHistoryElem(markup, (historyView, index) => new MarkupsHistory.CalloutBorderVisibilityPropChanged(historyView, index, oldValue, newValue));
        }

        /// <summary>
        /// Builds the pin polygon from the template at data.pos. Stroke thickness is 0.8 *
        /// sqrt(scale) * 2 / sheetWidth; for scale 0.75 on a 1000-wide sheet that is about 0.8 *
        /// 0.866 * 0.002 ≈ 0.00139. A hidden pin is still returned, but with no stroke and None
        /// opacity.
        /// </summary>
        public static PolygonMarkupData CreatePinShape(RegularPinMarkupRaw.MarkupData data)
        {
            var verts = GetPinVerts(data.sheetSize.x, data.pos, data.scale);
            
            float k = 2f;

            return new PolygonMarkupData(verts.ToArray(), null)
            {
                eStrokeType = data.visible ? LineTypeEnum.Type1 : LineTypeEnum.None,
                strokeThickness = 0.8f*Mathf.Sqrt(data.scale) * (k / data.sheetSize.x),
                eStrokeColor = ColorTypeEnum.Blue,
                eOpacity = data.visible ? OpacityTypeEnum.Opacity50 : OpacityTypeEnum.None,
                eFillColor = ColorTypeEnum.Blue,
            };
        }

        /// <summary>
        /// Shared mutable counter; because it is static, all callers see and change the same value.
        /// </summary>
        public static int lastMarkupId = 0;

        /// <summary>
        /// Maps each opacity step to its 0..1 alpha, from None = 0 up to Opacity100 = 1 in tenths.
        /// GetArbitraryShapeVector reads it by indexer.
        /// </summary>
        public static Dictionary<OpacityTypeEnum, float> opacityValues = new Dictionary<OpacityTypeEnum, float>()
        {
            {OpacityTypeEnum.None, 0.0f},
            {OpacityTypeEnum.Opacity10, 0.1f},
            {OpacityTypeEnum.Opacity20, 0.2f},
            {OpacityTypeEnum.Opacity30, 0.3f},
            {OpacityTypeEnum.Opacity40, 0.4f},
            {OpacityTypeEnum.Opacity50, 0.5f},
            {OpacityTypeEnum.Opacity60, 0.6f},
            {OpacityTypeEnum.Opacity70, 0.7f},
            {OpacityTypeEnum.Opacity80, 0.8f},
            {OpacityTypeEnum.Opacity90, 0.9f},
            {OpacityTypeEnum.Opacity100, 1.0f}
        };

        /// <summary>
        /// Copies the template, scales it by scale, divides by sheetWidth, and offsets by pos. For
        /// example vertex (-5, 5) with scale 2, width 1000 and pos (0.3, 0.4) becomes (0.29, 0.41).
        /// The origin vertex always lands exactly on pos, so pos is the pin's anchor.
        /// </summary>
        public static Vector2[] GetPinVerts(float sheetWidth, Vector2 pos, float scale)
        {
            var verts = new Vector2[pinVerts.Length];
            Array.Copy(pinVerts, verts, pinVerts.Length);
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = new Vector2(verts[i].x * scale, verts[i].y * scale);
            }
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = pos + verts[i] / sheetWidth;
            }
            return verts;
        }

        /// <summary>
        /// Regular-pin settings captured for later application to a Marker.
        /// </summary>
        public struct RegularIssueApplyData : IIssuePinUpdateData
        {
            public float scale { get; private set; }
            public int index { get; private set; }
            public bool IsPin2dVisible { get; private set; }

            public RegularIssueApplyData(float scale, int index, bool IsPin2dVisible)
            {
                this.scale = scale;
                this.index = index;
                this.IsPin2dVisible = IsPin2dVisible;
            }

            /// <summary>
            /// Does nothing for non-2D markers. For 2D markers it writes the pin data and also
            /// stores size and visibility in the current settings, so they become the defaults for
            /// later regular pins.
            /// </summary>
            public void ApplyTo(Marker markerData, bool is2d)
            {
                if (is2d)
                {
                    MarkersHelper.SetPinData(markerData, IsPin2dVisible, scale, index);

                    Singleton<SettingsService>.Instance.CurrentSettings.RegularIssuePinSize = scale;
                    Singleton<SettingsService>.Instance.CurrentSettings.IsRegularIssuePin2DVisibleOnCreation = IsPin2dVisible;
                }
            }
        }

        /// <summary>
        /// Stamp settings captured for later application; index defaults to 0 when not given.
        /// </summary>
        public struct StampIssueApplyData : IIssuePinUpdateData
        {
            public float scale { get; private set; }
            public ColorTypeEnum color { get; private set; }
            public string abr { get; private set; }
            public int index { get; private set; }
            public bool IsPin2dVisible { get; private set; }

            public StampIssueApplyData(float scale, ColorTypeEnum color, string abr, bool IsPin2dVisible, int index = 0)
            {
                this.scale = scale;
                this.color = color;
                this.abr = abr;
                this.index = index;
                this.IsPin2dVisible = IsPin2dVisible;
            }


            /// <summary>
            /// The stamp colour (as its enum integer) and abbreviation are written in every case.
            /// Pin data and the stored StampSize setting are written only for 2D markers.
            /// </summary>
            public void ApplyTo(Marker markerData, bool is2d)
            {
                markerData.StampColor = (int)color;
                markerData.StampAbbr = abr;

                if (is2d)
                {
                    MarkersHelper.SetPinData(markerData, IsPin2dVisible, scale, index);

                    Singleton<SettingsService>.Instance.CurrentSettings.StampSize = scale;
                }
            }
        }

        /// <summary>
        /// Pairs stamp pin data with its index in the sheet markup list; the interface's pos
        /// forwards to the wrapped data.
        /// </summary>
        public struct StampIssueFullPinData : IIssuePinDataWithIndex
        {
            public StampPinData part { get; private set; }
            public int index { get; private set; }

            Vector2 IIssuePinDataWithIndex.pos
            {
                get { return part.pos; }
            }

            public StampIssueFullPinData(StampPinData part, int index)
            {
                this.part = part;
                this.index = index;
            }

            /// <summary>
            /// Copies the wrapped scale, colour, abbreviation and visibility into apply data,
            /// together with this record's index.
            /// </summary>
            public IIssuePinUpdateData GetApplyData()
            {
                return new StampIssueApplyData(part.scale, part.color, part.abr, part.visible, index);
            }
        }

        /// <summary>
        /// Stamp pin description before its list index is known; GenerateFullData attaches the
        /// index.
        /// </summary>
        public struct StampPinData : IIssuePinDataWithoutIndex
        {
            public Vector2 pos { get; private set; }
            public float scale { get; private set; }
            public ColorTypeEnum color { get; private set; }
            public string abr { get; private set; }
            public bool visible { get; private set; }

            public StampPinData(Vector2 pos, float scale, ColorTypeEnum color, string abr, bool visible)
            {
                this.pos = pos;
                this.scale = scale;
                this.color = color;
                this.abr = abr;
                this.visible = visible;
            }


            /// <summary>
            /// Explicit implementation, so this is reachable only through
            /// IIssuePinDataWithoutIndex, which is how ExtractDataFor2DIssue calls it with the list
            /// position.
            /// </summary>
            IIssuePinDataWithIndex IIssuePinDataWithoutIndex.GenerateFullData(int index)
            {
                return new StampIssueFullPinData(this, index);
            }
        }


        /// <summary>
        /// Regular-pin counterpart of StampIssueFullPinData, pairing pin data with its sheet-list
        /// index.
        /// </summary>
        public struct RegularIssueFullPinData : IIssuePinDataWithIndex
        {
            public RegularIssuePinData part { get; private set; }
            public int index { get; private set; }

            Vector2 IIssuePinDataWithIndex.pos
            {
                get { return part.pos; }
            }


            public RegularIssueFullPinData(RegularIssuePinData part, int index)
            {
                this.part = part;
                this.index = index;
            }

            /// <summary>
            /// Note the argument order: scale, then index, then visibility, matching the
            /// RegularIssueApplyData constructor.
            /// </summary>
            public IIssuePinUpdateData GetApplyData()
            {
                return new RegularIssueApplyData(part.scale, index, part.visible);
            }
        }


        /// <summary>
        /// Regular pin description before its list index is known.
        /// </summary>
        public struct RegularIssuePinData : IIssuePinDataWithoutIndex
        {
            public Vector2 pos { get; private set; }
            public float scale { get; private set; }
            public bool visible { get; private set; }

            public RegularIssuePinData(Vector2 pos, float scale, bool visible)
            {
                this.pos = pos;
                this.scale = scale;
                this.visible = visible;
            }


            IIssuePinDataWithIndex IIssuePinDataWithoutIndex.GenerateFullData(int index)
            {
                return new RegularIssueFullPinData(this, index);
            }
        }


        /// <summary>
        /// Segment-intersection tests. Each test first intersects the infinite lines, then accepts
        /// the point only if it lies within both segments' coordinate ranges, widened by delta to
        /// tolerate float error.
        /// </summary>
        public class Intersection
        {
            const float delta = 0.0001f;
            public bool haveIntersection { get; private set; }
            public Vector2 intersection { get; private set; }

            /// <summary>
            /// Solves the two-line intersection with the 2x2 determinant d. Example: (0,0)-(2,2)
            /// against (0,2)-(2,0) gives d = -8, pre = 0, post = -4, so x = y = 1. When d is 0
            /// (parallel or collinear lines), the constructor returns early, haveIntersection stays
            /// false and intersection stays zero.
            /// </summary>
            public Intersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
            {
                float d = (a1.x - a2.x) * (b1.y - b2.y) - (a1.y - a2.y) * (b1.x - b2.x);
                if (d == 0)
                {
                    return;
                }
                float pre = (a1.x * a2.y - a1.y * a2.x);
                float post = (b1.x * b2.y - b1.y * b2.x);
                float x = (pre * (b1.x - b2.x) - post * (a1.x - a2.x)) / d;
                float y = (pre * (b1.y - b2.y) - post * (a1.y - a2.y)) / d;
                intersection = new Vector2(x, y);
                haveIntersection = x >= Mathf.Min(a1.x, a2.x) - delta && x <= Mathf.Max(a1.x, a2.x) + delta
                    && x >= Mathf.Min(b1.x, b2.x) - delta && x <= Mathf.Max(b1.x, b2.x) + delta
                    && y >= Mathf.Min(a1.y, a2.y) - delta && y <= Mathf.Max(a1.y, a2.y) + delta
                    && y >= Mathf.Min(b1.y, b2.y) - delta && y <= Mathf.Max(b1.y, b2.y) + delta;
            }

            /// <summary>
            /// Same determinant test as the constructor, but it returns only the flag and allocates
            /// no Intersection object.
            /// </summary>
            public static bool HasIntersection(Edge a, Edge b)
            {
                Vector2 a1 = a.p1;
                Vector2 a2 = a.p2;
                Vector2 b1 = b.p1;
                Vector2 b2 = b.p2;
                float d = (a1.x - a2.x) * (b1.y - b2.y) - (a1.y - a2.y) * (b1.x - b2.x);
                if (d == 0)
                {
                    return false;
                }
                float pre = (a1.x * a2.y - a1.y * a2.x);
                float post = (b1.x * b2.y - b1.y * b2.x);
                float x = (pre * (b1.x - b2.x) - post * (a1.x - a2.x)) / d;
                float y = (pre * (b1.y - b2.y) - post * (a1.y - a2.y)) / d;
                return x >= Mathf.Min(a1.x, a2.x) - delta && x <= Mathf.Max(a1.x, a2.x) + delta
                    && x >= Mathf.Min(b1.x, b2.x) - delta && x <= Mathf.Max(b1.x, b2.x) + delta
                    && y >= Mathf.Min(a1.y, a2.y) - delta && y <= Mathf.Max(a1.y, a2.y) + delta
                    && y >= Mathf.Min(b1.y, b2.y) - delta && y <= Mathf.Max(b1.y, b2.y) + delta;
            }

            /// <summary>
            /// Edge coefficients are used as the line a*x + b*y + c = 0, solved by Cramer's rule. A
            /// cheap bounding-box rejection runs first, and on any false result intersection is
            /// left at zero, except when the final range check fails after it was computed.
            /// </summary>
            public static bool HasIntersection(SheetRulerSnapping.EdgeData e1, SheetRulerSnapping.EdgeData e2, 
                out Vector2 intersection)
            {
                intersection = Vector2.zero;
                if (e1.max.x < e2.min.x ||
                    e1.max.y < e2.min.y ||
                    e2.max.x < e1.min.x ||
                    e2.max.y < e1.min.y) return false;

                float d = e1.a * e2.b - e1.b * e2.a;
                if (d == 0)
                {
                    return false;
                }
                float x = (e1.b * e2.c - e2.b * e1.c) / d;
                float y = (e2.a * e1.c - e1.a * e2.c) / d;
                intersection = new Vector2(x, y);
                return x >= e1.min.x - delta && x <= e1.max.x + delta
                    && x >= e2.min.x - delta && x <= e2.max.x + delta
                    && y >= e1.min.y - delta && y <= e1.max.y + delta
                    && y >= e2.min.y - delta && y <= e2.max.y + delta;
            }

            /// <summary>
            /// The horizontal edge is the line y = e2.y, so x comes from e1's equation. When e1.a
            /// is 0, e1 is itself horizontal and no single crossing exists, so the result is false.
            /// </summary>
            public static bool HasIntersection(SheetRulerSnapping.EdgeData e1, SheetRulerSnapping.HorizontalEdgeData e2, out Vector2 intersection)
            {
                intersection = Vector2.zero;
                if (e1.max.y < e2.y || e2.y < e1.min.y
                                    || e1.max.x < e2.xMin || e2.xMax < e1.min.x)
                {
                    return false;
                }

                if (e1.a == 0)
                {
                    return false;
                }

                float x = -(e1.c + e1.b * e2.y) / e1.a;
                float y = e2.y;
                intersection = new Vector2(x, y);
                return x >= e1.min.x - delta && x <= e1.max.x + delta
                        && x >= e2.xMin - delta && x <= e2.xMax + delta
                        && y >= e1.min.y - delta && y <= e1.max.y + delta;
            }

            /// <summary>
            /// The vertical edge is the line x = e2.x, so y comes from e1's equation. When e1.b is
            /// 0, e1 is itself vertical, so the result is false.
            /// </summary>
            public static bool HasIntersection(SheetRulerSnapping.EdgeData e1, SheetRulerSnapping.VerticalEdgeData e2, out Vector2 intersection)
            {
                intersection = Vector2.zero;
                if (e1.max.x < e2.x || e2.x < e1.min.x || e1.max.y < e2.yMin || e2.yMax < e1.min.y)
                {
                    return false;
                }

                if (e1.b == 0)
                {
                    return false;
                }

                var x = e2.x;
                var y = -(e1.c  + e1.a  * e2.x) / e1.b ;
                intersection = new Vector2(x, y);
                return x >= e1.min.x - delta
                    && x <= e1.max.x + delta
                    && y >= e1.min.y - delta
                    && y <= e1.max.y + delta
                    && y >= e2.yMin - delta
                    && y <= e2.yMax + delta;
            }

            /// <summary>
            /// A horizontal and a vertical edge can only meet at (b.x, a.y). That point is written
            /// out even when the range test returns false.
            /// </summary>
            public static bool HasIntersection(SheetRulerSnapping.HorizontalEdgeData a, SheetRulerSnapping.VerticalEdgeData b, out Vector2 intersection)
            {
                intersection = new Vector2(b.x, a.y);

                return b.x >= a.xMin - delta
                    && b.x <= a.xMax + delta
                    && a.y >= b.yMin - delta
                    && a.y <= b.yMax + delta;
            }

            /// <summary>
            /// Formats a vector as "[x, y]" using the default float-to-string conversion.
            /// </summary>
            static string VectorToStr(Vector2 a)
            {
                return "[" + a.x + ", " + a.y + "]";
            }
            
            /// <summary>
            /// Collects the points where e crosses the edges, in edge order. A point is dropped
            /// only if it approximately equals the last point added, so duplicates that are not
            /// consecutive, such as a shared polygon corner visited twice, can still appear.
            /// </summary>
            public static List<Vector2> GetDifferentIntersections(Edge e, Edge[] edges)
            {
                List<Vector2> res = new List<Vector2>();
                foreach (var edge in edges)
                {
                    Intersection it = new Intersection(e.p1, e.p2, edge.p1, edge.p2);
                    bool hasPrevious = res.Any() && Math2d.ApproximatelySame(res[res.Count-1], it.intersection);
                    if (it.haveIntersection && !hasPrevious)
                    {
                        res.Add(it.intersection);
                    }
                }
                return res;
            }

            /// <summary>
            /// Returns one Intersection per edge, including those with haveIntersection false, so
            /// indexes line up with the edges array.
            /// </summary>
            public static List<Intersection> GetIntersections(Edge e, Edge[] edges)
            {
                List<Intersection> res = new List<Intersection>();
                foreach (var edge in edges)
                {
                    res.Add(new Intersection(e.p1, e.p2, edge.p1, edge.p2));
                }
                return res;
            }
        }

        /// <summary>
        /// 2D vector math on UnityEngine.Vector2. Overloads taking ref arguments avoid copying the
        /// structs.
        /// </summary>
        public static class Math2d
        {
            /// <summary>
            /// Degrees-to-radians factor; it is a public mutable static, not a const.
            /// </summary>
            public static float PIdiv180 = Mathf.PI / 180;
            /// <summary>
            /// +x axis used as the zero direction by GetRotationRad.
            /// </summary>
            static Vector2 right = new Vector2(1,0);

            public static float DotProduct(ref Vector2 v1, ref Vector2 v2)
            {
                return v1.x * v2.x + v1.y * v2.y;
            }

            public static float DotProduct(Vector2 v1, Vector2 v2)
            {
                return v1.x * v2.x + v1.y * v2.y;
            }

            /// <summary>
            /// Rotates 90 degrees counterclockwise: (1, 0) becomes (0, 1).
            /// </summary>
            public static Vector2 MakeLeft(Vector2 v)
            {
                return new Vector2(-v.y, v.x);
            }

            /// <summary>
            /// Cosine of the angle between two vectors. It is clamped to [-1, 1] so that rounding
            /// just past ±1 cannot make a later Acos return NaN.
            /// </summary>
            public static float Cos(ref Vector2 v1, ref Vector2 v2)
            {
                var s = DotProduct(ref v1, ref v2) / (v1.magnitude * v2.magnitude);
                return Mathf.Clamp(s, -1, 1);
            }

            public static float Cos(Vector2 v1, Vector2 v2)
            {
                var s = DotProduct(ref v1, ref v2) / (v1.magnitude * v2.magnitude);
                return Mathf.Clamp(s, -1, 1);
            }

            public static float AngleRad(Vector2 v1, Vector2 v2)
            {
                return AngleRad(ref v1, ref v2);
            }
            
            /// <summary>
            /// Counterclockwise angle from v1 to v2 in [0, 2π). Mathf.Sign returns 1 for a zero
            /// cross product, so equal directions give 0 and opposite ones give π. Example: v1 =
            /// (1, 0), v2 = (0, -1) has cross -1, so the result is 2π - π/2 = 3π/2.
            /// </summary>
            public static float AngleRad(ref Vector2 v1, ref Vector2 v2)
            {
                var crossSign = Mathf.Sign(Cross(ref v1, ref v2));
                var angleRad = Mathf.Acos(Cos(ref v1, ref v2));
                if (crossSign > 0)
                {
                    return angleRad;
                }
                return Mathf.PI * 2 - angleRad;
            }

            /// <summary>
            /// Same magnitude as AngleRad but signed, in [-π, π]: (1, 0) to (0, -1) gives -π/2
            /// instead of 3π/2.
            /// </summary>
            public static float SignedAngleRad(Vector2 v1, Vector2 v2)
            {
                var crossSign = Mathf.Sign(Cross(ref v1, ref v2));
                var angleRad = Mathf.Acos(Cos(ref v1, ref v2));

                return crossSign * angleRad;
            }

            /// <summary>
            /// A degenerate line falls back to point distance. Otherwise the point is projected
            /// onto the line direction (t) and may sit up to threshold past either end. The
            /// perpendicular distance is checked against the infinite line, so the accepted zone
            /// has square ends. Example: line (0,0)-(10,0), threshold 1, point (10.5, 0.5) gives t
            /// = 10.5 ≤ 11 and distance 0.5, so it is near.
            /// </summary>
            public static bool IsPointNearLine(Edge line, Vector2 a, float threshold)
            {
                if (ApproximatelySame(line.p1, line.p2))
                {
                    return (a - line.p1).sqrMagnitude < threshold * threshold;
                }
                var lineDist = (line.p2 - line.p1).magnitude;
                var lineDir = (line.p2 - line.p1)/ lineDist;

                float t = DotProduct(a - line.p1, lineDir);
                if (t < -threshold || t > lineDist + threshold)
                {
                    return false;
                }

                var dist = (a - line.p1) - lineDir * t;

                return dist.sqrMagnitude < threshold * threshold;
            }

            /// <summary>
            /// Axis-aligned bounds as a corner-based Rect. For an empty array the size is
            /// float.MinValue - float.MaxValue, which overflows to negative infinity.
            /// </summary>
            public static Rect CalculateAABB(Vector2[] vertices)
            {
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                for (int i = 0; i < vertices.Length; i++)
                {
                    float x = vertices[i].x;
                    float y = vertices[i].y;
                    if (minX > x)
                    {
                        minX = x;
                    }
                    if (maxX < x)
                    {
                        maxX = x;
                    }
                    if (minY > y)
                    {
                        minY = y;
                    }
                    if (maxY < y)
                    {
                        maxY = y;
                    }
                }
                return new Rect(minX, minY, maxX-minX, maxY-minY);
            }


            /// <summary>
            /// Same bounds, but the Rect's x and y hold the box centre, not its corner: (0,0) and
            /// (4,2) give (2, 1, 4, 2). Rect.center or xMax on the result therefore do not describe
            /// the box.
            /// </summary>
            public static Rect CalculateAABBCentered(Vector2[] vertices)
            {
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                for (int i = 0; i < vertices.Length; i++)
                {
                    float x = vertices[i].x;
                    float y = vertices[i].y;
                    if (minX > x)
                    {
                        minX = x;
                    }
                    if (maxX < x)
                    {
                        maxX = x;
                    }
                    if (minY > y)
                    {
                        minY = y;
                    }
                    if (maxY < y)
                    {
                        maxY = y;
                    }
                }
                return new Rect((minX + maxX) * 0.5f, (minY + maxY)*0.5f, maxX - minX, maxY - minY);
            }

            /// <summary>
            /// The Abs keeps the degree result non-negative; Acos already returns a value in [0,
            /// π].
            /// </summary>
            public static float ClosestAngleBetweenNormalizedDegAbs(Vector2 vn1, Vector2 vn2)
            {
                var rad = Mathf.Abs(ClosestAngleBetweenNormalizedRad(vn1, vn2));
                return rad*Mathf.Rad2Deg;
            }

            /// <summary>
            /// Both inputs must already be unit length. Unlike Cos, this neither divides by the
            /// magnitudes nor clamps the dot product before Acos.
            /// </summary>
            public static float ClosestAngleBetweenNormalizedRad(Vector2 vn1, Vector2 vn2)
            {
                var cos = DotProduct(ref vn1, ref vn2);
                return Mathf.Acos(cos);
            }

            /// <summary>
            /// Returns true with probability equal to chance: 0 or less is never true, and 1 is
            /// true unless Random.Range returns exactly 1.
            /// </summary>
            public static bool Chance(float chance)
            {
                return chance > Random.Range(0f, 1f);
            }

            /// <summary>
            /// Shortest signed turn in degrees, wrapped once into [-180, 180]. From 350 to 10 the
            /// raw delta -340 becomes 20, and from 10 to 350 it becomes -20. Inputs more than 540
            /// apart stay out of range after the single wrap.
            /// </summary>
            public static float DeltaAngleDeg(float fromAngle, float toAngle)
            {
                var delta = toAngle - fromAngle;
                if (delta > 180f)
                {
                    delta -= 360f;
                }
                else if (delta < -180f)
                {
                    delta = 360f + delta;
                }
                return delta;
            }

            /// <summary>
            /// Counterclockwise angle of v from the +x axis, in [0, 2π).
            /// </summary>
            public static float GetRotationRad(ref Vector2 v)
            {
                return AngleRad(ref right, ref v);
            }
            public static float GetRotationRad(Vector2 v)
            {
                return AngleRad(ref right, ref v);
            }
            public static float GetRotationDg(Vector2 v)
            {
                return GetRotationRad(ref v) * Mathf.Rad2Deg;
            }

            /// <summary>
            /// Centroid of the closed polygon through the vertices; the area is computed and
            /// discarded.
            /// </summary>
            public static Vector2 GetMassCenter(Vector2[] vertices)
            {
                float __;
                return GetMassCenter(vertices, out __);
            }

            public static Vector2 GetMassCenter(Vector2[] vertices, out float area)
            {
                return GetMassCenter(GetEdges(vertices), out area);
            }

            public static float Cross(ref Vector2 a, ref Vector2 b)
            {
                return a.x * b.y - a.y * b.x;
            }

            public static float Cross2(Vector2 a, Vector2 b)
            {
                return a.x * b.y - a.y * b.x;
            }

            /// <summary>
            /// Angles are measured counterclockwise from +y. If the angle lies within deltaDeg of a
            /// multiple of snapAngleDeg, dir is projected onto that snapped unit direction, keeping
            /// only its component along it. Example: 43 degrees with step 45 and tolerance 5 snaps
            /// to 45. 358 degrees with step 90 rounds to 360, which rotates back to +y. A zero dir
            /// snaps to up scaled by 0, which is zero.
            /// </summary>
            public static Vector2 GetSnap(Vector2 dir, int snapAngleDeg, float deltaDeg)
            {
                float angle;
                if (dir == Vector2.zero)
                {
                    angle = 0;
                }
                else
                {
                    angle = AngleRad(Vector2.up, dir) * Mathf.Rad2Deg;
                }

                angle %= 360;

                int roundedAngle = Mathf.RoundToInt(angle / snapAngleDeg) * snapAngleDeg;
                if (Mathf.Abs(angle - roundedAngle) < deltaDeg)
                {
                    Vector2 v = RotateVertex(Vector2.up, roundedAngle * Mathf.Deg2Rad);
                    return v * Vector2.Dot(v, dir);
                }
                return dir;
            }
            
            /// <summary>
            /// Shoelace centroid over the closed edge loop. For the square (0,0),(2,0),(2,2),(0,2),
            /// the sum A = 8, Cx = Cy = 24, area = 4, and the centroid is 24 / (3 * 8) = (1, 1).
            /// Winding order cancels out of the centroid. Zero signed area divides by zero and
            /// gives non-finite coordinates.
            /// </summary>
            public static Vector2 GetMassCenter(Edge[] edges, out float area)
            {
                float Cx = 0;
                float Cy = 0;
                float A = 0;
                float a = 0;
                {
                    for (int i = 0; i < edges.Length; i++)
                    {
                        Vector2 pi = edges[i].p1;
                        Vector2 pi1 = edges[i].p2;
                        a = pi.x * pi1.y - pi1.x * pi.y;
                        A += a;
                        Cx += (pi.x + pi1.x) * a;
                        Cy += (pi.y + pi1.y) * a;
                    }
                }

                area = Mathf.Abs(A) / 2f;
                A *= 3;
                Cx /= A;
                Cy /= A;

                return new Vector2(Cx, Cy);
            }

            /// <summary>
            /// Builds a closed ring with one edge per vertex, the last edge running back to vertex
            /// 0. A single vertex yields one zero-length edge, and an empty array throws
            /// IndexOutOfRangeException on the closing edge.
            /// </summary>
            public static Edge[] GetEdges(Vector2[] vertices)
            {
                Edge[] edges = new Edge[vertices.Length];
                for (int i = 0; i < vertices.Length - 1; i++)
                {
                    edges[i] = new Edge(vertices[i], vertices[i + 1]);
                }
                edges[vertices.Length - 1] = new Edge(vertices[vertices.Length - 1], vertices[0]);
                return edges;
            }

            /// <summary>
            /// Both ShiftVertices overloads modify the caller's collection in place.
            /// </summary>
            public static void ShiftVertices(Vector2[] vertices, Vector2 offset)
            {
                for (var i = 0; i < vertices.Length; i++)
                {
                    vertices[i]+=offset;
                }
            }
            
            public static void ShiftVertices(List<Vector2> vertices, Vector2 offset)
            {
                for (var i = 0; i < vertices.Count; i++)
                {
                    vertices[i] += offset;
                }
            }

            /// <summary>
            /// Scales in place; ScaleVertices2 below returns a new array and leaves the input
            /// untouched.
            /// </summary>
            public static void ScaleVertices(Vector2[] vertices, float scale)
            {
                for (var i = 0; i < vertices.Length; i++)
                {
                    vertices[i] *= scale;
                }
            }

            public static Vector2[] ScaleVertices2(Vector2[] vertices, float scale)
            {
                var result = new Vector2[vertices.Length];
                for (var i = 0; i < vertices.Length; i++)
                {
                    result[i] = vertices[i] * scale;
                }
                return result;
            }

            /// <summary>
            /// For each consecutive triple, moves the middle point by offset along the corner
            /// bisector, ab.normalized - bc.normalized. The sign flip makes it point to the left of
            /// the travel direction: (0,0),(1,0),(1,1) moves (1,0) toward (-1, 1). The first and
            /// last inputs serve only as neighbours, and straight-through points are dropped, so
            /// the output has at most Length - 2 points.
            /// </summary>
            public static Vector2[] OffsetVerticesFromCenter(Vector2[] circulatedVertices, float offset)
            {
                List<Vector2> newVertices = new List<Vector2>();
                for (var i = 0; i < circulatedVertices.Length - 2; i++)
                {
                    Vector2 ab = circulatedVertices[i + 1] - circulatedVertices[i];
                    Vector2 bc = circulatedVertices[i + 2] - circulatedVertices[i + 1];

                    float cr = Cross(ref ab, ref bc);
                    Vector2 el = (ab.normalized - bc.normalized) * Mathf.Sign(-cr);
                    if (!Mathf.Approximately(el.sqrMagnitude, 0))
                    {
                        newVertices.Add(circulatedVertices[i + 1] + el.normalized * offset);
                    }
                }
                return newVertices.ToArray();
            }

            /// <summary>
            /// Cosine and sine are computed once for the whole array. The result is a new array,
            /// rotated counterclockwise for positive angles.
            /// </summary>
            public static Vector2[] RotateVerticesRad(Vector2[] vertices, float angle)
            {
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);

                Vector2[] rotated = new Vector2[vertices.Length];
                for (int i = 0; i < rotated.Length; i++)
                {
                    rotated[i] = RotateVertex(vertices[i], cos, sin);
                }

                return rotated;
            }

            /// <summary>
            /// Standard counterclockwise rotation: rotating (0, 1) by π/2 gives (-1, 0), which
            /// matches the angle convention of AngleRad.
            /// </summary>
            public static Vector2 RotateVertex(Vector2 v, float alpha)
            {

                float cosA = Mathf.Cos(alpha);
                float sinA = Mathf.Sin(alpha);
                return new Vector2(
                        v.x * cosA - v.y * sinA,
                        v.x * sinA + v.y * cosA
                );
            }


            public static Vector2 RotateVertex(Vector2 v, float cosA, float sinA)
            {
                return new Vector2(
                    v.x * cosA - v.y * sinA,
                    v.x * sinA + v.y * cosA
                );
            }

            /// <summary>
            /// Each component is compared with Mathf.Approximately, which uses a relative tolerance
            /// rather than a fixed distance.
            /// </summary>
            public static bool ApproximatelySame(Vector2 a, Vector2 b)
            {
                return Mathf.Approximately(a.x, b.x) &&
                       Mathf.Approximately(a.y, b.y);
            }

            public static bool ApproximatelySame(Vector3 a, Vector3 b)
            {
                return Mathf.Approximately(a.x, b.x) &&
                       Mathf.Approximately(a.y, b.y) &&
                       Mathf.Approximately(a.z, b.z);
            }

            /// <summary>
            /// Fixed absolute tolerance per component, with a strict less-than, so a difference
            /// exactly equal to delta counts as different.
            /// </summary>
            public static bool ApproximatelySame(Vector3 a, Vector3 b, float delta)
            {
                return Mathf.Abs(a.x - b.x) < delta &&
                     Mathf.Abs(a.y - b.y) < delta &&
                     Mathf.Abs(a.z - b.z) < delta;
            }

            /// <summary>
            /// Rotates both endpoints about the origin, not about the edge's own midpoint.
            /// </summary>
            public static Edge RotateEdge(Edge e, float cosA, float sinA)
            {
                return new Edge(Math2d.RotateVertex(e.p1, cosA, sinA), Math2d.RotateVertex(e.p2, cosA, sinA));
            }
        }

        /// <summary>
        /// Pin data that knows its position in the sheet markup list and can produce the apply data
        /// for a Marker.
        /// </summary>
        public interface IIssuePinDataWithIndex
        {
            Vector2 pos { get; }
            int index { get; }
            IIssuePinUpdateData GetApplyData();

        }

        /// <summary>
        /// Pin data before its list index is known; GenerateFullData attaches the index.
        /// </summary>
        public interface IIssuePinDataWithoutIndex
        {
            IIssuePinDataWithIndex GenerateFullData(int index);
        }

        /// <summary>
        /// Settings that can be written onto a Marker; is2d tells ApplyTo whether pin placement
        /// data applies.
        /// </summary>
        public interface IIssuePinUpdateData
        {
            bool IsPin2dVisible { get; }
            void ApplyTo(Marker markerData, bool is2d);
        }
    }
}
