/*
 * Sets a fixed, localized text on a UI element. Awake fills in any unassigned StyleController or
 * iGUIElement from the same GameObject, then calls Translate, which looks the key up in
 * aux.UserText.dict, localizes the result and writes it to whichever target exists.
 */
using UnityEngine;
using iGUI;
using aux;
using ui.common;

/// <summary>
/// Статический лейбл.
/// On Awake() по ключу из словаря ставит соответствующий текст в ui.common.StyleController и iGUIElement
/// </summary>
[ExecuteInEditMode]
public class StaticLabel : MonoBehaviour {
    [SerializeField] iGUIElement label;
    [SerializeField] ui.common.StyleController styleController;

    [SerializeField]
    string key = string.Empty;

    void Awake() {
        if (styleController == null) {
            styleController = GetComponent<ui.common.StyleController>();
        }
        if (label == null) {
            label = GetComponent<iGUIElement>();
        }

        Translate();
    }

    [ContextMenu("Translate")]
    void Translate() {
        string text;
        // A key missing from the dictionary leaves both targets as they were.
        if (aux.UserText.dict.TryGetValue(key, out text)) {
            var localized = Daltalia.Localization.LocalizationImpl.Instance.Localize(text);
            if (styleController != null) {
                styleController.SetText(localized);
            }
            if (label != null) {
                label.label.text = localized;
            }
        }
    }


}
