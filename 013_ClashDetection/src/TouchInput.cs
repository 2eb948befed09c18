// New in the build: written from its callers (InputmodeSelector, the touch controllers and gestures, the UI areas).
using System.Collections.Generic;
using UnityEngine;
using aux;

/// <summary>
/// The touches of the current frame, read from the platform. Touchable platforms are the mobile
/// ones; elsewhere InputmodeSelector creates the instance only when debugMouse is set.
/// </summary>
public sealed class TouchInput : MonoBehaviour
{
	/// <summary>
	/// One finger on the screen. A reference type, so a gesture that keeps it sees the position
	/// updated in place.
	/// </summary>
	public class Touch
	{
		public int fingerId;
		public TouchPhase phase;
		public Vector2 deltaPosition;
		public int tapCount;
		Vector2 current;

		/// <summary>
		/// Setting a new position keeps the old one as PreviousPosition, which the gestures
		/// measure their movement from.
		/// </summary>
		public Vector2 Position { get => current; set { PreviousPosition = current; current = value; } }
		public Vector2 PreviousPosition { get; private set; }
		public Vector2 position => Position;

		public Touch() { }

		public Touch(UnityEngine.Touch t)
		{
			fingerId = t.fingerId;
			phase = t.phase;
			current = t.position;
			PreviousPosition = t.position - t.deltaPosition;
			deltaPosition = t.deltaPosition;
			tapCount = t.tapCount;
		}
	}

	public static TouchInput Instance => Singleton<TouchInput>.Instance;
	public static TouchInput CreateInstance() => Instance;

	public static bool TouchablePlatform =>
		Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android;

	public static int touchCount => Input.touches.Length;

	public static Touch GetTouch(int index) => new Touch(Input.touches[index]);
}
