/*
 * Shows a navigation tutorial video, a show-on-startup toggle and a get-started button. The video
 * and preview URLs depend on the selected navigation mode and on whether the platform is
 * touch-based. Clicks on the radio group and the toggle write to SettingsService, and the settings
 * change handlers update the controls and the URL, so both directions stay in sync. Movie events
 * drive the play/pause button. The base class calls OnVisibleHasBeenChanged, which stops the movie
 * when the screen hides and refreshes it when it shows.
 */
using UnityEngine;
using UnityEngine.UI;
using iGUI;
using ui.common;
using application.logic;
using settings;
using aux;
using amazon.lib;

namespace ui.screens
{
	public class NavigationTutorialScreen : TutorialScreen
	{
        [SerializeField]
        private Element titleElement;
        [SerializeField]
        private ToggleButton showOnStartupButton;
        [SerializeField]
        private Area getStartedButton;
        [SerializeField]
        private MovieElement movieCanvas;
        [SerializeField]
        private ToggleButton playPauseElement;
        [SerializeField]
        private Area centerContainer;
        [SerializeField]
        private Area navigationModePanel;
        [SerializeField]
        private RadioGroup navigationModeRadioGroup;

        const string videoTutorialUrl = "https://static.example/help/Tutorials/{0}/{1}.tutorial{2}";
        const string tutorialPreviewUrl = "https://static.example/help/Tutorials/{0}/{1}.tutorial.preview{2}";

		/// <summary>
		/// The mode name is lower-cased and, on touch platforms, given a ".touch" suffix. A mode
		/// named Fly would give "navigation.fly.touch" with ".mp4" on touch, and "navigation.fly"
		/// with ".ogg" elsewhere. The preview is always ".jpg", and both URLs use the help version
		/// as their first path part.
		/// </summary>
		private void ChangeVideoUrl(NavigationModeEnum mode)
		{
			var territoryVersion = TouchInput.TouchablePlatform?".touch":string.Empty;
			var videoName = string.Format("navigation.{0}{1}", mode.ToString().ToLower(), territoryVersion);
			var extention = TouchInput.TouchablePlatform ? ".mp4" : ".ogg";
			var previewExtention = ".jpg";
            movieCanvas.PreviewUrl = string.Format(tutorialPreviewUrl, aux.UserText.helpVersion, videoName, previewExtention);
            movieCanvas.MovieUrl = string.Format(videoTutorialUrl, aux.UserText.helpVersion, videoName, extention);
        }

		protected override void Start()
		{
			base.Start();
            titleElement.Title = TouchInput.TouchablePlatform ? aux.UserText.NavigationTutorialForTabletsTitle : aux.UserText.NavigationTutorialTitle;
			Singleton<SettingsService>.Instance.CurrentSettings.OnChangedTutorialShowOnStartup += OnChangedTutorialShowOnStartupHandler;
			// Applies the current setting once, because the event fires only on later changes.
			OnChangedTutorialShowOnStartupHandler(Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup);
            getStartedButton.clickCallback += () =>
			{
				// Get started opens the scene with the issue tracker, then re-fires the
				// selected-issue event so the tracker shows its current issue.
				LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
				Singleton<IssueTrackerScreen>.Instance.FireSelectedIssueChanged();
			};
            showOnStartupButton.clickCallback += () => 
			{
				Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup = !Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup;
			};
            movieCanvas.OnMoviewChanged += () => 
                {
                    playPauseElement.CurrentState = 0;
                };
            movieCanvas.OnPlayed += () => 
            {
                playPauseElement.CurrentState = 1;
                playPauseElement.enabled = true;
            };
            movieCanvas.OnStopped += () => 
            {
                playPauseElement.CurrentState = 0;
                playPauseElement.enabled = false;
            };
            movieCanvas.OnPaused += () => 
            {
                playPauseElement.CurrentState = 0;
            };
            // Clicking only calls Play; the button's state changes through the OnPlayed, OnPaused
            // and OnStopped handlers above.
            playPauseElement.clickCallback += movieCanvas.Play;
            navigationModeRadioGroup.OnSelectedItemWasChanged += (long id) => 
			{
				Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = (NavigationModeEnum)id;
			};
			Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += OnNavigationModeChangedHandler;
            // None stands for the previous mode here, so the radio group and the video URL are
            // initialized from the current setting.
            OnNavigationModeChangedHandler(NavigationModeEnum.None, Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode);
            // Touch platforms hide the mode panel and the play button, and move the center
            // container up by the panel height to close the gap.
            if (TouchInput.TouchablePlatform)
            {
                navigationModePanel.setEnabled(false);
                playPauseElement.setEnabled(false);
                centerContainer.margin.top -= (int)navigationModePanel.rect.height;
            }
		}

		private void OnNavigationModeChangedHandler(NavigationModeEnum from, NavigationModeEnum to)
		{
			navigationModeRadioGroup.SelectedItem = (int)to;
			ChangeVideoUrl(to);
		}

		/// <summary>
		/// Hiding stops playback; showing refreshes the movie with the current URLs.
		/// </summary>
		protected override void OnVisibleHasBeenChanged(bool minimized)
        {
			if(minimized)
			{
				movieCanvas.Stop();
            }
			else
			{
            movieCanvas.Refresh();
        }
		}
		
		private void OnChangedTutorialShowOnStartupHandler(bool value)
		{
			showOnStartupButton.CurrentState = value ? 1 : 0;
		}
	}
}
