/*
 * List item presenter for a clash state. Its caption comes from the data helper, and its view,
 * when one exists, is refreshed with the caption, selection and toggle state.
 */
namespace ClashDetection.ResultsPanel {
  public class ClashingStateItemPresenter : ui6.ListItemPresenter6<ClashingStateDropdownItem, eClashState> {
    public ClashingStateItemPresenter(int orderInGroup, ClashingStateDropdownItem prefab, eClashState data) : base(prefab, data, orderInGroup.ToString()) {

    }

    protected override string GetCaption() {
      return ClashDetectionDataHelper.GetCaption(data);
    }

    protected override void RefreshView() {
      if (View != null) {
        View.Refresh(data, Caption, IsSelected, IsToggled, false);
      }
    }
  }
}
