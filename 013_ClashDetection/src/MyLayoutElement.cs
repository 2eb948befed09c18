/*
 * Holds a layout element, its sort order and an ignore flag; changing the flag raises an event.
 */
using iGUI;
using System;
using UnityEngine;

public class MyLayoutElement : MonoBehaviour
{
	/// <summary>
	/// Starts with an empty handler, so raising the event needs no null check.
	/// </summary>
	public event Action OnIgnoreLayoutChanged = delegate
	{
	};

	[SerializeField]
	public iGUIElement element;

	[SerializeField]
	public int order;

	[SerializeField]
	private bool _ignoreLayout;

	public bool IgnoreLayout
	{
		get
		{
			return this._ignoreLayout;
		}
		set
		{
			if (this._ignoreLayout != value)
			{
				this._ignoreLayout = value;
				this.OnIgnoreLayoutChanged();
			}
		}
	}
}
