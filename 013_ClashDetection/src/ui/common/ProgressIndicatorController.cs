/*
 * Drives a progress panel: an error background, a progress thumb, a percent label and operation
 * and detail titles. Values live in cached fields; each property setter redraws only on a real
 * change, and RefreshModel sets all four at once and redraws once. A static Dots property gives an
 * animated one-to-three-dot string shared by every instance.
 */
using System;
using UnityEngine;

namespace ui.common
{
  [Serializable]
  public sealed class ProgressIndicatorController
  {
    #region IN
    [SerializeField]
    Element background;
    [SerializeField]
    Element thumb;
    [SerializeField]
    Element operationTitleElement;
    [SerializeField]
    Element percentElement;
    [SerializeField]
    Element detailInformationElement;
    #endregion
    #region Cache
    bool _doesErrorHappen;
    float _progress;
    string _operationTitle;
    string _detailInformation;
    #endregion
    public void Refresh ()
    {
      // The background is opaque on error and fully transparent otherwise.
      background.backgroundColor.a = DoesErrorHappen ? 1f : 0f;
      
      // Progress at or below 0.01 hides the thumb; above that its width is the progress clamped to
      // 0..1.
      if (Progress > 0.01f)
      {
        thumb.enabled = true;
        var width = Mathf.Clamp (Progress, 0f, 1f);
        if (Mathf.Approximately (width, 0f))
        {
          width = 4f;
        }
        thumb.setWidth (width);
      }
      else
      {
        thumb.setEnabled (false);
      }
      
      var progress = Mathf.Clamp01 (Progress);
        
      // Percent rounds up, so 0.421 shows "43 %" and any value above 1 shows "100 %".
      percentElement.Title = string.Format("{0} %", Mathf.CeilToInt(progress * 100f));

      operationTitleElement.Title = OperationTitle;
      detailInformationElement.Title = DetailInformation;
    }
    /// <summary>
    /// Bypasses the setters' change checks so several values can be applied with a single Refresh.
    /// </summary>
    public void RefreshModel (string operationTitle, string detailInformation, float progress,
                              bool doesErrorHappen)
    {
      _operationTitle = operationTitle;
      _detailInformation = detailInformation;
      _progress = progress;
      _doesErrorHappen = doesErrorHappen;
      Refresh ();
    }
    public bool DoesErrorHappen
    {
      get
      {
        return _doesErrorHappen;
      }
      set
      {
        if (_doesErrorHappen == value)
          return;

        _doesErrorHappen = value;
        Refresh ();
      }
    }
    public float Progress
    {
      get
      {
        return _progress;
      }
      set
      {
        // Approximate comparison skips redraws for tiny float changes.
        if (Mathf.Approximately (_progress, value))
        {
         return;
        }
        
        _progress = value;
        Refresh ();
      }
    }
    public string OperationTitle
    {
      get
      {
        return _operationTitle;
      }
      set
      {
        if (_operationTitle == value)
          return;
        
        _operationTitle = value;
        Refresh ();
      }
    }
    public string DetailInformation
    {
      get
      {
        return _detailInformation;
      }
      set
      {
        if (_detailInformation == value)
          return;
        
        _detailInformation = value;
        Refresh ();
      }
    }
    static int dotsCounter = 0;
    const int dotsTotal = 3;
    const float animationInterval = 0.5f;
    static float animationTime = animationInterval;
    static void UpdateDots ()
    {
      // The timer moves by Time.deltaTime on each read of Dots, so the dots only advance while
      // something reads them.
      animationTime -= Time.deltaTime;
      if (animationTime < 0f)
      {
        // Cycles 0, 1, 2, giving ".", "..", "..." every half second.
        dotsCounter = (dotsCounter + 1)%dotsTotal;
        animationTime = animationInterval;
      }
    }
    public static string Dots
    {
      get
      {
        UpdateDots ();
        return string.Empty.PadLeft (dotsCounter + 1, '.');
      }
    }
  }
}
