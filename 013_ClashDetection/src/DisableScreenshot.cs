/*
 * Throttles scene render refreshes requested through the static Call. A request is recorded at
 * most once per frame. Update calls SceneBuilder.RefreshRender(false) for a pending request only
 * when requests are enabled and more than accumulateMs milliseconds have passed since the last
 * refresh. The window follows the settings' screenshot interval, and disabling requests drops any
 * pending one.
 */
using System;
using aux;
using amazon.lib;

public class DisableScreenshot : UnityEngine.MonoBehaviour
{
  [UnityEngine.SerializeField]
  private float accumulateMs = 1000f;

  /// <summary>
  /// Starts at DateTime's default value, so the first pending request passes the time check at
  /// once.
  /// </summary>
  DateTime lastDisableCall;

  void Start()
  {
    Singleton<SettingsService>.Instance.CurrentSettings.ScreenShotIntervalChanged += CurrentSettings_ScreenShotIntervalChanged;
    RefreshAccumulateValue();
  }

  void CurrentSettings_ScreenShotIntervalChanged(int obj)
  {
    RefreshAccumulateValue();
  }

  private void RefreshAccumulateValue()
  {
    // Half the interval, capped at 1000: an interval of 600 gives 300, and one of 5000 gives 1000.
    accumulateMs =
    UnityEngine.Mathf.Min(1000f, (0.5f) * Singleton<SettingsService>.Instance.CurrentSettings.ScreenShotInterval);
  }

  int calledFrame;

  bool callDisable = false;

  bool enableRequest = true;

  void AccumulateRequest()
  {
    if (UnityEngine.Time.frameCount == calledFrame)
    {
      return;
    }
    //if any call - schedule request
    calledFrame = UnityEngine.Time.frameCount;

    if (!callDisable)
    {
      callDisable = true;
    }
  }

  void ClearRequest()
  {
    calledFrame = UnityEngine.Time.frameCount;
    callDisable = false;
  }

  void Update()
  {
    if (enableRequest && callDisable &&
    (DateTime.Now - lastDisableCall).TotalMilliseconds > accumulateMs
    )
    {
      lastDisableCall = DateTime.Now;
      callDisable = false;
      SceneBuilder.RefreshRender(false);
    }
  }

  public static void Call()
  {
    Singleton<DisableScreenshot>.Instance.AccumulateRequest();
  }

  public static bool EnableRequest
  {
    get => Singleton<DisableScreenshot>.Instance.enableRequest;
    set
    {
      DisableScreenshot inst = Singleton<DisableScreenshot>.Instance;
      inst.enableRequest = value;

      if (!value)
      {
        inst.ClearRequest();
      }
    }
  }
}
