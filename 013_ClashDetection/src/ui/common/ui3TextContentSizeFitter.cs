/*
 * Sizes an Element to fit its text, building on the shared content size fitter. Width and height
 * come from measuring the element's text with its GUI style plus margin and padding, falling back
 * to the current size for empty text or a disabled axis, and never going below minimalSize.
 * Changes to the localized title or the UI scale request a repaint, and each Refresh also
 * refreshes the element's visible text.
 */
using iGUI;
using UnityEngine;
using settings;

namespace ui.common
{
  [RequireComponent (typeof (Element))]
  public sealed class ui3TextContentSizeFitter : ui3ContentSizeFitter
  {
    Element Holder
    {
      get
      {
        return base.Holder as Element;
      }
    }
    string GetText ()
    {
      // Outside play mode an empty localized text falls back to the label text, so edit-time
      // sizing works before localization runs.
      var result = Holder.LocalazedText;
      
      if (string.IsNullOrEmpty (result) && !Application.isPlaying)
        result = Holder.label.text;
      
      return result;
    }
    protected override void Initialize ()
    {
      base.Holder = GetComponent<Element> ();
    }
    protected override void Start ()
    {
      base.Start ();
      
      Holder.OnLocalizedTitleWasChanged += value => FireRepaintRequest ();
      SettingsService.Instance.CurrentSettings.OnUIScaleWasChanged += value => FireRepaintRequest ();
    }
    protected override bool Refresh ()
    {
      // Visible text is refreshed even when no size changed.
      var result = base.Refresh ();
      Holder.RefreshVisibleText ();
      return result;
    }
    protected override float Width
    {
      get
      {
        if (Holder == null)
        {
          return 0f;
        }
        
        if (!fitByX)
        {
          return Holder.positionAndSize.width;
        }

        var content = GetText ();
        var contentWidth = CalculateWidth (content);
        
        return Mathf.Max (minimalSize.x, contentWidth);
      }
    }
    protected override float Height
    {
      get
      {
        if (Holder == null)
        {
          return 0f;
        }
        
        if (!fitByY)
        {
          return Holder.positionAndSize.height;
        }
        
        var content = GetText ();
        var contentHeight = CalculateHeight (content);
        
        return Mathf.Max (minimalSize.y, contentHeight);
      }
    }
    /// <summary>
    /// One GUIContent is reused for every measurement.
    /// </summary>
    GUIContent contentCache = new GUIContent ();
    float CalculateHeight (string text)
    {
      if (Holder == null)
      {
        return 0f;
      }
      
      // Empty text keeps the current height rather than shrinking to zero.
      if (string.IsNullOrEmpty (text))
      {
        return Holder.positionAndSize.height;
      }
      
      var currentWidth = Holder.rect.width;

      contentCache.text = text;
      // Height is measured at the current width, so wrapped lines count toward it.
      var contentHeight = Holder.Style.CalcHeight (contentCache, currentWidth);
      var lineCount = contentHeight / Holder.Style.lineHeight;
      contentHeight += Holder.margin.vertical + Holder.padding.vertical;
      // iPhone and macOS players add 2 per line: a 48-high text with 16-high lines counts 3 lines
      // and gains 6.
      var selectionCorrection = (Application.platform == RuntimePlatform.IPhonePlayer
                                 || Application.platform == RuntimePlatform.OSXPlayer)
        ? 2f * lineCount : 0f;
      contentHeight += selectionCorrection;
      // refresh minimal size limitation to enable potentially dynamic change it
      contentHeight = Mathf.Max (minimalSize.y, contentHeight);
      
      return contentHeight;
    }
    float CalculateWidth (string text)
    {
      if (Holder == null)
      {
        return 0f;
      }
      
      if (string.IsNullOrEmpty (text))
      {
        return Holder.positionAndSize.width;
      }

      contentCache.text = text;
      // CalcSize measures the text without a width limit, giving its unwrapped width.
      var contentWidth = Holder.Style.CalcSize (contentCache).x;
      contentWidth += Holder.margin.horizontal + Holder.padding.horizontal;
      // refresh minimal size limitation to enable potentially dynamic change it
      contentWidth = Mathf.Max (minimalSize.x, contentWidth);
      
      return contentWidth;
    }
  }
}
