/*
 * Runs a radio group over a fixed, inspector-assigned list of RadioGroupItem5 whose ulong ids
 * serve as the models. Awake collects the ids, hooks every item up, and can set each item's
 * sibling index to its position in the list. Repaint marks as selected every item whose Id equals
 * SelectedItem.
 */
namespace ui5 {
	using System.Collections.Generic;
	using UnityEngine;

	public sealed class RadioGroup5: RadioGroupBase5<ulong> {
		[SerializeField]
		private bool reassignSiblingIndexesInAwake = true;
		[SerializeField]
		private List<RadioGroupItem5> elements;
		[SerializeField]
		private bool doesSelectItemOnClick;

		protected override void Awake() {
			base.Awake();

			var tmp = new List<ulong>();
			foreach (RadioGroupItem5 element in elements) {
				// Null entries are skipped here, in GetView, in Rearrage and in Repaint.
				if (element == null) continue;

				ulong id = element.Id;
				tmp.Add(id);
				Initialize(element);
			}
			models = tmp;

			if (reassignSiblingIndexesInAwake) {
				Rearrage();
			}
		}

		public RadioGroupItem5 GetView(ulong id) {
			if (elements == null || elements.Count == 0) return null;

			foreach (RadioGroupItem5 view in elements) {
				if (view != null && view.Id == id) return view;
			}

			return null;
		}

		/// <summary>
		/// When doesSelectItemOnClick is set, the selection changes before the click event is
		/// raised, so click handlers already see the new SelectedItem.
		/// </summary>
		protected override void OnActionHandler(ulong model) {
			if (doesSelectItemOnClick) {
				SelectedItem = model;
			}

			base.OnActionHandler(model);
		}

		private void Rearrage() {
			for (int i = 0; i < elements.Count; i++) {
				if (elements[i] == null) continue;

				// The index i counts null entries too, so each item keeps its exact list position.
				elements[i].SiblingIndex.Value = i;
			}
		}

		protected override void Repaint() {
			if (!UIHelper.IsVisible(Holder)) return;

			foreach (RadioGroupItem5 element in elements) {
				if (element == null) continue;

				// Items that share an id are selected together. SelectedItem starts at 0, so an
				// item with Id 0 shows as selected until something else is chosen.
				element.IsSelected.Value = (element.Id == SelectedItem);
			}
		}
	}
}
