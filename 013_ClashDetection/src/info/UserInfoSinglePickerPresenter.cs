/*
 * Adapts the generic single-choice picker to users: it creates one item presenter per user and
 * treats two users as the same when their Email values match. Each item presenter is captioned
 * with the user's full name and pushes caption, selection and toggle state to its dropdown view
 * when one is bound.
 */
using Daltalia.Localization;

namespace info
{
    public class UserInfoSinglePickerPresenter : ListInfoSinglePickerPresenter<DropdownItemSimple, UserSelectableData, UserInfoSingleSelectablePresenter>
    {
        protected override UserInfoSingleSelectablePresenter CreatePresenterFor(UserSelectableData item)
        {
            return new UserInfoSingleSelectablePresenter(itemPrefab, item);
        }

        /// <summary>
        /// Because of ?., a null entry and a user whose Email is null compare as the same, as do
        /// two users with null Email.
        /// </summary>
        protected override bool IsSameData(UserSelectableData a, UserSelectableData b)
        {
            // email by default is unique
            return a?.Email == b?.Email;
        }
    }

    public class UserInfoSingleSelectablePresenter : ui6.ListItemPresenter6<DropdownItemSimple, UserSelectableData>
    {
        public UserInfoSingleSelectablePresenter(DropdownItemSimple prefab, UserSelectableData data) : base(prefab, data, data.FullName) { }

        protected override string GetCaption() => data.FullName;
        
        /// <summary>
        /// The view can be absent, in which case nothing is drawn. Otherwise caption, selection and
        /// toggle state are written in one call.
        /// </summary>
        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled);
            }
        }
    }
}
