/*
 * Raycasts a world-space ray against the UI through the current EventSystem and treats the first
 * result as the hit. Without an EventSystem, or when VRGUI.IsGUIVisible() is false, the list stays
 * empty and both queries report a miss.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using aux;

namespace MotionInput.RayCast
{
    public sealed class UIRaycaster : RaycasterBase
    {
        public override bool Raycast(Ray ray, out RaycastHit hit, bool ignoreTransparent)
        {
            var result = GetRaycastResult(ray, ignoreTransparent);
            hit = default(RaycastHit);
            if (result.Count == 0)
            {
                return false;
            }

            // EventSystem.RaycastAll sorts its results, so index 0 is the one it ranks first. Only
            // the point and normal are set, with no collider.
            hit = new RaycastHit()
            {
                point = result[0].worldPosition,
                normal = result[0].worldNormal
            };

            return true;
        }

        public override GameObject GetObject(Ray ray, bool ignoreTransparent)
        {
            var result = GetRaycastResult(ray, ignoreTransparent);

            return result.Count == 0 ? null : result[0].gameObject;
        }

        private List<RaycastResult> GetRaycastResult(Ray ray, bool ignoreTransparent)
        {
            var eventData = new OVRPointerEventData(EventSystem.current)
            {
                worldSpaceRay = ray
            };

            // A new list is made on each call, so results are never shared between calls.
            var result = new List<RaycastResult>();

            if (EventSystem.current != null)
            {
                if (VRGUI.IsGUIVisible())
                {
                    EventSystem.current.RaycastAll(eventData, result);
                }
            }

            return result;
        }
    }
}
