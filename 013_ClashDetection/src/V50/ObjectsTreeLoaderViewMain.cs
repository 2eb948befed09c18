/*
 * Main cell of a loader row, holding show-all and show-few buttons, a selection marker and an
 * indent. Refresh sets these from the node's data and applies the node's animation, and button
 * clicks are re-raised as OnShowAll and OnShowFew. Selection borders follow the same two-pass
 * scheme as regular rows, driven by whether any selected item is inside.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace V50
{
	public class ObjectsTreeLoaderViewMain : BaseView5
	{
		[SerializeField] RectTransform widthLayoutRect;
		[SerializeField] Text loadFewLabel;
		[SerializeField] Button buttonShowFew;
		[SerializeField] GameObject divider;
		[SerializeField] Button buttonShowAll;
		[SerializeField] Toggle5 childSelectedToggle;
		[SerializeField] Toggle5 childSelectedToggle_top;
		[SerializeField] LayoutElement leftOffset;
		[SerializeField] NodeAnimation animationComponent;

		float? lastPreferredWidth;

		public event Action OnShowAll;
		public event Action OnShowFew;

		private void Awake()
		{
			buttonShowAll.onClick.AddListener(delegate { OnShowAll?.Invoke(); });
			buttonShowFew.onClick.AddListener(delegate { OnShowFew?.Invoke(); });
		}

		public void Refresh(ObjectsTreeLoaderChildrenNode node,
			bool someElementsAreShown, int selectedInside)
		{
			// Clears the cached width because the label and the visible buttons may change below.
			lastPreferredWidth = null;
			childSelectedToggle.SetState(selectedInside > 0);

			// When some elements are already shown, the show-few button and its divider are
			// hidden, so only show-all remains.
			buttonShowFew.gameObject.SetActive(!someElementsAreShown);
			divider.SetActive(!someElementsAreShown);
			// The label depends on the selected count: 2 or more gives the "few selected" text,
			// exactly 1 formats the count 1 into its text, and 0 gives the plain "few" text.
			var loaderLoad = selectedInside >= 2 ? aux.UserText.GetLocalizedString("Show few selected") :
												   selectedInside == 1 ? string.Format(aux.UserText.GetLocalizedString("Show {0} selected"), 1) :
																		 aux.UserText.GetLocalizedString("Show few");
			loadFewLabel.text = loaderLoad;


			leftOffset.minWidth = node.offset;
			NodeAnimation.RefreshAnimation(node, animationComponent);
		}

		public override void BeforeRelease()
		{
			base.BeforeRelease();
			animationComponent.StopIt();
			lastPreferredWidth = null;
		}

		public float GetPreferredWidth()
		{
			if (!lastPreferredWidth.HasValue)
			{
				lastPreferredWidth = LayoutUtility.GetPreferredWidth(widthLayoutRect);
			}
			return lastPreferredWidth.Value;
		}

		public void SetHeight(int elemHeight)
		{
			thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
		}

		public bool HasSelectionBorders()
		{
			return childSelectedToggle.IsOn;
		}

		public void RefreshSelectionBorders(bool elementAboveHasBorderSelection)
		{
			childSelectedToggle_top.SetState(
				HasSelectionBorders() && (!elementAboveHasBorderSelection)
				);
		}
	}
}
