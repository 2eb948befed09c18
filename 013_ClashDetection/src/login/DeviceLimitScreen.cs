/*
 * Shows the user's app devices against the allowed count and lets them remove a device or go on
 * logging in. The screen owns a ScreenModel while it is on view: appearing creates one, which
 * fetches the session list at once and again 60 seconds after each answer while the screen is
 * visible, and disappearing drops and disposes it. Model changes only set a repaint flag, and
 * LateUpdate repaints at most once per frame before ticking the model. Log-in, retry and row
 * delete clicks call into the current model, and with no model they do nothing.
 */
namespace login;

using System.Collections.Generic;
using aux;
using input2;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;

[RequireComponent(typeof(Canvas))]
public sealed partial class DeviceLimitScreen : Screen5, IToggleConsumer, IConsumer
{
    #region Exposed Fields

    [Header("Common")]
    [SerializeField] Text limitDisclaimerElement = null;
    [SerializeField] GameObject warningDisclaimerGroup = null;
    [SerializeField] GameObject loginDisclaimerGroup = null;
    [SerializeField] Area5 logInElement = null;
    [SerializeField] Area5 cancelElement = null;

    [Header("Devices")]
    [SerializeField] DevicesCollectionController devicesController = null;

    [Header("Information")]
    [SerializeField] GameObject progressContainer = null;
    [SerializeField] Text progressMessageElement = null;
    [Space]
    [SerializeField] GameObject errorContainer = null;
    [SerializeField] Text errorMessageElement = null;
    [SerializeField] Area5 retryElement = null;

    #endregion // Exposed Fields


    #region View Boilerplate

    /// <summary>
    /// Set by any model change and cleared after a repaint, so several changes in one frame cost a
    /// single repaint.
    /// </summary>
    bool _doesNeedRepaint = false;

    protected override void ViewDidAppear()
    {
        base.ViewDidAppear();

        // A fresh model for each appearance; the Model setter starts its first device request.
        Model = new ScreenModel();
        FireRepaintRequest();
    }

    protected override void ViewDidDisappear()
    {
        base.ViewDidDisappear();

        // Release sets Model to null, which unsubscribes and disposes the model and empties the
        // device list.
        Release();
    }

