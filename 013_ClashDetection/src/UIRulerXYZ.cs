/*
 * Shows three coordinate strings in text fields and toggles their container.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIRulerXYZ : MonoBehaviour {

    public bool Visible {
        get { return container.activeSelf; }
        set { container.SetActive(value); }
    }

    [SerializeField] GameObject container = default;
    [SerializeField] Text xValText = default;
    [SerializeField] Text yValText = default;
    [SerializeField] Text zValText = default;

    public void SetXYZ(string xstr, string ystr, string zstr) {
        // Each string is replaced by a single space only when all three are empty; if only some
        // are empty, they are shown as given.
        if (xstr == string.Empty && ystr == string.Empty && zstr == string.Empty) {
            xstr = " ";
            ystr = " ";
            zstr = " ";
        }


        xValText.text = xstr;
        yValText.text = ystr;
        zValText.text = zstr;
    }
}
