/*
 * Holds the state and asynchronous requests behind single sign-on: either primary sign-in with a
 * chosen license region, or secondary authentication for a given license. Each observable field is
 * an EventedProperty whose changes are funneled into OnChanged. A request counts as active while
 * CancellationSource is non-null. Each request method sets a new source, records its RequestType,
 * awaits the web call, stores the result or error, and clears the source. In the primary flow, the
 * region lookup comes first; then RequestSignInUrl opens the browser and moves to StatusChecking;
 * then RequestSignInStatus is called, throttled by a countdown that Tick advances.
 */
using amazon.lib;
using aux;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using static aux.UserText;

namespace sso
{
    public sealed class SSOSignInModel : IDisposable
    {
        public readonly EventedProperty<ViewStateEnum> ViewState =
            new EventedProperty<ViewStateEnum>(ViewStateEnum.SignInPreparation);

        public readonly EventedProperty<string> ErrorMessage =
            new EventedProperty<string>(string.Empty);

        /// <summary>
        /// Seconds left before another status check may proceed; Tick counts it down, and it is set
        /// to 5 each time a check starts its call.
        /// </summary>
        public readonly EventedProperty<float> ResendCodeBlockerTimer =
            new EventedProperty<float>(0);

        public readonly EventedProperty<ServerNode> LicenseRegion =
            new EventedProperty<ServerNode>();

        public readonly EventedProperty<Result?> LastRequestResult = new EventedProperty<Result?>(null);

        public readonly EventedProperty<RequestTypeEnum> RequestType = new EventedProperty<RequestTypeEnum>(RequestTypeEnum.None);

        /// <summary>
        /// Decides which endpoints the URL and status requests use: region-based when true,
        /// license-based when false.
        /// </summary>
        public readonly bool PrimaryAuthentication = true;
        public readonly ServerNodes Regions;
        private CancellationTokenSource _cancellationSource;

        private const float RESEND_CODE_BLOCKER_INTERVAL = 5;
        private const string NORTH_AMERICA_REGION_ID = "us-east-1";

        /// <summary>
        /// Only the iPhone player is treated as having a built-in browser, which changes the status
        /// text and turns an in-progress check into the Retry state.
        /// </summary>
        public static bool IsBuiltInBrowser =>
            Application.platform == RuntimePlatform.IPhonePlayer;

        public event Action OnCanceled;

        private void FireOnCanceled()
        {
            OnCanceled?.Invoke();
        }

        public event Action OnChanged;

        private void FireOnChanged()
        {
            OnChanged?.Invoke();
        }

        #region Constructors

        public SSOSignInModel(ServerNodes regions) : this()
        {
            // The primary flow starts in preparation and immediately looks up the nearest license
            // region.
            PrimaryAuthentication = true;
            Regions = regions;
            ViewState.Value = ViewStateEnum.SignInPreparation;
            RequestNearestLicenceRegion();
        }

        readonly Nullable<UserInfo.License> secondaryAuthenticationLisence;

        public SSOSignInModel(Nullable<UserInfo.License> license) : this()
        {
            PrimaryAuthentication = false;
            this.secondaryAuthenticationLisence = license;
            // The secondary flow skips region choice and requests the sign-in URL right away.
            ViewState.Value = ViewStateEnum.StatusChecking;
            RequestSignInUrl();
        }

        private SSOSignInModel()
        {
            // Any view-state change wipes the current error message.
            ViewState.OnChanged += value => ErrorMessage.Value = string.Empty;
            ViewState.OnChanged += value => FireOnChanged();

            ErrorMessage.OnChanged += value => FireOnChanged();
            ResendCodeBlockerTimer.OnChanged += value => FireOnChanged();

            LicenseRegion.OnChanged += value => FireOnChanged();
            LastRequestResult.OnChanged += value => FireOnChanged();
            RequestType.OnChanged += value => FireOnChanged();
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            CancellationSource = null;
        }

        #endregion

