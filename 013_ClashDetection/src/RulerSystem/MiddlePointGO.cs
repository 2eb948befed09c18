/*
 * Gives a middle-point handle an outer and an inner mesh, each with its own render queue and
 * color.
 */
using UnityEngine;

namespace RulerSystem
{
    public class MiddlePointGO : MonoBehaviour
    {
        [SerializeField] private int outerRenderQueue = 3004;
        [SerializeField] private int innerRenderQueue = 3006;

        public GameObject go;
        public Collider colliderGo;
        
        [SerializeField] private MeshRenderer outerMeshRenderer;
        [SerializeField] private MeshRenderer innerMeshRenderer;

        private void Awake()
        {
            // The inner queue is higher than the outer one, so the inner mesh draws after the
            // outer. The defaults are 3006 and 3004.
            outerMeshRenderer.material.renderQueue = outerRenderQueue;
            innerMeshRenderer.material.renderQueue = innerRenderQueue;
        }
        
        public void SetColor(Color inner, Color outer)
        {
            innerMeshRenderer.material.color = inner;
            outerMeshRenderer.material.color = outer;
        }
    }
}
