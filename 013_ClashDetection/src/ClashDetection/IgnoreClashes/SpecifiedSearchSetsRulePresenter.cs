/*
 * Presents one ignore-clashes rule that pairs two specific search sets, A and B, and spawns its
 * view lazily. Create spawns the view from the prefab, fills it and subscribes to its clicks.
 * Release unsubscribes and recycles the view, while setA, setB and the interactable flag stay in
 * the presenter, so the rule can be created and released repeatedly. Edit clicks open the shared
 * dropdown in single-selection mode and store the chosen set. GetData returns the pair as a
 * SpecifiedSets rule.
 */
using aux;
using System;
using UnityEngine;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.IgnoreClashes
{
    public class SpecifiedSearchSetsRulePresenter : IRulePresenter
    {
        public event Action OnDeleteRequested;

        /// <summary>
        /// The view comes and goes through Create and Release; other members check this before
        /// touching it.
        /// </summary>
        public bool IsViewExist => view != null;
        public bool isFiltered { get; set; }
        /// <summary>
        /// Fixed height, not measured from the view.
        /// </summary>
        public float height => 109f;
        /// <summary>
        /// Both sides must be chosen for the rule to count as filled.
        /// </summary>
        public bool IsFilled => setA != null && setB != null;

        private SpecifiedSearchSetsRuleElement prefab = default;
        private SpecifiedSearchSetsRuleElement view = default;

        private SetRef setA = default;
        private SetRef setB = default;

        private SearchSetsSelectionController editController = default;
        /// <summary>
        /// Kept so that a newly spawned view gets the same state, because RefreshView reapplies it.
        /// </summary>
        private bool isInteractable = default;

        public SpecifiedSearchSetsRulePresenter(SpecifiedSearchSetsRuleElement prefab,
                                                SearchSetsSelectionController editController,
                                                SetRef setA,
                                                SetRef setB)
        {
            this.editController = editController;
            this.prefab = prefab;
            this.setA = setA;
            this.setB = setB;
        }

        public void Create(Transform parent)
        {
            if (!IsViewExist)
            {
                this.view = prefab.Spawn(parent);
                RefreshView();
                SubscribeToEvents();
            }
        }

        /// <summary>
        /// Stores the value even when there is no view, so the next Create applies it.
        /// </summary>
        public void SetInteractable(bool value)
        {
            this.isInteractable = value;

            if (view != null)
            {
                this.view.SetInteractable(value);
            }
        }

        /// <summary>
        /// Either entry can be null, since nothing here requires IsFilled.
        /// </summary>
        public IgnoreClashesRuleData GetData()
        {
            return new IgnoreClashesRuleData()
            {
                Type = eRuleType.SpecifiedSets,
                SearchSets = new SetRef[]
                {
                        setA,
                        setB
                }
            };
        }

        public void Release()
        {
            // Handlers are removed before recycling, so the recycled instance no longer reaches
            // this presenter.
            if (IsViewExist)
            {
                UnsubscribeFromEvents();
                this.view.Recycle();
                this.view = null;
            }
        }

        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                view.SetPosition(x, -y);
            }
        }

        // PRIVATE

        private void SubscribeToEvents()
        {
            if (IsViewExist)
            {
                this.view.OnEditAClicked += EditAClickHandler;
                this.view.OnEditBClicked += EditBClickHandler;
                this.view.OnDeleteButtonClicked += DeleteRuleRequestHandler;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (IsViewExist)
            {
                this.view.OnEditAClicked -= EditAClickHandler;
                this.view.OnEditBClicked -= EditBClickHandler;
                this.view.OnDeleteButtonClicked -= DeleteRuleRequestHandler;
            }
        }

        private void EditAClickHandler(RectTransform buttonEditRT)
        {
            vim.Marker.api.SearchSets.GetAllLoaded(out var sets);

            // The current set is passed as a one-item list, or as null when none is chosen.
            var setsACopy = setA != null ? new System.Collections.Generic.List<SetRef>(1) { setA } : null;

            // Single selection. The lambda parameter shadows the field, so this.setA is the stored
            // value and setA is the dropdown's list.
            editController.OpenEdit(sets, setsACopy, buttonEditRT, false, setA =>
            {
                // A null or empty choice clears side A. Otherwise only the first set is used, and
                // a null from GetSetRef also leaves A unset.
                if (setA == null || setA.Count == 0)
                {
                    this.setA = null;
                }
                else
                {
                    this.setA = vim.Marker.api.SearchSets.GetSetRef(setA[0]);
                }

                RefreshView();
            });
        }

        private void EditBClickHandler(RectTransform buttonEditRT)
        {
            vim.Marker.api.SearchSets.GetAllLoaded(out var sets);

            var setsBCopy = setB != null ? new System.Collections.Generic.List<SetRef>(1) { setB } : null;

            // Same flow as side A, writing to setB.
            editController.OpenEdit(sets, setsBCopy, buttonEditRT, false, setB =>
            {
                if (setB == null || setB.Count == 0)
                {
                    this.setB = null;
                }
                else
                {
                    this.setB = vim.Marker.api.SearchSets.GetSetRef(setB[0]);
                }

                RefreshView();
            });
        }

        private void RefreshView()
        {
            // Unset sides show an empty caption and no warning. The interactable flag is reapplied
            // after every refresh, which is how a freshly spawned view gets it.
            if (view != null)
            {
                var dataA = new SearchSetsSelectionComponent.RefreshData()
                {
                    SelectedSets = setA == null ? string.Empty : HelperV5.GetSearchSetName(setA),
                    WarningCaption = GetWarningString(setA)
                };

                var dataB = new SearchSetsSelectionComponent.RefreshData()
                {
                    SelectedSets = setB == null ? string.Empty : HelperV5.GetSearchSetName(setB),
                    WarningCaption = GetWarningString(setB)
                };

                view.Refresh(dataA, dataB);
                view.SetInteractable(isInteractable);
            }
        }

        private string GetWarningString(SetRef set)
        {
            if (set == null)
                return string.Empty;

            // Checks the single set as a one-item list, using the same helper as the multi-set
            // selectors.
            return aux.CDStateHelper.GetIgnoreClashesSearchSetWarningCaption(new System.Collections.Generic.List<SetRef>(1) { set }, false);
        }

        private void DeleteRuleRequestHandler()
        {
            this.OnDeleteRequested?.Invoke();
        }
    }
}
