/*
 * Finds the object whose position lies closest to a ray, among physics hits on the serialized mask
 * up to the camera's far clip plane. Hits go into a buffer of _bufferSize entries that Awake
 * creates once and every call reuses.
 */
using aux;
using UnityEngine;

namespace MotionInput.RayCast
{
    public sealed class LayerRaycasterObjectProvider : MonoBehaviour
    {
        /// <summary>
        /// Used directly as the layer mask of the physics query.
        /// </summary>
        [Layer, SerializeField]
        private int _layersMask;

        [SerializeField]
        private int _bufferSize;

        private RaycastHit[] hitsBuffer;

        private void Awake()
        {
            if (hitsBuffer == null)
            {
                hitsBuffer = new RaycastHit[_bufferSize];
            }
        }

        /// <summary>
        /// Returns true when at least one collider was hit. The length of the caller's array caps
        /// how many hits are recorded.
        /// </summary>
        public bool RaycastAll(Ray ray, RaycastHit[] hits)
        {
            return Physics.RaycastNonAlloc(ray, hits, UnityHelpers.Camera3d.farClipPlane, _layersMask) != 0;
        }

        public GameObject GetObjectNearestToRay(Ray ray)
        {
            // Clearing leaves unused slots without a transform, so hits left from an earlier call
            // are skipped below.
            System.Array.Clear(hitsBuffer, 0, hitsBuffer.Length);
            if(RaycastAll(ray, hitsBuffer))
            {
                GameObject foundObject = null;
                float minDist = float.MaxValue;
                foreach (var hit in hitsBuffer)
                {
                    if (hit.transform == null)
                    {
                        continue;
                    }

                    var pos = hit.transform.position;

                    // Because Ray keeps its direction normalized, d1 is the perpendicular distance
                    // of the object's position from the ray, and d2 is its distance from the ray
                    // origin.
                    var d1 = Vector3.Cross(ray.direction, pos - ray.origin).magnitude;
                    var d2 = (pos - ray.origin).magnitude;

                    // Dividing by the square root favours farther objects. Offsets of 1 at
                    // distances 4 and 16 score 0.5 and 0.25, so the farther object wins.
                    var dist = d1 / Mathf.Sqrt(d2);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        foundObject = hit.transform.gameObject;
                    }
                }

                return foundObject;
            }
            else
            {
                return null;
            }
        }
    }
}
