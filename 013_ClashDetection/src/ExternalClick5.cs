/*
 * Reports clicks that land outside a set of screen rectangles, starting with its own
 * RectTransform. The check runs once per frame in LateUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ExternalClick5 : MonoBehaviour
{
	[NonSerialized] List <RectTransform> areas = new List<RectTransform>();


	public Action OnExternalClick;


	private void Awake ()
	{
		areas.Add (transform as RectTransform);
	}


	public void AddArea(RectTransform area)
	{
		areas.Add(area);
	}


	private bool IsExternalClick
	{
		get
		{
			// Only a left or right press this frame counts, and none if the middle button is also
			// pressed this frame. A press inside any registered area is internal.
			if (!(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) ||
				 (Input.GetMouseButtonDown(2)))
			{
				return false;
			}

			for (var i = 0; i < areas.Count; i ++)
			{
				var area = areas[i];

				var localMouse = Input.mousePosition;

				if (RectTransformUtility.RectangleContainsScreenPoint(area, localMouse))
				{
					return false;
				}
			}

			return true;
		}
	}


	private void LateUpdate ()
	{
		if (IsExternalClick && OnExternalClick != null)
		{
			OnExternalClick ();
		}
	}
}
