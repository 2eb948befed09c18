/*
 * Holds the watermark state and draws the watermark after its camera renders. Init must succeed
 * before PlaceWatermark has any effect. While the flag is on and both assets exist, OnPostRender
 * calls the helper each frame.
 */
using UnityEngine;

public class WatermarkPlacerImpl : MonoBehaviour
{
    public Texture2D watermark;
    public Material material;
    public bool placeWatermark = false;
    private bool inited = false;

    public void PlaceWatermark(bool state)
    {
        if (!inited)
            return;

        placeWatermark = state;
    }

    public bool Init(Texture2D watermark, Material material)
    {
        if (watermark == null)
            return false;

        if (material == null)
            return false;

        this.material = material;
        this.watermark = watermark;
        inited = true;

        return true;
    }

    void OnPostRender()
    {
        if (NeedToPlaceWatermark())
        {
            WatermarkPlacerHelper.PlaceWaterMark(watermark, material);
        }
    }

    bool NeedToPlaceWatermark()
    {
        // Unity object checks also catch a destroyed texture or material, not only null
        // references.
        return placeWatermark && watermark && material;
    }
}
