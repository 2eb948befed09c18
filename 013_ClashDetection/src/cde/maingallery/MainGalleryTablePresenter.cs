/*
 * Keeps one row presenter per gallery item, sorted by a comparer. It turns row clicks, arrow keys
 * and Enter into a single selection and into open requests. AddItems attaches each new row's
 * events, then resorts and redraws through the view given to SetView. RefreshMultiOperations
 * stores the current selection checker so that rows added later get the same state. Multi-select
 * toggles change no state here: they are only raised as OnMultiSelectItemsRequested, and the
 * listener applies them. Consume and Fill route input to the arrows consumer and the Enter
 * trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cde.multioperations;
using input2;

namespace cde.maingallery
{
    /// <summary>
    /// The main gallery table of one folder or search: a row presenter per item, kept in the
    /// comparer's order and drawn by the view. One row is selected (click, arrows); double click or
    /// Enter asks to open it. In a multi-operation each row shows whether its item is selected, and
    /// toggles ask the mode to change that.
    /// </summary>
    public abstract class MainGalleryTablePresenter<DATA, PRESENTER> : IMainGalleryTablePresenter
        where DATA : class, IMainGalleryItemModel
        where PRESENTER : MainGalleryRowPresenter<DATA>
    {
        public event Action OnOpenSelectedItemRequested;
        public event Action OnItemsCountChanged;
        public event Action OnSelectedItemChanged;
        public event Action<List<IMainGalleryItemModel>, bool> OnMultiSelectItemsRequested;

        private readonly IComparer<DATA> comparer;
        private readonly List<PRESENTER> presenters = new List<PRESENTER>();
        private readonly UpDownArrowsConsumer arrowsConsumer = new UpDownArrowsConsumer();
        private readonly List<TriggerData> triggers;
        private MainGalleryTableView view;
        private PRESENTER selected;
        private IMultiOperationSelectionChecker checker;

        protected MainGalleryTablePresenter(IComparer<DATA> comparer)
        {
            this.comparer = comparer;
            // Down moves one row forward and up moves one row back in the sorted list.
            arrowsConsumer.HandleArrow += (down, data) => MoveSelection(down ? 1 : -1);
            // The Enter trigger raises an open request only while a row is selected, so Enter with
            // no selection does nothing.
            triggers = new List<TriggerData>
            {
                new TriggerData("Open selected item", () => { if (selected != null) OnOpenSelectedItemRequested?.Invoke(); }, UnityEngine.KeyCode.Return)
            };
        }

        /// <summary>
        /// Subclasses only construct the rows for a batch; AddItems attaches their event handlers
        /// and adds them to the list.
        /// </summary>
        protected abstract List<PRESENTER> CreatePresentersFor(List<DATA> items);

        public IMainGalleryItemModel SelectedItem => selected?.Data;

        public int ItemsCount => presenters.Count;

        public bool IsActive => view != null && view.IsVisible;

        public void AddItems(List<DATA> items)
        {
            // A null or empty batch returns before any sort, redraw or count event.
            if (items == null || items.Count == 0)
                return;
            foreach (var presenter in CreatePresentersFor(items))
            {
                // Each closure captures its own row, because a foreach variable is fresh on every
                // iteration.
                presenter.OnClick += () => Select(presenter);
                presenter.OnDoubleClick += () =>
                {
                    Select(presenter);
                    OnOpenSelectedItemRequested?.Invoke();
                };
                // A row's toggle asks for its own item only, with the state the row asked for.
                presenter.OnMultiSelectToggled += state => OnMultiSelectItemsRequested?.Invoke(new List<IMainGalleryItemModel> { presenter.Data }, state);
                // New rows get the current checker (null outside a multi-operation), so they match
                // the rows already shown.
                presenter.RefreshMultiSelect(checker);
                presenters.Add(presenter);
            }
            // The whole list is resorted after each batch, so rows from several batches interleave
            // in comparer order; ReSortPresenters also redraws.
            ReSortPresenters();
            OnItemsCountChanged?.Invoke();
        }

        public void SetView(MainGalleryTableView view)
        {
            // The old view releases the rows before the switch; passing null detaches without
            // drawing.
            if (this.view != null)
                this.view.Clear(presenters);
            this.view = view;
            if (this.view != null)
                this.view.Show(presenters);
        }

        public MultiSelectItemCount RefreshMultiOperations(MultiOperationType type, IMultiOperationSelectionChecker dataProvider)
        {
            // With type None the checker is dropped, so every row becomes inactive and all three
            // counts are 0.
            checker = type == MultiOperationType.None ? null : dataProvider;
            // IsSelected and IsInteractable already imply IsSelectable. For example, two
            // selectable rows of which one is selected give selectable 2 and selected 1.
            var count = new MultiSelectItemCount();
            foreach (var presenter in presenters)
            {
                presenter.RefreshMultiSelect(checker);
                var data = presenter.MultiSelectData;
                if (data.IsSelectable)
                    count.selectable++;
                if (data.IsSelected)
                    count.selected++;
                if (data.IsInteractable)
                    count.interactable++;
            }
            return count;
        }

        public void TryRefreshSingleItemByData(IMainGalleryItemModel item)
        {
            // Matches by reference; an item with no row is ignored.
            presenters.Find(p => p.Data == item)?.RefreshMultiSelect(checker);
        }

        public void TrySelectItemById(NN<IMainGalleryItemId> id)
        {
            // Only the first matching row is used; an unknown id leaves the selection and the
            // scroll as they were.
            var presenter = presenters.Find(p => p.Data.IsThis(id));
            if (presenter == null)
                return;
            Select(presenter);
            view?.ScrollTo(presenters, presenter);
        }

        /// <summary>
        /// The header's checkbox: selects every row that can be changed, or unselects them all when
        /// all of them are selected already.
        /// </summary>
        public void ToggleCommonMultiSelectionState()
        {
            var changeable = presenters.Where(p => p.MultiSelectData.IsSelectable && p.MultiSelectData.IsInteractable).ToList();
            if (changeable.Count == 0)
                return;
            // With three changeable rows and two of them selected, all three are asked to be
            // selected; only when all three are selected is unselect asked.
            bool select = !changeable.All(p => p.MultiSelectData.IsSelected);
            OnMultiSelectItemsRequested?.Invoke(changeable.Select(p => (IMainGalleryItemModel)p.Data).ToList(), select);
        }

        public void ReSortPresenters()
        {
            // OrderBy is stable, so items that the comparer treats as equal keep their previous
            // order.
            var ordered = presenters.OrderBy(p => p.Data, comparer).ToList();
            presenters.Clear();
            presenters.AddRange(ordered);
            view?.Show(presenters);
        }

        public List<IMainGalleryItemModel> GetFileModelsWithCurrentSorting()
        {
            return presenters.Select(p => (IMainGalleryItemModel)p.Data).ToList();
        }

        private void Select(PRESENTER presenter)
        {
            // Choosing the row that is already selected raises no change event.
            if (selected == presenter)
                return;
            selected?.Select(false);
            selected = presenter;
            selected?.Select(true);
            OnSelectedItemChanged?.Invoke();
        }

        private void MoveSelection(int step)
        {
            if (presenters.Count == 0)
                return;
            // With nothing selected, down starts at the first row and up at the last. Otherwise
            // the index is clamped: with 5 rows, the last selected and step +1, Clamp(5, 0, 4)
            // stays at 4, so Select returns early but the view still scrolls.
            int index = selected == null ? (step > 0 ? 0 : presenters.Count - 1) : UnityEngine.Mathf.Clamp(presenters.IndexOf(selected) + step, 0, presenters.Count - 1);
            Select(presenters[index]);
            view?.ScrollTo(presenters, presenters[index]);
        }

        public void Consume(IReusableData inputData)
        {
            // Arrow keys are handled before the triggers.
            arrowsConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Main Gallery Table");
            arrowsConsumer.Fill(log);
            TriggerData.Fill(log, triggers, true);
        }
    }

    public class ProcoreTablePresenter : MainGalleryTablePresenter<IProcoreItemModel, ProcoreRowPresenter>
    {
        private IMainGalleryTablePrefabs prefabs;

        public ProcoreTablePresenter(IMainGalleryTablePrefabs prefabs)
            : base(ProcoreItemComparer.Instance)
        {
            this.prefabs = prefabs;
        }

        protected override List<ProcoreRowPresenter> CreatePresentersFor(List<IProcoreItemModel> items)
        {
            return items.Select(item => new ProcoreRowPresenter(item, prefabs.Name, prefabs.Prop)).ToList();
        }
    }
}
