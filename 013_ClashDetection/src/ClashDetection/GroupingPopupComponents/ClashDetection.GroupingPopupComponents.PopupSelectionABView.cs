/*
 * Holds the Inspector references for the A/B selection popup: the option radio group and the
 * preview video player.
 */
using ClashDetection.GroupingPopupComponents.SelectionAB;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents {
  public class PopupSelectionABView : PopupBaseView {
    [Header("Selection AB View")]
    public SelectionABRadioGroupController SelectionRadioGroup;
    public VideoPlayerComponent VideoPlayer;
  }
}
