/*
 * Lists the RGB channels, hue, saturation, value and alpha, plus None, as color axes.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Rendering;
using ui;
using ui.common;
using ui5;

namespace uCP 
{
  public enum ColorAxis
  {
      None,
      Red,
      Green,
      Blue,
      Hue,
      Saturation, 
      Value,
      Alpha
  }
}
