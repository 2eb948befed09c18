/*
 * Shows a Texture2D in a UI Image and passes zoom, fit and margin calls on to an
 * ImageGestureHandler5. SetCurrentTexture sets the image's override sprite through TextureCache
 * and returns whether a texture is now shown.
 */
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace embedded_viewer
{
    public class ImagePresenter : BaseImagePresenter, IZoomButtonsHandler
    {        
        private Image img;
        private Texture2D currentTexture;
        private ImageGestureHandler5 gestureHandler;

        public ImagePresenter(Image img, ImageGestureHandler5 gestureHandler, BaseImagePresenterUI ui) : base(ui)
        {
            this.img = img;
            this.gestureHandler = gestureHandler;
        }

        public ImageGestureHandler5 GetGestureHandler()
        {
            return gestureHandler;
        }

        protected override bool SetCurrentTexture(Texture2D texture)
        {
            currentTexture = texture;
            TextureCache.RefreshOverrideSprite(img, currentTexture);
            // The rect is sized to the texture in pixels before Fit scales it. For example, a
            // 2048x1024 texture gives a 2048 by 1024 rect.
            if(currentTexture != null)
            {
                img.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, currentTexture.width);
                img.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, currentTexture.height);
                gestureHandler.Fit();
            }
            
            // With a null texture no resize or Fit happens, so the rect keeps its previous size,
            // and the method returns false.
            return currentTexture != null;
        }

        public void SetMargins(RectOffset margins)
        {
            gestureHandler.SetMargins(margins);
        }

        public void ZoomIn()
        {
            gestureHandler.ZoomIn();
        }

        public void ZoomOut()
        {
            gestureHandler.ZoomOut();
        }

        public void Fit()
        {
            gestureHandler.Fit();
        }
    }
}
