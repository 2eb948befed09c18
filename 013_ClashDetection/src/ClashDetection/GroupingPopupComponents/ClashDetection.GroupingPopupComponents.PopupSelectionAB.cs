/*
 * Shows a popup where the user picks one of the A/B selection options from a radio group, with a
 * preview video that follows the current choice. Open preselects a value and stores a callback. OK
 * reports the radio group's value, and Cancel reports a canceled result. Both then hide the popup,
 * which also disposes the video player. The radio group is filled and wired to the video in Awake,
 * so that must run before Open.
 */
using System;
using UnityEngine.UI;
using UnityEngine.Video;

namespace ClashDetection.GroupingPopupComponents {
  public class PopupSelectionAB : PopupBase {
    /// <summary>
    /// Passed to the Open callback. On cancel, Value is built from -1, so check IsCanceled before
    /// reading Value.
    /// </summary>
    public struct CloseResult {
      public bool IsCanceled;
      public eSelectionABValue Value;

      public CloseResult(bool canceled, int value) {
        IsCanceled = canceled;
        Value = (eSelectionABValue)value;
      }
    }

    [UnityEngine.SerializeField]
    private PopupSelectionABView view;

    private Action<CloseResult> callback;

    public static PopupSelectionAB Instance => aux.Singleton<PopupSelectionAB>.Instance;
    protected override PopupBaseView baseView => view;

    protected override void Awake() {
      base.Awake();
      InitRadioGroup();
    }

    public void Open(eSelectionABValue value, Action<CloseResult> callback) {
      SetIsActive(true);

      this.callback = callback;

      // Select raises OnValueChanged only when the index differs from the current one, so the
      // direct RefreshVideo call covers reopening with the same value.
      view.SelectionRadioGroup.Select((int)value);
      RefreshVideo((int)value);
    }

    protected override void OnCloseWithOkHandler() {
      callback?.Invoke(new CloseResult(false, view.SelectionRadioGroup.Value));
      SetIsActive(false);
    }

    protected override void OnCloseWithCancelHandler() {
      callback?.Invoke(new CloseResult(true, -1));
      SetIsActive(false);
    }

    private void InitRadioGroup() {
      GroupingPopupHelper.FillRadioGroupAsABSelectionGroup(view.SelectionRadioGroup);

      view.SelectionRadioGroup.OnValueChanged += RefreshVideo;
    }

    protected override void SetIsActive(bool value) {
      if (!value) {
        view.VideoPlayer.Dispose();
      }

      base.SetIsActive(value);
    }

    private void RefreshVideo(int type) {
      eSelectionABValue selection = (eSelectionABValue)type;
      view.VideoPlayer.Play(GetVideoClip(selection));
    }

    private VideoClip GetVideoClip(eSelectionABValue selection) {
      string name = string.Empty;

      // ElementA and GeometryA share the A clip; every other value, including ElementB and
      // GeometryB, gets the B clip.
      if (selection == eSelectionABValue.ElementA || selection == eSelectionABValue.GeometryA) {
        name = "ClashingType_Element A";
      }
      else {
        name = "ClashingType_Element B";
      }

      VideoClip result = null;

      if (!string.IsNullOrEmpty(name)) {
        result = UnityEngine.Resources.Load<VideoClip>(name);
      }

      return result;
    }
  }
}
