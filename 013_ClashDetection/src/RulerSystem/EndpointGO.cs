/*
 * Holds the visual parts of ruler handles and lines, and pushes mesh, material and color changes
 * onto their mesh filters and renderers. EndpointGO drives a required primary pair and an optional
 * secondary pair, LineVisual drives a single pair, and MeshComponents wraps one filter and
 * renderer with a check that both are assigned. Each setter returns early when the value is
 * unchanged. A material or color change ends by reapplying the cached colors, so the renderers
 * show them. MeshSettings only exposes serialized mesh, offset and scale values.
 */
using UnityEngine;

namespace RulerSystem
{
    public class EndpointGO : MonoBehaviour
    {
        [Header("Rendering options")]
        [SerializeField] private int defaultRenderQueue = 3005;
        /// <summary>
        /// The secondary renderer is queued this far after the primary so it draws later. With the
        /// defaults the queues are 3005 and 3007.
        /// </summary>
        [SerializeField] private int secondaryRenderQueueOffset = 2;

        [Header("Objects")]
        [SerializeField]
        private GameObject
            _endpointObject;
        [SerializeField] public Collider colliderGo;
        [SerializeField] public GameObject offsetGo;
        [SerializeField] public GameObject meshGo;
        [SerializeField] public GameObject innerMeshGo;
        
        [SerializeField] private MeshComponents primaryMc;
        [SerializeField] private MeshComponents optionalSecondaryMc;

        private Mesh _sharedMesh;
        private Material _material;
        private Color _baseColor;
        private Color _secondColor;

        public GameObject go => _endpointObject;

        public Transform OuterMeshTransform => primaryMc.Renderer.transform;

        public Mesh SharedMesh
        {
            get => _sharedMesh;
            set
            {
                // An unchanged mesh is skipped, so repeated assignment does not touch the filters.
                if (Equals(value, _sharedMesh)) return;
                _sharedMesh = value;
                primaryMc.Filter.sharedMesh = value;
                // The secondary pair is optional and is only updated when both its filter and
                // renderer are assigned.
                if (optionalSecondaryMc.IsValid) optionalSecondaryMc.Filter.sharedMesh = value;
            }
        }

        public Material Material
        {
            get => _material;
            set
            {
                if (Equals(value, _material)) return;
                _material = value;
                
                primaryMc.Renderer.material = value;
                // The queue is set on the renderer's material after assignment, so each new
                // material gets the queue configured here rather than its own.
                primaryMc.Renderer.material.renderQueue = defaultRenderQueue;
                if (optionalSecondaryMc.IsValid)
                {
                    optionalSecondaryMc.Renderer.material = value;
                    optionalSecondaryMc.Renderer.material.renderQueue = defaultRenderQueue + secondaryRenderQueueOffset;
                }
                
                // Colors are reapplied because a newly assigned material would otherwise show its
                // own color instead of the cached ones.
                RefreshColors();
            }
        }
        public Color Color
        {
            get => _baseColor;
            set
            {
                if (value == _baseColor) return;
                _baseColor = value;
                RefreshColors();
            }
        }
        
        public Color SecondColor
        {
            get => _secondColor;
            set
            {
                if (value == _secondColor) return;
                _secondColor = value;
                RefreshColors();
            }
        }

        /// <summary>
        /// The base color goes to the primary renderer, and the second color goes to the secondary
        /// one when it is present. Every color and material setter ends here.
        /// </summary>
        private void RefreshColors()
        {
            primaryMc.Renderer.material.color = _baseColor;
            if (optionalSecondaryMc.IsValid) optionalSecondaryMc.Renderer.material.color = _secondColor;
        }
    }
    
    [System.Serializable]
    public class MeshComponents
    {
        [SerializeField] private MeshFilter _meshFilter;
        [SerializeField] private MeshRenderer _meshRenderer;

        /// <summary>
        /// Both references must be set. This is checked before the secondary pair is touched and
        /// before LineVisual seeds its cache.
        /// </summary>
        public bool IsValid => _meshFilter != null && _meshRenderer != null;
        public MeshFilter Filter => _meshFilter;
        public MeshRenderer Renderer => _meshRenderer;
    }

    /// <summary>
    /// Stores all necessary data about line visual in one place.
    /// </summary>
    [System.Serializable]
    public sealed class LineVisual
    {
        [SerializeField] public GameObject go;
        [SerializeField] public MeshComponents primaryMc;

        private Mesh _sharedMesh;
        private Material _material;
        private Color _baseColor;

        /// <summary>
        /// When both components are assigned, seeds the cached mesh and material from what they
        /// already hold. The Material setter then also applies the render queue and base color.
        /// </summary>
        private void Awake()
        {
            if (!primaryMc.IsValid)
            {
                Debug.LogError("[Ruler:EndpointVisualData] Required mesh components not assigned!");
                return;
            }

            SharedMesh = primaryMc.Filter.sharedMesh;
            Material = primaryMc.Renderer.material;
        }

        public Transform OuterMeshTransform => primaryMc.Renderer.transform;

        public Mesh SharedMesh
        {
            get => _sharedMesh;
            set
            {
                if (Equals(value, _sharedMesh)) return;
                _sharedMesh = value;

                primaryMc.Filter.sharedMesh = value;
            }
        }

        public Material Material
        {
            get => _material;
            set
            {
                if (Equals(value, _material)) return;
                _material = value;
                
                primaryMc.Renderer.material = value;
                primaryMc.Renderer.material.renderQueue = defaultRenderQueue;
                // The cached base color is carried over onto each new material.
                primaryMc.Renderer.material.color = _baseColor;
            }
        }

        public Color Color
        {
            get => _baseColor;
            set
            {
                if (value == _baseColor) return;
                _baseColor = value;
                primaryMc.Renderer.material.color = _baseColor;
            }
        }

        /// <summary>
        /// This queue is applied to every material assigned through Material, and the inspector
        /// limits it to 3000–4000.
        /// </summary>
        [SerializeField] [Range(3000, 4000)] 
        private int defaultRenderQueue = 3300;
    }
    
    [System.Serializable]
    public sealed class MeshSettings
    {
        [SerializeField] private Mesh _mesh;
        [SerializeField] private Vector3 _offset = Vector3.zero;
        [SerializeField] private Vector3 _meshScale = Vector3.one;
        [SerializeField] private Vector3 innerObjScale = new Vector3(0.3f, 0.3f, 0.3f);

        public Mesh Mesh => _mesh;
        public Vector3 Offset => _offset;
        public Vector3 MeshScale => _meshScale;
        public Vector3 InnerObjScale => innerObjScale;

        private Quaternion _qStartRotation = Quaternion.identity;
    }
}
