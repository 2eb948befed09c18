/*
 * License handling for the signed-in user. UserLicensesModel requests the user's licenses and
 * keeps those that are neither frozen nor at or below COLLABORATOR. It tracks the current license,
 * a pending flag and a message, and raises a change event. LicensesController binds that model to
 * a picker, a progress indicator, a message, a retry button and an auth warning, redrawing at most
 * once per Tick. LicensesHelper is a separate singleton component. It re-requests licenses on
 * ticket changes and reconnection, and turns the answer into a Valid or Invalid state with an
 * IsVerifying bit during requests.
 */
using System;
using System.Collections.Generic;
using @async;
using amazon.lib;
using aux;
using ui.common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using Image = UnityEngine.UI.Image;

namespace licenses {
    public sealed class UserLicensesModel : IDisposable {
        private UserInfo.License _currentLicense;
        private bool _wasRequestSent;

        /// <summary>
        /// An id of -1 means no license is chosen. The constructor and Dispose both reset to it.
        /// </summary>
        public bool IsValid => CurrentLicense.id != -1;

        public UserInfo.License CurrentLicense => _currentLicense;

        public void SetCurrentLicense(UserInfo.License license) {
            _currentLicense = license;
            FireOnModelWasChanges();
        }

        public IList<UserInfo.License> Licenses { get; private set; }

        public event Action OnModelWasChanges;

        private void FireOnModelWasChanges() {
            OnModelWasChanges?.Invoke();
        }

        public string Message { get; private set; }
        public bool DoesNeedShowRetryButton { get; private set; }

        public void ResetMessage() {
            Message = string.Empty;
            DoesNeedShowRetryButton = false;
        }

        public bool WasRequestSent {
            get { return _wasRequestSent; }
            private set {
                // Side effects run only on a real change. They clear the message and retry flag,
                // raise OnRequestWasSend only when the flag turns true, and always notify
                // listeners.
                if (_wasRequestSent == value) {
                    return;
                }
                _wasRequestSent = value;
                Message = string.Empty;
                DoesNeedShowRetryButton = false;
                if (_wasRequestSent) {
                    OnRequestWasSend?.Invoke();
                }
                FireOnModelWasChanges();
            }
        }

        public event Action OnRequestWasSend;

        public UserLicensesModel() {
            _currentLicense.id = -1;
        }

        public void FierRequestToUpdate() {
            // The login check comes first, and there is no retry button for it. A null
            // connectivity state counts as offline, and then retry is offered.
            if (!UserInfo.IsLogin) {
                Message = UserText.GetLocalizedString("Login in Evvirel first");
                DoesNeedShowRetryButton = false;
                Dispose();
                return;
            }

            if ((Web.IsConnected ?? false) == false) {
                Message = UserText.GetLocalizedString("No internet connection");
                DoesNeedShowRetryButton = true;
                Dispose();
                return;
            }

            // The user is captured, so a reply that arrives after a user switch is discarded.
            var user = UserInfo.CurrentUser;

            Action<ResultInfo> onComplete = res => {
                // The flag is cleared before the message is set. The setter wipes Message, so the
                // order keeps the new text.
                WasRequestSent = false;
                if (user != UserInfo.CurrentUser) {
                    return;
                }
                if (res.IsOk) {
                    Licenses = new List<UserInfo.License>(UserInfo.CurrentUser.GetLicenses());
                    
                    var licensesList = Licenses;
                    // The loop walks backward so that RemoveAt does not skip entries. The same
                    // pass re-points the current license at the fresh copy with the same id.
                    for (int i = licensesList.Count - 1; i >= 0; i--) {
                        var item = licensesList[i];
                        if (item.role <= UserInfo.UserRole.COLLABORATOR || item.frozen) {
                            licensesList.RemoveAt(i);
                            continue;
                        }
                        if (_currentLicense.id == item.id) {
                            _currentLicense = item;
                        }
                    }
                    // If the previous choice was filtered out or none existed, the first remaining
                    // license is chosen. If none remain, the id stays -1 and the no-license
                    // message is shown.
                    if (_currentLicense.id == -1 && licensesList.Count > 0) {
                        _currentLicense = licensesList[0];
                    }
                    if (_currentLicense.id == -1) {
                        Message = UserText.YouDdontHaveAValidEvvirelLicense;
                        DoesNeedShowRetryButton = true;
                    }
                    FireOnModelWasChanges();
                    return;
                }
                var messageText = $"{UserText.Error} {res}";
                // Connection failures and ERR_CODE get dedicated texts. Any other result shows the
                // generic error text followed by the result.
                if (res.res == Result.ERR_CONNECT) {
                    messageText = UserText.GetLocalizedString("Failed to receive license list. Check your Internet connection.");
                }
                else if (res.res == Result.ERR_CODE) { 
                    messageText = UserText.YouDdontHaveAValidEvvirelLicense;
                }
                Message = messageText;
                DoesNeedShowRetryButton = true;
                Dispose();
            };

            using (new ActionDisposer(() => WasRequestSent = true)) {
                amazon.lib.RevisionControl.RequestUpdateUserLicenses(onComplete);
            }
        }

