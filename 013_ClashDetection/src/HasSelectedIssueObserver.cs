/*
 * Boolean flag that is true while the markers list has a selected issue. It is recomputed on every
 * list state change once Awake subscribes.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;


public class HasSelectedIssueObserver : EventedPropertyGet<bool>
{
	public HasSelectedIssueObserver()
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
		Value = Singleton<GUIMarkersList>.Instance.selectedIssue != null;
	}
}
