/*
 * A Scrollbar that calls touch after the base handling whenever the user starts dragging it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MyScrollbar : Scrollbar
{
	public System.Action touch = () => { };

	public override void OnBeginDrag(PointerEventData eventData)
	{
		base.OnBeginDrag(eventData);
		touch();
	}
}
