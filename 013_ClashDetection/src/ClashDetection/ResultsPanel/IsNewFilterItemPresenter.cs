/*
 * Presents one boolean value of the "is new" filter, captioned Yes or No.
 */
using ui6;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class IsNewFilterItemPresenter : ListItemPresenter6<DropdownItemMulti, bool>
    {
        /// <summary>
        /// The base receives data.ToString(), so the two items get "True" and "False" as that
        /// argument.
        /// </summary>
        public IsNewFilterItemPresenter(DropdownItemMulti prefab, bool data) : base(prefab, data, data.ToString())
        {
        }

        protected override string GetCaption()
        {
            if (data)
            {
                return UserText.Yes;
            }

            return UserText.No;
        }

        /// <summary>
        /// Both trailing flags are passed as false.
        /// </summary>
        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled, false, false);
            }
        }
    }
}
