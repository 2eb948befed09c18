/*
 * Mode picker for the ruler: a list of toggle buttons, each tied to an edit strategy and a units
 * selector, plus a new-ruler button. Clicking a button or calling SetMode turns off the previous
 * entry and hides its units selector. It then raises ModeChangedEvent with the new strategy and
 * shows the new entry's selector.
 */
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace RulerSystem {
	public sealed class RulerView : MonoBehaviour {
		/// <summary>
		/// Both events start with empty handlers so they can be raised with no subscribers.
		/// </summary>
		public event Action NewRulerEvent = () => { };
		public event Action<RulerEditStrategy> ModeChangedEvent = a => {};

		[SerializeField] private Button _newButton;
		[SerializeField] private List<SelectModeButtonData> _modesDataList = new List<SelectModeButtonData>();
		private SelectModeButtonData _lastSelected;

		[Serializable]
		sealed class SelectModeButtonData {
			public RulerEditStrategy EditorStrategy => _rullerMode;
			[SerializeField] private RulerEditStrategy _rullerMode;
			public ButtonToggle5 ToggleButton => _toggleButton;
			[SerializeField] private ButtonToggle5 _toggleButton;
			public UnitsSelectorBase UnitsSelector => _unitsSelector;
			[SerializeField] private UnitsSelectorBase _unitsSelector;
		}

		private void Awake() {
			_newButton.onClick.AddListener(() => { NewRulerEvent(); });
			_modesDataList.ForEach(x => {
				x.ToggleButton.clickCallback += () => { ToggleClickHandler(x); };
			});
		}

		public void SetMode(RulerEditStrategy strategy) {
			// A null or destroyed strategy is ignored, as is the one already selected.
			if (!strategy) {
				return;
			}
			
			if (_lastSelected != null && Equals(_lastSelected.EditorStrategy, strategy)) {
				return;
			}

			foreach (var pData in _modesDataList) {
				if (Equals(pData.EditorStrategy, strategy)) {
					ToggleClickHandler(pData);
				}
			}
		}

		private void ToggleClickHandler(SelectModeButtonData data) {
			// Toggle flips the button state, so the previous button is flipped off before the new
			// one is flipped on.
			if (_lastSelected != null) {
				_lastSelected.ToggleButton.Toggle();
				_lastSelected.UnitsSelector.gameObject.SetActive(false);
			}
			_lastSelected = data;
			ModeChangedEvent(data.EditorStrategy);
			data.ToggleButton.Toggle();
			data.UnitsSelector.gameObject.SetActive(true);
		}
	}
}
