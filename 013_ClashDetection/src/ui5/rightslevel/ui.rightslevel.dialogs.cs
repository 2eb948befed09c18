/*
 * Drives the warning dialog shown before a rights level shared across users and projects is
 * edited, where the user either saves a renamed new level or edits the existing one in place. The
 * canvas's enabled flag is the visibility state: showing the dialog selects the New option, and
 * hiding it clears Level. Changing Level, the choice or the name calls Refresh, which writes to
 * the widgets only while the dialog is visible. Initialize must run once to wire widget events.
 * Proceed reports the typed name for New and an empty string for Edit.
 */
using System;
using aux;
using project.settings;
using UnityEngine;
using UnityEngine.UI;

namespace ui5.rightslevel
{
	[Serializable]
	internal class WarningEditController
	{
		private enum UserChoseEnum
		{
			/// <summary>
			/// None maps to selected item -1 in Refresh, so no radio button matches it.
			/// </summary>
			None = -1,
			New = 0,
			Edit = 1
		}

		[SerializeField]
		private Canvas canvas;

		[SerializeField]
		private ZText messageElement;

		[SerializeField]
		private RadioGroup5 userChoseGroup;

		[SerializeField]
		private CanvasGroup inputBlocker;

		[SerializeField]
		private InputField newNameElement;

		[SerializeField]
		private ZText titleEditRadioBtnElement;

		[SerializeField]
		private Button proceedElement;

		[SerializeField]
		private Button cancelElement;

		private IRightLevel _level;

		/// <summary>
		/// Starts as None, so the first DidAppear counts as a change and triggers Refresh.
		/// </summary>
		private WarningEditController.UserChoseEnum _userChose = WarningEditController.UserChoseEnum.None;

		private string _newName;

		public Action<string> OnProceedClicked;

		public Action OnCancelClicked;

		public bool IsVisible
		{
			get
			{
				return canvas.enabled;
			}
			set
			{
				// Comparing with the current canvas state keeps repeated assignments from
				// re-running the appear and disappear hooks.
				if (IsVisible != value)
				{
					canvas.enabled = value;
					if (IsVisible)
					{
						DidAppear();
					}
					else
					{
						DidDisappear();
					}
				}
			}
		}

		public IRightLevel Level
		{
			get
			{
				return _level;
			}
			set
			{
				if (_level != value)
				{
					_level = value;
					// Suggested name: if HeaderModifieredName "Viewer" equals Header.Name
					// "Viewer", it becomes "Viewer Copy"; a modified "Viewer 2" is kept as is; a
					// null level gives an empty name. The field is set directly so only one
					// Refresh follows.
					_newName = ((_level != null) ? ((_level.HeaderModifieredName != _level.Header.Name) ? _level.HeaderModifieredName : (_level.HeaderModifieredName + " Copy")) : string.Empty);
					Refresh();
				}
			}
		}

		private WarningEditController.UserChoseEnum UserChose
		{
			get
			{
				return _userChose;
			}
			set
			{
				if (_userChose != value)
				{
					_userChose = value;
					Refresh();
				}
			}
		}

		private string NewName
		{
			get
			{
				return _newName;
			}
			set
			{
				if (_newName != value)
				{
					_newName = value;
					Refresh();
				}
			}
		}

		public void Refresh()
		{
			if (IsVisible)
			{
				string localizedString = UserText.GetLocalizedString("You are about to edit the project level '{0}' which is assigned to {1} people across {2} projects throughout the license.You may probably want to contact your team members and figure out if this doesn't break the workflow. How do you wish to proceed?");
				// Placeholders are filled as {0} level name, {1} assigned users and {2} affected
				// projects, with empty and zero values when Level is null.
				string arg = (Level != null) ? Level.Header.Name : string.Empty;
				int arg2 = (Level != null) ? Level.NumberOfAssignedUsers : 0;
				int arg3 = (Level != null) ? Level.NumberOfAffectedProjects : 0;
				messageElement.text = string.Format(localizedString, arg, arg2, arg3);
				RadioGroup5 obj = userChoseGroup;
				long selectedItem;
				if (UserChose == WarningEditController.UserChoseEnum.None)
				{
					selectedItem = -1L;
				}
				else
				{
					selectedItem = (UserChose == WarningEditController.UserChoseEnum.New) ? 0L : 1L;
				}
				// In the default unchecked context, -1 cast to ulong wraps to ulong.MaxValue,
				// which is neither item 0 nor item 1.
				obj.SelectedItem = (ulong)selectedItem;
				string localizedString2 = UserText.GetLocalizedString("Edit '{0}' rights level and apply changes for all users");
				titleEditRadioBtnElement.text = string.Format(localizedString2, (Level != null) ? Level.Header.Name : string.Empty);
				// The name field only accepts input when New is chosen.
				inputBlocker.interactable = (UserChose == WarningEditController.UserChoseEnum.New);
				newNameElement.text = NewName;
				// Proceed is disabled only for New with an empty name, so Edit can always proceed.
				proceedElement.interactable = (UserChose != WarningEditController.UserChoseEnum.New || !string.IsNullOrEmpty(NewName));
			}
		}

		public void Initialize()
		{
			// Item id 0 means New, and any other id means Edit.
			userChoseGroup.OnItemWasClicked += delegate(ulong id)
			{
				UserChose = ((id == 0L) ? WarningEditController.UserChoseEnum.New : WarningEditController.UserChoseEnum.Edit);
			};
			// Every keystroke goes through UpdateName into NewName and Refresh, which writes the
			// same text back; the equality check in the NewName setter stops that echo from
			// looping.
			newNameElement.onValueChanged.AddListener(UpdateName);
			proceedElement.onClick.AddListener(ProceedHandler);
			cancelElement.onClick.AddListener(CancelHandler);
		}

		private void DidAppear()
		{
			// The setter calls Refresh only when the choice changes, so a dialog reopened with New
			// already set is not refreshed here.
			UserChose = WarningEditController.UserChoseEnum.New;
		}

		private void DidDisappear()
		{
			// Clearing Level lets the next assignment of the same level count as a change, so the
			// name is recomputed.
			Level = null;
		}

		private void UpdateName(string value)
		{
			NewName = value;
		}

		private void ProceedHandler()
		{
			if (OnProceedClicked != null)
			{
				// The empty string for Edit lets the receiver tell the two choices apart.
				string obj = (UserChose == WarningEditController.UserChoseEnum.New) ? NewName : string.Empty;
				OnProceedClicked(obj);
			}
		}

		private void CancelHandler()
		{
			if (OnCancelClicked != null)
			{
				OnCancelClicked();
			}
		}
	}
}
