/*
 * Declares the section plane UI variants. A simple base holds the clear, new, link-sheet and
 * plane/cube controls, and a regular panel adds marker and close buttons. Two standalone viewport
 * panels each have their own Show, cancel and done.
 */
using ui5;
using UnityEngine;

namespace section
{
  public interface IPlaneUISimple
  { 
    UnityEngine.UI.Button clearButton { get; }
    UnityEngine.UI.Button newButton { get; }
    ButtonToggle5 linkSheet { get; }
    ButtonToggle5 togglePlaneCube { get; }
  }

  public interface IPlaneUIRegular : IPlaneUISimple
  {
    AddMarkerButton5 addMarker { get; }
    UnityEngine.UI.Button close { get; }
    void Show();
  }

  public interface IPlaneUIViewportInit
  {
    void Show();
    UnityEngine.UI.Button cancel { get; }
    UnityEngine.UI.Button done { get; }
    /// <summary>
    /// Only the viewport init panel has a reset button.
    /// </summary>
    UnityEngine.UI.Button reset { get; }
  }

  public interface IPlaneUIViewportPosition
  {
    void Show();
    UnityEngine.UI.Button cancel { get; }
    UnityEngine.UI.Button done { get; }
  }
}
