/*
 * Implements a list filter over boolean values captioned yes or no. It can be deactivated and has
 * no search, clear or mode group. It does not override the title, so the title comes from the base
 * presenter.
 */
namespace ClashDetection
{
    public class LinkedToIssueFilterPresenter : ListFilterPresenter<DropdownItemMulti, bool, LinkedToIssueFilterItemPresenter>
    {
        public override string Title => aux.UserText.Filters_LinkedToIssue;
        protected override bool AllowDeactivate => true;
        protected override bool AllowSearchItems => false;
        protected override bool AllowClearSelection => false;
        
        public LinkedToIssueFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs) : base(itemPrefab, commonPrefabs) {}
        
        protected override LinkedToIssueFilterItemPresenter CreatePresenterFor(bool item, DropdownItemMulti itemPrefab)
        {
            return new LinkedToIssueFilterItemPresenter(itemPrefab, item);
        }
    }
    
    public class LinkedToIssueFilterItemPresenter : ui6.ListItemPresenter6<DropdownItemMulti, bool>
    {
        /// <summary>
        /// The value's ToString, True or False, is passed as the order key.
        /// </summary>
        public LinkedToIssueFilterItemPresenter(DropdownItemMulti prefab, bool data) : 
            base(prefab, data, data.ToString()) { }

        protected override string GetCaption()
        {
            return data ? aux.UserText.Yes : aux.UserText.No;
        }

        protected override void RefreshView()
        {
            // The refresh is skipped while no view is attached; the last flag is always false
            // here.
            if (View != null)
                View.Refresh(Caption, IsSelected, IsToggled, false);
        }
    }
}
