/*
 * Shows one recorded video track full screen and plays it through TrackingPresenter, which it
 * joins as a TrackingViewPlayer. Setting VisualizedModelId switches FeaturesController to the
 * full-view state, and Refresh then loads the track, moves the scene camera to the track's first
 * frame and updates the title, the timers and the previous and next buttons from the shared
 * gallery controller. Playback first loads the track's frames asynchronously with the controls
 * made passive, then raises OnPlay or OnPause. The camera is saved when the screen first refreshes
 * and is restored by Restore before each way out of the screen.
 */
using System;
using LitJson;
using Newtonsoft.Json;
using TypeHelper = aux.TypeHelper;
using UnityEngine;
using vim;
using ralveto;
using ui.common;
using Vector3 = UnityEngine.Vector3;

namespace ui.screens.gallery.mvc
{
    using Marker = vim.Marker;
    public sealed class VideoTrackFullViewScreen : ui.common.Screen, TrackingViewPlayer
    {
        [SerializeField] private iGUI.iGUIElement container;
        [SerializeField] private iGUI.iGUIElement containerToDisableOnPlay;
        [SerializeField] private Area clickArea;
        [SerializeField] private iGUI.iGUILabel playbackTimer;
        [SerializeField] private iGUI.iGUILabel remainTimer;
        [SerializeField] private Element labelTitle;
        [SerializeField] private Element bigPlayButton;
        [SerializeField] private ToggleButton smallPlayPauseButton;
        [SerializeField] private Element doneButton;
        [SerializeField] private Element exportButton;
        [SerializeField] private Element deleteButton;
        [SerializeField] public Element galleryButton;
        [SerializeField] private iGUIElementController sliderStyle;
        [SerializeField] private iGUI.iGUIFloatHorizontalSlider slider;
        [SerializeField] public Element nextButton;
        [SerializeField] public Element previousButton;
        [SerializeField] private Element progress;
        [SerializeField] private Element returnToScene;
        /// <summary>
        /// The events start with empty delegates, so they can be invoked without a null check.
        /// </summary>
        bool isPlaying; public event Action OnClose = delegate { };
        public event Action OnPlay = delegate { };
        public event Action OnStop = delegate { };
        public event Action OnPause = delegate { };
        public event Action<float> OnRewind = delegate { };
        /// <summary>
        /// The gallery controller belongs to the VideoTracksScreen singleton, so positions and
        /// navigation follow that gallery's current filter.
        /// </summary>
        private GalleryScrollView Controller { get { return aux.Singleton<VideoTracksScreen>.Instance.Controller; } }
        public event Action<bool> toggleNextPrevButtonsActive;
        /// <summary>
        /// Guards SaveCamera so the camera is captured only once per viewing session; Restore
        /// clears it again.
        /// </summary>
        private bool haveSavedCameraPos = false;
        private Vector3 cameraPos;
        private Vector3 cameraUp;
        private Vector3 cameraForward;
        private float cameraFOV;
        private Project.Track currentTrack;
        private string _visualizedModelId;
        public string VisualizedModelId
        {
            get { return _visualizedModelId; }
            // A non-empty id enters the full-view state; going from an id to null or empty reverts
            // to the previous state; any change of id resets the play statistic for the new track.
            set
            {
                var valueId = _visualizedModelId;
                _visualizedModelId = value;

                if (!string.IsNullOrEmpty(_visualizedModelId))
                {
                    aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN;
                }
                else if (!string.IsNullOrEmpty(valueId))
                {
                    aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
                }

                if (valueId != _visualizedModelId)
                {
                    IsCurrentTrackConsidered = false;
                }
            }
        }

        /// <summary>
        /// Ensures the start-of-play statistic is recorded at most once per track until
        /// VisualizedModelId changes.
        /// </summary>
        private bool IsCurrentTrackConsidered { get; set; }

        /// <summary>
        /// Refreshes when the finished animation reports false and releases playback when it
        /// reports true.
        /// </summary>
        private void OnAnimationFinished(bool minimized)
        {
            if (!minimized)
            {
                Refresh();
            }
            else
            {
                ReleaseContent();
            }
        }

