/*
 * Runs the observer side of a camera-share session. It shows the master's name and avatar, a
 * timer, a swap-request button and an end-session button, and can open a properties side panel.
 * Visibility follows the feature controller entering or leaving the observer screen. Each
 * visibility change resets the swap state, fetches the scene-screen properties facade again and
 * rebinds its events. Network loss, a lost room or a local state other than WatchAndCreate all
 * lead to EndSession, which acts only while the panel is visible.
 */
namespace collaboration
{
    using amazon.lib;
    using amazon.lib.Notifier;
    using application.logic;
    using aux;
    using iGUI;
    using JetBrains.Annotations;
    using PropsHelper;
    using static PropertiesViewer;
    using services;
    using System;
    using UnityEngine;
    using vim;

    [RequireComponent(typeof(iGUIElement))]
    public class iGUICollaborationUserPanelWindow : ui.screens.PanelChild
    {
        #region Properties Panel
        /// <summary>
        /// Fixed layout for the properties panel opened from here: 400 units wide, with no top or
        /// bottom offsets and with its extra buttons turned off.
        /// </summary>
        public class PropertiesConnection : IConnection
        {
            public int width => 400;
            public int offsetTop => 0;
            public int offsetBot => 0;
            public bool hideLastInteractedButton => true;
            public bool isManagerCustomPropertiesDisabled => true;
            public bool disableFindObjectsButton => true;
        }

        private IConnection propsConnection = new PropertiesConnection();
        #endregion

        /// <summary>
        /// Used as the top offset of the camera area, so the view keeps this bar's 48 units free.
        /// </summary>
        private const int panelHeight = 48;

        /// <summary>
        /// Starts as an empty lambda, so callers can invoke it without a null check.
        /// </summary>
        public Action<bool> onVisibilityChanged = (_ => { });

        public Texture2D defaultAvatarImage;

        public ui.common.TextureAnimation progressAnimation;
        private iGUI.iGUIElement progressAnimationHolder;

        #region UI Elements
        public iGUIImage avatar;
        public ui.text.TextControl firstName;
        public ui.text.TextControl lastName;
        public ui.common.ToggleButton sendRequestToSwapButton;
        public ui.common.Element timerLabel;
        public ui.common.Element endSessionButton;

        /// <summary>
        /// Blocks repeated swap requests until ReturnButtonsToOriginalState or a visibility change
        /// clears it.
        /// </summary>
        private bool haveAlreadySentSwapRequest;
        #endregion

        private PropertiesFacade propsFacade;

        #region Camera
        /// <summary>
        /// Writable backing store for the camera offsets; CameraArea is only given the read-only
        /// view below.
        /// </summary>
        private readonly EventedProperty<RectOffsetStruct> _cameraConnection = new EventedProperty<RectOffsetStruct>();
        private IGetEventedProperty<RectOffsetStruct> cameraConnection => _cameraConnection;
        #endregion

        #region Lifecycle
        /// <summary>
        /// Order matters here: the facade is fetched before the unsubscribe and subscribe calls, so
        /// both act on the current facade. Unsubscribing first means a repeated enable cannot add
        /// the handlers twice.
        /// </summary>
        void OnVisibilityChanged(bool state)
        {
            if (!state)
            {
                // On hide, the swap button is reset and the master is checked again; if the master
                // is gone, RefreshAdminInfo ends the session.
                ReturnButtonsToOriginalState();
                RefreshAdminInfo();
            }
            else
            {
                DeactivateProgressIndicator();
            }

            haveAlreadySentSwapRequest = false;

            propsFacade = PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode);

            UnsubscribeFromEvents();
            if (state)
            {
                SubscribeForEventes();
                RefreshCameraArea();
            }
            else
            {
                // Closing the properties panel on hide also recomputes the camera offsets through
                // SetIsPropertiesVisible.
                SetIsPropertiesVisible(false);
            }

            // Hands the offset property to CameraArea together with the new visibility.
            CameraArea.ToggleHandler(cameraConnection, state);
        }

        protected override void Awake()
        {
            base.Awake();

            Web.OnConnectionChanged += OnWebConnectionChanged;
            amazon.lib.Notifier.NetworkBaseClient.Instance.OnRoomReadyLost += () => OnWebConnectionChanged(false);
            // Enable and disable callbacks of the holder element drive OnVisibilityChanged.
            Holder.enableCallback += (e => OnVisibilityChanged(true));
            Holder.disableCallback += (e => OnVisibilityChanged(false));

            // A cancelled swap answer only resets the button and the progress indicator. A master
            // change reloads the name and avatar.
            Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerSwap_Cancel += (user => ReturnButtonsToOriginalState());
            Singleton<NetworkControl>.Instance.Client.CameraShare_MasterChanged += ((oldMaster, newMaster) => RefreshAdminInfo());
            Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += LocalUserStateChanged;

            if (sendRequestToSwapButton != null)
            {
                sendRequestToSwapButton.clickCallback += SendRequestToSwap;
            }

            if (endSessionButton != null)
            {
                endSessionButton.clickCallback += EndSession;
            }

            // Any state other than OBSERVER_SCREEN hides the panel. Only MEASSAGE_BOX leaves it as
            // it is.
            Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
            {
                if (to == ScreensEnum.MEASSAGE_BOX) return; // a message box keeps the current visibility
                Visible = to == ScreensEnum.OBSERVER_SCREEN;
            };

            if (progressAnimation != null)
            {
                progressAnimationHolder = progressAnimation.GetComponent<iGUIElement>();
            }

            if (progressAnimationHolder)
            {
                // The progress indicator starts hidden and is shown only while a swap request is
                // pending.
                progressAnimationHolder.setEnabled(false);
            }
        }

