/*
 * Tree node for a row that lets the user load more of a folder's children, either a few of them or
 * all of them. It keeps whether some elements are already shown and how many selected items are
 * inside, and pushes both to a main view whenever they change. The main and checkbox views exist
 * only between Create and Release; while they do, the main view's show-all and show-few clicks are
 * forwarded through this node's events. Without views, refresh, position and border calls have no
 * effect.
 */
using System;
using UnityEngine;

namespace V50
{
	public class ObjectsTreeLoaderChildrenNode : ObjectsTreeNode
	{
		bool someElementsAreShown;
		int selectedInside;

		float? lastPreferredWidth;

		ObjectsTreeLoaderViewMain ViewMain;
		ObjectsTreeLoaderViewCheckbox ViewCheckbox;

		public event Action OnShowAll;
		public event Action OnShowFew;

		public ObjectsTreeLoaderChildrenNode(bool someElementsAreShown, int selectedInside, ObjectsTreeNodeRegular parent) : base(parent)
		{
			RefreshSelectedDataAndView(someElementsAreShown, selectedInside);
		}

		/// <summary>
		/// Depends only on the stored count, so it holds even while no view exists.
		/// </summary>
		public override bool IsSelectedInIntervals { get { return selectedInside > 0; } }
		public bool IsViewExist { get { return ViewMain != null; } }

		public void SetPosition(float x, float y)
		{
			if (IsViewExist)
			{
				ViewMain.SetPosition(x, y);
				ViewCheckbox.SetPosition(x, y);
			}
		}

		public void RefreshSelectedDataAndView(bool someElementsAreShown, int selectedInside)
		{
			this.someElementsAreShown = someElementsAreShown;
			this.selectedInside = selectedInside;
			RefreshView();
		}

		public override void RefreshView()
		{
			if (IsViewExist)
			{
				ViewMain.Refresh(this, someElementsAreShown, selectedInside);
			}
		}

		protected void SubscribeForView()
		{
			ViewMain.OnShowAll += ViewMain_OnShowAll;
			ViewMain.OnShowFew += ViewMain_OnShowFew;
		}

		protected void UnsubscribeFromView()
		{
			ViewMain.OnShowAll -= ViewMain_OnShowAll;
			ViewMain.OnShowFew -= ViewMain_OnShowFew;
		}

		private void ViewMain_OnShowFew()
		{
			OnShowFew?.Invoke();
		}

		private void ViewMain_OnShowAll()
		{
			OnShowAll?.Invoke();
		}

		public override void Release()
		{
			if (IsViewExist)
			{
				ViewMain.BeforeRelease();
				ViewCheckbox.BeforeRelease();
				// Unsubscribes before CallRecycle so that the handed-back view stops forwarding
				// clicks to this node.
				UnsubscribeFromView();
				ViewMain.CallRecycle();
				ViewCheckbox.CallRecycle();
				ViewMain = null;
				ViewCheckbox = null;
			}
		}

		public void Create(ObjectsTreeLoaderViewCheckbox checkboxPrefab, RectTransform content1, ObjectsTreeLoaderViewMain mainPrefab, RectTransform content2)
		{
			if (!IsViewExist)
			{
				ViewCheckbox = checkboxPrefab.Spawn(content1);
				ViewMain = mainPrefab.Spawn(content2);
				// Subscription happens before RefreshView, and a second Create while views exist
				// does nothing, so Create does not add the handlers twice.
				SubscribeForView();
				RefreshView();
			}
		}

		public void MoveViewItemsToTransforms(RectTransform content1, RectTransform content2)
		{
			if (IsViewExist)
			{
				ViewCheckbox.GAME_OBJ.transform.SetParent(content1, false);
				ViewMain.GAME_OBJ.transform.SetParent(content2, false);
			}
		}

		public override float? GetPreferredWidth()
		{
			if (ViewMain != null) lastPreferredWidth = ViewMain.GetPreferredWidth();
			return lastPreferredWidth;
		}

		public override void RefreshSelectionBorders(bool previousHasTheBorders)
		{
			ViewMain?.RefreshSelectionBorders(previousHasTheBorders);
		}

		public override bool HasSelectionBorders()
		{
			return ViewMain?.HasSelectionBorders() ?? false;
		}
	}
}
