/*
 * Row view for a file in the document list. It shows the full name, an icon chosen by whether the
 * sheet has a body and a CDE, and greyed colours when the file is not a valid move destination. In
 * rename mode it swaps to two input fields, mirrors every keystroke into the model, and raises
 * OnRenameFinished once neither field holds focus. That way, moving focus from the name field to
 * the description field does not end the rename.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using static ralveto.Project;
using aux;

public class DocumentFileItemView : DocumentItemView
{
	public event Action <string, string> OnRenameFinished;
	
	[SerializeField]
	private ColorToggle5 textColor = default;
	
	[SerializeField]
	private ColorToggle5 iconColor = default;
	
	[SerializeField]
	private Image backImage = default;
	
	[SerializeField]
	private Toggle5 switchTextAndRenameObjects = default;
	
	[SerializeField]
	public InputField inputNameField = default;
	
	[SerializeField]
	public InputField inputDescField = default;
	
	public override void ResetEvents ()
	{
		base.ResetEvents ();
		// Clears subscribers so a reused view does not fire into a previous model.
		OnRenameFinished = null;
	}
	
	protected override void Awake ()
	{
		base.Awake ();
		inputNameField.onValueChanged.AddListener (NameValueChangeHandler);
		inputNameField.onEndEdit.AddListener (delegate(string arg0) {
			// Both fields defer the check by a frame, because focus has not yet moved to the other
			// field when onEndEdit fires.
			StartCoroutine (CheckForRenameFinished ());
		});
		
		inputDescField.onValueChanged.AddListener (DescValueChangeHandler);
		inputDescField.onEndEdit.AddListener (delegate(string arg0) {
			StartCoroutine (CheckForRenameFinished ());
		});
	}
	
	DocumentFile model;
	
	public void Refresh (DocumentFile data)
	{
		model = data;
		base.Refresh (data);
		
		RefreshFileIcon ();
		
		textName.text = model.document.GetFullName ();
		
		bool gray = model.isDisabledAsMoveToDestinaton;
		textColor.SetState (!gray);
		iconColor.SetState (!gray);
		
		switchTextAndRenameObjects.SetState (model.IsRenameView);
		inputNameField.text = model.inputNameString;
		inputDescField.text = model.inputDescString;
		
		if (model.IsRenameView) {
			StartCoroutine (DeferredSelect ());
		}
	}
	
	void RefreshFileIcon ()
	{
		// Picks the icon in order: the CDE's own texture when the sheet has a body and a CDE, the
		// generic has-body icon when it has a body but no CDE, and the empty-body icon otherwise
		// or when the chosen texture is null.
		Texture2D sheetIcon = null;
		if (model != null && model.document != null) {
			Sheet sheet = model.document;
			if (SheetsHelper.IsExistBody (sheet)) {
				ICde cdeIface = SheetsHelper.GetCdeType (sheet);
				if (cdeIface != null)
					sheetIcon = cdeIface.GetSheetTexture60 ();
				else
					sheetIcon = Singleton <SerializedDataHolder>.Instance.sheetHasBodyIcon60;
			}
		}
		if (sheetIcon == null)
			sheetIcon = Singleton <SerializedDataHolder>.Instance.sheetEmptyBodyIcon60;
		backImage.overrideSprite = TextureHelper.CreateSprite (sheetIcon);
	}
	
	IEnumerator DeferredSelect ()
	{
		// Waits one frame before focusing, so the rename field is active after the toggle switches
		// objects.
		yield return null;
		if (gameObject != null && model != null && model.IsRenameView) {
			inputNameField.ActivateInputField ();
		}
	}
	
	protected void NameValueChangeHandler (string s)
	{
		if (model != null)
			model.inputNameString = s;
	}
	
	protected void DescValueChangeHandler (string s)
	{
		if (model != null)
			model.inputDescString = s;
	}
	
	protected IEnumerator CheckForRenameFinished ()
	{
		yield return null;
		if (!inputNameField.isFocused && !inputDescField.isFocused) {
			// Unity cannot start a coroutine on an inactive object, so an inactive view fires
			// immediately instead of a frame later.
			if (gameObject.activeSelf) {
				StartCoroutine (DeferredCallBack (inputNameField.text, inputDescField.text));
			} else {
				FireOnRenameFinished (inputNameField.text, inputDescField.text);
			}
		}
	}

	IEnumerator DeferredCallBack (string name, string desc)
	{
		yield return null;
		FireOnRenameFinished (name, desc);
	}
	
	public override void BeforeRelease ()
	{
		// Commits an unfinished rename with the current field texts before the view is released.
		if (model != null && model.IsRenameView) {
			FireOnRenameFinished (inputNameField.text, inputDescField.text);
		}
	}
	
	protected void FireOnRenameFinished (string name, string desc)
	{
		if (OnRenameFinished != null)
			OnRenameFinished (name, desc);
	}
}
