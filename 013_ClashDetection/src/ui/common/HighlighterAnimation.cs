/*
 * Blinks an attached highlighter for a fixed time by toggling it at a set rate. The component is
 * disabled in Awake, so Update runs only after Active is set to true, which restarts both timers.
 * When the time runs out Update sets Active to false, which restores the highlighter and disables
 * the component. With loop set the time never runs down and blinking continues until Active is
 * cleared.
 */
using UnityEngine;

namespace ui.common
{
  [RequireComponent (typeof (IHighlighter))]
  public class HighlighterAnimation : MonoBehaviour
  {
    public float duration = 5f;
    public float frameRate = 4f;
    IHighlighter highlighter;
    public bool loop;
    
    float flashTime;
    float totalTime;
    void Awake ()
    {
      highlighter = GetComponent<IHighlighter> ();
      enabled = false;
    }
    public bool Active
    {
      get
      {
        return enabled;
      }
      set
      {
        if (enabled == value)
        {
         return;
        }
        // Activation restarts the timers; frameRate 4 toggles every 0.25 s, so a 5 s duration
        // gives about 20 toggles.
        if (value)
        {
         totalTime = duration;
         flashTime = 1f / frameRate;
        }
        else
        {
         highlighter.Restore ();
        }
        enabled = value;
      }
    }
    void Update ()
    {
      if (flashTime < 0f)
      {
        if (highlighter.Hightlighted)
        {
         highlighter.Restore ();
        }
        else
        {
         highlighter.HighLight ();
        }
        flashTime = 1f / frameRate;
      }
      
      Active = totalTime > 0f;
      
      flashTime -= Time.deltaTime;
      // In loop mode totalTime keeps its start value, so Active stays true here.
      if (!loop)
      {
        totalTime -= Time.deltaTime;
      }
    }
  }
}