        /// <summary>
        /// This writes the pending field directly, bypassing its setter. Message and the retry flag
        /// therefore survive, which the early exits in FierRequestToUpdate rely on.
        /// </summary>
        public void Dispose() {
            _currentLicense.id = -1;
            _wasRequestSent = false;
            this.Licenses = null;
            FireOnModelWasChanges();
        }
    }

    [Serializable]
    public sealed class LicensesController {
        private UserLicensesModel _model;

        public UserLicensesModel Model {
            get => _model;
            // Moving the subscription keeps exactly one model hooked to the repaint request.
            private set {
                if (_model == value) {
                    return;
                }
                if (_model != null) {
                    _model.OnModelWasChanges -= FireRepaintRequest;
                }
                this._model = value;
                if (_model != null) {
                    _model.OnModelWasChanges += FireRepaintRequest;
                }
            }
        }

        [SerializeField]
        RectTransform comboboxHolder;
        [SerializeField]
        FilteredScrollPickLicense licensePicker;
        [SerializeField]
        RectTransform licenseIndicatorGroup;
        [SerializeField]
        ui5.RawImageAnimation licenseIndicator;
        [SerializeField]
        Button retryGetLicensesElement;
        [SerializeField]
        Text messageElement;
        [SerializeField]
        Area5 authWarningElement;

        private bool doesNeedRepaint;

        public void FireRepaintRequest() {
            // Changes only mark the view dirty. Several model events before the next Tick collapse
            // into one Repaint.
            doesNeedRepaint = true;
        }

        public void Tick() {
            if (!doesNeedRepaint) {
                return;
            }
            Repaint();
            doesNeedRepaint = false;
        }

        private void Repaint() {
            // Without a valid model, the picker is emptied and ResetView clears the model's
            // message before the visibility checks below read it.
            if (Model != null && Model.IsValid) {
                licensePicker.Refresh(Model.Licenses);
                licensePicker.Select(Model.CurrentLicense, true);
            } else {
                licensePicker.selected = null;
                licensePicker.Clear();
                ResetView();
            }

            bool doesNeedShowError = Model != null && !string.IsNullOrEmpty(Model.Message);
            var requestSendByModel = Model != null && Model.WasRequestSent;

            // The progress indicator shows only while a request is pending and no message is set.
            // The picker holder shows only when neither is true.
            licenseIndicatorGroup.gameObject.SetActive(requestSendByModel && !doesNeedShowError);
            if (requestSendByModel) {
                licenseIndicator.Play();
            } else {
                licenseIndicator.Stop();
            }

            messageElement.text = Model != null ? Model.Message : string.Empty;
            messageElement.gameObject.SetActive(doesNeedShowError);

            retryGetLicensesElement.gameObject.SetActive(Model != null && Model.DoesNeedShowRetryButton);

            comboboxHolder.gameObject.SetActive(!doesNeedShowError && !requestSendByModel);

            // With a null model, the second test compares null with false and yields false, so the
            // warning stays hidden.
            bool currentLicenseNeedsAuth = Model?.CurrentLicense.id != -1 && Model?.CurrentLicense.isValidAuth == false;
            authWarningElement.gameObject.SetActive(currentLicenseNeedsAuth);
        }

