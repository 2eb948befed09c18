/*
 * In forced VR mode only, this canvas points an arrow toward the reticle when the reticle leaves
 * the central part of the camera view or lies behind the camera. The canvas is enabled only while
 * the local user is the camera-share host. UpdatePosition hides the arrow when the target is on
 * screen, and otherwise fades it and rotates it toward the target.
 */
using UnityEngine;

public class ArrowsSlaveVRCanves : MonoBehaviour
{
    public static ArrowsSlaveVRCanves Instance => aux.Singleton<ArrowsSlaveVRCanves>.Instance;
    [SerializeField] CanvasGroup canvasGroup;
    [SerializeField] Canvas canvas;
    [SerializeField] RectTransform arrowRect;

    Camera cam;
    Transform camTransform;
    /// <summary>
    /// Set only when Awake subscribed, so OnDestroy unsubscribes only what was added.
    /// </summary>
    bool subscribedToCameraShare;

    void Awake()
    {
        // Outside forced VR mode, the object deactivates itself before caching the camera or
        // subscribing.
        if(!VRManager.VRForced) {
            gameObject.SetActive(false);
            return;
        }
        this.cam = aux.UnityHelpers.Camera3d;
        this.camTransform = aux.UnityHelpers.CameraTransform;
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += HandleCameraShareStateChange;
        subscribedToCameraShare = true;
    }

    void OnDestroy()
    {
        if (subscribedToCameraShare) {
            aux.Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State -= HandleCameraShareStateChange;
            subscribedToCameraShare = false;
        }
    }

    void HandleCameraShareStateChange(amazon.lib.Notifier.NetworkUser.CameraShareState state)
    {
        ToggleActiveForCameraShare(state == amazon.lib.Notifier.NetworkUser.CameraShareState.HOST);
    }

    void ToggleActiveForCameraShare(bool active)
    {
        canvas.enabled = active;
    }

    void ToggleArrowsVisible(bool visible)
    {
        arrowRect.gameObject.SetActive(visible);
    }

    public void UpdatePosition(Vector3 screenReticlePos, Vector3 reticleForward)
    {
        float reserveVisibleArea = 0.8f;

        // With reserveVisibleArea 0.8 and a camera 1000 pixels wide, screenWidth is 800 and
        // horizontalDelta is 100.
        float screenWidth = cam.pixelWidth * reserveVisibleArea;
        float screenHeight = cam.pixelHeight * reserveVisibleArea;

        float horizontalDelta = (cam.pixelWidth - screenWidth) * 0.5f;
        float verticalDelta = (cam.pixelHeight - screenHeight) * 0.5f;

        bool reticleShouldBeVisible = true;
        float amount = 0.0f;
        float current = 0.0f;
        // A screen z of zero or below means the target is behind the camera. The edge checks are
        // then skipped and the arrow is always shown at full alpha.
        bool fromFront = screenReticlePos.z > 0;

        if (fromFront)
        {
            if (screenReticlePos.x < horizontalDelta)
            {
                current = (horizontalDelta - screenReticlePos.x) / cam.pixelWidth;
                // amount keeps the largest overshoot across the four edges, as a fraction of the
                // screen size. A reticle at x 50 gives (100-50)/1000 = 0.05.
                if (current > amount)
                {
                    amount = current;
                    reticleShouldBeVisible = false;
                }
            }
            if (screenReticlePos.x > screenWidth)
            {
                current = (screenReticlePos.x - screenWidth) / cam.pixelWidth;
                if (current > amount)
                {
                    amount = current;
                    reticleShouldBeVisible = false;
                }
            }
            if (screenReticlePos.y < verticalDelta)
            {
                current = (verticalDelta - screenReticlePos.y) / cam.pixelHeight;
                if (current > amount)
                {
                    amount = current;
                    reticleShouldBeVisible = false;
                }
            }
            if (screenReticlePos.y > screenHeight)
            {
                current = (screenReticlePos.y - screenHeight) / cam.pixelHeight;
                if (current > amount)
                {
                    amount = current;
                    reticleShouldBeVisible = false;
                }
            }
        }

        bool targetInScreen = fromFront && reticleShouldBeVisible;
        ToggleArrowsVisible(!(targetInScreen));
        if (!targetInScreen)
        {
            // Opacity grows with overshoot and reaches 1 at 0.2, so amount 0.05 gives alpha 0.25.
            canvasGroup.alpha = fromFront ? Mathf.Clamp01(amount * 5.0f) : 1.0f;
            // Removes the part of the reticle direction along the camera's forward axis. The rest
            // is expressed in camera right and up coordinates as a 2D direction.
            Vector3 reticleWorldDirectionalSource = reticleForward - camTransform.forward * Vector3.Dot(camTransform.forward, reticleForward);
            float projectionX = Vector3.Dot(reticleWorldDirectionalSource, camTransform.right);
            float projectionY = Vector3.Dot(reticleWorldDirectionalSource, camTransform.up);
            Vector3 targetPosition2d = new Vector3(projectionX, projectionY, 0.0f);

            // Turns the arrow's local +X axis onto the negated 2D direction.
            Quaternion targetRotation = Quaternion.FromToRotation(new Vector3(1.0f, 0.0f, 0.0f), -targetPosition2d);
            arrowRect.localRotation = targetRotation;

        }
    }
}
