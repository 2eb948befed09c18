/*
 * Runs the settings screen, a singleton Screen with a close button, an opacity toggle over a
 * background transparency animation, preference panels and a view that confirms graphics-quality
 * changes. The nested Controller shows the window when the settings state is entered and minimizes
 * it on other transitions. It also re-raises the window's events and supplies F5 to F9 hotkeys
 * that set the navigation mode. The opaque or transparent choice is saved to PlayerPrefs and
 * restored in Start, and its change event drives the toggle and the animation.
 */
using application.logic;
using aux;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ui.common;
using settings;

using iGUI;
namespace ui.screens
{
    public sealed class SettingsWindow : common.Screen
    {
        public static SettingsWindow Instance => Singleton<SettingsWindow>.Instance;
        #region Calsses and structures

        /// <summary>
        /// Subscribers can attach to this Controller's events without holding the window; relaying
        /// begins when Singleton&lt;SettingsWindow&gt; reports the window instantiated.
        /// </summary>
        public sealed class Controller : IToggleConsumer
        {
            public static Controller Instance
            {
                get
                {
                    return LSingleton<Controller>.Instance;
                }
            }

            /// <summary>
            /// Fires when value of WindowState property was changed
            /// </summary>
            public event Action<WindowStateEnum> OnWindowStateWasChanged;

            /// <summary>
            /// Fires when the need to disable the camera was changed
            /// </summary>
            public event Action<bool> OnCameraDisablingNeedWasChanged;


            public Controller()
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
                Singleton<SettingsWindow>.OnInstantiated += Subscribe;

                InitHotkeys();
            }

            ~Controller()
            {
                if( Singleton<FeaturesController>.Instance != null )
                {
                    Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
                }

                OnWindowStateWasChanged = null;
                OnCameraDisablingNeedWasChanged = null;
                Singleton<SettingsWindow>.OnInstantiated -= Subscribe;
            }

            private void Subscribe()
            {
                Singleton<SettingsWindow>.Instance.OnWindowStateWasChanged += ( value ) =>
                {
                    OnWindowStateWasChanged?.Invoke( value );
                };

                Singleton<SettingsWindow>.Instance.CameraDisablingNeedWasChanged += ( value ) =>
                {
                    OnCameraDisablingNeedWasChanged?.Invoke( value );
                };
            }

            private void ProcessStateChanging( ScreensEnum from, ScreensEnum to )
            {
                // Transitions into message and modal states leave the window exactly as it is.
                if( to == ScreensEnum.MEASSAGE_BOX
                    || to == ScreensEnum.MODAL_BOX
                    || to == ScreensEnum.MODAL_SCREEN )
                    return;


                // Entering settings shows the window and re-checks whether transparency is
                // available. Any other state minimizes it, and the IsInstantiated check skips this
                // step when no window exists yet.
                if( to == ScreensEnum.SETTINGS_SCREEN )
                {
                    Singleton<SettingsWindow>.Instance.Show();
                    Singleton<SettingsWindow>.Instance.RefreshTransparencyBtn();
                }
                else
                {
                    if( Singleton<SettingsWindow>.IsInstantiated() )
                        Singleton<SettingsWindow>.Instance.Minimized = true;
                }
            }

            bool IToggleConsumer.IsActive
            {
                get
                {
                    // The hotkeys report themselves active only in these six states.
                    var state = Singleton<FeaturesController>.Instance.CurrentState;

                    return state == ScreensEnum.SCENE_SCREEN
                        || state == ScreensEnum.TRACK_RECORDER_SCREEN
                        || state == ScreensEnum.SETTINGS_SCREEN
                        || state == ScreensEnum.SECTION_CUT
                        || state == ScreensEnum.RULER_SCREEN
                        || state == ScreensEnum.STAMPS_3D_SCREEN;
                }
            }

            void IConsumer.Consume( IReusableData inputData )
            {
                Strategy.Consume( inputData, triggers );
            }

            void IConsumer.Fill( Input2Log log )
            {
                log.Add( "Navigations" );
                TriggerData.Fill( log, triggers, true );
            }

            List<TriggerData> triggers;
            private void InitHotkeys()
            {
                // Each function key maps to one mode; F7, for example, becomes a trigger named
                // "Navigation SketchUp" that sets NavigationMode to SketchUp.
                var map = new Dictionary<KeyCode, NavigationModeEnum>
                {
                    { KeyCode.F5, NavigationModeEnum.Game },
                    { KeyCode.F6, NavigationModeEnum.Revit },
                    { KeyCode.F7, NavigationModeEnum.SketchUp },
                    { KeyCode.F8, NavigationModeEnum.Hybrid },
                    { KeyCode.F9, NavigationModeEnum.Naviswork },
                };

                // Captured once: every trigger writes to this object, the settings current when
                // the Controller was built.
                var settings = SettingsService.Instance.CurrentSettings;

                triggers = new List<TriggerData>();
                foreach( var pair in map )
                {
                    // The copy gives each closure its own key and mode pair.
                    var localItem = pair;
                    triggers.Add(
                            new TriggerData( "Navigation " + localItem.Value.ToString(),
                            () => { settings.NavigationMode = localItem.Value; },
                            new HotKeyConfig( localItem.Key, HotkeyOptions.ArrowLikeBlocker )
                        ) );
                }
            }
        }

