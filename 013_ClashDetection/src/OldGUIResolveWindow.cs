/*
 * Conflict dialog built on the iGUI toolkit. ResolveConflict fills the texts from the conflict
 * data, resets the choice to Skip, stores the callback and shows the window. Apply or Cancel hides
 * the window and calls back with Skipped, Resolved or Canceled, plus the state of the apply-to-all
 * toggle. While shown, it reports itself active as a toggle consumer and consumes all input it
 * receives.
 */
using System;
using input2;
using iGUI;
using ui;
using ui.common;
using UnityEngine;


public sealed class OldGUIResolveWindow : StampsConflictResolveWindow, IToggleConsumer
{
	[Header("Size Variants")]
	[SerializeField] private int _oneLineSize = 350;
	[SerializeField] private int _twoLineSize = 380;
	
	[SerializeField, Header("Toggle")] private ToggleButton _forAllToogle;
	[SerializeField] private iGUIContainer _forAllContainer;
	[SerializeField] private ToggleButton _skipButton;
	[SerializeField] private ToggleButton _renameButton;
	
	[SerializeField, Header("Text Components")] private Area _forAllToogleTextArea;
	[SerializeField] private Area _titleTextArea;
	[SerializeField] private Area _skipTextArea;
	[SerializeField] private Area _renameTextArea;
	[SerializeField] private Area _conflictTextArea;
	[SerializeField] private Area _conflictSecondTextArea;
	[SerializeField] private Area _windowArea;
	[SerializeField] private iGUIContainer _panelArea;
	[SerializeField] private iGUIContainer _secondTextContainer;
	[SerializeField] private Area _selectTitleTextArea;
	
	[SerializeField, Header("Control Buttons")] private Element _applyButton;
	[SerializeField] private Element _cancelButton;


	private System.Action<ConflictResolveResult, bool> _resolveCallback;
	private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
	


	private void Awake()
	{
		var loc = Daltalia.Localization.LocalizationImpl.Instance;
		_selectTitleTextArea.label.text = loc.Localize("How do you wish to proceed?");

		_applyButton.clickCallback += ApplyButtonHandler;
		_cancelButton.clickCallback += CancleClickHandler;
		_forAllToogle.clickCallback += ForAllToggleHandler;
		_skipButton.clickCallback += SkipSelectHandler;
		_renameButton.clickCallback += RenameSelectCallback;

		iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
	}

	public override void ResolveConflict(Action<ConflictResolveResult, bool> resolveCallback, StampsPresetConflictData conflictData)
	{
		// A null or empty second text selects the one-line height and disables the second text
		// container. Otherwise the two-line height is used, which defaults to 380 rather than 350.
		bool isSecondLinePresent = !string.IsNullOrEmpty(conflictData.SecondConflictText);
		float groupSize = isSecondLinePresent ? _twoLineSize : _oneLineSize;
		_panelArea.setHeight(groupSize);
		_secondTextContainer.setEnabled(isSecondLinePresent);
	
		// Null texts become empty strings, so every label is overwritten on each call.
		_titleTextArea.label.text = conflictData.ConflictTitle ?? string.Empty;
		_skipTextArea.label.text = conflictData.SkipText ?? string.Empty;
		_renameTextArea.label.text = conflictData.ImportText ?? string.Empty;
		_conflictTextArea.label.text = conflictData.ConflictText ?? string.Empty;
		_conflictSecondTextArea.label.text = conflictData.SecondConflictText ?? string.Empty;
		
		_forAllToogleTextArea.label.text = conflictData.ApplyToAllText ?? string.Empty;
		_forAllContainer.setEnabled(conflictData.ShowApplyToAllToggle);
		SetToggleState(_forAllToogle, conflictData.ApplyToAllSelected);

		// Each conflict starts with Skip selected, so pressing Apply without choosing reports
		// Skipped.
		SkipSelectHandler();
		
		// The callback is stored before the window is shown and replaces any previous one.
		_resolveCallback = resolveCallback;
		WindowEnable = true;
	}

	void IConsumer.Consume(IReusableData inputData)
	{
		// Marks all of the incoming input data as consumed.
		inputData.ConsumeAllData();
	}

	void IConsumer.Fill(Input2Log log)
	{
		//no log
	}

	private void ApplyButtonHandler()
	{
		WindowEnable = false;
		
		// Only the skip button is checked. Any other state, including rename selected, counts as
		// Resolved.
		var result = _skipButton.IsOn ? ConflictResolveResult.Skipped : ConflictResolveResult.Resolved;
		_resolveCallback?.Invoke(result, _forAllToogle.IsOn);
	}
	
	private void CancleClickHandler()
	{
		WindowEnable = false;
		_resolveCallback?.Invoke(ConflictResolveResult.Canceled, _forAllToogle.IsOn);
	}

	private static void SetToggleState(ToggleButton button, bool state)
	{
		button.CurrentState = state ? 1 : 0;
	}

	bool IToggleConsumer.IsActive => WindowEnable;
	
	private void ForAllToggleHandler()
	{
		_forAllToogle.Toggle();
	}

	private void SkipSelectHandler()
	{
		SetToggleState(_skipButton, true);
		SetToggleState(_renameButton, false);
	}

	private void RenameSelectCallback()
	{
		SetToggleState(_skipButton, false);
		SetToggleState(_renameButton, true);
	}

	private bool WindowEnable
	{
		// Visibility is read from VisibleProp. Setting it enables or disables the window area,
		// then updates the property.
		get { return VisibleProp.Value; }
		set
		{
			_windowArea.setEnabled(value);
			VisibleProp.Value = value;
		}
	}
}
