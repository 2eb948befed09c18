/*
 * Places a new ruler in front of the camera using a ray through the viewport centre, shifted to x
 * 0.35 in forced VR. The ruler is centred two thirds of the way to the hit, or 14 units along
 * forward if nothing is hit. Its ends sit one camera-right unit each side of the centre.
 */
using aux;
using MotionInput.RayCast;
using UnityEngine;

namespace RulerSystem {
    public sealed class RulerStartpositionModification : RulerModificatorBase {
        private const float DefaultStartCreationDistance = 14f;
        private const float DistanceDivisionCoef = 0.6666667f;

        RaycasterBase _raycaster = new SceneRaycaster();
        public override void ModifyRuler(Ruler ruler) {
            var camTransform = UnityHelpers.Camera3d.transform;

            RaycastHit hit;
            Vector3 center = camTransform.position;
            Vector3 viewPortCenter = new Vector3(0.5f, 0.5f, 0);
            if (VRManager.VRForced) {
                viewPortCenter = new Vector3(0.35f, 0.5f, 0); 
            }
            Ray centerRay = UnityHelpers.Camera3d.ViewportPointToRay(viewPortCenter);
            if (_raycaster.Raycast(centerRay, out hit, SettingsService.ignoreTransparentOnClick)) {
                // Example: a hit 9 units away centres the ruler 6 units toward it, while a hit 20
                // units away is capped at 14 units along forward.
                if ((hit.point - camTransform.position).magnitude > DefaultStartCreationDistance) {
                    center += DefaultStartCreationDistance * camTransform.forward;
                } else {
                    center += (hit.point - camTransform.position) * DistanceDivisionCoef;
                }
            } else {
                center += DefaultStartCreationDistance * camTransform.forward;
            }

            var firstEndpoint = new Endpoint(center + camTransform.right);
            var secondEndpoint = new Endpoint(center - camTransform.right);
            ruler.SetTwoPoints(firstEndpoint, secondEndpoint);
        }
    }
}