        private CancellationTokenSource CancellationSource
        {
            get { return _cancellationSource; }
            set
            {
                // Assigning the same source is ignored, so a source still in use is not disposed.
                if (_cancellationSource == value)
                {
                    return;
                }

                // The previous source is disposed on every change, including when Dispose or the
                // end of a request sets it to null.
                _cancellationSource?.Dispose();
                _cancellationSource = value;

                // Only starting a request clears the error and the last result, so an error set
                // during a request stays visible after the source is cleared.
                if (_cancellationSource != null)
                {
                    ErrorMessage.Value = string.Empty;
                    LastRequestResult.Value = null;
                }
            }
        }

        public bool IsAnyProcessActive => CancellationSource != null;

        private async void RequestNearestLicenceRegion()
        {
            CancellationSource = new CancellationTokenSource();
            RequestType.Value = RequestTypeEnum.NearestLicenseRegion;

            // Debug builds add a one-second delay before the lookup.
            if (Debug.isDebugBuild)
            {
                await Task.Delay(1000);
            }

            var (info, regionId) = await Web.GetNearestRegionIdAsync(CancellationSource.Token);
            Debug.Log(string.Format("Web.GetNearestRegionIdAsync returned: {0}, {1}, regionId: {2}", info.res, info.info, regionId));

            // A user cancel is passed on as OnCanceled, and no result or region is stored.
            if (info.IsUserCancel)
            {
                FireOnCanceled();
                return;
            }

            if (!info.IsOk)
            {
                // On failure the region falls back to us-east-1, and the error is still shown.
                regionId = NORTH_AMERICA_REGION_ID;
                ErrorHandler(info);
            }

            LastRequestResult.Value = info.res;
            // Resolves the region id through the region list; with no list, the region becomes
            // null.
            LicenseRegion.Value = Regions?.GetServerInfoById(regionId);
            CancellationSource = null;
        }

        public async void RequestSignInUrl()
        {
            CancellationSource = new CancellationTokenSource();
            RequestType.Value = RequestTypeEnum.WebUrl;

            if (Debug.isDebugBuild)
            {
                await Task.Delay(2000);
            }

            (ResultInfo info, string weburl) = await RequestSSOUrl(CancellationSource.Token);

            if (info.IsUserCancel)
            {
                FireOnCanceled();
                return;
            }

            Debug.Log(string.Format("RevisionControl.Sso###InitAsync returned: {0}, {1}, web url {2}", info.res, info.info, weburl));
            LastRequestResult.Value = info.res;

            // Success moves to StatusChecking before opening the browser, so the panel switches to
            // the Continue step.
            if (info.IsOk)
            {
                ViewState.Value = ViewStateEnum.StatusChecking;
                aux.UnityHelpers.OpenURL(weburl);
            }
            else
            {
                ErrorHandler(info);
            }

            CancellationSource = null;
        }

        private Task<(ResultInfo info, string weburl)> RequestSSOUrl(CancellationToken cancelationToken)
        {
            if (!PrimaryAuthentication)
            {
                // Secondary authentication uses the stored license; primary authentication uses
                // the currently selected region.
                return amazon.lib.RevisionControl.SsoLicenseInitAsync(secondaryAuthenticationLisence, cancelationToken);
            }
            return amazon.lib.RevisionControl.SsoInitAsync(LicenseRegion.Value, cancelationToken);
        }

