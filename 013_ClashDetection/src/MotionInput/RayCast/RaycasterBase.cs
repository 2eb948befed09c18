/*
 * Base for raycasters that turn a ray into a RaycastHit.
 */
using UnityEngine;

namespace MotionInput.RayCast
{
    public abstract class RaycasterBase
    {
        public abstract bool Raycast(Ray ray, out RaycastHit hit, bool ignoreTransparent);
        public virtual GameObject GetObject(Ray ray, bool ignoreTransparent)
        {
            RaycastHit hit;
            // The result flag is not checked. A miss leaves hit without a transform, so GetObject
            // returns null.
            Raycast(ray, out hit, ignoreTransparent);

            return hit.transform?.gameObject;
        }
    }
}
