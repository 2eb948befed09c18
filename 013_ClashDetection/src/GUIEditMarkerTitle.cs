/*
 * Drives a panel with two alternating views: title entry with delete and done buttons, and a
 * delete confirmation with cancel and confirm buttons. Delete and cancel only swap between the
 * views. Done and confirm raise the done and confirmDelete events for the owner to act on. Hotkey
 * triggers mirror the buttons and receive input through the IConsumer methods.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using input2;
using Newtonsoft.Json.Utilities;
using ui.common;
using UnityEngine;
using ui.text;

[RequireComponent(typeof(iGUIElement))]
public class GUIEditMarkerTitle : MonoBehaviour, IToggleConsumer
{
	public event Action done;
	public event Action confirmDelete;
	
	[NonSerialized]
	public iGUIElement container;

	[SerializeField]
	private iGUIElement enterTitleView;

	[SerializeField]
	private Element deleteButton;

	[SerializeField]
	private Element doneButton;

	[SerializeField]
	private OnelineField titleInput;

	[SerializeField]
	private iGUIElement confirmDeleteView;

	[SerializeField]
	private Element cancelDeleteButton;

	[SerializeField]
	private Element confirmDeleteButton;

	private List<TriggerData> triggers;

	public string GetTitle()
	{
		return titleInput.Value;
	}
	
	public void SetTitle(string s)
	{
		titleInput.Value = s;
	}

	public void FocusOnTitle()
	{
		titleInput.focus();
	}

	/// <summary>
	/// Returns to the title entry view and empties the field, so a reused panel shows neither the
	/// previous title nor the confirmation view.
	/// </summary>
	public void RefreshToCleanState()
	{
		ToggleView(true);

		titleInput.ChangeEmptyText(UserText.typeIssueTitleHere);
		titleInput.Value = string.Empty;
	}

	private void Awake()
	{
		container = GetComponent<iGUIElement>();

		deleteButton.clickCallback += () => {
			ToggleView(false);
		};

		cancelDeleteButton.clickCallback += () => {
			ToggleView(true);
		};

		doneButton.clickCallback += () => {
			if (done != null)
				done();
		};

		confirmDeleteButton.clickCallback += () => {
			if (confirmDelete != null)
				confirmDelete();
		};

		InitHotkeys();
	}

	/// <summary>
	/// Always reports active, so it takes part whenever the input system consults it.
	/// </summary>
	bool IToggleConsumer.IsActive => true;

	void IConsumer.Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Title Input");
		TriggerData.Fill(log, triggers, true);
	}

	private void InitHotkeys()
	{
		triggers = new List<TriggerData>();

		// Escape and Delete are each bound to more than one button. The whole list goes to
		// Strategy.Consume, so that shared logic decides which trigger fires.
		triggers.Add(TriggerData.Generate(deleteButton, 
			new HotKeyConfig(KeyCode.Escape),
			new HotKeyConfig(KeyCode.Delete)));


		triggers.Add(TriggerData.Generate(confirmDeleteButton, 
			new HotKeyConfig(KeyCode.Delete),
			new HotKeyConfig(KeyCode.Return)));
		
		triggers.Add(TriggerData.Generate(cancelDeleteButton, 
			new HotKeyConfig(KeyCode.Escape)));


		triggers.Add(TriggerData.Generate(doneButton,
			new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
	}

	/// <summary>
	/// Exactly one of the two views is enabled at a time, and refreshRect updates the container
	/// layout after the swap.
	/// </summary>
	private void ToggleView(bool normal)
	{
		confirmDeleteView.setEnabled(!normal);
		enterTitleView.setEnabled(normal);

		container.refreshRect();
	}
}
