/*
 * Makes Return or keypad Enter press the target button while this InputField is the selected and
 * visible object.
 */
namespace ui5 {
	using UnityEngine;
	using UnityEngine.UI;
	using UnityEngine.EventSystems;

	[RequireComponent(typeof(InputField))]
	public sealed class ReturnKeyHandler: MonoBehaviour {

		[SerializeField]
		private Button target;

		public InputField Holder { get; private set;}

		private void Start() {
			Holder = GetComponent<InputField>();
			// With no target the component disables itself, so LateUpdate never runs without a
			// button to press.
			enabled = target != null;
		}

		private void LateUpdate() {
			// The key is read only when the event system has this input field selected, so other
			// fields on screen do not trigger the button.
			if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject != Holder.gameObject) return;
			if (!UIHelper.IsVisible(Holder)) return;

			if (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter)) return;

			target.onClick.Invoke();
		}
	}

}
