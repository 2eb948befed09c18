/*
 * Edits one title in a multiline field. Refresh installs a validator and a return callback; the
 * initial title, every edit and the returned text all pass through that validator. The return
 * button or the Enter key sends the validated text, while Restore empties the field and sends null
 * instead.
 */
using System;
using iGUI;
using UnityEngine;
using input2;
using ui.common;
using ui.text;

namespace info
{
    [RequireComponent(typeof(iGUIElement))]
    public class GUIMarkerEditTitle : MonoBehaviour, iEditInfo, IToggleVisibilty, IToggleConsumer, IRefreshableBy<GUIMarkerEditTitle.RefreshData>, IClearable
    {
        [SerializeField]
        private iGUIElement container;
        [SerializeField]
        private Element restoreButton;
        [SerializeField]
        private Element returnButton;
        [SerializeField]
        private MultilineField textField;

        public event Action<string> OnReturn;

        private event Func<string, string> ValidatorFunc;

        private void Awake()
        {
            returnButton.clickCallback += OnReturnClicked;
            restoreButton.clickCallback += OnRestoreClicked;
            textField.valueChangeCallback += OnValueChanged;
            textField.enterKeyCallback += (_) => OnReturnClicked();
        }

        /// <summary>
        /// Always false, and Consume and Fill do nothing, so this panel takes no hotkey input.
        /// </summary>
        bool IToggleConsumer.IsActive {
            get { return false; }
        }

        void IConsumer.Consume(IReusableData inputData) {}
        void IConsumer.Fill(Input2Log log) {}

        public bool IsOpen()
        {
            return container.enabled;
        }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            ValidatorFunc = data.ValidatorFunc;
            OnReturn = data.OnReturn;
            restoreButton.setEnabled(data.allowRestore);
            textField.ValueSilent = ValidateInputText(data.title);
            FocusOnText();
        }

        /// <summary>
        /// Writes the validated text back silently, so the correction does not trigger this handler
        /// again.
        /// </summary>
        private void OnValueChanged(TextControl a)
        {
            a.ValueSilent = ValidateInputText(a.Value);
        }

        /// <summary>
        /// With no validator installed, the text passes through unchanged.
        /// </summary>
        private string ValidateInputText(string text)
        {
            if (ValidatorFunc != null)
                text = ValidatorFunc(text);
            return text;
        }

        /// <summary>
        /// Both callbacks are dropped before the field is emptied, so nothing is reported to the
        /// previous caller.
        /// </summary>
        void IClearable.Clear()
        {
            OnReturn = null;
            ValidatorFunc = null;

            textField.Value = string.Empty;
        }

        private void FocusOnText()
        {
            textField.focus();
        }

        public void ToggleVisible(bool visible)
        {
            container.enabled = visible;
        }

        /// <summary>
        /// Sends null rather than text, so the receiver can tell a restore apart from a typed
        /// title, even an empty one.
        /// </summary>
        private void OnRestoreClicked()
        {
            textField.Value = string.Empty;

            const string titles_are_same = null;
            if (OnReturn != null) OnReturn(titles_are_same);
        }

        private void OnReturnClicked()
        {
            if (OnReturn != null) OnReturn(ValidateInputText(textField.Value));
        }

        public struct RefreshData
        {
            public string title;
            public bool allowRestore;
            public Action<string> OnReturn;
            public Func<string, string> ValidatorFunc;
        }
	}
}
