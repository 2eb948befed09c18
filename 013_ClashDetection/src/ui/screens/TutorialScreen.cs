/*
 * Provides the base for tutorial screens, which stay hidden in their original state. Start
 * subscribes the abstract OnVisibleHasBeenChanged to visibility changes. On feature state changes
 * other than message or modal boxes, leaving TUTORIAL_SCREEN selects the BackToFull animation and
 * minimizes the screen, while any other transition selects FromUp.
 */
using UnityEngine;
using application.logic;
using amazon.lib;
using ui.text;
using iGUI;
using aux;
using ui.common;

namespace ui.screens
{
	public abstract class TutorialScreen : ui.common.Screen
	{
        protected override void Start()
        {
            base.Start();
            OriginalStateChanged += OnVisibleHasBeenChanged;
		}

        protected abstract void OnVisibleHasBeenChanged(bool minimized);

		protected override bool HideInOriginalState
        {
			get { return true; }
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
			{
				return;
			}
			AnimationType = from == ScreensEnum.TUTORIAL_SCREEN ? AnimationEnum.BackToFull : AnimationEnum.FromUp;
			if (from == ScreensEnum.TUTORIAL_SCREEN)
			{
				Minimized = true;
			}
		}
    }
}
