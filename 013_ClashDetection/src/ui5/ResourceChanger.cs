/*
 * Shows the standalone object and hides the tablet object, or the reverse, depending on whether
 * the device is treated as a tablet.
 */
namespace ui5 {
	using UnityEngine;

	public sealed class ResourceChanger: DataChanger {

		[HeaderAttribute("Elements")]
        [SerializeField]
		private GameObject standalongElement;
		[SerializeField]
		private GameObject tabletElement;

		protected override void ChangeData(bool isTabletDevice) {
			standalongElement?.SetActive(!isTabletDevice);
			tabletElement?.SetActive(isTabletDevice);
		}
	}
}