        /// <summary>
        /// Opaque is 0 and Transparent is 1, matching the toggle's CurrentState and the int saved
        /// to PlayerPrefs; None is -1.
        /// </summary>
        public enum WindowStateEnum
        {
            None = -1,
            Opaque,
            Transparent,
        }

        #endregion

        #region GUI objects
        #region Common
        [Header( "Common" )]
        [SerializeField] private Area close;
        [SerializeField] private Area transparencyGroup;
        [SerializeField] private ToggleButton transparency;
        #endregion

        #region 3d preview
        [Header( "3d preview" )]
        [SerializeField] private TransparencyAnimation backgroundTransparencyAnimation;
        [SerializeField] private SettingsConfirmationGUI confirmationGui;
        #endregion

        #region Preference panels
        [Header( "Preference panels" )]
        [SerializeField] private PreferencePanelController prefrencesController;
        #endregion
        #endregion

        #region Externals
        public event Action<bool> CameraDisablingNeedWasChanged;
        public event Action<WindowStateEnum> OnWindowStateWasChanged;
        #endregion

        #region Internals
        private const string SettingsWindowTransparencyKey = "SettingsWindowTransparencyKey";
        private WindowStateEnum _windowState;
        #endregion

        #region Properties
        public WindowStateEnum WindowState
        {
            get { return _windowState; }
            set
            {
                // A repeated assignment returns early, so neither PlayerPrefs nor listeners see
                // it; a real change is saved before the event is raised.
                if( _windowState == value )
                    return;

                _windowState = value;

                PlayerPrefs.SetInt( SettingsWindowTransparencyKey, (int)_windowState );

                if( OnWindowStateWasChanged != null )
                    OnWindowStateWasChanged.Invoke( _windowState );
            }
        }
        #endregion

        protected override void Awake()
        {
            base.Awake();

            close.clickCallback += Close;
            // Flips the state: 0 becomes 1, and any other value, including None (-1), becomes 0.
            transparency.clickCallback += () => WindowState = (WindowStateEnum)( (int)WindowState == 0 ? 1 : 0 );
            
            confirmationGui.finished += () => {
                toggleViews( false );
            };

            SubscribeForGraphicsConfirmation();
            OnWindowStateWasChanged += OnWindowStateWasChangedHandler;
        }

        private void SubscribeForGraphicsConfirmation()
        {
            // GraphicsSettingController may be created before or after this window, so the
            // subscription is made now if it exists and on its instantiation otherwise.
            Action subscribeForEvent = () => {
                Singleton<GraphicsSettingController>.Instance.OnShowConfirmation += ( settings.QualityLevel q ) => {
                    toggleViews( true );
                    confirmationGui.HandleConfirmQualityChange( q );
                };
            };

            if( Singleton<GraphicsSettingController>.IsInstantiated() )
            {
                subscribeForEvent();
            }
            else
            {
                Singleton<GraphicsSettingController>.OnInstantiated += subscribeForEvent;
            }
        }

        protected override void Start()
        {
            base.Start();

            // A missing key reads as Opaque, and a stored int outside the enum also falls back to
            // Opaque. The handler is then called directly because _windowState starts at 0
            // (Opaque). When Opaque is loaded, the setter returns early and raises no event.
            WindowState = EnumUtil.FromInt(PlayerPrefs.GetInt( SettingsWindowTransparencyKey, (int)WindowStateEnum.Opaque ), WindowStateEnum.Opaque);
            OnWindowStateWasChangedHandler( WindowState );
        }

        private void Close()
        {
            // The window is not hidden here. After RevertState changes the current state,
            // ProcessStateChanging minimizes the window unless the new state is a message, modal
            // or settings state.
            Singleton<FeaturesController>.Instance.RevertState();
        }

        private void toggleViews( bool isConfirmationVisible )
        {
            Singleton<SuperTopToolbar>.Instance.forceHideOnSettingsConfirmation = isConfirmationVisible;
            prefrencesController.IsVisble = !isConfirmationVisible;
            confirmationGui.container.enabled = isConfirmationVisible;

            // True while the preference panels are hidden or the background is transparent. With
            // the confirmation hidden over an opaque background, the value is false.
            bool needRepaintCamera = !prefrencesController.IsVisble || backgroundTransparencyAnimation.Transparent;

            if( CameraDisablingNeedWasChanged != null )
                CameraDisablingNeedWasChanged.Invoke( needRepaintCamera );
        }

        private void OnWindowStateWasChangedHandler( WindowStateEnum state )
        {
            transparency.CurrentState = (int)state;
            backgroundTransparencyAnimation.Transparent = state == WindowStateEnum.Transparent;
        }

        /// <summary>
        /// Refresh state of transparency button depending on SceneBuilder instance
        /// The window is made opaque if SceneBuilder does not exist
        /// </summary>
        public void RefreshTransparencyBtn()
        {
            transparencyGroup.setEnabled( SceneBuilder.Instance != null );

            // The assignment goes through the WindowState setter, so a forced Opaque is also saved
            // to PlayerPrefs and announced if it changed.
            if( SceneBuilder.Instance == null )
                WindowState = WindowStateEnum.Opaque;
        }
    }
}
