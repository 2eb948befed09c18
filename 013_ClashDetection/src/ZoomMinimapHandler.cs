/*
 * Forwards pinch changes to the minimap, zooming by (1 - Delta) * Sensitivity around the pinch
 * center converted to camera coordinates; a pinch-out with Delta 1.1 and Sensitivity 5 passes
 * -0.5.
 */
using UnityEngine;
using static TouchInput;

[RequireComponent(typeof(ZoomGesture))]
public class ZoomMinimapHandler : MonoBehaviour {
    ZoomGesture gesture;
    Vector3 zoomDirection;
    public float Sensitivity = 5f;

    // Use this for initialization
    void Start()
    {
        gesture = GetComponent<ZoomGesture>();
        gesture.StateChanged += OnStateChanged;
    }

    void OnStateChanged(object sender, GestureStateChangeEventArgs e)
    {
        switch (e.State)
        {
            case Gesture.GestureState.Changed:
                Vector2 gcenter = gesture.Center;
                gcenter = aux.UnityHelpers.AdoptScreenToCamera(gcenter);
                aux.Singleton<MinimapController>.Instance.ZoomBy(gcenter, (1 - gesture.Delta) * Sensitivity);
                break;
        }
    }
}
