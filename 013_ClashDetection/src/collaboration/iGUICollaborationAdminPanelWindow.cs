/*
 * Runs the strip shown while the local user leads a camera-share session: elapsed time, follower
 * count, a request-control indicator, an end-session button and a button that opens the
 * camera-share panel. Awake wires the buttons, ends the session when the project unloads, and
 * forwards enable and disable through onVisibilityChanged; hiding the strip also turns the
 * indicator off. The open button is blocked outside the scene screen or while the issue tracker is
 * visible. Update rewrites the timer only when the shown pair of numbers changes.
 */
using System.Collections.Generic;
using application.logic;
using UnityEngine;
using System;
using amazon.lib.Notifier;
using aux;
using ui.screens;
using ui.common;
using vim;

namespace collaboration
{
    public class iGUICollaborationAdminPanelWindow : PanelChild
    {
        public const int PanelHeight = 48;

        [SerializeField] Element timerLabel;
        [SerializeField] Element endSessionButton;
        [SerializeField] Element openCameraShareRightPanel;
        [SerializeField] Element followersLabel;
        [SerializeField] Element cameraShareRequestControlNotif;

        /// <summary>
        /// The last pair shown on the timer; starting at -1 makes the first Update always write the
        /// label.
        /// </summary>
        private int lastMagor = -1;
        private int lastMinor = -1;

        public event Action<bool> onVisibilityChanged;

        protected override void Awake()
        {
            base.Awake();

            endSessionButton.clickCallback += EndSession;
            openCameraShareRightPanel.clickCallback += OpenCameraShareRightPanel;
            LoadedProject.OnProjectWillUnloaded += (project, onApplicatioQuit) => EndSession();
            onVisibilityChanged += visible =>
            {
                if ( !visible ) SetRequestControlStatus( false );
            };
            // Enabling and disabling the holder both go through onVisibilityChanged, so the
            // indicator reset above runs on every hide.
            Holder.enableCallback += ( e ) => onVisibilityChanged(true);
            Holder.disableCallback += ( e ) => onVisibilityChanged(false);

            SetRequestControlStatus( false );

            Singleton<FeaturesController>.Instance.CurrentStateChanged +=
                ( from, to ) => openCameraShareRightPanel.Blocked = to != ScreensEnum.SCENE_SCREEN || Singleton<IssueTrackerScreen>.Instance.Visible;
            Singleton<IssueTrackerScreen>.Instance
                .OnVisibilityChanged += isVisible => openCameraShareRightPanel.Blocked = !(Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN)
                || isVisible;
        }

        void Update()
        {
            if ( timerLabel == null || !Visible ) return;

            if (Singleton<NetworkControl>.Instance == null || Singleton<NetworkControl>.Instance.Client == null ||
                Singleton<NetworkControl>.Instance.Client.LocalUser == null ) return;

            // Duration makes the span positive whichever way the subtraction falls.
            TimeSpan timesp = (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SessionStartup - DateTime.UtcNow).Duration();
            
            // Under an hour the timer shows minutes:seconds, otherwise hours:minutes; 4m07s shows
            // "04:07" and 1h05m30s shows "01:05".
            var magor = timesp.Hours > 0 ? timesp.Hours : timesp.Minutes;
            var minor = timesp.Hours > 0 ? timesp.Minutes : timesp.Seconds;

            if (lastMagor != magor || lastMinor != minor)
            {
                lastMagor = magor;
                lastMinor = minor;
                timerLabel.Title = string.Format("{0:00}:{1:00}", magor, minor);    
            }
        }

        /// <summary>
        /// Ends collaboration and hides panel
        /// </summary>
        void EndSession()
        {
            // Does nothing while the panel is hidden, so an unload after the button was pressed
            // does not end the session again.
            if (Visible)
            {
                FireClosed();
                if (Singleton<NetworkControl>.Instance != null)
                {
                    Singleton<NetworkControl>.Instance.Client.OpCameraShare_BreakMaster();

                    // The session length is measured as in Update and recorded in seconds with the
                    // end-session statistic.
                    TimeSpan sessionDuration = (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SessionStartup - DateTime.UtcNow).Duration();                  
                    Dictionary<string, string> param = new Dictionary<string, string>() { { "session_duration", sessionDuration.TotalSeconds.ToString()} };                
                    Statistics.AddStat(StatActionType.CS_EndSession, param);
                }
            }
        }

        void OpenCameraShareRightPanel()
        {
            // The panel is only opened from the scene screen, matching the rule that blocks the
            // button elsewhere.
            if ( Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.SCENE_SCREEN ) return;

            LSingleton<SceneScreenLogic>.Instance.OpenCameraShare();
        }

        /// <summary>
        /// Updates the number of followers.
        /// </summary>
        /// <remarks>
        /// "It should be * when the number is higher than 99"
        /// </remarks>
        public void UpdateFollowersCount( int followers )
        {
            // Counts above 99 show "*", so 99 is formatted with UserText.Followers and 100 becomes
            // "*".
            var text = followers > 99 ? "*" : String.Format(UserText.Followers, followers);
            if ( followersLabel != null ) followersLabel.Title = text;
        }

        public void SetRequestControlStatus( bool state )
        {
            if (cameraShareRequestControlNotif != null)
            {
                // With no indicator assigned, the call has no effect.
                cameraShareRequestControlNotif.setEnabled(state);
            }
        }

        public override void Minimize() { }
        public override void Open() { }
    }
}
