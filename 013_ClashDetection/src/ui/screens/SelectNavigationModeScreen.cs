/*
 * Lets the user pick a navigation mode. Radio clicks write NavigationMode to the settings, and
 * both settings changes and the screen becoming visible re-select the matching radio item. The
 * Next button clears ShowNavigationModeOn3D and runs onFinish once. The nested ScreenController
 * shows the screen when the feature state switches to SELECT_NAVIGATION_MODE_SCREEN and minimizes
 * it on any other transition except message and modal boxes.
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
	public class SelectNavigationModeScreen : ui.common.Screen
	{
		[SerializeField]
		private Area nextButton;
		[SerializeField]
		private RadioGroup navigationModeRadioGroup;
		[SerializeField]
		private Area navigationTutorialLinkElement;

		private string NavigationTutorialUrl
        {
			get
			{
				return "https://help.vendor.example/hc";
			}
        }

        protected override void Awake()
        {
			base.Awake();
			nextButton.clickCallback += () => 
			{
				Singleton<SettingsService>.Instance.CurrentSettings.ShowNavigationModeOn3D = false;
				// onFinish is nulled after use, so later clicks only set the flag again and do not
				// repeat the callback.
				if(onFinish != null)
				{
					onFinish();
					onFinish = null;
				}
			};
			navigationModeRadioGroup.OnItemWasClicked += (long id) => 
			{
				Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = (NavigationModeEnum)id;
			};
			navigationTutorialLinkElement.clickCallback += () => 
			{
				UnityHelpers.OpenURL(NavigationTutorialUrl);
			};
			Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += (from, to) => 
			{
				Refresh();
			};
			OriginalStateChanged += (bool minimized) => 
			{
				if(!minimized)
				{
					Refresh();
				}
			};
		}

        /// <summary>
        /// Reads the setting every time instead of caching it, so the radio group matches changes
        /// made on other screens.
        /// </summary>
        private void Refresh()
        {
			navigationModeRadioGroup.SelectedItem = (int)Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode;
		}

		public System.Action onFinish;

        public sealed class ScreenController
        {
            public ScreenController()
            {
                Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;

            }
            ~ScreenController()
            {
                if (Singleton<FeaturesController>.Instance != null)
                {
                    Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
                }
            }
            private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
            {
                if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                {
                    return;
                }
                if (to == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN)
                {
                    // Coming from the scene screen uses BackToFull; any other origin slides in
                    // with FromUp.
                    var transition = from == ScreensEnum.SCENE_SCREEN ? AnimationEnum.BackToFull : AnimationEnum.FromUp;
                    Singleton<SelectNavigationModeScreen>.Instance.Show(transition);
                }
                else if (Singleton<SelectNavigationModeScreen>.IsInstantiated())
                {
                    Singleton<SelectNavigationModeScreen>.Instance.Minimized = true;
                }
            }
        }
    }
}
