/*
 * Shows a modal popup for a project that has no stamps, either as an action panel (add demo
 * stamps, create a stamp, manage stamps) or as a no-rights message. The caller supplies callbacks
 * through ShowHasRightsPanel. The content panel's button events reach the private handlers, which
 * close the popup and then run the stored callback. Visibility lives in an EventedProperty whose
 * change handler enables or disables the canvas. While the popup is visible, it is registered as
 * an input blocker that swallows all input.
 */
using aux;
using iGUI;
using System;
using UnityEngine;
using UnityEngine.UI;

public class ProjectHasNoStampsPopup : MonoBehaviour, input2.IToggleConsumer, input2.IConsumer
{
  [SerializeField]
  private Canvas canvas;
  [SerializeField]
  private AddDefaultStampPanels contentPanel;
  [SerializeField]
  private GUIGesturesHandler5 gestureHandler;
  [SerializeField]
  private Button okButton;
  [SerializeField]
  private Button cancelButton;

  private event Action OnAddDemoStamps;
  private event Action OnCreateStamp;
  private event Action OnManageStamps;

  public void ShowHasRightsPanel(Action OnAddDemoStamps, Action OnCreateStamp, Action OnManageStamps)
  {
    this.OnAddDemoStamps = OnAddDemoStamps;
    this.OnCreateStamp = OnCreateStamp;
    this.OnManageStamps = OnManageStamps;
    contentPanel.ShowHasRightsPanel();
    HelperV5.HackRefreshCanvasPixelPerfect(this.gameObject);
    VisibleProp.Value = true;
  }

  public void ShowNoRightsPanel()
  {
    // Clearing the callbacks means that an event from the no-rights panel cannot run actions left
    // over from an earlier ShowHasRightsPanel call.
    OnAddDemoStamps = null;
    OnCreateStamp = null;
    OnManageStamps = null;
    contentPanel.ShowNoRightsPanel();
    HelperV5.HackRefreshCanvasPixelPerfect(this.gameObject);
    VisibleProp.Value = true;
  }

  public void Close()
  {
    VisibleProp.Value = false;
  }

  private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

  /// <summary>
  /// The blocker is active only while the popup is visible, so input passes through untouched once
  /// it closes.
  /// </summary>
  bool input2.IToggleConsumer.IsActive => VisibleProp.Value;

  private void Awake()
  {
    VisibleProp.OnChanged += VisibleProp_OnChanged;
    contentPanel.OnAddDemoStamps += ContentPanel_OnAddDemoStamps;
    contentPanel.OnCreateStamp += ContentPanel_OnCreateStamp;
    contentPanel.OnManageStamps += ContentPanel_OnManageStamps;
    okButton.onClick.AddListener(Close);
    cancelButton.onClick.AddListener(Close);

    iGUIHelper.RegisterUI5Msg(VisibleProp);
    // Registration happens once in Awake; after that, the input system relies on IsActive, Consume
    // and GetBloker to decide when and how this popup intercepts input.
    LSingleton<input2.Input2>.Instance.RegisterBlocker(this);
  }

  private void ContentPanel_OnManageStamps()
  {
    // The callback is read into a local before Close, so the action that runs is the one stored at
    // the moment of the click, whatever the visibility change triggers.
    var OnManageStamps = this.OnManageStamps;
    Close();
    OnManageStamps?.Invoke();
  }

  private void ContentPanel_OnCreateStamp()
  {
    var OnCreateStamp = this.OnCreateStamp;
    Close();
    OnCreateStamp?.Invoke();
  }

  private void ContentPanel_OnAddDemoStamps()
  {
    var OnAddDemoStamps = this.OnAddDemoStamps;
    Close();
    OnAddDemoStamps?.Invoke();
  }

  private void VisibleProp_OnChanged(bool visible)
  {
    canvas.enabled = visible;
  }

  void input2.IConsumer.Consume(input2.IReusableData inputData)
  {
    // Consumes everything so that nothing beneath the popup reacts while it is shown.
    inputData.ConsumeAllData();
  }

  void input2.IConsumer.Fill(input2.Input2Log log)
  {
  }

  public IGestureHandler GetBloker()
  {
    return gestureHandler;
  }
}