    void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
    }

    void Repaint()
    {
        RepaintElements();
        UpdateInteractivity();
    }

    void RepaintElements()
    {
        limitDisclaimerElement.text = aux.UserText.GetLocalizedString("Evvirel allows you to be logged in on a limited number of devices at the same time.");

        ScreenModel model = Model;

        // Compared with true so a missing model or an unknown limit counts as not reached.
        bool isLimitReached = model?.IsLimitReached == true;
        warningDisclaimerGroup.SetActive(isLimitReached);
        loginDisclaimerGroup.SetActive(!isLimitReached);

        // Devices is null before the first answer and when the answer held no sessions, which
        // hides the list.
        bool isDevicesVisible = model?.Devices != null;
        devicesController.gameObject.SetActive(isDevicesVisible);

        // Any result other than false, a null model included, picks the first color; only a known,
        // unreached limit picks the second.
        string colorString = model?.IsLimitReached != false ? "CC2929" : "2CB92C";
        string formatString = aux.UserText.GetLocalizedString("Device count: <b>{0}</b>  |  Allowed: <b>{1}</b>");
        string content = aux.CDStateHelper.FormatByColor(model?.Devices?.Count.ToString(), colorString);
        // Example: with 3 devices and a limit of 3, {0} gets the count 3 after FormatByColor with
        // the first color, and {1} gets 3.
        formatString = string.Format(formatString, content, model?.DeviceLimit);
        devicesController.RepaintSessionText(formatString);

        string progressMessage = model?.ProgressMessage.Value;
        bool isProgressMessageVisible = !string.IsNullOrEmpty(progressMessage);
        progressContainer.gameObject.SetActive(isProgressMessageVisible);
        progressMessageElement.text = progressMessage;

        string errorMessage = model?.ErrorMessage.Value;
        bool isErrorMessageVisible = !string.IsNullOrEmpty(errorMessage);
        errorContainer.SetActive(isErrorMessageVisible);
        errorMessageElement.text = errorMessage;

        // The retry button appears whenever the model holds a retry action, which is only set
        // after a failed request.
        bool isRetryVisible = model?.IsRetryVisible == true;
        retryElement.gameObject.SetActive(isRetryVisible);
    }

    private void UpdateInteractivity()
    {
        // Row deletion is off while a removal is pending, that is while the model's pending list
        // is set.
        bool isAnyRequestSent = Model?.IsInteactable ?? false;
        devicesController.Interactable.Value = isAnyRequestSent;

        // Log in is offered only while authorization is still needed and the limit is known not to
        // be reached; a null model or null limit gives false here.
        bool isLogInInteractable = RevisionControl.Instance.NeedAuthorization && Model?.IsLimitReached == false;
        logInElement.interactable = isLogInInteractable;
    }

    #endregion // View Boilerplate


    #region Flow

    ScreenModel _model;
    ScreenModel Model
    {
        get { return _model; }
        set
        {
            // Assigning the same model does nothing, so SyncData and a new device request are not
            // repeated.
            if (_model == value)
                return;

            if (_model != null)
            {
                _model.OnChanged -= FireRepaintRequest;
                _model.OnSyncData -= SyncData;
                // The old model's events are removed before Dispose, so the property resets inside
                // Dispose cannot reach this screen.
                _model.Dispose();
            }

            _model = value;

            if (_model != null)
            {
                _model.OnChanged += FireRepaintRequest;
                _model.OnSyncData += SyncData;
                // Every new model starts fetching devices right away.
                _model.RequestDevicesAsync();
            }

            // Runs for null too, so the list view is emptied when the model is released.
            SyncData();
        }
    }

    /// <summary>
    /// Holds the device list, limit, progress and error texts and the retry action, and runs the
    /// three requests: fetch sessions, delete one session and finish log in.
    /// </summary>
    private sealed class ScreenModel : System.IDisposable
    {
        #region Proprties

        /// <summary>
        /// Seconds between automatic refreshes of the device list.
        /// </summary>
        private const float requestDevicesInterval = 60.0f;

        public bool IsLimitReached
        {
            get
            {
                int? devicesLimit = DeviceLimit;
                int? devicesCount = OriginalDevices.Value?.Count;
                // Lifted comparison of nullable ints, false when either side is null. Example:
                // limit 3 with 3 devices gives true, limit 3 with 2 gives false, and a null list
                // gives false whatever the limit.
                return devicesLimit <= devicesCount;
            }
        }

        public int? DeviceLimit { get; private set; } = null;

        public IReadOnlyList<DeviceDesctriptor> Devices
        {
            get
            {
                var collection = ModifieredCollection.Value;
                // While a removal is pending the list without that device is shown; otherwise the
                // last fetched list.
                return collection ?? OriginalDevices.Value;
            }
        }

        #endregion // Proprties


        #region Retry

        /// <summary>
        /// Setting retryAction raises no event by itself; RequestFinishLogInAsync raises OnChanged
        /// after assigning it.
        /// </summary>
        public bool IsRetryVisible => retryAction != null;

        private event Action retryAction;

        public void FireRetryAction()
        {
            retryAction?.Invoke();
        }

        #endregion // Retry


        #region Interactivity

        public bool IsAnyRequestSent => ModifieredCollection.Value != null;
        public bool IsInteactable => !IsAnyRequestSent;

        #endregion // Interactivity


        #region Events

        public event System.Action OnChanged;
        public event System.Action OnSyncData;

        readonly IEventedProperty<IReadOnlyList<DeviceDesctriptor>> OriginalDevices =
            new EventedProperty<IReadOnlyList<DeviceDesctriptor>>();

        readonly IEventedProperty<List<DeviceDesctriptor>> ModifieredCollection =
            new EventedProperty<List<DeviceDesctriptor>>();

        public readonly IEventedProperty<string> ProgressMessage = new EventedProperty<string>();

        public readonly IEventedProperty<string> ErrorMessage = new EventedProperty<string>();


        public ScreenModel()
        {
            // List changes go through OnSyncData so the screen pushes the new list to the view
            // before repainting; text changes only need OnChanged and a repaint.
            OriginalDevices.OnChanged += (value) => { OnSyncData?.Invoke(); };
            ModifieredCollection.OnChanged += (value) => { OnSyncData?.Invoke(); };
            ProgressMessage.OnChanged += (value) => { OnChanged?.Invoke(); };
            ErrorMessage.OnChanged += (value) => { OnChanged?.Invoke(); };
        }

        #endregion // Events


        #region Cancellation

        void Reset()
        {
            ResetInformation();

            // Setting these to null disposes the current sources through the property setters.
            CancellationTokenSourceOfGetDevicesRequest = null;
            CancellationTokenSourceOfDeleteDeviceRequest = null;
        }

        void ResetInformation()
        {
            ProgressMessage.Value = string.Empty;
            ErrorMessage.Value = string.Empty;
            retryAction = null;
            // Clearing the pending list makes Devices fall back to the fetched list.
            ModifieredCollection.Value = null;
        }

        public void Dispose()
        {
            // The Model setter calls this when the model is replaced or released.
            Reset();
        }

        #endregion // Cancellation


        #region Tick

        public void Tick()
        {
            // Called from LateUpdate, so only while the screen is visible.
            AutoRequestDevices();
        }

        #endregion // Tick


        #region Auto Requesting

        void AutoRequestDevices()
        {
            // A source that is still set means a fetch is in flight, so the timer does not run and
            // nothing is sent.
            if (CancellationTokenSourceOfGetDevicesRequest != null)
                return;

            requestDevicesTimer -= UnityEngine.Time.deltaTime;
            // Example: the timer is 60 after a fetch; at 60 frames per second it reaches zero
            // after about 3600 ticks and the next fetch is sent.
            if (!(requestDevicesTimer <= 0.0f))
                return;

            RequestDevicesAsync();
        }

        float requestDevicesTimer = 0.0f;

        #endregion // Auto Requesting


        #region Request Devices List

        System.Threading.CancellationTokenSource CancellationTokenSourceOfGetDevicesRequest
        {
            get
            {
                return _cancellationTokenSourceOfGetDevicesRequest;
            }
            set
            {
                if (_cancellationTokenSourceOfGetDevicesRequest == value)
                    return;

                _cancellationTokenSourceOfGetDevicesRequest?.Dispose();
                _cancellationTokenSourceOfGetDevicesRequest = value;
                // Any change of the source, at the start or the end of a fetch, restarts the
                // 60-second wait, so the next automatic fetch comes a full interval after the last
                // answer.
                requestDevicesTimer = requestDevicesInterval;
            }
        }

        System.Threading.CancellationTokenSource _cancellationTokenSourceOfGetDevicesRequest;

        /// <summary>
        /// Nothing awaits this method; a new call replaces the source of an earlier one, and the
        /// setter disposes the old source.
        /// </summary>
        public async void RequestDevicesAsync()
        {
            // Clears the old error, retry action and any pending removal list before a fresh
            // fetch.
            ResetInformation();
            ProgressMessage.Value = aux.UserText.LoadingTheListOfYourDevices;

            CancellationTokenSourceOfGetDevicesRequest = new System.Threading.CancellationTokenSource();
            var (info, result) = await amazon.lib.RevisionControl.RequestSessionsAsync(
                CancellationTokenSourceOfGetDevicesRequest.Token);
            UnityEngine.Debug.Log($"got answer for RequestSessionsAsync: {info.res}, sessions count/limit: {result.Lst?.Count ?? 0} / {result.AppLimit}");

            ProgressMessage.Value = string.Empty;

            // On a user cancel nothing below runs, so the list, limit and source stay as they
            // were, and the still-set source keeps AutoRequestDevices from firing.
            if (!info.IsUserCancel)
            {
                var (errorMessage, retryAction) = FormErrorMessageForGetDevicesRequest(info);
                ErrorMessage.Value = errorMessage;
                this.retryAction = retryAction;
                // The list is set before DeviceLimit, but the repaint it triggers waits for
                // LateUpdate, so it still sees the new limit.
                OriginalDevices.Value = FormDevicesCollection(result.Lst);
                DeviceLimit = result.AppLimit;
                // Clearing the source both marks the fetch as done and restarts the refresh timer.
                CancellationTokenSourceOfGetDevicesRequest = null;
            }
        }

        public static void ShowLoginScreen()
        {
            ui.screens.LoginScreen.Instance.Show(
                ui.screens.LoginScreen.InternalVisibilityState.SignIn);
        }

        (string message, System.Action retryAction) FormErrorMessageForGetDevicesRequest(amazon.lib.ResultInfo info)
        {
            string message = string.Empty;

            if (!info.IsOk)
            {
                string reason = SkipContextBase.GetReason(info.res, string.Empty);
                message = string.Format(aux.UserText.CantLoadTheListOfYourDevices, reason);
            }

            // On success the message is empty and the retry action null, which hides both the
            // error and the retry button.
            var retryAction = DetermineRetryAction(info);
            return (message, retryAction);
        }

        System.Action DetermineRetryAction(amazon.lib.ResultInfo info)
        {
            if (info.IsOk)
                return null;

            // Sign-in failures send the user to the login screen; any other failure retries the
            // same fetch.
            switch (info.res)
            {
                case amazon.lib.Result.NotLoggedIn:
                case amazon.lib.Result.TokenInvalid:
                    return ShowLoginScreen;

                default:
                    return RequestDevicesAsync;
            }
        }

        static IReadOnlyList<DeviceDesctriptor> FormDevicesCollection(IReadOnlyCollection<amazon.lib.RevisionControl.Session> sessions)
        {
            // A null or empty answer gives null rather than an empty list, which hides the device
            // list and keeps IsLimitReached false.
            bool hasSessions = sessions?.Count > 0;
            if (!hasSessions)
                return null;

            List<DeviceDesctriptor> result = new List<DeviceDesctriptor>(sessions.Count);
            foreach (var session in sessions)
            {
                // Only sessions whose Source is exactly "app" are listed; all others are skipped,
                // so the result can still be an empty list.
                bool isDesktopOrWeb = session.Source != "app";
                if (isDesktopOrWeb)
                    continue;

                DeviceDesctriptor desctriptor = new DeviceDesctriptor(session);
                result.Add(desctriptor);
            }

            return SortByLastActivity(result);
        }

        static IReadOnlyList<DeviceDesctriptor> SortByLastActivity(List<DeviceDesctriptor> collection)
        {
            collection.Sort(
                (DeviceDesctriptor a, DeviceDesctriptor b) =>
                {
                    int comparison = System.DateTime.Compare(a.UpdatedAt, b.UpdatedAt);
                    // Example: activity at 10:00, 12:00 and 11:00 sorts to 12:00, 11:00, 10:00;
                    // the list is sorted in place and returned as is.
                    return comparison * (-1); // descending order
                });

            return collection;
        }

        #endregion // Request Devices List


        #region Request Device Removing

        System.Threading.CancellationTokenSource CancellationTokenSourceOfDeleteDeviceRequest
        {
            get
            {
                return _cancellationTokenSourceOfDeleteDeviceRequest;
            }
            set
            {
                if (_cancellationTokenSourceOfDeleteDeviceRequest == value)
                    return;

                _cancellationTokenSourceOfDeleteDeviceRequest?.Dispose();
                _cancellationTokenSourceOfDeleteDeviceRequest = value;
            }
        }

        System.Threading.CancellationTokenSource _cancellationTokenSourceOfDeleteDeviceRequest;

        public async void RequestDeleteDeviceAsync(DeviceDesctriptor device)
        {
            ResetInformation();

            // With no list there is nothing to remove from; the call only clears the messages.
            if (Devices == null)
                return;

            ProgressMessage.Value = string.Format(aux.UserText.Removing, device.DeviceName);

            // The removal is shown before the server answers: a copy without the device becomes
            // the pending list, and Remove matches by reference because DeviceDesctriptor keeps
            // default equality.
            List<DeviceDesctriptor> devices = new List<DeviceDesctriptor>(Devices);
            devices.Remove(device);
            ModifieredCollection.Value = devices;
            // Devices now returns the pending list, so every row left in it is made
            // non-interactive.
            SetInteractableToAll(false);

            if (UnityEngine.Debug.isDebugBuild)
                await System.Threading.Tasks.Task.Delay(5000);

            CancellationTokenSourceOfDeleteDeviceRequest = new System.Threading.CancellationTokenSource();
            var info = await amazon.lib.RevisionControl.RequestSessionDeleteAsync(
                CancellationTokenSourceOfDeleteDeviceRequest.Token, device.DeviceId);
            string requestName = nameof(amazon.lib.RevisionControl.RequestSessionDeleteAsync);
            UnityEngine.Debug.Log($"got answer for {requestName}: {info.res}, device: {device.DeviceName} / {device.DeviceId}");

            ProgressMessage.Value = string.Empty;

            if (!info.IsUserCancel)
            {
                string errorMessage = FormErrorMessageForDeleteDeviceRequest(info);
                ErrorMessage.Value = errorMessage;
                // Only on success does the list without the device become the fetched list; on
                // failure the old list comes back once the pending list is cleared below.
                if (info.IsOk)
                    OriginalDevices.Value = ModifieredCollection.Value;
                CancellationTokenSourceOfDeleteDeviceRequest = null;
            }

            // These steps run on every outcome, user cancel included: the pending list is dropped,
            // Devices falls back to the fetched list, and that list is made interactive again.
            devices.ForEach((m) => { m.Interactable = false; });
            ModifieredCollection.Value = null;
            SetInteractableToAll(true);
        }

        static string FormErrorMessageForDeleteDeviceRequest(amazon.lib.ResultInfo info)
        {
            if (info.IsOk)
                return string.Empty;

            string reason = SkipContextBase.GetReason(info.res, string.Empty);
            return string.Format(aux.UserText.CantRemoveDevice, reason);
        }

        #endregion // Request Device Removing


        #region Request Finish Log In

        public async void RequestFinishLogInAsync()
        {
            ResetInformation();
            ProgressMessage.Value = aux.UserText.Authorization;

            // Sent with no cancellation token, so this request cannot be cancelled from here.
            var info = await amazon.lib.RevisionControl.RequestLoginFinishAsync(
                System.Threading.CancellationToken.None);
            string requestName = nameof(amazon.lib.RevisionControl.RequestLoginFinishAsync);
            UnityEngine.Debug.Log($"got answer for {requestName}: {info.res}");

            ProgressMessage.Value = string.Empty;
            string errorMessage = FormErrorMessageForFinishLogInRequest(info);
            ErrorMessage.Value = errorMessage;

            if (info.IsOk)
            {
                // On success the new ticket is read and saved with the region, then RevertState is
                // called, as the cancel button also does when no authorization is needed.
                RevisionControl.Instance.ReadTicket(info);
                LastLoginSaver.Instance.SaveLastAuthentication(
                    RevisionControl.Instance.Ticket,
                    RevisionControl.Instance.Region);
                application.logic.FeaturesController.Instance.RevertState();
            }
            else
            {
                // On an auth failure the user is sent back to sign-in at once; any other failure
                // offers its retry through the retry button.
                var retryAction = DetermineRetryAction(info);
                // The two delegates compare equal because both name the same static method.
                if (retryAction == (System.Action)ShowLoginScreen)
                {
                    retryAction.Invoke();
                }
                else
                {
                    this.retryAction = retryAction;
                    // Setting the field raises nothing, so OnChanged is raised to repaint and show
                    // the retry button.
                    OnChanged?.Invoke();
                }
            }
        }

        static string FormErrorMessageForFinishLogInRequest(amazon.lib.ResultInfo info)
        {
            if (info.IsOk)
                return string.Empty;

            string reason = SkipContextBase.GetReason(info.res, string.Empty);
            return string.Format(aux.UserText.CantLogIn, reason);
        }

        #endregion // Request Finish Log In


        #region Set Interactable
        private void SetInteractableToAll(bool interactable)
        {
            // Goes over Devices, so it acts on the pending list while a removal is in flight and
            // on the fetched list otherwise.
            foreach (DeviceDesctriptor device in Devices)
            {
                device.Interactable = interactable;
            }
        }
        #endregion // Set Interactable

    }

    protected override void Start()
    {
        forceHideOnStart = false;

        base.Start();

        // Return triggers log in and Escape triggers cancel, as built in GetTriggers.
        InitializeHotkeys();

        logInElement.onPointerClickWasOccurred += (data) =>
        {
            Model?.RequestFinishLogInAsync();
        };

        // Cancel goes back to sign in while authorization is still needed; otherwise the features
        // controller state is reverted.
        cancelElement.onPointerClickWasOccurred += (data) =>
        {
            if (RevisionControl.Instance.NeedAuthorization)
            {
                ScreenModel.ShowLoginScreen();
            }
            else
            {
                application.logic.FeaturesController.Instance.RevertState();
            }
        };

        retryElement.onPointerClickWasOccurred += (data) =>
        {
            Model?.FireRetryAction();
        };

        devicesController.OnDeleteItem += (DeviceDesctriptor device) =>
        {
            Model?.RequestDeleteDeviceAsync(device);
        };
    }

    /// <summary>
    /// Does nothing here; the nested Controller reacts to state changes and shows or minimizes this
    /// screen.
    /// </summary>
    protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
    {
    }

    void SyncData()
    {
        // The view gets the pending list during a removal, otherwise the fetched list, or null
        // with no model.
        devicesController.Models = Model?.Devices;

        FireRepaintRequest();
    }

    private void LateUpdate()
    {
        // A hidden screen neither repaints nor ticks, so automatic refreshes pause until it is
        // visible again.
        if (!IsVisible)
            return;

        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }

        Model?.Tick();
    }

    /// <summary>
    /// If this screen is already the current state only its minimized flag is cleared; otherwise
    /// the state is switched to it, and the Controller calls Show whenever the state changes to
    /// this screen.
    /// </summary>
    public void Show()
    {
        if (application.logic.FeaturesController.Instance.CurrentState ==
            application.logic.ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN)
        {
            IsMinimized = false;
            return;
        }

        application.logic.FeaturesController.Instance.CurrentState =
            application.logic.ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN;
    }

    private void Release()
    {
        Model = null;
    }

    #endregion // Flow


    #region Singleton

    public static DeviceLimitScreen Instance => aux.Singleton<DeviceLimitScreen>.Instance;
    /// <summary>
    /// Lets the Controller check for the view before minimizing it.
    /// </summary>
    public static bool IsViewInstantiated => aux.Singleton<DeviceLimitScreen>.IsInstantiated();

    #endregion // Singleton


    #region Hotkeys

    void InitializeHotkeys()
    {
        hotkeys = GetTriggers();
    }

    private IEnumerable<TriggerData> GetTriggers()
    {
        List<TriggerData> result = new List<TriggerData>();
        result.Add(TriggerData.Generate(logInElement, new HotKeyConfig(KeyCode.Return)));
        result.Add(TriggerData.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape)));
        return result;
    }

    #endregion // Hotkeys


    #region Inputs

    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, this.hotkeys);
        // All input is marked consumed after the hotkeys are matched, whether or not any of them
        // fired.
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add(UnityHelpers.FullName(this));
        TriggerData.Fill(log, hotkeys, true);
    }

    IEnumerable<TriggerData> hotkeys;

    /// <summary>
    /// Input is taken only while the screen is visible.
    /// </summary>
    bool IToggleConsumer.IsActive => IsVisible;

    #endregion // Inputs
}
