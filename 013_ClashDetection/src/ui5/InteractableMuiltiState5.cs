/*
 * Adds the required CanvasGroup's interactable flag to a MultiState5. Before Awake finds the
 * group, reading gives false and writing does nothing.
 */
namespace ui5 {
	using UnityEngine;

	[RequireComponent(typeof(CanvasGroup))]
	public class InteractableMuiltiState5: MultiState5 {

		public bool Interactable {
			get { return canvasGroup != null && canvasGroup.interactable; }
			set { if (canvasGroup != null) canvasGroup.interactable = value; }
		}
		
		private CanvasGroup canvasGroup;

		protected override void Awake() {
			base.Awake();
			this.canvasGroup = base.GetComponent<CanvasGroup>();
		}

	}
}
