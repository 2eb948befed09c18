/*
 * Keeps a row's position and selection state whether or not its cells exist, so the table can
 * place and select rows that are off screen. Create spawns the name cell and then one property
 * cell per column, hooks their events, and applies the stored position and state; Release unhooks
 * and recycles them. SetPosition lays the cells out left to right, and RefreshView pushes the
 * name, the selection and the multi-select data into them. The subclasses only supply each
 * column's text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ui6;
using UnityEngine;

namespace cde.maingallery
{
    /// <summary>
    /// One row of the main gallery table: the name cell and a cell per property column
    /// (modification date, size) side by side, spawned under the table's content when drawn.
    /// Clicks select the row, double clicks open it; the name cell's toggle selects the item in
    /// the running multi-operation. Each service's row tells its property values.
    /// </summary>
    public abstract class MainGalleryRowPresenter<DATA> : IMainGalleryRowPresenter where DATA : class, IMainGalleryItemModel
    {
        /// <summary>
        /// The order matters: propViews[i] is the cell for columns[i] in both SetPosition and
        /// RefreshView.
        /// </summary>
        static readonly PropTypeFlags[] columns = { PropTypeFlags.ModificationDate, PropTypeFlags.Size };

        readonly MainGalleryNameItem namePrefab;
        readonly MainGalleryPropertyItem propPrefab;
        MainGalleryNameItem nameView;
        readonly List<MainGalleryPropertyItem> propViews = new List<MainGalleryPropertyItem>();
        /// <summary>
        /// This is the last requested position, stored even while no views exist so that Create can
        /// place the cells there.
        /// </summary>
        float x, y;

        public event Action OnClick;
        public event Action OnDoubleClick;
        public event Action<bool> OnMultiSelectToggled;

        public DATA Data { get; }
        public MultiSelectData MultiSelectData { get; } = new MultiSelectData();
        public bool IsSelected { get; private set; }
        public bool IsToggled => MultiSelectData.IsSelected;
        public bool isFiltered { get; set; }
        public bool IsViewExist => nameView != null;
        /// <summary>
        /// The height is read from the prefab, so the table can measure rows that have no spawned
        /// views.
        /// </summary>
        public float height => namePrefab.height;

        protected MainGalleryRowPresenter(DATA data, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab)
        {
            Data = data;
            this.namePrefab = namePrefab;
            this.propPrefab = propPrefab;
        }

        /// The text of the property column for the row's item; empty when it has none.
        protected abstract string GetPropertyText(PropTypeFlags column);

        /// <summary>
        /// A null date gives an empty cell; otherwise the date is shown in local time in the
        /// current culture's short date and short time pattern.
        /// </summary>
        protected static string FormatDate(DateTime? date) => date.HasValue ? date.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : string.Empty;

        /// <summary>
        /// A null size gives an empty cell.
        /// </summary>
        protected static string FormatSize(long? size)
        {
            if (!size.HasValue)
                return string.Empty;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size.Value;
            int unit = 0;
            // Each pass divides by 1024 until the value is below 1024 or the unit reaches TB. For
            // example, 1536 bytes becomes 1.5 KB, and 2^50 bytes stops at "1024 TB".
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Plain bytes keep the exact integer. Larger units are rounded to one optional
            // decimal, so 1,100,000 bytes, about 1.049 MB, shows as "1 MB".
            return unit == 0 ? $"{size.Value} {units[0]}" : $"{value:0.#} {units[unit]}";
        }

        public void Create(Transform parent)
        {
            // Calling Create again while the cells exist does nothing, so no duplicate cells are
            // spawned.
            if (IsViewExist)
                return;
            nameView = namePrefab.GAME_OBJ.Spawn(parent).GetComponent<MainGalleryNameItem>();
            nameView.OnClick += View_OnClick;
            nameView.OnDoubleClick += View_OnDoubleClick;
            nameView.OnMultiSelectToggled += View_OnMultiSelectToggled;
            foreach (var column in columns)
            {
                var view = propPrefab.GAME_OBJ.Spawn(parent).GetComponent<MainGalleryPropertyItem>();
                view.OnClick += View_OnClick;
                view.OnDoubleClick += View_OnDoubleClick;
                propViews.Add(view);
            }
            // This applies a position that was set before the cells existed.
            SetPosition(x, y);
            RefreshView();
        }

        public void Release()
        {
            if (!IsViewExist)
                return;
            // The handlers are removed before recycling, so a recycled view no longer raises this
            // row's events.
            nameView.OnClick -= View_OnClick;
            nameView.OnDoubleClick -= View_OnDoubleClick;
            nameView.OnMultiSelectToggled -= View_OnMultiSelectToggled;
            nameView.BeforeRelease();
            nameView.CallRecycle();
            nameView = null;
            foreach (var view in propViews)
            {
                view.OnClick -= View_OnClick;
                view.OnDoubleClick -= View_OnDoubleClick;
                view.BeforeRelease();
                view.CallRecycle();
            }
            // The list is emptied so that a later Create starts again from an empty list.
            propViews.Clear();
        }

        public void SetPosition(float x, float y)
        {
            this.x = x;
            this.y = y;
            if (!IsViewExist)
                return;
            nameView.SetPosition(x, y);
            // The property cells follow the name cell. With x = 0, a name width of 300 and a date
            // column width of 150, the date cell goes at 300 and the size cell at 450.
            float offset = x + nameView.width;
            for (int i = 0; i < propViews.Count; i++)
            {
                propViews[i].SetPosition(offset, y);
                offset += PropColumnsConfig.TryGetWidthByPropType(columns[i]);
            }
        }

        public void RefreshView()
        {
            if (!IsViewExist)
                return;
            nameView.SetName(Data.Name);
            nameView.SetSelected(IsSelected);
            nameView.SetMultiSelect(MultiSelectData);
            for (int i = 0; i < propViews.Count; i++)
            {
                propViews[i].SetValue(GetPropertyText(columns[i]));
                propViews[i].SetSelected(IsSelected);
            }
        }

        public void RefreshMultiSelect(IMultiOperationSelectionChecker checker)
        {
            // The checker decides the toggle's visibility, state and interactability, and the
            // redraw then shows them.
            MultiSelectData.Refresh(Data, checker);
            RefreshView();
        }

        public void Select(bool state)
        {
            // An unchanged state skips the redraw.
            if (IsSelected == state)
                return;
            IsSelected = state;
            RefreshView();
        }

        /// Asks for the item to be selected (or not) in the running multi-operation.
        public void Toggle(bool state)
        {
            // Toggle does not change MultiSelectData itself. The toggle keeps its old state until
            // the owner applies the change and calls RefreshMultiSelect.
            if (MultiSelectData.IsInteractable && MultiSelectData.IsSelected != state)
                OnMultiSelectToggled?.Invoke(state);
        }

        void View_OnClick() => OnClick?.Invoke();

        void View_OnDoubleClick() => OnDoubleClick?.Invoke();

        /// <summary>
        /// A click on the view's toggle goes through the same interactable and changed-state
        /// checks.
        /// </summary>
        void View_OnMultiSelectToggled(bool state) => Toggle(state);
    }

    public class ForgeRowPresenter : MainGalleryRowPresenter<IForgeItemModel>
    {
        public ForgeRowPresenter(IForgeItemModel data, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab) : base(data, namePrefab, propPrefab) { }

        /// <summary>
        /// Forge rows fill both the date and the size columns.
        /// </summary>
        protected override string GetPropertyText(PropTypeFlags column) =>
            column == PropTypeFlags.ModificationDate ? FormatDate(Data.ContentModifiedAt) : column == PropTypeFlags.Size ? FormatSize(Data.Size) : string.Empty;
    }

    public class BoxRowPresenter : MainGalleryRowPresenter<BoxItemModel>
    {
        public BoxRowPresenter(BoxItemModel data, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab) : base(data, namePrefab, propPrefab) { }

        /// <summary>
        /// Box folders leave the size column empty; only files show a size.
        /// </summary>
        protected override string GetPropertyText(PropTypeFlags column) =>
            column == PropTypeFlags.ModificationDate ? FormatDate(Data.Item.ContentModifiedAt) : column == PropTypeFlags.Size && !Data.IsFolder ? FormatSize(Data.Item.size) : string.Empty;
    }

    public class ProcoreRowPresenter : MainGalleryRowPresenter<IProcoreItemModel>
    {
        public ProcoreRowPresenter(IProcoreItemModel data, MainGalleryNameItem namePrefab, MainGalleryPropertyItem propPrefab) : base(data, namePrefab, propPrefab) { }

        /// <summary>
        /// Procore rows show only the date, so the size column is always empty.
        /// </summary>
        protected override string GetPropertyText(PropTypeFlags column) =>
            column == PropTypeFlags.ModificationDate ? FormatDate(Data.ModificationDate) : string.Empty;
    }
}
