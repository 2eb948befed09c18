using UnityEngine;
using aux;

/// <summary>
/// The touches of the frame, as the gesture code reads them: Unity's touches, copied into the
/// project's own Touch (with the previous position a gesture compares with). Touch input is used
/// on touch platforms; CreateInstance puts its scene object in place there.
/// </summary>
public sealed class TouchInput : MonoBehaviour
{
    /// <summary>
    /// A reference type: a gesture that keeps a touch sees its position updated in place.
    /// </summary>
    public sealed class Touch
    {
        public int fingerId;
        public TouchPhase phase;
        public Vector2 position;
        public Vector2 deltaPosition;
        public int tapCount;

        public Vector2 Position
        {
            get { return position; }
            set { PreviousPosition = position; position = value; }
        }

        /// <summary>
        /// Where the finger was before the last position: the previous frame, or the position
        /// a setter of Position replaced.
        /// </summary>
        public Vector2 PreviousPosition { get; private set; }

        public Touch(UnityEngine.Touch touch)
        {
            fingerId = touch.fingerId;
            phase = touch.phase;
            position = touch.position;
            deltaPosition = touch.deltaPosition;
            tapCount = touch.tapCount;
            PreviousPosition = position - deltaPosition;
        }
    }

    public static TouchInput Instance => Singleton<TouchInput>.Instance;

    public static bool TouchablePlatform => Application.isMobilePlatform;

    public static int touchCount => Input.touchCount;

    public static Touch GetTouch(int index)
    {
        return new Touch(Input.touches[index]);
    }

    public static void CreateInstance()
    {
        if (UnityEngine.Object.FindObjectOfType<TouchInput>() == null)
        {
            new GameObject("TouchInput").AddComponent<TouchInput>();
        }
    }
}
