/*
 * Editor helper that picks the main script of its GameObject and, when the convert flag is ticked,
 * hands that script to DynamicUI for conversion.
 */
using aux;
using UnityEngine;

[ExecuteInEditMode]
public class MarkedForDynamicConversion : MonoBehaviour {
    [SerializeField] public MonoBehaviour mainScript;

    [SerializeField] bool convert;

    private void Awake() {
        if (mainScript == null) {
            // Takes the first MonoBehaviour component that does not derive from iGUIElement.
            foreach (var c in GetComponents<MonoBehaviour>()) {
                if (!c.GetType().IsSubclassOf(typeof(iGUI.iGUIElement))) {
                    mainScript = c;
                    return;
                }
            }
        }
    }

    private void Update() {
        if (convert && mainScript != null) {
            // The flag is cleared before the call, so one tick triggers a single conversion.
            convert = false;
            Singleton<DynamicUI>.Instance.ConvertToDynamicUI(mainScript);
        }
    }
}
