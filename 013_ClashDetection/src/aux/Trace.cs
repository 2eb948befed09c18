using System;
using async;


namespace aux
{
    /// <summary>
    /// Routes messages to a custom IInterraptionView, to the receiver events or to MessageBoxPopup;
    /// the static methods check them in that order.
    /// </summary>
    public sealed class Trace : IInterraptHandler
    {
        #region Singleton
        /// <summary>
        /// A public parameterless constructor is required by the new() constraint of
        /// LSingleton&lt;Trace&gt;.
        /// </summary>
        public Trace()
        {
        }

        public static Trace Instance
        {
            get
            {
                // Every static method below reads Instance, so the first message creates the
                // singleton.
                return LSingleton<Trace>.Instance;
            }
        }
        #endregion
        #region GlobalHandlers

        public static event Action<string, string, string, Action<bool>> ConfirmationReceiver;

        public static event Action<string, string> InformationReceiver;

        public static event Action<string, string> WarningReceiver;

        public static event Action<string, string> ErrorReceiver;

        public static event Action ClearReceiver;

        public static event Action<UserDecisionEnum> DecisionReceiver;

        #endregion


        private IInterraptionView currentView;

        // Currently this API is predefined for connecting different UI instances to the singleton instance
        //  (DEFAULT DECISION: UNITY_POPUPS) which is designed for using in the Unity overall screen space
        // The specific UI interfaces might be created inside the arbitrary design containers
        // In that case behaviour is following:
        //  1. Set interrapt view for the CURRENT application setting
        //  2. Override current setting with the new IInterraptionView instance
        // IMPORTANT! If necessary, this method has to be called with NULL parameters for clearing the current instance
        public IInterraptionView InterraptionView
        {
            get
            {
                return currentView;
            }
            set
            {
                // Assigning the same view again is ignored and not logged; assigning null sends
                // later messages back to the receiver events or popups.
                if (currentView == value)
                {
                    return;
                }
                IInterraptionView lastView = currentView;

                currentView = value;

                DebugConsole.Log("..... Interaption view was changed {0} => {1}", lastView, currentView);
            }
        }

        #region Handlers

        /// <summary>
        /// Only ClearReceiver is notified; with no subscriber this does nothing.
        /// </summary>
        public static void Clear()
        {
            if (ClearReceiver != null)
            {
                ClearReceiver();
            }
        }

        public static void Error(string message)
        {
            Error(message, UserText.OK);
        }

        public static void Error(string message, string buttonTitle)
        {
            // This statement means that current UI Design is realized inside InterractionViews
            if (Instance.InterraptionView != null)
            {
                Instance.Error(message, buttonTitle, null);

                return;
            }

            // Without a view, ErrorReceiver takes precedence over the popup, which is not given
            // buttonTitle.
            if (ErrorReceiver == null)
            {
                MessageBoxPopup.Instance.ShowError(message);
            }
            else
            {
                ErrorReceiver(message, buttonTitle);
            }
        }

        public static void Warning(string message)
        {
            if (Instance.InterraptionView != null)
            {
                Instance.Information(message, UserText.OK, null);

                return;
            }

            if (WarningReceiver == null)
            {
                MessageBoxPopup.Instance.ShowWarning(message);
            }
            else
            {
                WarningReceiver(message, UserText.OK);
            }
        }

        public static void Information(string message)
        {
            Information(message, UserText.OK);
        }

        public static void Information(string message, string buttonTitle)
        {
            if (Instance.InterraptionView != null)
            {
                Instance.Information(message, buttonTitle, null);

                return;
            }

            // Information falls back to WarningReceiver before the popup, so a warning-only
            // handler still sees information messages.
            if (InformationReceiver != null)
            {
                InformationReceiver(message, buttonTitle);

                return;
            }

            if (WarningReceiver != null)
            {
                WarningReceiver(message, buttonTitle);

                return;
            }

            MessageBoxPopup.Instance.ShowInformation(message);
        }

