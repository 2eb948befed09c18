/*
 * Preset editor mode for editing. It puts the view into the editing state and, on a close request,
 * asks whether to save changes to the current preset. Apply commits the editing and Don't apply
 * cancels it; both then hide the window. Cancel does nothing, so the window stays open in this
 * mode. Close removes the close-request subscription.
 */
using System;
using async;
using aux;
using SSet;

namespace PresetEditor
{
    public class EditMode : IMode
    {
        private PresetEditorController.Context context;

        private string CloseOnEditMessage
        {
            get
            {
                // Filled in with the name of the preset currently open in the property preset
                // controller.
                return string.Format(UserText.GetLocalizedString("You have made changes to the property set {0}. Do you want to save changes?"),
                        PropertiesPresetController.Instance.CurrentPreset.Name);
            }
        }

        public EditMode(PresetEditorController.Context context)
        {
            this.context = context;
            context.viewer.SetIsEditingState(true);

            SubscribeToEvents();
        }

        public void Activate()
        {
        }

        public void Close()
        {
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            context.controller.CloseWindowRequested += OnCloseBtnClicked;
        }

        private void UnsubscribeFromEvents()
        {
            context.controller.CloseWindowRequested -= OnCloseBtnClicked;
        }

        private void OnCloseBtnClicked()
        {
            // The window is hidden only after the chosen apply or cancel step has run.
            Action<bool> doTask = (bool value) =>
            {
                if (value)
                {
                    context.controller.ApplyEditing();
                }
                else
                {
                    context.controller.CancelEditing();
                }
                context.SetIsVisible(false);
            };
            ShowMessageBox(doTask);
        }

        private void ShowMessageBox(Action<bool> callback)
        {
            var viewData = new InterruptionViewParams
            {
                iconType = IconTypeEnum.Information,
                DecisionTitle1 = UserText.Apply,
                DecisionReaction1 = () =>
                {
                    callback?.Invoke(true);
                },
                DecisionTitle2 = UserText.DontApply,
                DecisionReaction2 = () =>
                {
                    callback?.Invoke(false);
                },
                DecisionTitle3 = UserText.Cancel,
                DecisionReaction3 = () =>
                {
                },
            };

            // Nothing further happens until the user picks a button; the third choice leaves
            // editing as it was.
            MessageBoxPopup.Instance.ShowMessage(CloseOnEditMessage, viewData);
        }
    }
}
