/*
 * Turns the watermark on or off. PlaceWatermark passes the texture and material to the placer
 * through Init and enables drawing only if that succeeds; otherwise it disables the watermark and
 * logs an error.
 */
using UnityEngine;

public class Watermark : MonoBehaviour
{
    public WatermarkPlacerImpl watermarkPlacer;
    public Material watermarkMaterial;

    public void RemoveWatermark()
    {
        watermarkPlacer.PlaceWatermark(false);
    }

    public void PlaceWatermark(Texture2D texture)
    {
        bool result = Init(texture);
        if (!result)
        {
            watermarkPlacer.PlaceWatermark(false);
            DebugConsole.LogError(string.Format("Could not init watermark"));
            return;
        }
        watermarkPlacer.PlaceWatermark(true);
    }

    /// <summary>
    /// The checks short-circuit, so the placer's own Init only runs when the placer, the material
    /// and the texture all exist.
    /// </summary>
    private bool Init(Texture2D watermarkTexture)
    {
        return watermarkPlacer != null
               && watermarkMaterial != null
               && watermarkTexture != null
               && watermarkPlacer.Init(watermarkTexture, watermarkMaterial);
    }
}
