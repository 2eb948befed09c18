/*
 * Holds a list of markups that is ordered by draw order, with the last entry drawn in front. It
 * keeps them in sync with a MarkupsViewDecorator, which renders them onto a texture. Init must run
 * before Start, because every view call goes through mupView. Refresh clears the list, stores the
 * sheet view, sets the image rect and runs a populate callback. Update then pushes only the
 * markups that changed each frame and renders only when the view reports new content. Screen
 * points are mapped to markup-local coordinates through mouseOffset and the rect width, and
 * markups are hit-tested in those coordinates.
 */
using GalnotroNs;
namespace markup
{
    using aux;
    using System.Collections.Generic;
    using UnityEngine;

    public interface IMarkupTextureHolder
    {
        IVectorTexureView DrawWithVectorDocument { get; }

        void SetTexture(Texture2D texture);
    }

    public abstract partial class InnerMarkupsDrawer<MP> : MonoBehaviour, IMarkupTextureHolder, IGetFrontMarkup<MP>, IHoverable where MP : class, IDrawbleMarkup
    {
        [System.NonSerialized]
        protected MarkupsViewDecorator mupView;
        [System.NonSerialized]
        protected List<MP> markups = new List<MP>();
        /// <summary>
        /// The image rect in screen space. Its width is the scale for local coordinates, and its
        /// size is given to every markup as the image size.
        /// </summary>
        [System.NonSerialized]
        public Rect currentImageRect = new Rect(0, 0, 1, 1);//screen space
        [System.NonSerialized]
        protected Vector2 mouseOffset = new Vector2(0, 0);
        /// <summary>
        /// Set when order changes so that the next UpdateMarkups resends layer indices.
        /// </summary>
        [System.NonSerialized]
        private bool updateLayers;
        IVectorTexureView sheetDrawer;

        protected abstract void SetTexture(Texture2D texture);

        IVectorTexureView IMarkupTextureHolder.DrawWithVectorDocument
        {
            get
            {
                return sheetDrawer;
            }
        }

        [System.NonSerialized]
        bool _visible;
        public virtual bool Visible
        {
            get { return _visible; }
            // Only the change from hidden to visible does anything. It links the view to this
            // holder and forces a full refresh and render, because changes made while hidden were
            // not rendered.
            set
            {
                bool wasVisible = _visible;
                _visible = value;
                //became visible
                if (!wasVisible && _visible)
                {
                    this.mupView.Link(this);
                    UpdateMarkupsAndTryRender(forceRefreshAllMarkups: true, renderOnContentChangeOnly: false);

                }
            }
        }

        /// <summary>
        /// True once Init has fetched a view.
        /// </summary>
        public bool Initialized { get { return this.mupView != null; } }

        protected virtual void Awake()
        {
        }

        public void Init(MarkupsViewDecorator.TextureType textureType)
        {
            if (textureType == MarkupsViewDecorator.TextureType.None)
            {
                Debug.LogError("Invalid TextureType!");
            }
            // Init still fetches a view for TextureType.None after logging the error.
            this.mupView = MarkupsViewDecorator.Get(textureType);
        }

        protected virtual void Start()
        {
            if (!this.Initialized)
            {
                Debug.LogError("InnerMarkupsDrawer: Forgot to call Init! " + this.gameObject.name);
            }
        }

        protected virtual void Update()
        {
            this.UpdateMarkupsAndTryRender(forceRefreshAllMarkups: false, renderOnContentChangeOnly: true);
        }

        public virtual void Refresh(System.Action populate, IVectorTexureView sheetDrawer, Rect? rect)
        {
            this.Clear();
            this.sheetDrawer = sheetDrawer;
            bool shouldAddShapes = true;

            if (rect.HasValue)
            {
                ChangeRect(rect.Value, !shouldAddShapes);
            }

            if (populate != null)
            {
                populate();
            }

            if (shouldAddShapes)
            {
                this.UpdateMarkupsAndTryRender(forceRefreshAllMarkups: false);
            }
        }

