/*
 * Popup that lets the user pick cached or latest content for detaching sheets and runs a caller's
 * callback when Detach is pressed. Show sets the choice, stores the callback and un-minimizes the
 * screen; close, cancel, Escape and detach all minimize it again. Changes to the choice or
 * visibility only set a flag, and Update repaints the radio group once per frame while the popup
 * is visible. Any screen change other than to or from the message box also minimizes it.
 */
using System;
using System.Collections.Generic;
using application.logic;
using aux;
using input2;
using ui.common;
using UnityEngine;
using Screen = ui.common.Screen;

public sealed class DetachingSheetsPopup : Screen, IToggleConsumer, IConsumer
{
	[SerializeField]
	private Area blockerElement= default;
	public iGUI.iGUIElement GestureBlockerElement { get { return blockerElement; } }
	//Elements
	[SerializeField]
	private Element closeElement= default;
	//Elements/ Info
	[Header( "Info" )]
	[SerializeField]
	private RadioGroup detachedSheetContentGroup= default;
	[Space]
	[SerializeField]
	private Element cancelElement= default;
	[SerializeField]
	private Element detachElement= default;

	//Values
	private DetachedSheetContentEnum _detachedSheetContent = DetachedSheetContentEnum.None;
	/// <summary>
	/// Set by property changes and visibility changes; consumed in Update, so several changes in
	/// one frame cause one repaint.
	/// </summary>
	private bool doesNeedRefresh;
	private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

	//Commands
	private void Repaint()
	{
		// The enum value is used directly as the radio item index, so None selects -1.
		detachedSheetContentGroup.SelectedItem = (int)DetachedSheetContent;
	}
	
	private void FireRepaintRequest()
	{
		doesNeedRefresh = true;
	}

	//Properties
	public DetachedSheetContentEnum DetachedSheetContent
	{
		get
		{
			return _detachedSheetContent;
		}
		set
		{
			if (_detachedSheetContent == value)
				return;
			_detachedSheetContent = value;
			FireRepaintRequest();
		}
	}

	private event Action OnDetachClicked;
	
	//Overridings
	protected override void Start()
	{
		base.Start();
		// The handler argument is true when minimized, so visibility is its negation.
		OriginalStateChanged += ( bool miniized ) =>
		{
			VisibleProp.Value = !miniized;
			FireRepaintRequest();
		};

		VisibleProp.Value = Visible;

		// Subscribe
		closeElement.clickCallback += () => Minimized = true;
		blockerElement.clickCallback += () => {};

		cancelElement.clickCallback += () => Minimized = true;
		detachElement.clickCallback += () =>
		{
			OnDetachClicked?.Invoke();
			Minimized = true;

		};
		InitializeHotkeys();
		//Subscription
		iGUIHelper.RegisterIGUIMsg(VisibleProp,true, this);

		detachedSheetContentGroup.OnItemWasClicked += id =>
		{
			// Clicked ids that do not map to the enum fall back to Cached.
			DetachedSheetContent = ((int)id).FromInt(DetachedSheetContentEnum.Cached);
		};

	}
	
	/// <summary>
	/// A pending repaint waits while hidden and runs on the first visible frame.
	/// </summary>
	void Update()
	{
		if(!Visible)
			return;
		if (doesNeedRefresh)
		{
			Repaint();
			doesNeedRefresh = false;
		}
	}

	protected override void ProcessStateChanging(ScreensEnum @from, ScreensEnum to)
	{
		if(to == ScreensEnum.MEASSAGE_BOX || from == ScreensEnum.MEASSAGE_BOX)
			return;
		Minimized = true;
	}

	//Statics
	public static DetachingSheetsPopup Instance
	{
		get
		{
			return Singleton<DetachingSheetsPopup>.Instance;
		}
	}

	/// <summary>
	/// The callback replaces any earlier one, so only the latest caller is notified on Detach.
	/// </summary>
	public void Show(DetachedSheetContentEnum detachedSheetContent, Action detachCallback)
	{
		DetachedSheetContent = detachedSheetContent;
		OnDetachClicked = detachCallback;
		Minimized = false;
	}
	#region hotkeys

	private List<TriggerData> hotkeys = new List<TriggerData>();

	/// <summary>
	/// After hotkeys are matched all input data is consumed, so input does not pass on while this
	/// consumer handles it.
	/// </summary>
	public void Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, hotkeys);
		inputData.ConsumeAllData();
	}

	public void Fill(Input2Log log)
	{
		log.Add(UnityHelpers.FullName(this));
		TriggerData.Fill(log, hotkeys, true);
	}

	void InitializeHotkeys()
	{
		hotkeys.Add(TriggerData.Generate(closeElement,
			new HotKeyConfig(UnityEngine.KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
	}

	#endregion

	public bool IsActive => !Minimized;

	public enum DetachedSheetContentEnum
	{
		None = -1,
		Cached = 0,
		Latest = 1
	}
}
