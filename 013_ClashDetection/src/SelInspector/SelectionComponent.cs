/*
 * Manages a post-selection inside the scene tree model's selected list. It handles click,
 * ctrl-click, shift-click, arrow-key moves and a select-all/clear button. Rows are addressed by
 * index into the selected list, and the pivot field holds the current index, which serves as both
 * keyboard cursor and shift-click anchor. Every tree-model call tolerates a missing scene builder
 * or model. Changes are wrapped in CollectChangedVisualState scopes, and arrow moves raise
 * OnScrollToElementRequested with the new index.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using static ralveto.Project.Props5;

namespace SelInspector
{
    public class SelectionComponent
    {
        public event Action<int> OnScrollToElementRequested;


        /// <summary>
        /// Count is the post-selected count, while selectedCount is the size of the selected list
        /// that the pivot indexes into. Both are 0 when there is no model.
        /// </summary>
        public int Count => treeModel?.CountPostSelected ?? 0;
        public int Pivot => pivot;

        static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

        int selectedCount => treeModel?.CountSelected ?? 0;


        /// <summary>
        /// Set from outside. It decides whether the unselect-all button selects everything or
        /// clears.
        /// </summary>
        EUnselectAllState unselectAllState;

        /// <summary>
        /// Index into the selected list. -1 means there is no pivot.
        /// </summary>
        int pivot;


        public SelectionComponent(MultiStateButton6 uncheckBtn)
        {
            uncheckBtn.OnClick.AddListener(UnselectAll_ClickHandler);
        }


        public void RefreshPivot()
        {
            pivot = -1;
        }


        public void VerticalArrowsHandler(bool isDown)
        {
            if (selectedCount == 0)
            {
                return;
            }

            int step = isDown ? 1 : -1;

            // Clamped into the list: with 5 selected entries, pivot -1 plus down gives 0, pivot 4
            // plus down stays 4, and pivot 0 plus up stays 0.
            int newPivot = Mathf.Clamp(pivot + step, 0, selectedCount - 1);

            // This clears the post-selection and resets the pivot to -1 through ClearSelection, so
            // the new pivot must be assigned afterwards.
            SetIsPostSelectedToAll(false);

            pivot = newPivot;

            List<EntityID> entityIds = new List<EntityID>();

            // Fetches just the one entity at the new pivot index.
            treeModel?.GetSelected(entityIds, newPivot, 1);

            if (entityIds.Count > 0)
            {
                EntityID entityID = entityIds[0];

                treeModel?.SetIsPostSelected(entityID, true);

                OnScrollToElementRequested?.Invoke(newPivot);
            }
        }

        public void SetLastInteracted(EntityID? entity)
        {
            treeModel?.SetLastInteracted(entity);
        }


        public void ClearSelection()
        {
            treeModel?.UnPostSelectedAll();
            RefreshPivot();
        }


        public void SetUnselectAllState(EUnselectAllState state)
        {
            unselectAllState = state;
        }


        public bool IsSelected(EntityID entity)
        {
            return treeModel?.GetIsPostSelected(entity) ?? false;
        }


        public void SetIsPostSelectedToAll(bool select)
        {
            if (select)
            {
                using (new SceneBuilder.CollectChangedVisualState(false))
                {
                    // Copies the whole selected range, from index 0 for CountSelected entries,
                    // into the post-selection.
                    treeModel?.SetPostSelectedFromSelected(0, treeModel.CountSelected);

                    SetLastInteracted(null);
                }
            }
            else
            {
                using (new SceneBuilder.CollectChangedVisualState(false))
                {
                    ClearSelection();

                    SetLastInteracted(null);
                }
            }
        }


        public void Select(SelectionInspectorRowPresenter row, bool ctrl)
        {
            // The ctrl argument is combined with the live key state, while shift is read from the
            // keys alone. Shift takes precedence over ctrl.
            bool shift = InputHelper.IsAnyShiftPressed;
            ctrl = ctrl || InputHelper.IsAnyControlPressed;

            if (shift)
            {
                ShiftSelection(row, ctrl);
            }
            else
            {
                if (ctrl)
                {
                    using (new SceneBuilder.CollectChangedVisualState(false))
                    {
                        ToggleIsSelected(row);

                        treeModel?.SetLastInteracted(row.GetEntity());
                    }
                }
                else
                {
                    // A plain click clears everything, then post-selects only the clicked row.
                    using (new SceneBuilder.CollectChangedVisualState(false))
                    {
                        ClearSelection();

                        treeModel?.SetLastInteracted(row.GetEntity());

                        ToggleIsSelected(row, true);
                    }
                }
            }

            // Plain and ctrl clicks move the anchor to the clicked row. Shift clicks keep it, so
            // successive shift clicks extend from the same row.
            if (shift == false)
            {
                pivot = row.ID;
            }
        }


        void UnselectAll_ClickHandler()
        {
            if (unselectAllState == EUnselectAllState.None)
            {
                SetIsPostSelectedToAll(true);
            }
            else
            {
                SetIsPostSelectedToAll(false);
            }
        }


        void ShiftSelection(SelectionInspectorRowPresenter row, bool isCtrl)
        {
            int previousID = pivot;
            int lastClickedID = row.ID;

            int min = Mathf.Min(previousID, lastClickedID);
            int max = Mathf.Max(previousID, lastClickedID);
            // Inclusive range: with pivot 2 and row 5, min is 2, max is 5 and count is 4, so rows
            // 2 through 5 are post-selected.
            int count = 1 + max - min;

            using (new SceneBuilder.CollectChangedVisualState(false))
            {
                SetLastInteracted(null);

                // With ctrl held, the range is added to the existing post-selection instead of
                // replacing it.
                if (isCtrl == false)
                {
                    ClearSelection();
                }


                treeModel?.SetPostSelectedFromSelected(min, count);
            }

            // ClearSelection above may have reset the pivot to -1, so the anchor is restored here.
            pivot = previousID;
        }
        void ToggleIsSelected(SelectionInspectorRowPresenter row)
        {
            // Inverts the row's current state as reported by its presenter.
            treeModel?.SetIsPostSelected(row.GetEntity(), !row.IsSelected);
        }
        void ToggleIsSelected(SelectionInspectorRowPresenter row, bool value)
        {
            treeModel?.SetIsPostSelected(row.GetEntity(), value);
        }
    }
}