        void UpdateMarkupsAndTryRender(bool forceRefreshAllMarkups, bool renderOnContentChangeOnly = false)
        {
            this.UpdateMarkups(forceRefreshAllMarkups);
            // Markups are updated even while hidden. Only rendering is skipped.
            if (this.Visible)
            {
                this.mupView.Render(this, this.currentImageRect, renderOnContentChangeOnly);
            }
        }

        public virtual void Clear()
        {
            this.DeleteAllMarkups();
        }

        public int GetMarkupsCount()
        {
            return this.markups.Count;
        }
        public void RemoveMarkup(MP markup)
        {
            int indx = this.markups.IndexOf(markup);
            if (indx >= 0)
            {
                this.RemoveMarkupAt(indx);
            }
        }

        #region Frame and Mouse Space Manipulations

        public void SetImageRect(Rect rect)
        {
            this.ChangeRect(rect, true);
        }

        public float rectWidth { get { return this.currentImageRect.width; } }

        /// <summary>
        /// Both axes are divided by the width, which keeps the aspect ratio. x runs 0..1 across the
        /// image and y runs 0..height/width. For example, with offset x 100 and width 400, a mouse
        /// x of 300 maps to 0.5.
        /// </summary>
        public Vector2 TransformPointToLocal(Vector2 mouse)
        {
            //mouse top-left =>  transform markup local position(in range 0..1)
            mouse -= this.mouseOffset;
            mouse /= this.rectWidth;//uniform
            return mouse;
        }

        public Vector2 TransformLocalPointToScreen(Vector2 pos)
        {
            //X marupdata to screen  position
            pos *= this.rectWidth;//uniform
            pos += this.mouseOffset;
            return pos;
        }

        /// <summary>
        /// Deltas are only scaled. The offset is left out because it cancels in a difference.
        /// </summary>
        public Vector2 TransformLocalDeltaToScreen(Vector2 pos)
        {
            //X marupdata to screen  position
            pos *= this.rectWidth;//uniform
            return pos;
        }

        /// <summary>
        /// Unlike TransformPointToLocal, each axis is divided by its own size, so both land in 0..1
        /// across the image.
        /// </summary>
        public Vector2 TransformPointToSheetUV(Vector2 mouse)
        {
            //mouse top-left =>  transform markup local position(in range 0..1)
            mouse -= this.mouseOffset;
            mouse = new Vector2(mouse.x / this.currentImageRect.width, mouse.y / this.currentImageRect.height);
            return mouse;
        }
        #endregion
        public MP IsMouseOverMarkup(Vector2 mouse)
        {
            Vector2 mouseTransformed = this.TransformPointToLocal(mouse);
            return this.GetMarkupOverTransformedMouse(mouseTransformed);
        }

        public MP GetMarkupOverTransformedMouse(Vector2 mouseTransformed)
        {
            return this.GetFrontMarkupByCondition(m => m.IsClicked(mouseTransformed));
        }

        public virtual MP GetFrontMarkupByCondition(System.Predicate<MP> condition)
        {
            // FindLast returns the frontmost markup that matches.
            return this.markups.FindLast(condition);
        }


        public bool IsMouseTrasformedOverMarkup(Vector2 mouseTransformed)
        {
            return this.GetMarkupOverTransformedMouse(mouseTransformed) != null;
        }

        public int GetMarkupIndex(MP shape)
        {
            if (shape == null)
            {
                return -1;
            }
            return this.markups.FindIndex(s => s == shape);
        }

        public MP GetShape(int indx)
        {
            if (indx < 0 || indx >= this.markups.Count)
            {
                return null;
            }

            return this.markups[indx];
        }

