/*
 * Connects the properties window's state changes to the properties facade. Entering the
 * visible-active state makes the facade visible and subscribes to its events. Entering the closed
 * or the visible-deactivated state hides the facade and unsubscribes. Search-set requests from the
 * facade are raised again as this presenter's own events, find-same-property requests are handled
 * directly through HelperV5, and hotkeys and gesture blocking are passed to the facade.
 */
using PropsHelper;
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5;

public class PropertiesPresenter : BaseWindowPresenter<PropertiesViewer>
{
	PropertiesFacade facade;

	public event Action<List<AttribValue>> CreateNewSearchSetRequested;
	public event Action<List<AttribValue>> AddToCurrentSearchSetRequested;

	public PropertiesPresenter(PropertiesViewer viewer, PropertiesFacade facade) : base(viewer)
	{
		this.facade = facade;
	}

	public override void RefreshCanvasHack()
	{
		view.panelElement.RefreshCanvasHack();
	}

	protected override void EnterClosedState()
	{
		base.EnterClosedState();
		Close();
	}

	protected override void EnterVisibleDeactivatedState()
	{
		base.EnterVisibleDeactivatedState();
		Close();
	}

	protected override void EnterVisibleActiveState()
	{
		base.EnterVisibleActiveState();
		Show();
	}

	void Show()
	{
		facade.SetIsVisible(true);
		SubscribeToEvents();
	}

	/// <summary>
	/// Runs on both the closed and the deactivated transition. Removing a handler that is not
	/// subscribed does nothing in C#, so repeated calls raise no error.
	/// </summary>
	void Close()
	{
		facade.SetIsVisible(false);
		UnsubscribeFromEvents();
	}

	/// <summary>
	/// Every handler added here is removed in UnsubscribeFromEvents. Keeping the two in step stops
	/// handlers from being added again on each Show.
	/// </summary>
	void SubscribeToEvents()
	{
		facade.AddToCurrentSearchSetRequested += View_AddToCurrentSearchSetRequested;
		facade.CreateNewSearchSetRequested += View_CreateNewSearchSetRequested;
		facade.FindSamePropRequested += View_FindSamePropRequested;
		facade.OnInteracted += Facade_OnInteractHandler;
	}

	void UnsubscribeFromEvents()
	{
		facade.AddToCurrentSearchSetRequested -= View_AddToCurrentSearchSetRequested;
		facade.CreateNewSearchSetRequested -= View_CreateNewSearchSetRequested;
		facade.FindSamePropRequested -= View_FindSamePropRequested;
		facade.OnInteracted -= Facade_OnInteractHandler;
	}

	private void Facade_OnInteractHandler()
	{
		CallOnInteracted();
	}

	public override IGestureHandler TryGetGestureBlockerHandler()
	{
		return facade.GetGestureBlocker();
	}

	void View_CreateNewSearchSetRequested(List<AttribValue> attribs)
	{
		CreateNewSearchSetRequested?.Invoke(attribs);
	}

	void View_AddToCurrentSearchSetRequested(List<AttribValue> attribs)
	{
		AddToCurrentSearchSetRequested?.Invoke(attribs);
	}

	void View_FindSamePropRequested(List<AttribValue> attribs)
	{
		HelperV5.FindSameProps(attribs, true, true);
	}

	protected override void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData)
	{
		// Hotkey input goes to the facade; FillWindowSpecificHotkeys adds nothing.
		facade.Consume(inputData);
	}

	protected override void FillWindowSpecificHotkeys(input2.Input2Log log)
	{
		
	}
}
