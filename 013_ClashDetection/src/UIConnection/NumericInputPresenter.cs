/*
 * Two-way binding between an InputField and an integer property. Changes to the property are
 * written into the field. When editing ends, the typed integer is passed to the done handler, and
 * the field is then reset to the property's value. Connect shows the field only while a property
 * is attached.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace UIConnection
{
    public class NumericInputPresenter
    {
        private InputField input;
        private IGetEventedProperty<int> connection;
        private Action<int> doneHandler;

        public NumericInputPresenter(InputField input)
        {
            this.input = input;
            input.onEndEdit.AddListener(HandleEditDone);
        }

        /// <summary>
        /// A parse failure leaves the handler uncalled. In every case the text is rewritten from
        /// the property, so non-numeric input such as "abc" reverts to the current value. A parsed
        /// value is shown only if the handler changed the property.
        /// </summary>
        private void HandleEditDone(string result)
        {
            if (int.TryParse(result, out var val))
                this.doneHandler?.Invoke(val);
            // Without a connection the field shows "0" and an error is logged.
            input.text = this.connection?.Value.ToString() ?? "0";
            if (connection == null)
            {
                Debug.LogError("Exception: input active without connection");
            }
        }

        /// <summary>
        /// The done handler is replaced even when the connection is null.
        /// </summary>
        public void Connect(IGetEventedProperty<int> pConnection, Action<int> doneHandler)
        {
            this.doneHandler = doneHandler;
            if (this.connection != null)
            {
                this.connection.OnChanged -= HandlePropChanged;
            }
            this.connection = pConnection;
            if (this.connection != null)
            {
                connection.SetHandlerAndRefresh(HandlePropChanged);
            }
            SetVisible(this.connection != null);
        }

        /// <summary>
        /// The onEndEdit listener is removed while the field is deactivated and rewritten, so this
        /// programmatic update is not fed back into HandleEditDone as user input. It is added again
        /// afterwards.
        /// </summary>
        private void HandlePropChanged(int val)
        {
            input.onEndEdit.RemoveListener(HandleEditDone);
            // Deactivating ends an edit in progress, so the new value replaces text the user was
            // typing.
            if (input.isFocused)
                input.DeactivateInputField();
            input.text = val.ToString();
            input.onEndEdit.AddListener(HandleEditDone);
        }

        private void SetVisible(bool value)
        {
            this.input.gameObject.SetActive(value);
        }
    }
}
