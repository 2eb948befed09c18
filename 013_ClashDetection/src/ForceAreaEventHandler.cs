/*
 * Attaches an empty handler to the sibling Area's click callback, if that component exists.
 */
using System;
using ui.common;
using UnityEngine;

public class ForceAreaEventHandler : MonoBehaviour
{
	private void Start()
	{
		Area component = base.GetComponent<Area>();
		if (component)
		{
			component.clickCallback += new Action(this.dumpEventHandler);
		}
	}

	private void dumpEventHandler()
	{
	}
}
