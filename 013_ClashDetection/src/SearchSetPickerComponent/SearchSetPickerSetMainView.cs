/*
 * Row view for one search set in the main column. Awake forwards the selection button's click, the
 * double-click area and the expand toggle as the OnClick, OnDoubleClick and OnExpandClick events.
 * The setters let a presenter place the row and set its caption, indent, icon, selection and
 * expand state.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SearchSetPickerComponent
{
	public class SearchSetPickerSetMainView : MonoBehaviour
	{
		public event Action OnClick;

		public event Action OnExpandClick;

		public event Action OnDoubleClick;

		[SerializeField]
		private RectTransform rectTransform;

		[SerializeField]
		private MultiStateButton6 multiStateButton;

		[SerializeField]
		private ToggleButton6 expandClickArea;

		[SerializeField]
		private Text caption;

		[SerializeField]
		private LayoutElement hierarchyFlexElement;

		[SerializeField]
		private LayoutElement iconFlexElement;

		[SerializeField]
		private Image iconImage;

		[SerializeField]
		private Sprite folderSprite;

		[SerializeField]
		private Sprite setSprite;

		[SerializeField]
		private DoubleClickButton doubleClickArea;

		private bool isSelected;

		private bool isSelectable;

		private void Awake()
		{
			multiStateButton.OnClick.AddListener(delegate
			{
				this.OnClick?.Invoke();
			});
			doubleClickArea.onDoubleClick.AddListener(delegate
			{
				this.OnDoubleClick?.Invoke();
			});
			expandClickArea.OnClick.AddListener(delegate
			{
				this.OnExpandClick?.Invoke();
			});
		}

		public void SetIsInteractable(bool value)
		{
			multiStateButton.SetInteractable(value);
		}

		/// <summary>
		/// Returns the caption's text generation settings for the given extents; the controller
		/// uses them to measure presenter names.
		/// </summary>
		public TextGenerationSettings GetTextGeneratorSettings(Vector2 vec)
		{
			return caption.GetGenerationSettings(vec);
		}

		public void SetPosition(Vector2 pos)
		{
			rectTransform.anchoredPosition = pos;
		}

		/// <summary>
		/// Indents by 8 units per level; level 3 gives a minimum width of 24.
		/// </summary>
		public void SetHierarchyLevel(int level)
		{
			hierarchyFlexElement.minWidth = 8 * level;
		}

		public void SetCaption(string value)
		{
			caption.text = value;
		}

		/// <summary>
		/// Selection is shown as button state 1, and its absence as state 0.
		/// </summary>
		public void SetIsSelected(bool value)
		{
			isSelected = value;
			multiStateButton.SetState(value ? 1 : 0);
		}

		public void SetIsFolder(bool value)
		{
			iconImage.sprite = (value ? folderSprite : setSprite);
		}

		public void SetIsExpanded(bool value)
		{
			expandClickArea.SetState(value);
		}

		/// <summary>
		/// Non-expandable rows hide the expand area entirely rather than disabling it.
		/// </summary>
		public void SetIsExpandable(bool value)
		{
			expandClickArea.gameObject.SetActive(value);
		}

		public void SetIconLayoutWidth(int iconWidth)
		{
			iconFlexElement.minWidth = iconWidth;
		}
	}
}
