/*
 * Drives a dialog that asks for the name of a new rights level and pre-fills it from the level in
 * Level. Showing and hiding are forwarded to the embedded MessageController, and hiding also
 * clears that controller and Level. Typed text is kept in NewName, written back to the input by
 * Refresh and passed to OnProceedClicked, with Proceed enabled only for a non-empty name.
 * Initialize must run once to connect the widgets.
 */
using System;
using project.settings;
using UnityEngine;
using UnityEngine.UI;

namespace ui5.rightslevel
{
	[Serializable]
	internal class NewNameController
	{
		[SerializeField]
		private Canvas canvas;

		[SerializeField]
		private InputField newNameElement;

		[SerializeField]
		private MessageController messageController;

		[SerializeField]
		private Button proceedElement;

		[SerializeField]
		private Button cancelElement;

		private IRightLevel _level;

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
				if (IsVisible != value)
				{
					canvas.enabled = value;
					// This reads the canvas state back, which equals the assigned value.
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
					// Example: an unmodified "Editor" is suggested as "Editor - Copy", while an
					// already changed HeaderModifieredName is used as it is; a null level gives an
					// empty name.
					_newName = ((_level != null) ? ((_level.HeaderModifieredName != _level.Header.Name) ? _level.HeaderModifieredName : (_level.HeaderModifieredName + " - Copy")) : string.Empty);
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
				newNameElement.text = NewName;
				// An empty or null name disables Proceed.
				proceedElement.interactable = !string.IsNullOrEmpty(NewName);
			}
		}

		public void Initialize()
		{
			newNameElement.onValueChanged.AddListener(UpdateName);
			proceedElement.onClick.AddListener(ProceedHandler);
			cancelElement.onClick.AddListener(CancelHandler);
		}

		private void DidAppear()
		{
			messageController.ViewWillAppear();
		}

		private void DidDisappear()
		{
			// The message view is told it disappeared before its content is cleared, and Level is
			// reset last so the same level can be assigned again and get a fresh suggestion.
			messageController.ViewDidDisappear();
			messageController.ClearView();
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
				// Sends the name as last typed, which Refresh kept non-empty while the button was
				// enabled.
				string newName = NewName;
				OnProceedClicked(newName);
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
