/*
 * Shows the render camera's depth-normals texture on screen. It requests that texture at start,
 * then blits each frame through a visualizer material whose `_showNormal` is 1 or 0 from the
 * inspector toggle.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public sealed class DepthNormalsTextureTest : MonoBehaviour
{
    Camera _camera;

    [SerializeField]
    Material _depthNormalVisualizerMaterial;

    [SerializeField]
    bool doesShowNormals = false;

    void Start()
    {
        _camera = GetComponent<Camera>();
        // Assigning, rather than OR-ing, replaces any other depth texture flags on this camera.
        _camera.depthTextureMode = DepthTextureMode.DepthNormals;
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        _depthNormalVisualizerMaterial.SetFloat("_showNormal", doesShowNormals ? 1 : 0);
        Graphics.Blit(source, destination, _depthNormalVisualizerMaterial);
    }
}
