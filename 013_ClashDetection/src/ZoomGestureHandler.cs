/*
 * Moves the 3D camera along a ray when a pinch changes, scaling each step by the pinch ratio, the
 * Sensitivity setting and the distance to the scene under the fingers. Sensitivity is read from
 * the settings service at start and then follows its change event. The handler also listens to the
 * rotate gesture so that, while an orbit is running, zooming follows the camera's forward ray
 * instead of the ray through the pinch center.
 */
using UnityEngine;

public class ZoomGestureHandler : MonoBehaviour
{
    public float Sensitivity = 1f;
    public bool ZoomActive = false;
    bool rotationActive;
    RotateGestureHandler rotateGestureHandler;
    Vector3 zoomDirection;

    public float defaultZoomDistance = 100f;

    // Use this for initialization
    void Start()
    {
        GetComponent<ZoomGesture>().StateChanged += OnStateChanged;
        GetComponent<RotateGesture>().StateChanged += OnRotationStateChanged;
        rotateGestureHandler = GetComponent<RotateGestureHandler>();
        aux.Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivityChanged += OnZoomSensivityChanged;
        Sensitivity = aux.Singleton<SettingsService>.Instance.CurrentSettings.ZoomSensitivity;
    }

    void OnZoomSensivityChanged(float zoomValue)
    {
        Sensitivity = zoomValue;
    }

    void OnRotationStateChanged(object sender, GestureStateChangeEventArgs e)
    {
        if (aux.UnityHelpers.Camera3d == null)
            return;
        switch (e.State)
        {
            // Changed marks rotation as active until the next Ended; a direction toward
            // RotateGestureHandler's target is taken only when that component exists.
            case Gesture.GestureState.Changed:
                rotationActive = true;
                if (rotateGestureHandler)
                    zoomDirection = (rotateGestureHandler.target - aux.Singleton<AdvancedCamera>.Instance.gameObject.transform.position).normalized;
                break;
            case Gesture.GestureState.Ended:
                rotationActive = false;
                break;
        }

    }

    void OnStateChanged(object sender, GestureStateChangeEventArgs e)
    {
        if (aux.Singleton<AdvancedCamera>.Instance == null) return;
        if (aux.UnityHelpers.Camera3d == null)
            return; 
        ZoomGesture gesture = sender as ZoomGesture;

        switch (e.State)
        {
            case Gesture.GestureState.Possible:
                break;
            case Gesture.GestureState.Began:
                BeginZoom(gesture);
                break;
            case Gesture.GestureState.Failed:
                break;
            case Gesture.GestureState.Changed:
                ChangeZoom(gesture);
                break;
            case Gesture.GestureState.Ended:
                EndZoom(gesture);
                break;
        }
    }

    void BeginZoom(ZoomGesture gesture)
    {

    }

    void ChangeZoom(ZoomGesture gesture)
    {
        Ray ray;

        if (rotationActive)
        {
            ray = (Ray)aux.UnityHelpers.GetCameraForwardRay();
        }
        else
        {
            // Without an orbit, the ray passes through the pinch center after it is converted to
            // camera screen coordinates.
            ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(aux.UnityHelpers.AdoptScreenToCamera(new Vector3(gesture.Center.x, gesture.Center.y, 0)));
        }
        float distance;
        Vector2 point0 = gesture.ActiveTouchesCopy[0].Position;
        Vector2 point1 = gesture.ActiveTouchesCopy[1].Position;
        Vector2 center = (point0 + point1) * 0.5f;
        GetRaycastDistance(center, out distance);

        Vector3 zoomPoint = ray.GetPoint(100);
        zoomDirection = (zoomPoint - aux.Singleton<AdvancedCamera>.Instance.gameObject.transform.position).normalized;
        // Hits nearer than 60 units use a fixed 15, keeping close-up steps small.
        distance = distance < 60f ? 15f : distance;

        // Pinching out with Delta 1.1, Sensitivity 1 and a hit at 200 units moves the camera 20
        // units toward the zoom point; a hit at 40 units uses 15 and moves 1.5; pinching in gives
        // a negative step, moving away.
        aux.Singleton<AdvancedCamera>.Instance.Move(zoomDirection * (gesture.Delta - 1) * Sensitivity * distance);

    }

    void EndZoom(ZoomGesture gesture)
    {

    }

    void GetRaycastDistance(Vector2 screenPoint, out float distance)
    {
        Ray ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0.0f));

        RaycastHit hit;
        if (aux.UnityHelpers.Raycast(ray, out hit, AdvancedCamera.ignoreTransparentForNav))
        {
            distance = hit.distance;
        }
        else
        {
            // No hit uses defaultZoomDistance, 100 unless changed.
            distance = defaultZoomDistance;
        }
    }
}