        public static void Confirmation(string message, string titleContinue, string titleCancel)
        {
            if (Instance.InterraptionView != null)
            {
                // Clicks in the view reach DecisionReceiver as Ok for the first button and No for
                // the second; with no subscriber a click has no effect.
                InterruptionViewParams viewParams = new InterruptionViewParams()
                {
                    iconType = IconTypeEnum.Confirmation,

                    DecisionTitle1 = titleContinue,
                    DecisionReaction1 =
                        delegate
                        {
                            if (DecisionReceiver != null)
                            {
                                DecisionReceiver(UserDecisionEnum.Ok);
                            }
                        },
                        
                    DecisionTitle2 = titleCancel,
                    DecisionReaction2 =
                        delegate
                        {
                            if (DecisionReceiver != null)
                            {
                                DecisionReceiver(UserDecisionEnum.No);
                            }
                        }   
                };

                Instance.Confirmation(message, viewParams);

                return;
            }

            if (ConfirmationReceiver == null)
            {
                MessageBoxPopup.Instance.ShowConfirmation(message);
            }
            else
            {
                // The receiver is given no callback to answer through.
                ConfirmationReceiver(message, titleContinue, titleCancel, null);
            }
        }

        public static void Confirmation(string message, string titleContinue, string titleCancel, Action<bool> handler)
        {
            if (Instance.InterraptionView != null)
            {
                // handler receives true for the first button and false for the second.
                InterruptionViewParams viewParams = new InterruptionViewParams()
                {
                    iconType = IconTypeEnum.Confirmation,

                    DecisionTitle1 = titleContinue,
                    DecisionReaction1 =
                        delegate
                        {
                            handler.Invoke(true);
                        },

                    DecisionTitle2 = titleCancel,
                    DecisionReaction2 =
                        delegate
                        {
                            handler.Invoke(false);
                        }
                };

                Instance.Confirmation(message, viewParams);

                return;
            }

            if (ConfirmationReceiver == null)
            {
                MessageBoxPopup.Instance.ShowConfirmation(message, titleContinue, titleCancel, handler);
            }
            else
            {
                ConfirmationReceiver(message, titleContinue, titleCancel, handler);
            }
        }

        // Used in graphical tests for emulating of user decisions
        public static void EmulateUserAction(UserDecisionEnum decision)
        {
            // If no specified UI handlers then Unity Panels are used
            if (DecisionReceiver == null)
            {
                MessageBoxPopup.Instance.ApplyDecision(decision);
            }
            else
            {
                // Emulated decisions reach the same subscriber that view clicks from the
                // three-argument Confirmation are sent to.
                DecisionReceiver(decision);
            }
        }

        #endregion

        #region IInterraptHandler

        // WARNING!
        //  For all methods the parameter REACTION might be null !!!!

        public void Error(string message, string buttonTitle, Action reaction)
        {
            // The decision is taken on the application level so we propagate the call to the reference or
            // to the Unity UI pop-ups
            if (InterraptionView != null)
            {
                InterraptionView.ShowError(message, buttonTitle, reaction);
            }
            else
            {
                // The popup callback's argument is discarded, and a null reaction is skipped.
                MessageBoxPopup.Instance.ShowError(id => reaction?.Invoke(), message);
            }
        }

        public void Warning(string message, string buttonTitle, Action reaction)
        {
            // The decision is taken on the application level so we propagate the call to the reference or
            // to the Unity UI pop-ups
            if (InterraptionView != null)
            {
                InterraptionView.ShowWarning(message, buttonTitle, reaction);
            }
            else
            {
                MessageBoxPopup.Instance.ShowInformation(id => reaction?.Invoke(), message);
            }
        }

        public void Information(string message, string buttonTitle, Action reaction)
        {
            // The decision is taken on the application level so we propagate the call to the reference or
            // to the Unity UI pop-ups
            if (InterraptionView != null)
            {
                InterraptionView.ShowInformation(message, buttonTitle, reaction);
            }
            else
            {
                MessageBoxPopup.Instance.ShowInformation(id => reaction?.Invoke(), message);
            }
        }

        public void Confirmation(string message, InterruptionViewParams viewParams)
        {
            // Any icon the caller set is overwritten, so this path always shows the confirmation
            // icon.
            viewParams.iconType = IconTypeEnum.Confirmation;

            // The decision is taken on the application level so we propagate the call to the reference or
            // to the Unity UI pop-ups
            if (InterraptionView != null)
            {
                InterraptionView.ShowMessage(message, viewParams);
            }
            else
            {
                MessageBoxPopup.Instance.ShowMessage(message, viewParams);
            }
        }

        /// <summary>
        /// Unlike Confirmation, viewParams is passed on unchanged.
        /// </summary>
        public void Message(string message, InterruptionViewParams viewParams)
        {
            // The decision is taken on the application level so we propagate the call to the reference or
            // to the Unity UI pop-ups
            if (InterraptionView != null)
            {
                InterraptionView.ShowMessage(message, viewParams);
            }
            else
            {
                MessageBoxPopup.Instance.ShowMessage(message, viewParams);
            }
        }

        #endregion
    }
}
