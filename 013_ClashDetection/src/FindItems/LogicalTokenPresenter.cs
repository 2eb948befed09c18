/*
 * Presents the connector between two conditions, an AND/OR operator plus an optional NOT, and
 * writes it into a condition expression. Its state changes only through SetState. Clicks in the
 * view are only re-raised as events, so the owner decides the new operator and pushes it back with
 * SetState. Its height is read from the prefab once and never changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using vim;

namespace FindItems
{
    public class LogicalTokenPresenter : Presenter<LogicalTokenView>, IItemPresenter, IConditionBuildBaseSource
    {
        public event Action OnToggleAndOrRequested;
        public event Action OnClicked_NOT;
        public float height { get; private set; }
        public LogicalOP logical { get; private set; }
        public bool IsNot { get; private set; }

        public LogicalTokenPresenter(LogicalTokenView prefab) : base(prefab)
        {
            this.height = prefab.height;
        }

        public void SetState(LogicalOP logical, bool isNot)
        {
            // The view is redrawn only when the operator or the NOT flag actually changes.
            if (this.logical != logical || isNot != this.IsNot)
            {
                this.logical = logical;
                this.IsNot = isNot;
                RefreshView();
            }
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                // Only the view is redrawn here; the height stays the prefab value.
                View.Refresh(logical, this.IsNot);
            }
        }

        protected override void SubscribeForView()
        {
            this.View.OnAndOrToggleClicked += View_OnAndOrToggleClicked;
            this.View.OnClicked_NOT += View_OnClicked_NOT;
        }

        protected override void UnsubscribeFromView()
        {
            this.View.OnAndOrToggleClicked -= View_OnAndOrToggleClicked;
            this.View.OnClicked_NOT -= View_OnClicked_NOT;
        }

        private void View_OnClicked_NOT()
        {
            this.OnClicked_NOT?.Invoke();
        }

        private void View_OnAndOrToggleClicked()
        {
            OnToggleAndOrRequested?.Invoke();
        }

        public void FillInConditionExpression(IConditionBuilder conditionBuilder)
        {
            // Writes the operator and the NOT flag as one pair, so the builder receives both
            // together.
            conditionBuilder.AddLogical((this.logical, this.IsNot));
        }

        public void GetBlockerErrors(List<string> errorOutputList)
        {
        }

        public RectTransform GetActiveViewArea()
        {
            return IsViewExist ? View.RectTransform : null;
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        { }

        public void CollapseDropdowns()
        { }

        public void SetAvailableWidth(float availableWidth)
        { }
    }
}