        public async void RequestSignInStatus(Action<ResultInfo> successAction)
        {
            CancellationSource = new CancellationTokenSource();
            RequestType.Value = RequestTypeEnum.SignInStatus;

            // Waits out the remaining blocker time, e.g. 3.2 s left gives a 3200 ms delay; a value
            // at or below zero skips the wait.
            var delay = (int)(ResendCodeBlockerTimer.Value * 1000f);

            if (delay > 0)
            {
                await Task.Delay(delay);
            }

            // Restarts the blocker, so a following check waits up to 5 seconds counted from here.
            ResendCodeBlockerTimer.Value = RESEND_CODE_BLOCKER_INTERVAL;

            // The source may have been cleared during the wait, for example by Dispose, so a fresh
            // one is created before the call.
            if (CancellationSource == null)
            {
                CancellationSource = new CancellationTokenSource();
            }

            ResultInfo info = await RequestCheckTask(CancellationSource.Token);

            if (info.IsUserCancel)
            {
                FireOnCanceled();
                return;
            }

            Debug.Log(string.Format("RevisionControl.Sso###CheckAsync returned: {0}, {1}", info.res, info.info));
            LastRequestResult.Value = info.res;

            // On the built-in browser an unfinished check switches to Retry; because this comes
            // before ErrorHandler, the in-progress message set below is not wiped by the
            // view-state change.
            if (IsBuiltInBrowser
                && info.res == Result.InProgress)
            {
                ViewState.Value = ViewStateEnum.Retry;
            }

            if (info.IsOk
                || info.res == Result.MoreData) // User does not have access to licenses but SSO authentication is done.
            {
                successAction?.Invoke(info);
            }
            else
            {
                ErrorHandler(info);
            }

            CancellationSource = null;
        }

        private Task<ResultInfo> RequestCheckTask(CancellationToken cancelationToken)
        {
            if (!PrimaryAuthentication)
            {
                return amazon.lib.RevisionControl.SsoLicenseCheckAsync(cancelationToken);
            }
            return amazon.lib.RevisionControl.SsoCheckAsync(cancelationToken);
        }

        /// <summary>
        /// Primary sign-in returns to region choice; secondary sign-in asks for a new URL at once.
        /// </summary>
        public void RequestRetry()
        {
            if (PrimaryAuthentication)
            {
                ViewState.Value = ViewStateEnum.SignInPreparation;
                return;
            }

            RequestSignInUrl();
        }

        public void Tick()
        {
            // Subtracts the frame time while the value is positive; it can dip below zero for one
            // tick, e.g. 0.01 − 0.016 = −0.006, and is then set to 0 on the next tick.
            ResendCodeBlockerTimer.Value =
                ResendCodeBlockerTimer.Value > 0
                ? (ResendCodeBlockerTimer.Value -= Time.deltaTime)
                : 0;
        }

        private void ErrorHandler(ResultInfo info)
        {
            var error = error2string(info);
            ErrorMessage.Value = error;
        }

        private string error2string(ResultInfo info)
        {
            // AlreadyLoggedIn and NoAccess use the shared reason text, ServerMessage shows the
            // server's own text, InProgress asks the user to finish in the browser, and Wait
            // yields no message; anything else is wrapped as a generic failure with its reason.
            switch (info.res)
            {
                case Result.AlreadyLoggedIn:
                case Result.NoAccess: return SkipContextBase.GetReason(info.res, string.Empty);
                case Result.ServerMessage: return info.info;

                case Result.InProgress:
                    return GetLocalizedString("Please complete all authentication steps in the browser first");
                case Result.Wait: return string.Empty;
            }

            var other = SkipContextBase.GetReason(info, string.Empty);
            return string.Format(aux.UserText.GetLocalizedString("Operation failed: {0}"), other);
        }

        public enum RequestTypeEnum
        {
            /// <summary>
            /// None is -1, so the real request kinds are numbered from 0.
            /// </summary>
            None = -1,
            NearestLicenseRegion,
            WebUrl,
            SignInStatus,
        }

        public enum ViewStateEnum
        {
            SignInPreparation,
            StatusChecking,
            Retry
        }

        public string InformationText
        {
            get
            {
                // The Retry state has no information text.
                switch (ViewState.Value)
                {
                    case ViewStateEnum.SignInPreparation:
                        return UserText.GetLocalizedString("Please select the region of your Evvirel license. It is listed in your license invitation or project invitation email");

                    case ViewStateEnum.StatusChecking:
                        if (SSOSignInModel.IsBuiltInBrowser)
                        {
                            return UserText.GetLocalizedString("Press \"Continue\" to complete additional authentication.");
                        }

                        return UserText.GetLocalizedString("A browser window should have opened right now. Please complete additional authentication in the browser. Once completed, return back to the app and click \"Continue\".");

                    default:
                        return string.Empty;
                }
            }
        }
    }
}
