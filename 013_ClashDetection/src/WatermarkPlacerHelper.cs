/*
 * Draws the watermark texture as a screen-space quad with immediate-mode GL, centred horizontally
 * near the bottom of the 3D camera's pixel rectangle. The size starts at the texture's pixel size
 * and shrinks to fit when the view is narrower than the texture plus a 20-pixel margin. It is then
 * scaled by the UI scale and adjusted by the camera helper.
 */
using UnityEngine;
using aux;

public static class WatermarkPlacerHelper
{
    public static void PlaceWaterMark(Texture2D watermark, Material mat)
    {
        if (watermark == null || mat == null)
            return;

        mat.mainTexture = watermark;
        mat.color = Color.white;
        // Activates the material pass for the GL calls below; texture and colour are set first so
        // they take effect.
        mat.SetPass(0);

        Rect rc = UnityHelpers.Camera3d.pixelRect;
        Vector3 watermarkRect = new Vector3(watermark.width, watermark.height, 0);

        // Example: a 1000 px texture in a 900 px view gives a scale of 900 / 1020 ≈ 0.88, so the
        // quad is about 882 px wide.
        if (rc.width < watermark.width + 20)
        {
            float wScale = rc.width / (watermark.width+20);
            watermarkRect *= wScale;
        }

        watermarkRect *= UnityHelpers.ui3Scale;

        watermarkRect = UnityHelpers.AdoptScreenToCamera(watermarkRect);

        float locX = rc.position.x + 0.5f * rc.width;

        float pixelPosY = rc.position.y;

        float pixelPosX = locX - 0.5f * watermarkRect.x;
        // Offset up from the bottom edge of the view: 300 px in VR and 30 px otherwise.
        pixelPosY += VRManager.VRForced ? 300 : 30.0f;

        Vector3 pixelPos = new Vector3(pixelPosX, pixelPosY);

        GL.PushMatrix();
        GL.LoadPixelMatrix();
        GL.Begin(GL.QUADS);

        // Vertices run from bottom-left around the quad, each with the matching texture corner, so
        // the image is drawn upright in pixel space.
        GL.TexCoord2(0.0f, 0.0f);
        GL.Vertex3(pixelPos.x, pixelPos.y, 0);

        GL.TexCoord2(0.0f, 1.0f);
        GL.Vertex3(pixelPos.x, pixelPos.y + watermarkRect.y, 0);

        GL.TexCoord2(1.0f, 1.0f);
        GL.Vertex3(pixelPos.x + watermarkRect.x, pixelPos.y + watermarkRect.y, 0);

        GL.TexCoord2(1.0f, 0.0f);
        GL.Vertex3(pixelPos.x + watermarkRect.x, pixelPos.y, 0);
        GL.End();
        GL.PopMatrix();
    }
}
