/*
 * When Enter is pressed in this object's text field, focus moves to another text field. On Android
 * the move waits half a second of real time, and pressing Enter again restarts that wait rather
 * than queuing a second focus.
 */
using System.Collections;
using UnityEngine;

namespace ui.text
{
	[RequireComponent(typeof(TextControl))]
	public sealed class iGUIActionSetFocus : MonoBehaviour
	{
		[SerializeField] private TextControl targetElement;

		private TextControl checkedElement;
		private IEnumerator focusRoutine;

		void Start()
		{
			checkedElement = GetComponent<TextControl>();
			checkedElement.enterKeyCallback += (e) =>
			{
				if (Application.platform == RuntimePlatform.Android)
				{
					if(this.focusRoutine != null) this.StopCoroutine(this.focusRoutine);
					this.focusRoutine = FocusWithDelay(0.5f);
					this.StartCoroutine(this.focusRoutine);
				}
				else targetElement.focus();
			};
		}

		private IEnumerator FocusWithDelay(float deayInSeconds)
		{
			yield return new WaitForSecondsRealtime(deayInSeconds);
			targetElement.focus();
			// Cleared after focusing, so a later Enter does not try to stop a routine that has
			// already finished.
			focusRoutine = null;
		}
	}
}
