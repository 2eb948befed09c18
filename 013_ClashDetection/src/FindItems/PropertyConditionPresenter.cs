/*
 * Presents one property condition: the selected property data and a flag set, which GetCondition
 * turns into a search Condition. With a view, the height is measured by the view. Without one, it
 * is estimated from the prefab and a cached values caption, so an enclosing list can lay out rows
 * that have no view. Each path that can change the height raises OnHeightChanged only when the
 * value really moves. Selection and flag edits made in the view are copied into this presenter
 * before its events are raised.
 */
using System;
using vim;

namespace FindItems
{
    using static ralveto.Project.Props5.Search;
    using UnityEngine;

    public class PropertyConditionPresenter : BaseSingleConditionPresenter<PropertyConditionView, PropertyConditionSettingsDropdown>
    {
        public event Action OnHeightChanged;
        public event Action OnUserFlagsChanged;
        public event Action OnUserResetRequested;

        public PropertyConditionData SelectedCondition { get; private set; }
        public ralveto.Project.Props5.Search.PropertyCondition.FlagsEnum SelectedFlags { get; private set; }

        private PropertyConditionView prefab;
        // Cache value string, so even if view isn't exist - we can estimate it
        private string valuesCaptionCache;
        private float availableWidth;

        public PropertyConditionPresenter(PropertyConditionView prefab, bool isInGroup, float availableWidth = -1) : base(prefab, isInGroup)
        {
            this.availableWidth = availableWidth;
            this.prefab = prefab;
            // This runs before any Refresh, so the first height is an estimate made with a null
            // caption and a default selection.
            RefreshView();
        }

        public void Refresh(PropertyConditionData selection, PropertyCondition.FlagsEnum flags)
        {
            this.SelectedCondition = selection;
            this.SelectedFlags = flags;
            // A null Values gives a null caption rather than an error.
            this.valuesCaptionCache = selection.Values?.FormString(9);
            // Validity follows the data passed in each time Refresh runs.
            this.SetIsValid(SelectedCondition.IsValid);

            RefreshView();
        }

        public void RefreshFlags(PropertyCondition.FlagsEnum flags)
        {
            this.SelectedFlags = flags;
            if (IsViewExist)
            {
                View.RefreshFlags(SelectedFlags);
            }
        }

        public override void SetAvailableWidth(float width)
        {
            this.availableWidth = width;
            RefreshView();
        }

        protected override void RefreshView()
        {
            // Base refresh runs first, then the selection, flags and height are applied.
            base.RefreshView();

            var prevHeight = height;

            if (IsViewExist)
            {
                View.RefreshSelection(SelectedCondition);
                View.RefreshFlags(SelectedFlags);
                height = View.RefreshLayout(availableWidth);
            }
            else
            {
                // The estimate needs no view, which lets collapsed or offscreen rows still report
                // a height.
                height = prefab.GetEstimateHeight(availableWidth, valuesCaptionCache);
            }

            if (!Mathf.Approximately(height, prevHeight))
            {
                OnHeightChanged?.Invoke();
            }
        }

        protected override void SubscribeForView()
        {
            base.SubscribeForView();

            View.OnUserSelectionChanged += View_OnSelectionChanged;
            View.OnUserFlagToggled += View_OnUserFlagToggled;
            View.OnUserResetRequested += View_OnUserResetRequested;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();
            View.OnUserSelectionChanged -= View_OnSelectionChanged;
            View.OnUserFlagToggled -= View_OnUserFlagToggled;
            View.OnUserResetRequested -= View_OnUserResetRequested;
        }

        private void View_OnUserResetRequested()
        {
            this.OnUserResetRequested?.Invoke();
        }

        private void View_OnUserFlagToggled(PropertyCondition.FlagsEnum flag)
        {
            // XOR toggles one flag: with only A set, toggling B gives A and B, and toggling B
            // again gives only A.
            SelectedFlags ^= flag; // add or remove
            View.RefreshFlags(SelectedFlags);
            OnUserFlagsChanged?.Invoke();
        }

        private void View_OnSelectionChanged()
        {
            // The selection is read back from the view; only the layout is rerun, not a full
            // RefreshView.
            SelectedCondition = View.GetSelection();
            SetIsValid(SelectedCondition.IsValid);

            var prevHeight = this.height;
            this.height = View.RefreshLayout(availableWidth);
            if (!Mathf.Approximately(height, prevHeight))
            {
                OnHeightChanged?.Invoke();
            }
        }

        protected override Condition GetCondition()
        {
            // A new Condition is built on each call from the current selection and flags.
            return HelperV5.CreatePropertyCondition(SelectedCondition, SelectedFlags);
        }

        public override IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner)
        {
            return cloner.Clone(this);
        }
    }
}
