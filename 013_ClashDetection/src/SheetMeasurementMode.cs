/*
 * Sheet mode that, when constructed, shows the measurement manager over the current sheet view
 * with its viewport rects, extents, width in points and document rect. Gestures, input, logging
 * and image rect updates are then forwarded to the manager. Save requests from the manager update
 * the sheet document and mark the next change, so IsOverridingChangeBehaviour returns true once.
 * Exit undoes the subscription, toolbar flag and halftone permission, then closes the manager.
 */
using aux;
using SheetCompare;
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;
using markup;
using ui5;
using vim;

public class SheetMeasurementMode : SheetModeBase
{
	bool overrideNextChangeBehaviour = false;
	public override bool CanCreateIssueFromThisMode
	{
		get
		{
			return true;
		}
	}

    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    public System.Action OnCancel;
	public System.Action<List<IRawData>> OnCreateIssue;

	public override List<IGestureHandler> GetGestureHandlers()
	{
		return view.measurementManger.GetGestureHandlers();
	}

	/// <summary>
	/// A null view logs an error and returns before gestures, the toolbar flag, the manager and the
	/// subscription are set up.
	/// </summary>
	public SheetMeasurementMode( SheetFullscreenLogic.SharedData shared, ISheetView currentSheetView) : base(shared)
	{
		if (currentSheetView == null)
		{
			UnityEngine.Debug.LogError("unsupported currentSheetView == null");
			return;
		}
		_IsGesturesActive.Value = true;
		Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;

		// The list stays empty when the sheet or its viewports are missing.
		List<Rect> viewPortRects = new List<Rect>();
		if (sheetDocument.sheet != null && sheetDocument.sheet.viewPorts != null && sheetDocument.sheet.viewPorts.Count > 0)
		{
			var viewPorts = sheetDocument.sheet.viewPorts;
			for (int i = 0; i < viewPorts.Count; i++)
			{
				viewPortRects.Add(SheetsHelper.GetPortRectUV(sheetDocument.sheet, viewPorts[i]));
			}
		}
		var extents = currentSheetView.SheetExtents;
		view.measurementManger.Show(sheetDocument, viewPortRects, extents, currentSheetView.WidthInPoints, currentSheetView.GetDocumentRect(), currentSheetView, Measurement_CancelHandler, Measuremenet_AddIssueHandler);

		_IsHalftoneAllowed.Value = true;
		Subscribe();
	}

	/// <summary>
	/// Read-and-reset: returns true only on the first call after a save request.
	/// </summary>
	public override bool IsOverridingChangeBehaviour()
	{
		bool result = overrideNextChangeBehaviour;
		overrideNextChangeBehaviour = false;
		return result;
	}


	public override void Exit()
	{
		Unsubscribe();
		Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
		_IsHalftoneAllowed.Value = false;
		view.measurementManger.Close();
	}

	protected override void Subscribe()
	{
		base.Subscribe();
		view.measurementManger.OnSaveCurrentSheetRequested += MeasurementManager_OnSaveCurrentSheetRequested;
	}

	protected override void Unsubscribe()
	{
		base.Unsubscribe();
		view.measurementManger.OnSaveCurrentSheetRequested -= MeasurementManager_OnSaveCurrentSheetRequested;
	}

	/// <summary>
	/// The flag is set before UpdateSSheet so the change that follows is marked.
	/// </summary>
	private void MeasurementManager_OnSaveCurrentSheetRequested(SSheet sheet)
	{
		overrideNextChangeBehaviour = true;
		sheetDocument.UpdateSSheet(sheet);
	}

	void Measurement_CancelHandler()
	{
		if (OnCancel != null)
		{
			OnCancel();
		}
	}

	/// <summary>
	/// OnCreateIssue is invoked only from the callback passed to the confirmation helper.
	/// </summary>
	void Measuremenet_AddIssueHandler(List<IRawData> rulers)
	{
		SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(shared.sheetDoc, () =>
		{
			OnCreateIssue?.Invoke(rulers);
		});
	}

	public override void SetImageRect(Rect rect)
	{
		view.measurementManger.SetImageRect(rect);
	}

	public override void Consume(IReusableData inputData)
	{
		base.Consume(inputData);
		view.measurementManger.Consume(inputData);
	}

	public override void Fill(Input2Log log)
	{
		base.Fill(log);
		view.measurementManger.Fill(log);
	}

}
