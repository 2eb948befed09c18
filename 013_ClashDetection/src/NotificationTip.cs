/*
 * A notification panel that shows at most once per run unless the user has chosen not to be
 * notified, a choice kept in PlayerPrefs under saveNotifyKey. Init must run before showing,
 * because showing reads that key and then asks localizationProvider for the text to size the
 * panel. While visible, it acts as an input consumer with Escape and Return bound to the done
 * button. Both buttons hide the panel and raise OnDone or OnDontNotify.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using input2;
using UnityEngine;

public class NotificationTip : MonoBehaviour, IToggleConsumer, IConsumer
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private ui.common.Element notifLabel;

	[SerializeField]
	private ui.common.Element doneBtn;

	[SerializeField]
	private ui.common.Element dontNotifyBtn;

	[SerializeField]
	private bool resetSaveKeyInEditor;

	private string saveNotifyKey;

	private Func<string> localizationProvider;

	private bool showOnceInARun;

	private bool showedOnThisRun;

	private int btnsHeight = 48;

	private List<TriggerData> triggers;

	private bool Visible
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
				Reposition();
			}
		}
	}

	public event Action OnDone;

	public event Action OnDontNotify;

	public void Init(string saveNotifyKey, Func<string> localizationProvider, bool showOnceInARun = true)
	{
		this.saveNotifyKey = saveNotifyKey;
		this.localizationProvider = localizationProvider;
		this.showOnceInARun = showOnceInARun;
	}

	public bool ShowIfNotRemembered()
	{
		if (CanShow())
		{
			showedOnThisRun = true;
			Visible = true;
			return true;
		}
		return false;
	}

	/// <summary>
	/// With showOnceInARun false, only the stored choice can block showing; otherwise a second call
	/// on this instance returns false.
	/// </summary>
	private bool CanShow()
	{
		return !UserClickedDontNotify() && (!showOnceInARun || !showedOnThisRun);
	}

	private bool UserClickedDontNotify()
	{
		// A missing key reads as 1. The don't-notify button stores 0, and any value other than 1
		// suppresses the tip.
		return PlayerPrefs.GetInt(saveNotifyKey, 1) != 1;
	}

	public void HideIfVisible()
	{
		Visible = false;
	}

	private void Start()
	{
		doneBtn.clickCallback += DoneBtn_clickCallback;
		dontNotifyBtn.clickCallback += DontNotifyBtn_clickCallback;
		InitHotkeys();
	}

	bool IToggleConsumer.IsActive
	{
		get
		{
			return Visible;
		}
	}

	void IConsumer.Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Notification Tooltip");
		TriggerData.Fill(log, triggers, true);
	}

	private void InitHotkeys()
	{
		triggers = new List<TriggerData>
		{
			TriggerData.Generate((ui.common.Area)doneBtn, new HotKeyConfig(KeyCode.Escape), new HotKeyConfig(KeyCode.Return))
		};
	}

	/// <summary>
	/// Height is the text height at the label's width, plus the label's top offset, plus 9, plus
	/// the button row. For example, text height 40 with a label y of 12 gives 40 + 12 + 9 + 48 =
	/// 109.
	/// </summary>
	private void Reposition()
	{
		string text = localizationProvider();
		notifLabel.Title = text;
		GUIContent content = new GUIContent(text);
		float height = notifLabel.Style.CalcHeight(content, notifLabel.getAbsoluteRectNonScaled().width);
		height += notifLabel.positionAndSize.y + 9f + (float)btnsHeight;
		container.setHeight(height);
	}

	private void DontNotifyBtn_clickCallback()
	{
		PlayerPrefs.SetInt(saveNotifyKey, 0);
		Visible = false;
		this.OnDontNotify?.Invoke();
	}

	private void DoneBtn_clickCallback()
	{
		Visible = false;
		this.OnDone?.Invoke();
	}
}
