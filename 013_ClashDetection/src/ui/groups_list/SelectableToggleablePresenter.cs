/*
 * Adds a passive selection flag to a toggleable presenter, kept apart from its toggle state; the
 * grouped list sets it through Select for keyboard highlighting, and each change redraws the view.
 */
using ui6;
using UnityEngine;

namespace ui.groups_list
{
    public abstract class SelectableToggleablePresenter<VIEW, DATA> : ToggleablePresenter<VIEW, DATA>, ISelectable
        where VIEW : class, IClickable, IViewPrefab
    {
        public SelectableToggleablePresenter(DATA data, VIEW prefab, float height)
            : base(data, prefab, height)
        {

        }


        #region SELECT
        public bool IsSelected { get; private set; }

        public void Select(bool state)
        {
            this.IsSelected = state;
            this.RefreshView();
        }
        #endregion

    }
}
