/*
 * Replaces the camera's output with SceneBuilder's RenderImage once that texture is created. If
 * the texture exists but is not created, it calls DisableScreenshot.Call instead of blitting.
 */
using UnityEngine;

public class ScreenshotRender : MonoBehaviour
{
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (SceneBuilder.Instance != null && SceneBuilder.Instance.RenderImage != null)
        {
            if (SceneBuilder.Instance.RenderImage.IsCreated())
            {
                Graphics.Blit(SceneBuilder.Instance.RenderImage, destination);                
            }
            else
            {
                DisableScreenshot.Call();
            }
        }
        
    }
}
