/*
 * Every frame, rescales its object uniformly from its distance to the 3D camera, so a gizmo keeps
 * a usable on-screen size.
 */
using UnityEngine;
using aux;

namespace RulerSystem
{
    public sealed class CameraScaler : MonoBehaviour
    {
        private const float MinGizmoSize = 0.001f;
        private const float DefaultGizmoSize = 2.00f;
        private const float MaxGizmoSize = 10f;
        [SerializeField] [Range(MinGizmoSize, MaxGizmoSize)] public float _gizmoSize = DefaultGizmoSize;
        [SerializeField] public bool linear;
        private const float DivisionCoef = 10f;
        private const float DivisionCoefLinear = 40f;

        private void Update()
        {
            var distanceVector = this.transform.position - UnityHelpers.Camera3d.transform.position;
            // Linear mode grows the scale in proportion to distance, and the default grows it with
            // the square root of distance. Example: distance 100 and size 2 give 5 in linear mode,
            // and sqrt(200)/10 ≈ 1.41 otherwise.
            var scale = linear
                ? (distanceVector.magnitude * _gizmoSize) / DivisionCoefLinear
                : Mathf.Sqrt(distanceVector.magnitude * _gizmoSize) / DivisionCoef;
            this.transform.localScale =
                new Vector3(scale, scale, scale);
        }
    }
}
