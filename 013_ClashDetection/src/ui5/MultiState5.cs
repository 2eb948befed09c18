/*
 * Holds an integer state. Each change is pushed to every linked MultiState5, then RefreshView runs
 * and OnChanged fires.
 */
namespace ui5 {
	using System;
	using System.Collections.Generic;
	using UnityEngine;

	public class MultiState5: MonoBehaviour {
		public event Action OnChanged;
		public int State {
			get { return _state; }
			set {
				if (_state == value) return;
				// The state is stored before it is pushed on, so links that point back to this
				// object stop at the equality check instead of looping.
				_state = value;
				foreach (MultiState5 item in linked) item.State = _state;

				RefreshView();
				OnChanged?.Invoke();
			}
		}

		[SerializeField]
		protected List<MultiState5> linked;
		[SerializeField]
		private int _state = 0;

		protected virtual void Awake() { }

		protected virtual void Start() { }

		/// <summary>
		/// Runs in the editor as well, filling in a missing list and pushing the serialized state
		/// to linked items.
		/// </summary>
		protected virtual void OnValidate() {
			if (linked == null) {
				linked = new List<MultiState5>();
			}
			foreach (MultiState5 item in linked) {
				item.State = this.State;
			}
			RefreshView();
		}

		protected virtual void RefreshView() { }

	}
}
