/*
 * Adds the required Area5 component to a MultiState5, looked up in Awake and exposed as Area.
 */
namespace ui5 {
	using UnityEngine;

	[RequireComponent(typeof(Area5))]
	public sealed class MultistateArea5: MultiState5 {

		public Area5 Area { get; private set; }

		protected override void Awake() {
			base.Awake();
			Area = GetComponent<Area5>();
		}

	}
}
