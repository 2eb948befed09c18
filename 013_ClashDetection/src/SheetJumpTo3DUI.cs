/*
 * Holds the overlay's container and cancel button, assigned in the Unity inspector.
 */
using UnityEngine;
using ui.common;

public class SheetJumpTo3DUI: MonoBehaviour {
    [SerializeField] public iGUI.iGUIElement container;

    [SerializeField] public Element cancel;
}
