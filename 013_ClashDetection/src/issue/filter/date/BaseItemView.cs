/*
 * Base for one selectable entry in a date-filter tab. A toggle button click raises
 * OnShouldBecomeSelected, and the tab then switches entries on or off through Toggle. Subclasses
 * supply the rule and may restrict HasValidData.
 */
using System;
using aux;
using UnityEngine;
using ui.common;
using ui6;

namespace issue.filter.date
{
	public abstract class BaseItemView : MonoBehaviour, ITogglable, IHasToggleState
	{
		[SerializeField]
		private ToggleButton toggleButton;

		// ----- RULE ----- //

		public abstract Date.Filter.IDateFilterRule TryGetRule();

		// ----- STATE ----- //

		public event Action OnShouldBecomeSelected;

		protected virtual void Awake()
		{
			toggleButton.clickCallback += OnClicked;
		}

		protected void DispatchShouldBecomeSelected()
		{
			OnShouldBecomeSelected?.Invoke();
		}

		protected virtual void OnClicked()
		{
			DispatchShouldBecomeSelected();
		}

		// ----- HAS DATA ----- //

		public virtual bool HasValidData
		{
			// Entries without input, such as fixed rules, are always valid.
			get { return true; }
		}

		// ----- TOGGLE ----- //

		public bool IsToggled
		{
			get { return toggleButton.IsOn; }
		}

		public virtual void Toggle(bool state)
		{
			if (state)
			{
				toggleButton.On();
			}
			else
			{
				toggleButton.Off();
			}
		}
	}
}
