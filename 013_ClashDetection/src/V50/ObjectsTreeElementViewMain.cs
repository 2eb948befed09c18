/*
 * Draws the main cell of one regular tree row and forwards its clicks. Refresh stores the node,
 * then RefreshVisuals reads the node's flags (selected, hidden, required, head-but-not-loaded,
 * folder, expanded, any child selected) and sets the icon color, name style, label, indent, arrows
 * and selection toggles; after that the node's animation state is applied. Button, double-click,
 * right-click and expand input wired in Awake is re-raised as the On* events without arguments, so
 * listeners must already know which node owns the view. Selection borders are set in a second pass
 * through HasSelectionBorders and RefreshSelectionBorders, and the measured width is cached until
 * BeforeRelease.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using ui6;

namespace V50
{
	public class ObjectsTreeElementViewMain : BaseView5
	{
		[SerializeField] RectTransform widthLayoutRect;
		[SerializeField] ZText nameLabel;
		[SerializeField] Button areaButton;
		[SerializeField] DoubleClickButton areadButton;
		[SerializeField] RightClickArea rightClickArea;

		[Header("toggle folder")]
		[SerializeField] ToggleActive5 expandToggleContainer;
		[SerializeField] Button expandBtn;
		[SerializeField] GameObject arrowRight;
		[SerializeField] GameObject arrowDown;

		[Space]
		[SerializeField] Image objectTypeImage;
		[SerializeField] Toggle5 selectedToggle;
		[SerializeField] Toggle5 childSelectedToggle;
		[SerializeField] Toggle5 childSelectedToggle_top;

		[SerializeField] LayoutElement leftOffset;
		[SerializeField] MultiStateButton6 nameStyleButton;
		[SerializeField] NodeAnimation animationComponent;

		float? lastPreferredWidth;

		ObjectsTreeNodeRegular node;

		public event Action OnAreaClick;
		public event Action OnAreaRightClick;
		public event Action OnAreaDoubleClick;
		public event Action OnExpandClick;
		
		private void Awake ()
		{
			areaButton.onClick.AddListener(HandleAreaClicked);
			rightClickArea.onRightClick += RightClickArea_onRightClick;
			areadButton.onDoubleClick.AddListener(HandleAreaDoubleClicked);
			expandBtn.onClick.AddListener(HandleExpandClick);
		}

		public void Refresh(ObjectsTreeNodeRegular node)
		{
			this.node = node;
			RefreshVisuals(node);
			NodeAnimation.RefreshAnimation(node, animationComponent);
		}

		private void RefreshVisuals(ObjectsTreeNodeRegular node)
		{
			var isNodeSelected = node.IsSelected;
			var shouldBeReqiured = node.IsRequredInHierarchy;
			var shouldBeHidden = node.IsHiddenInHierarchy;
			// A head node that is not loaded is styled the same way as a hidden one.
			var shouldBeRed = node.IsHead && !node.IsLoaded;

			var color = ColorsDef.objectsTreeRegularIcon;
			// Hidden or red takes priority over required for the icon color; a node that is none
			// of these keeps the regular color.
			if (shouldBeHidden || shouldBeRed)
			{
				color = ColorsDef.objectsTreeHiddenIcon;
			}
			else if (shouldBeReqiured)
			{
				color = ColorsDef.objectsTreeRequiredIcon;
			}
			objectTypeImage.color = color;

			bool isFolder = node.IsFolder;
			// Hidden or red gives state 3 when selected and 2 otherwise; otherwise required gives
			// 4 whatever the selection; otherwise it is 1 when selected and 0 when not. Example: a
			// required, selected node gets 4.
			nameStyleButton.SetState( (shouldBeHidden || shouldBeRed) ? (isNodeSelected ? 3 : 2) : (shouldBeReqiured ? 4 : (isNodeSelected ? 1 : 0)) );

			nameLabel.text = node.NormeraName ?? "";

			bool isOpen = node.IsExpanded;
			leftOffset.minWidth = node.offset;

			RefreshFolderToggle(isFolder, isOpen);
			selectedToggle.SetState(isNodeSelected);

			// A collapsed folder shows this marker when any child is selected, because its
			// children are not visible in the tree.
			bool shouldShowSelectedChildrenIcon = isFolder && (!isOpen && node.IsAnyChildSelected);
			childSelectedToggle.SetState(shouldShowSelectedChildrenIcon);

			RefreshObjectIconType(node);
		}

		public bool HasSelectionBorders()
		{
			return childSelectedToggle.IsOn;
		}

		/// <summary>
		/// Draws the top edge only on the first row of a run of bordered rows. Example: if rows A,
		/// B and C are all bordered, only A gets it, because its upper neighbour has no border.
		/// </summary>
		public void RefreshSelectionBorders(bool elementAboveHasBorderSelection)
		{
			childSelectedToggle_top.SetState(
					HasSelectionBorders() && (!elementAboveHasBorderSelection)
				);
		}

		public void SetHeight(int elemHeight)
		{
			thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
		}



		private void RefreshObjectIconType(ObjectsTreeNodeRegular node)
		{
			objectTypeImage.sprite = node.Icon;
		}

		private void RefreshFolderToggle(bool isFolder, bool isOpen)
		{
			expandToggleContainer.SetState(isFolder);
			if (isFolder)
			{
				arrowRight.SetActive(!isOpen);
				arrowDown.SetActive(isOpen);
			}
		}

		private void HandleExpandClick()
		{
			OnExpandClick?.Invoke();
		}

		private void HandleAreaClicked()
		{
			OnAreaClick?.Invoke();
		}

		private void RightClickArea_onRightClick()
		{
			OnAreaRightClick?.Invoke();
		}

		private void HandleAreaDoubleClicked()
		{
			OnAreaDoubleClick?.Invoke();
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
	}
}
