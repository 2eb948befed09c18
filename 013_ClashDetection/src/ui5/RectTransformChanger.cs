/*
 * Applies the sizes a SizeChanger asks for to its own RectTransform through
 * SetSizeWithCurrentAnchors, which changes sizeDelta so the rect gets that size under its current
 * anchors. The transform is cached in Start before the base Start is called.
 */
namespace ui5 {
	using UnityEngine;

	[RequireComponent(typeof(RectTransform))]
	public sealed class RectTransformChanger : SizeChanger {

		RectTransform rectTransform;

		protected override void Start () {
			rectTransform = transform as RectTransform;
			base.Start();
		}

		protected override void ChandeWidth(float value) {
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, value);
		}

		protected override void ChandeHeight(float value) {
			rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, value);
		}

	}
}
