/*
 * Runs the 360-degree image mode on top of BaseImageViewer. The constructor takes the presenter,
 * mode container and gesture system from InitData and wires toolbar actions to local handlers. It
 * then shows the mode container, subscribes, and pushes the starting gyro state. The presenter's
 * HasContent flag turns the gesture system on and off, and the local gyroState property drives
 * presenter.gyroControl. Close turns all of this off again.
 */
using UnityEngine;
using aux;
using System.Collections.Generic;
using ui;
using iGUI;
using Menu.Scripts.Gyroscope;

namespace embedded_viewer
{
    public class Image360Viewer : BaseImageViewer
    {
        /// <summary>
        /// Serializable pair: Toggle shows or hides the container, and HandleLoadedChanged
        /// registers gestureTarget next to the presenter's own gesture handler.
        /// </summary>
        [System.Serializable]
        public struct ModeData
        {
            [SerializeField] public ui5.ToggleActive5 container;
            [SerializeField] public GestureTargetHandler5 gestureTarget;
        }

        private readonly Image360Presenter presenter;
        private readonly ModeData modeData;
        public event System.Action OnViewAsRegularImage;

        private readonly GestureSystem gestureSystem;
        public Image360Viewer(InitData initData, IImageViewerItem item, bool tryOpenRevisionsPanel = false) : base(item, initData.revisions, tryOpenRevisionsPanel)
        {
            {
                presenter = initData.presenter;
                modeData = initData.modeData;
                this.gestureSystem = initData.gestureSystem;
                // gyroState starts false. gyroSupported is built once from
                // GyroscopeController.IsGyroscopeSupported, and nothing here updates it later.
                gyroState = new EventedProperty<bool>(false);
                var gyroSupported = new EventedProperty<bool>(GyroscopeController.IsGyroscopeSupported);

                var toLastVersion = item.CanSelectLastVersion().CreateNN();
                // A refresh button is wired only when CanSelectLastVersion yields a value.
                // Otherwise no refresh connection is assigned here.
                if (toLastVersion.HasValue)
                {
                    toolbarConnection.refresh = new IconButtonConnection(() => HandleRefresh(toLastVersion.Value));
                }

                toolbarConnection.imageToolbar360Connection = new ImageToolbar360.Connection()
                {
                    zoomIn = new IconButtonConnection(HandleZoomIn),
                    zoomOut = new IconButtonConnection(HandleZoomOut),
                    gyroToggle = new IconToggleButtonConnection(gyroSupported, gyroState, HandleGyroClick),
                    viewAsRegularImage = new IconButtonConnection(ViewAsRegularImage)
                };
            }
            
            Toggle(true);
            Subscribe();

            // Subscribe reacts only to later changes of gyroState, so the starting value of false
            // is pushed to the presenter once here.
            RefreshGyroState(gyroState.Value);
        }

        private void ViewAsRegularImage()
        {
            OnViewAsRegularImage?.Invoke();
        }

        private EventedProperty<bool> gyroState; 
        private void HandleGyroClick()
        {
            gyroState.Value = !gyroState.Value;
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            // The handler is registered through SetHandlerAndRefresh, so gestures are set up for
            // the content that is already there, not only for later loads.
            presenter.HasContent.SetHandlerAndRefresh(HandleLoadedChanged);
            gyroState.OnChanged += RefreshGyroState;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            presenter.HasContent.OnChanged -= HandleLoadedChanged;
            gyroState.OnChanged -= RefreshGyroState;
        }

        void RefreshGyroState(bool value)
        {
            presenter.gyroControl.SetActive(value);
        }

        /// <summary>
        /// The handler list is rebuilt only when content has loaded. On unload the gesture system
        /// is only deactivated, and its handlers are left as they were.
        /// </summary>
        void HandleLoadedChanged(bool loaded)
        {
            if (loaded)
            {
                gestureSystem.Refresh(new List<IGestureHandler>
                {
                    presenter.GetGestureHandler(),
                    modeData.gestureTarget
                });
            }

            gestureSystem.SetActive(loaded, true);
        }

        void Toggle(bool modeActive)
        {
            modeData.container.SetState(modeActive);
        }

        /// <summary>
        /// Zoom requests are ignored while gestures are inactive, for example before content has
        /// loaded or after Close.
        /// </summary>
        void HandleZoomOut()
        {
            if (gestureSystem.IsActive)
                presenter.ZoomOut();
        }

        void HandleZoomIn()
        {
            if (gestureSystem.IsActive)
                presenter.ZoomIn();
        }

        /// <summary>
        /// The operation argument is not used here. The item loads itself into the presenter.
        /// </summary>
        protected override void Load(Operation op)
        {
            item.LoadIn(presenter);
        }

        /// <summary>
        /// Bundles the constructor's dependencies so callers build them in one place.
        /// </summary>
        public struct InitData
        {
            public Image360Presenter presenter;
            public RevisionStory.IRevisionStoryTable revisions;
            public ModeData modeData;
            public GestureSystem gestureSystem;

            public InitData(Image360Presenter presenter, RevisionStory.IRevisionStoryTable revisions, ModeData modeData, GestureSystem gestureSystem)
            {
                this.presenter = presenter;
                this.revisions = revisions;
                this.modeData = modeData;
                this.gestureSystem = gestureSystem;
            }
        }

        /// <summary>
        /// Gestures and the gyro control are switched off directly instead of waiting for
        /// HasContent or gyroState events. gyroState.Value itself keeps its last value.
        /// </summary>
        public override void Close()
        {
            base.Close();
            Toggle(false);
            presenter.AbortLoadingAndClear();

            HandleLoadedChanged(false);
            RefreshGyroState(false);
        }
    }
}
