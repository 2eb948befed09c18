/*
 * Shows a texture in a GUI image and hosts a markup manager over it. Refresh loads the texture,
 * sizes the image to its pixels, restores a saved placement or fits the view, and then resets the
 * markups. Tick and RefreshMarkupsRect push the current image rect to the markups so they follow
 * pans and zooms. Zoom buttons, gestures and final fitting go to the gesture handler.
 */
using iGUI;
using issue;
using System.Collections.Generic;
using UnityEngine;

namespace markup.create
{
    public class ImageLayer : IMarkupLayer, IRectProvider, IZoomButtonsHandler
    {
        private readonly ImageGestureHandler imgGestures;
        private readonly iGUIImage guiImg;

        private readonly MarkupManager markups;

        public TextureInfo textureInfo;

        /// <summary>
        /// Fields are assigned before Refresh because Refresh uses all three.
        /// </summary>
        public ImageLayer(iGUIImage guiImg, ImageGestureHandler gestureHandler, MarkupManager markups, TextureInfo textureInfo, ImageGestureHandler.ImgProps props)
        {
            this.guiImg = guiImg;
            this.imgGestures = gestureHandler;
            this.markups = markups;
            Refresh(textureInfo, props);
        }

        public void RefreshRender()
        {
        }

        public void Refresh(TextureInfo textureInfo, ImageGestureHandler.ImgProps props)
        {
            this.textureInfo = textureInfo;
            var texture = textureInfo.texture;
            this.guiImg.image = texture;
            this.guiImg.setWidth(texture.width);
            this.guiImg.setHeight(texture.height);
            // Without saved placement properties the image is fitted to the view.
            if (props != null)
            {
                this.imgGestures.ApplyPosition(props);
            }
            else
            {
                this.imgGestures.Fit();
            }
            // Markups are reset to an empty list using the rect taken after placement; real
            // markups come later through SetMarkups.
            this.markups.Refresh(new List<IRawData>(), null, GetRect(), PointsWidth);
        }

        private float PointsWidth
        {
            get
            {
                // 0.75 times the texture's pixel width, e.g. 1000 px gives 750; passed to the
                // markup manager as its points width.
                return this.guiImg.image.width * 0.75f;
            }
        }

        private Rect GetRect()
        {
            return this.imgGestures.GetRect();
        }
        
        #region IZoomButtonsHandler
        void IZoomButtonsHandler.Fit()
        {
            this.imgGestures.Fit();
        }

        void IZoomButtonsHandler.ZoomIn()
        {
            this.imgGestures.ZoomIn();
        }

        void IZoomButtonsHandler.ZoomOut()
        {
            this.imgGestures.ZoomOut();
        }
        #endregion IZoomButtonsHandler

        Rect IRectProvider.GetRect()
        {
            return GetRect();
        }

        IGestureHandler IMarkupLayer.handler
        {
            get
            {
                return this.imgGestures;
            }
        }

        MarkupManager IMarkupLayer.markups
        {
            get
            {
                return this.markups;
            }
        }

        MarkupLayerType IMarkupLayer.layerType
        {
            get
            {
                return MarkupLayerType.IMAGE;
            }
        }

        void IMarkupLayer.Tick()
        {
            this.markups.SetImageRect(GetRect());
        }

        void IMarkupLayer.SetMarkups(List<IRawData> rawMarkups)
        {
            this.markups.Refresh(rawMarkups, null, GetRect(), PointsWidth);
        }

        IUIData IMarkupLayer.GetAuxData()
        {
            return this.markups.GetAuxData();
        }

        void IMarkupLayer.ClearMarkups()
        {
            this.markups.Clear();
        }

        Vector2? IMarkupLayer.FitMarkupsOnFinish()
        {
            bool isMarkedCrops;
            Rect uvRect = this.markups.GetUVRectOfCropAndMarkups(out isMarkedCrops);
            // Flips the rect's y origin, e.g. y 0.1 with height 0.3 becomes 0.6. A rect with
            // marked crops uses FitToUVRect; any other uses FitToUVRect2.
            uvRect.y = 1.0f - uvRect.y - uvRect.height;
            if (isMarkedCrops)
            {
                return this.imgGestures.FitToUVRect(uvRect);
            }
            else
            {
                return this.imgGestures.FitToUVRect2(uvRect);
            }
        }

        void IMarkupLayer.RefreshMarkupsRect()
        {
            this.markups.SetImageRect(GetRect());
        }
    }
}
