/*
 * Builds one row of the results table from its column cells and passes their input upward. Awake
 * subscribes to every column yielded by GetEnumerationOfColumns and to the row's own click and
 * right-click areas, so a click anywhere in the row raises OnClicked or OnRightClicked. The status
 * column's dropdown opening and issue link are raised again as their own events. Selection,
 * view-only mode and controller collection all walk the same enumeration, and GetColumnView maps a
 * header type to its cell.
 */
using aux;
using ClashDetection;
using SelInspector;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection.ResultsPanel
{
	public class RowElement : MonoBehaviour
	{
		/// <summary>
		/// Columns other than ViewpointColumn, AssigneeColumn and DeadlineColumn may be left
		/// unassigned for rows that lack them. Those three are always enumerated and must be set.
		/// </summary>
		[Header("Columns")]
		public LabelColumnElement NumberColumn;
		public IconColumnElement IsManualColumn;
		public ViewpointColumnElement ViewpointColumn;
		public LabelColumnElement CountColumn;
		public StandartColumnElement ClashingStateColumn;
		public StandartColumnElement IsNewColumn;
		public StampPriorityColumnElement PriorityColumn;
		public ReviewStatusColumnElement StatusColumn;
		public LabelColumnElement LevelColumn;
		public LabelColumnElement RoomColumn;
		public LabelColumnElement ZoneColumn;
		public LabelColumnElement AreaColumn;
		public LabelColumnElement SpaceColumn;
		public LabelColumnElement GridColumn;
		public StampColumnElement StampColumn;
		public LabelColumnElement ApproveByColumn;
		public LabelColumnElement ApproveAtColumn;
		public LabelColumnElement FoundAtColumn;
		public LabelColumnElement AssigneeColumn;
		public LabelColumnElement DeadlineColumn;

		[Header("Other")]
		[SerializeField]
		private RectTransform RectTransform;
		[SerializeField]
		private MultiStateButton6 StyleController;
		[SerializeField]
		private ButtonStateController ButtonStateController;
		[SerializeField]
		private Button ClickArea;
		[SerializeField]
		private GameObject boldLine;
		[SerializeField]
		private RightClickArea rightClickArea;

		private bool isSelected;

		public event Action OnClicked;
		public event Action BuildReviewStatusDropdownMenuRequested;
		public event Action OnRightClicked;
		public event Action OnIssueLinkClicked;

		private void Awake()
		{
			ClickArea.onClick.AddListener(() =>
			{
				OnClicked?.Invoke();
			});
			// StatusColumn and rightClickArea are used here without a null check, so both must be
			// assigned.
			StatusColumn.BeforeDropdownOpened += OnBuildReviewStatusDropdownHandler;

			foreach (ColumnElement element in GetEnumerationOfColumns())
			{
				element.OnClicked += () => OnClicked?.Invoke();
				element.OnRightClicked += () => OnRightClicked?.Invoke();
			}
			rightClickArea.onRightClick += () => OnRightClicked?.Invoke();
			StatusColumn.OnLinkClicked += () =>
			{
				OnIssueLinkClicked?.Invoke();
			};
		}

		public bool IsMouseHover(Vector2 mousePos)
		{
			// The point is passed through aux.UnityHelpers.AdoptUIToScreen before the screen-space
			// hit test against the row rect.
			mousePos = aux.UnityHelpers.AdoptUIToScreen(mousePos);
			return RectTransformUtility.RectangleContainsScreenPoint(RectTransform, mousePos);
		}

		public void SetIsBoldLineEnalbed(bool value)
		{
			// SetActive is skipped when nothing would change.
			if (boldLine.activeSelf != value)
			{
				boldLine.SetActive(value);
			}
		}

		public void FillButtonStateControllersList(List<ButtonStateController> list)
		{
			// Appends to the list without clearing it: the row's own controller goes first, then
			// one controller for each column that returns a non-null one.
			list.Add(ButtonStateController);
			foreach (ColumnElement element in GetEnumerationOfColumns())
			{
				ButtonStateController controller = element.GetButtonStateController();
				if (controller != null)
				{
					list.Add(controller);
				}
			}
		}

		public void SetPosition(float x, float y)
		{
			// y is a downward distance and is stored as a negative anchored Y. Example: y = 40
			// gives an anchored position of (x, -40).
			RectTransform.anchoredPosition = new Vector2(x, -y);
		}

		public void SetIsViewOnlyMode(bool value)
		{
			foreach (ColumnElement element in GetEnumerationOfColumns())
			{
				element.SetIsViewOnlyMode(value);
			}			
		}

		public void SetIsSelected(bool value)
		{
			isSelected = value;
			// State 1 is the selected look and 0 is the normal one; every column follows the same
			// flag.
			StyleController.SetState(value ? 1 : 0);
			foreach (ColumnElement element in GetEnumerationOfColumns())
			{
				element.SetIsSelected(value);
			}
		}

		private void OnBuildReviewStatusDropdownHandler()
		{
			BuildReviewStatusDropdownMenuRequested?.Invoke();
		}

		/// <summary>
		/// Yields only the optional columns that are assigned. This order places the location
		/// columns after FoundAtColumn, which differs from the field order, and it sets the order
		/// in which handlers and controllers are visited.
		/// </summary>
		private IEnumerable<ColumnElement> GetEnumerationOfColumns()
		{
			if(NumberColumn != null)
			{
				yield return NumberColumn;
			}
			if (IsManualColumn != null)
			{
				yield return IsManualColumn;
			}
			yield return ViewpointColumn;
			if (CountColumn != null)
			{
				yield return CountColumn;
			}
			if (ClashingStateColumn != null)
			{
				yield return ClashingStateColumn;
			}
			if (IsNewColumn != null)
			{
				yield return IsNewColumn;
			}
			if (PriorityColumn != null)
			{
				yield return PriorityColumn;
			}
			if (StatusColumn != null)
			{
				yield return StatusColumn;
			}
			if (StampColumn != null)
			{
				yield return StampColumn;
			}
			if (ApproveByColumn != null)
			{
				yield return ApproveByColumn;
			}
			if (ApproveAtColumn != null)
			{
				yield return ApproveAtColumn;
			}
			if (FoundAtColumn != null)
			{
				yield return FoundAtColumn;
			}
			if (LevelColumn != null)
			{
				yield return LevelColumn;
			}
			if (RoomColumn != null)
			{
				yield return RoomColumn;
			}
			if (ZoneColumn != null)
			{
				yield return ZoneColumn;
			}
			if (AreaColumn != null)
			{
				yield return AreaColumn;
			}
			if (SpaceColumn != null)
			{
				yield return SpaceColumn;
			}
			if (GridColumn != null)
			{
				yield return GridColumn;
			}
			yield return AssigneeColumn;
			yield return DeadlineColumn;
		}

		public ColumnElement GetColumnView(eHeaderType type)
		{
			switch (type)
			{
				case eHeaderType.Clashes:
					return CountColumn;
				case eHeaderType.Clashing:
					return ClashingStateColumn;
				case eHeaderType.Group:
					return IsManualColumn;
				case eHeaderType.ApprovedAt:
					return ApproveAtColumn;
				case eHeaderType.ApprovedBy:
					return ApproveByColumn;
				case eHeaderType.New:
					return IsNewColumn;
				case eHeaderType.Number:
					return NumberColumn;
				case eHeaderType.Priority:
					return PriorityColumn;
				case eHeaderType.Stamp:
					return StampColumn;
				case eHeaderType.Status:
					return StatusColumn;
				case eHeaderType.FoundAt:
					return FoundAtColumn;
				case eHeaderType.Level:
					return LevelColumn;
				case eHeaderType.Room:
					return RoomColumn;
				case eHeaderType.Zone:
					return ZoneColumn;
				case eHeaderType.Area:
					return AreaColumn;
				case eHeaderType.Space:
					return SpaceColumn;
				case eHeaderType.Grid:
					return GridColumn;
				case eHeaderType.Viewpoint:
					return ViewpointColumn;
				case eHeaderType.Assignee:
					return AssigneeColumn;
				case eHeaderType.Deadline:
					return DeadlineColumn;
			}
			// Reached only for header types without a case; a column that is unassigned returns
			// null from its case without this log.
			Debug.LogError($"Can't get {type} column view");
			return null;
		}
	}
}
