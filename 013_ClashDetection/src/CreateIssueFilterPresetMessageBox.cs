/*
 * Dialog for saving issue filters as a preset, either under a new name or over an existing preset
 * picked from a dropdown. Open stores the three callbacks, shows the window in create mode and
 * fills the dropdown, and the two toggles switch modes through ToggleView. Create, update and
 * close each hide and reset the window through ClearAndClose before calling their callback. Escape
 * and Return are handled as input triggers while the window is active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui;
using ui.text;
using ui.common;
using issue;
using input2;

public class CreateIssueFilterPresetMessageBox : MonoBehaviour, IToggleConsumer
{
   [SerializeField]
   public iGUIElement container;

   [SerializeField]
   private Element closeBtn;
   [SerializeField]
   private ToggleButton createNewPresetToggle;
   [SerializeField]
   private ToggleButton updateExistingPresetToggle;

   [SerializeField]
   private iGUIElement containerInput;
   [SerializeField]
   private OnelineField newNameInput;

   [SerializeField]
   private iGUIElement containerDropDown;
   [SerializeField]
   private PresetsCoreDropDown dropdown;

   [SerializeField]
   Element updateBtn;
   [SerializeField]
   Element createBtn;

   [SerializeField]
   Element blocker;

   private int dropDownVisibleItems = 6;
   private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

   private Action OnCancel;
   private Action<PresetCore> OnUpdate;
   private Action<string> OnCreateNew;

   /// <summary>
   /// Write-only: enables or disables the whole container and mirrors the state into VisibleProp;
   /// IsActive reads the container state back.
   /// </summary>
   private bool IsVisible
   {
      set
      {
         container.setEnabled(value);
         VisibleProp.Value = value;
      }
   }
   
   public bool IsActive => container.enabled;

   private void Awake()
   {
      // Escape acts like the close button; Return runs the create action, but only while the name
      // input is shown, that is in create mode.
      triggers = new List<TriggerData>()
      {
         TriggerData.Generate(
            closeBtn,
            new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
         ),
         new TriggerData(
            "HandleInputEnter",
            () => { HandleEnterClick(); },
            () => containerInput.enabled,
            new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)
         ),
      };
      
      blocker.clickCallback += () => { };
      closeBtn.clickCallback += CloseBtn_clickCallback;

      createBtn.clickCallback += HandleEnterClick;
      updateBtn.clickCallback += UpdateBtn_clickCallback;

      newNameInput.valueChangeCallback += HandleInputValueChanged;

      createNewPresetToggle.clickCallback += CreateNewPresetToggle_clickCallback;
      updateExistingPresetToggle.clickCallback += UpdateExistingPresetToggle_clickCallback;

      iGUIHelper.RegisterIGUIMsg(VisibleProp, msg: true, client: this);
   }

   /// <summary>
   /// The input is cleared on each open so the create button starts disabled, and with an empty
   /// list the update toggle is made passive since there is nothing to update.
   /// </summary>
   public void Open(List<PresetCore> elements,
	   int elementIndexForDefaultUpdate,
	   Action OnCancel, Action<PresetCore> OnUpdate, Action<string> OnCreateNew)
   {
      this.OnCancel = OnCancel;
      this.OnUpdate = OnUpdate;
      this.OnCreateNew = OnCreateNew;

      IsVisible = true;
      ToggleView(true);

      newNameInput.Value = string.Empty;
      UpdateCrateBtnInteractable();

      updateExistingPresetToggle.Passive = elements.Count == 0;

      dropdown.Refresh(elements, dropDownVisibleItems, elementIndexForDefaultUpdate, true);

      newNameInput.focus();
   }

   private void UpdateExistingPresetToggle_clickCallback()
   {
      ToggleView(false);
   }
   private void CreateNewPresetToggle_clickCallback()
   {
      ToggleView(true);
   }

   private void ClearAndClose()
   {
      newNameInput.unFocus();

      dropdown.Expanded = false;
      dropdown.Clear();

      IsVisible = false;
   }

   private void HandleInputValueChanged(TextControl txc)
   {
      UpdateCrateBtnInteractable();
   }

   private void UpdateCrateBtnInteractable()
   {
      // An empty name disables creation; HandleEnterClick checks this flag for both Return and the
      // create button.
      createBtn.Interactable = newNameInput.Value != string.Empty;
   }

   private void CloseBtn_clickCallback()
   {
      ClearAndClose();
      
      OnCancel();
   }

   private void UpdateBtn_clickCallback()
   {
      // The selection is read before ClearAndClose, which clears the dropdown.
      var selected = dropdown.SelectedItem;
      ClearAndClose();

      if (selected != null)
      {
         OnUpdate(selected);
      }
      else
      {
         Debug.LogError("this is not supported beh");
         OnCreateNew("New Preset Name");
      }
   }

   private void HandleEnterClick()
   {
      if (createBtn.Interactable)
      {
         // Only a non-empty name gets here; it is read before the window closes.
         var name = newNameInput.Value;
         ClearAndClose();

         OnCreateNew(name);
      }
   }
   
   private void ToggleView(bool createNew)
   {
      // Keeps the two modes exclusive: exactly one toggle is on, and only that mode's field and
      // button are enabled.
      createNewPresetToggle.CurrentState = createNew ? ToggleButton.State.toggled : ToggleButton.State.notToggled;
      updateExistingPresetToggle.CurrentState = createNew ? ToggleButton.State.notToggled : ToggleButton.State.toggled;

      containerInput.setEnabled(createNew);
      containerDropDown.setEnabled(!createNew);

      createBtn.setEnabled(createNew);
      updateBtn.setEnabled(!createNew);
   }
   
   #region input2
   private List<TriggerData> triggers;

   public void Consume(IReusableData inputData)
   {
      Strategy.Consume(inputData, triggers);
      // After the triggers run, all input is marked consumed so nothing behind the dialog reacts.
      inputData.ConsumeAllData();
   }

   public void Fill(Input2Log log)
   {
      log.Add("CreateIssueFilterPresetMessageBox");
      TriggerData.Fill(log, triggers, true);
   }
   #endregion
}
