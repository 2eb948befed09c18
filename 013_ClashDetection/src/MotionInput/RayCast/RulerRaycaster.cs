/*
 * Hits only physics colliders on the ruler layer, up to the camera's far clip plane.
 */
using UnityEngine;
using aux;

namespace MotionInput.RayCast
{
    public sealed class RulerRaycaster : RaycasterBase
    {
        public override bool Raycast(Ray ray, out RaycastHit hit, bool ignoreTransparent)
        {
            var distMax = UnityHelpers.Camera3d.farClipPlane;
            // Shifts the layer index into a single-bit mask.
            var layerMask = 1 << Clicks3DHelper.layerRulerS;

            return Physics.Raycast(ray, out hit, distMax, layerMask);
        }
    }
}
