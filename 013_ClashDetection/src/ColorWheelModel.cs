/*
 * Converts between RGB colors and points on a hue wheel, where the angle in degrees picks the hue
 * and the radius runs from 0 at the white center to 1 at the saturated rim. color2Square and
 * square2Color are the public entry points: the first chains color2Polar with polar2Square, the
 * second square2Polar with polar2Color. ColorPickerController uses them both to place its marker
 * and to sample clicks. Brightness is split out as the largest channel and is never encoded in the
 * position. The instance fields and createTexture are separate from the static conversions, which
 * cannot touch them.
 */
using UnityEngine;


[ExecuteInEditMode]
public class ColorWheelModel : MonoBehaviour
{

    public Transform marker;

    public int resolution = 256;
    private float fieldSize = 64F;

    private Color[] ring;
    public float controlR;
    public float controlG;
    public float controlB;
    public float calcR;
    public float calcG;
    public float calcB;
    public float calcBrightness;

    public Color calculated = Color.white;

    static void square2Polar(float x, float y, ref float ang, ref float rad)
    {
        rad = Mathf.Sqrt(x * x + y * y);
        // Converts radians to degrees and shifts negative results so the angle lies in [0, 360).
        ang = Mathf.Atan2(y, x) * 57.29578F;
        if (ang < 0)
        {
            ang = ang + 360;
        }
    }

    static void polar2Square(float ang, float rad, ref float x, ref float y)
    {

        x = rad * Mathf.Cos(ang * Mathf.Deg2Rad);
        y = rad * Mathf.Sin(ang * Mathf.Deg2Rad);
    }

    static void clampColor(ref Color c)
    {
        if (c.r > 1)
        {
            c.r = 1;
        }
        if (c.g > 1)
        {
            c.g = 1;
        }
        if (c.b > 1)
        {
            c.b = 1;
        }
    }

    static void polar2Color(float ang, float rad, ref Color col)
    {
        // The wheel has three 120-degree sectors starting at 30 (red to green), 150 (green to
        // blue) and 270 (blue to red). u is the position within a sector and is shared between its
        // two primaries. Angles below 30 continue the 270 sector: angle 0 gives u = 0.75, the same
        // as angle 360.
        float u;
        if (ang >= 30)
        {
            if (ang >= 150)
            {
                if (ang >= 270)
                {
                    u = (ang - 270) / 120;
                    col.b = 1 - u;
                    col.r = u;
                    col.g = 0;
                }
                else
                {
                    u = (ang - 150) / 120;
                    col.g = 1 - u;
                    col.b = u;
                    col.r = 0;
                }
            }
            else
            {
                u = (ang - 30) / 120;
                col.r = 1 - u;
                col.g = u;
                col.b = 0;
            }
        }
        else
        {
            u = (ang + 90) / 120;
            col.b = 1 - u;
            col.r = u;
            col.g = 0;
        }
        // Blends toward white as the radius shrinks. Radius 0 gives white and radius 1 gives twice
        // the hue color, which clampColor caps at 1. Example: angle 90 at radius 1 gives r = g =
        // 0.5, doubled to yellow (1, 1, 0).
        col = 1 * (rad*2*col + (1 - rad)*Color.white);
        clampColor(ref col);
    }

    /// <summary>
    /// Brightness is the largest channel and the radius is 1 - min/max. Gray gives radius 0, and u
    /// at 0.001 or below leaves the sector start angle. Black has no largest channel to divide by,
    /// so like gray it gets radius 0.
    /// </summary>
    static void color2Polar(Color col, ref float ang, ref float rad, ref float brightness)
    {
        // Worked round trip: (1, 0.5, 0) takes the first branch with brightness 1, a = 1.5, b =
        // 0.5 and u = 2. The angle is 30 + 0.5 * 120 / 2 = 60 with radius 1, and polar2Color at 60
        // degrees gives back (1, 0.5, 0).
        float u = 1;
        float mn;
        // Equal channels fall through to the else branches, so a gray reaches the last branch with
        // brightness equal to green and all differences zero.
        if (col.r > col.g)
        {
            if (col.g > col.b)
            {
                brightness = col.r;
                mn = col.b;
                float a = col.r - mn;
                float b = col.g - mn;
                a = 2 * a - b;
                ang = 30;
                u = a + b;
                if (u > 0.001)
                    ang += b * 120 / u;
            }
            else
            {

                mn = col.g;
                float a = col.r - mn;
                float c = col.b - mn;
                if (col.r > col.b)
                {
                    brightness = col.r;
                    a = 2 * a - c;
                }
                else
                {
                    brightness = col.b;
                    c = 2 * c - a;
                }
                ang = 270;
                u = a + c;
                if (u > 0.001)
                    ang += a * 120 / u;
            }
        }
        else
        {
            if (col.b > col.r)
            {
                mn = col.r;
                float b = col.g - mn;
                float c = col.b - mn;
                if (col.g > col.b)
                {
                    brightness = col.g;
                    b = 2 * b - c;
                }
                else
                {
                    brightness = col.b;
                    c = 2 * c - b;
                }
                ang = 150;
                u = b + c;
                if (u > 0.001)
                    ang += c * 120 / u;
            }
            else
            {
                brightness = col.g;
                mn = col.b;
                float b = col.g - mn;
                float a = col.r - mn;
                b = 2 * b - a;
                ang = 30;
                u = b + a;
                if (u > 0.001)
                    ang += b * 120 / u;
            }
        }
        rad = brightness > 0 ? 1 - mn / brightness : 0;
        // The blue-to-red sector can add up to 120 degrees past 270, so results beyond 360 are
        // wrapped.
        if (ang > 360)
        {
            ang = ang - 360;
        }
    }
    public static void color2Square(Color col, ref float x, ref float y, ref float brightness)
    {
        float angle = 0;
        float radius = 0;
        color2Polar(col, ref angle, ref radius, ref brightness);
        polar2Square(angle, radius, ref x, ref y);
    }

    public static Color square2Color(float x, float y)
    {
        float x1 = 0;
        float y1 = 0;
        Color col = new Color();
        square2Polar(x, y, ref x1, ref y1);
        // Points outside the unit disc return transparent white, which callers reject through
        // their alpha threshold.
        if (y1 > 1)
        {
            col.r = col.g = col.b = 1;
            col.a = 0;
        }
        else
        {
            polar2Color(x1, y1, ref col);
            col.a = 1;
        }
        return col;
    }

    private void createTexture()
    {
        // Samples the wheel on a resolution-by-resolution grid covering -1 to 1 on both axes, row
        // by row, and stores each sample in ring at i * h + j.
        int w = resolution;
        int h = resolution;        
        float size = 2F / resolution;
        for (int i = 0; i < h; i++)
        {
            for (int j = 0; j < w; j++)
            {
                ring[i * h + j] = square2Color(-1f + j * size, -1f + i * size);
            }
        }
    }
}
