/*
 * Shows the revisions of an IRevisionsHolder as list rows and turns clicks into selection,
 * highlighting and two events: a double-click reports the row's revision, and the make-current
 * button reports the selected Evvirel sheet revision. Refresh(holder) swaps the source, starts its
 * loading and rebuilds the rows, and the holder's change notifications rebuild them again as data
 * arrives. Each rebuild recreates every RowPresenter and then reapplies the stored toggled,
 * auxiliary and selected ids by guid. Highlighting and selection therefore survive a rebuild
 * whenever a row with the same guid comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using services;
using UnityEngine;
using UnityEngine.UI;
using vim;
using ui6;

namespace RevisionStory
{
    public class RevisionsStoryTable : MonoBehaviour, IRevisionStoryTable
    {
        public event Action<NN<IRevision>> OnRevisionDoubleClicked;
        public event Action<NN<IEvvirelSheetRevizion>> OnRevisionMakeCurrent;
        
        [SerializeField]
        public CustomHeightListBuilder5 listBuilder;

        [SerializeField]
        private RowView itemPrefab;

        [SerializeField]
        private Button makeCurrentButton;

        [SerializeField]
        private GameObject loadingImage;
        
        /// <summary>
        /// Linked to the list builder once in Awake, so rebuilds clear and refill this same list
        /// instead of replacing it.
        /// </summary>
        private readonly List<RowPresenter> presenters = new List<RowPresenter>();

        private IRevisionsHolder revisionsHolder;

        /// <summary>
        /// These ids outlive the presenters; Refresh reapplies them to the new rows.
        /// </summary>
        private string toggledRevisionId;
        private string toggleAuxRevision;
        private string selectedRevisionId;
        /// <summary>
        /// True once Awake has linked the list builder; until then Refresh does not release it.
        /// </summary>
        private bool revisionsHolderInited;

		public void Refresh(IRevisionsHolder revisionsHolder)
		{
			// Loading is hidden first so that a null holder leaves no indicator; it is shown again
			// only when a holder is attached.
			ToggleLoading(false);

			if (this.revisionsHolder != null)
			{
				// The old holder is unsubscribed and deactivated so that its late notifications
				// cannot rebuild rows for the new source.
				this.revisionsHolder.OnChanged -= HandleRevisionsChanged;
				this.revisionsHolder.Deactivate();
			}

			this.revisionsHolder = revisionsHolder;

			if (this.revisionsHolder != null)
			{
				// Subscribing before LoadOnce means a notification raised during LoadOnce itself
				// still reaches this table.
				this.revisionsHolder.OnChanged += HandleRevisionsChanged;
				ToggleLoading(true);

				this.revisionsHolder.LoadOnce();
			}
			
			Refresh();
		}

        /// <summary>
        /// A row is highlighted when its guid matches either this id or the auxiliary id; e.g.
        /// toggled "A" and auxiliary "B" highlight rows A and B, and a later ToggleRevision("C")
        /// leaves B and C highlighted.
        /// </summary>
        public void ToggleRevision(string revisionId)
        {
            toggledRevisionId = revisionId;
            presenters.ForEach(x => x.Toggle(x.Guid == toggleAuxRevision || x.Guid == toggledRevisionId));
        }

        public void ToggleAuxRevision(string revisionId)
        {
            toggleAuxRevision = revisionId;
            presenters.ForEach(x => x.Toggle(x.Guid == toggleAuxRevision || x.Guid == toggledRevisionId));
        }

        protected virtual void Awake()
        {
            listBuilder.LinkList(new ElementsHolderCustom<RowPresenter>(presenters));
            
            revisionsHolderInited = true;

            itemPrefab.CreatePool(1);
            makeCurrentButton.onClick.AddListener(MakeCurrent);
        }

        /// <summary>
        /// Every change rebuilds the rows, partial ones included; the loading indicator is hidden
        /// only when the holder reports it has finished.
        /// </summary>
        private void HandleRevisionsChanged(bool finished)
        {
            if (finished)
            {
                ToggleLoading(false);
            }
            
            Refresh();
        }

        private void ToggleLoading(bool loading)
        {
            loadingImage.SetActive(loading);
        }

        /// <summary>
        /// Selection is single: every row is re-marked, and the make-current button's visibility
        /// and enabled state are recomputed for the new selection.
        /// </summary>
        public void SelectRevision(string revisionId)
        {
            selectedRevisionId = revisionId;
            presenters.ForEach(x => x.Select(x.Guid == revisionId));
            makeCurrentButton.gameObject.SetActive(MakeCurrentVisible());
            makeCurrentButton.interactable = MakeCurrentCanExecute();
        }

        private void Refresh()
        {
            if (revisionsHolderInited) {
                listBuilder.Release();
            }
            presenters.Clear();

            if (revisionsHolder != null)
            {
                foreach (var r in revisionsHolder.GetRevisions())
                {
                    // Each revision gets a new presenter; the handlers capture that presenter, so
                    // a click selects by its guid.
                    var revPresenter = new RowPresenter(itemPrefab, r, false, false);
                    revPresenter.OnClick += () => ItemOnClick(revPresenter);
                    var local = r;
                    revPresenter.OnDoubleClick += () => ItemOnDoubleClick(revPresenter, local);
                    presenters.Add(revPresenter);
                }
            }

            listBuilder.SetDirty();

            ToggleRevision(toggledRevisionId);
            SelectRevision(selectedRevisionId);

            // With no holder the list is hidden.
            listBuilder.IsActive = (revisionsHolder != null);
        }

        /// <summary>
        /// Nothing happens without a subscriber or when the row has no revision; the statistic
        /// recorded is RevisionOpenedTimeline for an Evvirel sheet revision and IssueOpenedTimeline
        /// for any other row.
        /// </summary>
        private void ItemOnDoubleClick(RowPresenter revPresenter, IRevision local)
        {
            if (OnRevisionDoubleClicked != null)
            {
                var r = NN<IRevision>.TryCreate(revPresenter?.Revision);
                if (r.HasValue)
                {
                    if (!r.Value.nn.IsEvvirelSheetRevizion)
                    {
                        Statistics.AddStat(StatActionType.IssueOpenedTimeline);
                    }
                    else
                    {
                        Statistics.AddStat(StatActionType.RevisionOpenedTimeline);
                    }
                    
                    OnRevisionDoubleClicked(r.Value);
                }

            }
        }

        private void ItemOnClick(RowPresenter revPresenter)
        {
            SelectRevision(revPresenter?.Guid);
        }

        /// <summary>
        /// Requires a subscriber and a selection; the event is raised only when the selected row's
        /// GetEvvirelSheetRevizion yields a non-null value.
        /// </summary>
        private void MakeCurrent()
        {
            if (OnRevisionMakeCurrent != null && !string.IsNullOrEmpty(selectedRevisionId))
            {
                var selectedPresenter = presenters.Find(x => x.Guid == selectedRevisionId);
                var r = selectedPresenter?.Revision?.GetEvvirelSheetRevizion().CreateNN();
                if (r.HasValue)
                {
                    OnRevisionMakeCurrent?.Invoke(r.Value);
                }
            }
        }

        /// <summary>
        /// The button shows only for a selected Evvirel revision that is not the first Evvirel row
        /// in list order; e.g. with rows [CDE, Evvirel A, CDE, Evvirel B], selecting A hides it and
        /// selecting B shows it.
        /// </summary>
        private bool MakeCurrentVisible()
        {
            var selectedPresenter =
                presenters.FirstOrDefault(x => x.Guid == selectedRevisionId);
            if (selectedPresenter != null && selectedPresenter.Revision.IsEvvirelSheetRevizion)
            {
                var hasNotSheetMaster = presenters.Find(p => p.Revision.IsEvvirelSheetRevizion) != selectedPresenter;
                return hasNotSheetMaster;
            }

            return false;
        }

        /// <summary>
        /// Enabled only when the button is visible, project change operations are not all disabled,
        /// and the user has REVERT_REVISION rights on the selected revision's sheet document.
        /// </summary>
        private bool MakeCurrentCanExecute()
        {
            if (!MakeCurrentVisible())
            {
                return false;
            }

            var selectedPresenter =
                presenters.FirstOrDefault(x => x.Guid == selectedRevisionId);

            if (selectedPresenter != null &&
                selectedPresenter.Revision != null &&
                selectedPresenter.Revision.IsEvvirelSheetRevizion)
            {
                var sheetDoc =
                    selectedPresenter.Revision.GetEvvirelSheetRevizion().GetSheetDocument();

                return (!LoadedProject.AllChangeOperationsDisabled() && SheetsHelper.HasActionRights(
                    sheetDoc, SheetsHelper.eSheetActions.REVERT_REVISION));
            }

            return false;
        }
    }
}
