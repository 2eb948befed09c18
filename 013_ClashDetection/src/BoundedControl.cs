/*
 * Turns a serialized screen rectangle into a control's absolute bounds, mirrored for left-handed
 * users and shifted by the object's transform, so touch controllers can exclude that area.
 */
using UnityEngine;

/// <summary>
/// Custom class that allows you to get a control's bound rectangle for touch input
/// </summary>
public class BoundedControl : MonoBehaviour
{
    public Rect position;

    private Rect absolutePos;

    /// <summary>
    /// Mirroring uses xMax: on a 1000-wide screen, x 800 and width 100 becomes x = 1000 - 900 =
    /// 100. The transform position is added as a fraction of screen size.
    /// </summary>
    protected Rect ButtonPosition
    {
        get
        {
            var screenWidth = aux.UnityHelpers.ui3ScreenWidth;
            var screenHeight = aux.UnityHelpers.ui3ScreenHeight;

            absolutePos = position;
            if (aux.Singleton<SettingsService>.Instance.CurrentSettings.LeftHander)
            {
                absolutePos.x = screenWidth - position.xMax;
            }

            if (transform != null)
            {
                absolutePos.x += transform.position.x * screenWidth;
                absolutePos.y += transform.position.y * screenHeight;
            }

            return absolutePos;
        }
    }

    public virtual Rect Bound
    {
        get
        {
            return ButtonPosition;
        }
    }
}
