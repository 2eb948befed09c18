/*
 * Tree node for a summary row that shows how many children a folder has and how many of them are
 * selected. It holds the two counts and, while a view pair exists, a main view and a checkbox view
 * spawned from prefabs into two separate containers. Create spawns and fills the views, and
 * Release hands them back. While no view exists, the other members do nothing or return fallbacks.
 */
using aux;
using UnityEngine;

namespace V50
{
	public class ObjectsTreeInfoNode : ObjectsTreeNode
	{
		float? lastPreferredWidth;
		ObjectsTreeInfoViewMain ViewMain;
		ObjectsTreeInfoViewCheckbox ViewCheckbox;

		int total;
		int selected;

		public ObjectsTreeInfoNode(int total, int selected, ObjectsTreeNodeRegular parent) : base(parent)
		{
			Refresh(total, selected);
		}

		public bool IsViewExist { get { return ViewMain != null; } }
		public override bool IsSelectedInIntervals { get { return false; } }

		public void SetPosition(float x, float y)
		{
			if (IsViewExist)
			{
				ViewMain.SetPosition(x, y);
				ViewCheckbox.SetPosition(x, y);
			}
		}

		/// <summary>
		/// Only stores the counts; RefreshView is what pushes them into the view.
		/// </summary>
		public void Refresh(int total, int selected)
		{
			this.total = total;
			this.selected = selected;
		}

		public override void RefreshView()
		{
			if (IsViewExist)
			{
				ViewMain.Refresh(offset, total, selected);
			}
		}

		public override void Release()
		{
			if (IsViewExist)
			{
				ViewMain.BeforeRelease();
				ViewCheckbox.BeforeRelease();
				ViewMain.CallRecycle();
				ViewCheckbox.CallRecycle();
				ViewMain = null;
				ViewCheckbox = null;
			}
		}

		public void Create(ObjectsTreeInfoViewCheckbox checkboxPrefab, RectTransform content1, ObjectsTreeInfoViewMain mainPrefab, RectTransform content2)
		{
			if (!IsViewExist)
			{
				ViewCheckbox = checkboxPrefab.Spawn(content1);
				ViewMain = mainPrefab.Spawn(content2);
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

		/// <summary>
		/// After Release this still returns the last measured width; it is null only if no view was
		/// ever measured.
		/// </summary>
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
