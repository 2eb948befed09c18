/*
 * Relays each button click from an AddTokenView to a matching public event, so other code reacts
 * to the click by subscribing to the presenter rather than to the view. SubscribeForView and
 * UnsubscribeFromView attach and detach the same eight handlers, one per view event. A view may
 * not exist at any given time. Area, gesture-blocker and dropdown queries check IsViewExist and
 * otherwise return default or do nothing. Consume and Fill use null-conditional calls instead. The
 * width and condition-building methods are empty, so this item adds nothing to a condition
 * expression.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui6;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;
using vim;

namespace FindItems
{
    public class AddTokenPresenter: Presenter<AddTokenView>, IItemPresenter, IConditionBuildBaseSource, IInteractableConsumer
    {
        #region events
        /// <summary>
        /// Each request event is raised with no arguments by its view handler below. With no
        /// subscriber, the click is dropped.
        /// </summary>
        public event Action OnAddPropertyConditionRequested;
        public event Action OnAddCurrentSelectionRequested;
        public event Action OnAddBelowCurrentSelectionRequested;
        public event Action OnAddSearchSetRequested;
        public event Action OnAddSearchSetConditionsRequested;
        public event Action OnAddSectionBoxRequested;
        public event Action OnAddGroupRequested;
        public event Action OnInteracted;
        #endregion
        
        /// <summary>
        /// Read once from the prefab in the constructor and not updated anywhere here, so it
        /// reflects the prefab and not a live view.
        /// </summary>
        public float height { get; private set; }

        /// <summary>
        /// True only while a view instance exists.
        /// </summary>
        public bool IsActive => IsViewExist;

        public AddTokenPresenter(AddTokenView prefab) : base(prefab)
        {
            height = prefab.height;
        }

        protected override void RefreshView()
        { }

        /// <summary>
        /// Must stay in step with UnsubscribeFromView. A handler attached here but not removed
        /// there would keep forwarding clicks from a view being torn down. A second subscribe
        /// without an unsubscribe would raise each request twice.
        /// </summary>
        protected override void SubscribeForView()
        {
            View.OnAddGroupClicked += View_OnAddGroupClicked;
            View.OnAddCurrentSelectionClicked += View_OnAddCurrentSelectionClicked;
            View.OnAddBelowCurrentSelectionClicked += View_OnAddBelowCurrentSelectionClicked;
            View.OnAddPropertyConditionClicked += View_OnAddPropertyConditionClicked;
            View.OnAddSearchSetClicked += View_OnAddSearchSetClicked;
            View.OnAddSearchSetConditionsClicked += View_OnAddSearchSetConditionsClicked;
            View.OnAddSelectionBoxClicked += View_OnAddSelectionBoxClicked;
            
            View.OnInteracted += View_OnInteracted;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnAddGroupClicked -= View_OnAddGroupClicked;
            View.OnAddCurrentSelectionClicked -= View_OnAddCurrentSelectionClicked;
            View.OnAddBelowCurrentSelectionClicked -= View_OnAddBelowCurrentSelectionClicked;
            View.OnAddPropertyConditionClicked -= View_OnAddPropertyConditionClicked;
            View.OnAddSearchSetClicked -= View_OnAddSearchSetClicked;
            View.OnAddSearchSetConditionsClicked -= View_OnAddSearchSetConditionsClicked;
            View.OnAddSelectionBoxClicked -= View_OnAddSelectionBoxClicked;
            
            View.OnInteracted -= View_OnInteracted;
        }

        private void View_OnAddGroupClicked()
        {
            OnAddGroupRequested?.Invoke();
        }
        
        private void View_OnAddPropertyConditionClicked()
        {
            OnAddPropertyConditionRequested?.Invoke();
        }

        private void View_OnAddCurrentSelectionClicked()
        {
            OnAddCurrentSelectionRequested?.Invoke();
        }

        private void View_OnAddBelowCurrentSelectionClicked()
        {
            OnAddBelowCurrentSelectionRequested?.Invoke();
        }
        
        private void View_OnAddSearchSetClicked()
        {
            OnAddSearchSetRequested?.Invoke();
        }
        
        private void View_OnAddSearchSetConditionsClicked()
        {
            OnAddSearchSetConditionsRequested?.Invoke();
        }
        
        private void View_OnAddSelectionBoxClicked()
        {
            // The view's selection-box click is forwarded as the section-box request.
            OnAddSectionBoxRequested?.Invoke();
        }
        
        private void View_OnInteracted()
        {
            OnInteracted?.Invoke();
        }


        public RectTransform GetActiveViewArea()
        {
            // With no view this returns null, the default for a RectTransform reference.
            return IsViewExist ? View.RectTransform : default;
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            // Appends the view's blockers to the caller's list. The list is left unchanged when no
            // view exists.
            if(IsViewExist) View.GetActiveGesturesBlockers(list);
        }

        public void CollapseDropdowns()
        {
            if(IsViewExist) View.CollapseDropdown();
        }

        public void SetAvailableWidth(float availableWidth)
        { }

        /// <summary>
        /// Contributes nothing to the condition being built.
        /// </summary>
        public void FillInConditionExpression(IConditionBuilder conditionBuilder)
        { }

        public void Consume(IReusableData inputData)
        {
            // Uses a null-conditional call, so input arriving while no view exists is ignored.
            View?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            View?.Fill(log);
        }
    }
}