        /// <summary>
        /// Only opens the properties panel, and only when the last interacted item is selected. A
        /// deselect never closes it here.
        /// </summary>
        private void ChangeSelectionStateHandler(SceneBuilder.ChangedVisualState state)
        {
            if (state.Selection)
            {
                var isSelected = false;
                if (SceneBuilder.Instance.TreeModel.LastInteracted != null)
                {
                    isSelected = SceneBuilder.Instance.TreeModel.GetIsSelected(SceneBuilder.Instance.TreeModel.LastInteracted.Value);
                }

                if (isSelected)
                {
                    SetIsPropertiesVisible(isSelected);
                }
            }
        }

        void GoingToSleepMode(System.Object sender, EventArgs e)
        {
            EndSession();
        }

        /// <summary>
        /// Unity passes false when the application resumes, so the session ends on resume rather
        /// than on pause.
        /// </summary>
        void OnApplicationPause(Boolean state)
        {
            if (!state)
            {
                EndSession();
            }
        }

        void OnWebConnectionChanged(Boolean state)
        {
            if (!state)
            {
                EndSession();
            }
        }
        #endregion
        #region Progress indicator

        private void ActivateProgressIndicator()
        {
            // Without an animation, both the indicator and its holder stay untouched.
            if (!progressAnimation)
            {
                return;
            }

            progressAnimationHolder.enabled = true;

            progressAnimation.Play();
        }

        private void DeactivateProgressIndicator()
        {
            if (!progressAnimation)
            {
                return;
            }

            progressAnimation.Stop();
            progressAnimationHolder.enabled = false;
        }
        #endregion

        #region Handlers
        void LocalUserStateChanged(amazon.lib.Notifier.NetworkUser.CameraShareState state)
        {
            // While visible, any local camera-share state other than WatchAndCreate means this
            // user no longer watches, so the session ends.
            if (Visible && state != amazon.lib.Notifier.NetworkUser.CameraShareState.WatchAndCreate)
            {
                EndSession();
            }
        }

        /// <summary>
        /// Both start at -1, so the first visible Update always writes the label.
        /// </summary>
        private int lastMagor = -1;
        private int lastMinor = -1;
        void Update()
        {
            if (timerLabel == null || !Visible)
            {
                return;
            }

            // Duration makes the span positive whichever side of now the startup time lies. Values
            // show as hours:minutes from one hour up, otherwise as minutes:seconds. For example,
            // 1h05m30s shows "01:05" and 4m07s shows "04:07".
            var timeLeft = (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SessionStartup - DateTime.UtcNow).Duration();
            var magor = timeLeft.Hours > 0 ? timeLeft.Hours : timeLeft.Minutes;
            var minor = timeLeft.Hours > 0 ? timeLeft.Minutes : timeLeft.Seconds;

            // The label text is rebuilt only when a shown field changes, not on every frame.
            if (lastMagor != magor || lastMinor != minor)
            {
                lastMagor = magor;
                lastMinor = minor;

                timerLabel.label.text = string.Format("{0:00}:{1:00}", magor, minor);
            }
        }

