/*
 * Section tool screen that implements many small view interfaces, each exposing a subset of its
 * shared buttons and a Show method. Every Show call goes through SetVisualState, which picks one
 * VisualStates value and switches the box panel, plane panel, viewport panel and common buttons on
 * or off to match. Several interfaces return the same done, cancel, close and marker buttons, so
 * their controllers share those widgets. It also consumes keyboard input through hotkey triggers,
 * which exist only after InitHotkeys has run.
 */
using section;
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SectionUI : ui5.Screen5, ISectionBoxUIRegular, IBoxUISimple, IBoxUIEditIssue, IBoxUIEdit, IPlaneUIRegular, IPlaneUISimple, ISectionPlaneUIEditIssue, IPlaneUIViewportInit,
	IPlaneUIViewportPosition, ISectionBoxUIEditViewportBounds, ISectionMinimizedUI, input2.IToggleConsumer, input2.IConsumer {
	/// <summary>
	/// Each value maps to a fixed combination of active panels and buttons in SetVisualState.
	/// </summary>
	enum VisualStates {
		Hidden,
		BoxRegular,
		BoxEdit,
		BoxEditIssue,
		BoxEditIssueClash,
		ViewportBounds,
		PlaneRegular,
		PlaneEditIssue,
		ViewportInit,
		ViewportPosition
	}

	[SerializeField] GameObject simpleModesContainer;
	[SerializeField] ButtonToggle5 togglePlaneCube;

	[SerializeField] AddMarkerButton5 addMarker;
	[SerializeField] SectionBoxUI sectionBoxUI;
	[SerializeField] SectionPlaneUI sectionPlaneUI;
	[SerializeField] Button doneButton;
	[SerializeField] Button cancelButton;
	[SerializeField] Button close;
	[SerializeField] SectionCutViewportUI sectionCutViewportUI;

	
	void ISectionMinimizedUI.SetHiddenState() {
		SetVisualState(VisualStates.Hidden);
	}

	event Action<SectionBoxModel.Mode> IBoxUISimple.OnModeClicked {
		add { sectionBoxUI.OnModeClicked += value; }
		remove { sectionBoxUI.OnModeClicked -= value; }
	}

	ButtonToggle5 IBoxUISimple.togglePlaneCube {
		get { return togglePlaneCube; }
	}

	Button IBoxUISimple.newButton {
		get { return sectionBoxUI.newButton; }
	}

	Button IBoxUISimple.clearButton {
		get { return sectionBoxUI.clearButton; }
	}

	void IBoxUISimple.SetMode(SectionBoxModel.Mode currentMode) {
		sectionBoxUI.SetMode(currentMode);
	}


	Button ISectionBoxUIRegular.close {
		get { return close; }
	}

	AddMarkerButton5 ISectionBoxUIRegular.addMarker {
		get { return addMarker; }
	}

	void ISectionBoxUIRegular.Show() {
		SetVisualState(VisualStates.BoxRegular);
	}

	/// <summary>
	/// doneButton and cancelButton are shared by the box issue, box edit and plane issue
	/// interfaces.
	/// </summary>
	Button IBoxUIEditIssue.doneIssueEdit {
		get { return doneButton; }
	}

	Button IBoxUIEditIssue.cancelIssueEdit {
		get { return cancelButton; }
	}

	/// <summary>
	/// A clash issue uses its own state so that the plane/cube toggle is hidden as well.
	/// </summary>
	void IBoxUIEditIssue.Show(bool isClash) {
		SetVisualState(isClash ? VisualStates.BoxEditIssueClash : VisualStates.BoxEditIssue);
	}

	Button IBoxUIEdit.doneIssueEdit {
		get { return doneButton; }
	}

	Button IBoxUIEdit.cancelIssueEdit {
		get { return cancelButton; }
	}

	void IBoxUIEdit.Show() {
		SetVisualState(VisualStates.BoxEdit);
	}

	ButtonToggle5 IPlaneUISimple.togglePlaneCube {
		get { return togglePlaneCube; }
	}

	Button IPlaneUISimple.clearButton {
		get { return sectionPlaneUI.clearButton; }
	}

	Button IPlaneUISimple.newButton {
		get { return sectionPlaneUI.newButton; }
	}

	ButtonToggle5 IPlaneUISimple.linkSheet {
		get { return sectionPlaneUI.linkSheet; }
	}

	Button IPlaneUIRegular.close {
		get { return close; }
	}

	AddMarkerButton5 IPlaneUIRegular.addMarker {
		get { return addMarker; }
	}

	void IPlaneUIRegular.Show() {
		SetVisualState(VisualStates.PlaneRegular);
	}

	Button ISectionPlaneUIEditIssue.doneIssueEdit {
		get { return doneButton; }
	}

	Button ISectionPlaneUIEditIssue.cancelIssueEdit {
		get { return cancelButton; }
	}

	void ISectionPlaneUIEditIssue.Show() {
		SetVisualState(VisualStates.PlaneEditIssue);
	}

	/// <summary>
	/// The cancel and done buttons of the cut viewport panel are shared by the viewport init,
	/// position and bounds interfaces.
	/// </summary>
	Button IPlaneUIViewportInit.cancel {
		get { return sectionCutViewportUI.cancel; }
	}

	Button IPlaneUIViewportInit.done {
		get { return sectionCutViewportUI.done; }
	}

	Button IPlaneUIViewportInit.reset {
		get { return sectionCutViewportUI.reset; }
	}

	void IPlaneUIViewportInit.Show() {
		SetVisualState(VisualStates.ViewportInit);
	}


	Button IPlaneUIViewportPosition.cancel {
		get { return sectionCutViewportUI.cancel; }
	}

	Button IPlaneUIViewportPosition.done {
		get { return sectionCutViewportUI.done; }
	}

	void IPlaneUIViewportPosition.Show() {
		SetVisualState(VisualStates.ViewportPosition);
	}


	Button ISectionBoxUIEditViewportBounds.cancel {
		get { return sectionCutViewportUI.cancel; }
	}

	Button ISectionBoxUIEditViewportBounds.done {
		get { return sectionCutViewportUI.done; }
	}

	Text ISectionBoxUIEditViewportBounds.boundsUpperText {
		get { return sectionCutViewportUI.boundsUpperText; }
	}
	Text ISectionBoxUIEditViewportBounds.boundsLowerText {
		get { return sectionCutViewportUI.boundsLowerText; }
	}

	void ISectionBoxUIEditViewportBounds.Show() {
		SetVisualState(VisualStates.ViewportBounds);
	}

	protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to) {
	}
		
	/// <summary>
	/// Example: BoxEditIssueClash hides the viewport panel and shows simple modes and box content;
	/// issue is true, so the toggle, marker and close are hidden while done and cancel are shown.
	/// </summary>
	private void SetVisualState(VisualStates state) {
		if (state == VisualStates.ViewportInit) {
			sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.VIEWPORT_INIT);
			simpleModesContainer.SetActive(false);
		} else if (state == VisualStates.ViewportPosition) {
			sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.VIEWPORT_POSITION);
			simpleModesContainer.SetActive(false);
		} else if (state == VisualStates.ViewportBounds) {
			sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.VIEWPORT_BOUNDS);
			simpleModesContainer.SetActive(false);
		} else {
			sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.HIDDEN);
			simpleModesContainer.SetActive(true);
		}


		// ViewportBounds is absent here, so editing bounds keeps the box content visible beside
		// the viewport panel.
		bool isPlaneState = state == VisualStates.PlaneRegular
						 || state == VisualStates.PlaneEditIssue
						 || state == VisualStates.ViewportInit
						 || state == VisualStates.ViewportPosition;

		sectionPlaneUI.content.SetActive(isPlaneState);
		sectionBoxUI.content.SetActive(!isPlaneState);

		bool issue = state == VisualStates.PlaneEditIssue || state == VisualStates.BoxEditIssue || state == VisualStates.BoxEditIssueClash;

		bool editBox = state == VisualStates.BoxEdit;

		// The toggle is hidden for clash issues and box edit but still gets its state set, so it
		// is correct when it shows again.
		togglePlaneCube.gameObject.SetActive(state != VisualStates.BoxEditIssueClash && !editBox);
		togglePlaneCube.SetState(isPlaneState);
		addMarker.ToggleVisible(!issue && !editBox);
		close.gameObject.SetActive(!issue && !editBox);
		doneButton.gameObject.SetActive(issue || editBox);
		cancelButton.gameObject.SetActive(issue || editBox);
	}
	
	private List<input2.TriggerData> triggers;

	/// <summary>
	/// Must run before Consume does anything; until then triggers is null and input is ignored.
	/// </summary>
	public void InitHotkeys() {
		triggers = new List<input2.TriggerData>();
		
		triggers.Add(input2.TriggerData.Generate(addMarker.GetAreaForHotKey(), input2.Input2.createIssueConfig));
		// Escape is bound to three buttons; SetVisualState decides which of them is active in a
		// given state.
		triggers.Add(input2.TriggerData.Generate(cancelButton, new input2.HotKeyConfig(KeyCode.Escape)));
		triggers.Add(input2.TriggerData.Generate(close, new input2.HotKeyConfig(KeyCode.Escape)));
		triggers.Add(input2.TriggerData.Generate(sectionCutViewportUI.cancel, new input2.HotKeyConfig(KeyCode.Escape)));
	}
	
	/// <summary>
	/// Always reports active, so the consumer is never toggled off by this flag.
	/// </summary>
	bool input2.IToggleConsumer.IsActive => true;

	void input2.IConsumer.Consume(input2.IReusableData inputData) {
		if (triggers != null)
			input2.Strategy.Consume(inputData, triggers);
	}

	void input2.IConsumer.Fill(input2.Input2Log log) {
		input2.TriggerData.Fill(log, triggers, false);
	}
}
