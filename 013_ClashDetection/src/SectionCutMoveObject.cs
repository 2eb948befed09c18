/*
 * Recolours a section-cut move handle made of two cones and a centre sphere, each part on its own
 * or all together. Awake caches the three materials, so no setter can be called before Awake.
 */
using aux;
using UnityEngine;
using UnityEngine.Serialization;

public class SectionCutMoveObject : MonoBehaviour
{
    [SerializeField]
    public GameObject rightCone;
    
    [SerializeField]
    public GameObject leftCone;

    [SerializeField]
    public GameObject centerSphere;
    
    public Transform rightConeTransform;
    
    private Material leftConeMaterial;
    private Material rightConeMaterial;
    private Material sphereMaterial;
    
    private void Awake()
    {
        rightConeTransform = rightCone.transform;
        // Renderer.material gives this renderer its own material instance, so colour changes do
        // not spread to other objects sharing the asset.
        rightConeMaterial = rightCone.GetComponent<MeshRenderer>().material;
        leftConeMaterial = leftCone.GetComponent<MeshRenderer>().material;
        sphereMaterial = centerSphere.GetComponent<MeshRenderer>().material;
    }

    public void SetRightConeColor(Color col)
    {
        rightConeMaterial.color = col;
    }

    public void SetLeftConeColor(Color col)
    {
        leftConeMaterial.color = col;

    }

    public void SetSphereColor(Color col)
    {
        sphereMaterial.color = col;
    }

    /// <summary>
    /// Applies one colour to the whole handle by calling the three part setters in turn.
    /// </summary>
    public void SetColor(Color col)
    {
        this.SetRightConeColor(col);
        this.SetLeftConeColor(col);
        this.SetSphereColor(col);
    }
}
