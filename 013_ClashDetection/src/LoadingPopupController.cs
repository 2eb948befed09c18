/*
 * Runs one loading process at a time in a popup and shows the name of the document being loaded.
 * Each Load overload refuses a new request while a process is current; otherwise it assigns
 * CurrentProcess, whose setter shows the popup, subscribes to the process's change and finish
 * events, and starts loading. Change events only set a dirty flag, and Update repaints the title
 * on a later frame while the popup is visible. When the process finishes, CurrentProcess is
 * cleared, which hides the popup again. A message box hides the popup while it is open and brings
 * it back afterwards if a process is still running.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using loader;
using System.Linq;
using @async;
using vim;
using amazon.lib;

[RequireComponent(typeof(Area))]
public sealed class LoadingPopupController : MonoBehaviour, IToggleConsumer
{
	[SerializeField]
	Area cancelElement;

	[SerializeField]
	ui.common.TextureAnimation indicatorElement;

	[SerializeField]
	Element informationElement;

	/// <summary>
	/// Dirty flag set by FireRepaintRequest and cleared in Update, so several change events in one
	/// frame cause a single Repaint.
	/// </summary>
	bool _doesNeedRefresh;

	public bool IsVisible
	{
		get { return holder.enabled; }
		set
		{
			// holder is assigned in Start, so reading or setting visibility before Start throws a
			// NullReferenceException; the guard also keeps VisibleProp from being re-set to an
			// unchanged value.
			if (holder.enabled == value) return;
			holder.enabled = value;
			VisibleProp.Value = value;
			FireRepaintRequest();
		}
	}

	void FireRepaintRequest()
	{
		_doesNeedRefresh = true;
	}

	Area holder;
	public Area Holder { get { return holder; } }

	void Repaint()
	{
		informationElement.Title = CurrentProcess != null ? CurrentProcess.DocumentName : string.Empty;
	}

	LoadingProcess _currentProcess;
	public LoadingProcess CurrentProcess
	{
		get { return _currentProcess; }
		private set
		{
			// Subscribing happens before Load, so a process that finishes during Load (for example
			// one that terminates at once because no loader was built) still clears CurrentProcess
			// and hides the popup within this same assignment.
			if (_currentProcess == value) return;
			_currentProcess = value;
			IsVisible = _currentProcess != null;
			if (_currentProcess != null)
			{
				Subscribe(_currentProcess);
				_currentProcess.Load();
			}
		}
	}

	private void Subscribe(LoadingProcess process)
	{
		process.OnChanged += FireRepaintRequest;
		// Finish and Terminate both raise OnFinished, so success and cancellation both clear the
		// process and let the next Load through.
		process.OnFinished += () => { CurrentProcess = null; };
	}

	public bool IsActive
	{
		get { return holder.enabled; }
	}

	public void Consume(IReusableData inputData)
	{
		// The hotkeys are matched first, and then the rest of the input is consumed, so the popup
		// takes all input while it is active.
		Strategy.Consume(inputData, hotkeys);
		inputData.ConsumeAllData();
	}

	public void Fill(Input2Log log)
	{
		log.Add("Progress Screen");
		TriggerData.Fill(log, hotkeys, true);
	}

	void InitializeHotkeys()
	{
		hotkeys.Add(TriggerData.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape)));
	}

	public static LoadingPopupController Instance
	{
		get
		{
			return Singleton<LoadingPopupController>.Instance;
		}
	}

	void Start()
	{
		holder = GetComponent<Area>();
		holder.clickCallback += () => { };
		cancelElement.clickCallback += AbortCurrentProcess;
		// Repainting on enable shows the current title immediately, without waiting for Update to
		// see the dirty flag.
		holder.enableCallback += e =>
		{
			Repaint();
		};
		indicatorElement.Play();
		Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += ScreenWasChanged;
		InitializeHotkeys();
		// The IsVisible setter only updates VisibleProp on a change, so the initial state is
		// copied here once.
		VisibleProp.Value = IsVisible;
		iGUIHelper.RegisterIGUIMsg(VisibleProp, true, this);
		FireRepaintRequest();
	}

	EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
	List<TriggerData> hotkeys = new List<TriggerData>();

	void ScreenWasChanged(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
	{
		if (to == application.logic.ScreensEnum.MEASSAGE_BOX)
		{
			IsVisible = false;
		}
		// Leaving a message box re-shows the popup only while a process still exists; an idle
		// popup stays hidden.
		if (from == application.logic.ScreensEnum.MEASSAGE_BOX && CurrentProcess != null)
		{
			IsVisible = true;
		}
	}

	public void Load(MarkerAttach attach)
	{
		// Only one process may run; a second request is logged and dropped, and the running one is
		// left untouched.
		if (CurrentProcess != null)
		{
			Debug.LogWarningFormat("Currently executed process: {0}", CurrentProcess);
			return;
		}
		CurrentProcess = new LoadingProcess(attach);
	}

	public void Load(vim.Marker.CDELink rawData)
	{
		if (CurrentProcess != null)
		{
			Debug.LogWarningFormat("Currently executed process: {0}", CurrentProcess);
			return;
		}
		if (rawData == null)
		{
			Debug.LogWarning("cdeLink is null");
			return;
		}
		CurrentProcess = new LoadingProcess(rawData);
	}

	public void Load(ICdeFile cdeFile)
	{
		if (CurrentProcess != null)
		{
			Debug.LogWarningFormat("Currently executed process: {0}", CurrentProcess);
			return;
		}
		if (cdeFile == null)
		{
			Debug.LogWarning("cdeFile is null");
			return;
		}
		CurrentProcess = new LoadingProcess(cdeFile);
	}

	void AbortCurrentProcess()
	{
		if (CurrentProcess != null)
			CurrentProcess.Terminate();
	}

	void Update()
	{
		// While hidden the dirty flag stays set, so the pending repaint happens once the popup is
		// visible again.
		if (!IsVisible)
		{
			return;
		}
		if (_doesNeedRefresh)
		{
			Repaint();
			_doesNeedRefresh = false;
		}
	}
}
