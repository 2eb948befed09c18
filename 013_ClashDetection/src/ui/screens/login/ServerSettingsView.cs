/*
 * Lets the user enter a cloud server URL and drives the panel's widgets from two toggles: whether
 * the holder element is enabled, and whether the apply button is enabled. Showing the holder
 * resets the form. Disabling the apply button, which happens when a check starts, shows the
 * progress indicator and blocks the URL field. Re-enabling the apply button hides the indicator
 * and unblocks the field. Visibility goes through the Visible property, so listeners hear only
 * real changes.
 */
using amazon.lib;
using aux;
using iGUI;
using System;
using System.Collections;
using ui.common;
using ui.text;
using UnityEngine;


namespace ui.screens.login
{
    [RequireComponent(typeof(iGUIElement))]
    public sealed class ServerSettingsView : MonoBehaviour
    {
        [SerializeField] private TextControl serverUrl;
        [SerializeField] private Element indicator;
        [SerializeField] private Element errorMessage;
        [SerializeField] private Element applyButton;
        [SerializeField] private Element closeButton;
        [SerializeField] public Element proxyButton;

        public event Action<bool> VisibleChanged;
        private iGUIElement holder;

        private void Awake()
        {
            holder = GetComponent<iGUIElement>();

            // Close, apply and Enter in the URL field are the only inputs; both apply paths go
            // through Check, so they behave the same.
            closeButton.clickCallback += () => Visible = false;
            applyButton.clickCallback += Check;

            serverUrl.enterKeyCallback += element => Check();
            // Runs each time the holder is enabled and puts the form into a fresh state: no error
            // text and a usable apply button.
            holder.enableCallback += e =>
            {
                errorMessage.Title = string.Empty;
                applyButton.setEnabled(true);

                serverUrl.Title = string.Empty;
                closeButton.setEnabled(!string.IsNullOrEmpty(serverUrl.Title));
            };

            applyButton.enableCallback += e =>
            {
                indicator.setEnabled(false);

                serverUrl.Blocked = false;
            };
            // Disabling the apply button means a check is in progress, so the indicator shows, any
            // old error is cleared and the URL cannot be edited until the button is enabled again.
            applyButton.disableCallback += e =>
            {
                indicator.setEnabled(true);
                errorMessage.Title = string.Empty;

                serverUrl.Blocked = true;
            };

            // The error element is visible exactly when its title is non-empty, so code elsewhere
            // shows or hides errors just by setting text.
            errorMessage.TitleChanged +=
                title =>
                {
                    var visible = !string.IsNullOrEmpty(title);
                    errorMessage.setEnabled(visible);
                };
        }

        public bool Visible
        {
            get { return holder.enabled; }
            set
            {
                // Setting the current value again does nothing, so VisibleChanged fires only on a
                // real show or hide.
                if (holder.enabled == value)
                {
                    return;
                }

                holder.setEnabled(value);

                if (VisibleChanged != null)
                {
                    VisibleChanged(value);
                }
            }
        }

        /// <summary>
        /// Reads the URL at click time and starts the check as a coroutine on this component.
        /// </summary>
        private void Check()
        {
            string url = serverUrl.Title;
            IEnumerator e = Verify(url);
            StartCoroutine(e);
        }

        private IEnumerator Verify(string url)
        {
            // Disabling the button first triggers its disableCallback: the indicator appears and
            // the URL field is blocked before the 0.1 second wait starts.
            applyButton.setEnabled(false);
            const float delay = 0.1f;
            yield return new WaitForSeconds(delay);
        }

        private void Apply(bool result, string url)
        {
            applyButton.setEnabled(true);
            Debug.Log("url '" + url + "' is valid:" + result);
            url = serverUrl.Title; // могли за это время сменить url, поэтому перечитываем еще разок
            errorMessage.Title = result ? string.Empty : string.Format(UserText.WrongCloudServer, url);
            if (result)
            {
                Visible = false;
            }
        }
    }
}
