/*
 * Draws a player pointer quad into the minimap camera's view while the map screen is active. Awake
 * builds the quad mesh and its material once. OnPreCull then sets the pointer's alpha from the
 * height gap between the camera and the map clipping level. It draws the quad with a matrix built
 * from the interactive camera's position, its last rotation and the minimap camera's orthographic
 * size.
 */
using application.logic;
using aux;
using UnityEngine;
using static SceneBuilder;
using static aux.UnityHelpers;

public sealed class MinimapRenderer : MonoBehaviour {

    [SerializeField] private Camera minimapCamera;
    private Transform minimapCameraTransform;

    [SerializeField] private Transform interactiveCamera;
    [SerializeField] Texture playerPointer;

    [SerializeField] private float offset = 10f;
    [SerializeField] private float scale1AtOrtosize = 1f;
    private float angle = -5f;

    private float distanceToMinAlpha = 20f;
    private float minAlpha = 0.3f;

    Mesh minimapMesh;
    Material minimapMaterial;
    int minimapLayer;

    void Awake() {

        if(minimapCamera == null) {
            Debug.LogError("minimapCamera is null");
            minimapCamera = GetComponent<Camera>();
        }

        angle = aux.Singleton<MinimapController>.Instance.IsometricAngle;
        // Overrides the serialized value. Example: a 1080-pixel screen gives 16.875, so the
        // pointer has scale 1 when the orthographic size is 16.875.
        scale1AtOrtosize = Screen.height / 64f;

        minimapCameraTransform = minimapCamera.transform;

        minimapMesh = new Mesh();

        // A 2×2 square on the XZ plane centred on the origin, with one UV corner per vertex.
        Vector3[] vertices = new Vector3[4];
        float y = 1;
        vertices[0] = new Vector3(y, 0f, y);
        vertices[1] = new Vector3(y, 0f, -y);
        vertices[2] = new Vector3(-y, 0f, -y);
        vertices[3] = new Vector3(-y, 0f, y);

        Vector2[] uvs = new Vector2[4];
        uvs[0] = new Vector2(0f, 0f);
        uvs[1] = new Vector2(0f, 1f);
        uvs[2] = new Vector2(1f, 1f);
        uvs[3] = new Vector2(1f, 0f);

        minimapMesh.vertices = vertices;
        // Two triangles, 0-1-2 and 2-3-0, cover the square.
        minimapMesh.SetIndices(new int[] { 0, 1, 2, 2, 3, 0 }, MeshTopology.Triangles, 0);
        minimapMesh.uv = uvs;

        minimapMaterial = new Material(Shader.Find("Daltalia/SimpleTexture"));
        minimapMaterial.mainTexture = playerPointer;

        minimapLayer = LayerMask.NameToLayer("minimap");
    }

    void OnPreCull() {
        if(Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MAP_SCREEN) {
            return;
        }

        // Instance here is the statically imported SceneBuilder.Instance, needed because
        // GetPlayerAlpha reads its MapClippingLevel.
        if(Instance == null) {
            return;
        }

        Color color = Color.white;
        color.a = GetPlayerAlpha();
        minimapMaterial.color = color;

        Graphics.DrawMesh(minimapMesh, GetPlayerDrawMatrix(), minimapMaterial, minimapLayer, minimapCamera);
    }

    float GetPlayerAlpha() {

        // Alpha falls linearly from 1 at distance 0 to minAlpha at 20 or more. Example: a gap of
        // 10 gives Lerp(1, 0.3, 0.5) = 0.65.
        float distanceToMapLevel = Mathf.Abs(Singleton<MinimapController>.Instance.LastCameraHeight() - Instance.MapClippingLevel);
        float proceedDistanceToMaxAlpha = Mathf.Min(distanceToMapLevel, distanceToMinAlpha);

        return Mathf.Lerp(1, minAlpha, proceedDistanceToMaxAlpha / distanceToMinAlpha);
    }

    Matrix4x4 GetPlayerDrawMatrix() {

        // The pointer is pushed along the minimap camera's forward axis by offset minus the camera
        // head's local height.
        Vector3 playerPosition = interactiveCamera.position + (offset - CameraHead.localPosition.y) * minimapCameraTransform.forward;

        Quaternion playerRotation = Quaternion.Euler(angle, 0, angle)
            * Singleton<MinimapController>.Instance.LastInteractiveCameraRotation;

        // The scale grows with the orthographic size, so the pointer keeps roughly the same
        // on-screen size while zooming.
        float realScale = minimapCamera.orthographicSize / scale1AtOrtosize;
        Vector3 playerScale = new Vector3(realScale, realScale, realScale);

        return Matrix4x4.TRS(playerPosition, playerRotation, playerScale);
    }

}
