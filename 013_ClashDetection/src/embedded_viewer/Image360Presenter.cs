/*
 * Presents an image as a 360 view. A processed source texture is drawn into a render texture sized
 * to the image container, and a RawImage displays the result. SetCurrentTexture, the base
 * presenter's hook, swaps the source and subscribes to resolution changes so the render texture is
 * rebuilt at the new container size. Gestures are enabled only while a source exists. Zoom calls
 * and the gesture handler are passed through to the gesture component. A texture is destroyed only
 * when UnUse returns false for it.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.UI;
using view360;

namespace embedded_viewer
{
    public class Image360Presenter : BaseImagePresenter
    {
        RawImage rawImage;
        RectTransform imageContainerRect;

        Texture sourceTexture;
        RenderTexture current360RenderTexture;

        View360GestureHandler gestures;
        public View360GyroControl gyroControl;

        public Image360Presenter(RawImage rawImage, RectTransform imageContainerRect, View360GestureHandler gestures, View360GyroControl img360GyroControl, BaseImagePresenterUI ui) : base(ui)
        {
            this.rawImage = rawImage;
            this.imageContainerRect = imageContainerRect;
            this.gestures = gestures;
            gyroControl = img360GyroControl;
        }

        public IGestureHandler GetGestureHandler()
        {
            return gestures;
        }

        public void ZoomIn()
        {
            gestures.ZoomIn();
        }

        public void ZoomOut()
        {
            gestures.ZoomOut();
        }

        protected override bool SetCurrentTexture(Texture2D texture)
        {
            if (texture != null) {
                // Processing is called with 4096 and 4096. When it returns a different object and
                // UnUse reports false for the original, the original is destroyed, because only
                // the processed texture is kept.
                var processTexture = View360TextureProcessor.Instance.ProcessTexture(texture, 4096, 4096);
                if (processTexture != texture && !texture.UnUse())
                {
                    aux.TextureHelper.DestroyTexture(texture);
                }
                SetSourceTexture(processTexture);
                // Unsubscribing first keeps one resolution handler registered even when a new
                // texture replaces an existing one.
                Events.Unsubscribe<ResolutionChange>(OnResolutionChanged);
                Events.Subscribe<ResolutionChange>(OnResolutionChanged);
            }
            else
            {
                // Clearing the source also resets the 360 camera and removes the resolution
                // handler. This branch makes the method return false.
                SetSourceTexture(null);
                View360Controller.Instance.ResetCamera();
                Events.Unsubscribe<ResolutionChange>(OnResolutionChanged);
            }

            gestures.enabled = sourceTexture != null;
            return sourceTexture != null;
        }

        void SetSourceTexture(Texture texture)
        {
            // The previous source is released before the new reference is stored. A release also
            // clears the field, so it never points at a freed texture.
            ReleaseSourceTexture();

            sourceTexture = texture;
            RefreshRenderTexture(sourceTexture);
        }

        void OnResolutionChanged(ResolutionChange e) { RefreshRenderTexture(sourceTexture); }
        void RefreshRenderTexture(Texture source)
        {
            if (source != null)
            {
                // Container size is truncated to whole pixels, so 800.7 by 600.2 yields an 800 by
                // 600 target. A new render texture is taken only when the size differs, so
                // resolution events at an unchanged size reuse the existing one.
                int width = (int)imageContainerRect.rect.width;
                int height = (int)imageContainerRect.rect.height;
                if (current360RenderTexture == null || current360RenderTexture.width != width || current360RenderTexture.height != height)
                {
                    if (current360RenderTexture != null)
                    {
                        aux.TextureHelper.ReleaseRenderTexture(current360RenderTexture);
                    }
                    current360RenderTexture = aux.TextureHelper.GetRenderTexture("view360Mode", false, width, height, 24);
                }

                // Drawing restarts on every refresh, so the controller always targets the current
                // render texture.
                View360Controller.Instance.StartDrawing(source, current360RenderTexture);
                if (current360RenderTexture != null)
                {
                    // The RawImage is sized to the render texture's pixel dimensions, which match
                    // the truncated container size.
                    rawImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, current360RenderTexture.width);
                    rawImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, current360RenderTexture.height);
                }
                rawImage.texture = current360RenderTexture;

            }
            else
            {
                // With no source, drawing stops and the render texture is released only if one
                // exists. The field is then cleared, so the next refresh allocates a new one.
                if (current360RenderTexture != null)
                {
                    View360Controller.Instance.StopDrawing();
                    aux.TextureHelper.ReleaseRenderTexture(current360RenderTexture);
                    current360RenderTexture = null;
                }
            }
        }

        void ReleaseSourceTexture()
        {
            // A source for which UnUse returns true is left alive. Otherwise it is freed by the
            // routine that matches its kind. The field is cleared in every case.
            if (sourceTexture != null && !sourceTexture.UnUse())
            {
                if (sourceTexture is RenderTexture renderTexture)
                {
                    aux.TextureHelper.ReleaseRenderTexture(renderTexture);
                }
                else if (sourceTexture is Texture2D texture)
                {
                    aux.TextureHelper.DestroyTexture(texture);
                }
                else
                {
                    UnityEngine.Object.Destroy(sourceTexture);
                }
            }
            sourceTexture = null;
        }
    }
}
