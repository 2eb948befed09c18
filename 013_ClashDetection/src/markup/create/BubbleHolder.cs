/*
 * Owns one 3D issue bubble, instantiated from the stamp prefab when stamp data is given and from
 * the marker prefab otherwise. Awake combines evented boolean flags: the bubble is shown when
 * IsVisible is set, unless auto-hide is on and the bubble is near the camera. It animates only
 * while shown and IsAnimating is set. The flag handlers, Position, SetPosition and Raycast
 * dereference bubble, so RefreshBubble must create one before they run.
 */
using aux;
using UnityEngine;

namespace markup.create
{
	public class BubbleHolder : MonoBehaviour
	{
		[SerializeField]
		SceneIssuePositionningGO markerPrefab;
		[SerializeField]
		SceneStampPositionningGO stampPrefab;

		private EventedProperty<bool> IsAnimating = new EventedProperty<bool>();
		private EventedProperty<bool> IsVisible = new EventedProperty<bool>();
		private EventedProperty<bool> BehaviourOn = new EventedProperty<bool>();
		private EventedProperty<bool> IsBubbleCloseToCamera = new EventedProperty<bool>();
		private AllTrueProps bubbleVisiblity;
		private AllTrueProps bubbleAnimatingFlags;
		private StampsHelper.StampBubbleData? stampData;

		public bool isStampPin { get { return stampData.HasValue; } }

		private I3DIssueBubble bubble { get; set; }

		public Vector3 Position { get { return bubble.Position; } }

		public void Awake()
		{
			var metAutoHideCondition = new AllTrueProps(BehaviourOn, IsBubbleCloseToCamera);
			// Visible = IsVisible AND NOT (BehaviourOn AND IsBubbleCloseToCamera).
			bubbleVisiblity = new AllTrueProps(IsVisible, new PropertyNot(metAutoHideCondition));
			bubbleVisiblity.OnChanged += RefreshBubbleVisibility;

			// Animation requires the bubble to be visible, so a hidden bubble stops animating even
			// while IsAnimating stays true.
			bubbleAnimatingFlags = new AllTrueProps(bubbleVisiblity, IsAnimating);
			bubbleAnimatingFlags.OnChanged += RefreshBubbleAnimation;
		}

		/// <summary>
		/// recreate bubble and restore it's position
		/// </summary>
		public void RefreshBubble(StampsHelper.StampBubbleData? stampData = null)
		{
			this.stampData = stampData;
			// The old position is captured before destruction so the new instance appears in the
			// same place. With no previous bubble, the new one keeps its prefab position.
			var pos = bubble == null ? null : (Vector3?)bubble.Position;
			DestoyBubble();
			CreateBubbleAndRefresh();
			if (pos.HasValue)
				SetPosition(pos.Value);
		}

		public void DestoyBubble()
		{
			if (bubble != null)
			{
				bubble.DestorySelf();
				bubble = null;
			}
		}

		private void CreateBubbleAndRefresh()
		{
			bubble = CreateBubble(stampData);
			// The new instance is synced to the current flags immediately, because OnChanged fires
			// only when a flag changes.
			RefreshBubbleVisibility(bubbleVisiblity.Value);
			RefreshBubbleAnimation(bubbleAnimatingFlags.Value);
		}


		public void SetPosition(Vector3 pos)
		{
			bubble.SetPosition(pos);
			// Close means within one unit of the camera, since a squared distance below 1 means a
			// distance below 1.
			IsBubbleCloseToCamera.Value = (UnityHelpers.CameraTransform.position - bubble.Position).sqrMagnitude < 1f;
			if (BehaviourOn.Value && IsBubbleCloseToCamera.Value)
			{
				// With auto-hide on and the bubble near the camera, the bubble is moved onto the
				// camera position. It is hidden in that state anyway.
				bubble.SetPosition(UnityHelpers.CameraTransform.position);
			}

			bubble.RotateOnCamera();
		}

		private void RefreshBubbleVisibility(bool visible)
		{
			bubble.SetVisible(visible);
			DisableScreenshot.Call();
		}

		private void RefreshBubbleAnimation(bool anim)
		{
			if (anim)
			{
				bubble.StartScaleAnimation();
			}
			else
			{
				bubble.StopScaleAnimation();
			}
		}

		public void ToggleBehaviour_HideOnCloseToCamera(bool hideWhenCloseToCamera)
		{
			BehaviourOn.Value = hideWhenCloseToCamera;
		}

		public void SetAnimationState(bool animating)
		{
			IsAnimating.Value = animating;
		}

		public bool IsCloseToCamera()
		{
			return IsBubbleCloseToCamera.Value;
		}

		public void SetVisible(bool value)
		{
			IsVisible.Value = value;
		}

		private I3DIssueBubble CreateBubble(StampsHelper.StampBubbleData? stampData)
		{
			I3DIssueBubble prefabInstance;
			if (stampData.HasValue)
			{
				var james = Object.Instantiate(stampPrefab);
				// The stamp instance is refreshed with the ABR value and colour from the stamp
				// data before use.
				james.Refresh(stampData.Value.ABR, stampData.Value.color);
				prefabInstance = james;
			}
			else
			{
				prefabInstance = Object.Instantiate(markerPrefab);
			}
			return prefabInstance;
		}

		public bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane)
		{
			return bubble.Raycast(ray, out hit, farClipPlane);
		}

		public void SetColliderMultiplier(float mul)
		{
			bubble.SetColliderMultiplier(mul);
		}
	}
}
