/*
 * Handles dragging condition rows within a scrollable list. DragStart finds the row under the
 * pointer, shows the drag phantom and ends the ScrollRect's own drag. Drag moves the phantom,
 * scrolls near the viewport edge, shows the drop marker over a hovered target, and expands a
 * collapsed group after a hover delay. FinishDrag tests the last stored pointer position and
 * raises OnMoveItemByDragRequested. The dragged row stays in draggingItem between these calls and
 * is excluded from hit tests, and losing application focus completes the drag early.
 */
using aux;
using SelInspector;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FindItems
{

	public class FindItemsConditionListGestureHandler : IAdvancedGestureHandler
	{
		/// <summary>
		/// Seconds the pointer must stay over the same collapsed group before it expands.
		/// </summary>
		private const float GroupExpandDelaySeconds = 0.6f;

		private IEnumerable<DragNDropDragable> visibleDragablesGetter;
		/// <summary>
		/// Called on each hit test with the dragged item, so the source can leave out targets for
		/// it.
		/// </summary>
		private DropTargetGetter dropTargetsGetter;

		private FindItemsDragPhantom dragPhantom;
		private FindItemsDropPhantom dropPhantom;
		private ScrollRect scroll;

		private ScrollOnBorder scrollOnBorder;
		private DragNDropDragable? draggingItem = default;

		private Vector2 lastMouseScreenPos;

		// expand drop group logic
		private DelayedCall groupExpandDelayedCall;
		private GroupPresenter groupAwaitingExpand;

		public event MoveItemDelegate OnMoveItemByDragRequested;

		public FindItemsConditionListGestureHandler(IEnumerable<DragNDropDragable> visibleDragablesGetter, DropTargetGetter dropTargetsGetter, FindItemsDragPhantom dragPhantom, FindItemsDropPhantom dropPhantom, ScrollRect scroll)
		{
			Application.focusChanged += HandleFocusChange;

			this.visibleDragablesGetter = visibleDragablesGetter;
			this.dropTargetsGetter = dropTargetsGetter;
			this.dragPhantom = dragPhantom;
			this.dropPhantom = dropPhantom;
			this.scroll = scroll;

			scrollOnBorder = new ScrollOnBorder(scroll, scroll.viewport, 0.1f, false, true);
		}

		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			// Pointer coordinates go through AdoptUIToScreen before every hit test, because the
			// rectangles are compared in screen space.
			if (!CheckIsMouseOverDragable(UnityHelpers.AdoptUIToScreen(mouseFrom), out draggingItem))
			{
				return false;
			}

			if (draggingItem.HasValue)
			{
				dragPhantom.HandleStartDrag(draggingItem.Value.item);
				// Applying the first delta at once places the phantom without waiting for the next
				// Drag call.
				Drag(mouseFrom, delta);

				// This is required to abort scroll gesture
				var pet = new PointerEventData(EventSystem.current)
				{ button = PointerEventData.InputButton.Left };

				scroll.OnEndDrag(pet);
			}
			
			return draggingItem.HasValue;
		}

		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			scrollOnBorder.OnMouseHover(mouseFrom);
			dragPhantom.HandleDrag(delta);

			var mouse = UnityHelpers.AdoptUIToScreen(mouseFrom);
			if (CheckIsMouseInValidDropArea(mouse, out var resultItem, out var isPreferBelow))
			{
				dropPhantom.TryShow(resultItem.Value.screenRect, isPreferBelow);

				// expand group if hover over it
				if (resultItem.Value.mainItem is GroupPresenter group && !group.IsExpanded)
				{
					// don't restart if already awaiting this group
					if (group != groupAwaitingExpand || groupExpandDelayedCall == null)
					{
						StartWaitToExpandGroup(group);
					}
				}
				else // cancel expand awaiting
				{
					// Hovering any other target cancels a pending expansion; leaving all targets
					// only hides the marker and leaves the timer running.
					groupExpandDelayedCall?.Cancel();
					groupExpandDelayedCall = null;
				}
			}
			else
			{
				dropPhantom.Hide();
			}

			// Stored because FinishDrag receives no pointer position.
			lastMouseScreenPos = mouse;
		}

		public void FinishDrag()
		{
			dragPhantom.HandleStopDrag();
			dropPhantom.Hide();

			// Releasing outside every target just ends the drag without a move request.
			if (CheckIsMouseInValidDropArea(lastMouseScreenPos, out var resultItem, out var isPreferBelow))
			{
				OnMoveItemByDragRequested?.Invoke(draggingItem.Value, resultItem.Value, isPreferBelow);
			}


			draggingItem = null;
		}

		public bool Hover(Vector2 mouse)
		{
			// The hand cursor is shown only when no drag is in progress.
			if (!draggingItem.HasValue)
			{
				mouse = UnityHelpers.AdoptUIToScreen(mouse);
				if (CheckIsMouseOverDragable(mouse, out var _))
				{
					CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
					return true;
				}
			}
			return false;
		}

		private void StartWaitToExpandGroup(GroupPresenter group)
		{
			groupExpandDelayedCall?.Cancel();
			groupAwaitingExpand = group;

			groupExpandDelayedCall = new DelayedCall().WaitSeconds(GroupExpandDelaySeconds).Start(SetAwaitedGroupExpanded);
		}

		/// <summary>
		/// Timer callback; it clears both fields so the next hover over any group starts a fresh
		/// wait.
		/// </summary>
		private void SetAwaitedGroupExpanded()
		{
			groupAwaitingExpand?.SetExpanded(true);

			groupExpandDelayedCall = null;
			groupAwaitingExpand = null;
		}

		private bool CheckIsMouseOverDragable(Vector2 mouseScreenPos, out DragNDropDragable? result)
		{
			foreach (var irdt in visibleDragablesGetter)
			{
				var item = irdt.item;

				// During a drag the dragged row cannot hit itself; outside a drag nothing is
				// skipped.
				if (item != draggingItem?.item)// skip the item being dragged
				{
					var rt = irdt.item.GetActiveDragableArea();
					// When areas overlap, the first match in enumeration order wins.
					if (rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, mouseScreenPos))
					{
						result = irdt;
						return true;
					}
				}
			}

			result = default;
			return false;
		}

		private bool CheckIsMouseInValidDropArea(Vector2 mouseScreenPos, out DragNDropTarget? resultItem, out bool isPreferBelow)
		{
			resultItem = default;
			isPreferBelow = default;

			foreach (var drt in dropTargetsGetter(draggingItem?.item))
			{
				var rect = drt.screenRect;
				if (rect.Contains(mouseScreenPos))
				{

					rect = drt.screenRect;
					var rectCenter = rect.center;
					// The drop goes below when the pointer is in the lower half of the target,
					// except for AddTokenPresenter targets. For example, a target spanning y 100
					// to 140 has its centre at 120, so a pointer at y 110 gives true.
					isPreferBelow = !(drt.mainItem is AddTokenPresenter) && mouseScreenPos.y < rectCenter.y;

					resultItem = drt;
					return true;
				}
			}

			return false;
		}

		private void HandleFocusChange(bool isFocused)
		{
			if (!isFocused && draggingItem != null)
			{
				// Losing focus completes the drag at the last known position instead of discarding
				// it.
				FinishDrag();
			}
		}

		public void PressUp() {}

		#region IGestureHandler interface
		public bool RightClick(Vector2 mouse) => false;
		public bool Press(Vector2 mouse) => false;
		public bool Wheel(Vector2 center, float value) => false;
		public bool ZoomGesture(Vector2 center, float value) => false;
		public bool BlockMouseDown(Vector2 mouse) => false;
		public bool Click(Vector2 mouse) => false;
		public bool DoubleClick(Vector2 mouse) => false;
		#endregion

		public delegate IEnumerable<DragNDropTarget> DropTargetGetter(IItemPresenter skipItem);

		public delegate void MoveItemDelegate(DragNDropDragable item, DragNDropTarget target, bool isPreferBelowTarget);
	}
}
