/*
 * Raycasts the scene through UnityHelpers.Raycast on the scene-only mask, up to the far clip
 * plane, and reports the point and normal as a RaycastHit.
 */
using UnityEngine;
using aux;

namespace MotionInput.RayCast
{
    public sealed class SceneRaycaster : RaycasterBase
    {
        public override bool Raycast(Ray ray, out RaycastHit hit, bool ignoreTransparent)
        {
            Vector3 hitPoint, hitNormal;
            bool hitBack;
            bool success = UnityHelpers.Raycast(ray, out hitPoint, out hitNormal, out hitBack, UnityHelpers.Camera3d.farClipPlane, mask, ignoreTransparent);

            if (hitBack)
            {
                hitNormal = -hitNormal;
            }

            // Filled even on a miss, and distance stays zero, so callers must check the returned
            // flag.
            hit = new RaycastHit()
            {
                normal = hitNormal,
                point = hitPoint
            };

            return success;
        }

        private int mask
        {
            get { return Clicks3DHelper.maskOnlyScene; }
        }
    }
}
