/*
 * Handles multi-selection over a shared list of set presenters. Plain, Shift and Ctrl clicks,
 * toggle clicks, Ctrl+A and the up/down arrows change which presenters are selected. After each
 * change the OK button is enabled only while at least one presenter is selected. selectionPivot is
 * the index that Shift ranges and arrow moves start from, with -1 meaning none yet. Keyboard input
 * reaches the hotkeys and arrow handler only through Consume, and OK raises
 * OnEndSelectionRequested with the selected sets in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using input2;
using vim;
using ui6;

namespace AppSetPicker
{
	public class MultipleSelectMode : IMode
	{
		private List<SetPresenter> presenters;
		private EventedProperty<bool> buttonOkInteractable;
		private Action <SetPresenter> scrollToPresenterAction;
		private int selectionPivot = -1;
		private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();
		private SearchSetPickerComponent.MultistateCheckbox mainCheckbox;
		private List<TriggerData> triggers;

		public event Action<List<AppearSet>> OnEndSelectionRequested;
		public bool CanEndWithOkButton => true;

		public MultipleSelectMode(List<SetPresenter> presenters, EventedProperty<bool> buttonOkInteractable, Action<SetPresenter> scrollToPresenterAct)
		{
			this.scrollToPresenterAction = scrollToPresenterAct;
			this.presenters = presenters;
			this.buttonOkInteractable = buttonOkInteractable;
			// Reset first, then RefreshSelection recomputes it in case presenters arrive already
			// selected.
			this.buttonOkInteractable.Value = false;

			this.InitHotkeys();

			this.RefreshSelection();
		}

		public void Activate()
		{
		}

		public void Deactivate()
		{
		}

		public void PresenterClicked(SetPresenter presenter)
		{
			var useShift = InputHelper.IsAnyShiftPressed;
			var keepPrevSelection = InputHelper.IsAnyControlPressed;
			if (!keepPrevSelection)
			{
				this.ClearSelection(false);// без обновления (чтобы не было лишних перерисовок - будет ниже)
			}

			// A Shift range leaves the pivot where it was, so further Shift clicks extend from the
			// same anchor.
			if (useShift)
			{
				this.ShiftSelection(presenter);
			}
			else
			{
				presenter.SetIsSelected(true);
				this.selectionPivot = presenters.IndexOf(presenter);
			}

			this.RefreshSelection();
		}

		/// <summary>
		/// Flips only this presenter and keeps the others, whether or not Ctrl is held.
		/// </summary>
		public void PresenterToggleClicked(SetPresenter presenter)
		{
			var useShift = InputHelper.IsAnyShiftPressed;
			if (useShift)
			{
				this.ShiftSelection(presenter);
			}
			else
			{
				presenter.SetIsSelected(!presenter.IsSelected);
				this.selectionPivot = presenters.IndexOf(presenter);
			}
			this.RefreshSelection();
		}

		private void ShiftSelection(SetPresenter presenter)
		{
			int index = presenters.IndexOf(presenter);
			// Both ends are clamped into the list, so with no pivot (-1) the range starts at 0.
			// Example: pivot 2 and clicked index 5 select 2 through 5, while clicked index 1
			// selects 1 through 2.
			int minIndex = Mathf.Clamp(Mathf.Min(index, this.selectionPivot), 0, presenters.Count - 1);
			int maxIndex = Mathf.Clamp(Mathf.Max(index, this.selectionPivot), 0, presenters.Count - 1);
			for (int i = minIndex; i <= maxIndex; i++)
			{
				presenters[i].SetIsSelected(true);
			}
		}

		private void ClearSelection(bool refreshSelection)
		{
			presenters.ForEach(p => p.SetIsSelected(false));
			if (refreshSelection)
			{
				this.RefreshSelection();
			}
		}

		private void RefreshSelection()
		{
			this.buttonOkInteractable.Value = presenters.Any(p => p.IsSelected);
		}

		private List<AppearSet> GetSelectedSets()
		{
			var selAppSets = new List<AppearSet>();
			foreach (var presenter in this.presenters)
			{
				if (presenter.IsSelected)
				{
					selAppSets.Add(presenter.AppSet);
				}
			}

			return selAppSets;
		}

		public void ButtonOkClickHandler()
		{
			this.OnEndSelectionRequested?.Invoke(this.GetSelectedSets());
		}

		private void InitHotkeys()
		{
			this.triggers = new List<TriggerData>
			{
				new TriggerData
				(
					"Select all",
					this.SelectAll,
					new HotKeyConfig(KeyCode.A, HotkeyOptions.FullMatch_Blocker_NotLetter, KeyCode.LeftControl)
				)
			};

			this.verticalArrowsConsumer.HandleArrow += this.VerticalArrowsHandler;
		}

		/// <summary>
		/// Adds to the current selection instead of replacing it, and skips presenters that are not
		/// interactable or are filtered.
		/// </summary>
		private void SelectAll()
		{
			foreach (var presenter in this.presenters)
			{
				if (this.CanSelectPresenter(presenter))
				{
					presenter.SetIsSelected(true);
				}
			}
			this.RefreshSelection();
		}

		private void VerticalArrowsHandler(bool isDown, IReusableData data)
		{
			var cursor = this.selectionPivot;
			var found = false;

			// With no valid pivot the direction is ignored and the first selectable presenter is
			// taken; if none exists, nothing changes.
			if (cursor < 0 || cursor >= this.presenters.Count || this.presenters[cursor].isFiltered)
			{
				for (var i = 0; i < this.presenters.Count; i++)
				{
					if (this.CanSelectPresenter(this.presenters[i]))
					{
						found = true;
						cursor = i;
						break;
					}
				}
			}
			else
			{
				// Walks past filtered or non-interactable rows. Example: pivot 3 moving down, with
				// 4 filtered and 5 selectable, lands on 5.
				var step = isDown ? 1 : -1;
				cursor += step;

				while (cursor < this.presenters.Count && cursor >= 0)
				{
					if (this.CanSelectPresenter(this.presenters[cursor]))
					{
						found = true;
						break;
					}

					cursor += step;
				}

				// Past either end the pivot stays where it is and becomes the only selection
				// again.
				if (!found)
				{
					cursor = this.selectionPivot;
					found = true;
				}
			}

			// An arrow move always leaves a single presenter selected, then moves the pivot there
			// and asks the owner to scroll to it.
			if (found)
			{
				this.ClearSelection(false);
				this.presenters[cursor].SetIsSelected(true);
				this.RefreshSelection();
				this.selectionPivot = cursor;

				this.scrollToPresenterAction?.Invoke(this.presenters[cursor]);
			}
		}

		bool CanSelectPresenter(SetPresenter presenter)
		{
			return presenter.IsInteractable && !presenter.isFiltered;
		}

		public void Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, this.triggers);
			this.verticalArrowsConsumer.Consume(inputData);
		}
	}
}
