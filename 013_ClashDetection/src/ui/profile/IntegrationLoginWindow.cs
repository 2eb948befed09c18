/*
 * Runs one modal login window shared by Procore, Box and Forge. Each LoginTo method stores a
 * one-shot finish callback. If the provider is already logged in and no re-login is forced, it
 * answers true at once; otherwise it shows the window and opens the provider's login URL in a
 * browser. A provider's OnLoggedIn event, the cancel element or Escape then hides the window and
 * fires the callback. While visible, the window shows Trace errors, warnings and information in
 * its message line. Setters only flag a repaint, and Update applies it at most once per frame
 * while visible.
 */
using System;
using amazon.lib;
using aux;
using input2;
using ui.common;
using UnityEngine;

namespace ui.profile
{
    [RequireComponent(typeof(TransparencyAnimation))]
    [RequireComponent(typeof(Area))]
    public sealed class IntegrationLoginWindow : MonoBehaviour, IToggleConsumer
    {
        /// <summary>
        /// None is the hidden state; hiding always resets to it.
        /// </summary>
        enum VisualStateEnum { None = -1, LoggedInProccess = 0, ShowMessage = 1, }

        [Header("Common")]
        [SerializeField]
        Element titleElement;

        [SerializeField]
        Element messageElement;

        [SerializeField]
        Animatable indicator;

        [SerializeField]
        Area cancelElement;

        [Header("Errors")]
        [SerializeField]
        Color errorMessageColor = Color.yellow;

        [SerializeField]
        FontStyle errorMessageFontStyle = FontStyle.Normal;

        [SerializeField]
        Color infoMessageColor = Color.gray;

        [SerializeField]
        FontStyle infoMessageFontStyle = FontStyle.Italic;


        /// <summary>
        /// Every state, title and message change sets this flag, so several changes within one
        /// frame lead to a single Repaint.
        /// </summary>
        bool doesNeedRepaint;
        Color messageColor;
        FontStyle messageFontStyle;
        string titleSilence;
        string messageSilence;
        /// <summary>
        /// Fired at most once: FireResult clears it before invoking it. It also serves as the token
        /// that tells a late Forge URL answer whether its request is still current.
        /// </summary>
        Action<bool> _finishCallback;
        VisualStateEnum _visualState = VisualStateEnum.None;

        public bool IsActive => IsVisible;
        Animatable transparencyAnimation;
        public bool IsVisible
        {
            // Reads false until Awake has fetched the animation component.
            get => transparencyAnimation?.Visible ?? false;
            private set
            {
                // This guard keeps the Trace handlers from being added twice when the window is
                // shown while already visible.
                if (IsVisible == value)
                    return;

                transparencyAnimation.Visible = value;
                if (IsVisible)
                {
                    SubscribeTrace();
                    FireRepaintRequest();
                }
                else
                {
                    VisualState = VisualStateEnum.None;
                    UnSubscribeTrace();
                }
            }
        }

        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;
        }

        void Repaint()
        {
            // The progress indicator runs only while a login is in progress, so an error message
            // (ShowMessage) stops it.
            indicator.Holder.enabled = VisualState == VisualStateEnum.LoggedInProccess;
            messageElement.LabelColor = messageColor;
            messageElement.Style.fontStyle = messageFontStyle;
            messageElement.Title = Message;
            titleElement.Title = Title;
        }

        public static IntegrationLoginWindow Instance => Singleton<IntegrationLoginWindow>.Instance;

        VisualStateEnum VisualState
        {
            get => _visualState;
            set
            {
                if (_visualState == value)
                    return;

                _visualState = value;
                FireRepaintRequest();
            }
        }

        string Title
        {
            get => titleSilence;
            set
            {
                titleSilence = value;
                FireRepaintRequest();
            }
        }

        string Message
        {
            get => messageSilence;
            set
            {
                messageSilence = value;
                FireRepaintRequest();
            }
        }

        /// <summary>
        /// Error text also switches the state to ShowMessage, while InfoMessage leaves the state
        /// unchanged.
        /// </summary>
        string ErrorMessage
        {
            set
            {
                messageColor = errorMessageColor;
                messageFontStyle = errorMessageFontStyle;
                Message = value;
                VisualState = VisualStateEnum.ShowMessage;
            }
        }

        string InfoMessage
        {
            set
            {
                messageColor = infoMessageColor;
                messageFontStyle = infoMessageFontStyle;
                Message = value;
            }
        }

        public void LoginToProcore(Action<bool> finishCallback, bool forceReLogin = false)
        {
            SetCallback(finishCallback);

            // An existing login is answered synchronously, before the window is shown.
            if (!forceReLogin && Procore.IsLoggedIn)
            {
                FireResult(true);
                return;
            }

            LoginToIntegration(ProcoreHelper.GetCde().nn.ProviderReadable(), Procore.LoggedInUrl());
        }

        public void LoginToBox(Action<bool> finishCallback, bool forceReLogin = false)
        {
            SetCallback(finishCallback);

            if (!forceReLogin && amazon.lib.Box.IsLoggedIn)
            {
                FireResult(true);
                return;
            }

            LoginToIntegration(BoxHelper.GetCde().nn.ProviderReadable(), amazon.lib.Box.LoggedInUrl());
        }