        public void Initialize() {
            // Initialize must run before Tick, ResetView or any retry click, because those use
            // Model without a null check.
            Model = new UserLicensesModel();

            licensePicker.Init();
            // A selection made in the picker becomes the model's current license, which fires a
            // change and queues a repaint.
            licensePicker.OnSelectedChanged += model => {
                Model.SetCurrentLicense(model.license);
            };

            retryGetLicensesElement.onClick.AddListener(Model.FierRequestToUpdate);

            authWarningElement.onPointerClickWasOccurred += (_) => {
                LicensesHelper.ShowAuthWarning(UserText.GetLocalizedString(
                    "Target license requires additional authentication."), Model?.CurrentLicense);
            };
        }

        public void ResetView() {
            licensePicker.IsVisible = false;
            Model.ResetMessage();
        }

        public void ResetModel() {
            if (Model != null) {
                Model.Dispose();
            }
        }
    }

    /// <summary>
    /// Singleton component that tracks whether the signed-in user holds a non-frozen license with a
    /// role of at least COLLABORATOR. Its state is exposed as flags with a change event.
    /// </summary>
    public sealed class LicensesHelper : MonoBehaviour {
        public static LicensesHelper Instance => Singleton<LicensesHelper>.Instance;

        private void Start() {
            // Until the first answer arrives, the last result reads as a connection error.
            LastRequestResult = Result.ERR_CONNECT;
            Singleton<RevisionControl>.Instance.TicketChanged += ticket => {
                RequestLicensesWithDelay(0f);
            };
            Web.OnConnectionEstablished += () => {
                RequestLicensesWithDelay(0.5f);
            };
            // A request is made at startup only for a logged-in user whose state has never been
            // set.
            if (UserInfo.IsLogin && LicenseState == LicenseStateEnum.Uninitialized) {
                RequestLicensesWithDelay(0.5f);
            }
        }
        
        public void Initialize() {
            //DO NOTTING
            //need to call class constructor
        }

        public Result LastRequestResult { get; private set; }
        
        /// <summary>
        /// IsVerifying is a bit added on top of the Valid or Invalid status while a request is in
        /// flight.
        /// </summary>
        [Flags]
        public enum LicenseStateEnum {
            Uninitialized = 0,
            IsVerifying = 1,
            Invalid = 1 << 1,
            Valid = 1 << 2
        }

        private LicenseStateEnum _licenseState = LicenseStateEnum.Uninitialized;

        public LicenseStateEnum LicenseState {
            get => _licenseState;
            set {
                if (_licenseState == value) {
                    return;
                }
                
                // The IsVerifying bit is masked out on both sides, so the event fires only when
                // the status itself changes. Valid to Valid|IsVerifying is stored silently.
                // Valid|IsVerifying to Invalid raises (Valid, Invalid).
                var oldLicenseStatus = _licenseState & ~LicenseStateEnum.IsVerifying;
                _licenseState = value;
                var newLicenseStatus = _licenseState & ~LicenseStateEnum.IsVerifying;
                
                if (oldLicenseStatus == newLicenseStatus) {
                    return;
                }

                var user = UserInfo.IsLogin
                    ? $"{UserInfo.CurrentUser.FullName} (email: {UserInfo.CurrentUser.EMail})"
                    : "null";
                Debug.LogFormat("_______________ license was changed: {0} => {1}\n" +
                                "for user: {2}", oldLicenseStatus, _licenseState, user);
                
                OnLicenseStateWasChanged?.Invoke(oldLicenseStatus, newLicenseStatus);
            }
        }

        public event Action<LicenseStateEnum, LicenseStateEnum> OnLicenseStateWasChanged;
        
        public bool DoesUserHaveAValidLicense => LicenseState.Has(LicenseStateEnum.Valid);

