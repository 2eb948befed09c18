/*
 * Holds the column values and the hover and selected flags for one row, and keeps them in step
 * with an attached SceneAddContainerElement view. Every setter changes the stored state first and
 * pushes it to the view only when one exists. When a view later attaches, SubscribeForView applies
 * the stored columns and selection. The view's left and right clicks are passed on through this
 * presenter's own OnClick and OnRightClick events.
 */
using System;
using ui6;
namespace ui.screens.SceneAndScheduler
{
    public class SceneAddContainerPresenter : Presenter<SceneAddContainerElement>
    {
        public event Action OnClick;
        public event Action OnRightClick;
        bool isSelected = false;
        bool isHover = false;
        /// <summary>
        /// Column array shared with the caller: RefreshData keeps the passed array itself, and the
        /// setters below change its elements in place. It must be set before SetData or RefreshSize
        /// is called.
        /// </summary>
        public ColumnData[] datas;
        public SceneAddContainerPresenter(SceneAddContainerElement prefab) : base(prefab)
        {

        }
        /// <summary>
        /// Writes the value into every column whose Type matches, not just the first one, then
        /// re-applies all columns and both flags to the view.
        /// </summary>
        public void SetData(ColumnType type, string value)
        {
            for (int i = 0; i < datas.Length; i++)
            {
                if (datas[i].Type == type)
                {
                    datas[i].Value = value;
                }
            }
            if (IsViewExist)
            {
                View.SetElements(datas);
                View.SetIsSelected(isSelected);
                View.SetIsHover(isHover);
            }
        }
        public void RefreshData(ColumnData[] datas)
        {
            this.datas = datas;
            if(IsViewExist)
            {
                View.SetElements(datas);
                View.SetIsSelected(isSelected);
                View.SetIsHover(isHover);
            }
            return;
        }
        /// <summary>
        /// Widths are applied by index, so arr must not be longer than datas. When arr is shorter,
        /// the trailing columns keep their old width, and the view still gets the full width list.
        /// </summary>
        public void RefreshSize(float[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                datas[i].Width = arr[i];
            }
            if (IsViewExist)
            {
                float[] widths = new float[datas.Length];
                for (int i = 0; i < datas.Length; i++)
                {
                    widths[i] = datas[i].Width;
                }
                View.SetElementsWidth(widths);
            }
        }
        public void SetIsHover(bool hover)
        {
            this.isHover = hover;
            if (IsViewExist)
            {
                View.SetIsHover(hover);
            }
        }
        public void SetIsSelected(bool value)
        {
            this.isSelected = value;
            if (IsViewExist)
            {
                View.SetIsSelected(value);
            }
        }

        /// <summary>
        /// Returns null when no view is attached, so callers must check for null.
        /// </summary>
        public SelInspector.ButtonStateController GetButtonController()
        {
            if (IsViewExist) return View.GetButtonController();
            return null;
        }

        protected override void RefreshView()
        {

        }

        /// <summary>
        /// Runs when a view attaches. It applies the stored columns and the selected flag so that
        /// changes made while no view existed show up, then starts forwarding the view's clicks.
        /// </summary>
        protected override void SubscribeForView()
        {
            View.SetElements(datas);
            View.SetIsSelected(isSelected);
            SubscribeToEvents();
        }

        /// <summary>
        /// Removes the same two handlers that SubscribeForView added, so a detached view no longer
        /// raises this presenter's events.
        /// </summary>
        protected override void UnsubscribeFromView()
        {
            UnsubscribeFromEvents();
        }

        void SubscribeToEvents()
        {
            View.OnClick += View_OnClick;
            View.OnRightClick += View_OnRightClick;
        }
        void UnsubscribeFromEvents()
        {
            View.OnClick -= View_OnClick;
            View.OnRightClick -= View_OnRightClick;
        }
        void View_OnRightClick()
        {
            OnRightClick?.Invoke();
        }

        void View_OnClick()
        {
            OnClick?.Invoke();
        }
    }
}
