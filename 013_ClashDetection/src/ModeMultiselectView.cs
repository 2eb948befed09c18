/*
 * Holds scene references to a canvas, toolbar transform and buttons; the class has no behavior of
 * its own.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;

public class ModeMultiselectView : MonoBehaviour
{
  public Canvas Canvas;

  public Button ButtonClose;
  public ToggleButton6 ButtonProperties;
  public Button ButtonCreateIssue;
  public Button ButtonCreateStamp;
  public RectTransform ToolbarRT;
}
