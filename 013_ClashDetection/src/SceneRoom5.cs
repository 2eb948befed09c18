/*
 * Holds UI references for one room label, plus the icon size last applied by RoomsInScene5.
 */
using iGUI;
using UnityEngine;
using UnityEngine.UI;
using static SceneBuilder;

public class SceneRoom5 : MonoBehaviour {
    public RectTransform container;
    public Image icon;
    public Text label;

    public int LastIconSize;
}