        private void RequestLicenses() {
            if (!UserInfo.IsLogin) {
                LicenseState = LicenseStateEnum.Uninitialized;
                return;
            }
            var requestWasSentForUser = UserInfo.CurrentUser;

            Action<ResultInfo> onRequestFinished = res => {
                // Replies for a user who is no longer current are ignored and leave the state
                // untouched.
                if (requestWasSentForUser != UserInfo.CurrentUser) {
                    return;
                }
                if (res.IsOk) {
                    Debug.Log("RequestLicenses SUCCESSFULLY ended");
                }
                else {
                    Debug.Log("RequestLicenses FAILED, result: " + res.ToString());
                }

                // Even a successful request counts as OK only if some license qualifies under
                // CheckLicensesToCollaborate.
                LastRequestResult = res.IsOk ? CheckLicensesToCollaborate : res.res;

                LicenseState = LastRequestResult == Result.OK
                    ? LicenseStateEnum.Valid
                    : LicenseStateEnum.Invalid;
            };

            Debug.LogFormat("------------------- request licenses ---------------\n" +
                            "for user: {0}, email: {1}", requestWasSentForUser.FullName, requestWasSentForUser.EMail);
            // OR-ing keeps the previous Valid or Invalid bit during the request. The answer then
            // assigns a plain Valid or Invalid, which also drops IsVerifying.
            LicenseState |= LicenseStateEnum.IsVerifying;
            amazon.lib.RevisionControl.RequestUpdateUserLicenses(onRequestFinished);
        }

        private Coroutine requestRoutine;

        public void RequestLicensesWithDelay(float delay) {
            // Only one delayed request waits at a time. Calls made while one is pending are
            // dropped, even if they ask for a shorter delay.
            if (requestRoutine != null) {
                return;
            }
            requestRoutine = StartCoroutine(RequestLicensesWithDelayImpl(delay));
        }

        System.Collections.IEnumerator RequestLicensesWithDelayImpl(float delay) {
            yield return new WaitForSeconds(delay);
            RequestLicenses();
            requestRoutine = null;
        }

        public static Result CheckLicensesToCollaborate {
            get {
                var licenses = UserInfo.CurrentUser?.GetLicenses();
                // A missing user or license list gives ERR_DATA. The first non-frozen license with
                // a role of at least COLLABORATOR gives OK. Otherwise ERR_CODE is returned.
                // COLLABORATOR itself passes here, while the picker model drops it.
                if (licenses == null) {
                    return Result.ERR_DATA;
                }

                foreach (var license in licenses) {
                    if (!license.frozen && license.role >= UserInfo.UserRole.COLLABORATOR) {
                        return Result.OK;
                    }
                }

                return Result.ERR_CODE;
            }
        }

        public static bool DoesAuthenticationNeed {
            get {
                var licenses = UserInfo.CurrentUser?.GetLicenses();
                if (licenses == null) {
                    return false;
                }

                foreach (var license in licenses) {
                    // Frozen licenses are skipped. Any other license lacking valid authentication
                    // makes this true.
                    if (!license.isValidAuth && !license.frozen) {
                        return true;
                    }
                }

                return false;
            }
        }

        public static void ShowAuthWarning(string message, UserInfo.License? license) {
            InterruptionViewParams popupArguments = new() {
                iconType = IconTypeEnum.Warning,
                DecisionTitle1 = UserText.GetLocalizedString("Authenticate"),
                DecisionReaction1 = () => {
                    // The license, which may be null, goes to the login screen so it can
                    // authenticate for that license.
                    Singleton<ui.screens.LoginScreen>.Instance.Show(license);
                },
                DecisionTitle2 = UserText.Cancel,
                DecisionReaction2 = () => {
                    //do nothing
                }
            };

            MessageBoxPopup.Instance.ShowMessage(message, popupArguments);
        }

        public static string LicenseName(int licenseId) {
            var licenses = UserInfo.CurrentUser?.GetLicenses();
            if (licenses == null) {
                return string.Empty;
            }

            // The first license with a matching id wins. No user or no match gives an empty
            // string.
            foreach (var license in licenses) {
                if (license.id == licenseId) {
                    return license.name;
                }
            }

            return string.Empty;
        }
    }
}
