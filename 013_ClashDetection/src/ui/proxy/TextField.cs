/*
 * Holds the inspector-assigned parts of a text input and switches them together between an
 * editable look and a disabled one.
 */
using System;
using UnityEngine;

using iGUI;

namespace ui.proxy
{
    [Serializable]
    public class TextField : MonoBehaviour
    {
        [SerializeField]
        public iGUIPanel container;

        [SerializeField]
        public ui.text.TextControl text;

        [SerializeField]
        public ui.common.Element stroke;

        [SerializeField]
        public ui.common.Element clear;

        [SerializeField]
        public Color disabledBackgroundColor;

        [SerializeField]
        public Color enabledBackgroundColor;

        /// <summary>
        /// Disabling clears the text, makes it read-only, swaps in the disabled colour and enables
        /// stroke. Enabling restores the colour and editing and hides stroke, but the cleared text
        /// is not brought back.
        /// </summary>
        public void Toggle(bool enabled)
        {
            container.backgroundColor = enabled ? enabledBackgroundColor : disabledBackgroundColor;
           
            if (!enabled)
            {
                text.Value = string.Empty;
            }

            text.readOnly = !enabled;
            stroke.enabled = !enabled;
        }
    }
}
