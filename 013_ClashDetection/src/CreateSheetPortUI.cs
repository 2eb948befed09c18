/*
 * Holds the serialized references for the sheet-port panel: container, instruction and warning
 * labels, and the done, cancel and remove-all elements.
 */
using UnityEngine;
using ui.common;
using iGUI;

public class CreateSheetPortUI : MonoBehaviour 
{
    [SerializeField] public iGUIElement container;
    [SerializeField] public Element labelInstruction;
    [SerializeField] public Element labelWarning;
    [SerializeField] public Element done;
    [SerializeField] public Element cancel;
    [SerializeField] public Element removeAll;
}
