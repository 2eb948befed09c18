/*
 * Holds the serialized references for an alignment panel: its container, zoom in, out and fit
 * elements, four press-and-hold arrow buttons, reset and done elements, and a gesture handler for
 * GUI blockers.
 */
using UnityEngine;
using ui.common;
using iGUI;

public class AlignToCompareUI : MonoBehaviour 
{
	[SerializeField] public iGUIElement container;
	[SerializeField] public Element zoomIn;
    [SerializeField] public Element zoomOut;
    [SerializeField] public Element zoomFit;
    [SerializeField] public ContiniousButton arrowUp;
    [SerializeField] public ContiniousButton arrowDown;
    [SerializeField] public ContiniousButton arrowLeft;
    [SerializeField] public ContiniousButton arrowRight;
    [SerializeField] public Element reset;
    [SerializeField] public Element done;
    /// <summary>
    /// Gesture handler set in the inspector for this panel's blocking regions; nothing in this
    /// class reads it.
    /// </summary>
    [SerializeField] public GUIGesturesHandler guiBlockers;
}
