/*
 * Dropdown with three two-state buttons for case, character-width and diacritic matching in string
 * conditions. Clicks arrive through a SmartHoverActionList, which also takes input through
 * Consume. Each click raises OnToggleConditionFlagState and then flips the button. The buttons
 * show match states while the condition flags mean ignore, so GetConditionFlagState returns the
 * opposite of each button's state. Opening the dropdown repositions it against its button and
 * raises OnInteracted; closing resets the hover selection.
 */
using aux;
using input2;
using System;
using ui6;
using UnityEngine;
using static ralveto.Project.Props5.Search;
using static FindItems.FindItemsGlobalFlagsDropdown;
using PropertyCondition = ralveto.Project.Props5.Search.PropertyCondition;

namespace FindItems
{
	public class FindItemsGlobalFlagsDropdown : DropdownWithCanvas, IInteractableConsumer
	{
		[Header("Find Items Global Flags")]
		[SerializeField] private RectTransform buttonAreaRT = default;
		[SerializeField] private RectTransform dropdownRT = default;
		[SerializeField] private RectTransform constraintRT = default;

		[SerializeField] private MultiStateBtn matchCaseBtn = default;
		[SerializeField] private MultiStateBtn matchCharacterWidthsBtn = default;
		[SerializeField] private MultiStateBtn matchDiacriticsBtn = default;

		private SmartHoverActionList actionList;

		public bool IsActive => Expanded;

		public event Action OnInteracted;
		public event Action<PropertyCondition.FlagsEnum, FlagState> OnToggleConditionFlagState;
		
		protected override void Awake()
		{
			base.Awake();

			// actionList exists only after Awake, and Consume and Fill rely on it.
			InitButtons();
		}

		private void InitButtons()
		{
			actionList = new SmartHoverActionList();

			actionList.Add(matchCaseBtn.smartHoverButton, MatchCaseBtn_OnClick);
			actionList.Add(matchCharacterWidthsBtn.smartHoverButton, MatchCharWidthsBtn_OnClick);
			actionList.Add(matchDiacriticsBtn.smartHoverButton, MatchDiacritics_OnClick);
		}

		public void SetState(FlagState matchCase, FlagState matchCharWidths, FlagState matchDiacritics)
		{
			matchCaseBtn.SetState(matchCase);
			matchCharacterWidthsBtn.SetState(matchCharWidths);
			matchDiacriticsBtn.SetState(matchDiacritics);
		}

		public FlagState GetConditionFlagState(PropertyCondition.FlagsEnum singleFlag)
		{
			// Flags other than the three string-matching ones return NONE.
			var state = FlagState.NONE;

			switch (singleFlag)
			{
				case PropertyCondition.FlagsEnum.IgnoreStringValueCase:
					state = matchCaseBtn.State.GetOpposite();
					break;
				case PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths:
					state = matchCharacterWidthsBtn.State.GetOpposite();
					break;
				case PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics:
					state = matchDiacriticsBtn.State.GetOpposite();
					break;
			}

			return state;
		}

		private void MatchCaseBtn_OnClick()
		{
			ToggleFlagStateByClick(PropertyCondition.FlagsEnum.IgnoreStringValueCase, matchCaseBtn);
		}

		private void MatchCharWidthsBtn_OnClick()
		{
			ToggleFlagStateByClick(PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths, matchCharacterWidthsBtn);
		}

		private void MatchDiacritics_OnClick()
		{
			ToggleFlagStateByClick(PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics, matchDiacriticsBtn);
		}

		private void ToggleFlagStateByClick(PropertyCondition.FlagsEnum singleFlag, MultiStateBtn button)
		{
			// Raised before the flip, so handlers receive the old button state, and reading
			// button.State inside a handler also still gives the old value.
			OnToggleConditionFlagState?.Invoke(singleFlag, button.State);
			button.SetState(button.State.GetOpposite());
		}

		// IConsumer, IToggleConsumer impl
		public void Consume(IReusableData inputData)
		{
			actionList.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Global Flags Dropdown");
			actionList.Fill(log);
		}

		public override bool Expanded
		{
			get => base.Expanded;
			set
			{
				base.Expanded = value;

				if (value)
				{
					// Positioning runs only on opening, using the layout at that moment.
					DropdownOpener.UpdatePositionBySquareButton(dropdownRT, buttonAreaRT, constraintRT);

					OnInteracted?.Invoke();
				}
				else
				{
					actionList.ResetSelection();
				}
			}
		}

		/// <summary>
		/// Pairs the visual multi-state button with the hover button that receives clicks through
		/// the action list.
		/// </summary>
		[Serializable]
		public class MultiStateBtn
		{
			[SerializeField] private MultiStateButton6 multiStateButton = default;
			[SerializeField] public SmartHoverTextButton smartHoverButton = default;

			public FlagState State { get; private set; }

			public void SetState(FlagState state)
			{
				this.State = state;
				// The enum's numeric value is used as the button's state index, so FlagState
				// members must line up with the states configured on the button.
				int currentlySelectedIndex = (int)state;

				multiStateButton.SetState(currentlySelectedIndex);
			}
		}
	}
}
