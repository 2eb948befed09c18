/*
 * A row view for a stamp category in the stamps list. Refresh sets the label, the open, selected
 * and highlighted states, and a type-specific icon, then adjusts the layout for the list mode
 * (collapsed or full) and the view mode (regular, export or delete). Margins, icon position and
 * alignment are recomputed only when the collapsed or multi-select flag changes; the last values
 * are kept in two nullable fields. Clicks on the row, the triangle, the export and delete toggles
 * and the error button are re-raised as events. Drop events are raised by outside callers through
 * the two public Fire methods.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui5;

namespace ui6 {
	public class StampCategoryView : BaseView5 {
		[SerializeField] Button areaBtn;
		[SerializeField] Button triangleAreaBtn;
		[SerializeField] Text label;
		[SerializeField] Image icon;
		[SerializeField] RectTransform textContainer;
		[SerializeField] Toggle5 triangleToggle;
		[SerializeField] RectTransform downBorderRect;
		[SerializeField] ColorToggle5 selectBackground;
		[SerializeField] ColorToggle5 highlightIcon;
		[SerializeField] ButtonToggle5 _deleteBtn;
		[SerializeField] ButtonToggle5 _exportButton;
		RectTransform iconRect;
		[Header("icons")]
		[SerializeField] Sprite copyIcon;
		[SerializeField] Sprite recentIcon;
		[SerializeField] Sprite regularIcon;
		[SerializeField] Sprite noCategoryIcon;

		[Header("broken error")]
		[SerializeField] Button errorButton;

		/// <summary>
		/// Null until the first Refresh, which forces the first layout pass.
		/// </summary>
		private bool? lastModeIsCollapsed;
		private bool? lastModeIsMultiSelect;

		private const float borderLeftOffset = 36f;

		private const float textOffsetLeft_CollapsedMode = 6f;
		private const float textOffsetRight_CollapsedMode = 12f;

		private const float textOffsetLeft_FullMode = 65f;
		private const float textOffsetRight_FullMode = 12f;

		private const float textOffsetLeft_Selected = 65f;
		private const float textOffsetRight_Selected = 60f;

		private const float iconOffsetInCollapsedMode = 18f;
		private const float iconOffsetInFullMode = 29f;

		public event Action OnClick;

		public event Action OnTriangleClick;

		public event Action OnMultiselectClick;

		public event Action OnDrop;

		public void FireOnDropEvnt() {
			if (OnDrop != null) OnDrop();
		}

		public event Action OnReadyToDrop;

		public void FireOnReadyToDrop() {
			if (OnReadyToDrop != null) OnReadyToDrop();
		}

		public event Action OnBrokenClick;

		void Awake() {
			iconRect = icon.rectTransform;

			areaBtn.onClick.AddListener(FireClick);
			triangleAreaBtn.onClick.AddListener(TriangleBtn_clickCallback);
			// Both multi-select toggles raise the same OnMultiselectClick; listeners tell export
			// from delete by the current view mode.
			_deleteBtn.clickCallback += FireMultiselectClick;
			_exportButton.clickCallback += FireMultiselectClick;

			errorButton.onClick.AddListener(FireOnErrorClick);
		}

		public void Refresh(StampsListUI.ListMode layoutMode, StampCategoryType type, string categoryName, bool isOpen,
			bool isSelected, bool isHighlighted, ManageStampsUI.ViewMode viewMode, bool isMultiselected, bool isBroken)
		{
			label.text = categoryName;

			triangleToggle.SetState(isOpen);
			selectBackground.SetState(isSelected);
			highlightIcon.SetState(isHighlighted);

			//Icon in Collapsed Mode depend on Type
			var targetIcon = regularIcon;
			// Regular and any other type keep regularIcon.
			switch (type) {
				case StampCategoryType.Copy:
					targetIcon = copyIcon;
					break;
				case StampCategoryType.Recent:
					targetIcon = recentIcon;
					break;
				case StampCategoryType.NoCategory:
					targetIcon = noCategoryIcon;
					break;
			}

			icon.sprite = targetIcon;

			var isCollapsedMode = layoutMode == StampsListUI.ListMode.COLLAPSED;
			// Export and delete both count as multi-select; only REGULAR does not.
			var isMultiSelectMode = viewMode != ManageStampsUI.ViewMode.REGULAR;

			//refresh margins and pivots (RefreshViewMode)
			if (!lastModeIsCollapsed.HasValue || lastModeIsCollapsed.Value != isCollapsedMode
			                                  || !lastModeIsMultiSelect.HasValue || lastModeIsMultiSelect.Value != isMultiSelectMode) {

				lastModeIsCollapsed = isCollapsedMode;
				lastModeIsMultiSelect = isMultiSelectMode;

				RefreshViewMode(isCollapsedMode, isMultiSelectMode);
			}

			// The export and delete toggles are visible only in the full layout under their own
			// view mode, and their checked state follows isMultiselected in that mode.
			_exportButton.gameObject.SetActive(!isCollapsedMode && viewMode == ManageStampsUI.ViewMode.EXPORT);
			_exportButton.SetState(isMultiselected && viewMode == ManageStampsUI.ViewMode.EXPORT);
			_deleteBtn.gameObject.SetActive(!isCollapsedMode && viewMode == ManageStampsUI.ViewMode.DELETE);
			_deleteBtn.SetState(isMultiselected && viewMode == ManageStampsUI.ViewMode.DELETE);

			//show/hide icon and text
			var showIcon = type != StampCategoryType.Regular;
			// In the full layout the icon always shows. In the collapsed layout it shows only for
			// non-regular types, and the text hides exactly when the icon shows: a collapsed
			// Recent category shows only its icon, a collapsed Regular one only its text.
			icon.gameObject.SetActive(!isCollapsedMode || showIcon);
			textContainer.gameObject.SetActive(!(isCollapsedMode && showIcon));

			RefreshBroken(layoutMode, viewMode, isBroken);
		}

		private void FireMultiselectClick() {
			if (OnMultiselectClick != null) OnMultiselectClick();
		}

		private void RefreshViewMode(bool isCollapsedMode, bool isMultiselect) {
			label.alignment = isCollapsedMode ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;

			var min = downBorderRect.offsetMin;
			// Collapsed rows run the bottom border to the left edge; full rows start it 36 units
			// in.
			min = min.SetX((isCollapsedMode ? 0 : borderLeftOffset));
			downBorderRect.offsetMin = min;

			UpdateTextMargins(isCollapsedMode, isMultiselect);

			var iconPos = iconRect.anchoredPosition;
			iconPos = iconPos.SetX(isCollapsedMode ? iconOffsetInCollapsedMode : iconOffsetInFullMode);
			iconRect.anchoredPosition = iconPos;

			triangleToggle.gameObject.SetActive(!isCollapsedMode);
		}

		private void RefreshBroken(StampsListUI.ListMode layoutMode, ManageStampsUI.ViewMode viewMode, bool isBroken) {
			// The error button appears only for broken categories in the full list under regular
			// view mode.
			bool showButton = isBroken && layoutMode == StampsListUI.ListMode.FULL_LIST && viewMode == ManageStampsUI.ViewMode.REGULAR;
			errorButton.gameObject.SetActive(showButton);
		}

		private void UpdateTextMargins(bool isCollapsedMode, bool isMultiselect) {
			float offsetLeft, offsetRight;

			// The collapsed case is checked before multi-select. A multi-select full row widens
			// the right margin from 12 to 60, while the left stays at 65.
			if (isCollapsedMode) {
				offsetLeft = textOffsetLeft_CollapsedMode;
				offsetRight = textOffsetRight_CollapsedMode;
			} else if (isMultiselect) {
				offsetLeft = textOffsetLeft_Selected;
				offsetRight = textOffsetRight_Selected;
			} else {
				offsetLeft = textOffsetLeft_FullMode;
				offsetRight = textOffsetRight_FullMode;
			}

			var min = textContainer.offsetMin;
			min = min.SetX(offsetLeft);
			textContainer.offsetMin = min;

			var max = textContainer.offsetMax;
			// offsetMax is measured from the right anchor, so the right margin is applied as a
			// negative x.
			max = max.SetX(-offsetRight);
			textContainer.offsetMax = max;
		}

		void FireClick() {
			if (OnClick != null) OnClick();
		}

		void TriangleBtn_clickCallback() {
			if (OnTriangleClick != null) OnTriangleClick();
		}

		void FireOnErrorClick() {
			if (OnBrokenClick != null) OnBrokenClick();
		}
	}
}