        public void Refresh()
        {
            if (!Visible)
            {
                return;
            }

            // The camera is saved before InitMovie moves it, so Restore can return to the view the
            // user had before opening the track.
            if (!haveSavedCameraPos)
            {
                SaveCamera();
            }

            ReleaseContent();

            InitMovie(VisualizedModelId);

            // PlaybackTime is reset before RemainTime is set because the RemainTime setter uses
            // the current playback time to size the slider.
            PlaybackTime = 0;

            if (currentTrack != null)
            {
                // DurationMS is converted to whole seconds, for example 12500 ms becomes 12.
                RemainTime = (int)(0.001 * currentTrack.body.DurationMS);
            }

            bigPlayButton.setEnabled(true);

            var index = Controller.Index(VisualizedModelId);

            // Index is -1 when the id is not among the filtered elements, which makes Previous
            // passive; with 5 elements and index 4, Next is passive.
            previousButton.Passive = index <= 0;
            nextButton.Passive = index >= Controller.NumberOfFilterPassedElements - 1;

            // The position is shown 1-based, so index 0 of 5 is shown as 1 of 5.
            var orderOfitems = String.Format(Controller.WasFilterApplied ? aux.UserText.NumberOfFilteredItems : aux.UserText.NumberOf, index + 1, Controller.NumberOfFilterPassedElements);
            // The track name is the last entry of its path; the id is shown when no track was
            // found.
            var nameOfTrack = currentTrack != null ? currentTrack.path[currentTrack.path.Count - 1] : VisualizedModelId;
            labelTitle.Title = nameOfTrack + " - " + orderOfitems;

            RefreshDeleteAccess();

            container.refreshRect();

            // An id that the gallery cannot place makes the controller rebuild its elements.
            if (!string.IsNullOrEmpty(VisualizedModelId) && index < 0)
            {
                Controller.Rebuild();
            }
        }

        private void RefreshDeleteAccess()
        {
            deleteButton.Blocked = !LoadedProject.IsProjectOperationEnabled(Marker.OP.delete_video_track);
        }

