/*
 * A row view for a single stamp, laid out in one of three list modes: full list, full grid or
 * collapsed. Refresh writes the abbreviation, description and colours, and chooses between a
 * full-width selection background and a circle background. It shows the export or delete toggle,
 * reruns the layout only when the list mode changes, and then places the error button. Pointer
 * down, up and click from the interactive area, the two multi-select toggles and the error button
 * are re-raised as events. Drop events are fired by outside callers.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using aux;
using ui5;
using markup;

namespace ui6 {
	public class StampTypeView : BaseView5 {
		/// <summary>
		/// Inspector-set horizontal positions of the stamp image for each list mode, applied in
		/// RefreshViewMode.
		/// </summary>
		[SerializeField] private int stampImageOffsetInListMode = 36;
		[SerializeField] private int stampImageOffsetInCollapsedMode = 6;
		[SerializeField] public int widthInGridMode = 42;
		[SerializeField] private int stampImageOffsetInGridMode = 3;

		/// <summary>
		/// Right offsets of the description text. They are negative because offsetMax counts from
		/// the right anchor, and the larger one leaves space for the visible error button.
		/// </summary>
		[Header("broken error")]
		[SerializeField] private int textRightOffsetDefault = -60;
		[SerializeField] private int textRightOffsetWithError = -115;

		[SerializeField] RectTransform stampImageContainer;
		[SerializeField] ColorToggle5 selectBackground;
		[SerializeField] Area5 interactiveArea;
		[SerializeField] UnityEngine.UI.Image selectCircleBg;
		[SerializeField] UnityEngine.UI.Image whiteBg;
		[SerializeField] UnityEngine.UI.Image stroke;
		[SerializeField] UnityEngine.UI.Text nameLabel;
		[SerializeField] UnityEngine.UI.Text descLabel;
		[SerializeField] ButtonToggle5 _deleteBtn;
		[SerializeField] ButtonToggle5 _exportButton;
		[SerializeField] Button errorButton;

		/// <summary>
		/// Starts with an empty handler, so FireClick and ToggleSelectHandler can invoke it without
		/// a null check.
		/// </summary>
		public event Action OnClick = () => {};

		public event Action OnMultiselectClick = () => { };

		public event Action<UnityEngine.EventSystems.PointerEventData> OnPointerDownWasOccurred;

		public event Action<UnityEngine.EventSystems.PointerEventData> OnPointerUpWasOccurred;

		public event Action OnDrop;

		public void FireOnDropEvnt() {
			if (this.OnDrop != null) this.OnDrop();
		}

		public event Action OnReadyToDrop;

		public void FireOnReadyToDrop() {
			if (this.OnReadyToDrop != null) this.OnReadyToDrop();
		}

		public event Action OnBrokenClick = () => { };

		void Awake() {
			this.interactiveArea.onPointerDownWasOccurred += this.FireOnPointerDownWasOccurred;
			this.interactiveArea.onPointerClickWasOccurred += (UnityEngine.EventSystems.PointerEventData eventData) => this.FireClick();
			this.interactiveArea.onPointerUpWasOccurred += this.FireOnPointerUpWasOccurred;
			this._deleteBtn.clickCallback += this.ToggleSelectHandler;
			this._exportButton.clickCallback += this.ToggleSelectHandler;

			this.errorButton.onClick.AddListener(this.FireOnErrorClick);
		}

		private StampsListUI.ListMode? lastMode;

		public void Refresh(
			StampsListUI.ListMode layoutMode,
			IStampDataForList stamp,
			bool isSelected,
			ManageStampsUI.ViewMode viewMode,
			bool isMultiSelected,
			bool isBroken)
		{

			this.nameLabel.text = stamp.ABR;
			// Abbreviations longer than two characters get a smaller font: a three-letter one uses
			// size 9 in RobotoBlack, while one or two letters use size 14 in RobotoBold.
			this.nameLabel.fontSize = stamp.ABR.Length > 2 ? 9 : 14;
			this.nameLabel.font = stamp.ABR.Length > 2 ? FontsDef.RobotoBlack : FontsDef.RobotoBold;
			this.descLabel.text = stamp.desc;

			var isFullListMode = layoutMode == StampsListUI.ListMode.FULL_LIST;

			// Selection shows as a full background in list mode and as a circle in grid and
			// collapsed modes.
			bool showBg = isSelected && isFullListMode;
			bool showCircleBg = isSelected && !isFullListMode;

			var colorEnum = stamp.colorEnum;
			bool showWhiteCheckMark = colorEnum == ColorTypeEnum.White;
			Color strokeColor = ColorsDef.ConvertToColor(colorEnum), textColor = strokeColor;

			this.selectBackground.SetState(showBg);
			this.selectCircleBg.enabled = showCircleBg;
			// On the circle background, stroke and text turn white and whiteBg stays off, even for
			// a white stamp.
			if (showCircleBg) {
				showWhiteCheckMark = false;
				strokeColor = Color.white;
				textColor = Color.white;
			} 

			// Export and delete toggles appear only in full-list mode with their matching view
			// mode.
			this._exportButton.gameObject.SetActive(isFullListMode && viewMode == ManageStampsUI.ViewMode.EXPORT);
			this._exportButton.SetState(isMultiSelected && viewMode == ManageStampsUI.ViewMode.EXPORT);
			this._deleteBtn.gameObject.SetActive(isFullListMode && viewMode == ManageStampsUI.ViewMode.DELETE);
			this._deleteBtn.SetState(isMultiSelected && viewMode == ManageStampsUI.ViewMode.DELETE);

			this.whiteBg.enabled = showWhiteCheckMark;
			this.stroke.color = strokeColor;
			this.nameLabel.color = textColor;

			// Layout is rerun only when the mode changes. lastMode starts null, so the first
			// Refresh always runs it.
			if (!this.lastMode.HasValue || this.lastMode.Value != layoutMode) {
				this.lastMode = layoutMode;
				RefreshViewMode(layoutMode);
			}

			RefreshBroken(layoutMode, viewMode, isBroken);
		}

		private static bool CheckSelectMode(ManageStampsUI.ViewMode mode) {
			return mode == ManageStampsUI.ViewMode.EXPORT || mode == ManageStampsUI.ViewMode.DELETE;
		}

		private void RefreshViewMode(StampsListUI.ListMode mode) {
			int? overrideWidth = null;
			int offsetX;
			float anchorMaxX = 1;
			// Grid mode moves anchorMax.x to 0 and sets a fixed width of widthInGridMode (42 by
			// default). The other modes stretch to the parent width with zero side offsets.
			switch (mode) {
				case StampsListUI.ListMode.COLLAPSED:
					offsetX = this.stampImageOffsetInCollapsedMode;
					break;
				case StampsListUI.ListMode.FULL_GRID:
					overrideWidth = this.widthInGridMode;
					anchorMaxX = 0;
					offsetX = this.stampImageOffsetInGridMode;
					break;
				case StampsListUI.ListMode.FULL_LIST:
				default:
					offsetX = this.stampImageOffsetInListMode;
					break;
			}
			var originMax = thisContainer.anchorMax;
			originMax.x = anchorMaxX;
			thisContainer.anchorMax = originMax;
			if (overrideWidth != null) {
				this.thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (float)overrideWidth);
			}
			else {
				var origin = this.thisContainer;
				var theSize = origin.offsetMax;
				theSize = theSize.SetX(0);
				origin.offsetMax = theSize;

				theSize = origin.offsetMin;
				theSize = theSize.SetX(0);
				origin.offsetMin = theSize;
			}

			this.descLabel.gameObject.SetActive(mode == StampsListUI.ListMode.FULL_LIST);

			var imageContainerPos = this.stampImageContainer.anchoredPosition;
			imageContainerPos = imageContainerPos.SetX(offsetX);
			this.stampImageContainer.anchoredPosition = imageContainerPos;
		}

		private void RefreshBroken(StampsListUI.ListMode layoutMode, ManageStampsUI.ViewMode viewMode, bool isBroken) {
			// The error button appears only for broken stamps in full-list mode under regular view
			// mode. The description's right edge then moves from -60 to -115 with the default
			// values.
			bool showButton = isBroken && layoutMode == StampsListUI.ListMode.FULL_LIST && viewMode == ManageStampsUI.ViewMode.REGULAR;
			errorButton.gameObject.SetActive(showButton);

			//set text margin in right			
			var pos = descLabel.rectTransform.offsetMax;
			pos = pos.SetX(showButton ? textRightOffsetWithError : textRightOffsetDefault);
			descLabel.rectTransform.offsetMax = pos;
		}

		void FireClick() {
			this.OnClick();
		}

		void FireOnPointerDownWasOccurred(UnityEngine.EventSystems.PointerEventData eventData) {
			if (this.OnPointerDownWasOccurred != null) this.OnPointerDownWasOccurred(eventData);
		}

		void FireOnPointerUpWasOccurred(UnityEngine.EventSystems.PointerEventData eventData) {
			if (this.OnPointerUpWasOccurred != null) this.OnPointerUpWasOccurred(eventData);
		}

		private void ToggleSelectHandler() {
			this.OnMultiselectClick();
		}

		private void FireOnErrorClick() {
			if (this.OnBrokenClick != null) this.OnBrokenClick();
		}
	}
}
