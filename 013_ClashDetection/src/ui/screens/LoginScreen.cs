/*
 * Runs the sign-in screen. It collects a login, a password and a server region, runs the login as
 * a coroutine, and switches to the two-factor, SSO or proxy panel depending on the result or the
 * user's clicks. VisibilityState chooses the active panel; each change refreshes region data and
 * requests a repaint, which Update applies at most once per frame while the screen is not
 * minimized. Errors and confirmations arrive through Trace receivers that are attached in
 * ViewWillAppear and detached in ViewWillDisappear, and they are shown in an error panel whose OK
 * and Cancel buttons feed the stored confirmation action. The two-factor and SSO controllers share
 * one authorized callback, which minimizes the screen once RevisionControl no longer needs
 * authorization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using amazon.lib;
using application.logic;
using @async;
using aux;
using iGUI;
using JetBrains.Annotations;
using sso;
using tfa;
using ui.common;
using ui.text;
using UnityEngine;
using vim;

namespace ui.screens
{
	public sealed class LoginScreen : ui.common.Screen
	{
        public static LoginScreen Instance
        {
            get { return Singleton<LoginScreen>.Instance; }
        }

    #region INTERNAL_VSIBILITY
        /// <summary>
        /// None (-1) means no panel is chosen. While in None the Minimized setter ignores every
        /// change, so a panel state must be set before the screen can be un-minimized.
        /// </summary>
        public enum InternalVisibilityState
        {
            None = -1,
            SignIn,
            TFA,
            Proxy,
            SSO
        }
        InternalVisibilityState _visibilityState = InternalVisibilityState.None;
        public InternalVisibilityState VisibilityState 
        { 
            get
            {
                 return _visibilityState;
            }
            private set
            {
                // Without this equality guard, every repeated assignment would re-run UpdateData,
                // which re-queries regions and re-posts the last request's error.
                if(_visibilityState == value)
                {
                    return;
                }
                _visibilityState = value;

                // A minimized screen skips the refresh; ViewWillAppear calls UpdateData anyway
                // when the screen comes back.
                if (!Minimized)
                {
                    UpdateData();
                }

                FireRepaintRequest();
            }
        }
    #endregion 
        
        public override Boolean Minimized 
        {
            get
            {
                return OriginalState;
            }
            set
            {
                // Show sets VisibilityState first and Minimized second for this reason. After
                // ViewWillDisappear resets the state to None, for example, Minimized = false does
                // nothing until Show supplies a panel.
                if (OriginalState == value || VisibilityState == InternalVisibilityState.None)
                {
                    return;
                }
                OriginalState = value;
            }
        }

        protected override void ViewWillAppear()
        {
            // Warnings go to the same handler as errors, so they appear in the error panel and
            // drop any pending confirmation buttons.
            Trace.ErrorReceiver += ReceiveError;
            Trace.WarningReceiver += ReceiveError;

            Trace.ConfirmationReceiver += ReceiveConfirmation;
            Trace.DecisionReceiver += ReceiveDecision;

            // ViewWillDisappear reverts this state only if it is still MODAL_SCREEN, so a state
            // set by another screen in the meantime is kept.
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MODAL_SCREEN;

            // Stale error text and the previous password are cleared on every appearance.
            ErrorMessage = string.Empty;
            password.Title = string.Empty;
            UpdateData();
        }

        protected override void ViewWillDisappear()
        {
            Trace.ErrorReceiver -= ReceiveError;
            Trace.WarningReceiver -= ReceiveError;

            Trace.ConfirmationReceiver -= ReceiveConfirmation;
            Trace.DecisionReceiver -= ReceiveDecision;

            // onClose fires before the pending login is stopped. One-shot handlers from
            // SubscribeToClose check NeedAuthorization at this moment.
            onClose?.Invoke();
            if (LoginCoroutine != null)
            {
               // Clearing the coroutine through the property also clears
               // IsBackgroundProcessActive, which hides the progress indicator and the screen
               // blocker.
               StopCoroutine(LoginCoroutine);
               LoginCoroutine = null;
            }
            // Dropping both models discards any half-finished two-factor or SSO session, so the
            // next appearance starts fresh.
            tfaController.Model = null;
            ssoController.Model = null;
            VisibilityState = InternalVisibilityState.None;
            if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MODAL_SCREEN)
            {
                Singleton<FeaturesController>.Instance.RevertState();
            }
        }

        protected override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
        }

        protected override void ViewDidAppear() {
            // FocusField sets this field back to null when it finishes, so appearing again during
            // its 0.5 s wait does not start a second focus routine.
            if (focusFieldRoutine == null)
            {
                focusFieldRoutine = FocusField();
                StartCoroutine (focusFieldRoutine);
            }
            regions.Repaint();
            FireRepaintRequest();
        }

        /// <summary>
        /// Reloads the regions dropdown and passes its LastRequestResult to ProcessResult. A
        /// connection or version failure from that request therefore shows up as soon as a panel
        /// opens or the connection returns.
        /// </summary>
        private void UpdateData()
        {
            ErrorMessage = string.Empty;
            regions.UpdateData(null);
            ResultInfo resultInfo = regions.LastRequestResult;
            ProcessResult(resultInfo);

            FireRepaintRequest();
        }

        /// <summary>
        /// Set only through LoginCoroutine. Repaint uses it to show the progress indicator and the
        /// screen blocker.
        /// </summary>
        bool _isBackgroundProcessActive = false;
        bool IsBackgroundProcessActive {
            get
            {
                return _isBackgroundProcessActive;
            }
            set
            {
                if(_isBackgroundProcessActive == value)
                {
                    return;
                }
                _isBackgroundProcessActive = value;
                FireRepaintRequest();
            }
        }

        /// <summary>
        /// SSO and TFA requests are mapped to SignIn by ChangeInternalState. Those panels are
        /// reached only through a login result, the SSO button or the license overload.
        /// </summary>
        public void Show(InternalVisibilityState state)
        {
            VisibilityState = ChangeInternalState(state);
            Minimized = false;
        }

        /// <summary>
        /// Creates the model before switching state, so the SSO controller already has it when
        /// UpdateData and the repaint run.
        /// </summary>
        public void Show(UserInfo.License? license)
        {
            ssoController.Model = new SSOSignInModel(license);
            VisibilityState = InternalVisibilityState.SSO;
            Minimized = false;
        }

        /// <summary>
        /// For example, Show(TFA) lands on SignIn, while Show(None) keeps the current panel and
        /// only un-minimizes.
        /// </summary>
        private InternalVisibilityState ChangeInternalState(InternalVisibilityState state)
        {
            switch (state)
            {
                case InternalVisibilityState.SSO:
                    return InternalVisibilityState.SignIn;
                case InternalVisibilityState.TFA:
                    return InternalVisibilityState.SignIn;
                case InternalVisibilityState.None:
                    return VisibilityState;
                default:
                    return state;
            }
        }

        /// <summary>
        /// Raised from ViewWillDisappear; SubscribeToClose attaches self-removing handlers here.
        /// </summary>
        public event Action onClose;
        [Header("Common")]
		[SerializeField]
		private GUIProxySettings proxyContent;
        [SerializeField]
        private iGUIContainer loginContent;
        [SerializeField]
        private TwoFactorAuthentificationController tfaController;

        [Space]
        [SerializeField]
        private Area tabHotkeyElement;
        [SerializeField]
        private Area screenBlockerElement;

        [Header("Tool bar")]
        [SerializeField]
        private Animatable progressIndicatorElement;
        [SerializeField]
        private Element proxyButton;
        [SerializeField]
        private Element quitButon;

        [Header("Sign in")]
        [SerializeField]
        private Element forgotPassword;
        [SerializeField]
        private Element signUp;

        [Space]
        [SerializeField]
        private TextControl login;
        [SerializeField]
        private TextControl password;
        [SerializeField]
        private RegionsDropdown regions;

        [Space]
        [SerializeField]
        private Element credentialsElement;
        [Header("SSO")]
        [SerializeField]
        private Area signInWithSSOElement;
        [SerializeField]
        private SSOSignInController ssoController;

        [Header("Errors")]
        [SerializeField]
        private Animatable transparencyAnimation;
        [SerializeField]
        private Element errorMessageElement;

		[SerializeField]
		private iGUIElement errorButtons;
		[SerializeField]
		private Element errorOk;
		[SerializeField]
		private Element errorCancel;

        [Header("Contact Us")]
        [SerializeField]
        private Area contactUsGroup;

		IEnumerator focusFieldRoutine;

        bool needToBeRepainted = false;
        /// <summary>
        /// Wires every control callback once, for the lifetime of the component.
        /// </summary>
        protected override void Awake() 
        {
            base.Awake();
            forgotPassword.clickCallback += () => {
                UnityHelpers.OpenURL("https://ws.vendor.example/user/forgot");
            };

            // The signUp element and Enter in the password field both call Login(), which reads
            // the typed values and keeps error messages visible.
            signUp.clickCallback += Login;
            password.enterKeyCallback += (TextControl element) => {
                Login();
            };

            // The SSO panel gets a model built from the raw region list of the dropdown.
            signInWithSSOElement.clickCallback += () =>
            {
                VisibilityState = InternalVisibilityState.SSO;
                ssoController.Model = new SSOSignInModel(regions.RawRegions);
            };

            contactUsGroup.clickCallback += () => 
            {
                UnityHelpers.OpenURL("https://vendor.example/demo-request");
            };
            
            // When the error panel finishes fading out, its buttons are disabled so they cannot
            // take clicks while invisible.
            transparencyAnimation.AnimationFinished += (bool invisible) => {
                if (invisible) 
                { 
                    errorButtons.setEnabled(false);
                }
            };

            // The blocker gets an empty click handler; Repaint enables it only while a login runs.
            screenBlockerElement.clickCallback += () => {};

            // OK and Cancel both go through UserDecisionHandler, which clears the message and
            // passes true or false to the stored confirmation action.
            errorOk.clickCallback += () =>
            {
                UserDecisionHandler(true);
            };

            errorCancel.clickCallback += () =>
            {
                UserDecisionHandler(false);
            };

            proxyButton.clickCallback += () => 
            {
				VisibilityState = InternalVisibilityState.Proxy;
                proxyContent.Show();
            };

            // Closing the proxy panel returns to SignIn and clears any error raised while the
            // proxy panel was open.
            proxyContent.finish += ()=> 
            {
				proxyContent.Hide();
				VisibilityState = InternalVisibilityState.SignIn;
                ErrorMessage = string.Empty;
                FireRepaintRequest();
            };

            login.keyPressedCallback += KeyPressedHandler;
            // Each edit is filtered by ValidatePartialPasswordInput; the stricter
            // ValidateFinalPasswordInput runs when the field loses focus.
            password.valueChangeCallback += (TextControl control) => {
                control.Title = TypeHelper.ValidatePartialPasswordInput(control.Title);
            };
            password.keyPressedCallback += KeyPressedHandler;

            // Tab pressed on the hotkey area uses the same handler, so focus cycling works even
            // when no text field has focus.
            tabHotkeyElement.clickCallbackWithDetails += KeyPressedHandler;

			tfaController.OnBackToSignInPanel += () => 
			{
				VisibilityState = InternalVisibilityState.SignIn;
			};
			// If the model marks SSO as not the primary authentication, the whole screen is
			// minimized; otherwise the screen returns to SignIn. A null model yields null ==
			// false, which is false, so it also goes back to SignIn.
			ssoController.OnBackToPreviouse += () =>
			{
                if(ssoController.Model?.PrimaryAuthentication == false)
                {
				    Minimized = true;
                }
                else
                {
				    VisibilityState = InternalVisibilityState.SignIn;
                }
                FireRepaintRequest();
            };
        }

        protected override void Start()
        {
            base.Start();
            // Shared by the TFA and SSO controllers. If the ticket still leaves NeedAuthorization
            // set, the screen stays on SignIn instead of closing.
            Action<ResultInfo> onAuthorized = (ResultInfo info) => { 
                Singleton<RevisionControl>.Instance.ReadTicket(info);
                if (Singleton<RevisionControl>.Instance.NeedAuthorization)
                {
                    Debug.Log (@"user tried to close login screen but we can't: authentication still needed");
                    VisibilityState = InternalVisibilityState.SignIn;
                    return;
                }
                Minimized = true;
            };
            // Also attached to the quit button below, so quitting and a failed identity check both
            // end the application.
            Action imposterRecognized = () => {
                Application.Quit();
            };

            tfaController.Initialize(onAuthorized, imposterRecognized);
            ssoController.Initialize(onAuthorized);

            // The contact-us link and the quit button are enabled only on the Windows player or
            // editor.
            var isDesktop = Application.platform == RuntimePlatform.WindowsPlayer
                            || Application.platform == RuntimePlatform.WindowsEditor;

            contactUsGroup.enabled = isDesktop;
            quitButon.enabled = isDesktop;

            quitButon.clickCallback += imposterRecognized;

            // On reconnection a visible screen re-runs UpdateData, so the server-down message is
            // refreshed from the new request result.
            Web.OnConnectionEstablished += () =>
            {
                if(Minimized)
                {
                    return;
                }
                UpdateData();
            };

            // The login field mirrors the saved last e-mail. LoginImpl writes that value after
            // normalizing the login, so the field shows the normalized text.
            LastLoginSaver.Instance.LastEmail.OnChanged += (string value) => 
            {
                login.Title = LastLoginSaver.Instance.LastEmail.Value;
            };

            login.Title = LastLoginSaver.Instance.LastEmail.Value;

            regions.OnSelectedItemChanged += FireRepaintRequest;

            login.unFocusCallback += obj =>
            {
                FireRepaintRequest();
            };

            // Final password validation runs when the field loses focus, complementing the
            // per-keystroke partial check.
            password.unFocusCallback += control =>
            {
                password.Title = TypeHelper.ValidateFinalPasswordInput(password.Title);
                FireRepaintRequest();
            };
        }

        /// <summary>
        /// Only fills the two fields and drops their focus; it does not start a login.
        /// </summary>
        public void SetCredentials(string _domain, string _accaunt, string _password)
        {
            login.Title = _accaunt;
            password.Title =  _password;
            login.unFocus();
            password.unFocus();
        }

        /// <summary>
        /// Events already consumed or marked Ignore are skipped. Any other key requests a repaint.
        /// </summary>
        void KeyPressedHandler(EventWrapper wrapper)
        {
            if(wrapper.Type == EventType.Used || wrapper.Type == EventType.Ignore)
            {
                return;
            }

            if(wrapper.KeyCode == KeyCode.Tab)
            {
                ProcessTab();
            }
            FireRepaintRequest();
        }

        /// <summary>
        /// Tab cycles through login, then password, then the expanded regions dropdown, then login
        /// again with the dropdown collapsed.
        /// </summary>
        void ProcessTab()
        {
            if(login.Focused)
            {
                password.focus();
            }
            else if(password.Focused)
            {
                password.unFocus();
                regions.Expanded = true;
            }
            else
            {
                regions.Expanded = false;
                login.focus();
            }
        }

        /// <summary>
        /// Tick runs every frame while the screen is visible. Many FireRepaintRequest calls in one
        /// frame collapse into a single Repaint and RepaintLoginPanel.
        /// </summary>
        private void Update() {
            if(Minimized)
            {
                return;
            }
            Tick();
            if(needToBeRepainted)
            {                
                Repaint();
                RepaintLoginPanel();
				needToBeRepainted = false;

            }
        }
        void FireRepaintRequest()
        {
            needToBeRepainted = true;
        }

        /// <summary>
        /// Shows the sign-in or proxy container according to VisibilityState every frame. The TFA
        /// and SSO controllers decide their own visibility in their Tick.
        /// </summary>
        void Tick()
        {
            loginContent.enabled = VisibilityState == InternalVisibilityState.SignIn;
            proxyContent.enabled = VisibilityState == InternalVisibilityState.Proxy;
            tfaController.Tick();
            ssoController.Tick();
        }

        /// <summary>
        /// The progress indicator's OriginalState is set to the inverse of
        /// IsBackgroundProcessActive, and the blocker is enabled only while that flag is true.
        /// </summary>
        void Repaint()
        {
             progressIndicatorElement.OriginalState = !IsBackgroundProcessActive;
             screenBlockerElement.setEnabled(IsBackgroundProcessActive);
        }
        /// <summary>
        /// The error panel appears whenever ErrorMessage is non-empty, and its buttons appear only
        /// when a confirmation action is pending. The signUp element is hidden while a decision is
        /// pending.
        /// </summary>
        void RepaintLoginPanel()
        {
            var hasError = !string.IsNullOrEmpty(ErrorMessage);
            var hasDecision = hasError && confirmationAction != null;
            transparencyAnimation.OriginalState = !hasError;
            errorButtons.enabled = hasDecision;

            errorMessageElement.Title = ErrorMessage;

            // isLoginReady is true when the password, the login or the region selection is
            // missing, and in that case signUp is blocked.
            var isLoginReady =  string.IsNullOrEmpty(password.Title) 
                                || string.IsNullOrEmpty(login.Title) 
                                || regions.SelectedItem == null;

            signUp.Blocked = isLoginReady;
            signUp.enabled = !hasDecision;

            // The password is wiped whenever another panel is active, so it does not linger behind
            // the TFA, SSO or proxy views.
            if (VisibilityState != InternalVisibilityState.SignIn)
                password.Title = String.Empty;

            // The credentials element appears only on iPhone, and only while the login field has
            // focus.
            var credentialsAvailable = Application.platform == RuntimePlatform.IPhonePlayer;
			credentialsElement.enabled = credentialsAvailable && login.Focused;
        }

        /// <summary>
        /// After a 0.5 s delay, focus goes to login if it is empty and to password otherwise.
        /// </summary>
        IEnumerator FocusField() { 
            yield return new WaitForSeconds (0.5f);
            if (string.IsNullOrEmpty(login.Value))
            {
                login.focus();
            }
            else
            {
                password.focus();
            }
            focusFieldRoutine = null;
        }

        /// <summary>
        /// A zero delay makes ShowRoutine wait for the end of the current frame instead of a number
        /// of seconds.
        /// </summary>
        public void ShowNextFrame(Action authorizedAction) {
            ShowWithDelay (0, authorizedAction);
        }

        public void ShowWithDelay(float delay, Action authorizedAction) {
            var coroutine = ShowRoutine (delay, authorizedAction);
            StartCoroutine (coroutine);
        }

        IEnumerator ShowRoutine(float delay, Action authorizedAction) {
            if (delay > 0)
                yield return new WaitForSeconds (delay);
            else
                yield return new WaitForEndOfFrame();

            SubscribeToClose (authorizedAction);
        }

        /// <summary>
        /// act is captured by its own lambda, so onClose -= act removes exactly this combined
        /// handler the first time the screen closes. onAuthorized runs only if authorization is no
        /// longer required at that moment.
        /// </summary>
        void SubscribeToClose(Action onAuthorized) {
            Action act = () => { };
            act += () => {
                onClose -= act;
                if (!Singleton<RevisionControl>.Instance.NeedAuthorization) {
                    onAuthorized?.Invoke();
                }
            };
            onClose += act;
            Show (InternalVisibilityState.SignIn);
        }

        /// <summary>
        /// Uses showMsg = false. Any error posted during this login reaches ErrorMessage through
        /// ReceiveError, but the cleanup in LoginImpl clears it again.
        /// </summary>
        public void Login(string slogin, string spass)
        {
            Login(slogin, spass, false);
        }

        void Login()
        {
            Login(login.Value,password.Value, true);
        }

        /// <summary>
        /// Setting this property keeps IsBackgroundProcessActive in step: non-null means a login is
        /// running.
        /// </summary>
        Coroutine _loginCoroutine = null;
        Coroutine LoginCoroutine
        {
            get
            {
                return _loginCoroutine;
            }
            set
            {
                if(_loginCoroutine == value)
                {
                    return;
                }
                _loginCoroutine = value;
                IsBackgroundProcessActive = _loginCoroutine != null;
            }
        }
    
        /// <summary>
        /// Only one login runs at a time; calls made while a coroutine is active are dropped.
        /// </summary>
        void Login(string slogin, string spass, bool showMsg = true)
        {
            if (LoginCoroutine != null)
            {
                return;
            }
            LoginCoroutine = StartCoroutine(LoginImpl(slogin, spass, showMsg));
        }
        
        /// <summary>
        /// The ActionDisposer cleanup runs when the using block is left, on either the early exit
        /// or the normal end. It releases LoginCoroutine, clears errors if showMsg is false, and
        /// requests a repaint.
        /// </summary>
        IEnumerator LoginImpl(string slogin, string spass, bool showMsg)
        {
            ErrorMessage = string.Empty;
            using (new ActionDisposer(() =>
            {
                LoginCoroutine = null;
                if(!showMsg)
                {
                    ErrorMessage = string.Empty;
                }
                FireRepaintRequest();
            }))
            {
                // Yields one frame first, so the cleared error and the active background state are
                // painted before the request starts.
                yield return 0f;
                if (string.IsNullOrEmpty(slogin) || string.IsNullOrEmpty(spass))
                {
                    yield break;
                }
                // The login goes through the same final filter as the password before it is stored
                // as the last e-mail.
                slogin = TypeHelper.ValidateFinalPasswordInput(slogin);
                LastLoginSaver.Instance.LastEmail.Value = slogin;

                ServerNode node = regions.SelectedItem;		
                
                // Polls the async login once per frame until it completes.
                var process = Singleton<RevisionControl>.Instance.LoginAsync(slogin, spass, node);
                while (!process.IsCompleted)
                {
                    yield return process.Result;
                }
                // Takes the region RevisionControl ended up using, so a two-factor model targets
                // that region and not just the dropdown selection.
                node = Singleton<RevisionControl>.Instance.Region;

                var result = process.Result.res;
                // A result at or above NO_ERR counts as success, except ERR_WRONG_PARAMS.
                if (result >= Result.NO_ERR && result != Result.ERR_WRONG_PARAMS)
                {
                    Minimized = true;
                    LastLoginSaver.Instance.SaveLastUser(slogin, UserInfo.CurrentUserEMail);
                    Debug.Log("last login saved...");
                }
                else 
                {
                    var info = process.Result;
                    ProcessResult(info); 
                    if (info.res == Result.ERR_REQUIRE_AUTH2)
                    {
                        string error = string.Empty;
                        // For ERR_REQUIRE_AUTH2, ResultObject holds a key/value pair. It is passed
                        // with the login, the password characters and the region to build the
                        // two-factor model.
                        var dict = (KeyValuePair<string, string>)process.ResultObject;

                        var model = TwoFactorAuthentificationModel.Create(dict.Key, dict.Value, slogin, spass.ToCharArray(),node, true);
                        // Create returns null for an unsupported second factor. The localized text
                        // is then posted through Trace.Error and reaches this screen via
                        // ReceiveError.
                        if (model == null)
                        {
                            error = UserText.GetLocalizedString("Your account's second factor of authenticaton is not supported by this Evvirel version. Please update Evvirel or disable two-factor authentication for your account on Evvirel website.");
                        }
                        else
                        {
                            tfaController.Model = model;
                            VisibilityState = InternalVisibilityState.TFA;
                        }

                        if(!string.IsNullOrEmpty(error))
                        {
                            aux.Trace.Error(error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps known failure codes to user messages; success and any code not listed produce no
        /// message. The message goes through Trace.Error, so it is displayed only while
        /// ReceiveError is attached.
        /// </summary>
        void ProcessResult(ResultInfo result)
        {
            var errorMsg = string.Empty;
            if (result.res == Result.ERR_SERVER_UNREACHABLE || result.res == Result.ERR_CONNECTION)
            {
                errorMsg = UserText.EvvirelServerIsDown;
                // With a proxy enabled, a proxy hint is appended to the server-down text after a
                // blank line.
                if (Web.ProxySettings.IsOn)
                {
                    errorMsg += " \n\n" + UserText.proxyError;
                }
            }
            else if (result.res == Result.ERR_USER_NOT_FOUND || result.res == Result.ERR_WRONG_PASSW)
            {
                errorMsg = UserText.InvalidLoginOrPassword;
            }
            else if (result.res == Result.ERR_WRONG_VERSION)
            {
                errorMsg = UserText.wrongVersion;
            }
            else if (result.res == Result.ERR_WRONG_ANSWER)
            {
                errorMsg = UserText.InternalError;
            }
            else if (result.res == Result.ERR_NEED_CONFIRM_REGUSTRATION)
            {
                errorMsg = UserText.confirmRegistration;
            }
            else if(result.res == Result.ERR_LICENSE_EXPIRATION_DATE_WAS_GONE)
            {
                errorMsg = UserText.LicenseExpired;
            }
            
            if(!string.IsNullOrEmpty(errorMsg))
            {
                Trace.Error(errorMsg);
            }
        }

        /// <summary>
        /// Both null and empty mean no error. Every real change requests a repaint, which shows or
        /// hides the error panel.
        /// </summary>
        string _errorMessage = null;
        public string ErrorMessage 
        { 
            get { return _errorMessage; }
            private set
            {
                if(_errorMessage == value)
                {
                    return;
                }
                _errorMessage = value;
				FireRepaintRequest();
            }
        }

        /// <summary>
        /// A plain error clears confirmationAction, so it is shown without OK or Cancel buttons.
        /// </summary>
        void ReceiveError(string message, string title)
        {
            confirmationAction = null;
            ErrorMessage = message;
        }

        private Action<bool> confirmationAction;

        /// <summary>
        /// Storing the action makes RepaintLoginPanel show the buttons with the supplied titles.
        /// </summary>
        void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Action<bool> action)
        {
            ErrorMessage = message;
            errorOk.Title = okTitle;
            errorCancel.Title = cancelTitle;
            confirmationAction = action;
        }

        void ReceiveDecision(UserDecisionEnum decision)
        {
            Debug.LogError("receive decision is not supported");
        }

        /// <summary>
        /// The message is cleared before the action runs, so the action can post a new message
        /// without it being wiped.
        /// </summary>
        void UserDecisionHandler(bool decision)
        {
            ErrorMessage = string.Empty;
            confirmationAction?.Invoke(decision);
        }

        /// <summary>
        /// Listens to feature state changes for the lifetime of the controller. Whenever the state
        /// leaves MODAL_SCREEN, the login screen is minimized.
        /// </summary>
        public sealed class Controller
        {
            [UsedImplicitly]
            public static LoginScreen.Controller Instance
            {
                get
                {
                    return LSingleton<LoginScreen.Controller>.Instance;
                }
            }

            public Controller()
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
                LSingleton<LastLoginSaver>.CreateInstance();
            }
            ~Controller()
            {
                if (Singleton<FeaturesController>.Instance != null)
                {
                    Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
                }
            }
            /// <summary>
            /// Message-box and modal-box transitions are ignored, so a dialog over the login screen
            /// leaves it open.
            /// </summary>
            private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
            {
                if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                {
                    return;
                }
                // Returns early when the singleton does not exist, instead of creating a login
                // screen just to minimize it.
                if (!Singleton<LoginScreen>.IsInstantiated())
                {
                    return;
                }
                if (from == ScreensEnum.MODAL_SCREEN)
                {                   
                    Singleton<LoginScreen>.Instance.Minimized = true;
                }
            }
        }
    }
}
