/*
 * Pairs two radio filters so exactly one is on, and reports through OnFilterChanged whether the
 * first one is.
 */
using System;
using aux;
using UnityEngine;

public class TwoFilterGroup : MonoBehaviour
{
	[SerializeField]
	private MarkerRadioFilter firstFilter;
	[SerializeField]
	private MarkerRadioFilter secondFilter;

	public Action<bool> OnFilterChanged;

	public void Init(string caption1Key, string caption2Key, bool firstIsOn)
	{
		firstFilter.SetCaptionKey(caption1Key);
		secondFilter.SetCaptionKey(caption2Key);
		// Silent, so the initial state raises no OnFilterChanged.
		SetState(firstIsOn, silent: true);
		
		// Clicking the filter that is already on does nothing, so the event fires only on a real
		// switch.
		firstFilter.onClick += () => { if(!firstFilter.IsOn()) SetState(true); };
		secondFilter.onClick += () => { if(!secondFilter.IsOn()) SetState(false); };
	}

	public void SetState(bool firstIsOn, bool silent = false)
	{
		firstFilter.Toggle(firstIsOn);
		secondFilter.Toggle(!firstIsOn);

		if (!silent && OnFilterChanged != null)
			OnFilterChanged(firstIsOn);
	}
}
