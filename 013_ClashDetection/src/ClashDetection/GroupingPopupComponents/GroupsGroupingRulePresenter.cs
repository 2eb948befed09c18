/*
 * Holds one grouping rule and its row state (name, edit mode, broken flag and tooltip,
 * editability), and creates the row view only on request. Create spawns a view from the prefab,
 * pushes all stored state into it and subscribes to its clicks; Release unsubscribes and recycles
 * it. State set while no view exists is kept and applied on the next Create. Setters store the
 * value and forward it only when a view exists, and every hit-test query returns false without a
 * view.
 */
using System;
using ui6;
using UnityEngine;

namespace ClashDetection.GroupingPopupComponents
{
    
    public class GroupsGroupingRulePresenter : IDrawableCustomHeight
    {
        
        public IGroupingRule Rule;
        
        public event Action OnButtonEditClicked;

        public event Action OnButtonRemoveClicked;

        private GroupsGroupingRuleElement viewPrefab;
        private GroupsGroupingRuleElement view;
        private string name;
        private bool isEditMode;
        private bool isBroken;
        private bool isEditable;
        private string brokenTooltip;

        public bool IsViewExist => view != null;
        public bool isFiltered { get; set; }

        /// <summary>
        /// Fixed row height reported to the custom-height list.
        /// </summary>
        public float height => 33f;

        public GroupsGroupingRulePresenter(IGroupingRule rule, GroupsGroupingRuleElement prefab, bool isEditMode, bool isBroken, bool canEdit)
        {
            Rule = rule;
            viewPrefab = prefab;
            // The name is read from the rule once here; later changes to the rule appear only
            // after SetName.
            name = rule.GetGroupingName();
            this.isBroken = isBroken;
            this.isEditMode = isEditMode;
            isEditable = canEdit;
        }

        
        public void SetIsBroken(bool value, string tooltipCaption)
        {
            isBroken = value;
            brokenTooltip = tooltipCaption;
            if (IsViewExist)
            {
                view.SetIsWarningEnabled(isBroken, brokenTooltip);
            }
        }

        
        public void SetName(string value)
        {
            name = value;
            if (IsViewExist)
            {
                view.Refresh(value);
            }
        }

        
        public void Create(Transform parent)
        {
            if (!IsViewExist)
            {
                // Guarded so repeated Create calls neither spawn nor subscribe twice.
                view = viewPrefab.Spawn(parent);
                RefreshView();
                Subscribe();
            }
        }

        
        public void Release()
        {
            if (IsViewExist)
            {
                // Unsubscribing first means the view no longer raises this presenter's events once
                // it is recycled.
                Unsubscribe();
                view.Recycle();
                view = null;
            }
        }

        
        private void RefreshView()
        {
            if (IsViewExist)
            {
                // Clears any drop line left on a view taken from the prefab.
                view.RefreshDropLine(GroupsGroupingRuleElement.eDropPosition.None);
                view.Refresh(name);
                view.SetIsWarningEnabled(isBroken, brokenTooltip);
                view.SetIsEditable(isEditable);
                view.SetIsEditMode(isEditMode);
            }
        }

        
        private void Subscribe()
        {
            if (IsViewExist)
            {
                view.OnEditClicked += OnButtonEditClickHandler;
                view.OnRemoveClicked += OnButtonRemoveClickHandler;
            }
        }

        
        private void Unsubscribe()
        {
            if (IsViewExist)
            {
                view.OnEditClicked -= OnButtonEditClickHandler;
                view.OnRemoveClicked -= OnButtonRemoveClickHandler;
            }
        }

        
        private void OnButtonEditClickHandler()
        {
            OnButtonEditClicked?.Invoke();
        }

        
        private void OnButtonRemoveClickHandler()
        {
            OnButtonRemoveClicked?.Invoke();
        }

        public void SetPosition(float x, float y)
        {
            // Unlike the other view calls this has no existence check, so it needs Create to have
            // run first.
            view.SetPosition(x, y);
        }

        public void SetDropPosition(GroupsGroupingRuleElement.eDropPosition pos)
        {
            if (IsViewExist)
            {
                view.RefreshDropLine(pos);
            }
        }

        public bool IsDragStartHandled(Vector2 mouse)
        {
            return IsViewExist && view.IsDragStartHandled(mouse);
        }

        public bool IsDragHandler(Vector2 mouse)
        {
            return IsViewExist && view.IsDragHandled(mouse);
        }

        public bool IsHoverHandled(Vector2 mouse)
        {
            // Uses the drag-handle test, so hover counts only over the handle, which is shown only
            // in edit mode.
            return IsViewExist && view.IsDragStartHandled(mouse);
        }

        public bool IsMouseYHigher(Vector2 mouse)
        {
            // Without a view this is false, which GroupsComponent treats as the Bot drop position.
            return IsViewExist && view.IsMouseYHigher(mouse);
        }
    }
}
