/*
 * Uses a serialized ulong id as the item's model, defaulting to ulong.MaxValue. Assigning a
 * different id requests a repaint, and Id reads the same value.
 */
namespace ui5 {
	using UnityEngine;

	public class RadioGroupItem5: BaseRadioGroupItem5<ulong> {

		public ulong Id { get { return _id; } }

		public override ulong Model {
			get { return _id; }
			set {
				if (_id == value) return;

				_id = value;
				FireRepaintRequest();
			}
		}

		[SerializeField]
		private ulong _id = ulong.MaxValue;

		protected override void Repaint(ulong model) {
		}
	}
}
