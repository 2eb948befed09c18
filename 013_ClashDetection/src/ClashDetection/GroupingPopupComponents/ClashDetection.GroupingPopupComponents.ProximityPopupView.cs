/*
 * Inspector references for the proximity popup: the mode dropdown and its caption, the three
 * length fields (one for regular mode, two for chained) and the preview video player.
 */
using AppProfiler;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents {
  public class ProximityPopupView : PopupBaseView {
    public Text ProximityTypeDropdownButtonCaption;
    public AppProfiler.Dropdown ProximityTypeDropdown;
    public ProximityInputField RegularDistanceInputField;
    public ProximityInputField ChainingDistanceInputField;
    public ProximityInputField MaxChainLengthInputField;
    public VideoPlayerComponent VideoPlayer;
  }
}
