/*
 * Edits a stamp's abbreviation while showing a live preview of the stamp in its color. Refresh
 * fills the field and preview from RefreshData, stores the callback and the duplicate checker, and
 * focuses the field. Each edit is passed through StampsHelper.CheckABR and written back before the
 * preview updates. Return, by button or Enter, checks that the value is not empty and is not
 * already taken unless it equals the value given at refresh. On success it reports the value;
 * otherwise it shows a message.
 */
using System;
using ui;
using ui.common;
using ui.text;
using UnityEngine;

namespace info
{
	[RequireComponent(typeof(iGUI.iGUIElement))]
	public class GUIStampTemplateEditABR : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, input2.IConsumer, IRefreshableBy<GUIStampTemplateEditABR.RefreshData>, IClearable
	{
		/// <summary>
		/// title is the starting abbreviation. stampExistsChecker must be set for the duplicate
		/// check in OnReturnClicked to work.
		/// </summary>
		public struct RefreshData
		{
			public string title;
			public markup.ColorTypeEnum colorEnum;
			public IStampExistsChecker stampExistsChecker;
			public Action<string> OnReturn;
		}

		[Header("Core")]
		[SerializeField] iGUI.iGUIElement container = null;
		[SerializeField] Element returnButton;
		[SerializeField] OnelineField textField;

		[Header("Stamp")]
		[SerializeField] Element stampWhite;
		[SerializeField] Element stampStrokeAndText;

		[Header("Message")]
		[SerializeField] iGUI.iGUIElement messageContainer;
		[SerializeField] iGUI.iGUILabel messageElement;

		private IStampExistsChecker stampExistsChecker;
		/// <summary>
		/// The abbreviation given at refresh. Returning it unchanged passes the duplicate check,
		/// even though it already exists.
		/// </summary>
		private string lastRefreshedAbr;

		public event Action<string> OnReturn;

		private void Awake()
		{
			returnButton.clickCallback += OnReturnClicked;
			// Pressing Enter in the field returns, exactly like the button.
			textField.enterKeyCallback += (a) => OnReturnClicked();
			textField.valueChangeCallback += NameInput_TitleChanged;
		}

		bool input2.IToggleConsumer.IsActive
		{
			get
			{
				return false;
			}
		}

		void input2.IConsumer.Consume(input2.IReusableData inputData)
		{
		}

		void input2.IConsumer.Fill(input2.Input2Log log)
		{
		}

		public bool IsOpen()
		{
			return container.enabled;
		}

		void IRefreshableBy<GUIStampTemplateEditABR.RefreshData>.Refresh(GUIStampTemplateEditABR.RefreshData data)
		{
			var title = data.title;
			lastRefreshedAbr = title;
			textField.Value = title;

			OnReturn = data.OnReturn;
			stampExistsChecker = data.stampExistsChecker;

			SetStampText(title);
			SetStampColor(data.colorEnum);

			// Any message from an earlier attempt is hidden.
			messageContainer.enabled = false;

			FocusOnText();
		}

		private void SetStampText(string value)
		{
			stampStrokeAndText.label.text = value;
			// Example: "AB", with 2 characters, gets size 14 bold; "ABC", with 3, gets size 9
			// black. value must be non-null.
			stampStrokeAndText.Style.fontSize = value.Length > 2 ? 9 : 14;
			stampStrokeAndText.Style.font = value.Length > 2 ? FontsDef.RobotoBlack : FontsDef.RobotoBold;
		}

		private void SetStampColor(markup.ColorTypeEnum colorType)
		{
			Color value = ColorsDef.ConvertToColor(colorType);
			// The extra white element is shown only for White. The label and background both take
			// the converted color.
			stampWhite.enabled = colorType == markup.ColorTypeEnum.White;
			stampStrokeAndText.labelColor = value;
			stampStrokeAndText.backgroundColor = value;
		}

		private void NameInput_TitleChanged(TextControl textInput)
		{
			var checkedAbr = StampsHelper.CheckABR(textInput.Value);
			// The normalized text replaces what was typed, and the preview shows that same text.
			textInput.ValueSilent = checkedAbr;
			SetStampText(checkedAbr);
			// Editing hides the validation message.
			messageContainer.enabled = false;
		}

		void IClearable.Clear()
		{
			OnReturn = null;

			// Clears the field and the preview text in one assignment.
			stampStrokeAndText.label.text = textField.Value = string.Empty;

			stampExistsChecker = null;
			lastRefreshedAbr = null;
			messageContainer.enabled = false;
		}

		private void FocusOnText()
		{
			textField.focus();
		}

		public void ToggleVisible(bool visible)
		{
			container.enabled = visible;
		}

		private void OnReturnClicked()
		{
			var abrValue = textField.Value;
			string message = null;
			// Emptiness is checked first, so the checker is not consulted for an empty value.
			// After Clear the checker is null until the next Refresh.
			if (string.IsNullOrEmpty(abrValue))
				message = aux.UserText.StampTypeAbrRequired;
			else if (stampExistsChecker.IsExistsAbreviation(abrValue) && abrValue != lastRefreshedAbr)
				message = aux.UserText.StampTypeAbrAlreadyExists;

			// The value is reported only when no message was produced and a listener exists.
			// Otherwise the message area is shown.
			if (string.IsNullOrEmpty(message) && OnReturn != null)
			{
				OnReturn(abrValue);
			}
			else
			{
				messageContainer.enabled = true;
				messageElement.label.text = message;
			}
		}
	}
}
