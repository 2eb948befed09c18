/*
 * A SpriteToggle5 that also rotates rotationBody to onRotation or offRotation, as Euler angles, on
 * every RefreshView. It falls back to its own RectTransform when no body is assigned.
 */
namespace ui5 {
	using UnityEngine;

	public class RotatedImageToggle5: SpriteToggle5 {

		[HeaderAttribute("Rotation")]
		[SerializeField]
		private RectTransform rotationBody;
		[SerializeField]
		private Vector3 offRotation;
		[SerializeField]
		private Vector3 onRotation;

		protected override void Awake() {
			base.Awake();
			if (rotationBody == null) rotationBody = base.GetComponent<RectTransform>();
		}

		protected override void RefreshView() {
			base.RefreshView();

			rotationBody.localRotation = _state? Quaternion.Euler(onRotation) : Quaternion.Euler(offRotation);
		}
	}
}