        /// <summary>
        /// Does nothing while hidden. It stops the indicator, closes the panel, breaks from the
        /// current master and, if still on the observer screen, returns to the previous feature
        /// state.
        /// </summary>
        private void EndSession()
        {
            if (Visible)
            {
                DeactivateProgressIndicator();
                FireClosed();
                Singleton<NetworkControl>.Instance.Client.OpCameraShare_BreakFromMaster(Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master);
                if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN)
                {
                    Singleton<FeaturesController>.Instance.RevertState();
                }
            }
        }

        /// <summary>
        /// The request goes to the current master. The button is toggled and the progress indicator
        /// runs until a cancel, a visibility change or a session end resets them.
        /// </summary>
        void SendRequestToSwap()
        {
            if (haveAlreadySentSwapRequest)
            {
                return;
            }

            haveAlreadySentSwapRequest = true;
            ActivateProgressIndicator();
            sendRequestToSwapButton.Toggle();
            Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Swap(Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master);
        }

        void ReturnButtonsToOriginalState()
        {
            // With no button assigned, the flag and the indicator are left as they are.
            if (sendRequestToSwapButton == null)
            {
                return;
            }

            sendRequestToSwapButton.CurrentState = 0;
            haveAlreadySentSwapRequest = false;
            DeactivateProgressIndicator();
        }
        #endregion
        #region Interceptor methods
        void RefreshAdminInfo()
        {
            var networkUser = Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master;
            // A missing master means there is no session to show, so the panel ends it.
            if (networkUser == null)
            {
                EndSession();
                return;
            }

            if (firstName != null)
            {
                firstName.Value = networkUser.FirstName;
            }
            if (lastName != null)
            {
                lastName.Value = networkUser.LastName;
            }

            // Only one user-info fetch runs at a time; the callback clears the handle so a later
            // call can start another.
            if (getUserInfoCoroutine != null || avatar == null)
            {
                return;
            }

            var workflow = Singleton<AccountController>.Instance.GetUserInfo(networkUser.UserId, info =>
            {
                RefreshAvatar(info);
                getUserInfoCoroutine = null;
            });
            getUserInfoCoroutine = StartCoroutine(workflow);
        }

        private void RefreshAvatar(UserInfo info)
        {
            // No info, an empty URL or no avatar element keeps the current image.
            if (info == null || string.IsNullOrEmpty(info.AvatarUrl) || avatar == null)
            {
                return;
            }

            ProjectHelper.RequestToDownloadImage(info.AvatarUrl, true, FilterMode.Bilinear, texture =>
            {
                // TextureCache gets the default avatar along with the downloaded texture.
                TextureCache.RefreshGameObjectTexture(avatar, texture, defaultAvatarImage);
            });
        }

        private Coroutine getUserInfoCoroutine = null;
        #endregion
        #region PanelChild

        /// <summary>
        /// The left offset is the properties panel width only while the facade is active. For
        /// example, active gives left 400 and top 48; inactive gives left 0 and top 48.
        /// </summary>
        void RefreshCameraArea()
        {
            var left = propsFacade.IsActive ? propsConnection.width : 0;
            var bot = 0;
            var right = 0;

            var top = 0;
            top += panelHeight;

            var offsetStruct = new RectOffsetStruct(left, right, bot, top);
            _cameraConnection.Value = offsetStruct;
        }
        #endregion
        #region Unity
        void OnDestroy()
        {
            // Releases the avatar texture in TextureCache and drops the selection handler, which
            // may still be subscribed if the panel was never hidden.
            TextureCache.UnuseTexture(avatar);
            SceneBuilder.OnChangedVisualState -= ChangeSelectionStateHandler;
        }
        #endregion
        #region PanelChild

        override public void Minimize()
        {

        }

        override public void Open()
        {

        }
        #endregion

        #region Panel Properties
        /// <summary>
        /// The connection is applied before the facade is shown, so it opens with this panel's
        /// layout. The camera area is recomputed afterwards because its left offset depends on
        /// whether the facade is active.
        /// </summary>
        void SetIsPropertiesVisible(bool value)
        {
            if (value)
            {
                propsFacade.ApplyConnection(propsConnection);
            }

            propsFacade.SetIsVisible(value);

            RefreshCameraArea();
        }

        private void SubscribeForEventes()
        {
            SceneBuilder.OnChangedVisualState += ChangeSelectionStateHandler;
            SubscribeToPropertiesFacadeEvents();
        }

        private void UnsubscribeFromEvents()
        {
            SceneBuilder.OnChangedVisualState -= ChangeSelectionStateHandler;
            UnsubscribeFromPropertiesFacadeEvents();
        }
        #endregion
        #region PropertiesFacadeEvents

        private void SubscribeToPropertiesFacadeEvents()
        {
            propsFacade.OnPropertiesModeChanged += PropertiesModeChangedHandler;
            propsFacade.OnClose += PropertiesFacadeCloseClickeHandler;
        }

        private void UnsubscribeFromPropertiesFacadeEvents()
        {
            propsFacade.OnPropertiesModeChanged -= PropertiesModeChangedHandler;
            propsFacade.OnClose -= PropertiesFacadeCloseClickeHandler;
        }

        private void PropertiesFacadeCloseClickeHandler()
        {
            SetIsPropertiesVisible(false);
        }

        /// <summary>
        /// NothingSelected and None both set the facade's forced nothing-selected state. Every
        /// other mode clears it.
        /// </summary>
        private void PropertiesModeChangedHandler(DrawPropertiesMode mode)
        {
            var isForcedNothingMode = false;
            if (mode == DrawPropertiesMode.NothingSelected || mode == DrawPropertiesMode.None)
            {
                isForcedNothingMode = true;
            }
            propsFacade.SetIsNothingSelectedForcedState(isForcedNothingMode);
        }
        #endregion
    }
}
