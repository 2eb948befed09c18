/*
 * Pages a ScrollRect up or down by one viewport height, computes that same target from plain
 * numbers, and builds Page Up/Page Down hotkey triggers that pass the direction to a caller's
 * callback.
 */
using System;
using UnityEngine.UI;
using UnityEngine;

public static class PageUpPageDownHelper {

	public static void ScrollToNextPage(bool down, ScrollRect scrollRect) {
		float offset = UIHelper.TopOffset(scrollRect);
		float height = scrollRect.viewport.rect.height;
		// Example: offset 200 with a viewport height of 300 gives 500 going down and -100 going
		// up.
		offset = offset + (down ? 1 : -1) * height;
		UIHelper.SetTopOffset(scrollRect, offset);
	}
	public static float GetNextPagePos(bool down, float topOffset, float viewportHeight) {
		return topOffset + (down ? 1 : -1) * viewportHeight;
	}

	public static input2.TriggerData[] GetPageUpDownTriggerDatas(Action<bool> callback) {
		return new input2.TriggerData[] {
			new input2.TriggerData (
				"Page Up",
				()=>{ callback?.Invoke(false); },
				new input2.HotKeyConfig(KeyCode.PageUp, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)
			),
			new input2.TriggerData (
				"Page Down",
				()=>{ callback?.Invoke(true); },
				new input2.HotKeyConfig(KeyCode.PageDown, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)
			)
		};
	}
}
