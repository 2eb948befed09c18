/*
 * Presenter for one stamp entry in a toggleable picker list. It pushes the toggle state and the
 * stamp data to its SelectAbrInfoElementView whenever a view exists, and it exposes a caption for
 * text filtering.
 */
using aux;
using markup;
using ui6;
using UnityEngine;
using vim;

namespace info
{
    public class StampSelectablePresenter : ToggleablePresenter<SelectAbrInfoElementView, StampSelectableData>, IFilterableByString
    {
        string IFilterableByString.filterString => _filterString;

        private string _filterString;

        public StampSelectablePresenter(StampSelectableData data, SelectAbrInfoElementView prefab, float height) : base(data, prefab, height)
        {
            // Fixed at construction from Abr and Desc.
            _filterString = GetCaption(data);
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.Toggle(IsToggled);
                View.RefreshFromData(data);
            }
        }

        private string GetCaption(StampSelectableData data)
        {
            return StampsHelper.GetUICaption(data.Abr, data.Desc);
        }
    }
}
