/*
 * Row view for a folder. It shows its name, grey state, selection state and an expand triangle
 * whose colour signals hidden selections or notifications. It switches to a single input field for
 * renaming. Keystrokes are mirrored into the model, and the final text is reported through
 * OnRenameFinished one frame after editing ends, or at once when the object is inactive.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using ui5;

public class DocumentFolderItemView : DocumentItemView
{	
	[SerializeField]
	private GameObject triangleContainer = default;

	[SerializeField]
	private SpriteToggle5 triangleToggle = default;

	[SerializeField]
	private Image triangleImage = default;
	
	[SerializeField]
	private Color triangleNormal = default;
	
	[SerializeField]
	private Color triangleGreen = default;
	
	[SerializeField]
	private Color triangleBlue = default;
	
	[SerializeField]
	public Button openCloseBtn = default;
	
	[SerializeField]
	private MultiStateAnimator openCloseBtnState= default;

	[SerializeField]
	private ColorToggle5 textColor = default;
	
	[SerializeField]
	private ColorToggle5 iconColor = default;
	
	[SerializeField]
	private Toggle5 switchTextAndRenameObjects = default;
	
	[SerializeField]
	public InputField inputField = default;
	
	public event Action <string> OnRenameFinished;
	public event Action OnOpenClose;
	
	public override void ResetEvents ()
	{
		base.ResetEvents ();
		// Clears both events so a pooled view does not call handlers of an earlier folder.
		OnRenameFinished = null;
		OnOpenClose = null;
	}

	protected override void Awake ()
	{
		base.Awake ();
		inputField.onValueChanged.AddListener (RenameValueChangeHandler);
		inputField.onEndEdit.AddListener (RenameFinishedHandler);
		openCloseBtn.onClick.AddListener (FireOpenClose);
	}
	
	DocumentFolder model;
	
	public void Refresh (DocumentFolder data)
	{
		model = data;
		base.Refresh (data);
		
		textName.text = model.name;
		bool gray = model.isDisabledAsMoveToDestinaton;
		textColor.SetState (!gray);
		iconColor.SetState (!gray);
		// The button state is 1 when selected, else 2 when greyed as a move destination, else 0.
		openCloseBtnState.SetState (model.isSelected ? 1 : (gray ? 2 : 0));
		// The triangle is hidden in filter mode, where folders are not expanded or collapsed.
		triangleContainer.SetActive (!model.isFilterMode);
		triangleToggle.SetState (model.isOpen);
		triangleImage.enabled = !model.HideTriangle;
		// Blue takes priority over green; normal is used when neither circle applies.
		triangleImage.color =   model.ShowBlueCircle ?   triangleBlue : 
		                       (model.ShowGreenCircle ? triangleGreen : 
		                                                triangleNormal);
		switchTextAndRenameObjects.SetState (model.IsRenameView);
		// Hides the click area during rename so clicks reach the input field.
		clickAreaBtn.gameObject.SetActive (!model.IsRenameView);
		inputField.text = model.inputNameString;
		
		if (model.IsRenameView) {
			StartCoroutine (DeferredSelect ());
		}
	}
	
	void FireOpenClose ()
	{
		if (OnOpenClose != null)
			OnOpenClose ();
	}
	
	protected void RenameValueChangeHandler (string s)
	{
		if (model != null)
			model.inputNameString = s;
	}
	
	public override void BeforeRelease ()
	{
		// Commits a pending rename before the view is released.
		if (model != null && model.IsRenameView) {
			FireOnRenameFinished (inputField.text);
		}
	}
	
	protected void RenameFinishedHandler (string s)
	{
		// Unity cannot start a coroutine on an inactive object, so the event fires directly in
		// that case.
		if (gameObject.activeSelf) {
			StartCoroutine (DeferredCallBack (s));
		} else {
			FireOnRenameFinished (s);
		}
	}
	
	IEnumerator DeferredSelect ()
	{
		yield return null;
		if (gameObject != null && model != null && model.IsRenameView) {
			inputField.ActivateInputField ();
		}
	}

	IEnumerator DeferredCallBack (string s)
	{
		yield return null;
		FireOnRenameFinished (s);
	}
	
	protected void FireOnRenameFinished (string s)
	{
		if (OnRenameFinished != null)
			OnRenameFinished (s);
	}
}
