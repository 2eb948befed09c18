/*
 * Lets the user pick one of nine condition values from a dropdown, with one serialized button for
 * each value. InitButtons runs in Awake and maps each value to its button. It then registers every
 * button in a SmartHoverActionList, so a click raises OnUserSelectedItem with that button's value.
 * A click does not change the label: the owner has to call RefreshValueView with the chosen value
 * for it to show. Captions come from localized text, and RefreshLocale rewrites both the label and
 * every button caption. Opening the dropdown repositions it and raises OnInteracted, and input
 * reaches the action list through Consume.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Evvirel.Clashes;
using ui6;

namespace ClashDetection.IssueAutomation.Advanced
{
	public class ConditionTypePickerDropdown : DropdownWithCanvas, input2.IInteractableConsumer, input2.IToggleConsumer, input2.IConsumer
	{
		[Header("ConditionTypePicker Dropdown")]
		[SerializeField] private RectTransform buttonAreaRT;
		[SerializeField] private RectTransform dropdownRT;
		[SerializeField] private RectTransform constraintRT;
		[SerializeField] private SmartHoverTextButton anyObjectBtn;
		[SerializeField] private SmartHoverTextButton anyObjectABtn;
		[SerializeField] private SmartHoverTextButton anyObjectBBtn;
		[SerializeField] private SmartHoverTextButton noObjectsBtn;
		[SerializeField] private SmartHoverTextButton noObjectsABtn;
		[SerializeField] private SmartHoverTextButton noObjectsBBtn;
		[SerializeField] private SmartHoverTextButton allObjectsBtn;
		[SerializeField] private SmartHoverTextButton allObjectsABtn;
		[SerializeField] private SmartHoverTextButton allObjectsBBtn;
		[SerializeField] private ZText valueLabel;
		/// <summary>
		/// Built in InitButtons during Awake and null before that, which RefreshButtonsView checks.
		/// Dictionary.Add throws on a repeated key, so each value may be added only once.
		/// </summary>
		private Dictionary<SAdvancedAutomationConditionEnum, SmartHoverTextButton> buttonsByValues;

		private SmartHoverActionList actionList;
		public event Action<SAdvancedAutomationConditionEnum> OnUserSelectedItem;

		/// <summary>
		/// The last value passed to RefreshValueView, kept so that RefreshLocale can rebuild the
		/// label caption in the new language. Until the first call it holds the enum's default.
		/// </summary>
		SAdvancedAutomationConditionEnum lastValue;
		protected override void Awake()
		{
			base.Awake();
			InitButtons();
		}

		private void InitButtons()
		{
			buttonsByValues = new Dictionary<SAdvancedAutomationConditionEnum, SmartHoverTextButton>();
			buttonsByValues.Add(SAdvancedAutomationConditionEnum.AnyObject, anyObjectBtn);
			buttonsByValues.Add(SAdvancedAutomationConditionEnum.AnyObjectA, anyObjectABtn);
			buttonsByValues.Add(SAdvancedAutomationConditionEnum.AnyObjectB, anyObjectBBtn);
			buttonsByValues.Add(SAdvancedAutomationConditionEnum.NoObjects, noObjectsBtn);
			buttonsByValues.Add(SAdvancedAutomationConditionEnum.NoObjectsA, noObjectsABtn);
			buttonsByValues.Add(SAdvancedAutomationConditionEnum.NoObjectsB, noObjectsBBtn);
			buttonsByValues.Add(SAdvancedAutomationConditionEnum.AllObjects, allObjectsBtn);
			buttonsByValues.Add(SAdvancedAutomationConditionEnum.AllObjectsA, allObjectsABtn);
			buttonsByValues.Add(SAdvancedAutomationConditionEnum.AllObjectsB, allObjectsBBtn);

			actionList = new SmartHoverActionList();
			foreach (var pair in buttonsByValues)
			{
				// Each lambda captures its own copy of the key, so clicking noObjectsABtn raises
				// OnUserSelectedItem with NoObjectsA.
				var data = pair.Key;
				var btn = pair.Value;
				actionList.Add(btn, () => OnUserSelectedItem?.Invoke(data));
			}
			// Captions are set once here; later language changes reach the buttons only through
			// RefreshLocale.
			this.RefreshButtonsView();
		}

		/// <summary>
		/// Updates only the closed-state label; the buttons inside the dropdown keep their
		/// captions.
		/// </summary>
		public void RefreshValueView(SAdvancedAutomationConditionEnum value)
		{
			this.lastValue = value;
			var caption = GetValueCaption(value);
			this.valueLabel.text = caption;
		}
		public void RefreshLocale()
		{
			this.RefreshValueView(lastValue);
			this.RefreshButtonsView();
		}

		private void RefreshButtonsView()
		{
			if (buttonsByValues != null)
			{
				foreach (var pair in buttonsByValues)
				{
					var value = pair.Key;
					var btn = pair.Value;
					var caption = this.GetValueCaption(value);
					btn.SetCaption(caption);
				}
			}
		}

		/// <summary>
		/// Any value outside the nine cases leaves caption null, so the label or button is given
		/// null text.
		/// </summary>
		private string GetValueCaption(SAdvancedAutomationConditionEnum value)
		{
			string caption = null;
			switch (value)
			{
				case SAdvancedAutomationConditionEnum.AnyObject:
					caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AnyObject;
					break;
				case SAdvancedAutomationConditionEnum.AnyObjectA:
					caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AnyObjectA;
					break;
				case SAdvancedAutomationConditionEnum.AnyObjectB:
					caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AnyObjectB;
					break;
				case SAdvancedAutomationConditionEnum.NoObjects:
					caption = aux.UserText.IssueAutomation_Advanced_ConditionType_NoObjects;
					break;
				case SAdvancedAutomationConditionEnum.NoObjectsA:
					caption = aux.UserText.IssueAutomation_Advanced_ConditionType_NoObjectsA;
					break;
				case SAdvancedAutomationConditionEnum.NoObjectsB:
					caption = aux.UserText.IssueAutomation_Advanced_ConditionType_NoObjectsB;
					break;
				case SAdvancedAutomationConditionEnum.AllObjects:
					caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AllObjects;
					break;
				case SAdvancedAutomationConditionEnum.AllObjectsA:
					caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AllObjectsA;
					break;
				case SAdvancedAutomationConditionEnum.AllObjectsB:
					caption = aux.UserText.IssueAutomation_Advanced_ConditionType_AllObjectsB;
					break;
			}
			return caption;
		}

		public override bool Expanded
		{
			get => base.Expanded;
			set
			{
				base.Expanded = value;
				if (value)
				{
					// Repositioned on every open, so the list is placed against buttonAreaRT's
					// current location within constraintRT.
					this.RefreshDropdownPosition();
					OnInteracted?.Invoke();
				}
				else { actionList.ResetSelection(); }
			}
		}

		private void RefreshDropdownPosition()
		{
			DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, buttonAreaRT, constraintRT);
		}

		#region IInteractableConsumer

		public event Action OnInteracted;

		/// <summary>
		/// The consumer counts as active only while the dropdown is open.
		/// </summary>
		public bool IsActive => this.Expanded;

		public void Consume(input2.IReusableData inputData)
		{
			// The null check covers input that arrives before Awake has created the action list.
			this.actionList?.Consume(inputData);
		}

		public void Fill(input2.Input2Log log)
		{
			// The heading goes in first so that the action list's entries are logged under it.
			log.Add("ConditionTypePicker Dropdown");
			this.actionList?.Fill(log);
		}

		#endregion
	}
}
