// New in the build: written from its caller (MyPainter paints and erases strokes between two texel
// positions of the picture being marked up).
using UnityEngine;

/// <summary>
/// Round-brush strokes on a texture. A texel's cover is the mean over NumSamples points inside it:
/// full within the radius less radius/hardness, falling linearly to nothing at the radius.
/// </summary>
public static class MyDrawing
{
    /// <summary>
    /// Points per texel (a square grid) for anti-aliasing.
    /// </summary>
    public enum Samples
    {
        Samples4 = 4,
    }

    public static Samples NumSamples = Samples.Samples4;

    /// <summary>
    /// Blends color over the texels that the stroke from p1 to p2 covers.
    /// </summary>
    public static void PaintLine(Vector2 p1, Vector2 p2, float rad, Color color, float hardness, Texture2D tex)
    {
        Stroke(p1, p2, rad, hardness, tex, (x, y, cover) => Color.Lerp(tex.GetPixel(x, y), color, cover));
    }

    /// <summary>
    /// Brings back the source texels under the stroke from p1 to p2.
    /// </summary>
    public static void Eraze(Vector2 p1, Vector2 p2, float rad, float hardness, Texture2D tex, Texture2D source)
    {
        Stroke(p1, p2, rad, hardness, tex, (x, y, cover) => Color.Lerp(tex.GetPixel(x, y), source.GetPixel(x, y), cover));
    }

    private static void Stroke(Vector2 p1, Vector2 p2, float rad, float hardness, Texture2D tex, System.Func<int, int, float, Color> blend)
    {
        if (rad <= 0)
            return;
        int xMin = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p1.x, p2.x) - rad));
        int xMax = Mathf.Min(tex.width - 1, Mathf.CeilToInt(Mathf.Max(p1.x, p2.x) + rad));
        int yMin = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p1.y, p2.y) - rad));
        int yMax = Mathf.Min(tex.height - 1, Mathf.CeilToInt(Mathf.Max(p1.y, p2.y) + rad));
        int perAxis = Mathf.Max(1, Mathf.RoundToInt(Mathf.Sqrt((int)NumSamples)));
        float soft = rad / Mathf.Max(hardness, 1f);

        for (int y = yMin; y <= yMax; y++)
        {
            for (int x = xMin; x <= xMax; x++)
            {
                float cover = 0;
                for (int sy = 0; sy < perAxis; sy++)
                {
                    for (int sx = 0; sx < perAxis; sx++)
                    {
                        var p = new Vector2(x + (sx + 0.5f) / perAxis, y + (sy + 0.5f) / perAxis);
                        cover += Mathf.Clamp01((rad - DistanceToSegment(p, p1, p2)) / soft);
                    }
                }
                cover /= perAxis * perAxis;
                if (cover > 0)
                    tex.SetPixel(x, y, blend(x, y, cover));
            }
        }
    }

    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float len2 = ab.sqrMagnitude;
        float t = len2 > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0;
        return Vector2.Distance(p, a + ab * t);
    }
}
