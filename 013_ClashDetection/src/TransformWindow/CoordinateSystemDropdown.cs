/*
 * A dropdown that lists coordinate positionings as pooled hover buttons and shows the chosen one's
 * localized name in a caption. BuildButtonList replaces every button and its click action, and
 * then resizes the panel. A click collapses the dropdown and stores the positioning through
 * SetSelectedPositioning. Input reaches the buttons through the action list only while the
 * dropdown is expanded.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TransformWindow {
	public class CoordinateSystemDropdown : ui6.DropdownWithCanvas {

		[Header("Coordinate System Dropdown")]
		[SerializeField]
		RectTransform dropdownRT;
		[SerializeField]
		RectTransform buttonsParent;
		[SerializeField]
		SmartHoverTextButton buttonPrefab;
		[SerializeField]
		float maxHeight;
		[SerializeField]
		Text SelectedOptionText;

		float verticalOffset = 12f;
		/// <summary>
		/// Buttons currently spawned from the pool; they are kept here so that DestroyPrevButtons
		/// can recycle them, and their count sets the panel height.
		/// </summary>
		List<SmartHoverTextButton> drawedButtons = new List<SmartHoverTextButton>();
		SmartHoverActionList actionList;

		public vim.Positioning selectedPositioning { get; private set; }
		public bool IsActive => Expanded;


		protected override void Awake() {
			base.Awake();

			// The pool is created before any BuildButtonList call spawns from it.
			buttonPrefab.CreatePool();

			actionList = new SmartHoverActionList();

			// There are no buttons yet, so the height is just verticalOffset (12).
			RefreshSize();
		}

		public void BuildButtonList(List<vim.Positioning> positionings) {
			DestroyPrevButtons();

			for (int i = 0; i < positionings.Count; i++) {
				// The loop-local copy gives each click lambda its own positioning; capturing the
				// shared index instead would make every button see the last value of i.
				var positioning = positionings[i];

				var buttonComponent = buttonPrefab.Spawn(buttonsParent);
				drawedButtons.Add(buttonComponent);
				buttonComponent.SetCaption(aux.UserText.GetLocalizedString(positioning.Name));

				actionList.Add(buttonComponent, () => OnDropdownButtonClicked(positioning));
			}

			RefreshSize();
		}

		void DestroyPrevButtons() {
			// Actions are cleared along with the buttons so that no action stays bound to a
			// recycled button.
			actionList.Clear();

			foreach (var button in drawedButtons) {
				button.Recycle(true);
			}
			drawedButtons.Clear();
		}

		void RefreshSize() {
			// The content holds every button plus a 12-unit margin; for example, three buttons
			// need three element heights plus 12.
			var height = (drawedButtons.Count) * HelperV5.UIElementHeight + verticalOffset;
			buttonsParent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

			// Only the visible dropdown frame is capped at maxHeight; the button container keeps
			// its full height, so extra rows lie outside the frame.
			if (height > maxHeight) {
				height = maxHeight;
			}

			dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
		}

		void OnDropdownButtonClicked(vim.Positioning positioning) {
			Expanded = false;
			this.SetSelectedPositioning(positioning);
		}

		public void SetSelectedPositioning(vim.Positioning positioning) {
			this.selectedPositioning = positioning;

			var localizedPositioningName = aux.UserText.GetLocalizedString(positioning.Name);
			SelectedOptionText.text = localizedPositioningName;
		}

		public override bool Expanded {
			get {
				return base.Expanded;
			}
			// The size is recomputed on each expand, so a list rebuilt while the dropdown was
			// collapsed is measured correctly when it opens.
			set {
				base.Expanded = value;
				if (value) {
					RefreshSize();
				}
			}
		}

		public void Consume(input2.IReusableData inputData) {
			if (IsActive) {
				actionList.Consume(inputData);
			}
		}
		public void Fill(input2.Input2Log log) { }
	}
}
