/*
 * Immediate-mode GUI test harness. Three buttons switch the current language to Russian, Spanish
 * or English, each captioned with its own name localized. Two labels show the localized text of
 * two keys, so a switch shows up on the next OnGUI pass.
 */
using UnityEngine;
using iGUI;
using Daltalia.Localization;

public sealed class LocalizationTest:MonoBehaviour
{

    public Daltalia.Localization.Localization Localization { get; private set; }

    void Start()
    {
        Localization = LocalizationImpl.Instance;
    }

    void OnGUI()
    {
        if (GUI.Button(new Rect(100, 20, 110, 40), Localization.Localize("Russian")))
        {
            Localization.SetCurrentLanguage("Russian");
        }
        if (GUI.Button(new Rect(220, 20, 110, 40), Localization.Localize("Spanish")))
        {
            Localization.SetCurrentLanguage("Spanish");
        }
        if (GUI.Button(new Rect(340, 20, 110, 40), Localization.Localize("English")))
        {
            Localization.SetCurrentLanguage("English");
        }
       
        GUI.Label(new Rect(500, 100, 300, 200),Localization.Localize("ButtonName"));
        GUI.Label(new Rect(100, 100, 300, 200),Localization.Localize("TestText"));

    }
 
}
