/*
 * Reacts when the feature state enters TUTORIAL_SCREEN. If show-on-startup is on, the navigation
 * tutorial is un-minimized; if it is off, the tutorial is skipped and the scene with the issue
 * tracker opens at the end of the frame. CurrentTutorial always returns the navigation tutorial
 * singleton.
 */
using System.Collections;
using UnityEngine;
using application.logic;
using aux;
using ui.common;

namespace ui.screens
{
	public sealed class TutorialsManager : MonoBehaviour
    {
        private void Awake()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

		private ui.common.Screen CurrentTutorial
		{
			get
			{
				return Singleton<NavigationTutorialScreen>.Instance;
			}
		}

		private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            {
                return;
            }
            if(to == ScreensEnum.TUTORIAL_SCREEN)
			{
				if(!Singleton<SettingsService>.Instance.CurrentSettings.DoesTutorialShowOnStartup)
				{
					// Opening the scene is deferred to the end of the frame instead of running
					// inside the state-change handler.
					StartCoroutine(ChaangeState());
				}
				else
				{
					CurrentTutorial.Minimized = false;
				}
            }
        }

		private IEnumerator ChaangeState()
		{
			yield return new WaitForEndOfFrame();
			LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();	
		}
	}
}
