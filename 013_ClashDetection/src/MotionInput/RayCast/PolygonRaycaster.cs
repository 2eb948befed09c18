/*
 * Raycasts the scene through the SceneBuilder helpers on the scene-only mask, up to the camera's
 * far clip plane. One overload also returns the hit scene object and three vertices. The override
 * packs point, normal and distance into a RaycastHit.
 */
using UnityEngine;
using aux;

namespace MotionInput.RayCast
{
    public class PolygonRaycaster : RaycasterBase
    {
        public bool Raycast(Ray ray, bool ignoreTransparent, out SceneBuilder.RaycastHitObj hitObject, out Vector3 v1, out Vector3 v2, out Vector3 v3)
        {
            var distMax = UnityHelpers.Camera3d.farClipPlane;
            return SceneBuilder.Instance.Raycast(ray, out hitObject, distMax, mask, ignoreTransparent, out v1, out v2, out v3);
        }

        private int mask
        {
            get { return Clicks3DHelper.maskOnlyScene; }
        }

        public override bool Raycast(Ray ray, out RaycastHit hit, bool ignoreTransparent)
        {
            float distMax = UnityHelpers.Camera3d.farClipPlane; ;
            Vector3 hitPoint, normal;
            bool hitBack;

            var ok = UnityHelpers.Raycast(ray, out hitPoint, out normal, out hitBack, distMax, mask, ignoreTransparent);

            if (!ok)
            {
                hit = default(RaycastHit);
                return false;
            }

            // The normal is negated for back-face hits, and the distance is measured from the ray
            // origin to the hit point. No collider is set.
            hit = new RaycastHit()
            {
                normal = hitBack ? -normal : normal,
                point = hitPoint,
                distance = (ray.origin - hitPoint).magnitude
            };

            return true;
        }
    }
}
