/*
 * A list row view that shows a name, tints its background while toggled on, and re-raises its
 * button's single and double clicks as its own OnClick and OnDoubleClick events for a presenter to
 * subscribe to.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui6 {
	public interface IViewToggleNameable : IViewPrefab, INameable, IClickable, ITogglable, IHasToggleState, IDoubleClickable {
	}

	public class SelectDocumentElementView6 : BaseView5, IViewToggleNameable {
		[SerializeField] Image background;
		[SerializeField] DoubleClickButton btn;
		[SerializeField] Text label;
		[SerializeField] Color highlightedColor;

		#region IClickable
		public event Action OnClick;
		public event Action OnDoubleClick;
		#endregion

		void Awake() {
			btn.onClick.AddListener(FireClick);
			btn.onDoubleClick.AddListener(FireDoubleClick);
		}

		public void SetName(string name) {
			label.text = name;
		}

		bool state;
		public void Toggle(bool state) {
			this.state = state;
			// Turning off always resets the background to plain white rather than to any earlier
			// colour.
			background.color = state ? highlightedColor : Color.white;
		}
		public bool IsToggled { get { return state; } }

		void FireClick() {
			if (OnClick != null) OnClick();
		}
		void FireDoubleClick() {
			if (OnDoubleClick != null) OnDoubleClick();
		}
	}
}
