/*
 * Holds drag-and-drop state for search-set rows in the tree. StartDrag checks sharing rights,
 * shows the ghost and remembers the dragged rows. SetMouseHoverTarget, called repeatedly while
 * hovering, opens a closed folder after the pointer rests on it long enough. OnDrop ends the drag,
 * picks the folder that should receive the rows and re-parents them through
 * DataBridge.UpdateSearchSets. Dropping on a non-folder row puts the items into that row's parent
 * folder. A null row means the top level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;

namespace SSet
{
    using Marker = vim.Marker;
    using Vector2 = UnityEngine.Vector2;
    public class DragAndDropData
    {
        public event Action OnStartDrag;
        public event Action OnEndDrag;
        public event Action RequestListBuilderSetDirty;

        /// <summary>
        /// Dragged-item indicator; its size is set once in the constructor to 220 wide and one UI
        /// row high.
        /// </summary>
        private SearchSetDropdownGhost ghost;
        private SelectionData selectionData;

        public bool IsDragging { get; private set; }

        private SearchSetRowPresenter dropTarget;
        /// <summary>
        /// Time.time at which the current hover target opens, equal to the hover start plus
        /// timeBeforeOpen.
        /// </summary>
        private float dropTargetOpenAfter;
        private float timeBeforeOpen = 0.5f;

        /// <summary>
        /// Holds the caller's list by reference after StartDrag, so the Clear in OnDrop also
        /// empties that list.
        /// </summary>
        List<SearchSetRowPresenter> draggedItems;

        /// <summary>
        /// True only when the loaded project allows the ManageSearchSets operation. Shared rows and
        /// shared folders need this right to be moved or dropped into.
        /// </summary>
        private bool hasRightsToEditSharedSets
        {
            get
            {
                return LoadedProject.IsProjectOperationEnabled(Marker.OP.ManageSearchSets);
            }
        }

        public DragAndDropData(SearchSetDropdownGhost ghost, SelectionData selectionData)
        {
            this.ghost = ghost;
            this.selectionData = selectionData;

            draggedItems = new List<SearchSetRowPresenter>();

            ghost.SetSize(new Vector2(220, HelperV5.UIElementHeight));
        }

        /// <summary>
        /// Nothing changes when CanDrag refuses, so IsDragging stays false and no start event
        /// fires.
        /// </summary>
        public void StartDrag(List<SearchSetRowPresenter> searchSets)
        {
            if (CanDrag(searchSets))
            {
                EnableDraggedGhost();

                IsDragging = true;
                ghost.IsActive = true;
                draggedItems = searchSets;
                OnStartDrag?.Invoke();
            }
        }

        public void EnableDraggedGhost()
        {
            ghost.IsActive = true;
            ghost.UpdatePositionByMouse();
        }

        /// <summary>
        /// The drag is ended and the statistic recorded before the drop is checked, so a refused
        /// drop still ends the drag. The dragged list is cleared only when a drop happens.
        /// </summary>
        public void OnDrop(SearchSetRowPresenter row)
        {
            EndDrag();
            Statistics.AddStat(StatActionType.SEARCHSET_DRAG_END);

            row = GetFolderToDropIn(row);

            if (draggedItems.Count != 0 && CanDropInFolder(row))
            {
                SetParentOfDraggedRows(row);
                row?.SetIsOpen(true, false);
                draggedItems.Clear();
            }
        }

        private bool CanDropInFolder(SearchSetRowPresenter row)
        {
            if (row != null && row.isShared && !hasRightsToEditSharedSets)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A folder or null is returned as it is. For a plain set, the row whose GUID equals its
        /// ParentGUID is looked up, and null is returned when none is found, which means a drop at
        /// the top level.
        /// </summary>
        private SearchSetRowPresenter GetFolderToDropIn(SearchSetRowPresenter row)
        {
            if (row == null || row.IsFolder)
                return row;
            return selectionData.FindRowByGUID(row.markerSearchSet.ParentGUID);
        }

        /// <summary>
        /// A row is skipped when it is the target itself or when the target lies inside that row's
        /// subtree, which prevents a folder from being moved into its own descendants. A null
        /// parent gives Guid.Empty as the new ParentGUID. The API is called only if at least one
        /// row moved.
        /// </summary>
        private void SetParentOfDraggedRows(SearchSetRowPresenter parent)
        {
            List<MarkerSearchSet> list = new List<MarkerSearchSet>();
            foreach (var selectedSet in draggedItems)
            {
                if (parent != selectedSet && !HasRowInChilds(selectedSet, parent))
                {
                    list.Add(selectedSet.markerSearchSet);
                    selectedSet.markerSearchSet.ParentGUID = parent?.markerSearchSet?.GUID ?? Guid.Empty;
                }
            }
            if (list.Count > 0)
                DataBridge.UpdateSearchSets(list);
        }

        private bool HasRowInChilds(SearchSetRowPresenter parent, SearchSetRowPresenter row)
        {
            return parent != null && row != null && parent.HasChildRecursive(row.markerSearchSet.GUID);
        }

        public void EndDrag()
        {
            IsDragging = false;
            ghost.IsActive = false;
            OnEndDrag?.Invoke();
        }

        /// <summary>
        /// Any selected shared row at hierarchy level 0 blocks dragging even with editing rights.
        /// Otherwise, dragging shared rows needs the rights, and dragging only non-shared rows is
        /// always allowed.
        /// </summary>
        public bool CanDrag(List<SearchSetRowPresenter> draggedElements)
        {
            if (IsAnySharedTopLevelFolderSelected())
            {
                return false;
            }

            bool anySharedSelected = false;
            foreach(SearchSetRowPresenter row in draggedElements)
            {
                if (row.isShared)
                {
                    anySharedSelected = true;
                    break;
                }
            }

            if (!anySharedSelected)
                return true;
            return hasRightsToEditSharedSets;
        }

        /// <summary>
        /// The first call for a new row only starts the timer. Example: hover begins at Time.time
        /// 10.0, so the row opens on the first repeat call at or after 10.5, if it is still closed.
        /// The list builder is then marked dirty so the opened children get laid out.
        /// </summary>
        public void SetMouseHoverTarget(SearchSetRowPresenter presenter)
        {
            if (presenter != dropTarget)
            {
                dropTarget = presenter;
                dropTargetOpenAfter = Time.time + timeBeforeOpen;
                return;
            }

            if (dropTarget != null
                && Time.time >= dropTargetOpenAfter
                && !dropTarget.IsOpen)
            {
                dropTarget.SetIsOpen(true, false);
                RequestListBuilderSetDirty?.Invoke();
            }
        }

        private bool IsAnySharedTopLevelFolderSelected()
        {
            IEnumerable<SearchSetRowPresenter> selectedRows = selectionData.GetAllSelectedPresenters();
            foreach (SearchSetRowPresenter row in selectedRows)
            {
                if (row.isShared && row.HierarchyLevel == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
