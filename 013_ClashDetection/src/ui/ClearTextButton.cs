/*
 * A button that empties an input field and is enabled only while the field holds text.
 */
using aux;
using iGUI;
using UnityEngine;
using UnityEngine.UI;

namespace ui
{
    public class ClearTextButton : MonoBehaviour
    {

        [SerializeField]
        private Button btn;

        [SerializeField]
        private InputField input;

        private void Awake()
        {
            btn.onClick.AddListener(ClearText);
            input.onValueChanged.AddListener(OnTextChange);
        }

        /// <summary>
        /// Clearing the text also fires this handler, which then disables the button.
        /// </summary>
        private void OnTextChange(string s)
        {
            btn.interactable = !string.IsNullOrEmpty(s);
        }

        private void ClearText()
        {
            input.text = string.Empty;
        }
    }
}
