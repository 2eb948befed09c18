/*
 * A notification panel whose done and don't-notify button clicks are forwarded as OnDone and
 * OnDontNotify; those subscriptions are made in Start.
 */
using System;
using UnityEngine;
using iGUI;
using ui.common;

public class UndoNotification : MonoBehaviour
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private Element notifLabel;

	[SerializeField]
	private Element doneBtn;

	[SerializeField]
	private Element dontNotifyBtn;

	private int btnsHeight = 48;

	public event Action OnDone;

	public event Action OnDontNotify;

	private void Start()
	{
		doneBtn.clickCallback += DoneBtn_clickCallback;
		dontNotifyBtn.clickCallback += DontNotifyBtn_clickCallback;
	}

	public bool Visible
	{
		get
		{
			return container.enabled;
		}
		set
		{
			container.enabled = value;
			if (value)
			{
				// Showing the panel resizes it to fit its current text; hiding it leaves the size
				// unchanged.
				Reposition();
			}
		}
	}

	private void Reposition()
	{
		float height = notifLabel.Style.CalcHeight(new GUIContent(notifLabel.LocalazedText), notifLabel.getAbsoluteRectNonScaled().width);
		// The height is the label's text height at the label's width, plus its top offset, a
		// 9-pixel gap and 48 for the buttons; text 40 tall at y 20 gives 117.
		height += notifLabel.positionAndSize.y + 9f + (float)btnsHeight;
		container.setHeight(height);
	}

	private void DontNotifyBtn_clickCallback()
	{
		if (this.OnDontNotify != null)
		{
			this.OnDontNotify();
		}
	}

	private void DoneBtn_clickCallback()
	{
		if (this.OnDone != null)
		{
			this.OnDone();
		}
	}
}
