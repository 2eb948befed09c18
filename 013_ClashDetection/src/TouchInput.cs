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
    /// One finger on the screen. A reference type: the gestures keep it, compare it by reference and
    /// update its position in place.
    /// </summary>
    public class Touch
    {
        public int fingerId;
        public TouchPhase phase;
        public Vector2 position;
        public Vector2 deltaPosition;
        public int tapCount;

        /// <summary>
        /// Setting a new position keeps the old one as PreviousPosition, which the gestures measure
        /// their movement from.
        /// </summary>
        public Vector2 Position
        {
            get { return position; }
            set { PreviousPosition = position; position = value; }
        }

        /// <summary>
        /// Where the finger was before its last move.
        /// </summary>
        public Vector2 PreviousPosition { get; private set; }

        public Touch(UnityEngine.Touch touch)
        {
            fingerId = touch.fingerId;
            phase = touch.phase;
            position = touch.position;
            deltaPosition = touch.deltaPosition;
            PreviousPosition = touch.position - touch.deltaPosition;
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
