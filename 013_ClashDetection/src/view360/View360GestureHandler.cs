using UnityEngine;
using aux;

namespace view360
{
	/// <summary>
	/// Turns drag, wheel, pinch and button input into panorama rotation and zoom, with momentum
	/// that decays after input stops.
	/// </summary>
	public class View360GestureHandler : MonoBehaviour, IGestureHandler, IZoomButtonsHandler
	{
		// ASSUME: View360 works in one mobile devices, so most of the time, targetFrameRate > 0,
		// Since 30 FPS was defined as the default fixed game frame rate, that was used as the assumed value.
		private const int DEFAULT_ASSUMED_FRAME_RATE = 30;

		// ASSUME: Below this distance, the rotation delta is treated as zero by the controller
		private const float MIN_ROTATION_DELTA_SQR = 0.03f;
		/// <summary>
		/// Smallest field-of-view step, in degrees, still applied during fade-out.
		/// </summary>
		private const float MIN_FOV_DELTA = 0.03f;

		[SerializeField]
		[Range(1, 10)]
		private float zoomMagnitude = 10;
		[SerializeField]
		[Range(0.5f, 1)]
		private float zoomDampenFactor = 0.8f;
		[SerializeField]
		[Range(0, 1)]
		private float zoomFixedStepDelta = 0.1f;
		[SerializeField]
		[Range(0, 10)]
		private float zoomTouchDeltaFactor = 2;
		[SerializeField]
		[Range(0, 10)]
		private float zoomMouseWheelDeltaFactor = 1.5f;
		[SerializeField]
		[Range(1, 30)]
		private float zoomMaxDelta = 10;

		[SerializeField]
		[Range(0.5f, 1)]
		private float lookDampenFactor = 0.8f;

		private View360Controller view360Controller;

		// These vars serve the momentum feature
		private Vector2 lastRotationDelta = Vector2.zero;
		private float lastFovDelta = 0f;
		private bool isDragging = false;
		private bool isZooming = false;

		public bool BlockMouseDown(Vector2 mouse) { return false; }

		private void Start()
		{
			view360Controller = Singleton<View360Controller>.Instance;
		}

		private void Update()
		{
			// Fractional frames support
			// EX.: Process partial changes not applied in the last frame (since it didn't complete a full frame),
			//      that will start applying in the present frame.
			//      Repeats until the integer part of the delta is zero.
			//      The remaining fraction after the last full iteration scales the dampening of the present frame.
			float assumedFrameRate = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / DEFAULT_ASSUMED_FRAME_RATE;
			float deltaTime = Time.deltaTime;
			// Each full frame of elapsed time applies one full-strength decay step. For example,
			// at a 30 FPS target and deltaTime 0.08, two steps run, then a final step at strength
			// 0.4.
			while (deltaTime > assumedFrameRate)
			{
				deltaTime -= assumedFrameRate;
				TryProcessDragFadeOut(1);
				TryProcessZoomFadeOut(1);
			}
			float dampenStrengthFactor = (deltaTime / assumedFrameRate);

			TryProcessDragFadeOut(dampenStrengthFactor);
			TryProcessZoomFadeOut(dampenStrengthFactor);

			// Cleared every frame, so momentum starts on the first frame without input.
			isDragging = false;
			isZooming = false;
		}

		private void TryProcessDragFadeOut(float dampenStrengthFactor)
		{
			// Drag fade out process
			if (!isDragging && lastRotationDelta.sqrMagnitude > 0)
			{
				float lerpFactor = (1 - lookDampenFactor);
				lerpFactor *= dampenStrengthFactor;
				// At strength 1 with a 0.8 factor, the delta shrinks to 80% per step.
				lastRotationDelta *= (1 - lerpFactor);

				if (lastRotationDelta.sqrMagnitude < MIN_ROTATION_DELTA_SQR)
				{
					lastRotationDelta = Vector2.zero;
				}
				else
				{
					view360Controller.ModifyRotation(lastRotationDelta);
				}
			}
		}

		private void TryProcessZoomFadeOut(float dampenStrengthFactor)
		{
			// Zoom fade out process
			if (!isZooming && !Mathf.Approximately(lastFovDelta, 0f))
			{
				float lerpFactor = (1 - zoomDampenFactor);
				lerpFactor *= dampenStrengthFactor;
				lastFovDelta *= (1 - lerpFactor);

				if (lastFovDelta > -MIN_FOV_DELTA && lastFovDelta < MIN_FOV_DELTA) // min abs value
				{
					lastFovDelta = 0f;
				}
				else
				{
					view360Controller.ModifyFieldOfView(lastFovDelta);
				}
			}
		}

		/// <summary>
		/// Clears momentum so the view does not keep drifting when it is enabled again.
		/// </summary>
		private void OnDisable()
		{
			lastRotationDelta = Vector2.zero;
			lastFovDelta = 0f;
			isDragging = false;
			isZooming = false;
		}

		/// <summary>
		/// Splits the drag into vertical and horizontal angles using a point at the old x and new
		/// y. This makes the rotation match the on-screen motion whatever the field of view.
		/// </summary>
		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			isDragging = true;

			Vector2 previousPos = mouseFrom;
			Vector2 currentPos = mouseFrom + delta;
			Vector2 aligned = new Vector2(previousPos.x, currentPos.y);
			Ray previousMouseDir = view360Controller.ScreenPointToRay(previousPos);
			Ray currentMouseDir = view360Controller.ScreenPointToRay(currentPos);
			Ray alignedDir = view360Controller.ScreenPointToRay(aligned);
			float vertDelta = Vector3.Angle(previousMouseDir.direction, alignedDir.direction);
			if (previousPos.y > aligned.y)
			{
				vertDelta *= -1;
			}

			float horzDelta = Vector3.Angle(currentMouseDir.direction, alignedDir.direction);
			if (currentPos.x > aligned.x)
			{
				horzDelta *= -1;
			}

			// Stored as momentum for the fade-out once dragging stops.
			lastRotationDelta = new Vector2(vertDelta, horzDelta);
			view360Controller.ModifyRotation(lastRotationDelta);
		}

		#region IGestureHandler implementation
		// Drag
		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			Drag(mouseFrom, delta);
			return true;
		}

		public void FinishDrag() { }

		// Misc
		public void Fit() { }

		// Mouse events
		public bool Hover(Vector2 mouse)
		{
			CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
			return true;
		}

		public bool Press(Vector2 mouse)
		{
			CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
			return true;
		}

		public bool Click(Vector2 mouse) { return true; }
		public bool DoubleClick(Vector2 mouse) { return true; }
		#endregion

		#region View360 and Touch specific events
		public bool ZoomGesture(Vector2 center, float value)
		{
			// Negated so that spreading fingers or scrolling up narrows the field of view, which
			// zooms in.
			HandleZoom(-value * zoomTouchDeltaFactor);
			return true;
		}

		public bool Wheel(Vector2 center, float value)
		{
			HandleZoom(-value * zoomMouseWheelDeltaFactor);
			return true;
		}
		#endregion

		#region IZoomButtonHandler implementation
		public void ZoomIn() { HandleZoom(-zoomFixedStepDelta);	}
		public void ZoomOut() { HandleZoom(zoomFixedStepDelta); }

		private void HandleZoom(float delta)
		{
			isZooming = true;
			// For example, a wheel value of 1 with factor 1.5 and magnitude 10 gives 15, clamped
			// to 10 degrees.
			lastFovDelta = Mathf.Clamp(delta * zoomMagnitude, -zoomMaxDelta, zoomMaxDelta);
			view360Controller.ModifyFieldOfView(lastFovDelta);
		}
		#endregion
	}
}
