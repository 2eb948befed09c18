/*
 * Boolean flag that is true while the markers list has a selected issue whose selected data
 * MarkersHelper.HasClashes accepts. It is recomputed on every list state change once Awake
 * subscribes.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

public class HasSelectedClashIssueObserver : EventedPropertyGet<bool>
{
	public HasSelectedClashIssueObserver()
		: base(false)
	{
	}

	public void Awake()
	{
		Singleton<GUIMarkersList>.Instance.OnStateChanged += (GUIMarkersList.ChangeData obj) => Refresh();
		Refresh();
	}

	void Refresh()
	{
		var selectedIssue = Singleton<GUIMarkersList>.Instance.selectedIssue;
		Value = selectedIssue != null && MarkersHelper.HasClashes(selectedIssue.selectedData);
	}
}
