/*
 * Drives the proximity grouping popup, which edits either a regular rule (one distance) or a
 * chained rule (distance and maximum chain length) and hands the result to a caller's callback.
 * Each Open method stores the callback, picks the mode, fills the fields and shows the popup. The
 * dropdown can switch mode while the popup is open, and only the fields of the current mode are
 * visible and read on OK. Values cross the field boundary in feet, while the fields display feet
 * or metres according to the linear unit setting, which is followed from Awake on. The OK button
 * is enabled only while the visible fields are non-blank.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents {
  public class ProximityPopup : PopupBase {
    public struct Result {
      public bool IsCanceled;
      public bool IsRegular;
      public float Distance;
      public float MaxLength;
    }

    /// <summary>
    /// Defaults are in feet, since they go through ProximityInputField.SetValue.
    /// </summary>
    private const int REGULAR_DEFAULT_DISTANCE = 50;
    private const int CHAINED_DEFAULT_DISTANCE = 10;
    private const int CHAINED_MAX_CHAIN_LENGTH = 100;

    [SerializeField]
    private ProximityPopupView view;

    private Action<Result> callback;

    private bool isRegular;

    public static ProximityPopup Instance => aux.Singleton<ProximityPopup>.Instance;

    protected override PopupBaseView baseView => view;

    /// <summary>
    /// Read through the singleton on each access rather than cached.
    /// </summary>
    private global::settings.Paramerters settings => aux.Singleton<SettingsService>.Instance.CurrentSettings;

    protected override void Awake() {
      base.Awake();

      // A field's filled state can change on any edit or SetValue, so the OK button state is
      // recomputed on each change.
      view.RegularDistanceInputField.IsFilled.OnChanged += (bool value) => { RefreshIsInteractableOkButton(); };
      view.ChainingDistanceInputField.IsFilled.OnChanged += (bool value) => { RefreshIsInteractableOkButton(); };
      view.MaxChainLengthInputField.IsFilled.OnChanged += (bool value) => { RefreshIsInteractableOkButton(); };

      settings.LinearUnitsChanged += OnUnitsChangedHandler;
      // Applies the current units once, because the event only reports later changes.
      OnUnitsChangedHandler(settings.LinearUnits);

      InitDropdown();

      RefreshInputFields();
    }

    public void Open(bool isRegular, Action<Result> callback) {
      this.callback = callback;

      SetIsRegularMode(isRegular);
      // Both modes get values, so switching mode through the dropdown shows defaults instead of
      // zeroed fields.
      SetRegularValueAsDefault();
      SetChainedValuesAsDefault();
      SetIsActive(true);
    }

    public void OpenAsRegular(float distance, Action<Result> callback) {
      this.callback = callback;

      SetIsRegularMode(true);
      view.RegularDistanceInputField.SetValue(distance);

      // The hidden chained fields get defaults, so switching to chained mode shows usable values.
      SetChainedValuesAsDefault();

      SetIsActive(true);
    }

    public void OpenAsChaining(float distance, float maxLength, Action<Result> callback) {
      this.callback = callback;

      SetIsRegularMode(false);
      view.ChainingDistanceInputField.SetValue(distance);
      view.MaxChainLengthInputField.SetValue(maxLength);

      SetRegularValueAsDefault();

      SetIsActive(true);
    }

    private void SetRegularValueAsDefault() {
      view.RegularDistanceInputField.SetValue(REGULAR_DEFAULT_DISTANCE);
    }

    private void SetChainedValuesAsDefault() {
      view.ChainingDistanceInputField.SetValue(CHAINED_DEFAULT_DISTANCE);
      view.MaxChainLengthInputField.SetValue(CHAINED_MAX_CHAIN_LENGTH);
    }

    /// <summary>
    /// Used both by the Open methods and by the dropdown options. Besides showing the mode's
    /// fields, it updates the dropdown caption, the OK button and the preview video.
    /// </summary>
    private void SetIsRegularMode(bool value) {
      isRegular = value;

      view.RegularDistanceInputField.gameObject.SetActive(value);
      view.ChainingDistanceInputField.gameObject.SetActive(!value);
      view.MaxChainLengthInputField.gameObject.SetActive(!value);

      view.ProximityTypeDropdownButtonCaption.text = value ? aux.UserText.ClashDetection_GroupingPopups_Regular : aux.UserText.ClashDetection_GroupingPopups_Chained;

      RefreshIsInteractableOkButton();

      view.VideoPlayer.Play(GetVideoClip(isRegular));
    }

    private UnityEngine.Video.VideoClip GetVideoClip(bool isRegular) {
      string name = string.Empty;

      if (isRegular) {
        name = "Proximity_Regular";
      }
      else {
        name = "Proximity_Chain";
      }

      UnityEngine.Video.VideoClip result = null;

      if (!string.IsNullOrEmpty(name)) {
        result = Resources.Load<UnityEngine.Video.VideoClip>(name);
      }

      return result;
    }

    protected override void OnCloseWithCancelHandler() {
      Result result = new Result {
        IsCanceled = true
      };

      // The callback is invoked before the popup hides. It stays stored until the next Open
      // replaces it.
      callback?.Invoke(result);

      CloseAndRefreshInputFields();
    }

    protected override void OnCloseWithOkHandler() {
      Result result = new Result {
        IsCanceled = false,
        IsRegular = isRegular
      };

      // Only the visible mode's fields are read, and in regular mode MaxLength is 0. For example,
      // with metre settings and 15.24 typed, Distance is about 50 ft.
      if (isRegular) {
        result.Distance = view.RegularDistanceInputField.GetFeets();
        result.MaxLength = 0;
      }
      else {
        result.Distance = view.ChainingDistanceInputField.GetFeets();
        result.MaxLength = view.MaxChainLengthInputField.GetFeets();
      }

      callback?.Invoke(result);
      CloseAndRefreshInputFields();
    }

    private void RefreshIsInteractableOkButton() {
      bool isInteractable = true;

      if (isRegular) {
        isInteractable = view.RegularDistanceInputField.IsFilled.Value;
      }
      else {
        // Chained mode needs both fields filled. A field holding 0 counts as filled, since only
        // blank text is unfilled.
        isInteractable = view.ChainingDistanceInputField.IsFilled.Value && view.MaxChainLengthInputField.IsFilled.Value;
      }

      view.ButtonOk.interactable = isInteractable;
    }

    private void CloseAndRefreshInputFields() {
      SetIsActive(false);
      RefreshInputFields();
    }

    private void RefreshInputFields() {
      // Zeroing after close leaves the fields showing 0 until the next Open fills them.
      view.RegularDistanceInputField.SetValue(0);
      view.ChainingDistanceInputField.SetValue(0);
      view.MaxChainLengthInputField.SetValue(0);
    }

    private void OnUnitsChangedHandler(global::settings.UnitsEnum units) {
      bool feets = false;

      // Only the two feet-based units switch the fields to feet; every other unit, millimetres
      // included, shows metres.
      if (units == global::settings.UnitsEnum.Feet_And_Inches || units == global::settings.UnitsEnum.Decimal_Feet) {
        feets = true;
      }

      view.RegularDistanceInputField.SetUnits(feets);
      view.ChainingDistanceInputField.SetUnits(feets);
      view.MaxChainLengthInputField.SetUnits(feets);
    }

    protected override void SetIsActive(bool value) {
      if (!value) {
        // Disposes the preview video whenever the popup hides, on both OK and Cancel.
        view.VideoPlayer.Dispose();
      }

      base.SetIsActive(value);
    }

    private void InitDropdown() {
      List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();

      options.Add(
        new DropdownOptions(
          aux.UserText.ClashDetection_GroupingPopups_Regular, null, null, () => { SetIsRegularMode(true); },
          0, true, "", ""
        )
      );
      
      options.Add(
        new DropdownOptions(
          aux.UserText.ClashDetection_GroupingPopups_Chained, null, null, () => { SetIsRegularMode(false); },
          0, true, "", ""
        )
      );

      view.ProximityTypeDropdown.SetOptions(options);
    }
  }
}
