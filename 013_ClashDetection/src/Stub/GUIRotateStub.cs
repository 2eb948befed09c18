/*
 * Each frame turns the main canvas to face away from the 3D camera's forward.
 */
using UnityEngine;

namespace Stub
{
    public sealed class GUIRotateStub : MonoBehaviour
    {
        [SerializeField] private Transform _GUITransform; //main canvas

        private void Update()
        {
            var _camera3dTransform = aux.UnityHelpers.Camera3d.transform;
            _GUITransform.forward = -_camera3dTransform.forward;
        }
    }
}
