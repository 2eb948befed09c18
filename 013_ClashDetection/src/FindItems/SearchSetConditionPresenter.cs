/*
 * Presents a condition that refers to another saved search set. Refresh resolves the reference
 * against the loaded search sets, caches the result and prepares the title and status captions.
 * GetBlockerErrors and the view read only those cached values, so Refresh must run again after the
 * reference or the loaded sets change. Its height is read from the prefab once.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.Events;
using vim;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
    using Marker = vim.Marker;
    public class SearchSetConditionPresenter : BaseSingleConditionPresenter<SearchSetConditionView, FindItemsSettingsDropdown>
    {
        public SetCondition SetCondition { get; private set; }

        public event Action OnTestSelectionRequested;

        /// <summary>
        /// The loaded set found for the reference, or null when there is no reference or nothing
        /// loaded matches it.
        /// </summary>
        private MarkerSearchSet cachedMss;
        private string titleCaption;
        private string statusCaption;
        /// <summary>
        /// A set that was not loaded reads as BrokenLink, which counts as a blocking error.
        /// </summary>
        private MarkerSearchSet.SearchSetStatus statusEnum => cachedMss != null ? cachedMss.Status : MarkerSearchSet.SearchSetStatus.BrokenLink;

        public SearchSetConditionPresenter(SearchSetConditionView prefab, bool isInGroup): base(prefab, isInGroup)
        {
            this.height = prefab.Height;
        }

        public override void GetBlockerErrors(List<string> errorOutputList)
        {
            // Broken or recursive links block the search, and their status text is the error
            // shown.
            if (statusEnum == MarkerSearchSet.SearchSetStatus.BrokenLink || statusEnum == MarkerSearchSet.SearchSetStatus.RecursiveLink)
            {
                // The status caption from the last Refresh becomes the error text, either the
                // missing-set message or the set's own status string.
                errorOutputList.Add(statusCaption);
            }
        }

        public void Refresh(SetCondition setCondition)
        {
            SetCondition = setCondition;
            var setRef = SetCondition.Ref;

            // Valid when the condition carries either its own set or a reference to one.
            this.SetIsValid(setCondition != null && (setCondition.set != null || setRef != null));

            // With no reference nothing is looked up, so statusEnum reads BrokenLink.
            cachedMss = setRef == null
                ? null
                : Marker.api.SearchSets.GetLoaded(setRef.GUID);

            titleCaption = HelperV5.TryGetSearchSetDisplayName(cachedMss, setRef);

            // A set that did not resolve gets a localized message built from the display name;
            // otherwise the caption comes from the set's status.
            if (cachedMss == null)
            {
                statusCaption = string.Format(UserText.GetLocalizedString("Search Set \"{0}\" is missing."), titleCaption);
            }
            else
            {
                statusCaption = HelperV5.searchSetStatusUtil.GetNodeStatusString(cachedMss);
            }

            RefreshView();
        }

        protected override void RefreshView()
        {
            base.RefreshView();

            if (IsViewExist)
            {
                // The captions are computed in Refresh, so showing them needs no new lookup.
                View.Refresh(titleCaption, statusCaption);
            }
        }

        protected override void SubscribeForView()
        {
            base.SubscribeForView();
            View.OnTestSelectionClick += View_OnTestSelectionClick;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();
            View.OnTestSelectionClick -= View_OnTestSelectionClick;
        }

        protected override Condition GetCondition()
        {
            // Returns the stored condition object as it is, not a copy.
            return SetCondition;
        }

        private void View_OnTestSelectionClick()
        {
            OnTestSelectionRequested?.Invoke();
        }

        public override IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner)
        {
            return cloner.Clone(this);
        }
    }
}
