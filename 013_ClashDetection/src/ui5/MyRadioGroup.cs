/*
 * Keeps at most one toggle of a serialized list selected, like a radio group. Clicks on
 * ButtonToggle5 entries route to Select, which turns the previous toggle off, turns the new one on
 * and raises OnSelectedChanged with its index. Awake also adopts the first toggle that starts on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui5
{
	public class MyRadioGroup : MonoBehaviour
	{
		[UnityEngine.SerializeField]
		private List<Toggle5> toggles;

		private Toggle5 selected = null;

		public event Action<int> OnSelectedChanged;

		private void Awake()
		{
			for (int ind = 0; ind < this.toggles.Count; ind++)
			{
				// A copy per iteration, so each click handler captures its own index instead of
				// the loop variable.
				int indx = ind;
				ButtonToggle5 buttonToggle = this.toggles[ind] as ButtonToggle5;
				if (buttonToggle != null)
				{
					buttonToggle.clickCallback += delegate
					{
						this.HandleClickCallback(indx);
					};
				}
			}
			// Only the first toggle that is on is adopted; any others that start on are not turned
			// off.
			for (int ind = 0; ind < this.toggles.Count; ind++)
			{
				if (this.toggles[ind].IsOn)
				{
					this.Select(ind);
					break;
				}
			}
		}

		public void Select(int toggleIndx)
		{
			// Indexes past the end are ignored without any change or event.
			if (toggleIndx >= this.toggles.Count)
			{
				return;
			}
			Toggle5 toggle = this.toggles[toggleIndx];
			// Selecting the current toggle again neither resets states nor raises the event.
			if (toggle != this.selected)
			{
				if (this.selected != null)
				{
					this.selected.SetState(false);
				}
				toggle.SetState(true);
				this.selected = toggle;
				if (this.OnSelectedChanged != null)
				{
					this.OnSelectedChanged(toggleIndx);
				}
			}
		}

		public int GetSelected()
		{
			if (this.selected == null)
			{
				// Returns -1 when nothing has been selected yet.
				return -1;
			}
			return this.toggles.IndexOf(this.selected);
		}

		private void HandleClickCallback(int indx)
		{
			this.Select(indx);
		}
	}
}