        public virtual void AddMarkup(MP markup, int index = -1)
        {
            // Adding the same instance twice is refused with an error log.
            if (this.markups.Contains(markup))
            {
                Debug.LogError("why add same markup, not supported");
                return;
            }
            // Image size is set and the markup marked dirty before it joins the list, so the next
            // update sends it with correct scaling.
            markup.renderShapeChanged = true;
            markup.ChangeImageSize(this.currentImageRect.size);
            if (index >= 0)
            {
                // An index past the end is logged and the markup appended. Like the plain append,
                // this does not request a layer update.
                if (index > this.markups.Count)
                {
                    Debug.LogError("Add markup: count -" + this.markups.Count + " index -" + index);
                    this.markups.Add(markup);
                }
                else
                {
                    this.markups.Insert(index, markup);
                    // Inserting in the middle shifts the layers of later markups, so layers are
                    // refreshed.
                    this.UpdateMarkupDrawLayer(markup);
                }
            }
            else
            {
                this.markups.Add(markup);
            }
        }

        public bool ChangeOrder(eDrawOrederOperation operation, MP selected, out int oldIndex)
        {
            oldIndex = -1;
            if (selected == null)
            {
                return false;
            }
            // oldIndex is filled whenever the markup is found, even if the move turns out to be a
            // no-op.
            int selIndx = this.markups.FindIndex(m => m == selected);
            if(selIndx >= 0)
            {
                oldIndex = selIndx;
                var indexTo = selIndx;
                switch (operation)
                {
                    case eDrawOrederOperation.BRING_FORWARD:
                        // Clamped to the list. For example, with 5 markups, bringing index 4
                        // forward targets 4 again, and ChangeMarkupDrawOrder returns false.
                        indexTo = Mathf.Min(selIndx + 1, markups.Count - 1);
                        break;
                    case eDrawOrederOperation.SEND_BACKWARD:
                        indexTo = Mathf.Max(selIndx - 1, 0);
                        break;
                    case eDrawOrederOperation.BRING_TO_FRONT:
                        indexTo = markups.Count - 1;
                        break;
                    case eDrawOrederOperation.SEND_TO_BACK:
                        indexTo = 0;
                        break;
                }
                return this.ChangeMarkupDrawOrder(oldIndex, indexTo);
            }
            return false;
        }

        public bool ChangeMarkupDrawOrder(int indexFrom, int IndexTo)
        {
            // Both indices must lie in range and differ. Because the item is removed before it is
            // reinserted, it ends up exactly at IndexTo.
            if (0 <= indexFrom && indexFrom < markups.Count &&
                0 <= IndexTo && IndexTo < markups.Count &&
                indexFrom != IndexTo)
            {
                var item = markups[indexFrom];
                markups.RemoveAt(indexFrom);
                markups.Insert(IndexTo, item);
                UpdateMarkupDrawLayer(item);
                return true;
            }
            return false;
        }

        void UpdateMarkupDrawLayer(MP shape)
        {
            if (markups.Contains(shape))
            {
                shape.renderShapeChanged = true;
                this.updateLayers = true;
            }
        }

        /// <summary>
        /// A markup whose text changed gets the text measured by the view and fits itself to it.
        /// </summary>
        void UpdateMarkupTextExtents(MP shape)
        {
            // A null part means there is no text that needs measuring.
            var part = shape.TextExtentsPart_ToUpdate();
            if (part != null)
            {
                mupView.GetTextExtents(part, shape.RefreshWithTextExtents);
            }
        }

