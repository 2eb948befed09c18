/*
 * Each frame, shows SceneBuilder's RenderImage in a RawImage, tinted white, once that texture is
 * created. Otherwise the image is cleared and made fully transparent. A texture that exists but is
 * not created also triggers DisableScreenshot.Call.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScreenshotRenderUI5 : MonoBehaviour
{
    [SerializeField]
    RawImage image;

    void Update()
    {
        bool screenshotEnabled = false;
        if (SceneBuilder.Instance != null && SceneBuilder.Instance.RenderImage != null)
        {
            if (SceneBuilder.Instance.RenderImage.IsCreated())
            {
                screenshotEnabled = true;
                image.texture = SceneBuilder.Instance.RenderImage;
                image.color = Color.white;
            }
            else
            {
                DisableScreenshot.Call();
            }
        }       

        if(!screenshotEnabled)
        {
            image.texture = null;            
            image.color = new Color(0, 0, 0, 0);
        }
    }
}
