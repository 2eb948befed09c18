/*
 * Shows one user filter entry in a multi-select list, ordered by the data's order value and
 * captioned either with its stored text or, when marked localizable, with that text translated
 * through UserText.
 */
namespace ClashDetection
{
  using ui6;
  using aux;
  using UnityEngine.UI;

  public class UserFilterItemPresenter : ListItemPresenter6<DropdownItemMulti, UserCoreFilterData>
  {
    public UserFilterItemPresenter(DropdownItemMulti prefab,
                                   UserCoreFilterData data) :
    base(prefab, data, data.order)
    { }

    protected override string GetCaption()
    {
      // data contains default value in English, NOT localized
      if (!this.data.localizable) return this.data.caption;

      return UserText.GetLocalizedString(data.caption);
    }

    protected override void RefreshView()
    {
      if (this.View != null) this.View.Refresh(this.Caption, this.IsSelected, this.IsToggled, false);
    }
  }
}
