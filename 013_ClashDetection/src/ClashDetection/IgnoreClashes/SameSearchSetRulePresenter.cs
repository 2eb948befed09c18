/*
 * Presenter for a "same search set" rule holding at most one SetRef. Create spawns a pooled view,
 * and RefreshView pushes the set name, a warning caption and the interactability to it. The edit
 * button opens the shared selection controller with all loaded sets. Its callback stores the first
 * chosen set, or null, and redraws. Delete clicks are forwarded as OnDeleteRequested. IsFilled is
 * true only once a set has been chosen.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using aux;
using vim;
using UnityEngine;
using static vim.Marker;

namespace ClashDetection.IgnoreClashes
{
    public class SameSearchSetRulePresenter : IRulePresenter
    {
        public event Action OnDeleteRequested;

        public SameSearchSetRulePresenter(SameSearchSetRuleElement prefab,
                                          SearchSetsSelectionController editController,
                                          SetRef set)
        {
            this.editController = editController;
            this.prefab = prefab;
            this.set = set;
        }

        // IFilterable.

        public bool isFiltered { get; set; }

        // IDrawableCustomHeight.

        public float height => 85;


        // IRulePresenter.

        public bool IsFilled => set != null;

        /// <summary>
        /// RefreshView also applies the remembered interactability, so SetInteractable calls made
        /// before Create still take effect.
        /// </summary>
        public void Create(Transform parent)
        {
            if (IsViewExist)
                return;

            view = prefab.Spawn(parent);

            RefreshView();
            SubscribeToEvents();
        }

        public void SetInteractable(bool value)
        {
            isInteractable = value;

            if (view != null)
                view.SetInteractable(value);
        }

        public IgnoreClashesRuleData GetData()
        {
            var data = new IgnoreClashesRuleData()
            {
                Type = eRuleType.SameSet,
                SearchSets = new SetRef[] { set }
            };

            return data;
        }

        public void Release()
        {
            if (IsViewExist)
            {
                UnsubscribeFromEvents();
                view.Recycle(true);
                view = null;
            }
        }


        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
                view.SetPosition(x, -y);
        }


        // Private methods.

        public bool IsViewExist => view != null;

        private void SubscribeToEvents()
        {
            if (!IsViewExist)
                return;

            view.OnButtonEditClicked += EditButtonClickedHandler;
            view.OnDeleteButtonClicked += DeleteRuleRequestHandler;
        }

        private void UnsubscribeFromEvents()
        {
            if (!IsViewExist)
                return;

            view.OnButtonEditClicked -= EditButtonClickedHandler;
            view.OnDeleteButtonClicked -= DeleteRuleRequestHandler;
        }

        private void RefreshView()
        {
            // Without a view there is nothing to draw; the current state is applied later when
            // Create runs.
            if (view == null)
                return;

            var warningStr = GetWarningString();

            var refreshData = new SearchSetsSelectionComponent.RefreshData()
            {
                SelectedSets = set == null ? string.Empty : HelperV5.GetSearchSetName(set),
                WarningCaption = warningStr
            };

            view.Refresh(refreshData);
            view.SetInteractable(isInteractable);
        }

        private string GetWarningString()
        {
            // An empty rule gets no warning caption.
            if (set == null)
                return string.Empty;

            var warning = CDStateHelper.GetIgnoreClashesSearchSetWarningCaption(new List<SetRef>(1) { set }, false);
            return warning;
        }

        // Handlers.

        private void EditButtonClickedHandler(RectTransform buttonEditRT)
        {
            // All loaded sets are offered, and the current set, if there is one, is the only
            // preselected entry.
            api.SearchSets.GetAllLoaded (out var searchSets);

            var selectedList = set == null ? null : new List<SetRef>(1) { set };
            // The result arrives later through EditCallback, not as the return value of this call.
            editController.OpenEdit(searchSets, selectedList, buttonEditRT, false, EditCallback);
        }

        private void EditCallback(List<MarkerSearchSet> sets)
        {
            // An empty or null result clears the rule. When several sets are picked only the first
            // is kept, so choosing three sets stores sets[0].
            if (sets == null || sets.Count == 0)
                set = null;
            else
                set = api.SearchSets.GetSetRef(sets[0]);

            RefreshView();
        }

        private void DeleteRuleRequestHandler()
        {
            OnDeleteRequested?.Invoke();
        }

        /// <summary>
        /// prefab is the template; view is the spawned instance, or null when none exists.
        /// </summary>
        SameSearchSetRuleElement prefab, view;
        SearchSetsSelectionController editController;
        SetRef set;
        bool isInteractable;
    }
}
