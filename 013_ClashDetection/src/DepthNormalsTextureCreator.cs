/*
 * Renders the scene a second time, through a separate depth-normals camera, into a render texture
 * sized to the 3D view, so that texture can stand in for the render camera's own
 * `_CameraDepthNormalsTexture`. Awake resolves the render camera and the replacement shader, and
 * OnEnable turns the component off if either is missing. Start then creates the texture and points
 * the secondary camera at it. Before each render, if the render camera asks for DepthNormals, the
 * flag is stripped and IsActive records the takeover. UpdateCameraDepthNormalsTexture publishes
 * the texture globally.
 */
using UnityEngine;
using aux;

[RequireComponent(typeof(Camera))]
public sealed class DepthNormalsTextureCreator : MonoBehaviour
{
    private Shader _depthNormalsShader;
    [SerializeField]
    private Camera _renderCamera;
    [SerializeField]
    private Color _depthNormalDefaultColor = new Color32(127, 127, 255, 255);

    private RenderTexture depthNormalsTexture;

    [SerializeField]
    public Camera depthNormalsCamera;

    public bool DoesUseInternalDepthNormalsTexture { get; set; }
    public bool IsActive { get; set; }

    #region Unity lifecycle

    private void Awake()
    {
        if (_renderCamera == null) _renderCamera = GetComponent<Camera>();
        // Shader.Find returns null when the shader isn't found. Awake runs before OnEnable, so
        // that check sees this result and disables the component.
        if (_depthNormalsShader == null) _depthNormalsShader = Shader.Find("Daltalia/DepthNormalsTexture");

        // Starting at false means OnPreRender takes over whenever the render camera requests
        // DepthNormals.
        DoesUseInternalDepthNormalsTexture = false;
    }

    private void OnEnable()
    {
        if (_renderCamera == null || _depthNormalsShader == null)
        {
            Debug.LogErrorFormat("____________________________ deactivate DepthNormalsTextureCreator, shader: {0}, camera: {1}",
                _depthNormalsShader, _renderCamera);
            enabled = false;
        }
    }

    private void Start()
    {
        InitDepthNormalsTexture();

        depthNormalsCamera.targetTexture = depthNormalsTexture;
        depthNormalsCamera.clearFlags = CameraClearFlags.SolidColor;
        depthNormalsCamera.backgroundColor = _depthNormalDefaultColor;
        depthNormalsCamera.depthTextureMode = DepthTextureMode.Depth;
        // Objects are drawn with the replacement shader's subshader whose RenderType tag matches
        // their own. Objects with no match are not drawn into this texture.
        depthNormalsCamera.SetReplacementShader(_depthNormalsShader, "RenderType");

        Debug.LogWarningFormat("_____ {0}:\n_CameraDepthNormalsTexture will be replaced on custom",
            _renderCamera.FullName());
    }

    private void InitDepthNormalsTexture()
    {
        var w = UnityHelpers.Width3d;
        var h = UnityHelpers.Height3d;
        depthNormalsTexture = TextureHelper.GetRenderTexture("DepthNormalsTexture", true, w, h,
            0, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1, RenderTextureMemoryless.None, VRTextureUsage.None);
    }

    private void Release()
    {
        TextureHelper.ReleaseRenderTexture(depthNormalsTexture);
    }

    private void HandlerResolutionWasChanged(ResolutionChange e)
    {
        // The old texture is released before a new one is made at the current 3D size. The target
        // is then reassigned, because the camera would otherwise keep the released texture.
        Release();
        InitDepthNormalsTexture();

        depthNormalsCamera.targetTexture = depthNormalsTexture;
    }

    private void OnDestroy()
    {
        Release();
    }

    private void OnPreRender()
    {
        // The flag cleared below stays cleared. On later frames IsActive is true only if something
        // adds DepthNormals back before the render.
        IsActive = _renderCamera.depthTextureMode.Has(DepthTextureMode.DepthNormals) && !DoesUseInternalDepthNormalsTexture;

        if (!IsActive) return;

        // Removing the flag keeps the render camera from building its own depth-normals texture
        // for this frame.
        _renderCamera.depthTextureMode &= ~DepthTextureMode.DepthNormals;
    }

    private void OnPostRender()
    {
        if (!IsActive) return;
    }

    public void UpdateCameraDepthNormalsTexture()
    {
        // Every shader that samples `_CameraDepthNormalsTexture` reads this texture from here on.
        Shader.SetGlobalTexture("_CameraDepthNormalsTexture", depthNormalsTexture);
    }

    #endregion

    #region Callbacks

    private void OnValidate()
    {
        // Runs in the editor when inspector values change, so the serialized camera field is
        // filled without entering play mode.
        if (_renderCamera == null) _renderCamera = GetComponent<Camera>();
    }

    #endregion
}
