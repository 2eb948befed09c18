/*
 * Dropdown panel holding a search field, a clear-selection row, an empty-state caption, bottom
 * buttons and an item list. Button clicks and search edits are forwarded as events, and the panel
 * sizes itself from whichever sections are active. Opening it enables the canvas and the list
 * builder, refreshes the canvas and focuses the search field.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
	public class ListInfoPickerDropdown : ui6.Dropdown
	{
		public event Action OnResetClicked;
		public event Action OnCancelClicked;
		public event Action OnApplyClicked;
		public event Action OnClearSelectionClicked;
		public event Action<string, bool> OnSearchViewValueChanged;

		/// <summary>
		/// The height cap RefreshHeight uses when no positive override is passed in.
		/// </summary>
		[SerializeField] float maxAllowedHeight = 600;
		/// <summary>
		/// The clear-selection row counts with this fixed height rather than its rect height.
		/// </summary>
		[SerializeField] float clearSelectionHeight = 33;
		
		[Header("ListInfoPickerDropdown")]
		[SerializeField] RectTransform rt = null;
		[SerializeField] Canvas canvas = null;
		[SerializeField] VerticalLayoutGroup dropdownLayout = null;
		[SerializeField] RectTransform searchHolder = null;
		[SerializeField] ui6.SimpleFilterViewImpl6 searchView = null;
		[SerializeField] RectTransform clearSelectionHolder = null;
		[SerializeField] Button clearSelectionBtn = null;
		[SerializeField] HorizontalLayoutGroup emptyViewHolder = null;
		[SerializeField] ZText emptyViewLabel = null;
		[SerializeField] RectTransform bottomBarHolder = null;
		[SerializeField] Button resetBtn = null;
		[SerializeField] Button cancelBtn = null;
		[SerializeField] Button applyBtn = null;
		[SerializeField] ui6.CustomHeightListBuilder5 listBuilder = null;

		public RectTransform RectTransform => rt;
		public ui6.CustomHeightListBuilder5 ListBuilder => listBuilder;

		void Awake()
		{
			resetBtn.onClick.AddListener(() => OnResetClicked?.Invoke());
			cancelBtn.onClick.AddListener(() => OnCancelClicked ?.Invoke());
			applyBtn.onClick.AddListener(() => OnApplyClicked ?.Invoke());
			clearSelectionBtn.onClick.AddListener(() => OnClearSelectionClicked ?.Invoke());
			// ClearSearch defaults to silent, and the silent path of SetSearchValue re-adds the
			// handler, so this call is what first subscribes DispatchFilterValueChange.
			ClearSearch();
		}

		public override bool Expanded
		{
			get
			{
				return base.Expanded;
			}
			set
			{
				base.Expanded = value;
				listBuilder.IsActive = value;
				canvas.enabled = value;
				if(value)
				{
					HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
					TryFocusSearch();
				}
			}
		}

		public void SetEmptyViewCaption(string caption)
		{
			bool isActive = !string.IsNullOrEmpty(caption);
			emptyViewHolder.gameObject.SetActive(isActive);
			emptyViewLabel.text = caption;
		}

		public void SetClearSelectionButtonActive(bool isActive)
		{
			clearSelectionHolder.gameObject.SetActive(isActive);
		}
		
		public void SetBottomBarButtonsActive(bool showReset, bool showCancel, bool showApply)
		{
			resetBtn.gameObject.SetActive(showReset);
			cancelBtn.gameObject.SetActive(showCancel);
			applyBtn.gameObject.SetActive(showApply);

			bool showAny = showReset || showCancel || showApply;
			bottomBarHolder.gameObject.SetActive(showAny);
		}

		/// <summary>
		/// In silent mode the handler is detached around the assignment and then attached again, so
		/// it ends up subscribed; in non-silent mode the change is dispatched as usual.
		/// </summary>
		public void SetSearchValue(string str, bool silent = true)
		{
			if(silent)
				searchView.OnFilterValueChanged -= DispatchFilterValueChange;
			searchView.Value = str;
			if (silent)
				searchView.OnFilterValueChanged += DispatchFilterValueChange;
		}

		public void ClearSearch(bool silent = true)
		{
			SetSearchValue(null, silent);
		}

		/// <summary>
		/// Edits made while the panel is collapsed are not forwarded.
		/// </summary>
		void DispatchFilterValueChange()
		{
			if (Expanded)
				OnSearchViewValueChanged?.Invoke(searchView.Value, searchView.WasCanceledByUnity);
		}

		public void TryFocusSearch()
		{
			if (searchHolder.gameObject.activeSelf && !searchView.IsFocused)
				searchView.Focus();
		}

		/// <summary>
		/// The cap is reduced by the fixed sections; with a base of 100 and a cap of 600, 700 of
		/// items gives 600 and 200 gives 300, and when the base alone reaches the cap, only the
		/// base height is used.
		/// </summary>
		public void RefreshHeight(float preferredElementsHeight, float overrideMaxHeight = -1)
		{
			float baseHeight = GetBaseHeight();
			float cap = overrideMaxHeight > 0 ? overrideMaxHeight : maxAllowedHeight;
			float upToCap = cap - baseHeight;
			if (upToCap > 0)
			{
				float preferredHeight = preferredElementsHeight + baseHeight;
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(preferredHeight, cap));
			}
			else
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, baseHeight);
		}

		/// <summary>
		/// Adds each active section plus one layout spacing for it, then the layout's vertical
		/// padding.
		/// </summary>
		float GetBaseHeight()
		{
			float height = 0;

			if (searchHolder.gameObject.activeSelf)
			{
				height += searchHolder.rect.height;
				height += dropdownLayout.spacing;
			}

			if (clearSelectionHolder.gameObject.activeSelf)
			{
				height += clearSelectionHeight;
				height += dropdownLayout.spacing;
			}

			if (emptyViewHolder.gameObject.activeSelf)
			{
				height += emptyViewHolder.padding.vertical;
				height += GetLabelPreferredHeight(emptyViewLabel, emptyViewLabel.rectTransform.rect.size, emptyViewLabel.text);
				height += dropdownLayout.spacing;
			}

			if (bottomBarHolder.gameObject.activeSelf)
			{
				height += bottomBarHolder.rect.height;
				height += dropdownLayout.spacing;
			}

			height += dropdownLayout.padding.vertical;

			return height;
		}

		float GetLabelPreferredHeight(ZText label, Vector2 labelSize, string caption)
		{
			TextGenerationSettings generationSettings = label.GetGenerationSettings(labelSize);
			generationSettings.scaleFactor = RetinaSupport.uiDPIScale;
			// The text is measured at the UI DPI scale, then divided back and rounded to layout
			// units.
			return Mathf.Round(new TextGenerator(caption.Length).GetPreferredHeight(caption, generationSettings) / RetinaSupport.uiDPIScale);
		}
	}
}
