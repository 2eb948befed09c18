/*
 * Provides the shared base for project-editing screens: a close button with an Escape hotkey, a
 * project title label, and a busy indicator driven by IsBackgroundTaskInProgress. The nested
 * BaseController listens to FeaturesController state changes and minimizes or restores its View
 * depending on which state is entered or left. When RevisionControl needs authorization, the
 * restore is deferred until the login screen has been handled. The screen subscribes to
 * LoadedProject events in Start and refreshes title and indicator on every project change, and it
 * blocks input while the view animates in or out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using application.logic;
using aux;
using input2;
using ui.screens;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ralveto;

namespace ui5
{
    public abstract class EditProjectScreen : Screen5
    {
        [SerializeField] Button close;

        [SerializeField] Text projectTitleElement;
        [SerializeField] RawImageAnimation indicator;

        #region PUBLIC PROPERTIES

        private bool _isBackgroundTaskInProgress = false;
        /// <summary>
        /// The setter only touches the indicator when the value actually changes, so repeated sets
        /// of the same value are cheap.
        /// </summary>
        public bool IsBackgroundTaskInProgress
        {
            get
            {
                return _isBackgroundTaskInProgress;
            }
            set
            {
                if (_isBackgroundTaskInProgress == value)
                {
                    return;
                }

                _isBackgroundTaskInProgress = value;
                RefreshIndicator();
            }
        }

        #endregion

        #region INTERACTION

        [SerializeField] CanvasGroup screenCanvasGroup;

        /// <summary>
        /// Reads and writes the serialized CanvasGroup directly, so screenCanvasGroup must be
        /// assigned in the inspector before any view transition runs.
        /// </summary>
        public bool IsInteractable
        {
            get
            {
                return screenCanvasGroup.interactable;
            }
            set
            {
                if (IsInteractable == value)
                {
                    return;
                }

                screenCanvasGroup.interactable = value;
            }
        }

        #endregion

        #region CONTROLLER

        protected ScreensEnum ScreenState;

        /// <summary>
        /// Subclasses supply the View and report whether it exists yet; ScreenState identifies
        /// which FeaturesController state this screen represents.
        /// </summary>
        public abstract class BaseController
        {
            private readonly ScreensEnum screenState;

            protected abstract EditProjectScreen View { get; }
            protected abstract bool IsViewInstantiated { get; }

            public ScreensEnum ScreenState { get { return screenState; } }

            /// <summary>
            /// Hooks both FeaturesController events at construction, so the controller reacts to
            /// state changes from the moment it is created, even before its view exists.
            /// </summary>
            protected BaseController(ScreensEnum _screenState)
            {
                screenState = _screenState;

                Singleton<FeaturesController>.Instance.CurrentStateChanged
                    += ProcessStateChanging;
                Singleton<FeaturesController>.Instance.UpdateHistoryValidators
                    += NeedUpdateStateHistory;
            }

            ~BaseController()
            {
                if (Singleton<FeaturesController>.Instance != null)
                {
                    Singleton<FeaturesController>.Instance.CurrentStateChanged
                        -= ProcessStateChanging;
                    Singleton<FeaturesController>.Instance.UpdateHistoryValidators
                        -= NeedUpdateStateHistory;
                }
            }

            /// <summary>
            /// Message and modal boxes are ignored entirely, so the screen stays as it is
            /// underneath them.
            /// </summary>
            protected virtual void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
            {
                if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                {
                    return;
                }

                if (to == ScreenState)
                {
                    // Coming back from a progress, modal or new-project screen restores without
                    // animation, because leaving to those screens only minimizes this view after a
                    // short delay; any other origin uses the view's initial animation.
                    var animationType = Screen5.AnimationEnum.None;

                    switch (from)
                    {
                        case ScreensEnum.PROGRESS_SCREEN:
                        case ScreensEnum.MODAL_SCREEN:
                        case ScreensEnum.NEW_PROJECT_SCREEN:
                            {
                                animationType = Screen5.AnimationEnum.None;
                                break;
                            }
                        default:
                            {
                                animationType = View.InitialAnimationType;
                                break;
                            }
                    }
                    View.AnimationType = animationType;

                    if (Singleton<RevisionControl>.Instance.NeedAuthorization)
                    {
                        // Runs once the login screen has finished. If the state is still this
                        // screen, it restores the view; otherwise it re-requests this state, which
                        // re-enters this handler.
                        Action showView =
                            () =>
                            {
                                if (Singleton<FeaturesController>.Instance.CurrentState == ScreenState)
                                {
                                    View.StopAllCoroutines();
                                    View.IsMinimized = false;
                                }
                                else
                                {
                                    Singleton<FeaturesController>.Instance.CurrentState = ScreenState;
                                }
                            };

                        Singleton<LoginScreen>.Instance.ShowNextFrame(showView);
                    }
                    else
                    {
                        // StopAllCoroutines cancels a pending MinimizeWithDelay started when this
                        // screen was left for an overlay screen, so the view is not minimized
                        // after being restored.
                        View.StopAllCoroutines();
                        View.IsMinimized = false;
                    }
                    return;
                }

                // Only reached when leaving for some other state; a view that was never
                // instantiated has nothing to minimize.
                if (IsViewInstantiated)
                {
                    switch (to)
                    {
                        case ScreensEnum.PROGRESS_SCREEN:
                        case ScreensEnum.MODAL_SCREEN:
                        case ScreensEnum.NEW_PROJECT_SCREEN:
                            {
                                View.StopAllCoroutines();
                                // For overlay-like screens the view is minimized after 0.3 seconds
                                // so it stays visible briefly behind them; for any other screen it
                                // is minimized at once.
                                var showDelay = View.MinimizeWithDelay(0.3f);
                                View.StartCoroutine(showDelay);
                                break;
                            }
                        default:
                            {
                                View.StopAllCoroutines();
                                View.IsMinimized = true;
                                break;
                            }
                    }
                }
            }

            /// <summary>
            /// Relies on the declaration order of ScreensEnum. Leaving this screen for any state
            /// from PROGRESS_SCREEN through SEND_PROJECT_QUESTION_WINDOW returns false, so no
            /// history update is requested for that transition. For example, from == ScreenState
            /// and to == PROGRESS_SCREEN gives false, while any transition starting elsewhere gives
            /// true.
            /// </summary>
            protected virtual bool NeedUpdateStateHistory(ScreensEnum from, ScreensEnum to)
            {
                if (from != ScreenState)
                {
                    return true;
                }

                if (to >= ScreensEnum.PROGRESS_SCREEN
                    && to <= ScreensEnum.SEND_PROJECT_QUESTION_WINDOW)
                {
                    return false;
                }

                return true;
            }
        }

        #endregion

        [SerializeField] RectTransform _modalityPlaceHolder;
        Transform _modalityPanelOriginalParent;
        RectTransform _modalityPanel;

        /// <summary>
        /// Moves a panel under the modality placeholder and remembers where it came from. Assigning
        /// another panel, or null, first puts the previous one back under its original parent. The
        /// early return on an equal value keeps the placeholder from being recorded as the original
        /// parent. SetParent with false keeps the panel's local layout instead of its world
        /// position.
        /// </summary>
        public RectTransform ModalityPanel
        {
            get { return _modalityPanel; }
            set
            {
                if (_modalityPanel == value)
                {
                    return;
                }

                if (_modalityPanel != null)
                {
                    _modalityPanel.SetParent(_modalityPanelOriginalParent, false);
                }

                _modalityPanel = value;
                if (_modalityPanel != null)
                {
                    _modalityPanelOriginalParent = _modalityPanel.parent;
                    _modalityPanel.SetParent(_modalityPlaceHolder, false);
                }
            }
        }

        #region MonoBehaviour Implementation

        protected override void Awake()
        {
            base.Awake();

            close.onClick.AddListener(CloseHandler);
            forceHideOnStart = false;
        }

        protected override void Start()
        {
            base.Start();

            // The handlers are named methods, so they unsubscribe themselves once this screen has
            // been destroyed.
            LoadedProject.OnProjectWasChanged += ProjectWasChangedHandler;

            LoadedProject.OnProjectPropertiesWereChanged += ProjectPropertiesWereChangedHandler;
        }

        private void ProjectWasChangedHandler(Project from, Project to)
        {
            // Uses Unity's overloaded equality, which is true once this component has been
            // destroyed while the static LoadedProject events still hold the handler.
            if (this == null)
            {
                UnsubscribeProjectEvents();
                return;
            }
            UpdateData(to);
        }

        private void ProjectPropertiesWereChangedHandler(Project project)
        {
            if (this == null)
            {
                UnsubscribeProjectEvents();
                return;
            }
            UpdateData(project);
        }

        private void UnsubscribeProjectEvents()
        {
            LoadedProject.OnProjectWasChanged -= ProjectWasChangedHandler;
            LoadedProject.OnProjectPropertiesWereChanged -= ProjectPropertiesWereChangedHandler;
        }

        #endregion

        /// <summary>
        /// The base version ignores the passed project; Refresh reads LoadedProject.Instance
        /// instead.
        /// </summary>
        protected virtual void UpdateData(Project project)
        {
            Refresh();
        }

        protected virtual void Refresh()
        {
            RefreshIndicator();
            RefreshTitle(LoadedProject.Instance);
        }

        #region VIEW

        /// <summary>
        /// Input is blocked from the start of the appear transition until ViewDidAppear enables it,
        /// so clicks cannot land mid-animation.
        /// </summary>
        protected override void ViewWillAppear()
        {
            base.ViewWillAppear();
            IsInteractable = false;
            RefreshIndicator();
        }

        protected override void ViewDidAppear()
        {
            IsInteractable = true;
            Refresh();
        }

        /// <summary>
        /// Input is disabled as the screen begins to leave and is re-enabled only by ViewDidAppear
        /// or ResetView.
        /// </summary>
        protected override void ViewWillDisappear()
        {
            IsInteractable = false;
        }

        protected override void ViewDidDisappear()
        {
            RefreshIndicator();
        }

        protected override void ResetView()
        {
            IsInteractable = true;
        }

        /// <summary>
        /// Play and Stop are chosen purely from the current flag, so calling this repeatedly is
        /// harmless.
        /// </summary>
        protected virtual void RefreshIndicator()
        {
            if (IsBackgroundTaskInProgress)
            {
                indicator.Play();
            }
            else
            {
                indicator.Stop();
            }
        }

        protected virtual void RefreshTitle(Project project)
        {
            // A null project or a null title both give an empty label.
            RefreshTitle(project?.Title ?? string.Empty);
        }

        protected void RefreshTitle(string title)
        {
            projectTitleElement.text = title;
        }

        #endregion

        #region EVENT HANDLERS

        /// <summary>
        /// Bound both to the close button and, through GetTriggers, to the Escape key; it asks
        /// FeaturesController to revert its state.
        /// </summary>
        protected virtual void CloseHandler()
        {
            Singleton<FeaturesController>.Instance.RevertState();
        }

        /// <summary>
        /// An empty override, so Screen5's version is not run; minimizing and restoring is handled
        /// by BaseController instead.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        #endregion

        /// <summary>
        /// Binds Escape to the close button, so the key press goes through the same CloseHandler as
        /// a click. Overrides can call this and add their own triggers to the returned list.
        /// </summary>
        public virtual IEnumerable<TriggerData> GetTriggers()
        {
            var triggers = new List<TriggerData>();

            triggers.Add
            (
                TriggerData.Generate
                (
                    close,
                    new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
                )
            );
            return triggers;
        }
    }
}
