/*
 * Orbits the camera around a picked target point while a three-finger rotate gesture runs in fly
 * mode. Began picks the target with a forward raycast. Each Changed turns the gesture's
 * CenterDelta into a step along the camera's right and up axes, projects it back onto a sphere
 * around the target, moves the camera there and aims it at the target. currentPosition holds where
 * this handler last put the camera, and hasTarget makes OnGUI draw the pivot texture during the
 * orbit.
 */
using UnityEngine;

public class RotateGestureHandler : MonoBehaviour
{
    public Texture2D pivotTexture;

    [HideInInspector]
    public Vector3 target;
    Vector3 currentPosition;

    public float sensivity = 10f;
    bool hasTarget;

    // Use this for initialization
    void Start()
    {
        GetComponent<RotateGesture>().StateChanged += OnStateChanged;
    }

    void OnStateChanged(object sender, GestureStateChangeEventArgs e)
    {
        if (!aux.Singleton<FeaturesHlp>.Instance.FlyMode)
            return;

        RotateGesture gesture = sender as RotateGesture;

        switch (e.State)
        {
            case Gesture.GestureState.Possible:
                break;
            case Gesture.GestureState.Began:
                FindTarget();
                break;
            case Gesture.GestureState.Failed:
                break;
            case Gesture.GestureState.Changed:
                hasTarget = true;

                // If the camera is more than one unit from where this handler last left it, the
                // orbit restarts from the camera's real position with a fresh target.
                if (Vector3.Distance(currentPosition, aux.Singleton<AdvancedCamera>.Instance.gameObject.transform.position) > 1)
                {
                    currentPosition = aux.Singleton<AdvancedCamera>.Instance.gameObject.transform.position;
                    FindTarget();
                }
                float distance = Vector3.Distance(currentPosition, target);

                float tPI = 2 * Mathf.PI;
                // Scaling by the orbit circumference means dragging half the screen width gives a
                // sideways step of one circumference before it is projected back onto the sphere;
                // the screen y sign is flipped.
                float rUpDistance = tPI * distance;
                Vector2 rotationDistance;
                rotationDistance.x = 2.0f * gesture.CenterDelta.x * rUpDistance / aux.UnityHelpers.NativeScreenWidth;
                rotationDistance.y = -2.0f * gesture.CenterDelta.y * rUpDistance / aux.UnityHelpers.NativeScreenHeight;

                Vector3 local = aux.UnityHelpers.Camera3d.transform.up * rotationDistance.y - aux.UnityHelpers.Camera3d.transform.right * rotationDistance.x;
         
                Vector3 tempPos = currentPosition + local;
                Vector3 tempFwd = tempPos - target;
                Vector3 pos = target + tempFwd.normalized * distance;
                Vector3 fwd = target - pos;
                Vector3 up = Vector3.Cross(fwd, aux.UnityHelpers.Camera3d.transform.right);

                // Cosine between the new up vector and world up; values between -0.1 and 0.5 mean
                // a tilt of roughly 60 to 96 degrees from upright, and then the vertical part of
                // the step is undone so only the horizontal orbit applies.
                float angle = Vector3.Dot(up, Vector3.up) / up.magnitude / Vector3.up.magnitude;
                
                if (angle > -0.1 && angle < 0.5)
                {
                    tempPos = tempPos - aux.UnityHelpers.Camera3d.transform.up * rotationDistance.y;
                    tempFwd = tempPos - target;
                    pos = target + tempFwd.normalized * distance;
                    fwd = target - pos;
                    up = Vector3.Cross(fwd, aux.UnityHelpers.Camera3d.transform.right);
                }

                aux.Singleton<AdvancedCamera>.Instance.Move(pos - currentPosition);
                AdvancedCamera.SetCameraRotation(fwd, up);
                currentPosition = pos;
                break;
            case Gesture.GestureState.Ended:
                hasTarget = false;
                break;
        }
    }

    void FindTarget()
    {
        Ray ray = aux.UnityHelpers.GetCameraForwardRay().Value;
        Vector3 target = Vector3.zero;
        // On a miss within 1000 units, the target falls back to the point on the forward ray at
        // the camera's distance from the world origin.
        if (aux.UnityHelpers.Raycast(ray, out target, 1000f, 268434431, AdvancedCamera.ignoreTransparentForNav))
        {
            this.target = target;
        }
        else
        {
            GameObject camera = aux.Singleton<AdvancedCamera>.Instance.gameObject;
            this.target = ray.GetPoint(Vector3.Distance(camera.transform.position, Vector3.zero));
        }
    }

    void OnGUI()
    {
        if (hasTarget && pivotTexture != null)
        {
            int width = pivotTexture.width;
            int height = pivotTexture.height;
            float scale = aux.UnityHelpers.ui3Scale;
            // A 32-pixel texture on an 800-wide UI at scale 2 is drawn at x = (800 - 32) * 0.5 * 2
            // = 768 with width 64.
            GUI.DrawTexture(new Rect(
                (aux.UnityHelpers.ui3ScreenWidth - width) * 0.5f * scale,
                (aux.UnityHelpers.ui3ScreenHeight - height) * 0.5f * scale,
                width * scale,
                height * scale),
                pivotTexture);
        }
    }
}
