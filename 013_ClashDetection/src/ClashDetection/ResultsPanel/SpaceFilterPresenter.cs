/*
 * Presents the Space dropdown filter over room data, each space shown and ordered by its name,
 * with the dropdown title picked from the current selection and mode.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class SpaceFilterPresenter : ClashPropFilterPresenter<SceneBuilder.RoomData, RoomDataPresenter>
    {
        public override string Title => aux.UserText.Filters_Space;
        
        public SpaceFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs)
            : base(itemPrefab, commonPrefabs)
        {
        }
        
        protected override RoomDataPresenter CreatePresenterFor(SceneBuilder.RoomData item, DropdownItemMulti itemPrefab)
        {
            return new RoomDataPresenter(itemPrefab, item, item.Name);
        }

        /// <summary>
        /// Plain space title when nothing is selected, negated title in NoneOf, and an empty
        /// caption otherwise so the selected spaces appear as pills.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (CheckHasAnySelection() == false)
            {
                return aux.UserText.Filters_Space;
            }
            else if (currentMode == ListFilterMode.NoneOf)
            {
                return aux.UserText.Filters_SpaceNot;
            }
            else
            {
                return string.Empty; // show pills for non-default mode selections
            }
        }
    }
}
