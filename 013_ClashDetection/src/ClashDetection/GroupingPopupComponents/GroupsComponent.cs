/*
 * Keeps the ordered list of grouping-rule presenters shown in a scrollable list, and adds, removes
 * and reorders them by drag and drop while in edit mode. The presenter list is handed to the
 * view's list builder in Awake, and every change to it is followed by SetDirty on the builder and
 * the OnGroupsChanged event. Drag calls must come in order: DragStartHandler records the dragged
 * index, DragHandler computes the insertion index, and DragFinishHandler applies it. Deactivating
 * releases and clears every presenter.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;

namespace ClashDetection.GroupingPopupComponents
{
    
    public class GroupsComponent : MonoBehaviour
    {
        
        public event Action OnGroupsChanged;

        
        public event Action<GroupsGroupingRulePresenter> OnGroupRemoved;

        
        /// <summary>
        /// Passed to the list builder's element holder in Awake; after each change to it the code
        /// calls SetDirty on the builder.
        /// </summary>
        public List<GroupsGroupingRulePresenter> Presenters = new List<GroupsGroupingRulePresenter>();

        private SelInspector.ScrollOnBorder scrollOnBorderComponent;
        [SerializeField] private GroupsComponentView view;

        
        /// <summary>
        /// Top offset given to the list in edit mode, so the rows start below the add-group button,
        /// which is shown only then.
        /// </summary>
        private const int addGroupButtonHeight = 32;

        
        private bool isActive;

        
        private bool isEditMode;

        
        /// <summary>
        /// Index of the presenter being dragged, or -1 when no drag started on a row handle.
        /// </summary>
        private int draggedElementIndex;

        
        /// <summary>
        /// Insertion index in the list as it was before the dragged row is removed; -1 when the
        /// pointer is over no row.
        /// </summary>
        private int onDragHandlerIndex;

        
        private void Awake()
        {
           // DragHandler passes it the pointer position on every drag step.
           scrollOnBorderComponent = new SelInspector.ScrollOnBorder(view.ScrollRect, view.ScrollRect.viewport, 0.1f, false, true); 
           var elementsHolder = new ElementsHolderCustom<GroupsGroupingRulePresenter>(Presenters);
           view.ListBuilder.LinkList(elementsHolder);
        }

        
        public IEnumerable<IGroupingRule> GetAllRules()
        {
            foreach (var presenter in Presenters)
            {
                yield return presenter.Rule;
            }
        }

        
        public void SetIsEditMode(bool value)
        {
            isEditMode = value;
            view.ListBuilder.Top = value ? addGroupButtonHeight : 0;
            view.AddNewGroupButton.gameObject.SetActive(value);
        }

        
        public void SetIsActive(bool value)
        {
            view.ListBuilder.IsActive = value;
            isActive = value;
            // Turning the component off releases every presenter's view and empties the list.
            if (!value)
            {
                Clear();
            }
        }

        
        public GroupsGroupingRulePresenter SpawnGroupPresenter(IGroupingRule group, Action openEditButtonClickHandler)
        {
            // The row is editable only when an edit handler is given, and it is never created in
            // the broken state here.
            var presenter = new GroupsGroupingRulePresenter(group, view.GroupPresenterPrefab, isEditMode, false, openEditButtonClickHandler != null);
            presenter.OnButtonEditClicked += openEditButtonClickHandler;
            // The lambda captures this presenter, so each remove button removes only its own row.
            presenter.OnButtonRemoveClicked += () => { OnRemovePresenterButtonClickHandler(presenter); };
            Presenters.Add(presenter);
            view.ListBuilder.SetDirty();
            OnGroupsChanged?.Invoke();
            return presenter;
        }

        
        private void OnRemovePresenterButtonClickHandler(GroupsGroupingRulePresenter presenter)
        {
            // The view is recycled before the presenter leaves the list; OnGroupRemoved then
            // receives the detached presenter.
            presenter.Release();
            Presenters.Remove(presenter);
            view.ListBuilder.SetDirty();
            OnGroupRemoved?.Invoke(presenter);
            OnGroupsChanged?.Invoke();
        }

        
        public bool HoverHandler(Vector2 mouse)
        {
            // Hover counts only over a row's drag handle, and only in edit mode.
            if (!isEditMode) return false;
            for (int i = 0; i < Presenters.Count; ++i)
            {
                if (Presenters[i].IsHoverHandled(mouse))
                {
                    return true;
                }
            }
            return false;
        }

        
        public bool DragStartHandler(Vector2 mouse)
        {
            if (!isEditMode) return false;
            // Both indices are reset so a failed start leaves no stale drag state.
            draggedElementIndex = -1;
            onDragHandlerIndex = -1;
            for (int i = 0; i < Presenters.Count; ++i)
            {
                if (Presenters[i].IsDragStartHandled(mouse))
                {
                    draggedElementIndex = i;
                    view.DragGhost.SetIsActive(true);
                    view.DragGhost.SetPosition(mouse.AdoptUIToScreen());
                    break;
                }
            }
            if (draggedElementIndex != -1)
            {
                // Ending the scroll rect's own drag keeps it from scrolling along with the row
                // being dragged.
                view.ScrollRect.OnEndDrag(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            }
            return draggedElementIndex != -1;
        }

        
        public void DragHandler(Vector2 mouse)
        {
            view.DragGhost.SetPosition(mouse.AdoptUIToScreen());
            bool handled = false;

            // Only the first row under the pointer is marked and every other row's line is
            // cleared. Example: with the pointer over row 1 and not above its reference Y, the
            // index becomes 2 and row 1 shows a bottom line; above that Y, the index becomes 1
            // with a top line.
            onDragHandlerIndex = -1;
            for (int i = 0; i < Presenters.Count; ++i)
            {
                if (Presenters[i].IsDragHandler(mouse) && !handled)
                {
                    handled = true;
                    onDragHandlerIndex = i;
                    if (!IsMouseYHigherThanGroupY(mouse, Presenters[i]))
                    {
                        Presenters[i].SetDropPosition(GroupsGroupingRuleElement.eDropPosition.Bot);
                        onDragHandlerIndex = i + 1;
                    }
                    else
                    {
                        Presenters[i].SetDropPosition(GroupsGroupingRuleElement.eDropPosition.Top);
                    }
                }
                else
                {
                    Presenters[i].SetDropPosition(GroupsGroupingRuleElement.eDropPosition.None);
                }
            }
            scrollOnBorderComponent.OnMouseHover(mouse);
        }

        
        public void DragFinishHandler()
        {
            // Example: dragging index 1 onto insertion index 3 removes the row, lowers the target
            // to 2 because the list shrank, and inserts it after the old row 2. Dragging from 3
            // onto 1 needs no shift.
            if (onDragHandlerIndex > -1)
            {
                var dragged = Presenters[draggedElementIndex];
                Presenters.RemoveAt(draggedElementIndex);
                if (onDragHandlerIndex > draggedElementIndex)
                {
                    onDragHandlerIndex--;
                }
                Presenters.Insert(onDragHandlerIndex, dragged);
                view.ListBuilder.SetDirty();
                OnGroupsChanged?.Invoke();
            }
            // Drop lines are cleared even when the drop landed outside every row.
            for (int i = 0; i < Presenters.Count; ++i)
            {
                Presenters[i].SetDropPosition(GroupsGroupingRuleElement.eDropPosition.None);
            }
            onDragHandlerIndex = -1;
            draggedElementIndex = -1;
            view.DragGhost.SetIsActive(false);
        }

        
        private bool IsMouseYHigherThanGroupY(Vector2 mouse, GroupsGroupingRulePresenter group)
        {
            return group.IsMouseYHigher(mouse);
        }

        
        private void Clear()
        {
            // Each view is released before the list is emptied, so none is left spawned.
            Presenters.ForEach(p =>p.Release());
            Presenters.Clear();
            OnGroupsChanged?.Invoke();
        }
    }
}
