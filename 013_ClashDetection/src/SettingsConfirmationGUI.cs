/*
 * Applies a new overall quality level right away and then gives the user 15 seconds to keep it. OK
 * keeps the new level. Cancel, the timeout, or quitting the application during the countdown puts
 * back the level that was active before. The finished event is raised after OK, Cancel or the
 * timeout.
 */
using UnityEngine;
using ui.common;
using iGUI;
using aux;
using System.Collections;
using settings;
using ui.screens;

public class SettingsConfirmationGUI : MonoBehaviour {

  [SerializeField] public iGUIElement container;

  [SerializeField] ui.common.Element text;
  [SerializeField] ui.common.Element cancel;
  [SerializeField] ui.common.Element ok;

  public event System.Action finished;

  Coroutine coroutine;
  QualityLevel last;

  /// <summary>
  /// Stops the countdown if one is running and clears the handle. Other code tests that handle for
  /// null to know whether a countdown is active.
  /// </summary>
  void StopCoroutine()
  {
    if (coroutine == null)
      return;
    
    StopCoroutine(coroutine);
    coroutine = null;
  }
  // Use this for initialization
  void Awake() {
    Singleton<ApplicationQuitter>.Instance.OnQuit += OnAppQuit;


    cancel.clickCallback += () => {
      StopCoroutine();
      SetQuality(last);

      if (finished != null)
        finished();
      
    };

    ok.clickCallback += () => {
      StopCoroutine();
      coroutine = null;

      if (finished != null)
        finished();

    };
  }

  public void HandleConfirmQualityChange(QualityLevel q)
  {
    // The previous level has to be read before SetQuality overwrites it, because Cancel and the
    // timeout restore it.
    last = Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality;
    SetQuality(q);

    StopCoroutine();

    // Without a loaded scene root there is nothing to preview, so the change is confirmed at once
    // through the OK path.
    if (Scene.vimRoot != null)
    {
      coroutine = StartCoroutine(RevertByTimeout(last));
    }
    else
    {
      ok.FireOnClick();
    }
  }

  IEnumerator RevertByTimeout(QualityLevel q)
  {
    // The label counts down from 15 to 1, one step per second, and after the last second the
    // previous level is restored.
    int time = 15;

    for(int t=0; t< time; t++)
    {
      text.Title = string.Format(UserText.ApplyQualitySettings, time-t);
      yield return new WaitForSeconds(1);
    }

    SetQuality(q);
    coroutine = null;

    if (finished != null)
      finished();
  }

  void OnAppQuit()
  {
    if (coroutine != null)
    {
      StopCoroutine();
      SetQuality(last);
    }
  }

  void SetQuality( QualityLevel q)
  {
    Singleton<SettingsService>.Instance.CurrentSettings.OverallQuality = q;
  }

}
