/*
 * Takes clicks, second clicks and context-menu requests in the 3D scene, by UI position or by VR
 * ray, and says whether tooltips and teleport are allowed.
 */
using UnityEngine;

public interface IClicks3DConnection
{
    bool Allows3DTooltip();

    bool AllowsTeleport();

    void HandleClick(Vector2 positionUI);

    void HandleSecondClick(Vector2 positionUI);

    void HandleContextMenu(Vector2 positionUI);

    void HandleClickVR(Ray ray);

    void HandleSecondClickVR(Ray ray);
}