        public void LoginToForge(Action<bool> finishCallback, bool forceReLogin = false)
        {
            SetCallback(finishCallback);

            if (!forceReLogin && Forge.IsLoggedIn)
            {
                FireResult(true);
                return;
            }

            string name = ForgeHelper.GetCde().nn.ProviderReadable();
            IsVisible = true;
            VisualState = VisualStateEnum.LoggedInProccess;
            InfoMessage = UserText.Loading;
            Title = string.Format(UserText.LoginToX, name);
            // This is captured so the URL answer can detect that a newer login call replaced the
            // callback, or that cancel or a login already consumed it.
            Action<bool> currentAction = _finishCallback;

            Forge.RequestLoggedInUrl((res, url) => HandleForgeUrlAnswer(name, res, url, currentAction));
        }

        void HandleForgeUrlAnswer(string name, ResultInfo res, string url, Action<bool> lastAction)
        {
            // Stale answers are dropped. For example, after LoginToForge(a) and then
            // LoginToForge(b) before a's URL arrives, a's answer sees a != b and returns; after a
            // cancel, _finishCallback is null.
            if (lastAction != _finishCallback || _finishCallback == null)
                return;

            // A null or empty URL is reported to the caller as a failure; the window is not hidden
            // here.
            if (!string.IsNullOrEmpty(url))
                LoginToIntegration(name, url);
            else
                FireResult(false);
        }

        void SetCallback(Action<bool> finishCallback)
        {
            _finishCallback = finishCallback;
        }

        void LoginToIntegration(string displayName, string url)
        {
            IsVisible = true;
            VisualState = VisualStateEnum.LoggedInProccess;
            InfoMessage = UserText.GetLocalizedString("A browser window must have opened just now. Please follow the instructions there.");
            Title = string.Format(UserText.LoginToX, displayName);
            // A failure to open the URL is only traced, and the window stays in progress until
            // cancel or a login event.
            if (!UnityHelpers.OpenURL(url))
                Trace.Error(string.Format(UserText.GetLocalizedString("Unable to open url:\n{0}"), url));
        }

        void OnLoggedInHandler()
        {
            // Logins that happen while the window is hidden did not come from this window and are
            // not reported.
            if (!IsVisible)
                return;

            // The window is hidden before the callback fires, so a callback that starts another
            // login is not hidden again afterwards.
            IsVisible = false;
            FireResult(true);
        }

        void Awake()
        {
            // Escape acts as a hotkey for the cancel element.
            triggers = new System.Collections.Generic.List<TriggerData>
            {
                TriggerData.Generate(
                    cancelElement,
                    new HotKeyConfig(KeyCode.Escape)
                    )
            };

            transparencyAnimation = GetComponent<Animatable>();
        }

        void Start()
        {
            cancelElement.clickCallback += CancelHandler;
            GetComponent<Area>().clickCallback += () => { };
            Procore.OnLoggedIn += OnLoggedInHandler;
            amazon.lib.Box.OnLoggedIn += OnLoggedInHandler;
            Forge.OnLoggedIn += OnLoggedInHandler;
            // The window registers with Input2 as a blocker, and IsActive reports it active only
            // while visible.
            LSingleton<Input2>.Instance.RegisterBlocker(this);
        }

        void OnDestroy()
        {
            Procore.OnLoggedIn -= OnLoggedInHandler;
            amazon.lib.Box.OnLoggedIn -= OnLoggedInHandler;
            Forge.OnLoggedIn -= OnLoggedInHandler;
        }

        void Update()
        {
            // Repaints flagged while hidden wait, because showing the window requests a fresh one
            // anyway.
            if (!IsVisible)
                return;

            if (doesNeedRepaint)
            {
                Repaint();
                doesNeedRepaint = false;
            }
        }

        void CancelHandler()
        {
            IsVisible = false;
            FireResult(false);
        }

        void FireResult(bool loggedIn)
        {
            // The callback is read and cleared before it is invoked, so a callback that starts a
            // new login keeps the fresh callback it sets instead of losing it.
            if (_finishCallback != null)
            {
                var action = _finishCallback;
                _finishCallback = null;
                action(loggedIn);
            }
        }

        /// <summary>
        /// The title argument is ignored, and warnings use the error style as well.
        /// </summary>
        void ReceiveError(string message, string title) => ErrorMessage = message;

        void ReceiveInformation(string message, string title) => InfoMessage = message;

        void SubscribeTrace()
        {
            Trace.ErrorReceiver += ReceiveError;
            Trace.WarningReceiver += ReceiveError;
            Trace.InformationReceiver += ReceiveInformation;
        }

        void UnSubscribeTrace()
        {
            Trace.ErrorReceiver -= ReceiveError;
            Trace.WarningReceiver -= ReceiveError;
            Trace.InformationReceiver -= ReceiveInformation;
        }

        System.Collections.Generic.List<TriggerData> triggers;
        public void Consume(IReusableData inputData)
        {
            // The window's triggers get the input first; after that all remaining input is
            // consumed.
            Strategy.Consume(inputData, triggers);
            inputData.ConsumeAllData();
        }

        public void Fill(Input2Log log)
        {
            log.Add("ProcoreLoginWindow");
            TriggerData.Fill(log, triggers, true);
        }
    }
}
