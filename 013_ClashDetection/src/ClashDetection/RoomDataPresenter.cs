/*
 * Shows one room as an item in a multi-select dropdown list, with the room's name as its caption.
 * The item view is refreshed with its selection and toggle state.
 */
using ui6;

namespace ClashDetection
{
    public class RoomDataPresenter : ListItemPresenter6<DropdownItemMulti, SceneBuilder.RoomData>
    {
        public RoomDataPresenter(DropdownItemMulti prefab, SceneBuilder.RoomData data, string orderInGroup) : 
            base(prefab, data, orderInGroup)
        {
        }
        
        protected override string GetCaption()
        {
            return data.Name;
        }

        protected override void RefreshView()
        {
            // Does nothing until a view is bound.
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled, false, false);
            }
        }
    }
}
