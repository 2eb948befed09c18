/*
 * Declares the section box UI variants. A simple base holds the plane/cube toggle, the new and
 * clear buttons and mode selection. It is extended for editing, issue editing and regular use. A
 * separate viewport-bounds editor does not extend the base.
 */
using System;
using ui5;

namespace section
{
  public interface IBoxUISimple
  { 
    ButtonToggle5 togglePlaneCube { get; }
    UnityEngine.UI.Button newButton { get; }
    UnityEngine.UI.Button clearButton { get; }
    /// <summary>
    /// Views raise OnModeClicked, while SetMode pushes the current mode back into the view, so the
    /// mode flows both ways.
    /// </summary>
    event Action<SectionBoxModel.Mode> OnModeClicked;
    void SetMode( SectionBoxModel.Mode currentMode );
  }

  public interface IBoxUIEdit : IBoxUISimple
  {
    UnityEngine.UI.Button doneIssueEdit { get; }
    UnityEngine.UI.Button cancelIssueEdit { get; }
    void Show();
  }

  public interface IBoxUIEditIssue : IBoxUISimple
  {
    UnityEngine.UI.Button doneIssueEdit { get; }
    UnityEngine.UI.Button cancelIssueEdit { get; }
    /// <summary>
    /// Show takes isClash here, unlike IBoxUIEdit.Show, although both interfaces add the same done
    /// and cancel buttons.
    /// </summary>
    void Show( bool isClash );
  }

  public interface ISectionBoxUIRegular : IBoxUISimple
  {
    AddMarkerButton5 addMarker { get; }
    UnityEngine.UI.Button close { get; }
    void Show();
  }

  /// <summary>
  /// This interface stands alone, not extending IBoxUISimple, so it has its own cancel and done
  /// buttons plus the upper and lower bounds text fields.
  /// </summary>
  public interface ISectionBoxUIEditViewportBounds
  {
    void Show();
    UnityEngine.UI.Button cancel { get; }
    UnityEngine.UI.Button done { get; }
    UnityEngine.UI.Text boundsUpperText { get; }
    UnityEngine.UI.Text boundsLowerText { get; }
  }
}
