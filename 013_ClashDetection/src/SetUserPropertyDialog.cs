/*
 * Modal dialog for user properties: adding one to entities or to an entity's category, renaming a
 * category or property, changing a value, or creating a free-standing property. Each public entry
 * builds a UserProps mode around the shared pickers and calls Open. The mode supplies captions and
 * decides whether OK is allowed; the dialog refreshes its common controls whenever the mode
 * reports a selection change. OK commits through the mode, then either restarts with a copy of the
 * mode or closes. Closing reports whether anything was committed.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using input2.tools;
using UnityEngine;
using UnityEngine.UI;
using ui6;

public class SetUserPropertyDialog : MonoBehaviour, IGestureHandler, IToggleConsumer, IEditPropertyWindow
{
	/// <summary>
	/// Visibility flag. Its change handler enables the canvas, and the flag is also handed to
	/// iGUIHelper.RegisterUI5Msg.
	/// </summary>
	private EventedProperty<bool> IsVisibleProp = new EventedProperty<bool>(false);

	private ConsumersQueueOrederedByInteractions queue = new ConsumersQueueOrederedByInteractions("Set User Property Dialog");
	private List<TriggerData> triggers = new List< TriggerData>();

	[SerializeField] private Canvas canvas;
	[SerializeField] private Text titleLabel;
	[SerializeField] private UserCategoryPicker categoryPicker;
	[SerializeField] private UserPropertyPicker propertyPicker;
	[SerializeField] private DataTypePicker dataTypePicker;
	[SerializeField] private ValuePicker valuePicker;
	[SerializeField] private ToggleButton6 createAnotherTgl;
	[SerializeField] private ZText createAnotherLabel;

	[SerializeField] private Button cancelBtn;

	[SerializeField] private Button okBtn;
	[SerializeField] private ZText okBtnLabel;

	[SerializeField] private ZText finalErrorLabel;

	/// <summary>
	/// Set by the first successful commit after Open and reported to onClose. It stays true through
	/// create-another restarts.
	/// </summary>
	private bool hasMadeChangesToData;
	private Action<bool> onClose;
	private UserProps.IMode currentMode = null;


	private void Awake()
	{
		IsVisibleProp.OnChanged += IsVisibleProp_OnChanged;
		iGUIHelper.RegisterUI5Msg (IsVisibleProp);

		// Registered as an input blocker once for the whole lifetime. The gesture handlers below
		// decide on each call from IsActive.
		LSingleton<Input2>.Instance.RegisterBlocker(this);

		cancelBtn.onClick.AddListener(CancelBtn_OnClick);
		
		okBtn.onClick.AddListener(OkBtn_OnClick);

		createAnotherTgl.OnClick.AddListener(CreateAnotherTgl_OnClick);

		InitHotkeys ();

		categoryPicker.gameObject.SetActive (false);
		propertyPicker.gameObject.SetActive (false);
		dataTypePicker.gameObject.SetActive (false);
		valuePicker.gameObject.SetActive (false);
		finalErrorLabel.gameObject.SetActive (false);
		
		// Starts in MinimizedMode, so a mode is present from the start.
		SetMode (new UserProps.MinimizedMode ());
		RefreshCommonControlsState ();
	}


	public void CreateNewPropertyForEntities (List<ralveto.Project.Props5.EntityID> entities, Action<bool> hasAnyChangesCallback)
	{
		var mode = new UserProps.AddPropertyMode (
			entities,
			categoryPicker, propertyPicker, dataTypePicker, valuePicker, finalErrorLabel, null
		);
		
		Open (mode, hasAnyChangesCallback);
	}


	public void CreateNewPropertyForEntitysCategory (List<ralveto.Project.Props5.EntityID> entities, ralveto.Project.Props5.Search.PropertyCondition.NameType categoryNameType, Action<bool> hasAnyChangesCallback)
	{
		var mode = new UserProps.AddPropertyMode (
			entities,
			categoryPicker, propertyPicker, dataTypePicker, valuePicker, finalErrorLabel, categoryNameType
		);
		
		Open (mode, hasAnyChangesCallback);
	}


	public void RenameCategory(ralveto.Project.Props5.Search.PropertyCondition.NameType categoryNameType)
	{
		var mode = new UserProps.RenameCategoryMode (
			categoryNameType,
			categoryPicker, finalErrorLabel
		);

		// No callback is passed here, so renames do not report whether data changed.
		Open(mode, null);
	}


	public void RenameProperty (ralveto.db.UserAttrib attrib)
	{
		var mode = new UserProps.RenamePropertyMode (
			attrib,
			categoryPicker, propertyPicker, dataTypePicker, finalErrorLabel
		);
		
		Open(mode, null);
	}


	public void ChangePropertyValue (List<ralveto.Project.Props5.EntityID> entities, ralveto.Project.Props5.AttribValue attribValue, Action<bool> hasAnyChangesCallback)
	{
		var mode = new UserProps.ChangePropertyValueMode (
			entities, attribValue,
			categoryPicker, propertyPicker, dataTypePicker, valuePicker, finalErrorLabel
		);
		
		Open (mode, hasAnyChangesCallback);
	}


	public void CreateNewProperty ()
	{
		var mode = new UserProps.CreateNewPropertyMode (
			categoryPicker, propertyPicker, dataTypePicker, finalErrorLabel
		);
		
		Open (mode, null);
	}


	/// <summary>
	/// The old mode is unsubscribed and deactivated before the new one is activated, so a stale
	/// mode cannot trigger refreshes. The controls are refreshed last, to match the new mode.
	/// </summary>
	private void SetMode(UserProps.IMode newMode)
	{
		var oldMode = currentMode;
		if (oldMode != null)
		{
			oldMode.OnUserSelectionChanged -= Mode_OnUserSelectionChanged;
			oldMode.Deactivate ();
		}

		currentMode = newMode;
		if (newMode != null)
		{
			newMode.OnUserSelectionChanged += Mode_OnUserSelectionChanged;
			newMode.Activate ();
		}

		RefreshCommonControlsState ();
	}


	private void Mode_OnUserSelectionChanged()
	{
		RefreshCommonControlsState ();
	}


	private void RefreshCommonControlsState()
	{
		// Each caption has a fallback for when there is no mode or the mode gives none. OK stays
		// disabled unless the mode allows a commit, and the create-another toggle is shown only
		// when the mode allows it.
		titleLabel.text = currentMode?.TitleCaption ?? UserText.SetUserProperty;
		okBtnLabel.text = currentMode?.CommitBtnCaption ?? UserText.OK;
		createAnotherLabel.text = currentMode?.CreateAnotherCaption ?? string.Empty;
		okBtn.interactable = currentMode != null && currentMode.AllowCommitChanges;
		createAnotherTgl.gameObject.SetActive (currentMode != null && currentMode.AllowCreateAnother);
	}


	/// <summary>
	/// Calling Open while the dialog is already open replaces the mode and callback; the previous
	/// callback is not invoked.
	/// </summary>
	private void Open (UserProps.IMode newMode, Action<bool> hasAnyChangesCallback)
	{
		hasMadeChangesToData = false;

		onClose = hasAnyChangesCallback;

		IsVisibleProp.Value = true;
		SetMode(newMode);
	}


	/// <summary>
	/// Hides first, then parks in MinimizedMode, then calls the stored callback once with the
	/// change flag and drops it. For example, two commits in create-another mode followed by Cancel
	/// report true.
	/// </summary>
	private void Close ()
	{
		IsVisibleProp.Value = false;
		SetMode (new UserProps.MinimizedMode ());

		onClose?.Invoke(hasMadeChangesToData);
		onClose = null;
	}


	private void CreateAnotherTgl_OnClick ()
	{
		createAnotherTgl.SetState(!createAnotherTgl.IsOn.Value);
	}

	private void CancelBtn_OnClick ()
	{
		Close();
	}


	private void OkBtn_OnClick()
	{
		if (currentMode != null)
		{
			// A failed commit leaves the dialog open in the same mode.
			var changesWasApplyed = currentMode.TryCommitChanges();
			if (changesWasApplyed)
			{
				hasMadeChangesToData = true;

				if (currentMode.AllowCreateAnother && createAnotherTgl.IsOn.Value)
				{
					// With create-another on, the committed mode is replaced by a fresh copy
					// holding the same initial data, and the dialog stays open for the next entry.
					var newModeWithSameInitialData = currentMode.CreateCopyWithSameInitialData ();
					SetMode (newModeWithSameInitialData);
				}
				else
				{
					Close ();
				}
			}
		}
	}


	private void IsVisibleProp_OnChanged(bool visible)
	{
		if (visible)
		{
			HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
		}

		canvas.enabled = visible;
	}


	public bool IsActive
	{
		get { return IsVisibleProp.Value; }
	}


	private void InitHotkeys ()
	{
		queue.Register (categoryPicker);
		queue.Register (propertyPicker);
		queue.Register (dataTypePicker);

		// Return presses the OK button through this trigger.
		triggers.Add(
			TriggerData.Generate(okBtn,
			new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)
			)
		);
	}


	/// <summary>
	/// The picker queue gets the input first, then the hotkey triggers. ConsumeAllData runs last,
	/// so the input ends with the dialog.
	/// </summary>
	public void Consume (IReusableData inputData)
	{
		queue.Consume (inputData);
		Strategy.Consume (inputData, triggers);

		inputData.ConsumeAllData();
	}


	public void Fill (Input2Log log)
	{
		queue.Fill (log);
		TriggerData.Fill (log, triggers, true);
	}


	// Handle all events over itself
	public bool BlockMouseDown (Vector2 mouse) {return IsActive;}
	
	/// <summary>
	/// Every query returns IsActive, so the dialog claims all pointer input while shown and none
	/// while hidden. Drag updates are ignored.
	/// </summary>
	public bool Click (Vector2 mouse) {return IsActive;}
	
	public bool DoubleClick (Vector2 mouse) {return IsActive;}
	
	public bool Press (Vector2 mouse) {return IsActive;}

	public bool Hover (Vector2 mouse) {return IsActive;}
	
	public bool DragStart (Vector2 mouseFrom, Vector2 delta) {return IsActive;}

	public void Drag (Vector2 mouseFrom, Vector2 delta) {}
	public void FinishDrag () {}
	
	public bool Wheel (Vector2 center, float value) {return IsActive;}
	
	public bool ZoomGesture (Vector2 center, float value) {return IsActive;}
}
