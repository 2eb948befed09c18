/*
 * Drives a selectable revision list. Refresh(holder) swaps the revisions source, rebuilds one
 * RowPresenter per revision into the presenters list that the list builder was linked to in Awake,
 * and reapplies the remembered selection by id. The holder's OnChanged event triggers a rebuild
 * each time it fires, and hides the loading image once loading reports finished. A single click
 * selects a row; a double click raises OnRevisionDoubleClicked with that row's revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using UnityEngine;

namespace RevisionStory
{
    public class RevisionsStoryTable_SelectOnly : MonoBehaviour
    {
        [SerializeField]
        public CustomHeightListBuilder5 listBuilder;
        [SerializeField]
        private RowView itemPrefab;
        [SerializeField]
        private GameObject loadingImage;

        private List<RowPresenter> presenters = new List<RowPresenter>();
        private IRevisionsHolder revisionsHolder;
        /// <summary>
        /// Kept separately from selectedRevision so the selection survives a rebuild: after new
        /// presenters are made, SelectRevision is replayed with this id.
        /// </summary>
        private string selectedRevisionId;

        public IRevision selectedRevision { get; private set; }

        public event Action<NN<IRevision>> OnRevisionDoubleClicked;

        /// <summary>
        /// Set in Awake once the list builder is linked; until then Refresh skips Release.
        /// </summary>
        private bool revisionsHolderInited;

        /// <summary>
        /// Order matters: the previous holder is unsubscribed and deactivated before the new one is
        /// subscribed, so change events from the old holder no longer rebuild this table. The
        /// loading image shows only while a non-null holder loads; passing null clears the list and
        /// leaves the image hidden.
        /// </summary>
        public void Refresh(IRevisionsHolder revisionsHolder)
        {
            ToggleLoading(false);

            if (this.revisionsHolder != null)
            {
                this.revisionsHolder.OnChanged -= HandleRevisionsChanged;
                this.revisionsHolder.Deactivate();
            }

            this.revisionsHolder = revisionsHolder;
            if (this.revisionsHolder != null)
            {
                this.revisionsHolder.OnChanged += HandleRevisionsChanged;
                ToggleLoading(true);
                this.revisionsHolder.LoadOnce();
            }
            Refresh();
        }

        public void SelectRevision(string revisionId)
        {
            this.selectedRevisionId = revisionId;

            presenters.ForEach(x => x.Select(x.Guid == selectedRevisionId));

            // Null when no presenter has the id, for example when the selected revision is no
            // longer in the holder after a rebuild.
            this.selectedRevision = presenters.FirstOrDefault(x => x.Guid == selectedRevisionId)?.Revision;
        }

        private void Awake()
        {
            // The same presenters list instance is passed in, which is why Refresh clears and
            // refills it rather than replacing it.
            listBuilder.LinkList(new ElementsHolderCustom<RowPresenter>(presenters));
            this.revisionsHolderInited = true;

            itemPrefab.CreatePool(1);
        }

        private void HandleRevisionsChanged(bool finished)
        {
            // Intermediate change notifications rebuild the list but keep the loading image
            // visible.
            if (finished)
            {
                ToggleLoading(false);
            }
            Refresh();
        }

        private void Refresh()
        {
            if (revisionsHolderInited)
            {
                listBuilder.Release();
            }
            presenters.Clear();

            if (revisionsHolder != null)
            {
                // The handlers capture this iteration's presenter, so each row reports its own
                // click.
                foreach (var rev in revisionsHolder.GetRevisions())
                {
                    var revPresenter = new RowPresenter(itemPrefab, rev, false, false);
                    revPresenter.OnClick += () => ItemOnClick(revPresenter);
                    revPresenter.OnDoubleClick += () => ItemOnDoubleClick(revPresenter, rev);
                    presenters.Add(revPresenter);
                }
            }
            listBuilder.SetDirty();

            this.SelectRevision(this.selectedRevisionId);

            // Hides the list entirely when there is no holder.
            listBuilder.IsActive = revisionsHolder != null;
        }

        private void ToggleLoading(bool loading)
        {
            loadingImage.SetActive(loading);
        }

        private void ItemOnDoubleClick(RowPresenter revPresenter, IRevision local)
        {
            // Only a non-null revision is forwarded to subscribers.
            var aa = NN<IRevision>.TryCreate(revPresenter?.Revision);
            if (aa != null)
            {
                var nn = aa.Value;
                this.OnRevisionDoubleClicked?.Invoke(nn);
            }
        }

        private void ItemOnClick(RowPresenter revPresenter)
        {
            this.SelectRevision(revPresenter?.Guid);
        }

        private void HandleIsLoadingChanged(bool loading)
        {
            loadingImage.SetActive(loading);
        }
    }
}
