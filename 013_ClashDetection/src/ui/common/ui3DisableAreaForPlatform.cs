/*
 * Enables or disables the element by the current runtime platform, using one inspector flag per
 * platform family.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(iGUIElement))]
    public sealed class ui3DisableAreaForPlatform : MonoBehaviour
    {
        [SerializeField]
        private bool isEnableddOnWindows = true;

        [SerializeField]
        private bool isEnabledOnOSX = true;

        [SerializeField]
        private bool isEnabledOnIOS = true;

        [SerializeField]
        private bool isEnabledOnAndroid = true;

        private iGUIElement holder;

        private bool IsEnabledOnCurrentPlatform
        {
            get
            {
                switch (Application.platform)
                {
                    // Editors count as their desktop platform, so play mode in the editor follows
                    // the Windows or OSX flag.
                    case RuntimePlatform.WindowsEditor:
                    case RuntimePlatform.WindowsPlayer:
                        return isEnableddOnWindows;

                    case RuntimePlatform.OSXEditor:
                    case RuntimePlatform.OSXPlayer:
                        return isEnabledOnOSX;

                    case RuntimePlatform.IPhonePlayer:
                        return isEnabledOnIOS;

                    case RuntimePlatform.Android:
                        return isEnabledOnAndroid;
                }

                // Platforms not listed keep the element enabled.
                return true;
            }
        }

        /// <summary>
        /// At runtime the flag is written directly; in the inspector, setEnabled is used instead.
        /// </summary>
        private void Start()
        {
            holder = GetComponent<iGUIElement>();
            holder.enabled = IsEnabledOnCurrentPlatform;
        }

        private void OnValidate()
        {
            holder = GetComponent<iGUIElement>();
            holder.setEnabled(IsEnabledOnCurrentPlatform);
        }
    }
}
