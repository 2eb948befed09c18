/*
 * Holds iGUI references for one room marker: container, icon panel and name label.
 */
using iGUI;
using UnityEngine;
using static SceneBuilder;

public class SceneRoom : MonoBehaviour {
    public iGUIElement container;
    public iGUIPanel icon;
    public iGUILabel label;
}
