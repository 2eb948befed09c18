/*
 * Presents the Area dropdown filter over room data, giving each room an item presenter captioned
 * and ordered by its name, and choosing the dropdown title from the current selection and mode.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class AreaFilterPresenter : ClashPropFilterPresenter<SceneBuilder.RoomData, RoomDataPresenter>
    {
        public override string Title => aux.UserText.Filters_Area;
        
        public AreaFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs)
            : base(itemPrefab, commonPrefabs)
        {
        }

        protected override RoomDataPresenter CreatePresenterFor(SceneBuilder.RoomData item, DropdownItemMulti itemPrefab)
        {
            return new RoomDataPresenter(itemPrefab, item, item.Name);
        }
        
        /// <summary>
        /// No selection keeps the plain title and NoneOf shows the negated one; any other mode with
        /// a selection returns empty so the selected items show as pills.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (CheckHasAnySelection() == false)
            {
                return aux.UserText.Filters_Area;
            }
            else if (currentMode == ListFilterMode.NoneOf)
            {
                return aux.UserText.Filters_AreaNot;
            }
            else
            {
                return string.Empty; // show pills for non-default mode selections
            }
        }
    }
}