        void UpdateMarkups(bool forceRefreshAllMarkups)
        {
            // The non-short-circuit & means UpdateIn runs even if this flag were ever false.
            bool shouldUpdateRenderTex = true;
            int renderIndex = 0;
            bool allLayersChanged = true;

            for (int i = 0; i < markups.Count; i++)
            {
                var m = markups[i];
                // A markup is sent when forced, or when it wants render updates and has changed
                // since its last successful send.
                if (forceRefreshAllMarkups || (m.UpdateRenderShape && m.renderShapeChanged))
                {
                    m.OnBeforeRender();
                    if (shouldUpdateRenderTex & m.UpdateIn(this, this.mupView))
                    {
                        // The dirty flag is only cleared when the view accepted the update, so a
                        // failed update is retried next frame.
                        m.renderShapeChanged = false;
                    }

                    this.UpdateMarkupTextExtents(m);
                }

                if (this.updateLayers)
                {
                    // renderIndex is the first layer of this markup: the sum of partsCount of all
                    // markups before it. For parts 1, 3 and 2 that gives layers 0, 1 and 4.
                    allLayersChanged &= m.ChangeMarkupLayerIn(this, this.mupView, renderIndex);
                }

                renderIndex += m.partsCount;
            }

            // updateLayers stays set if any markup failed to take its layer, so every layer is
            // resent next frame.
            if (allLayersChanged)
            {
                this.updateLayers = false;
            }
        }

        /// <summary>
        /// Returns whether any markup asked for a rect refresh and clears every flag. The loop does
        /// not stop at the first hit, so no flag is left set.
        /// </summary>
        public static bool ConsumeMarkupsRefreshRect<M>(List<M> markupsList) where M : IEditableMarkup
        {
            var result = false;
            for (int i = 0; i < markupsList.Count; i++)
            {
                result |= markupsList[i].refreshRect;
                markupsList[i].refreshRect = false;
            }
            return result;
        }

        /// <summary>
        /// Only redraws selections that changed and are meant to be shown.
        /// </summary>
        public static void DrawSelection<M>(List<M> markupsList) where M : ISelectableMarkup
        {
            for (int i = 0; i < markupsList.Count; i++)
            {
                var m = markupsList[i];
                if (m.selectionChanged && m.ShowSelection)
                {
                    m.DrawSelection();
                }
            }
        }

        private void ChangeRect(Rect rect, bool rerender)
        {
            // Rects with zero or negative size are ignored.
            if (rect.width <= 0 || rect.height <= 0)
            {
                return;
            }
            bool posChange = false;
            bool sizeChange = false;
            Vector2 rectPos = rect.position;

            // Approximate comparisons stop float noise from triggering a resize and redraw.
            posChange = !MarkupHelper.Math2d.ApproximatelySame(this.currentImageRect.position, rectPos);
            sizeChange = !MarkupHelper.Math2d.ApproximatelySame(this.currentImageRect.size, rect.size);


            if (posChange || sizeChange)
            {
                this.currentImageRect = rect;
                this.SetMarkupsImageSize(rect.size);
                // The x offset is the rect's x. The y offset mirrors the rect's far edge (y plus
                // height) against ui3ScreenHeight. For example, screen height 1000, y 100 and
                // height 300 give 600.
                this.mouseOffset = new Vector2(this.currentImageRect.position.x, UnityHelpers.ui3ScreenHeight - this.currentImageRect.position.y - this.currentImageRect.height);
                this.HangleRectChanged(posChange, sizeChange);
                if (rerender)
                {
                    this.UpdateMarkupsAndTryRender(forceRefreshAllMarkups: false);
                }
            }

        }

        private void SetMarkupsImageSize(Vector2 size)
        {
            for (int i = 0; i < this.markups.Count; i++)
            {
                this.markups[i].ChangeImageSize(size);
            }
        }

        protected virtual void HangleRectChanged(bool changedPosition, bool changedSize)
        {
        }

        /// <summary>
        /// Goes backwards so the indices still to be visited stay valid as items are removed.
        /// </summary>
        private void DeleteAllMarkups()
        {
            for (int i = this.markups.Count - 1; i >= 0; i--)
            {
                this.RemoveMarkupAt(i);
            }
        }

        protected virtual void RemoveMarkupAt(int index)
        {
            var m = this.markups[index];
            // The markup leaves the list first, and then its view parts are cleared and removed
            // from the view.
            this.markups.RemoveAt(index);
            m.ClearView();
            m.RemoveMarkupPartsIn(this, this.mupView);
        }

        void IMarkupTextureHolder.SetTexture(Texture2D texture)
        {
            SetTexture(texture);
        }
    }

}
