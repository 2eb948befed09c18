/*
 * Lets the user drag selected clash rows in edit mode and reports where they were dropped.
 * DragStart checks the pointer, picks the hovered row, requests its selection if needed and
 * collects every selected row. DragHandle tracks the row under the pointer, moves a ghost and sets
 * the cursor. DragFinishHandle raises OnPresentersDropped with the dragged rows and the target,
 * then resets. Hit testing walks the top-level presenters and their direct children.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public class RowsDragNDropController : IDragHandler
	{
		public event Action<List<ClashBase>, ClashBase> OnPresentersDropped;
		public event Action<ClashBase> SelectClashRequest;
		/// <summary>
		/// The constructor replaces this list with the caller's list, so rows the caller adds or
		/// removes are seen here.
		/// </summary>
		private List<ClashBase> clashes = new List<ClashBase>();
		private List<ClashBase> draggedClashes = new List<ClashBase>();
		private ClashBase lastUnderMouseClash;
		private DragColumnGhost ghost;
		private RectTransform mainScrollViewport;
		private RectTransform dragArea;
		private bool isEditMode = false;


		public RowsDragNDropController(List<ClashBase> list, DragColumnGhost ghost, RectTransform mainScrollViewport, RectTransform dragArea)
		{
			this.mainScrollViewport = mainScrollViewport;
			this.dragArea = dragArea;
			this.ghost = ghost;
			this.clashes = list;
		}

		public void SetIsEditMode(bool value)
		{
			isEditMode = value;
		}

		public bool DragStart(Vector2 pos)
		{
			if (isEditMode == false || HandledByViewports(pos) == false)
			{
				return false;
			}

			bool isSomePresenterUnderMouse = false;
			ClashBase hoveredClash = null;
			foreach (ClashBase clash in GetEnumerationOfAllPresenters())
			{
				if (CanDrag(clash) && clash.IsMouseHover(pos))
				{
					isSomePresenterUnderMouse = true;
					hoveredClash = clash;
					break;
				}
			}

			if (isSomePresenterUnderMouse && hoveredClash != null)
			{
				if(hoveredClash.IsSelected == false)
				{
					// The handler must update selection immediately, because the selected rows are
					// read right after this. The hovered row is dragged only if it is selected by
					// then.
					SelectClashRequest?.Invoke(hoveredClash);
				}

				draggedClashes.Clear();
				bool canDrag = false;
				FillListWithSelectedPresenters(draggedClashes, out canDrag);
				// If any selected row may not be dragged, nothing is dragged and DragStart returns
				// false.
				if (!canDrag)
				{
					draggedClashes.Clear();
				}
			}

			if (isSomePresenterUnderMouse && draggedClashes.Count > 0)
			{
				ghost.SetPosition(aux.UnityHelpers.AdoptUIToScreen(pos));
				// The ghost is as wide as the scroll viewport and one row tall.
				ghost.SetSize(new Vector2(mainScrollViewport.rect.width, HelperV5.UIElementHeight));
				ghost.SetIsActive(true);
			}

			return isSomePresenterUnderMouse && draggedClashes.Count > 0;
		}

		private bool HandledByViewports(Vector2 mousePosition)
		{
			mousePosition = aux.UnityHelpers.AdoptUIToScreen(mousePosition);
			return RectTransformUtility.RectangleContainsScreenPoint(dragArea, mousePosition);
		}

		private void FillListWithSelectedPresenters(List<ClashBase> list, out bool canDrag)
		{
			canDrag = true;
			foreach (ClashBase clash in GetEnumerationOfAllPresenters())
			{
				if (clash.IsSelected)
				{
					if (!CanDrag(clash))
					{
						canDrag = false;
					}
					list.Add(clash);
				}
			}
		}

		private bool CanDrag(ClashBase clash)
		{
			// Groups never move. A child can move only when its parent's MarkerState is None, and
			// a top-level row can move only when its own MarkerState is None.
			if(clash.IsGroup)
			{
				return false;
			}
			if(clash.Parent != null)
			{
				return clash.Parent.MarkerState == eMarkerState.None;
			}
			else if(clash.Parent == null && clash.MarkerState != eMarkerState.None)
			{
				return false;
			}
			return true;
		}

		public void DragFinishHandle()
		{
			// A copy of the list is sent because draggedClashes is cleared right after. The target
			// is null when the drop was over no row.
			OnPresentersDropped?.Invoke(new List<ClashBase>(draggedClashes), lastUnderMouseClash);
			lastUnderMouseClash = null;
			draggedClashes.Clear();
			ghost.SetIsActive(false);
		}

		public void DragHandle(Vector2 pos)
		{
			IEnumerable<ClashBase> enumeration = GetEnumerationOfAllPresenters();
			lastUnderMouseClash = null;
			foreach (ClashBase presenter in enumeration)
			{
				if (presenter.IsMouseHover(pos))
				{
					lastUnderMouseClash = presenter;
					break;
				}
			}

			ghost.SetPosition(aux.UnityHelpers.AdoptUIToScreen(pos));
			// The cursor shows a cross only when the pointer is over a row that cannot take the
			// drop; over empty space it stays normal.
			bool canDragInside = CanDropInside(lastUnderMouseClash);
			if (lastUnderMouseClash != null && !canDragInside)
			{
				CursorManager.SetCursor(CursorManager.CURSOR.eCROSS);
			}
			else
			{
				CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			}
		}

		// can drop inside, target is visited by mouse
		private bool CanDropInside(IClashData target)
		{
			if (target == null)
			{
				return true;
			}

			// Walks up to the nearest group or top-level row: a group with a marker state refuses
			// the drop, and anything else accepts it. Example: a child of a marked group recurses
			// to that group and returns false.
			if (target.IsGroup && target.MarkerState != eMarkerState.None)
			{
				return false;
			}

			if (target.IsGroup || target.Parent == null)
			{
				return true;
			}

			return CanDropInside(target.Parent);
		}

		private IEnumerable<ClashBase> GetEnumerationOfAllPresenters()
		{
			foreach (ClashBase presenter in clashes)
			{
				yield return presenter;
				if (presenter.Children != null)
				{
					foreach (ClashBase child in presenter.Children)
					{
						yield return child;
					}
				}
			}
		}
	}
}