        /// <summary>
        /// Returns whether the project has a track with this id; a first frame that cannot be
        /// parsed is logged and leaves the camera where it was.
        /// </summary>
        private bool InitMovie(string id)
        {
            Project project = LoadedProject.Instance;
            if (project == null)
            {
                return false;
            }

            aux.Singleton<TrackingPresenter>.Instance.ConnectPlayer(this);

            currentTrack = project.Prj4_GetTrack(id);

            try
            {
                if (currentTrack != null && currentTrack.body.FirstFrame != null)
                {
                    // FirstFrame holds JSON that LitJson maps onto FrameJson, whose fields give
                    // the camera position, up vector, forward vector and field of view.
                    var frameJson = JsonMapper.ToObject<FrameJson>(currentTrack.body.FirstFrame);
                    var frame = new Frame(frameJson.timer, new Vector3((float)frameJson.camX, (float)frameJson.camY, (float)frameJson.camZ), new Vector3((float)frameJson.upX, (float)frameJson.upY, (float)frameJson.upZ), new Vector3((float)frameJson.forwardX, (float)frameJson.forwardY, (float)frameJson.forwardZ), (float)frameJson.fov);
                    aux.Singleton<FeaturesHlp>.Instance.FlyMode = true;
                    // The field of view is applied only when it is positive and a controlled
                    // camera exists.
                    if (frame.FOV > 0 && aux.Singleton<AdvancedCamera>.Instance.controlledCamera != null)
                    {
                        aux.Singleton<AdvancedCamera>.Instance.controlledCamera.fieldOfView = frame.FOV;
                    }

                    aux.UnityHelpers.SetCameraTransformation(frame.CamPos, frame.Forward, frame.Up, false);
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            return currentTrack != null;
        }

        protected override void Start()
        {
            base.Start();

            AnimationFinished += OnAnimationFinished;

            smallPlayPauseButton.clickCallback += ChangePlayPause;

            bigPlayButton.clickCallback += ChangePlayPause;

            doneButton.clickCallback += OnDoneClick;

            galleryButton.clickCallback += OnGalleryClick;

            deleteButton.clickCallback += OnDeleteClick;

            exportButton.clickCallback += OnExportClick;
            // The export button starts disabled and is not enabled anywhere else in this class.
            exportButton.setEnabled(false);

            aux.Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshDeleteAccess;

            // Hiding the holder disconnects this player from the presenter; InitMovie connects it
            // again on the next refresh.
            Holder.disableCallback += (iGUI.iGUIElement e) =>
            {
                aux.Singleton<TrackingPresenter>.Instance.DisconnectPlayer();
            };

            slider.dragEndCallback += OnDragEnd;

            clickArea.clickCallback += HandleAreaClickCallback;

            returnToScene.clickCallback += ReturnToScene;

            previousButton.clickCallback += () =>
            {
                VisualizedModelId = Controller.PreviuosId(VisualizedModelId);
                Refresh();
            };

            nextButton.clickCallback += () =>
            {
                VisualizedModelId = Controller.NextId(VisualizedModelId);
                Refresh();
            };

            // Recomputes navigation and the title when the gallery gains an element while this
            // screen is visible; here an unknown id (index -1) makes both buttons passive.
            Controller.OnElementWasAdded += model =>
            {
                if (!Visible)
                {
                    return;
                }

                var index = Controller.Index(VisualizedModelId);

                previousButton.Passive = index <= 0;
                nextButton.Passive = index < 0 || index >= Controller.NumberOfFilterPassedElements - 1;

                var orderOfitems = String.Format(Controller.WasFilterApplied ? aux.UserText.NumberOfFilteredItems : aux.UserText.NumberOf, index + 1, Controller.NumberOfFilterPassedElements);
                labelTitle.Title = VisualizedModelId + "   " + orderOfitems;
            };

            // When the shown track is about to be removed, focus moves to the next track, or to
            // the previous one if there is no next; if neither exists the id becomes empty, which
            // reverts the state.
            Controller.OnElementWillRemoved += model =>
            {
                if (!Visible || model == null || model.Id != VisualizedModelId)
                {
                    return;
                }

                var newFocusedItemId = Controller.NextId(model.Id);

                if (string.IsNullOrEmpty(newFocusedItemId))
                {
                    newFocusedItemId = Controller.PreviuosId(model.Id);
                }

                VisualizedModelId = newFocusedItemId;

                Refresh();
            };
        }

        /// <summary>
        /// While playing, a click toggles the overlay controls; at any other time it logs an error
        /// and disables the click area.
        /// </summary>
        private void HandleAreaClickCallback()
        {
            if (isPlaying)
            {
                containerToDisableOnPlay.setEnabled(!containerToDisableOnPlay.enabled);
            }
            else
            {
                Debug.LogError("this shouldn't happen");
                clickArea.setEnabled(false);
            }
        }

        private void OnDeleteClick()
        {
            // Deletion runs only after the user confirms; if the model is missing or Delete
            // returns false, the gallery is left as it is.
            Action<bool> deleteTrackAction = wasApproved =>
            {
                if (!wasApproved)
                {
                    return;
                }
                var model = Controller.Find(VisualizedModelId) as VideoTrackElementModel;

                if (model == null)
                {
                    Debug.LogWarningFormat("Can't find model #{0} in video track gallery", VisualizedModelId);
                }

                if (model == null || !model.Delete())
                {
                    return;
                }

                Controller.RemoveElement(model);
            };
            MessageBoxPopup.Instance.ShowConfirmation(aux.UserText.reallyDelete, deleteTrackAction);
        }

        private void OnExportClick()
        {
            VideoTrackElementModel model = Controller.Find(VisualizedModelId) as VideoTrackElementModel;

            if (model == null)
            {
                Debug.LogWarningFormat("Can't find model #{0} in video track gallery", VisualizedModelId);
            }

            if (model == null)
            {
                return;
            }

            model.Export();
        }

        /// <summary>
        /// Opens a native save dialog for the track and passes the chosen path and the presenter's
        /// current model to the exporter.
        /// </summary>
        public void Export(Action finishAction)
        {
            Action<FileSystem.FileManager.Result> finishCallBack = result =>
            {
                Debug.Log(String.Format("export movie: {0}, path: {1}", result.Ok, result.FullPath));

                // finishAction runs for a cancelled or failed dialog too, but not when a
                // successful dialog returns a path that fails validation.
                if (result.Ok)
                {
                    if (!aux.ProjectHelper.IsValidPath(result.FullPath))
                    {
                        Debug.Log("Invalid input path: " + result.FullPath);
                        return;
                    }

                    TrackingModel model = aux.Singleton<TrackingPresenter>.Instance.Model;

                    aux.Singleton<VideoTrackExporter>.Instance.AddMovie2Export(result.FullPath, model);
                }
                if (finishAction != null)
                {
                    finishAction();
                }
            };

            Action<bool, string> finishDialogAction = (state, fullPath) =>
            {
                FileSystem.FileManager.Result result = new FileSystem.FileManager.Result
                {
                    Ok = state,
                    FullPath = fullPath
                };

                finishCallBack(result);
            };

            string defaultFileName = VisualizedModelId;

            // The format string takes a different syntax on the macOS player than on other
            // platforms; "mov" is the default extension.
            string formatInfo = Application.platform == RuntimePlatform.OSXPlayer ? "avi;mov" : "MOV|*.mov|AVI|*.avi||";
            NativeDialogs.ShowSaveVideoDialog(finishDialogAction, defaultFileName, formatInfo, "mov");
        }

        private void OnDoneClick()
        {
            // Each way out restores the camera and stops playback before changing state.
            Restore();
            aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
        }

        private void OnGalleryClick()
        {
            Restore();
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN;
        }

        private void ReturnToScene()
        {
            Restore();
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCENE_SCREEN;
        }

        /// <summary>
        /// Clearing haveSavedCameraPos makes the next Refresh save the camera again; focusing the
        /// item keeps the gallery on the track that was last shown.
        /// </summary>
        private void Restore()
        {
            ReleaseContent();
            RestoreCamera();
            haveSavedCameraPos = false;

            if (!string.IsNullOrEmpty(VisualizedModelId))
            {
                Controller.FocusedItem = Controller.Find(VisualizedModelId);
            }
        }

        private void SaveCamera()
        {
            var camera = aux.Singleton<AdvancedCamera>.Instance.controlledCamera;

            cameraPos = camera.transform.position;
            cameraUp = camera.transform.up;
            cameraForward = camera.transform.forward;
            cameraFOV = camera.fieldOfView;
            haveSavedCameraPos = true;
        }

        private void RestoreCamera()
        {
            if (haveSavedCameraPos)
            {
                // The field of view is restored only if a controlled camera still exists; the
                // transform is restored either way.
                if (aux.Singleton<AdvancedCamera>.Instance.controlledCamera)
                {
                    aux.Singleton<AdvancedCamera>.Instance.controlledCamera.fieldOfView = cameraFOV;
                }
                aux.UnityHelpers.SetCameraTransformation(cameraPos, cameraForward, cameraUp);
            }
        }

        /// <summary>
        /// passive is true while frames load: the progress element is shown, the big play button is
        /// hidden and the other controls cannot be used.
        /// </summary>
        private void ToggleControlsPassive(bool passive)
        {
            progress.setEnabled(passive);
            bigPlayButton.setEnabled(!passive);
            smallPlayPauseButton.Passive = passive;
            doneButton.Passive = passive;
            exportButton.Passive = passive;
            deleteButton.Passive = passive;
            galleryButton.Passive = passive;
            sliderStyle.Passive = passive;
            slider.passive = passive;

            progress.container.refreshRect();
        }

        public bool Play
        {
            get { return isPlaying; }
            // Keeps the toggle button, the blocked delete and export buttons and the click area in
            // step with the playing flag; only starting playback hides the big play button.
            set
            {
                if (value)
                {
                    bigPlayButton.setEnabled(false);
                }

                if (Play && !IsCurrentTrackConsidered)
                {
                    IsCurrentTrackConsidered = true;
                    Statistics.AddStat(StatActionType.StartPlayFromGallery);
                }

                smallPlayPauseButton.CurrentState = value ? (int)ToggleButton.State.Toggled : (int)ToggleButton.State.Normal;
                deleteButton.Passive = value ? true : false;
                exportButton.Passive = value ? true : false;
                isPlaying = value;
                clickArea.setEnabled(value);
            }
        }

        /// <summary>
        /// An existing presenter model is reused when its name equals the track's last path entry;
        /// otherwise a new model is built from the track.
        /// </summary>
        private void LoadVideo(Project.Track present, Action onFinish)
        {
            TrackingPresenter tPresenter = aux.Singleton<TrackingPresenter>.Instance;

            if (tPresenter.Model == null || tPresenter.Model.Name != present.path[present.path.Count - 1])
            {
                tPresenter.Model = new TrackingModelImplementation(present);
            }

            if (tPresenter.Model == null)
            {
                return;
            }

            ToggleControlsPassive(true);

            tPresenter.Model.SetFramesAcync(present, onFinish);
        }

        /// <summary>
        /// Does nothing without a current track; pausing never needs a load.
        /// </summary>
        public void SetPlay(bool value)
        {
            if (currentTrack == null)
            {
                return;
            }

            TrackingModel model = aux.Singleton<TrackingPresenter>.Instance.Model;

            if (value)
            {
                // When the presenter has no loaded model for this track, the frames are loaded
                // first and SetPlay runs again from the load callback.
                if (model == null || !model.isLoaded || model.Name != currentTrack.path[currentTrack.path.Count - 1])
                {
                    Action loadFinished = () =>
                    {
                        ToggleControlsPassive(false);

                        TrackingPresenter tPresenter = aux.Singleton<TrackingPresenter>.Instance;

                        // If loading produced no loaded model, the controls are made active again
                        // and playback does not start.
                        if (tPresenter.Model == null || !tPresenter.Model.isLoaded)
                        {
                            return;
                        }
                        SetPlay(value);
                    };

                    LoadVideo(currentTrack, loadFinished);
                    return;
                }
            }

            Play = value;

            if (value)
            {
                containerToDisableOnPlay.setEnabled(false);
                OnPlay();
            }
            else
            {
                containerToDisableOnPlay.setEnabled(true);
                OnPause();
            }
        }

        private void ChangePlayPause()
        {
            SetPlay(!isPlaying);
        }

        /// <summary>
        /// Resets the toggle even when not playing, stops playback if it is running and then raises
        /// OnClose.
        /// </summary>
        private void ReleaseContent()
        {
            smallPlayPauseButton.CurrentState = (int)ToggleButton.State.Normal;
            if (isPlaying)
            {
                SetPlay(false);
            }

            OnClose();
        }

        private double playbackTime;
        public double PlaybackTime
        {
            get { return playbackTime; }
            // Updates the elapsed label and moves the slider to the same value in seconds.
            set
            {
                playbackTime = value;
                if (playbackTimer != null)
                {
                    playbackTimer.label.text = TypeHelper.FormatDuration(playbackTime);
                }

                if (slider != null)
                {
                    slider.setValue((float)value);
                    slider.refreshRect();
                }
            }
        }

        private double remainTime;
        public double RemainTime
        {
            get { return remainTime; }
            set
            {
                remainTime = value;
                if (remainTimer != null)
                {
                    remainTimer.label.text = TypeHelper.FormatDuration(remainTime);
                }

                if (slider != null)
                {
                    // The slider range is elapsed plus remaining time, at least 1: 3 s played and
                    // 9 s left gives 12, while 0 and 0 gives 1.
                    slider.allowedMax = (float)Math.Max(1, playbackTime + value);
                    slider.max = slider.allowedMax;
                }
            }
        }

        public void OnPlayFinished()
        {
            bigPlayButton.setEnabled(true);
            containerToDisableOnPlay.setEnabled(true);
        }

        private void OnDragEnd(iGUI.iGUIElement caller)
        {
            // The position where the drag ended is passed to OnRewind as the new playback time.
            OnRewind(slider.newValue);
        }

        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            // Message boxes, modal boxes and the progress screen leave this screen as it is, since
            // they only cover it.
            if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX)
            {
                return;
            }

            if (to == application.logic.ScreensEnum.PROGRESS_SCREEN)
            {
                return;
            }

            // Any other target minimizes the screen unless the target is the full-view state
            // itself.
            Minimized = to != application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN;
        }

        private void CallStop()
        {
            if (OnStop != null)
            {
                OnStop();
            }
        }

        private void CallToggle(bool state)
        {
            if (toggleNextPrevButtonsActive != null)
            {
                toggleNextPrevButtonsActive(state);
            }
        }
    }
}
