/*
 * Runs the video-track gallery screen. For each screen-state change it picks the transition
 * animation, resets the gallery when the user leaves both track screens, and minimizes the screen
 * unless the target is the gallery. Group buttons follow the selection, and delete also needs the
 * project to allow deleting video tracks.
 */
using vim;

namespace ui.screens.gallery.mvc
{
    using Marker = vim.Marker;
    public sealed class VideoTracksScreen : ImageGalleryScreen
    {
        protected override void Awake()
        {
            base.Awake();

            exportGroupButton.setEnabled(false);
        }

        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            // Message boxes, modal boxes and the progress screen leave the gallery as it is, and
            // so does any change coming from a message box.
            if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX)
            {
                return;
            }

            if (to == application.logic.ScreensEnum.PROGRESS_SCREEN)
            {
                return;
            }

            if (from == application.logic.ScreensEnum.MEASSAGE_BOX)
            {
                return;
            }

            if (from == application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN)
            {
                // Going from the gallery to full view fades with ALPHA; going anywhere else slides
                // from the right.
                AnimationType = to == application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN ? AnimationEnum.ALPHA : AnimationEnum.SLIDEFROMRIGHT;
            }
            else if (to == application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN)
            {
                // The gallery fades in when returning from the recorder, the progress screen or
                // full view, and slides in from anywhere else.
                var order = from == application.logic.ScreensEnum.TRACK_RECORDER_SCREEN || from == application.logic.ScreensEnum.PROGRESS_SCREEN || from == application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN;
                AnimationType = order ? AnimationEnum.ALPHA : AnimationEnum.SLIDEFROMRIGHT;
            }

            if (from == application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN || from == application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN)
            {
                // The gallery is reset only when leaving both the gallery and full view, so moving
                // between those two keeps selection and scroll state.
                if (to != application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN && to != application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN)
                {
                    ResetScreen();
                }
            }

            Minimized = to != application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN;
        }

        private bool restrictStateChange = false;
        /// <summary>
        /// Rejects going from the gallery to full view while restrictStateChange is set, which
        /// happens only during Quit.
        /// </summary>
        private bool IsLogicStateChangeValid(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            if (restrictStateChange && from == application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN && to == application.logic.ScreensEnum.TRACK_FULLVIEW_SCREEN)
            {
                return false;
            }
            return true;
        }

        protected override void RefreshGroupActions(int count)
        {
            var project = LoadedProject.Instance;
            bool isSelected = count > 0;
            exportGroupButton.Blocked = !isSelected;
            // Delete also stays blocked while no project is loaded.
            deleteGroupButton.Blocked = !isSelected || project == null || !project.IsEnable(Marker.OP.delete_video_track, true);
        }

        protected override void Quit()
        {
            // The flag is set just for the duration of the switch to the recorder screen.
            restrictStateChange = true;
            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.TRACK_RECORDER_SCREEN;
            restrictStateChange = false;
        }
    }
}
