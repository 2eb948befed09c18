/*
 * Applies the sizes a SizeChanger asks for by writing both the minimum and the preferred size of
 * the required LayoutElement, so a parent layout treats the value as both floor and preferred
 * size. The element is looked up in Start before the base Start runs, and again in OnValidate.
 */
namespace ui5 {
	using UnityEngine;
	using UnityEngine.UI;

	[RequireComponent(typeof(LayoutElement))]
	public sealed class LayoutChanger: SizeChanger {

		LayoutElement layoutElement;

		protected override void Start () {
			layoutElement = GetComponent<LayoutElement>();
			base.Start();
		}

		protected override void ChandeWidth(float value) {
			layoutElement.minWidth = value;
			layoutElement.preferredWidth = value;
		}

		protected override void ChandeHeight(float value) {
			layoutElement.minHeight = value;
			layoutElement.preferredHeight = value;
		}

		private void OnValidate () {
			this.layoutElement = GetComponent<LayoutElement>();
		}
	}
}
