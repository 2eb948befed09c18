/*
 * Groups the markup shapes that together draw one measurement and forwards flags and view
 * operations to them. Line parts are kept at the front of the list and text parts at the back.
 * AddShape and RemoveShape keep a running sum of each part's own partsCount, so partsCount reports
 * the total without walking the list. The flag getters report true if any part has the flag set,
 * while the setters push one value to the parts. Layer changes give each part its own consecutive
 * layer by list position, so lines get lower layer numbers than texts.
 */
using aux;
using System.Collections.Generic;
using UnityEngine;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;
using GalnotroNs;

namespace Measurements2D
{
    public class MeasurementCompositeShape
    {
        public enum ePartType
        {
            Text,
            Line
        }

        public struct PartWraper
        {
            public ePartType Type;
            public markup.SingleShapeData Shape;

            public PartWraper(markup.SingleShapeData shape, ePartType type)
            {
                this.Shape = shape;
                this.Type = type;
            }
        }

        /// <summary>
        /// The order matters: the index sets each part's layer offset in ChangeMarkupLayerIn, and
        /// imgSize reads index 0.
        /// </summary>
        protected List<PartWraper> parts;
        public MeasurementCompositeShape()
        {
            parts = new List<PartWraper>();
            _partsCount = 0;
        }

        /// <summary>
        /// Sum of the partsCount of every added shape, as read when each shape was added.
        /// </summary>
        private int _partsCount;
        public int partsCount
        {
            get { return _partsCount; }
        }

        /// <summary>
        /// Lines go to index 0, so adding line A, then line B, then text T gives the order B, A, T.
        /// </summary>
        public void AddShape(markup.SingleShapeData shape, ePartType type)
        {
            PartWraper pw = new PartWraper(shape, type);
            if (type == ePartType.Text)
            {
                parts.Add(pw);
            }
            else if (type == ePartType.Line)
            {
                parts.Insert(0, pw);
            }
            _partsCount += shape.partsCount;
        }

        /// <summary>
        /// Only the first entry whose Shape is this same reference is removed. The break right
        /// after Remove is required, because the foreach enumerator would throw on its next step
        /// over a modified list. If no entry matches, the list and the count stay as they were.
        /// </summary>
        public void RemoveShape(markup.SingleShapeData shape)
        {
            foreach (var part in parts)
            {
                if (part.Shape == shape)
                {
                    parts.Remove(part);
                    _partsCount -= shape.partsCount;
                    break;
                }
            }
        }

        #region Shape Properties
        /// <summary>
        /// The getter checks every part, but the setter only reaches Line parts, so text parts keep
        /// their own flag.
        /// </summary>
        public bool UpdateRenderShape
        {
            get
            {
                return parts.Exists(p => p.Shape.UpdateRenderShape);
            }
            set
            {
                parts.ForEach(p => { if (p.Type == ePartType.Line) p.Shape.UpdateRenderShape = value; });
            }
        }

        public bool renderShapeChanged
        {
            get
            {
                return parts.Exists(p => p.Shape.renderShapeChanged);
            }
            set
            {
                parts.ForEach(p => p.Shape.renderShapeChanged = value);
            }
        }

        public bool selectionChanged
        {
            get
            {
                return parts.Exists(p => p.Shape.selectionChanged);
            }
            set
            {
                parts.ForEach(p => p.Shape.selectionChanged = value);
            }
        }

        /// <summary>
        /// Taken from the first part, which is a line once one has been added; an empty list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Vector2 imgSize
        {
            get { return parts[0].Shape.imgSize; }
        }
        #endregion

        #region UI Operations
        /// <summary>
        /// With layer 5 and parts [line, text, text], the parts get layers 5, 6 and 7. Because
        /// &amp;= does not short-circuit, every part is still moved after a failure, and the result
        /// is true only if all calls succeeded.
        /// </summary>
        public bool ChangeMarkupLayerIn(markup.IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            bool result = true;
            for (int i = 0; i < parts.Count; i++)
            {
                result &= mupView.ChangeMarkupLayer(holder, parts[i].Shape, layer + i);
            }
            return result;
        }

        /// <summary>
        /// Only parts whose UpdateRenderShape flag is set are pushed to the view; the result is
        /// true only if every pushed update succeeded.
        /// </summary>
        public bool UpdateIn(markup.IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            bool result = true;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].Shape.UpdateRenderShape)
                {
                    result &= mupView.UpdateMarkup(holder, parts[i].Shape);
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same UpdateRenderShape filter as UpdateIn and concatenates the data in list
        /// order, lines first.
        /// </summary>
        public List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            List<VectorDocumentProcessor.MarkupData> result = new List<VectorDocumentProcessor.MarkupData>();
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].Shape.UpdateRenderShape)
                {
                    result.AddRange(parts[i].Shape.GetRenderData());
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the parts from the view in reverse order but leaves the parts list and
        /// _partsCount unchanged.
        /// </summary>
        public void RemoveMarkupPartsIn(markup.IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                mupView.RemoveMarkup(holder, parts[i].Shape);
            }
        }

        public void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            parts.ForEach(p => p.Shape.RefreshWithTextExtents(tWidth, tHeight));
        }

        public void OnBeforeRender()
        {
            parts.ForEach(p => p.Shape.OnBeforeRender());
        }

        public void ChangeImageSize(Vector2 size)
        {
            parts.ForEach(p => p.Shape.ChangeImageSize(size));
        }

        public void ClearView()
        {
            parts.ForEach(p => p.Shape.ClearView());
        }
        #endregion
    }
}
