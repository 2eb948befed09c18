/*
 * Toggle row model that filters by the data's name and pushes the name and toggle state into its
 * view whenever a view exists.
 */
using ui6;

public class ToggleViewModel5<DATA> : ToggleablePresenter<TextToggleView5, DATA>, IFilterableByString where DATA : IGotName {

  string IFilterableByString.filterString { get { return _filterString; } }

  private string _filterString;

  public ToggleViewModel5(DATA data, TextToggleView5 prefab, float height) : base(data, prefab, height) {
    // The filter string is captured once; later name changes are not seen.
    _filterString = data.nameStr;
  }

  protected override void RefreshView() {
    if (IsViewExist) {
      View.Refresh(data, IsToggled);
    }
  }
}
